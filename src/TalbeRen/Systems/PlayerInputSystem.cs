/*
 * Turns the primary input player's state into a PirateInput on each BuildInput call. It chooses
 * between study-mode touch controls, on-screen touch, and action bindings for keyboard or gamepad.
 * After all systems initialize, it attaches key bindings, binds the scene's UI input module to the
 * player, and rebinds on each scene load. Shutdown unhooks these along with the Steam overlay
 * handler. Opening the Steam overlay blocks input and resets devices, and BuildInput records in
 * LocalGasHeld whether gas is held locally.
 */
using TalbeRen.Input;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Inputs;
using ObveRa.Platforms.Steam;
using TalbeRen.Input.Mic;
using TalbeRen.Networking;
using TalbeRen.Settings;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UBind = ObveRa.Inputs.InputUIBinder;

namespace TalbeRen.Systems
{
    /// <summary>
    /// Oyuncu inputlarını toplayıp PirateInput'a çeviren sistem.
    /// IInputCoreSystem üzerinden Unity InputSystem + UI bağlama.
    /// </summary>
    public class PlayerInputSystem : IGameSystem, IPostInitializeSystem, IShutdownSystem
    {
        /// <summary>
        /// Flips the steer sign because PirateMotor treats positive force as a left turn. For
        /// example, a Turn value of 1 becomes a CircularMovement of -1.
        /// </summary>
        private const float CHARACTER_RIGHT_SIGN = -1f;

        private readonly IInputCoreSystem _input;
        private readonly SteamSystem _steam;
        private InputSystemUIInputModule _boundUIModule;
        /// <summary>
        /// The disposable returned by the binder. Disposing it releases the previous UI module
        /// before a new bind.
        /// </summary>
        private System.IDisposable _uiBinding;

        public PlayerInputSystem(IInputCoreSystem input, SteamSystem steam = null)
        {
            _input = input;
            _steam = steam;
            // Subscribed in the constructor, so Shutdown must run to unhook it.
            if (_steam != null) _steam.OnOverlayToggled += HandleOverlayToggled;
        }

        public string SystemId => nameof(PlayerInputSystem);

        public bool InputBlocked { get; set; }
        public bool OverlayOpen { get; private set; }

        public bool IsRacing { get; set; }
        public bool LocalGasHeld { get; private set; }
        /// <summary>
        /// Any of these zeroes input: a manual block, the Steam overlay, the open settings menu, or
        /// not racing. IsRacing defaults to false, so no input is produced until it is set.
        /// </summary>
        bool Blocked => InputBlocked || OverlayOpen || StudySettingsMenu.IsOpen || !IsRacing;

        public InputPlayer Player => _input?.PrimaryPlayer;

        public UniTask Initialize() => UniTask.CompletedTask;

        public UniTask OnSystemsInitialized()
        {
            // With no primary player, nothing is attached or subscribed, yet Shutdown's
            // unsubscribes and Detach still run later.
            if (Player == null) return UniTask.CompletedTask;

            KeyBindings.Attach(Player);

            BindSceneUIModule();
            Player.OnControlSchemeChanged += HandleControlSchemeChanged;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            return UniTask.CompletedTask;
        }

        public UniTask Shutdown()
        {
            if (_steam != null) _steam.OnOverlayToggled -= HandleOverlayToggled;
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            if (Player != null) Player.OnControlSchemeChanged -= HandleControlSchemeChanged;
            _uiBinding?.Dispose();
            _uiBinding = null;
            KeyBindings.Detach();
            return UniTask.CompletedTask;
        }

        void HandleOverlayToggled(bool open)
        {
            OverlayOpen = open;
            _input?.ResetAllDevices();
        }

        void HandleSceneLoaded(Scene scene, LoadSceneMode mode) => BindSceneUIModule();

        void HandleControlSchemeChanged(InputPlayer player) => RefreshCursorVisibility();

        public void RefreshCursorVisibility()
        {
            bool gamepad = Player != null && Player.ActiveControlScheme == "Gamepad";
            // The cursor shows only when it is unlocked and the active scheme is not Gamepad.
            Cursor.visible = Cursor.lockState != CursorLockMode.Locked && !gamepad;
        }

        void BindSceneUIModule()
        {
            var ui = Object.FindFirstObjectByType<InputSystemUIInputModule>();
            // Skips rebinding the module already bound, so scene loads that keep the same module
            // do not rebuild the binding.
            if (ui == null || ui == _boundUIModule || Player == null) return;

            _uiBinding?.Dispose();
            _uiBinding = UBind.Bind(ui, Player);
            _boundUIModule = ui;
            // Applied to each newly bound module right after binding.
            ui.deselectOnBackgroundClick = false;
        }

        static void ApplyMicGas(ref PirateInput input, bool isBlowing)
        {
            // Mic blowing can only turn gas on, never off, and it also sets MousePuff.
            if (!isBlowing) return;
            input.NormalGas = true;
            input.MousePuff = true;
        }

        /// <summary>
        /// PirateMotor input'unu aktif kontrol şemasına göre kurar.
        /// </summary>
        public PirateInput BuildInput()
        {
            var input = new PirateInput();
            var p = Player;
            // When blocked, or when there is no player outside study mode, it returns a default
            // PirateInput and clears LocalGasHeld.
            if (Blocked || (p == null && !StudyMobileControls.Enabled))
            {
                LocalGasHeld = false;
                return input;
            }

            bool micBlow = GameSettings.MicGasEnabled
                && RaspberryMic.HasInstance
                && RaspberryMic.Instance.IsBlowing;

            // Çalışma modunun dokunmatik kontrolleri (mod aktifken joystick+buton'dan gelen).
            if (StudyMobileControls.Enabled)
            {
                // Study mode wins even when the player is null. Its steering is negated directly,
                // scaled by TouchSensitivity and clamped to ±3; for example, Steering 0.5 with
                // sensitivity 2 gives -1. Mic gas is not applied in this branch.
                input.CircularMovement = Mathf.Clamp(-StudyMobileControls.Steering * GameSettings.TouchSensitivity, -3f, 3f);
                input.NormalGas = StudyMobileControls.Gas;
                input.MousePuff = input.NormalGas;
                LocalGasHeld = input.NormalGas;
                return input;
            }

            // p cannot be null here, because the earlier return covers a null player outside study
            // mode.
            if (p.ActiveControlScheme == "Touch")
            {
                input.CircularMovement = Mathf.Clamp(
                    TouchControls.SteerX * GameSettings.TouchSensitivity * CHARACTER_RIGHT_SIGN,
                    -3f,
                    3f);
                input.NormalGas = TouchControls.NormalGas;
                input.MousePuff = TouchControls.NormalGas;
                ApplyMicGas(ref input, micBlow);
                LocalGasHeld = input.NormalGas;
                return input;
            }

            float steer = p.GetFloat("Pirate/Turn");
            if (p.ActiveControlScheme == "Gamepad")
            {
                // Only gamepad input is scaled by sensitivity. Keyboard Turn values reach the ±3
                // clamp unscaled.
                steer *= GameSettings.PadSensitivity;
            }

            // PirateMotor: positive force => steer left. Right stick/arrow-right must steer right.
            input.CircularMovement = Mathf.Clamp(steer * CHARACTER_RIGHT_SIGN, -3f, 3f);
            // Gas comes from the Pirate/Gas button and MousePuff mirrors it. Mic blowing may then
            // force both on.
            input.NormalGas = p.GetButton("Pirate/Gas");
            input.MousePuff = input.NormalGas;
            ApplyMicGas(ref input, micBlow);
            LocalGasHeld = input.NormalGas;
            return input;
        }
    }
}
