using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Haptics;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;

namespace ObveRa.Inputs
{
    /// <summary>
    /// A single player's input context: per-player action asset instance, paired devices,
    /// action map control, and the query surface used by gameplay code.
    ///
    /// Each instance owns its own deep copy of the InputActionAsset template, so bindings
    /// made through <see cref="SetBinding"/> / <see cref="RebindAsync"/> are isolated to
    /// this player. Created and wired by <see cref="InputCoreSystem"/> — not meant to be
    /// instantiated directly.
    /// </summary>
    public sealed class InputPlayer
    {
        #region Fields

        private readonly List<string> _enabledActionMaps = new List<string>();
        private readonly List<InputDevice> _devices = new List<InputDevice>();

        private InputUser _user;
        /// <summary>
        /// InputUser is a struct, so this flag stands in for "no user" instead of a null check.
        /// </summary>
        private bool _hasUser;
        private string _assignedControlScheme;
        private bool _isConnected;

        #endregion

        #region Properties

        public int PlayerId { get; }
        
        public int Index { get; internal set; }


        /// <summary>The player's own instance of the action asset; bindings and actions live here.</summary>
        public InputActionAsset Actions => _actions;

        /// <summary>Names of the action maps currently enabled for this player (empty while disposed).</summary>
        public IReadOnlyList<string> EnabledActionMaps => _enabledActionMaps;

        /// <summary>Devices currently paired to this player.</summary>
        public IReadOnlyList<InputDevice> Devices => _devices;

        /// <summary>
        /// Control scheme explicitly assigned to this player by the game (join screen, menu),
        /// or null when the scheme simply tracks the player's last used device.
        /// </summary>
        public string AssignedControlScheme => _assignedControlScheme;

        /// <summary>True when the player's user is valid and has at least one paired device.</summary>
        public bool IsConnected => _isConnected;

        /// <summary>
        /// Last device that produced input that mattered for this player: actuations from a
        /// different device are ignored until they move past a threshold (see
        /// <see cref="LAST_USED_DEVICE_MIN_MAGNITUDE"/>). Null until the player uses anything.
        /// </summary>
        public InputDevice LastUsedDevice => _lastUsedDevice;

        /// <summary>The scheme glyph lookups resolve against: the assigned scheme when set, otherwise the one detected from the last used device.</summary>
        public string ActiveControlScheme => _assignedControlScheme ?? _detectedControlScheme;

        /// <summary>True while an interactive rebind is being listened for.</summary>
        public bool IsRebinding => _rebindOperation != null;

        #endregion

        #region Events

        /// <summary>Raised after any change to this player's bindings. Glyph UI listens to this.</summary>
        public event Action<InputPlayer> OnBindingsChanged;

        /// <summary>Raised when the player loses or regains a connected device.</summary>
        public event Action<InputPlayer> OnConnectionChanged;

        /// <summary>Raised when a different device starts being used than the one before it.</summary>
        public event Action<InputPlayer> OnLastUsedDeviceChanged;

        /// <summary>Raised when the active control scheme changes (manual assignment or from detection).</summary>
        public event Action<InputPlayer> OnControlSchemeChanged;

        /// <summary>Raised once when the player is removed; the instance is useless afterwards.</summary>
        public event Action<InputPlayer> OnRemoved;

        #endregion

        #region Action Maps

        /// <summary>Disables every action map, then enables the given maps. Previously enabled maps not listed here get disabled.</summary>
        public void SetActionMaps(params string[] mapNames)
        {
            if (_isDisposed) return;

            DisableAllActionMaps();
            for (int i = 0; i < mapNames.Length; i++)
                EnableActionMap(mapNames[i]);
        }

        /// <summary>Single-map convenience over <see cref="SetActionMaps(string[])"/>.</summary>
        public void SetActionMap(string mapName) => SetActionMaps(mapName);

        /// <summary>Adds a map to the enabled set. Unknown map names warn and are ignored.</summary>
        public void EnableActionMap(string mapName)
        {
            InputActionMap map = FindActionMap(mapName);
            // Maps that are already enabled are skipped, so the enabled list never holds
            // duplicates.
            if (map != null && !map.enabled)
            {
                map.Enable();
                // The map's own name is stored rather than the argument, so the list always shows
                // canonical map names.
                _enabledActionMaps.Add(map.name);
            }
        }

        /// <summary>Removes a map from the enabled set. Unknown map names warn and are ignored.</summary>
        public void DisableActionMap(string mapName)
        {
            InputActionMap map = FindActionMap(mapName);
            if (map != null && map.enabled)
            {
                map.Disable();
                _enabledActionMaps.Remove(map.name);
            }
        }

        /// <summary>
        /// Disables every action map in this player's asset. Useful for menu states that
        /// should swallow all input.
        /// </summary>
        public void DisableAllActionMaps()
        {
            if (_isDisposed) return;

            // This also disables maps that were enabled outside this player's bookkeeping.
            foreach (InputActionMap map in Actions.actionMaps)
                map.Disable();
            _enabledActionMaps.Clear();
        }

        /// <summary>True when the named map exists and is currently enabled.</summary>
        public bool IsActionMapEnabled(string mapName)
        {
            // Unlike FindActionMap, this lookup stays silent for unknown names.
            InputActionMap map = _isDisposed ? null : Actions.FindActionMap(mapName, throwIfNotFound: false);
            return map != null && map.enabled;
        }

        private void EnableStartingActionMaps(string[] mapNames)
        {
            if (mapNames != null && mapNames.Length > 0)
            {
                SetActionMaps(mapNames);
                return;
            }

            // With no starting maps given, only the first map in the asset is enabled.
            if (Actions.actionMaps.Count > 0)
                SetActionMap(Actions.actionMaps[0].name);
        }

        private InputActionMap FindActionMap(string mapName)
        {
            if (_isDisposed || string.IsNullOrEmpty(mapName)) return null;

            InputActionMap map = Actions.FindActionMap(mapName, throwIfNotFound: false);
            if (map == null)
                GameLogger.Warning($"Action map '{mapName}' not found in '{Actions.name}'.", nameof(InputPlayer));
            return map;
        }

        /// <summary>
        /// Display string for a bound action — e.g. "Left Button" — resolved against this
        /// player's current bindings. For composite actions (movement, etc.) pass the part
        /// name to select a side. Handles rebinds and schemes without any caching: call it
        /// again whenever <see cref="OnBindingsChanged"/> or <see cref="OnControlSchemeChanged"/> fires.
        /// </summary>
        public string GetBindingDisplayString(string actionName, string compositePart = null, string controlScheme = null)
        {
            InputAction action = GetAction(actionName);
            if (action == null) return string.Empty;

            int index = FindBindingIndex(action, controlScheme ?? ActiveControlScheme, compositePart);
            if (index < 0) return string.Empty;

            return action.GetBindingDisplayString(index);
        }

        /// <summary>
        /// Glyph data for a bound action — e.g. "Left Button" plus its per-device control —
        /// resolved against this player's current bindings. <see cref="InputBindingInfo.Device"/>
        /// is null when nothing suitable is connected: the display text then comes from the
        /// binding's own display string. For composite actions (movement, etc.) pass
        /// the part name to select a side.
        /// </summary>
        public InputBindingInfo GetBindingInfo(string actionName, string compositePart = null, string controlScheme = null)
        {
            InputAction action = GetAction(actionName);
            if (action == null) return default;

            int index = FindBindingIndex(action, controlScheme ?? ActiveControlScheme, compositePart);
            if (index < 0) return default;

            string displayStringFull = action.GetBindingDisplayString(index, out string deviceLayoutName, out string controlPath);

            InputBinding binding = action.bindings[index];
            // A composite has no single control to resolve, so only the combined display string is
            // returned, with no path, layout or device.
            if (binding.isComposite)
                return new InputBindingInfo(displayStringFull, null, null, null, isComposite: true);

            // effectivePath includes any override, so rebinds are reflected in the returned glyph
            // data.
            InputControl control = FindControlOnOwnDevices(binding.effectivePath);
            if (control == null)
                return new InputBindingInfo(displayStringFull, controlPath, deviceLayoutName, null, false);

            // Prefers the short name for compact prompts and falls back to the full control name.
            // If both are empty, the binding's display string is used.
            string shortDisplayName = string.IsNullOrEmpty(control.shortDisplayName) ? control.displayName : control.shortDisplayName;
            return new InputBindingInfo(
                string.IsNullOrEmpty(shortDisplayName) ? displayStringFull : shortDisplayName,
                GetPathOnDevice(control),
                control.device.layout,
                control.device,
                isComposite: false);
        }

        /// <summary>
        /// Composite part names (e.g. "up", "down", "left", "right" for a WASD vector action)
        /// in binding order, resolved against this player's current bindings. Empty when the
        /// action is unknown or not bound as a composite.
        /// </summary>
        public IReadOnlyList<string> GetCompositePartNames(string actionName, string controlScheme = null)
        {
            InputAction action = GetAction(actionName);
            if (action == null) return Array.Empty<string>();

            int index = FindBindingIndex(action, controlScheme ?? ActiveControlScheme, compositePart: null);
            if (index < 0 || !action.bindings[index].isComposite)
                return Array.Empty<string>();

            var names = new List<string>();
            // Composite parts follow their container contiguously. The loop stops at the first
            // binding that is not a part, which starts the next top-level binding.
            for (int i = index + 1; i < action.bindings.Count && action.bindings[i].isPartOfComposite; i++)
                names.Add(action.bindings[i].name);
            return names;
        }

        #endregion

        #region Bindings

        /// <summary>
        /// This player's binding overrides serialized as JSON — the shape
        /// <see cref="LoadBindingOverrides"/> consumes. Per-player stores persist this
        /// string per player index; only the overrides travel, the template stays put.
        /// Returns an empty string when disposed.
        /// </summary>
        public string SaveBindingOverrides()
        {
            return _isDisposed ? string.Empty : Actions.SaveBindingOverridesAsJson();
        }

        /// <summary>
        /// Restores overrides previously produced by <see cref="SaveBindingOverrides"/>.
        /// Always REPLACES what is applied now: a null/empty string clears every override
        /// back to the template bindings, otherwise existing overrides are removed and the
        /// JSON's entries are applied. Fires <see cref="OnBindingsChanged"/>.
        /// </summary>
        public void LoadBindingOverrides(string json)
        {
            if (_isDisposed) return;

            // A null or empty string clears every override rather than being ignored.
            if (string.IsNullOrEmpty(json))
                Actions.RemoveAllBindingOverrides();
            else
                Actions.LoadBindingOverridesFromJson(json);

            OnBindingsChanged?.Invoke(this);
        }

        /// <summary>
        /// Rebinds an action directly to a control path. Returns false when the action or
        /// binding can't be found, the path is null, or the binding is a composite container.
        /// Fires <see cref="OnBindingsChanged"/>.
        /// </summary>
        public bool SetBinding(string actionName, string controlPath, string compositePart = null, string controlScheme = null)
        {
            InputAction action = GetAction(actionName);
            if (action == null || controlPath == null) return false;

            int index = FindBindingIndex(action, controlScheme ?? ActiveControlScheme, compositePart);
            // Composite containers are refused; target a part instead.
            if (index < 0 || action.bindings[index].isComposite) return false;

            SetBindingPath(action, index, controlPath);
            OnBindingsChanged?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Clears overrides — explicit or saved — for a single binding, back to the binding
        /// defined in the template. Targeting is identical to <see cref="SetBinding"/>.
        /// </summary>
        public void ResetBinding(string actionName, string compositePart = null, string controlScheme = null)
        {
            InputAction action = GetAction(actionName);
            if (action == null) return;

            int index = FindBindingIndex(action, controlScheme ?? ActiveControlScheme, compositePart);
            if (index < 0) return;

            action.RemoveBindingOverride(index);
            OnBindingsChanged?.Invoke(this);
        }

        /// <summary>
        /// Clears every binding override back to the bindings defined in the template.
        /// Fires <see cref="OnBindingsChanged"/>.
        /// </summary>
        public void ResetAllBindings()
        {
            if (_isDisposed) return;

            Actions.RemoveAllBindingOverrides();
            OnBindingsChanged?.Invoke(this);
        }

        /// <summary>
        /// Finds the index of the binding matching a scheme and composite part. A null
        /// <paramref name="compositePart"/> matches a top-level binding — the whole composite
        /// container or a plain binding — while a non-null part matches that named part.
        /// </summary>
        private int FindBindingIndex(InputAction action, string controlScheme, string compositePart)
        {
            string bindingGroup = FindBindingGroup(controlScheme);
            ReadOnlyArray<InputBinding> bindings = action.bindings;

            for (int i = 0; i < bindings.Count; i++)
            {
                InputBinding binding = bindings[i];
                bool kindMatches;
                if (compositePart != null)
                {
                    // With a part name, only composite parts are considered. Part names compare
                    // case-insensitively, so "Up" and "up" select the same side.
                    if (!binding.isPartOfComposite) continue;
                    kindMatches = string.Equals(binding.name, compositePart, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // Without a part name, composite parts are skipped, so the result is either a
                    // plain binding or the container of a composite.
                    kindMatches = !binding.isPartOfComposite;
                }

                if (kindMatches && IsBindingInGroup(action, i, bindingGroup))
                    return i;
            }
            return -1;
        }

        /// <summary>Binding group of a named control scheme; null when the scheme is null or unknown (any group matches).</summary>
        private string FindBindingGroup(string controlScheme)
        {
            // With no scheme named, the lookup falls back to the first binding of the requested
            // kind in declaration order.
            if (string.IsNullOrEmpty(controlScheme)) return null;

            InputControlScheme? scheme = _actions.FindControlScheme(controlScheme);
            return scheme?.bindingGroup;
        }

        /// <summary>
        /// Resolves a binding's effective path against this player's own devices. The last
        /// used device is tried first so unbound spare gamepads never win over the one in
        /// hand. Null when nothing connected matches the path.
        /// </summary>
        private InputControl FindControlOnOwnDevices(string bindingPath)
        {
            if (string.IsNullOrEmpty(bindingPath)) return null;

            // The last used device is tried first only while it is still paired to this player, so
            // a device taken by another player never supplies glyphs here.
            if (_lastUsedDevice != null && HasDevice(_lastUsedDevice))
            {
                InputControl fromLastUsed = InputControlPath.TryFindControl(_lastUsedDevice, bindingPath);
                if (fromLastUsed != null) return fromLastUsed;
            }

            foreach (InputDevice device in _devices)
            {
                // The last used device was already tried above.
                if (device == _lastUsedDevice) continue;

                InputControl control = InputControlPath.TryFindControl(device, bindingPath);
                if (control != null) return control;
            }
            return null;
        }

        /// <summary>
        /// Slash-separated path of a control relative to its own device — e.g. "buttonSouth".
        /// Device layouts carry glyph tables keyed this way, so this is what presentation
        /// layers map to sprite entries.
        /// </summary>
        private static string GetPathOnDevice(InputControl control)
        {
            InputDevice device = control.device;
            // The device itself as the bound control has no relative path.
            if (control == device) return string.Empty;

            string path = control.path;
            int devicePathLength = device.path.Length;
            // Strips the device prefix and its separator. For example, "/Gamepad/buttonSouth" with
            // device path "/Gamepad" (length 8) yields Substring(9) = "buttonSouth", and
            // "/Gamepad/leftStick/x" yields "leftStick/x".
            return path.Length > devicePathLength + 1
                ? path.Substring(devicePathLength + 1)
                : path;
        }

        /// <summary>True when the binding at index belongs to the group; a composite container is judged by its first part.</summary>
        private static bool IsBindingInGroup(InputAction action, int bindingIndex, string bindingGroup)
        {
            // A null group means no scheme filter, so every binding matches.
            if (bindingGroup == null) return true;

            ReadOnlyArray<InputBinding> bindings = action.bindings;
            // A composite container carries no groups of its own, so its first part stands in for
            // it. The bounds check covers a container with no parts at the end of the list, which
            // then matches nothing.
            int probe = bindings[bindingIndex].isComposite ? bindingIndex + 1 : bindingIndex;
            return probe < bindings.Count && InputBinding.MaskByGroup(bindingGroup).Matches(bindings[probe]);
        }

        #endregion

        #region Devices

        /// <summary>True when the device is currently paired to this player.</summary>
        public bool HasDevice(InputDevice device) => device != null && _devices.Contains(device);

        /// <summary>
        /// Replaces this player's devices. With a <paramref name="controlScheme"/> the scheme
        /// is activated on the player's user. Without one, ANY paired device provides input
        /// for whatever matches the actions.
        /// </summary>
        public void SetDevices(IEnumerable<InputDevice> devices, string controlScheme = null)
        {
            if (_isDisposed) return;

            string previousScheme = ActiveControlScheme;
            bool wasConnected = _isConnected;
            // The list is copied before unpairing clears _devices, so passing this player's own
            // Devices back in still works.
            PairDevices(new List<InputDevice>(devices), controlScheme);
            _isConnected = wasConnected;
            RefreshConnectionState();

            // OnControlSchemeChanged fires only when the effective scheme differs from before,
            // whether the change came from assignment or from detection.
            if (ActiveControlScheme != previousScheme)
                OnControlSchemeChanged?.Invoke(this);
        }

        /// <summary>Single-device convenience over <see cref="SetDevices(IEnumerable{InputDevice}, string)"/>.</summary>
        public void SetDevice(InputDevice device, string controlScheme = null)
        {
            SetDevices(new[] { device }, controlScheme);
        }

        /// <summary>
        /// Joins a further device to this player's user — e.g. a keyboard and a gamepad to
        /// SHARE one player, or a device that has just connected. Unlike
        /// <see cref="SetDevices(IEnumerable{InputDevice}, string)"/>, the current devices, control
        /// scheme and action maps are untouched, so an active rebind listen survives. Does
        /// nothing while disposed or when the device is null or already paired.
        /// </summary>
        internal void AddDevice(InputDevice device)
        {
            // The current scheme and enabled maps are left untouched, which is why a rebind that
            // is listening survives a device joining.
            if (_isDisposed || device == null || HasDevice(device)) return;

            PairDevice(device);
            RefreshConnectionState();
        }

        private void PairDevices(IReadOnlyList<InputDevice> devices, string controlScheme)
        {
            // Every previous pairing is dropped first; nothing from the old device set is kept.
            UnpairAllDevices();

            // An empty scheme name is treated like null: the scheme then follows the last used
            // device.
            _assignedControlScheme = string.IsNullOrEmpty(controlScheme) ? null : controlScheme;

            foreach (InputDevice device in devices)
            {
                if (device == null) continue;
                PairDevice(device);
            }

            // No user exists when every given device was null or the list was empty.
            if (!_hasUser)
            {
                // No devices: unenforced pairing would fall back to the asset's own device
                // restriction, which is empty for shared assets — possibly grabbing another
                // player's devices. Restricting to none guarantees zero input.
                _actions.devices = new ReadOnlyArray<InputDevice>(Array.Empty<InputDevice>());
                GameLogger.Warning($"Player {PlayerId} has no devices — it receives no input until SetDevices is called.", nameof(InputPlayer));
            }
            else if (_assignedControlScheme != null)
            {
                ActivateAssignedControlScheme();
            }

            _isConnected = _hasUser;
            InitializeActiveControlScheme();
        }

        private void PairDevice(InputDevice device)
        {
            if (_hasUser)
            {
                InputUser.PerformPairingWithDevice(device, _user);
            }
            else
            {
                // The first device creates the user. Later devices join that same user, and the
                // actions are associated only once.
                _user = InputUser.PerformPairingWithDevice(device);
                _hasUser = true;
                _user.AssociateActionsWithUser(_actions);
            }
            // _devices keeps pairing order, which is the order used by glyph fallback, scheme
            // detection and rumble.
            _devices.Add(device);
        }

        private void ActivateAssignedControlScheme()
        {
            InputControlScheme? scheme = _actions.FindControlScheme(_assignedControlScheme);
            if (scheme != null)
                _user.ActivateControlScheme(scheme.Value);
            else
                GameLogger.Warning($"Control scheme '{_assignedControlScheme}' not found in '{_actions.name}'.", nameof(InputPlayer));
        }

        private void UnpairAllDevices()
        {
            // The user may already have been removed elsewhere; only a valid user is unpaired.
            if (_hasUser && _user.valid)
                _user.UnpairDevicesAndRemoveUser();

            _hasUser = false;
            _devices.Clear();
        }

        private void RefreshConnectionState()
        {
            // Connected means a valid user with at least one paired device.
            bool connected = _hasUser && _user.valid && _user.pairedDevices.Count > 0;
            if (connected != _isConnected)
            {
                _isConnected = connected;
                OnConnectionChanged?.Invoke(this);
            }
        }

        /// <summary>Unity-wide user listener; filters for this player's user only.</summary>
        private void HandleUserChange(InputUser user, InputUserChange change, InputDevice device)
        {
            // InputUser.onChange reports changes for every user in the game, so changes for other
            // users are filtered out here.
            if (!_hasUser || user != _user) return;

            if (change == InputUserChange.DeviceLost || change == InputUserChange.DeviceRegained)
                RefreshConnectionState();
        }

        #endregion

        #region Subscriptions

        /// <summary>
        /// Runs <paramref name="handler"/> on the main loop when the named action fires with the
        /// given trigger. Any number of subscribers per action; dispose the returned token to
        /// detach. A missing action or null handler returns <see cref="InputSubscription.EMPTY"/>.
        ///
        /// When the name resolves to actions in several maps, all of them are subscribed.
        /// </summary>
        public IDisposable Subscribe(string actionName, InputActionTrigger trigger, Action handler)
        {
            if (handler == null) return InputSubscription.EMPTY;

            bool isActive = true;

            void RunIfActive()
            {
                if (isActive)
                    handler();
            }

            // UniTask.Post defers the handler to the main loop. A callback posted just before the
            // token is disposed can still run afterwards, which is what the isActive flag guards
            // against.
            IDisposable core = Subscribe(actionName, trigger, _ => UniTask.Post(RunIfActive));
            return new InputSubscription(() =>
            {
                // The flag is cleared before detaching so that any run already posted to the main
                // loop becomes a no-op.
                isActive = false;
                core.Dispose();
            });
        }

        /// <summary>
        /// Raw-context variant — the handler runs synchronously inside the input callback, so
        /// it may read <c>ctx.ReadValue&lt;T&gt;()</c> and the control. Dispose the returned
        /// token to detach. A missing action or null handler returns
        /// <see cref="InputSubscription.EMPTY"/>.
        /// </summary>
        public IDisposable Subscribe(string actionName, InputActionTrigger trigger, Action<InputAction.CallbackContext> handler)
        {
            List<InputAction> actions = FindActions(actionName);
            if (actions == null || handler == null) return InputSubscription.EMPTY;

            // The resolved actions are snapshotted so detaching touches exactly the set that was
            // attached.
            var subscribedActions = actions.ToArray();
            foreach (InputAction action in subscribedActions)
                AttachHandler(action, trigger, handler);

            return new InputSubscription(() =>
            {
                foreach (InputAction action in subscribedActions)
                    DetachHandler(action, trigger, handler);
            });
        }

        private static void AttachHandler(InputAction action, InputActionTrigger trigger, Action<InputAction.CallbackContext> handler)
        {
            switch (trigger)
            {
                // Any other trigger value attaches nothing. DetachHandler mirrors this, so the two
                // stay symmetric.
                case InputActionTrigger.Started: action.started += handler; break;
                case InputActionTrigger.Performed: action.performed += handler; break;
                case InputActionTrigger.Canceled: action.canceled += handler; break;
            }
        }

        private static void DetachHandler(InputAction action, InputActionTrigger trigger, Action<InputAction.CallbackContext> handler)
        {
            switch (trigger)
            {
                case InputActionTrigger.Started: action.started -= handler; break;
                case InputActionTrigger.Performed: action.performed -= handler; break;
                case InputActionTrigger.Canceled: action.canceled -= handler; break;
            }
        }

        #endregion

        #region Action Callback Hookups

        private void HookActionCallbacks()
        {
            // actionTriggered on a map fires for every action and phase in it, so one hook per map
            // feeds both the press buffer and last-used-device tracking.
            foreach (InputActionMap map in _actions.actionMaps)
                map.actionTriggered += HandleActionTriggered;
        }

        private void UnhookActionCallbacks()
        {
            foreach (InputActionMap map in _actions.actionMaps)
                map.actionTriggered -= HandleActionTriggered;
        }

        private void HandleActionTriggered(InputAction.CallbackContext context)
        {
            // Only actions that already have a buffer entry are recorded. ConsumePress creates
            // that entry on its first call for an action, so presses before the first consume are
            // not buffered.
            if (context.phase == InputActionPhase.Performed && _bufferedPresses.ContainsKey(context.action))
                _bufferedPresses[context.action] = true;

            // Canceled still belongs to the press it ends; everything else counts as use.
            if (context.phase != InputActionPhase.Canceled)
                TrackLastUsedDevice(context.control);
        }

        #endregion

        #region Last Used Device

        /// <summary>
        /// A device must produce at least this magnitude right now to count — and switch the
        /// glyph scheme — when it differs from the last used one. Hysteresis against input
        /// blips: idle sticks and drifting gyros report less than this; a real press clears it easily.
        /// </summary>
        private const float LAST_USED_DEVICE_MIN_MAGNITUDE = 0.5f;

        private InputDevice _lastUsedDevice;
        private string _detectedControlScheme;

        /// <summary>
        /// Adopts the control's device when it exceeds the hysteresis threshold (so a still
        /// gyro or drifting stick can't steal the glyphs) and, when the new device matches a
        /// different control scheme than the detected one, adopts that too. Scheme events
        /// therefore fire at most once per switch between input devices, which is what keeps
        /// hot-swapped glyph lookups cheap.
        /// </summary>
        private void TrackLastUsedDevice(InputControl control)
        {
            InputDevice device = control?.device;
            // Repeated input from the current device returns here, so OnLastUsedDeviceChanged and
            // scheme detection run only when the device actually changes.
            if (device == null || device == _lastUsedDevice) return;

            float magnitude = control.EvaluateMagnitude();
            // EvaluateMagnitude reports a negative value when a control cannot compute a
            // magnitude, so such controls skip the threshold and always count as use. Only a
            // measurable actuation below 0.5, such as a stick resting at 0.1, is ignored.
            if (magnitude >= 0f && magnitude < LAST_USED_DEVICE_MIN_MAGNITUDE) return;

            // The device is adopted even when no control scheme supports it. In that case the
            // detected scheme below stays as it was.
            _lastUsedDevice = device;
            // This event is raised before any scheme change, so its handlers still see the
            // previous ActiveControlScheme.
            OnLastUsedDeviceChanged?.Invoke(this);

            string detected = FindControlSchemeFor(device);
            // A null detection keeps the previous detected scheme rather than clearing it, so
            // glyphs never drop to "no scheme" because of an unrecognised device.
            if (detected != null && detected != _detectedControlScheme)
            {
                string previousScheme = ActiveControlScheme;
                _detectedControlScheme = detected;

                // Stays silent when explicit scheme assignment applies, matching SetDevices.
                if (ActiveControlScheme != previousScheme)
                    OnControlSchemeChanged?.Invoke(this);
            }
        }

        private void InitializeActiveControlScheme()
        {
            // The scheme is re-detected from scratch: the first paired device supported by any
            // scheme wins, in pairing order.
            _detectedControlScheme = null;
            foreach (InputDevice device in _devices)
            {
                _detectedControlScheme = FindControlSchemeFor(device);
                if (_detectedControlScheme != null) return;
            }
        }

        private string FindControlSchemeFor(InputDevice device)
        {
            foreach (InputControlScheme scheme in _actions.controlSchemes)
            {
                if (scheme.SupportsDevice(device))
                    return scheme.name;
            }
            return null;
        }

        #endregion

        #region Rumble

        private CancellationTokenSource _rumbleCancellation;

        /// <summary>
        /// Drives this player's paired rumble motors and stops them after
        /// <paramref name="durationSeconds"/>. Motor speeds are clamped to 0..1; the timer is
        /// cancelled on disposal so an in-flight rumble can never touch a gone device.
        /// </summary>
        public void Rumble(float lowFrequency, float highFrequency, float durationSeconds)
        {
            if (_isDisposed) return;

            // Any pending auto-stop is cancelled first, so an earlier rumble's timer cannot cut a
            // newer rumble short.
            CancelRumbleTimer();
            SetMotorSpeeds(Mathf.Clamp01(lowFrequency), Mathf.Clamp01(highFrequency));
            _rumbleCancellation = new CancellationTokenSource();
            StopRumbleAfterAsync(durationSeconds, _rumbleCancellation.Token).Forget();
        }

        /// <summary>Stops rumble now, cancelling any pending auto-stop.</summary>
        public void StopRumble()
        {
            // Stopping zeroes every rumble-capable device, not only the preferred one, so no motor
            // is left running.
            CancelRumbleTimer();

            foreach (InputDevice device in _devices)
            {
                if (device is IDualMotorRumble rumble)
                    rumble.SetMotorSpeeds(0f, 0f);
            }
        }

        private async UniTaskVoid StopRumbleAfterAsync(float durationSeconds, CancellationToken cancellationToken)
        {
            // ignoreTimeScale keeps the duration in real time, so a paused game (time scale 0)
            // cannot leave motors running. SuppressCancellationThrow yields true on cancel instead
            // of throwing.
            bool canceled = await UniTask
                .Delay(TimeSpan.FromSeconds(durationSeconds), ignoreTimeScale: true,
                    cancellationToken: cancellationToken)
                .SuppressCancellationThrow();

            // A cancelled timer means a newer rumble or an explicit stop now owns the motors.
            if (!canceled)
                StopRumble();
        }

        /// <summary>
        /// Applies speeds to rumble motors. When the player has a last used device and that
        /// device is one of its own rumble-capable pads, ONLY that device rumbles — so a
        /// player holding a keyboard plus a gamepad feels their pad, not a motor in the
        /// keyboard. Otherwise every rumble-capable pad gets the rumble, as always.
        /// </summary>
        private void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            // The last used device is preferred only while it can rumble and is still paired to
            // this player.
            bool preferLastUsed = _lastUsedDevice is IDualMotorRumble && HasDevice(_lastUsedDevice);

            foreach (InputDevice device in _devices)
            {
                if (device is IDualMotorRumble rumble &&
                    (!preferLastUsed || device == _lastUsedDevice))
                {
                    rumble.SetMotorSpeeds(lowFrequency, highFrequency);
                }
            }
        }

        private void CancelRumbleTimer()
        {
            if (_rumbleCancellation != null)
            {
                _rumbleCancellation.Cancel();
                _rumbleCancellation.Dispose();
                _rumbleCancellation = null;
            }
        }

        #endregion

        #region Queries

        /// <summary>True while the action is enabled and its control is held. Returns false
        /// when the action is unknown or its map is disabled.</summary>
        public bool GetButton(string actionName)
        {
            // Only enabled actions answer queries. When a name exists in several maps, the first
            // enabled one is used.
            return FindEnabledAction(actionName)?.IsPressed() ?? false;
        }

        /// <summary>True only on the frame the action's control went down. Returns false when
        /// the action is unknown or its map is disabled.</summary>
        public bool GetButtonDown(string actionName)
        {
            return FindEnabledAction(actionName)?.WasPressedThisFrame() ?? false;
        }

        /// <summary>True only on the frame the action's control came up. Returns false when
        /// the action is unknown or its map is disabled.</summary>
        public bool GetButtonUp(string actionName)
        {
            return FindEnabledAction(actionName)?.WasReleasedThisFrame() ?? false;
        }

        /// <summary>Reads the named float action's current value, or 0 when the action is unknown or disabled.</summary>
        public float GetFloat(string actionName) => GetValue<float>(actionName);

        /// <summary>Reads the named Vector2 action's current value, or zero when the action is unknown or disabled.</summary>
        public Vector2 GetVector2(string actionName) => GetValue<Vector2>(actionName);

        /// <summary>Reads the named action's current value, or default when the action is unknown or disabled.</summary>
        public T GetValue<T>(string actionName) where T : struct
        {
            return FindEnabledAction(actionName)?.ReadValue<T>() ?? default;
        }

        /// <summary>
        /// Returns true if the action was pressed (fired its performed callback) since the
        /// last call, then clears the buffer. Unlike <see cref="GetButtonDown"/>, a press that
        /// happened during a frame where no update cycle ran is not lost — it is held until
        /// the next consumer asks for it.
        /// </summary>
        public bool ConsumePress(string actionName)
        {
            List<InputAction> actions = FindActions(actionName);
            if (actions == null) return false;

            bool pressed = false;
            foreach (InputAction action in actions)
            {
                // When a bare name resolves to actions in several maps, a buffered press in any of
                // them counts, and all of their buffers are cleared together.
                if (_bufferedPresses.TryGetValue(action, out bool buffered))
                    pressed |= buffered;
                // Writing false here also registers the action in the buffer. After this call,
                // every later performed press of the action is held until the next consume.
                _bufferedPresses[action] = false;
            }
            return pressed;
        }

        /// <summary>
        /// The named action, resolved the same way queries do: the first ENABLED map action
        /// when one exists, otherwise the first map that declares the name. Use this for raw
        /// access when the query helpers aren't enough (e.g. reading the context).
        /// Null when the action isn't found.
        /// </summary>
        public InputAction GetAction(string actionName)
        {
            List<InputAction> actions = FindActions(actionName);
            if (actions == null) return null;

            // The lookup falls back to the first declaring map, so binding helpers still work
            // while that map is disabled.
            return FindEnabledAction(actionName) ?? actions[0];
        }

        /// <summary>
        /// Indexes every action by its bare name and a "Map/Action" qualified name, so queries
        /// resolve in O(1) instead of scanning all maps per call. A bare name declared in
        /// several maps resolves to all of them, while 'Gameplay/Move' is always exact.
        /// </summary>
        private void BuildActionLookup()
        {
            foreach (InputActionMap map in _actions.actionMaps)
            {
                foreach (InputAction action in map.actions)
                {
                    // Each action is stored under its bare name and its qualified name. For
                    // example, "Jump" in map "Gameplay" is reachable as both "Jump" and
                    // "Gameplay/Jump".
                    AddToLookup(action.name, action);
                    AddToLookup($"{map.name}/{action.name}", action);
                }
            }
        }

        private void AddToLookup(string key, InputAction action)
        {
            if (!_actionsByName.TryGetValue(key, out List<InputAction> actions))
            {
                // Most keys map to a single action.
                actions = new List<InputAction>(1);
                _actionsByName[key] = actions;
            }
            actions.Add(action);
        }

        private List<InputAction> FindActions(string actionName)
        {
            // After disposal every lookup fails, so all queries return their defaults.
            if (_isDisposed || string.IsNullOrEmpty(actionName)) return null;

            if (_actionsByName.TryGetValue(actionName, out List<InputAction> actions))
                return actions;

            // Each missing name is warned about only once, so per-frame queries don't flood the
            // log.
            if (_reportedMissingActions.Add(actionName))
                GameLogger.Warning($"Action '{actionName}' not found in '{_actions.name}'.", nameof(InputPlayer));
            return null;
        }

        private InputAction FindEnabledAction(string actionName)
        {
            List<InputAction> actions = FindActions(actionName);
            if (actions == null) return null;

            for (int i = 0; i < actions.Count; i++)
            {
                if (actions[i].enabled) return actions[i];
            }
            return null;
        }

        #endregion

        #region Rebind

        /// <summary>
        /// Escape cancels a rebind unless the options name another cancel control.
        /// </summary>
        private const string DEFAULT_CANCEL_CONTROL_PATH = "<Keyboard>/escape";

        /// <summary>
        /// How long another, better-matching control is waited for before the first candidate wins.
        /// </summary>
        private const float REBIND_MATCH_WAIT_SECONDS = 0.1f;

        private InputActionRebindingExtensions.RebindingOperation _rebindOperation;

        /// <summary>
        /// Captures the next control pressed for an action binding and stores it as an
        /// override on this player's own asset — other players and the editor asset are
        /// unaffected. The action is disabled for the duration and re-enabled on completion
        /// or cancellation, unless the player was disposed meanwhile.
        ///
        /// The candidate is validated automatically: it must match one of the active control
        /// scheme's device requirements, or an explicit <see cref="InputRebindOptions.AllowedControlPaths"/>.
        /// A taken candidate resolves through <see cref="InputRebindOptions.ConflictPolicy"/>:
        /// Replace swaps the old binding to the action's previous path, Reject restores the
        /// previous path with the new path recorded as the result's conflict.
        /// </summary>
        public async UniTask<InputRebindResult> RebindAsync(
            string actionName,
            InputRebindOptions options = default,
            CancellationToken cancellationToken = default)
        {
            if (_isDisposed) return InputRebindResult.Canceled();

            // Only one operation is tracked, so a second rebind is refused rather than queued.
            if (IsRebinding)
            {
                GameLogger.Warning($"RebindAsync('{actionName}') ignored — a rebind is already running.", nameof(InputPlayer));
                return InputRebindResult.Failed();
            }

            InputAction action = GetAction(actionName);
            if (action == null) return InputRebindResult.Failed();

            string controlScheme = options.ControlScheme ?? ActiveControlScheme;
            int bindingIndex = FindBindingIndex(action, controlScheme, options.CompositePart);
            // A composite container cannot take a single control path; the caller must name a
            // part.
            if (bindingIndex < 0 || action.bindings[bindingIndex].isComposite)
            {
                GameLogger.Warning($"RebindAsync('{actionName}') — no single binding found in scheme '{controlScheme ?? "any"}'. A composite (e.g. WASD) needs options.CompositePart.", nameof(InputPlayer));
                return InputRebindResult.Failed();
            }

            // The path is captured before listening because the rebind overwrites it. Both Replace
            // and Reject need the old value afterwards.
            string previousPath = action.bindings[bindingIndex].effectivePath;

            bool wasCompleted = await WaitForNewBindingAsync(action, bindingIndex, controlScheme, options, cancellationToken);
            // The player may have been disposed during the await, and its asset destroyed with it,
            // so no conflict handling runs then.
            if (_isDisposed || !wasCompleted) return InputRebindResult.Canceled();

            return ResolveConflict(action, bindingIndex, previousPath, controlScheme, options.ConflictPolicy);
        }

        /// <summary>
        /// Cancels an in-flight <see cref="RebindAsync"/>. Its task then resolves to
        /// <see cref="InputRebindResult.Canceled"/>. No-op when no rebind is running.
        /// </summary>
        public void CancelRebind()
        {
            // Cancelling triggers OnCancel, which resolves the pending rebind to false and so to a
            // canceled result.
            _rebindOperation?.Cancel();
        }

        private async UniTask<bool> WaitForNewBindingAsync(
            InputAction action,
            int bindingIndex,
            string controlScheme,
            InputRebindOptions options,
            CancellationToken cancellationToken)
        {
            // Interactive rebinding requires the action to be disabled. The prior state is
            // remembered so that a rebind never enables an action the game had switched off.
            bool wasEnabled = action.enabled;
            action.Disable();

            var completion = new UniTaskCompletionSource<bool>();

            // Pointer position and delta change on any mouse movement and would otherwise be
            // captured as the new binding before the player presses anything.
            var operation = action.PerformInteractiveRebinding(bindingIndex)
                .WithControlsExcluding("<Pointer>/position")
                .WithControlsExcluding("<Pointer>/delta")
                .WithCancelingThrough(options.CancelControlPath ?? DEFAULT_CANCEL_CONTROL_PATH)
                .OnMatchWaitForAnother(REBIND_MATCH_WAIT_SECONDS)
                .OnComplete(_ => completion.TrySetResult(true))
                .OnCancel(_ => completion.TrySetResult(false));

            RestrictCandidateControls(operation, controlScheme, options.AllowedControlPaths);

            _rebindOperation = operation;
            operation.Start();

            bool completed;
            // The external token cancels the operation, which resolves the completion with false.
            // The registration is released right after the await so a later cancel never reaches
            // the disposed operation.
            using (cancellationToken.Register(operation.Cancel))
                completed = await completion.Task;

            operation.Dispose();
            // The slot is cleared only if it still holds this operation.
            if (ReferenceEquals(_rebindOperation, operation))
                _rebindOperation = null;

            // After disposal the asset is destroyed, so the action must not be re-enabled.
            if (wasEnabled && !_isDisposed)
                action.Enable();

            return completed;
        }

        private void RestrictCandidateControls(
            InputActionRebindingExtensions.RebindingOperation operation,
            string controlScheme, string[] allowedControlPaths)
        {
            // Explicit allowed paths replace the scheme's device requirements entirely; the two
            // are never combined.
            if (allowedControlPaths != null && allowedControlPaths.Length > 0)
            {
                foreach (string path in allowedControlPaths)
                    operation.WithControlsHavingToMatchPath(path);
                return;
            }

            // Without a known scheme, candidates are not restricted beyond the pointer exclusions.
            if (string.IsNullOrEmpty(controlScheme)) return;

            InputControlScheme? scheme = _actions.FindControlScheme(controlScheme);
            if (scheme == null) return;

            foreach (InputControlScheme.DeviceRequirement requirement in scheme.Value.deviceRequirements)
                operation.WithControlsHavingToMatchPath(requirement.controlPath);
        }

        private InputRebindResult ResolveConflict(
            InputAction action,
            int bindingIndex,
            string previousPath,
            string controlScheme,
            InputRebindConflictPolicy policy)
        {
            // The interactive rebind has already stored its override, so the effective path is the
            // newly captured control.
            string candidatePath = action.bindings[bindingIndex].effectivePath;
            (InputAction otherAction, int otherIndex) = FindConflictingBinding(action, bindingIndex, candidatePath, controlScheme);

            if (otherAction != null)
            {
                switch (policy)
                {
                    case InputRebindConflictPolicy.Replace:
                        // Replace swaps the bindings: the conflicting binding receives the path
                        // the rebound binding had before the listen.
                        SetBindingPath(otherAction, otherIndex, previousPath);
                        break;
                    case InputRebindConflictPolicy.Reject:
                        // Reject restores the previous path and returns without raising
                        // OnBindingsChanged, since the bindings end up equal to what they were
                        // before the listen.
                        SetBindingPath(action, bindingIndex, previousPath);
                        return InputRebindResult.RejectedByConflict(candidatePath, otherAction.name);
                }
            }

            // This is reached for Replace and for a conflict-free rebind. The conflicting action
            // name is null when nothing conflicted.
            OnBindingsChanged?.Invoke(this);
            return InputRebindResult.Completed(candidatePath, otherAction?.name);
        }

        /// <summary>
        /// Searches the rebound action's own map for another non-composite binding that already
        /// resolves to <paramref name="path"/> under the control scheme's group. Bindings in
        /// other maps are not treated as conflicts.
        /// </summary>
        private (InputAction action, int bindingIndex) FindConflictingBinding(
            InputAction reboundAction, int reboundIndex, string path, string controlScheme)
        {
            string bindingGroup = FindBindingGroup(controlScheme);

            foreach (InputAction other in reboundAction.actionMap.actions)
            {
                ReadOnlyArray<InputBinding> bindings = other.bindings;
                for (int i = 0; i < bindings.Count; i++)
                {
                    // The rebound binding matches its own new path and must not count as a
                    // conflict.
                    if (other == reboundAction && i == reboundIndex) continue;
                    // Composite containers have no control path of their own; only their parts can
                    // collide.
                    if (bindings[i].isComposite) continue;
                    if (!IsBindingInGroup(other, i, bindingGroup)) continue;

                    // Paths compare case-insensitively, so "<Gamepad>/ButtonSouth" and
                    // "<Gamepad>/buttonSouth" are a conflict.
                    if (string.Equals(bindings[i].effectivePath, path, StringComparison.OrdinalIgnoreCase))
                        return (other, i);
                }
            }
            return (null, -1);
        }

        /// <summary>
        /// Applies an override trivially based on whether its path matches the original template path or not
        /// </summary>
        private static void SetBindingPath(InputAction action, int bindingIndex, string path)
        {
            // The template path is compared, not the effective one. Setting a binding back to its
            // template path removes the override instead of storing a redundant one, which keeps
            // saved override JSON to real changes only.
            if (path == action.bindings[bindingIndex].path)
                action.RemoveBindingOverride(bindingIndex);
            else
                action.ApplyBindingOverride(bindingIndex, path);
        }

        #endregion

        #region Construction & Disposal

        /// <summary>
        /// Keys compare case-insensitively, so "jump" finds "Jump".
        /// </summary>
        private readonly Dictionary<string, List<InputAction>> _actionsByName = new Dictionary<string, List<InputAction>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _reportedMissingActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<InputAction, bool> _bufferedPresses = new Dictionary<InputAction, bool>();

        private readonly InputActionAsset _actions;
        private bool _isDisposed;

        /// <summary>
        /// Created via <see cref="InputCoreSystem.AddPlayer"/>. Instantiates a private
        /// copy of <paramref name="template"/> so bindings stay isolated to this player,
        /// pairs the given devices, enables the starting action maps, and hooks the action
        /// and user-change callbacks that power the button buffer and glyph lookups.
        /// </summary>
        internal InputPlayer(int playerId, int index, InputActionAsset template,
            IReadOnlyList<InputDevice> devices, string controlScheme, string[] actionMaps)
        {
            if (template == null)
                throw new InvalidOperationException("InputPlayer requires a non-null InputActionAsset template.");

            PlayerId = playerId;
            Index = index;
            // Instantiate gives this player its own asset, so overrides and enabled states never
            // leak into the template or into other players.
            _actions = UnityEngine.Object.Instantiate(template);
            // The player-specific name shows up in every warning, which tells the players apart in
            // logs.
            _actions.name = $"{template.name} (Player {playerId})";

            // The lookup must exist before anything resolves actions by name, including the
            // starting action maps enabled below.
            BuildActionLookup();
            HookActionCallbacks();
            // Subscribed before pairing so device loss on the new user is never missed.
            InputUser.onChange += HandleUserChange;

            // Devices are paired before maps are enabled, so enabled actions already see this
            // player's device restriction.
            PairDevices(devices, controlScheme);
            EnableStartingActionMaps(actionMaps);
        }

        /// <summary>Disables actions, unpairs devices, and destroys the player's private asset copy.</summary>
        internal void Dispose()
        {
            if (_isDisposed) return;

            // The flag is set first so calls made from OnRemoved handlers, or a second Dispose,
            // return early.
            _isDisposed = true;
            // Handlers run while the asset and devices are still intact, so they can still read
            // bindings or devices.
            OnRemoved?.Invoke(this);

            // Stop owning resources before the asset and devices go away.
            StopRumble();
            CancelRebind();
            UnhookActionCallbacks();
            InputUser.onChange -= HandleUserChange;

            // Actions are disabled before the asset is destroyed and before their devices are
            // unpaired.
            _actions.Disable();
            UnpairAllDevices();
            UnityEngine.Object.Destroy(_actions);

            // Clearing the events releases subscribers that would otherwise be kept alive by a
            // dead player.
            OnRemoved = null;
            OnConnectionChanged = null;
            OnLastUsedDeviceChanged = null;
            OnControlSchemeChanged = null;
            OnBindingsChanged = null;
        }

        #endregion
    }
}
