/*
 * Owns the list of input players and the rules for who may join: it tracks devices through
 * InputSystem.onDeviceChange, listens for any button press while joining is open, and turns a
 * pressed device into a player built from the shared action asset. Initialize must run before
 * device events reach it. In SinglePlayer mode it builds the one player at once and pairs later
 * devices to it. Joining goes through CanAddPlayer and the control-scheme lookups, then AddPlayer
 * checks the rules again before CreatePlayer adds the player and raises OnPlayerJoined. Shutdown
 * stops listening, removes every player and clears all event subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace ObveRa.Inputs
{
    public class InputCoreSystem : IInputCoreSystem, IGameSystem, IShutdownSystem
    {
        /// <summary>
        /// Ordered by join; each player's Index equals its position here, and RemovePlayer keeps
        /// that true after a removal.
        /// </summary>
        private readonly List<InputPlayer> _players = new();
        /// <summary>
        /// Every player is built from this template. When it is null, no player can be created and
        /// ControlSchemeExists reports every scheme as missing.
        /// </summary>
        private readonly InputActionAsset _actionsTemplate;
        private readonly string[] _defaultActionMaps;

        private bool _isInitialized;
        /// <summary>
        /// Ids start at 1 and only grow, so a removed player's id is never handed out again, unlike
        /// its Index.
        /// </summary>
        private int _nextPlayerId = 1;
        /// <summary>
        /// Non-null exactly while BeginJoinListening's button-press subscription is live;
        /// IsJoinListening reads it.
        /// </summary>
        private IDisposable _joinSubscription;
        /// <summary>
        /// Replaced on each BeginJoinListening and read by HandleAnyButtonPressed on every press.
        /// </summary>
        private InputJoinOptions _joinOptions;

        public event Action<InputDevice> OnDeviceConnected;
        public event Action<InputDevice> OnDeviceDisconnected;
        public event Action<InputJoinRequest> OnJoinRequested;
        public event Action<InputJoinRejection> OnJoinRejected;
        public event Action<InputPlayer> OnPlayerJoined;
        public event Action<InputPlayer> OnPlayerLeft;

        public IReadOnlyList<InputDevice> ConnectedDevices => InputSystem.devices;
        public bool IsJoinListening => _joinSubscription != null;

        public string SystemId => nameof(InputCoreSystem);

        public InputPlayerMode Mode { get; }
        public int MaxPlayers { get; }
        public InputDeviceRules DeviceRules { get; }
        public IReadOnlyList<InputPlayer> Players => _players;
        public int PlayerCount => _players.Count;
        public InputPlayer PrimaryPlayer => _players.Count > 0 ? _players[0] : null;


        public InputCoreSystem(
            InputActionAsset actions,
            InputPlayerMode mode,
            string[] defaultActionMaps = null,
            int maxPlayers = 4,
            InputDeviceRules deviceRules = null)
        {
            _actionsTemplate = actions;
            _defaultActionMaps = defaultActionMaps;
            Mode = mode;
            // SinglePlayer forces a cap of 1; otherwise the cap is clamped up, so a maxPlayers of
            // 0 or -3 becomes 1.
            MaxPlayers = mode == InputPlayerMode.SinglePlayer ? 1 : Mathf.Max(1, maxPlayers);
            DeviceRules = deviceRules;
        }

        public UniTask Initialize()
        {
            // Repeat calls return early, so HandleDeviceChange is subscribed once and no second
            // single player is created.
            if (_isInitialized)
                return UniTask.CompletedTask;
            _isInitialized = true;

            InputSystem.onDeviceChange += HandleDeviceChange;
            WarnAboutMissingControlSchemes();
            InputPrompts.Attach(this);

            // The single player is built from the devices already present; devices that arrive
            // later are paired by HandleDeviceChange.
            if (Mode == InputPlayerMode.SinglePlayer)
                CreateSinglePlayer();

            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Only logs. A rule naming a scheme the asset lacks still loads, but ControlSchemeExists
        /// makes join and sharing skip that scheme.
        /// </summary>
        private void WarnAboutMissingControlSchemes()
        {
            if (DeviceRules == null || _actionsTemplate == null)
                return;

            IEnumerable<string> schemes = DeviceRules.GetAllControlSchemes();
            foreach (string scheme in schemes)
            {
                if (!ControlSchemeExists(scheme))
                {
                    GameLogger.Warning(
                        $"Device rules name control scheme '{scheme}', but '{_actionsTemplate.name}' " +
                        "has no such scheme — devices relying on it cannot be shared.", SystemId);
                }
            }
        }

        public UniTask Shutdown()
        {
            // Players are removed before the events are cleared, so OnPlayerLeft still reaches
            // subscribers for each player removed here.
            EndJoinListening();

            InputPrompts.Detach(this);
            RemoveAllPlayers();

            // Shutdown can run without Initialize; the handler is detached only when it was
            // attached.
            if (_isInitialized)
            {
                InputSystem.onDeviceChange -= HandleDeviceChange;
                _isInitialized = false;
            }

            OnPlayerJoined = null;
            OnPlayerLeft = null;
            OnDeviceConnected = null;
            OnDeviceDisconnected = null;
            OnJoinRequested = null;
            OnJoinRejected = null;

            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Builds a new list on each call from every device InputSystem knows, keeping those no
        /// player holds.
        /// </summary>
        public List<InputDevice> GetUnassignedDevices()
        {
            List<InputDevice> free = new();

            foreach (InputDevice d in InputSystem.devices)
                if (!IsDeviceAssigned(d))
                    free.Add(d);

            return free;
        }

        public bool IsDeviceAssigned(InputDevice device) => GetPlayerForDevice(device) != null;

        public InputPlayer GetPlayer(int index)
        {
            if (TryGetPlayer(index, out InputPlayer player))
                return player;

            GameLogger.Warning($"GetPlayer({index}) out of range — {_players.Count} player(s) active.", SystemId);
            return null;
        }

        public bool TryGetPlayer(int index, out InputPlayer player)
        {
            bool valid = index >= 0 && index < _players.Count;
            player = valid ? _players[index] : null;
            return valid;
        }

        public InputPlayer GetPlayerForDevice(InputDevice device)
        {
            for (int i = 0; i < _players.Count; i++)
                if (_players[i].HasDevice(device))
                    return _players[i];

            return null;
        }

        /// <summary>
        /// Counts every player holding the device, so a keyboard shared by two players gives 2;
        /// this count is compared against the rule's per-device cap.
        /// </summary>
        public int CountPlayersOnDevice(InputDevice device)
        {
            int count = 0;

            for (int i = 0; i < _players.Count; i++)
                if (_players[i].HasDevice(device))
                    count++;

            return count;
        }

        public void ResetAllDevices()
        {
            foreach (InputDevice device in InputSystem.devices)
                InputSystem.ResetDevice(device);
        }

        private void HandleDeviceChange(InputDevice device, InputDeviceChange change)
        {
            switch (change)
            {
                // Pairing happens before OnDeviceConnected, so listeners see the device already on
                // the single player. For removal this handler only raises the event and does not
                // unpair the device.
                case InputDeviceChange.Added or InputDeviceChange.Reconnected:
                    if (Mode == InputPlayerMode.SinglePlayer)
                        PairWithSinglePlayer(device);

                    OnDeviceConnected?.Invoke(device);
                    break;

                case InputDeviceChange.Removed or InputDeviceChange.Disconnected:
                    OnDeviceDisconnected?.Invoke(device);
                    break;
            }
        }

        private void CreateSinglePlayer()
        {
            if (_actionsTemplate == null)
            {
                GameLogger.Error("Cannot create the single player — no InputActionAsset was given to InputCoreSystem.", SystemId);
                return;
            }

            List<InputDevice> usable = new();

            foreach (InputDevice d in InputSystem.devices)
                if (IsUsableBySinglePlayer(d))
                    usable.Add(d);

            CreatePlayer(usable, null, null);
        }

        private void PairWithSinglePlayer(InputDevice device)
        {
            // The && short-circuits, so IsUsableBySinglePlayer, which reads the action asset, runs
            // only once a player exists, and a player exists only when the asset was non-null.
            InputPlayer player = PrimaryPlayer;
            if (player != null && !player.HasDevice(device) && IsUsableBySinglePlayer(device))
                player.AddDevice(device);
        }

        private bool IsUsableBySinglePlayer(InputDevice device)
        {
            // An exclusive device rule wins even over the bare control-scheme check.
            if (DeviceRules != null && !DeviceRules.IsDeviceTypeAllowed(device)
                                    && !DeviceRules.IsCompanionDevice(device))
                return false;

            // An asset with no control schemes accepts any device the rules allow; otherwise the
            // device must fit at least one scheme.
            ReadOnlyArray<InputControlScheme> schemes = _actionsTemplate.controlSchemes;

            if (schemes.Count == 0)
                return true;

            foreach (InputControlScheme scheme in schemes)
                if (scheme.SupportsDevice(device))
                    return true;

            return false;
        }

        /// <summary>
        /// Default options leave AutoAddPlayer false, so presses only raise OnJoinRequested or
        /// OnJoinRejected until the game calls AddPlayer.
        /// </summary>
        public void BeginJoinListening(InputJoinOptions options = default)
        {
            if (Mode == InputPlayerMode.SinglePlayer)
            {
                GameLogger.Warning("BeginJoinListening ignored — single-player mode has no join flow.", SystemId);
                return;
            }

            _joinOptions = options;

            // Idempotent — re-calling just refreshes the automation settings.
            _joinSubscription ??= InputSystem.onAnyButtonPress.Call(HandleAnyButtonPressed);
        }

        public void EndJoinListening()
        {
            if (_joinSubscription == null)
                return;

            _joinSubscription.Dispose();
            _joinSubscription = null;
        }

        /// <summary>
        /// The checks run in order, and the first one that fails sets the reason: the player cap,
        /// the device type, the rule's per-device cap, then, for a device already held, whether a
        /// free scheme remains. Example: a keyboard allowed for 2 players with schemes Left and
        /// Right is held by one player on Left; it passes because Right is still free.
        /// </summary>
        public bool CanAddPlayer(InputDevice device, out InputJoinRejectReason reason)
        {
            reason = InputJoinRejectReason.None;

            if (_players.Count >= MaxPlayers)
                reason = InputJoinRejectReason.PlayerCapReached;
            else if (DeviceRules != null && !DeviceRules.IsDeviceTypeAllowed(device))
                reason = InputJoinRejectReason.DeviceTypeNotAllowed;
            else if (DeviceRules != null && CountPlayersOnDevice(device) >= DeviceRules.GetMaxPlayersForDevice(device))
                reason = InputJoinRejectReason.DeviceFull;
            else if (DeviceRules != null && IsDeviceAssigned(device)
                     && GetNextControlSchemeForDevice(device) == null)
                reason = InputJoinRejectReason.DeviceFull; // Shared, and its slots are all taken.

            return reason == InputJoinRejectReason.None;
        }

        // ========================================================================
        //   CONTROL SCHEMES — device rules are authored in terms of these
        // ========================================================================
        public string GetNextControlSchemeForDevice(InputDevice device)
        {
            // Returns the first scheme, in the rule's order, that exists in the asset and that no
            // player on this device holds. Returns null when the device has no scheme rule or
            // every listed scheme is taken or missing.
            string[] schemes = DeviceRules?.GetControlSchemes(device);
            if (schemes == null)
                return null;

            foreach (string scheme in schemes)
                if (ControlSchemeExists(scheme) && !IsControlSchemeUsedOnDevice(scheme, device))
                    return scheme;

            return null;
        }

        private bool ControlSchemeExists(string scheme) =>
            _actionsTemplate != null && _actionsTemplate.FindControlScheme(scheme) != null;

        /// <summary>
        /// Only players holding this same device count, so two keyboards can each carry a player on
        /// the same scheme.
        /// </summary>
        private bool IsControlSchemeUsedOnDevice(string scheme, InputDevice device)
        {
            foreach (InputPlayer player in _players)
                if (player.AssignedControlScheme == scheme && player.HasDevice(device))
                    return true;

            return false;
        }

        /// <summary>
        /// One press runs through these steps: drop companion-only devices, apply the no-rules gate
        /// for held devices, check CanAddPlayer, resolve the scheme from the pressed control,
        /// announce the request, then add the player if the options ask for it.
        /// </summary>
        private void HandleAnyButtonPressed(InputControl control)
        {
            InputDevice device = control?.device;
            if (device == null)
                return;

            // A device that is only a companion cannot start a join; it joins only when
            // AddCompanionDevices attaches it to its primary device.
            if (DeviceRules != null && DeviceRules.IsCompanionDevice(device) && !DeviceRules.IsDeviceTypeAllowed(device))
                return;

            bool alreadyAssigned = IsDeviceAssigned(device);
            // Without rules there are no schemes to share by, so an already-held device is dropped
            // silently unless AllowAssignedDevices is set. With rules, CanAddPlayer judges sharing
            // instead.
            if (DeviceRules == null && alreadyAssigned && !_joinOptions.AllowAssignedDevices)
                return;

            if (!CanAddPlayer(device, out InputJoinRejectReason reason))
            {
                OnJoinRejected?.Invoke(new InputJoinRejection(device, reason));
                return;
            }

            // A rejection here means the pressed button belongs to a scheme already held on this
            // device, even when another scheme is still free.
            string scheme = ResolveJoinControlScheme(control, out bool schemeTaken);
            if (schemeTaken)
            {
                OnJoinRejected?.Invoke(new InputJoinRejection(device, InputJoinRejectReason.ControlSchemeTaken));
                return;
            }

            OnJoinRequested?.Invoke(new InputJoinRequest(device, alreadyAssigned, scheme));

            if (_joinOptions.AutoAddPlayer)
            {
                // A scheme fixed in the options overrides the resolved one. AddPlayer still runs
                // its own rule and sharing checks, so an automatic add can fail with only a logged
                // warning.
                string schemeToUse = _joinOptions.AutoAddControlScheme ?? scheme;
                string[] maps = string.IsNullOrEmpty(_joinOptions.AutoAddActionMap)
                    ? null
                    : new[] { _joinOptions.AutoAddActionMap };

                AddPlayer(device, schemeToUse, maps);
            }
        }

        /// <summary>
        /// Prefers the scheme that binds the pressed control. Example: the rules give a keyboard
        /// Left and Right, and a player holds Left. A key bound only in Left yields null with
        /// isPressedSchemeTaken true. A key bound in neither scheme yields the next free scheme,
        /// Right.
        /// </summary>
        private string ResolveJoinControlScheme(InputControl control, out bool isPressedSchemeTaken)
        {
            isPressedSchemeTaken = false;
            InputDevice device = control.device;
            string[] schemes = DeviceRules?.GetControlSchemes(device);
            if (schemes == null)
                return null;

            bool pressedSchemeAlreadyChosen = false;

            foreach (string scheme in schemes)
            {
                if (!ControlSchemeExists(scheme) || !IsControlBoundInScheme(control, scheme))
                    continue;

                if (!IsControlSchemeUsedOnDevice(scheme, device))
                    return scheme; // The exact scheme this button belongs to, and it is free.

                pressedSchemeAlreadyChosen = true;
            }

            // When no scheme binding this button is taken, fall back to the next free one.
            isPressedSchemeTaken = pressedSchemeAlreadyChosen;
            return pressedSchemeAlreadyChosen ? null : GetNextControlSchemeForDevice(device);
        }

        /// <summary>
        /// Composite bindings are skipped because their part bindings carry the actual control
        /// paths. The group mask keeps only bindings tagged with this scheme's binding group,
        /// across every action map.
        /// </summary>
        private bool IsControlBoundInScheme(InputControl control, string scheme)
        {
            InputControlScheme? found = _actionsTemplate.FindControlScheme(scheme);
            if (found == null)
                return false;

            InputBinding groupMask = InputBinding.MaskByGroup(found.Value.bindingGroup);

            foreach (InputActionMap map in _actionsTemplate.actionMaps)
                foreach (InputBinding binding in map.bindings)
                {
                    if (binding.isComposite)
                        continue;

                    if (groupMask.Matches(binding) &&
                        InputControlPath.Matches(binding.effectivePath, control))
                        return true;
                }

            return false;
        }

        public InputPlayer AddPlayer(InputDevice device, string controlScheme = null, string[] actionMaps = null)
        {
            return AddPlayer(new[] { device }, controlScheme, actionMaps);
        }

        /// <summary>
        /// Order matters. Nulls are dropped, rules are checked per device, a missing scheme is
        /// filled from the first device, and sharing is checked with that scheme. Companions are
        /// added last, so they are not put through the rule or sharing checks.
        /// </summary>
        public InputPlayer AddPlayer(IEnumerable<InputDevice> devices, string controlScheme = null,
            string[] actionMaps = null)
        {
            if (_players.Count >= MaxPlayers)
            {
                GameLogger.Warning($"AddPlayer ignored — player cap ({MaxPlayers}) reached.", SystemId);
                return null;
            }

            List<InputDevice> deviceList = new();
            foreach (InputDevice d in devices)
                if (d != null)
                    deviceList.Add(d);

            if (!AreDevicesAllowedByRules(deviceList))
                return null;

            // With an empty device list the scheme stays as given, and CreatePlayer receives no
            // devices.
            if (string.IsNullOrEmpty(controlScheme) && deviceList.Count > 0)
                controlScheme = GetNextControlSchemeForDevice(deviceList[0]);

            if (!CanShareDevices(deviceList, controlScheme))
                return null;

            AddCompanionDevices(deviceList);

            return CreatePlayer(deviceList, controlScheme, actionMaps);
        }


        private bool AreDevicesAllowedByRules(List<InputDevice> devices)
        {
            if (DeviceRules == null)
                return true;

            foreach (InputDevice device in devices)
            {
                if (!DeviceRules.IsDeviceTypeAllowed(device))
                {
                    GameLogger.Warning(
                        $"AddPlayer ignored — device type '{device.GetType().Name}' is not allowed by the device rules.",
                        SystemId);
                    return false;
                }

                // An unruled device gets DefaultMaxPlayersPerDevice, which starts at 1.
                int max = DeviceRules.GetMaxPlayersForDevice(device);
                if (CountPlayersOnDevice(device) >= max)
                {
                    GameLogger.Warning(
                        $"AddPlayer ignored — '{device.displayName}' already hosts its max of {max} player(s).",
                        SystemId);
                    return false;
                }
            }

            return true;
        }

        // A device that already has a player can only be shared under an existing scheme no other player on it uses.
        private bool CanShareDevices(List<InputDevice> devices, string controlScheme)
        {
            foreach (InputDevice device in devices)
            {
                if (!IsDeviceAssigned(device))
                    continue;

                if (string.IsNullOrEmpty(controlScheme) || !ControlSchemeExists(controlScheme))
                {
                    GameLogger.Warning(
                        $"AddPlayer ignored — '{device.displayName}' already has a player, and sharing it " +
                        $"needs a control scheme that exists in the action asset (got '{controlScheme ?? "none"}').",
                        SystemId);
                    return false;
                }

                foreach (InputPlayer player in _players)
                {
                    if (!player.HasDevice(device))
                        continue;

                    // A player without a scheme drives every scheme at once.
                    if (player.AssignedControlScheme == null || player.AssignedControlScheme == controlScheme)
                    {
                        GameLogger.Warning(
                            $"AddPlayer ignored — '{device.displayName}' is shared and player {player.PlayerId} " +
                            $"already uses '{player.AssignedControlScheme ?? "every scheme"}'.", SystemId);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// count is read once, so companions appended during the loop are not searched for
        /// companions of their own. A companion already held by a player is never picked, because
        /// FindUnassignedDevice skips assigned devices.
        /// </summary>
        private void AddCompanionDevices(List<InputDevice> devices)
        {
            if (DeviceRules == null)
                return;

            for (int i = 0, count = devices.Count; i < count; i++)
            {
                foreach (Type companion in DeviceRules.GetCompanionTypes(devices[i]))
                {
                    InputDevice match = FindUnassignedDevice(companion);

                    if (match != null && !devices.Contains(match))
                        devices.Add(match);
                }
            }
        }

        /// <summary>
        /// Returns the first match in InputSystem.devices order; subtypes of deviceType match too.
        /// </summary>
        private InputDevice FindUnassignedDevice(Type deviceType)
        {
            foreach (InputDevice device in InputSystem.devices)
                if (deviceType.IsInstanceOfType(device) && !IsDeviceAssigned(device))
                    return device;

            return null;
        }

        /// <summary>
        /// Example: removing index 1 of three players shifts the former index 2 down to 1. The
        /// player is disposed before OnPlayerLeft, so listeners receive a player that is already
        /// disposed.
        /// </summary>
        public bool RemovePlayer(InputPlayer player)
        {
            int index = player != null ? _players.IndexOf(player) : -1;
            if (index < 0)
                return false;

            _players.RemoveAt(index);

            for (int i = index; i < _players.Count; i++)
                _players[i].Index = i; // Stay positional.

            player.Dispose();
            OnPlayerLeft?.Invoke(player);

            return true;
        }

        /// <summary>
        /// An out-of-range index logs GetPlayer's warning and returns false.
        /// </summary>
        public bool RemovePlayer(int index) => RemovePlayer(GetPlayer(index));

        /// <summary>
        /// Walks from the end so RemoveAt never shifts the players still to be visited; no
        /// reindexing is needed because every player is removed.
        /// </summary>
        public void RemoveAllPlayers()
        {
            for (int i = _players.Count - 1; i >= 0; i--)
            {
                InputPlayer player = _players[i];
                _players.RemoveAt(i);

                player.Dispose();
                OnPlayerLeft?.Invoke(player);
            }
        }

        /// <summary>
        /// _nextPlayerId is incremented as the argument is read, so a constructor that throws still
        /// uses up an id. Index is the current count, which matches the player's position once it
        /// is appended.
        /// </summary>
        private InputPlayer CreatePlayer(IReadOnlyList<InputDevice> devices, string controlScheme, string[] actionMaps)
        {
            if (_actionsTemplate == null)
            {
                GameLogger.Error("Cannot create a player — no InputActionAsset was given to InputCoreSystem.", SystemId);
                return null;
            }

            InputPlayer player;

            try
            {
                // actionMaps, when given, replaces the constructor's default maps; both may be
                // null.
                player = new InputPlayer(
                    _nextPlayerId++,
                    _players.Count,
                    _actionsTemplate,
                    devices,
                    controlScheme,
                    actionMaps ?? _defaultActionMaps);
            }
            catch (Exception e)
            {
                GameLogger.Error($"Creating a player failed — {e.Message}", SystemId);
                return null;
            }

            _players.Add(player);
            OnPlayerJoined?.Invoke(player);

            return player;
        }
    }
}
