using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using ObveRa.Inputs;
using ObveRa.Localization;
using TalbeRen.Save;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace TalbeRen.Settings
{
    /// <summary>
    /// Single source of truth for input bindings. Bindings live on the attached <see cref="InputPlayer"/>;
    /// without a player the getters return "—" / nothing, and imported data waits until one attaches.
    /// </summary>
    public static class KeyBindings
    {
        /// <summary>Number of rebindable actions.</summary>
        public const int ActionCount = 3;

        // Defaults of the old PlayerPrefs bindings; a stored value equal to its default is not re-applied.
        static readonly Key[] LEGACY_KEYBOARD_DEFAULTS = { Key.A, Key.D, Key.Space };
        /// <summary>
        /// Entries are indexed by (GameAction)i, so their order must match the GameAction order
        /// used by BindingOf: MoveLeft, MoveRight, NormalGas.
        /// </summary>
        static readonly GamepadButton[] LEGACY_GAMEPAD_DEFAULTS = { GamepadButton.DpadLeft, GamepadButton.DpadRight, GamepadButton.RightShoulder };
        /// <summary>
        /// Only the presence of this key is checked, as a sign that legacy prefs exist. Its value
        /// is never read.
        /// </summary>
        const string LEGACY_SCHEME_KEY = "pp_control_scheme";

        /// <summary>
        /// Returned when no player is attached or the player reports an empty display string.
        /// </summary>
        public const string UNASSIGNED = "—";

        static InputPlayer _player;

        /// <summary>True when the active control scheme is the gamepad.</summary>
        public static bool IsGamepadScheme => _player != null && _player.ActiveControlScheme == "Gamepad";

        /// <summary>
        /// Raised on attach and whenever the attached player changes its control scheme or
        /// bindings.
        /// </summary>
        public static event Action OnChanged;

        internal static void Attach(InputPlayer player)
        {
            // Detach first so that attaching again never leaves two subscriptions on the same or
            // the previous player.
            Detach();
            _player = player;
            _player.OnControlSchemeChanged += HandlePlayerChanged;
            _player.OnBindingsChanged += HandlePlayerChanged;
            // Pending imported data is applied before OnChanged, so listeners already see the
            // imported bindings.
            if (_pendingData != null)
            {
                Apply(_pendingData);
                _pendingData = null;
            }
            OnChanged?.Invoke();
        }

        internal static void Detach()
        {
            // Does nothing when no player is attached, so Attach can always call it.
            if (_player == null) return;
            _player.OnControlSchemeChanged -= HandlePlayerChanged;
            _player.OnBindingsChanged -= HandlePlayerChanged;
            _player = null;
        }

        static void HandlePlayerChanged(InputPlayer _) => OnChanged?.Invoke();

        /// <summary>Effective binding display string for <paramref name="action"/> under <paramref name="controlScheme"/> (e.g. "Space", "LMB", "South Button"). "—" when unassigned.</summary>
        public static string DisplayName(GameAction action, string controlScheme = null)
        {
            if (_player == null) return UNASSIGNED;
            // A null scheme means the player's currently active scheme.
            controlScheme ??= IsGamepadScheme ? "Gamepad" : "Keyboard&Mouse";
            var (actionMap, compositePart) = BindingOf(action);
            var name = _player.GetBindingDisplayString(actionMap, compositePart, controlScheme);
            if (string.IsNullOrEmpty(name)) return UNASSIGNED;
            // Only "Space" is localized. Every other name is shown exactly as the player reports
            // it.
            if (name == "Space") return Loc.Get("common.space");
            return name;
        }

        /// <summary>
        /// The effective binding for <paramref name="action"/> under <paramref name="controlScheme"/>, as a
        /// sprite/text bundle for a UI widget.
        /// </summary>
        public static InputPromptContent Prompt(GameAction action, string controlScheme)
        {
            // Returns empty content while no player is attached.
            if (_player == null) return default;
            var (actionMap, compositePart) = BindingOf(action);
            return InputPrompts.Resolve(_player, actionMap, compositePart, controlScheme);
        }

        /// <summary>Localized display label for an action (e.g. "Move Left").</summary>
        public static string Label(GameAction action) => action switch
        {
            GameAction.MoveLeft => Loc.Get("action.move_left"),
            GameAction.MoveRight => Loc.Get("action.move_right"),
            GameAction.NormalGas => Loc.Get("action.normal_gas"),
            _ => action.ToString(),
        };

        /// <summary>
        /// Replace the binding for <paramref name="action"/> under <paramref name="controlScheme"/> by listening for the
        /// next captured input (keyboard for "Keyboard&amp;Mouse", gamepad for "Gamepad").
        /// Returns false when cancelled or another rebind is already in progress.
        /// </summary>
        public static async UniTask<bool> RebindAsync(GameAction action, string controlScheme, CancellationToken cancellationToken)
        {
            // A rebind already in progress gives the same false result as a cancelled one.
            if (_player == null || _player.IsRebinding) return false;
            bool gamepad = controlScheme == "Gamepad";
            var (actionMap, compositePart) = BindingOf(action);
            var options = new InputRebindOptions
            {
                ControlScheme = controlScheme,
                CompositePart = compositePart,
                AllowedControlPaths = new[] { gamepad ? GamepadPath : KeyboardPath },
                CancelControlPath = gamepad ? GAMEPAD_CANCEL_CONTROL_PATH : KEYBOARD_CANCEL_CONTROL_PATH,
            };
            // Only gamepad rebinds pause the UI map, and only when it was enabled, so the finally
            // block re-enables only what this call disabled.
            bool isMenuInputPaused = gamepad && _player.IsActionMapEnabled("UI");
            if (isMenuInputPaused) _player.DisableActionMap("UI");
            try
            {
                var result = await _player.RebindAsync(actionMap, options, cancellationToken);
                // Bindings are saved only when the rebind completes.
                if (result.IsCompleted) Save();
                return result.IsCompleted;
            }
            finally
            {
                // This runs in finally, so IsRebinding stays true for the rest of this frame after
                // a completion, a cancel or an exception alike.
                _rebindEndFrame = Time.frameCount;

                // The player may have detached during the await. In that case the UI map is left
                // as it is.
                if (isMenuInputPaused && _player != null)
                    _player.EnableActionMap("UI");
            }
        }

        /// <summary>Cancel an in-progress rebind (from the UI). No‑op if not rebinding.</summary>
        public static void CancelRebind() => _player?.CancelRebind();

        /// <summary>Reset both control schemes' bindings to the project defaults and persist.</summary>
        public static void ResetDefaults()
        {
            if (_player != null)
            {
                _player.ResetAllBindings();
            }
            else
            {
                // With no player, the pending import is dropped, so Export writes an empty
                // override string and the defaults apply on the next load.
                _pendingData = null;
            }
            Save();
        }

        // ── Internals ────────────────────────────────────────────────────────────

        static (string actionMap, string compositePart) BindingOf(GameAction action) => action switch
        {
            GameAction.MoveLeft => ("Pirate/Turn", "negative"),
            GameAction.MoveRight => ("Pirate/Turn", "positive"),
            _ => ("Pirate/Gas", null), // NormalGas — whole action
        };

        /// <summary>True while a rebind is in progress, or in the same frame one just finished — used by the
        /// gamepad Escape guard to stop the rebind's cancel press also dismissing an open menu.</summary>
        public static bool IsRebinding => (_player != null && _player.IsRebinding) || Time.frameCount == _rebindEndFrame;

        /// <summary>
        /// Also serves as the bind path for GamepadButton.Start in legacy migration.
        /// </summary>
        const string GAMEPAD_CANCEL_CONTROL_PATH = "<Gamepad>/start";
        const string KEYBOARD_CANCEL_CONTROL_PATH = "<Keyboard>/escape";

        /// <summary>Frame the last rebind ended in; cleared by nothing, just frame-compared.</summary>
        static int _rebindEndFrame = -1;

        /// <summary>Queues a debounced save of the bindings.</summary>
        static void Save() => SettingsSaveScheduler.Request(PuffSaveKeys.KeyBindings);

        internal static KeyBindingsData Export()
        {
            // Save live bindings; before any player attaches, keep the pending override string as-is.
            string overrides = _player != null ? _player.SaveBindingOverrides() : _pendingData?.overrides;
            // An empty string instead of null means saved data always takes the overrides branch
            // in Apply and never re-runs the legacy arrays.
            return new KeyBindingsData { overrides = overrides ?? string.Empty };
        }

        static KeyBindingsData _pendingData;

        internal static void Import(KeyBindingsData data)
        {
            // Before a player attaches, only the latest import is kept. It is applied in Attach.
            if (_player == null) { _pendingData = data; return; }
            Apply(data);
        }

        static void Apply(KeyBindingsData data)
        {
            // Null data resets to the project defaults.
            if (data == null) { _player.ResetAllBindings(); return; }
            // A non-null override string wins, and the legacy arrays are ignored.
            if (data.overrides != null) { _player.LoadBindingOverrides(data.overrides); return; }
            // Legacy path: start from defaults and apply only entries that differ from the old
            // default. Arrays shorter than ActionCount leave the missing actions at default.
            _player.ResetAllBindings();
            for (int i = 0; i < ActionCount; i++)
            {
                var (actionMap, compositePart) = BindingOf((GameAction)i);
                if (data.keyboard != null && i < data.keyboard.Length && data.keyboard[i] != LEGACY_KEYBOARD_DEFAULTS[i])
                {
                    string path = KeyControlPath(data.keyboard[i]);
                    if (path != null) _player.SetBinding(actionMap, path, compositePart, "Keyboard&Mouse");
                }
                if (data.gamepad != null && i < data.gamepad.Length && data.gamepad[i] != LEGACY_GAMEPAD_DEFAULTS[i])
                {
                    string path = GamepadButtonControlPath(data.gamepad[i]);
                    if (path != null) _player.SetBinding(actionMap, path, compositePart, "Gamepad");
                }
            }
            // Saving here persists migrated legacy bindings as an override string, so later loads
            // take the overrides branch.
            Save();
        }

        const string KeyboardPath = "<Keyboard>";
        const string GamepadPath = "<Gamepad>";

        static string KeyControlPath(Key key)
        {
            var kb = Keyboard.current;
            // Null skips the binding, which leaves that action on its default. This happens for
            // Key.None and when no keyboard is present.
            if (key == Key.None || kb == null) return null;
            KeyControl control = kb[key];
            return control != null ? $"<Keyboard>/{control.name}" : null;
        }

        static string GamepadButtonControlPath(GamepadButton button)
        {
            // Buttons without a mapping give null and are skipped by Apply.
            return button switch
            {
                GamepadButton.DpadUp => GamepadPath + "/dpad/up",
                GamepadButton.DpadDown => GamepadPath + "/dpad/down",
                GamepadButton.DpadLeft => GamepadPath + "/dpad/left",
                GamepadButton.DpadRight => GamepadPath + "/dpad/right",
                GamepadButton.North => GamepadPath + "/buttonNorth",
                GamepadButton.East => GamepadPath + "/buttonEast",
                GamepadButton.South => GamepadPath + "/buttonSouth",
                GamepadButton.West => GamepadPath + "/buttonWest",
                GamepadButton.LeftShoulder => GamepadPath + "/leftShoulder",
                GamepadButton.RightShoulder => GamepadPath + "/rightShoulder",
                GamepadButton.LeftTrigger => GamepadPath + "/leftTrigger",
                GamepadButton.RightTrigger => GamepadPath + "/rightTrigger",
                GamepadButton.LeftStick => GamepadPath + "/leftStickPress",
                GamepadButton.RightStick => GamepadPath + "/rightStickPress",
                GamepadButton.Start => GAMEPAD_CANCEL_CONTROL_PATH,
                GamepadButton.Select => GamepadPath + "/select",
                _ => null,
            };
        }

        /// <summary>
        /// Either the scheme key or the MoveLeft keyboard key counts as evidence of legacy data.
        /// </summary>
        internal static bool HasLegacyPlayerPrefs() =>
            PlayerPrefs.HasKey(LEGACY_SCHEME_KEY) || PlayerPrefs.HasKey(LegacyKeyboardKey(GameAction.MoveLeft));

        internal static void ImportLegacyPlayerPrefs()
        {
            KeyBindingsData data = new KeyBindingsData
            {
                keyboard = new Key[ActionCount],
                gamepad = new GamepadButton[ActionCount],
            };
            for (int i = 0; i < ActionCount; i++)
            {
                // A missing pref falls back to the old default, which Apply then skips, so only
                // real rebinds carry over.
                data.keyboard[i] = (Key)PlayerPrefs.GetInt(LegacyKeyboardKey((GameAction)i), (int)LEGACY_KEYBOARD_DEFAULTS[i]);
                data.gamepad[i] = (GamepadButton)PlayerPrefs.GetInt(LegacyGamepadKey((GameAction)i), (int)LEGACY_GAMEPAD_DEFAULTS[i]);
            }
            // Goes through Import, so it waits for a player to attach if none is attached yet.
            Import(data);
        }

        static string LegacyKeyboardKey(GameAction action) => "pp_kb_" + action;
        static string LegacyGamepadKey(GameAction action) => "pp_gp_" + action;
    }

    /// <summary>The player's explicitly chosen language.</summary>
    public static class LanguagePreference
    {
        const string LegacyPrefKey = "pp_lang";
        static string _chosen;   // what the player explicitly picked (null = unset → use system language)

        public static string Current => Loc.CurrentLanguage;

        /// <summary>Switches the language and, when it changed, records and saves it as the player's choice.</summary>
        public static void Set(string code)
        {
            var system = Loc.System;
            // An unavailable localization system or a rejected code leaves the stored choice
            // untouched.
            if (system == null || !system.SetLanguage(code, persist: false)) return;
            // The comparison uses the resolved CurrentLanguage, so choosing the current language
            // again saves nothing.
            if (_chosen == system.CurrentLanguage) return;

            _chosen = system.CurrentLanguage;
            SettingsSaveScheduler.Request(PuffSaveKeys.Language);
        }

        /// <summary>
        /// Null when the player never chose a language. The writer then skips saving.
        /// </summary>
        internal static LanguageData Export()
            => _chosen == null ? null : new LanguageData { code = _chosen };

        internal static void Import(LanguageData data)
        {
            // A null or empty code keeps the system language.
            if (string.IsNullOrEmpty(data?.code)) return;
            var system = Loc.System;
            if (system != null && system.SetLanguage(data.code, persist: false))
                _chosen = system.CurrentLanguage;
        }

        internal static LanguageData ReadLegacyPlayerPrefs()
        {
            string code = PlayerPrefs.GetString(LegacyPrefKey, "");
            return string.IsNullOrEmpty(code) ? null : new LanguageData { code = code };
        }

        /// <summary>
        /// Statics survive between play sessions when domain reload is off, so they are reset at
        /// play start.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _chosen = null;
    }

    /// <summary>Coalesces bursts of settings writes into one save per data key. Pending keys are written
    /// from <see cref="Application.onBeforeRender"/> once <see cref="SaveDelaySeconds"/> has passed since the
    /// last request, on focus loss, or on an explicit <see cref="Flush"/>.</summary>
    internal static class SettingsSaveScheduler
    {
        static Action<System.Collections.Generic.IReadOnlyCollection<string>> _writer;

        /// <summary>Persists the flushed keys; set by <see cref="TalbeRen.Save.SettingsPersistenceSystem"/>.
        /// Clearing it cancels a scheduled flush.</summary>
        internal static Action<System.Collections.Generic.IReadOnlyCollection<string>> Writer
        {
            get => _writer;
            set
            {
                _writer = value;
                // Only the timer is stopped. Dirty keys stay queued.
                if (_writer == null) Unschedule();
            }
        }

        static readonly System.Collections.Generic.HashSet<string> _dirty = new();
        static bool _scheduled;
        static double _saveAt;
        const double SaveDelaySeconds = 0.3;

        internal static void Request(string saveKey)
        {
            // The key is recorded even with no writer or outside play mode. It waits for the next
            // Flush or DiscardPending.
            _dirty.Add(saveKey);
            if (_writer == null || !Application.isPlaying) return;

            // Each request pushes the deadline out, so requests at 1.0s and 1.2s flush at 1.5s or
            // later.
            _saveAt = Time.realtimeSinceStartupAsDouble + SaveDelaySeconds;
            // Subscribes only once per schedule.
            if (_scheduled) return;
            _scheduled = true;
            Application.onBeforeRender += TryFlush;
            Application.focusChanged += OnFocusChanged;
        }

        /// <summary>Writes all pending keys now.</summary>
        internal static void Flush()
        {
            Unschedule();
            if (_writer == null || _dirty.Count == 0) return;
            // The set is copied and cleared before the writer runs, so requests raised during the
            // write queue up for the next flush.
            var keys = new System.Collections.Generic.List<string>(_dirty);
            _dirty.Clear();
            _writer(keys);
        }

        /// <summary>Drops pending keys without writing them.</summary>
        internal static void DiscardPending()
        {
            Unschedule();
            _dirty.Clear();
        }

        static void Unschedule()
        {
            if (!_scheduled) return;
            _scheduled = false;
            Application.onBeforeRender -= TryFlush;
            Application.focusChanged -= OnFocusChanged;
        }

        static void TryFlush()
        {
            // Polled once per rendered frame.
            if (Time.realtimeSinceStartupAsDouble >= _saveAt) Flush();
        }

        static void OnFocusChanged(bool focused)
        {
            if (!focused) Flush();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            // Unsubscribing first keeps handlers from the previous play session off the static
            // Application events.
            Unschedule();
            _dirty.Clear();
            _writer = null;
            _saveAt = 0;
        }
    }
}
