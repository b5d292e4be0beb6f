using System;
using Cysharp.Threading.Tasks;
using ObveRa.Audio;
using ObveRa.Core;
using ObveRa.Inputs;
using ObveRa.TalbeRen.UI.Settings;
using TalbeRen.Settings;
using TalbeRen.Systems;
using TalbeRen.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Gameplay
{
    /// <summary>
    /// Pause overlay: CONTINUE · SETTINGS · LEAVE · EXIT TO DESKTOP plus DISCORD and BUG REP.
    ///
    /// LEAVE leaves the session; EXIT leaves and closes the app. Both go through a
    /// confirmation popup first when one is assigned.
    ///
    /// The pause key opens the panel or closes its top layer; Esc/Cancel only closes the
    /// top layer -- open confirmation, else settings, else this pause. While GameEndPanel
    /// is shown, neither key does anything and an open pause is closed.
    /// </summary>
    public class GameplayPausePanel : MonoBehaviour
    {
        [Header("Kökler")]
        [SerializeField] private GameObject     _pauseRoot;
        [SerializeField] private SettingsPanelController _settingsPanel;
        [Tooltip("Asks before LEAVE / EXIT TO DESKTOP. Without one, both act immediately.")]
        [SerializeField] private ConfirmPopup   _confirmPopup;

        [Header("Butonlar")]
        [SerializeField] private Button _continueButton;
        [SerializeField] private Button _settingsButton;
        [SerializeField] private Button _leaveButton;
        [SerializeField] private Button _exitButton;

        [Header("Externals")]
        [SerializeField] private Button _dcButton;
        [SerializeField] private Button _bugRepButton;

        private ConnectionSystem _connection;
        private PlayerInputSystem _input;
        private IDisposable _pauseSubscription;
        private IDisposable _cancelSubscription;
        private IDisposable _navigateSubscription;
        private bool _pauseOpen;
        private bool _settingsOpen;
        private bool _quitting;

        // Frame the current layer was opened or closed on. Further presses reaching
        // this panel in the same frame are swallowed, so one press cannot both open
        // and close a layer.
        private int _layerChangedFrame = -1;

        /// <summary>True while the pause page or the settings opened from it is showing.</summary>
        public bool IsOpen => _pauseOpen || _settingsOpen;

        private bool IsConfirmOpen => _confirmPopup != null && _confirmPopup.IsOpen;

        /// <summary>
        /// Systems may not be ready yet during Awake, so they are resolved in ResolveSystems once
        /// the handler is ready. Until then _connection and _input are null and every use
        /// null-checks them. With no handler, no key subscriptions are ever made.
        /// </summary>
        private void Awake()
        {
            if (CoreSystemHandler.Instance != null)
                CoreSystemHandler.Instance.WhenReady(ResolveSystems);

            _continueButton.onClick.AddListener(HandleContinueClicked);
            _settingsButton.onClick.AddListener(OpenSettings);
            _leaveButton.onClick.AddListener(HandleLeaveClicked);
            _exitButton.onClick.AddListener(HandleExitClicked);
            _dcButton.onClick.AddListener(OpenDiscord);
            _bugRepButton.onClick.AddListener(GoToBugReport);

            // Starts hidden to match _pauseOpen being false.
            _pauseRoot.SetActive(false);

            // A popup left visible in the scene starts closed at once, just as Continue closes
            // it.
            if (_confirmPopup != null) _confirmPopup.Hide(true);

            if (_settingsPanel != null)
            {
                // Our page: settings must walk us back here, not up to the main menu.
                _settingsPanel.Closed += CloseSettings;
                _settingsPanel.Close();
            }
        }

        private void HandleNavigatePressed()
        {
            // Selection is not repaired while leaving, while the end panel shows, or while a
            // confirmation is up.
            if (_quitting || GameEndPanel.IsShown || IsConfirmOpen) return;

            if (_settingsOpen)
            {
                _settingsPanel.RestoreSelectionIfLost();
                return;
            }

            // Selection was lost: put it back on the continue button.
            if (_pauseOpen && UISelection.IsLost)
                UISelection.Select(_continueButton);
        }

        private void OnDestroy()
        {
            if (_continueButton != null) _continueButton.onClick.RemoveListener(HandleContinueClicked);
            if (_settingsButton != null) _settingsButton.onClick.RemoveListener(OpenSettings);
            if (_leaveButton != null) _leaveButton.onClick.RemoveListener(HandleLeaveClicked);
            if (_exitButton != null) _exitButton.onClick.RemoveListener(HandleExitClicked);

            if (_settingsPanel != null) _settingsPanel.Closed -= CloseSettings;
            // Releases the gameplay block so input is not left blocked after this panel is gone.
            if (_input != null) _input.InputBlocked = false;

            _pauseSubscription?.Dispose();
            _cancelSubscription?.Dispose();
            _navigateSubscription?.Dispose();
        }

        private void ResolveSystems()
        {
            // Unity's destroyed check: the ready callback can arrive after this object was
            // destroyed.
            if (this == null) return;

            this.TryGetSystem<ConnectionSystem, CoreSystemHandler>(out _connection);
            this.TryGetSystem<PlayerInputSystem, CoreSystemHandler>(out _input);
            // If _input or Player is null the subscription stays null, and the ?.Dispose calls in
            // OnDestroy tolerate that.
            _pauseSubscription  = _input?.Player?.Subscribe("Global/Pause", InputActionTrigger.Performed, HandlePausePressed);
            _cancelSubscription = _input?.Player?.Subscribe("UI/Cancel",    InputActionTrigger.Performed, HandleCancelPressed);
            _navigateSubscription = UISelection.SubscribeNavigatePressed(_input?.Player, HandleNavigatePressed);
        }

        private void Update()
        {
            // The end panel is on screen: an open pause page is closed, never
            // rendered over the end panel.
            if (GameEndPanel.IsShown && IsOpen && !_quitting)
                Continue();

            // Recomputed every frame rather than on open and close, so the end panel appearing
            // also blocks input.
            ApplyInputBlocking();
        }

        // --- pause key ---

        private void HandlePausePressed()
        {
            // The press made while a key is being bound must not also toggle the panel.
            if (_quitting || GameEndPanel.IsShown || KeyBindings.IsRebinding) return;

            // Closes whichever layer is open. Nothing open: open the pause page.
            bool closed = TryCloseTopLayer();
            if (!closed)
            {
                Open();
                // Stamped after opening, so another copy of this press in the same frame is
                // swallowed by TryCloseTopLayer instead of closing the page it just opened.
                _layerChangedFrame = Time.frameCount;
            }
        }

        // --- Esc (cancel) ---

        private void HandleCancelPressed()
        {
            if (_quitting || GameEndPanel.IsShown || KeyBindings.IsRebinding) return;

            // The result is ignored. With nothing open, Esc does nothing, unlike the pause key.
            TryCloseTopLayer();
        }

        /// <summary>
        /// Closes the topmost open layer -- confirmation, settings, then pause page. True when
        /// something was closed or the press was consumed; false when nothing is open. A settings
        /// layer that cannot close with cancel swallows the press instead.
        /// </summary>
        private bool TryCloseTopLayer()
        {
            // A layer already changed this frame: this is another copy of the same press.
            if (Time.frameCount == _layerChangedFrame) return true;

            if (IsConfirmOpen)      _confirmPopup.Hide(instant: false);
            else if (_settingsOpen)
            {
                if (!_settingsPanel.CanCloseWithCancel) return true; // e.g. still rebinding a key
                CloseSettings();
            }
            else
            {
                // Nothing open: returning false lets the pause key open the page, and the frame is
                // not stamped.
                if (!_pauseOpen) return false;
                Continue();
            }

            // Every real close stamps the frame, so a second handler for the same press closes
            // nothing more.
            _layerChangedFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Blocks gameplay input while this panel or the end panel is showing.
        /// </summary>
        private void ApplyInputBlocking()
        {
            if (_input != null) _input.InputBlocked = IsOpen || GameEndPanel.IsShown;
        }

        // --- pause ---

        public void Open()
        {
            // A repeated Open is a no-op, and it is refused once leaving has started.
            if (_pauseOpen || _quitting) return;
            _pauseOpen = true;

            if (_pauseRoot != null) _pauseRoot.SetActive(true);
            UISelection.Select(_continueButton);
        }

        public void Continue()
        {
            // Closes every layer, confirmation and settings first, so no popup outlives the pause
            // page. The end-panel path in Update relies on this too.
            if (_confirmPopup != null) _confirmPopup.Hide(instant: true);
            if (_settingsOpen)         CloseSettings();

            _pauseOpen = false;
            if (_pauseRoot != null) _pauseRoot.SetActive(false);
            // Cleared so no highlight is left on the screen once the panel is gone.
            UISelection.Clear();
        }

        private void HandleContinueClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            Continue();
        }

        // --- settings ---

        private void OpenSettings()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            if (_settingsPanel == null) return;

            _settingsOpen = true;
            // The page is hidden but _pauseOpen stays true, so IsOpen stays true and closing
            // settings brings the page back.
            if (_pauseRoot != null) _pauseRoot.SetActive(false);
            _settingsPanel.Open();
        }

        /// <summary>Back to the pause page. Also raised by the settings panel's
        /// Closed event.</summary>
        private void CloseSettings()
        {
            if (_settingsPanel != null) _settingsPanel.Close();
            _settingsOpen = false;

            // Continue calls this before clearing _pauseOpen, so the page briefly reactivates and
            // is then hidden again by Continue.
            if (_pauseOpen && _pauseRoot != null) _pauseRoot.SetActive(true);
            // Focus returns to the button that opened settings. On the Continue path it is cleared
            // right after.
            UISelection.Select(_settingsButton);
        }

        // --- leave / exit ---

        private void HandleLeaveClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            AskThen(LeaveRace,
                titleKey: "pause.confirm.leave.title",
                descriptionKey: "pause.confirm.leave.desc",
                confirmKey: "pause.confirm.leave.yes",
                cancelKey: "pause.confirm.leave.no");
        }

        private void HandleExitClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            AskThen(ExitToDesktop,
                titleKey: "pause.confirm.exit.title",
                descriptionKey: "pause.confirm.exit.desc",
                confirmKey: "pause.confirm.exit.yes",
                cancelKey: "pause.confirm.exit.no");
        }

        private void AskThen(Action action, string titleKey, string descriptionKey, string confirmKey, string cancelKey)
        {
            // No new confirmation once leaving has started.
            if (_quitting) return;

            if (_confirmPopup == null)
            {
                action.Invoke();
                return;
            }

            // The popup holds the action from here; it is not run by this method.
            _confirmPopup.Show(titleKey, descriptionKey, confirmKey, cancelKey, action);
        }

        private void LeaveRace()
        {
            if (_quitting) return;
            // Set before anything else so a second click cannot start another leave. Every handler
            // refuses while it is set.
            _quitting = true;

            if (_input != null) _input.InputBlocked = false;
            if (_connection != null) _connection.Leave();
        }

        private void ExitToDesktop()
        {
            if (_quitting) return;
            _quitting = true;
            // Nothing awaits this task; quitting happens inside it.
            LeaveThenQuit().Forget();
        }

        private async UniTaskVoid LeaveThenQuit()
        {
            // Leave the session before quitting.
            if (_connection != null) await _connection.LeaveAsync();
            AppQuit.Now();
        }

        // --- externals ---

        private void OpenDiscord()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            ExternalLinkHelper.OpenDiscord();
        }

        private void GoToBugReport()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            ExternalLinkHelper.OpenBugReport();
        }
    }
}
