// Stand-in for the Unity Input System: actions and action maps that follow their bound controls, with phases and callbacks
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public sealed class InputAction
    {
        const float PressPoint = 0.5f;
        const float ReleasePoint = PressPoint * 0.75f;

        internal InputActionMap m_Map;
        internal bool m_Enabled;
        readonly bool m_InitialStateCheck;
        InputActionPhase m_Phase = InputActionPhase.Disabled;
        object m_Value;
        InputControl m_ActiveControl;
        bool m_IsPressed, m_SuppressHeld;
        int m_PressedFrame = -1, m_ReleasedFrame = -1, m_PerformedFrame = -1;
        int m_ResolvedVersion = -1;
        List<ResolvedBinding> m_Resolved = new List<ResolvedBinding>();

        internal InputAction(InputActionMap map, string name, InputActionType type, Guid id, string expectedControlType,
            string processors, string interactions, bool initialStateCheck)
        {
            m_Map = map;
            this.name = name;
            this.type = type;
            this.id = id;
            this.expectedControlType = expectedControlType;
            this.processors = processors;
            this.interactions = interactions;
            m_InitialStateCheck = initialStateCheck;
        }

        public string name { get; }
        public Guid id { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        public string processors { get; }
        /// <summary>
        /// Interactions, both on the action and on its bindings, are stored but never applied.
        /// Evaluate drives the phases from magnitude alone, so Hold, Tap or Press settings change
        /// nothing in this stub. In Unity, an interaction decides when started, performed and
        /// canceled are raised.
        /// </summary>
        public string interactions { get; }
        public InputActionMap actionMap => m_Map;
        public bool enabled => m_Enabled;
        public InputActionPhase phase => m_Phase;
        public bool triggered => WasPerformedThisFrame();
        public ReadOnlyArray<InputBinding> bindings => m_Map.BindingsOf(this);

        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                Resolve();
                var all = new List<InputControl>();
                foreach (ResolvedBinding r in m_Resolved)
                    foreach (InputControl c in r.AllControls())
                        if (!all.Contains(c)) all.Add(c);
                return new ReadOnlyArray<InputControl>(all.ToArray());
            }
        }

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable()
        {
            if (m_Enabled) return;
            m_Enabled = true;
            m_Phase = InputActionPhase.Waiting;
            m_Value = null;
            m_IsPressed = false;
            InputState.s_Enabled.Add(this);
            // A button held while the action is enabled counts only once it has been released (no initial state check).
            Read(out _, out float magnitude, out _);
            m_SuppressHeld = type != InputActionType.Value && !m_InitialStateCheck && magnitude > 0f;
        }

        public void Disable()
        {
            if (!m_Enabled) return;
            if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed)
                Fire(InputActionPhase.Canceled, m_ActiveControl);
            m_Enabled = false;
            InputState.s_Enabled.Remove(this);
            m_Phase = InputActionPhase.Disabled;
            m_Value = null;
            m_IsPressed = false;
            m_ActiveControl = null;
        }

        public TValue ReadValue<TValue>() where TValue : struct => ConvertValue<TValue>(m_Enabled ? m_Value : null, this);
        public object ReadValueAsObject() => m_Enabled ? m_Value : null;
        public bool IsPressed() => m_Enabled && m_IsPressed;
        public bool WasPressedThisFrame() => m_PressedFrame >= 0 && m_PressedFrame == InputState.frame;
        public bool WasReleasedThisFrame() => m_ReleasedFrame >= 0 && m_ReleasedFrame == InputState.frame;
        public bool WasPerformedThisFrame() => m_PerformedFrame >= 0 && m_PerformedFrame == InputState.frame;
        public override string ToString() => m_Map != null ? m_Map.name + "/" + name : name;

        internal static TValue ConvertValue<TValue>(object value, object source) where TValue : struct
        {
            if (value == null) return default;
            if (value is TValue typed) return typed;
            if (typeof(TValue) == typeof(double) && value is float f) return (TValue)(object)(double)f;
            throw new InvalidOperationException(
                $"Cannot read value of type '{typeof(TValue).Name}' from '{source}', whose value is a {value.GetType().Name}.");
        }

        /// <summary>Finds the controls of each binding for the asset's devices and binding mask.</summary>
        void Resolve()
        {
            if (m_ResolvedVersion == InputState.version) return;
            m_ResolvedVersion = InputState.version;
            m_Resolved = new List<ResolvedBinding>();

            InputActionAsset asset = m_Map?.asset;
            ReadOnlyArray<InputDevice>? restrict = asset != null ? asset.devices : null;
            var devices = new List<InputDevice>();
            foreach (InputDevice d in restrict.HasValue ? (IEnumerable<InputDevice>)restrict.Value : InputState.s_Devices)
                if (d != null && d.added) devices.Add(d);
            InputBinding? mask = asset?.bindingMask;

            ReadOnlyArray<InputBinding> list = bindings;
            for (int i = 0; i < list.Count; i++)
            {
                InputBinding b = list[i];
                if (b.isComposite)
                {
                    var composite = new ResolvedBinding { Composite = Processing.ParseCall(b.effectivePath, out var args), Args = args, Processors = b.effectiveProcessors };
                    for (int j = i + 1; j < list.Count && list[j].isPartOfComposite; j++)
                    {
                        InputBinding part = list[j];
                        if (mask.HasValue && !mask.Value.Matches(part)) continue;
                        var controls = new List<InputControl>();
                        InputControlPath.FindControls(devices, part.effectivePath, controls);
                        composite.Parts.Add(new ResolvedBinding { PartName = part.name, Controls = controls, Processors = part.effectiveProcessors });
                    }
                    if (composite.Parts.Count > 0) m_Resolved.Add(composite);
                }
                else if (!b.isPartOfComposite && (!mask.HasValue || mask.Value.Matches(b)))
                {
                    var controls = new List<InputControl>();
                    InputControlPath.FindControls(devices, b.effectivePath, controls);
                    m_Resolved.Add(new ResolvedBinding { Controls = controls, Processors = b.effectiveProcessors });
                }
            }
        }

        /// <summary>The value of the most actuated binding, its magnitude and the control it comes from.</summary>
        void Read(out object value, out float magnitude, out InputControl control)
        {
            Resolve();
            value = null;
            magnitude = 0f;
            control = null;
            foreach (ResolvedBinding r in m_Resolved)
            {
                r.Read(out object v, out float m, out InputControl c);
                if (v == null) continue;
                v = Processing.Apply(v, processors);
                m = Processing.Magnitude(v);
                if (m > magnitude || value == null)
                {
                    value = v;
                    magnitude = m;
                    control = c;
                }
            }
        }

        /// <summary>Follows the bound controls: updates the value and raises started/performed/canceled as they change.</summary>
        internal void Evaluate()
        {
            Read(out object value, out float magnitude, out InputControl control);
            if (m_SuppressHeld)
            {
                if (magnitude > 0f) return;
                m_SuppressHeld = false;
            }

            bool wasPressed = m_IsPressed;
            bool pressed = wasPressed ? magnitude >= ReleasePoint : magnitude >= PressPoint;
            m_IsPressed = pressed;
            if (pressed && !wasPressed) m_PressedFrame = InputState.frame;
            if (!pressed && wasPressed) m_ReleasedFrame = InputState.frame;

            object previous = m_Value;
            m_Value = magnitude > 0f ? value : null;
            if (magnitude > 0f) m_ActiveControl = control;

            switch (type)
            {
                case InputActionType.Button:
                    if (m_Phase == InputActionPhase.Waiting && magnitude > 0f)
                    {
                        if (Fire(InputActionPhase.Started, control) && pressed) Fire(InputActionPhase.Performed, control);
                    }
                    else if (m_Phase == InputActionPhase.Started)
                    {
                        if (pressed) Fire(InputActionPhase.Performed, control);
                        else if (magnitude <= 0f) Fire(InputActionPhase.Canceled, m_ActiveControl);
                    }
                    else if (m_Phase == InputActionPhase.Performed && !pressed)
                        Fire(InputActionPhase.Canceled, m_ActiveControl);
                    break;
                case InputActionType.Value:
                    if (magnitude > 0f)
                    {
                        if (m_Phase == InputActionPhase.Waiting)
                        {
                            if (Fire(InputActionPhase.Started, control)) Fire(InputActionPhase.Performed, control);
                        }
                        else if (!Equals(previous, m_Value)) Fire(InputActionPhase.Performed, control);
                    }
                    else if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed)
                        Fire(InputActionPhase.Canceled, m_ActiveControl);
                    break;
                default:
                    if (!Equals(previous, m_Value)) Fire(InputActionPhase.Performed, control ?? m_ActiveControl);
                    break;
            }
            if (m_Enabled && magnitude <= 0f && m_Phase == InputActionPhase.Waiting) m_ActiveControl = null;
        }

        /// <summary>Raises one phase on the action and its map; false when a callback disabled the action.</summary>
        bool Fire(InputActionPhase newPhase, InputControl control)
        {
            m_Phase = newPhase;
            if (newPhase == InputActionPhase.Performed) m_PerformedFrame = InputState.frame;
            var context = new CallbackContext(this, newPhase, control,
                newPhase == InputActionPhase.Canceled ? null : m_Value, Time.realtimeSinceStartupAsDouble);
            Action<CallbackContext> handlers = newPhase == InputActionPhase.Started ? started
                : newPhase == InputActionPhase.Performed ? performed : canceled;
            if (handlers != null)
                foreach (Action<CallbackContext> handler in handlers.GetInvocationList())
                    Invoke(handler, context);
            m_Map?.RaiseTriggered(context);
            if (newPhase == InputActionPhase.Canceled && m_Phase == InputActionPhase.Canceled)
                m_Phase = m_Enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
            return m_Enabled;
        }

        internal static void Invoke(Action<CallbackContext> handler, CallbackContext context)
        {
            try { handler(context); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// The context carries only the action, phase, control, value and time. Unity's context
        /// also exposes interaction, startTime and duration, which this stub lacks.
        /// </summary>
        public struct CallbackContext
        {
            readonly InputAction m_Action;
            readonly InputActionPhase m_Phase;
            readonly InputControl m_Control;
            readonly object m_Value;
            readonly double m_Time;

            internal CallbackContext(InputAction action, InputActionPhase phase, InputControl control, object value, double time)
            {
                m_Action = action;
                m_Phase = phase;
                m_Control = control;
                m_Value = value;
                m_Time = time;
            }

            public InputAction action => m_Action;
            public InputControl control => m_Control;
            public InputActionPhase phase => m_Phase;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;
            public double time => m_Time;
            public TValue ReadValue<TValue>() where TValue : struct => ConvertValue<TValue>(m_Value, m_Action);
            public object ReadValueAsObject() => m_Value;
            public override string ToString() => $"{m_Action} {m_Phase}";
        }

        /// <summary>One binding with its controls; a composite keeps its parts.</summary>
        sealed class ResolvedBinding
        {
            public string Composite;
            public Dictionary<string, string> Args;
            public string PartName;
            public string Processors;
            public List<InputControl> Controls = new List<InputControl>();
            public readonly List<ResolvedBinding> Parts = new List<ResolvedBinding>();

            public IEnumerable<InputControl> AllControls()
            {
                foreach (InputControl c in Controls) yield return c;
                foreach (ResolvedBinding part in Parts)
                    foreach (InputControl c in part.Controls) yield return c;
            }

            public void Read(out object value, out float magnitude, out InputControl control)
            {
                value = null;
                magnitude = 0f;
                control = null;
                if (Composite == null)
                {
                    foreach (InputControl c in Controls)
                    {
                        object v = Processing.Apply(c.ReadValueAsObject(), Processors);
                        float m = Processing.Magnitude(v);
                        if (v != null && (value == null || m > magnitude))
                        {
                            value = v;
                            magnitude = m;
                            control = c;
                        }
                    }
                    return;
                }

                var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                float best = -1f;
                foreach (ResolvedBinding part in Parts)
                {
                    part.Read(out object v, out float m, out InputControl c);
                    float f = v is float pf ? pf : m;
                    parts.TryGetValue(part.PartName ?? string.Empty, out float had);
                    if (f > had || !parts.ContainsKey(part.PartName ?? string.Empty)) parts[part.PartName ?? string.Empty] = f;
                    if (c != null && m > best)
                    {
                        best = m;
                        control = c;
                    }
                }
                value = Processing.Apply(Processing.Compose(Composite, Args, parts), Processors);
                magnitude = Processing.Magnitude(value);
            }
        }
    }

    /// <summary>Composites and processors, by the names asset files use.</summary>
    internal static class Processing
    {
        /// <summary>
        /// Only float and Vector2 values have a magnitude here; any other value type, such as an
        /// int, a Vector3 or a Quaternion, counts as 0. Evaluate then stores a null value, so an
        /// action bound to such a control never leaves Waiting. Unity instead asks the control for
        /// its magnitude.
        /// </summary>
        internal static float Magnitude(object value) =>
            value is float f ? Mathf.Abs(f) : value is Vector2 v ? v.magnitude : 0f;

        /// <summary>"scale(factor=2)" gives "scale" and its arguments.</summary>
        internal static string ParseCall(string text, out Dictionary<string, string> args)
        {
            args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return string.Empty;
            int open = text.IndexOf('(');
            if (open < 0) return text.Trim();
            foreach (string pair in text.Substring(open + 1).TrimEnd(')').Split(','))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) args[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
            }
            return text.Substring(0, open).Trim();
        }

        static float Arg(Dictionary<string, string> args, string key, float fallback) =>
            args != null && args.TryGetValue(key, out string s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;

        static bool Flag(Dictionary<string, string> args, string key, bool fallback) =>
            args != null && args.TryGetValue(key, out string s) ? !string.Equals(s, "false", StringComparison.OrdinalIgnoreCase) && s != "0" : fallback;

        /// <summary>
        /// Only invert, scale, clamp and axisDeadzone are applied to floats, and only invert,
        /// invertVector2, scaleVector2, normalizeVector2 and stickDeadzone to Vector2 values. Any
        /// other processor name, such as normalize or a Vector3 processor that Unity provides, is
        /// skipped without notice, and values of other types pass through unchanged.
        /// </summary>
        internal static object Apply(object value, string processors)
        {
            if (value == null || string.IsNullOrEmpty(processors)) return value;
            foreach (string call in processors.Split(';'))
            {
                string name = ParseCall(call, out var args).ToLowerInvariant();
                if (value is float f)
                {
                    switch (name)
                    {
                        case "invert": f = -f; break;
                        case "scale": f *= Arg(args, "factor", 1f); break;
                        case "clamp": f = Mathf.Clamp(f, Arg(args, "min", 0f), Arg(args, "max", 0f)); break;
                        // Here a min or max written as 0 is used as 0, and only a missing argument
                        // falls back to 0.125 and 0.925; stickdeadzone below works the same way.
                        // Unity's deadzone processors treat 0 as "use the default from the input
                        // settings".
                        case "axisdeadzone": f = Deadzone(f, Arg(args, "min", 0.125f), Arg(args, "max", 0.925f)); break;
                    }
                    value = f;
                }
                else if (value is Vector2 v)
                {
                    switch (name)
                    {
                        case "invert": v = -v; break;
                        case "invertvector2": v = new Vector2(Flag(args, "invertX", true) ? -v.x : v.x, Flag(args, "invertY", true) ? -v.y : v.y); break;
                        case "scalevector2": v = new Vector2(v.x * Arg(args, "x", 1f), v.y * Arg(args, "y", 1f)); break;
                        case "normalizevector2": v = v.normalized; break;
                        case "stickdeadzone":
                            float m = v.magnitude;
                            float d = Deadzone(m, Arg(args, "min", 0.125f), Arg(args, "max", 0.925f));
                            v = m > 0f ? v * (d / m) : v;
                            break;
                    }
                    value = v;
                }
            }
            return value;
        }

        static float Deadzone(float value, float min, float max)
        {
            float a = Mathf.Abs(value);
            if (a < min) return 0f;
            return Mathf.Sign(value) * Mathf.Clamp01((a - min) / (max - min));
        }

        static float Part(Dictionary<string, float> parts, string name) => parts.TryGetValue(name, out float f) ? f : 0f;

        internal static object Compose(string composite, Dictionary<string, string> args, Dictionary<string, float> parts)
        {
            switch (composite.ToLowerInvariant())
            {
                case "1daxis":
                case "axis":
                {
                    float negative = Part(parts, "negative"), positive = Part(parts, "positive");
                    bool neg = negative > 0f, pos = positive > 0f;
                    int wins = (int)Arg(args, "whichSideWins", 0);
                    if (neg && pos) return wins == 1 ? Arg(args, "maxValue", 1f) * positive : wins == 2 ? Arg(args, "minValue", -1f) * negative : 0f;
                    return pos ? Arg(args, "maxValue", 1f) * positive : neg ? Arg(args, "minValue", -1f) * negative : 0f;
                }
                case "2dvector":
                case "dpad":
                {
                    int mode = (int)Arg(args, "mode", 0);
                    float Digital(float f) => mode == 2 ? f : f >= Controls.ButtonControl.DefaultPressPoint ? 1f : 0f;
                    var v = new Vector2(Digital(Part(parts, "right")) - Digital(Part(parts, "left")),
                        Digital(Part(parts, "up")) - Digital(Part(parts, "down")));
                    return mode == 0 && v.magnitude > 0f ? v.normalized : v;
                }
                case "onemodifier":
                case "buttonwithonemodifier":
                    return Part(parts, "modifier") >= Controls.ButtonControl.DefaultPressPoint ? Math.Max(Part(parts, "binding"), Part(parts, "button")) : 0f;
                case "twomodifiers":
                case "buttonwithtwomodifiers":
                    return Part(parts, "modifier1") >= Controls.ButtonControl.DefaultPressPoint && Part(parts, "modifier2") >= Controls.ButtonControl.DefaultPressPoint
                        ? Math.Max(Part(parts, "binding"), Part(parts, "button")) : 0f;
                // Any name not listed above, including a 3DVector composite, yields a float
                // holding the largest part value. In Unity, a 3DVector composite gives a Vector3.
                default:
                {
                    float best = 0f;
                    foreach (float f in parts.Values) best = Math.Max(best, f);
                    return best;
                }
            }
        }
    }

    public sealed class InputActionMap : IEnumerable<InputAction>
    {
        internal InputActionAsset m_Asset;
        internal readonly List<InputAction> m_Actions = new List<InputAction>();
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();

        public InputActionMap(string name = null)
        {
            this.name = name;
            id = Guid.NewGuid();
        }

        public string name { get; }
        public Guid id { get; internal set; }
        public InputActionAsset asset => m_Asset;
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(m_Actions.ToArray());
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings.ToArray());
        public bool enabled => m_Actions.Exists(a => a.enabled);

        /// <summary>Raised for every phase change of every action in the map.</summary>
        public event Action<InputAction.CallbackContext> actionTriggered;

        public void Enable() { foreach (InputAction action in m_Actions) action.Enable(); }
        public void Disable() { foreach (InputAction action in m_Actions) action.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (InputAction action in m_Actions)
                if (string.Equals(action.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(action.id.ToString(), actionNameOrId?.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                    return action;
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'.", nameof(actionNameOrId));
            return null;
        }

        public IEnumerator<InputAction> GetEnumerator() => m_Actions.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => (m_Asset != null ? m_Asset.name + ":" : string.Empty) + name;

        internal void RaiseTriggered(InputAction.CallbackContext context)
        {
            if (actionTriggered == null) return;
            foreach (Action<InputAction.CallbackContext> handler in actionTriggered.GetInvocationList())
                InputAction.Invoke(handler, context);
        }

        /// <summary>Positions in the map's binding list of the action's bindings, in order.</summary>
        internal List<int> BindingIndicesOf(InputAction action)
        {
            var result = new List<int>();
            string idText = action.id.ToString();
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                string target = m_Bindings[i].action;
                if (string.Equals(target, action.name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(target, idText, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(target, name + "/" + action.name, StringComparison.OrdinalIgnoreCase))
                    result.Add(i);
            }
            return result;
        }

        internal ReadOnlyArray<InputBinding> BindingsOf(InputAction action)
        {
            List<int> indices = BindingIndicesOf(action);
            var result = new InputBinding[indices.Count];
            for (int i = 0; i < result.Length; i++) result[i] = m_Bindings[indices[i]];
            return new ReadOnlyArray<InputBinding>(result);
        }

        /// <summary>Changes one of the action's bindings in place (its index counted among the action's bindings).</summary>
        internal void SetBinding(InputAction action, int bindingIndex, Func<InputBinding, InputBinding> change)
        {
            List<int> indices = BindingIndicesOf(action);
            if (bindingIndex < 0 || bindingIndex >= indices.Count)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex), $"{action} has {indices.Count} binding(s).");
            m_Bindings[indices[bindingIndex]] = change(m_Bindings[indices[bindingIndex]]);
            InputState.version++;
        }
    }
}
