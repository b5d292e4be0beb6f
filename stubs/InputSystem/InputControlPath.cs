// Stand-in for the Unity Input System: control paths ("<Gamepad>/buttonSouth", "/Keyboard/space"), matching and display text
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.InputSystem
{
    public static class InputControlPath
    {
        public const char Separator = '/';

        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 1 << 1,
            UseShortNames = 1 << 2,
        }

        struct Component
        {
            public string Layout, Usage, DisplayName, Name, Text;
        }

        static readonly Dictionary<string, InputDevice> s_Templates = new Dictionary<string, InputDevice>(StringComparer.OrdinalIgnoreCase);

        static List<Component> Parse(string path)
        {
            var result = new List<Component>();
            if (string.IsNullOrEmpty(path)) return result;
            foreach (string part in path.TrimStart(Separator).Split(Separator))
            {
                var c = new Component { Text = part };
                string s = part;
                if (s.StartsWith("<") && s.IndexOf('>') > 0)
                {
                    c.Layout = s.Substring(1, s.IndexOf('>') - 1);
                    s = s.Substring(s.IndexOf('>') + 1);
                }
                if (s.StartsWith("{") && s.IndexOf('}') > 0)
                {
                    c.Usage = s.Substring(1, s.IndexOf('}') - 1);
                    s = s.Substring(s.IndexOf('}') + 1);
                }
                if (s.StartsWith("#(") && s.EndsWith(")")) c.DisplayName = s.Substring(2, s.Length - 3);
                else c.Name = s;
                result.Add(c);
            }
            return result;
        }

        static bool Match(Component c, InputControl control)
        {
            if (c.Layout != null && !InputSystem.IsFirstLayoutBasedOnSecond(control.layout, c.Layout)) return false;
            // A usage part such as "{Submit}" never matches any control in this stub, whereas
            // Unity matches it against the usages assigned to a control.
            if (c.Usage != null) return false;
            if (c.DisplayName != null && !string.Equals(c.DisplayName, control.displayName, StringComparison.OrdinalIgnoreCase)) return false;
            if (string.IsNullOrEmpty(c.Name) || c.Name == "*") return c.Layout != null || c.DisplayName != null || c.Name == "*";
            if (c.Name.IndexOf('*') < 0) return string.Equals(c.Name, control.name, StringComparison.OrdinalIgnoreCase);
            string[] pieces = c.Name.Split('*');
            string n = control.name;
            if (!n.StartsWith(pieces[0], StringComparison.OrdinalIgnoreCase)) return false;
            return n.EndsWith(pieces[pieces.Length - 1], StringComparison.OrdinalIgnoreCase);
        }

        static List<InputControl> Chain(InputControl control)
        {
            var chain = new List<InputControl>();
            for (InputControl c = control; c != null; c = c.parent) chain.Insert(0, c);
            return chain;
        }

        /// <summary>True when the path names exactly this control.</summary>
        public static bool Matches(string expected, InputControl control)
        {
            if (control == null) return false;
            List<Component> comps = Parse(expected);
            List<InputControl> chain = Chain(control);
            if (comps.Count == 0 || comps.Count != chain.Count) return false;
            for (int i = 0; i < comps.Count; i++)
                if (!Match(comps[i], chain[i])) return false;
            return true;
        }

        /// <summary>True when the path names this control or one of its parents.</summary>
        public static bool MatchesPrefix(string expected, InputControl control)
        {
            if (control == null) return false;
            List<Component> comps = Parse(expected);
            List<InputControl> chain = Chain(control);
            if (comps.Count == 0 || comps.Count > chain.Count) return false;
            for (int i = 0; i < comps.Count; i++)
                if (!Match(comps[i], chain[i])) return false;
            return true;
        }

        /// <summary>The first control under (and including) the given one that the path names; its first part names the control itself.</summary>
        public static InputControl TryFindControl(InputControl control, string path, int indexInPath = 0)
        {
            if (control == null) return null;
            List<Component> comps = Parse(path);
            if (comps.Count <= indexInPath || !Match(comps[indexInPath], control)) return null;
            return Descend(control, comps, indexInPath + 1, null);
        }

        internal static InputControl TryFindChild(InputControl control, string relativePath)
        {
            List<Component> comps = Parse(relativePath);
            return comps.Count == 0 ? null : Descend(control, comps, 0, null);
        }

        /// <summary>Every control on the devices that the path names.</summary>
        internal static void FindControls(IEnumerable<InputDevice> devices, string path, List<InputControl> into)
        {
            List<Component> comps = Parse(path);
            if (comps.Count == 0) return;
            foreach (InputDevice device in devices)
                if (Match(comps[0], device)) Descend(device, comps, 1, into);
        }

        static InputControl Descend(InputControl control, List<Component> comps, int index, List<InputControl> all)
        {
            if (index == comps.Count)
            {
                all?.Add(control);
                return control;
            }
            foreach (InputControl child in control.m_Children)
            {
                if (!Match(comps[index], child)) continue;
                InputControl found = Descend(child, comps, index + 1, all);
                if (found != null && all == null) return found;
            }
            return null;
        }

        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None,
            InputControl control = null) =>
            ToHumanReadableString(path, out _, out _, options, control);

        /// <summary>Display text of a path, e.g. "Space", "Left Stick/X [Gamepad]"; also the device layout and the path on it.</summary>
        public static string ToHumanReadableString(string path, out string deviceLayoutName, out string controlPath,
            HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            deviceLayoutName = null;
            controlPath = null;
            List<Component> comps = Parse(path);
            if (comps.Count == 0) return string.Empty;

            deviceLayoutName = comps[0].Layout ?? comps[0].Name;
            InputControl current = control?.device ?? Template(deviceLayoutName);
            var parts = new List<string>();
            var pathParts = new List<string>();
            for (int i = 1; i < comps.Count; i++)
            {
                pathParts.Add(comps[i].Text);
                current = current == null ? null : FirstChild(current, comps[i]);
                if (current != null)
                {
                    bool useShort = (options & HumanReadableStringOptions.UseShortNames) != 0 && !string.IsNullOrEmpty(current.shortDisplayName);
                    parts.Add(useShort ? current.shortDisplayName : current.displayName);
                }
                else parts.Add(comps[i].DisplayName ?? SplitWords(comps[i].Name ?? comps[i].Usage ?? comps[i].Text));
            }
            controlPath = string.Join("/", pathParts);

            string text = parts.Count > 0 ? string.Join("/", parts) : deviceLayoutName;
            if ((options & HumanReadableStringOptions.OmitDevice) == 0 && parts.Count > 0 && !string.IsNullOrEmpty(deviceLayoutName))
                text += " [" + deviceLayoutName + "]";
            return text;
        }

        static InputControl FirstChild(InputControl control, Component c)
        {
            foreach (InputControl child in control.m_Children)
                if (Match(c, child)) return child;
            return null;
        }

        /// <summary>A device of the layout that is never added, used to look up display names.</summary>
        static InputDevice Template(string layout)
        {
            if (string.IsNullOrEmpty(layout)) return null;
            lock (s_Templates)
            {
                if (s_Templates.TryGetValue(layout, out InputDevice device)) return device;
                if (InputSystem.IsFirstLayoutBasedOnSecond(layout, "Keyboard")) device = new Keyboard();
                else if (InputSystem.IsFirstLayoutBasedOnSecond(layout, "Mouse")) device = new Mouse();
                else if (InputSystem.IsFirstLayoutBasedOnSecond(layout, "Gamepad")) device = new Gamepad();
                else if (InputSystem.IsFirstLayoutBasedOnSecond(layout, "Pointer")) device = new Pointer();
                s_Templates[layout] = device;
                return device;
            }
        }

        /// <summary>"leftArrow" gives "Left Arrow".</summary>
        internal static string SplitWords(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (i == 0) ch = char.ToUpperInvariant(ch);
                else if (char.IsUpper(ch) && char.IsLower(name[i - 1])) sb.Append(' ');
                sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
