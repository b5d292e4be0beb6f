// Stand-in for the Unity Input System: binding overrides (apply, remove, save and load as JSON), display strings and interactive rebinding
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) =>
            action.actionMap.SetBinding(action, bindingIndex, b => { b.overridePath = path; return b; });

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) =>
            action.actionMap.SetBinding(action, bindingIndex, b =>
            {
                b.overridePath = null;
                b.overrideInteractions = null;
                b.overrideProcessors = null;
                return b;
            });

        public static void RemoveAllBindingOverrides(this InputActionAsset asset)
        {
            foreach (InputActionMap map in asset.MapsForOverrides)
                for (int i = 0; i < map.m_Bindings.Count; i++)
                {
                    InputBinding b = map.m_Bindings[i];
                    b.overridePath = null;
                    b.overrideInteractions = null;
                    b.overrideProcessors = null;
                    map.m_Bindings[i] = b;
                }
            InputState.version++;
        }

        /// <summary>The overrides as Unity writes them: {"bindings":[{"action":"Map/Action","id":...,"path":...}]}.</summary>
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            var file = new OverridesFile();
            foreach (InputActionMap map in asset.MapsForOverrides)
                foreach (InputBinding b in map.m_Bindings)
                {
                    if (!b.hasOverrides) continue;
                    file.bindings.Add(new OverrideEntry
                    {
                        action = map.name + "/" + b.action,
                        id = b.id.ToString(),
                        path = b.overridePath ?? string.Empty,
                        interactions = b.overrideInteractions ?? string.Empty,
                        processors = b.overrideProcessors ?? string.Empty,
                    });
                }
            return JsonConvert.SerializeObject(file);
        }

        /// <summary>Applies overrides saved by SaveBindingOverridesAsJson; bindings are found by id.</summary>
        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
        {
            if (removeExisting) asset.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(json)) return;
            var file = JsonConvert.DeserializeObject<OverridesFile>(json);
            if (file?.bindings == null) return;
            foreach (OverrideEntry entry in file.bindings)
            {
                if (!Guid.TryParse(entry.id, out Guid id)) continue;
                foreach (InputActionMap map in asset.MapsForOverrides)
                    for (int i = 0; i < map.m_Bindings.Count; i++)
                    {
                        InputBinding b = map.m_Bindings[i];
                        if (b.id != id) continue;
                        if (!string.IsNullOrEmpty(entry.path)) b.overridePath = entry.path;
                        if (!string.IsNullOrEmpty(entry.interactions)) b.overrideInteractions = entry.interactions;
                        if (!string.IsNullOrEmpty(entry.processors)) b.overrideProcessors = entry.processors;
                        map.m_Bindings[i] = b;
                    }
            }
            InputState.version++;
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex,
            InputBinding.DisplayStringOptions options = default) =>
            GetBindingDisplayString(action, bindingIndex, out _, out _, options);

        /// <summary>"Space", "LMB", "A"; a composite joins its parts ("A/D", "W/A/S/D").</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, out string deviceLayoutName,
            out string controlPath, InputBinding.DisplayStringOptions options = default)
        {
            deviceLayoutName = null;
            controlPath = null;
            ReadOnlyArray<InputBinding> bindings = action.bindings;
            if (bindingIndex < 0 || bindingIndex >= bindings.Count)
                throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            InputBinding binding = bindings[bindingIndex];

            if (binding.isComposite)
            {
                var parts = new List<KeyValuePair<string, string>>();
                for (int i = bindingIndex + 1; i < bindings.Count && bindings[i].isPartOfComposite; i++)
                    parts.Add(new KeyValuePair<string, string>(bindings[i].name, GetBindingDisplayString(action, i, options)));
                string composite = Processing.ParseCall(binding.effectivePath, out _).ToLowerInvariant();
                if (composite == "2dvector" || composite == "dpad")
                {
                    string[] order = { "up", "left", "down", "right" };
                    parts.Sort((a, b) => Array.IndexOf(order, a.Key?.ToLowerInvariant()).CompareTo(Array.IndexOf(order, b.Key?.ToLowerInvariant())));
                }
                var texts = new List<string>();
                foreach (var part in parts) if (!string.IsNullOrEmpty(part.Value) && !texts.Contains(part.Value)) texts.Add(part.Value);
                return string.Join("/", texts);
            }

            // Unlike Unity, which puts a binding's interactions in front of the text (a Hold
            // interaction on A gives "Hold A") unless DontIncludeInteractions is set, this stub
            // never reads interactions, so that flag changes nothing here.
            string path = (options & InputBinding.DisplayStringOptions.IgnoreBindingOverrides) != 0 ? binding.path : binding.effectivePath;
            var readable = InputControlPath.HumanReadableStringOptions.None;
            if ((options & InputBinding.DisplayStringOptions.DontOmitDevice) == 0) readable |= InputControlPath.HumanReadableStringOptions.OmitDevice;
            if ((options & InputBinding.DisplayStringOptions.DontUseShortDisplayNames) == 0) readable |= InputControlPath.HumanReadableStringOptions.UseShortNames;
            return InputControlPath.ToHumanReadableString(path, out deviceLayoutName, out controlPath, readable);
        }

        /// <summary>Listens for the next control actuated and makes it the override of the binding.</summary>
        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation(action, bindingIndex);

        sealed class OverridesFile
        {
            public List<OverrideEntry> bindings = new List<OverrideEntry>();
        }

        sealed class OverrideEntry
        {
            public string action;
            public string id;
            public string path;
            public string interactions;
            public string processors;
        }

        public sealed class RebindingOperation : IDisposable
        {
            readonly InputAction m_Action;
            readonly int m_BindingIndex;
            readonly List<string> m_Excluded = new List<string>();
            readonly List<string> m_Included = new List<string>();
            readonly List<string> m_Canceling = new List<string>();
            readonly List<InputControl> m_Candidates = new List<InputControl>();
            float m_WaitSeconds;
            double m_MatchTime;
            Action<RebindingOperation> m_OnComplete, m_OnCancel;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                m_Action = action;
                m_BindingIndex = bindingIndex;
            }

            public InputAction action => m_Action;
            public InputControl selectedControl { get; private set; }
            public ReadOnlyArray<InputControl> candidates => new ReadOnlyArray<InputControl>(m_Candidates.ToArray());
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithControlsExcluding(string path) { m_Excluded.Add(path); return this; }
            public RebindingOperation WithControlsHavingToMatchPath(string path) { m_Included.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { m_Canceling.Add(binding); return this; }
            public RebindingOperation OnMatchWaitForAnother(float seconds) { m_WaitSeconds = seconds; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { m_OnComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { m_OnCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (started) return this;
                if (m_Action.enabled)
                    throw new InvalidOperationException($"Cannot rebind action '{m_Action}' while it is enabled.");
                started = true;
                InputState.s_Rebinds.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!started || completed || canceled) return;
                canceled = true;
                InputState.s_Rebinds.Remove(this);
                m_OnCancel?.Invoke(this);
            }

            public void Dispose() => InputState.s_Rebinds.Remove(this);

            /// <summary>A control changed: a canceling control cancels, an allowed actuated control becomes a candidate.</summary>
            internal void OnControlChanged(InputControl control)
            {
                if (!started || completed || canceled || control.synthetic || control.noisy) return;
                float magnitude = control.EvaluateMagnitude();
                if (magnitude < (control is ButtonControl ? ButtonControl.DefaultPressPoint : 0.2f)) return;
                foreach (string path in m_Canceling)
                    if (InputControlPath.MatchesPrefix(path, control)) { Cancel(); return; }
                foreach (string path in m_Excluded)
                    if (InputControlPath.MatchesPrefix(path, control)) return;
                if (m_Included.Count > 0 && !m_Included.Exists(p => InputControlPath.MatchesPrefix(p, control))) return;
                if (m_Action.expectedControlType == "Button" && !(control is ButtonControl)) return;

                if (!m_Candidates.Contains(control)) m_Candidates.Add(control);
                if (selectedControl == null || magnitude > selectedControl.EvaluateMagnitude())
                {
                    selectedControl = control;
                    m_MatchTime = Time.realtimeSinceStartupAsDouble;
                }
                if (m_WaitSeconds <= 0f) Complete();
            }

            /// <summary>Each frame: once the wait after the first match is over, the best candidate wins.</summary>
            internal void Tick()
            {
                if (selectedControl != null && !completed && !canceled &&
                    Time.realtimeSinceStartupAsDouble - m_MatchTime >= m_WaitSeconds)
                    Complete();
            }

            void Complete()
            {
                InputControl control = selectedControl;
                InputDevice device = control.device;
                string path = "<" + device.layout + ">" + control.path.Substring(device.path.Length);
                int index = m_BindingIndex >= 0 ? m_BindingIndex : FirstPlainBinding();
                if (index >= 0) m_Action.ApplyBindingOverride(index, path);
                completed = true;
                InputState.s_Rebinds.Remove(this);
                m_OnComplete?.Invoke(this);
            }

            int FirstPlainBinding()
            {
                ReadOnlyArray<InputBinding> bindings = m_Action.bindings;
                for (int i = 0; i < bindings.Count; i++)
                    if (!bindings[i].isComposite) return i;
                return -1;
            }
        }
    }
}
