/*
 * Play screen that starts hosting, or joins a room by code, through the connection system. It
 * shows that system's last error as text and sends each new message once as a notification. In the
 * local study mode the join controls are hidden and hosting is handed to that mode. Error and
 * language events are subscribed only when a connection system is found, and are removed in
 * OnDestroy. With a run-select popup assigned, hosting waits for a choice there.
 */
using ObveRa.Audio;
using ObveRa.Core;
using ObveRa.Localization;
using ObveRa.Platforms.Steam;
using TalbeRen.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Menu
{
    public class PlayPanel : MenuPanel
    {
        [SerializeField]
        private Button _createLobbyButton;

        [SerializeField]
        private Button _joinButton;

        [SerializeField]
        private TMP_InputField _roomCodeField;

        [SerializeField]
        private TMP_Text _errorText;

        [Tooltip("Optional. Shown before hosting (new game / continue a saved run).")]
        [SerializeField]
        private RunSelectPopup _runSelectPopup;

        private ConnectionSystem _launcher;
        private NotificationSystem _notifications;
        /// <summary>
        /// Last message sent as a notification, so repeated ErrorChanged events with the same text
        /// notify once; it starts empty, so an empty first error sends nothing.
        /// </summary>
        private string _notifiedError = "";

        /// <summary>
        /// While the run-select popup takes cancel, the flow controller's cancel leaves this panel
        /// open.
        /// </summary>
        public override bool CanCloseWithCancel => _runSelectPopup == null || !_runSelectPopup.IsTakingCancel;

        private void Awake()
        {
            if (StudyLocalMode.Enabled)
            {
                // Testing mode is host-only — no room code, no clients.
                if (_joinButton)
                {
                    _joinButton.gameObject.SetActive(false);
                }

                if (_roomCodeField)
                {
                    _roomCodeField.gameObject.SetActive(false);
                }
            }

            if (CoreSystemHandler.Instance != null)
            {
                CoreSystemHandler.Instance.WhenReady(ResolveSystems);
            }

            if (_roomCodeField != null)
            {
                // Added only when missing, so the field doesn't get a second one.
                if (!_roomCodeField.TryGetComponent(out SteamDeckInputField _))
                {
                    _roomCodeField.gameObject.AddComponent<SteamDeckInputField>();
                }
            }

            if (_runSelectPopup != null)
            {
                // Starts hidden, so it appears only when hosting is requested.
                _runSelectPopup.Hide(true);
            }

            if (_createLobbyButton != null)
            {
                _createLobbyButton.onClick.AddListener(HandleCreateLobby);
            }

            if (_joinButton != null)
            {
                _joinButton.onClick.AddListener(HandleJoin);
            }
        }

        private void OnDestroy()
        {
            if (_createLobbyButton != null)
            {
                _createLobbyButton.onClick.RemoveListener(HandleCreateLobby);
            }

            if (_joinButton != null)
            {
                _joinButton.onClick.RemoveListener(HandleJoin);
            }

            if (_launcher != null)
            {
                _launcher.ErrorChanged -= HandleErrorChanged;
            }

            Loc.OnLanguageChanged -= HandleLanguageChanged;
        }

        private void ResolveSystems()
        {
            // The ready callback can arrive after this panel was destroyed.
            if (this == null)
            {
                return;
            }

            this.TryGetSystem<NotificationSystem, CoreSystemHandler>(out _notifications);

            if (this.TryGetSystem<ConnectionSystem, CoreSystemHandler>(out _launcher))
            {
                _launcher.ErrorChanged += HandleErrorChanged;
                Loc.OnLanguageChanged += HandleLanguageChanged;
                // Runs once right away to show any error already present.
                HandleErrorChanged();
            }
        }

        private void HandleErrorChanged()
        {
            string message = RefreshErrorText();
            // Example: two events reporting the same message notify once; a change to empty resets
            // _notifiedError without a notification, so that message notifies again if it comes
            // back.
            if (message == _notifiedError)
            {
                return;
            }

            _notifiedError = message;
            if (!string.IsNullOrEmpty(message))
            {
                _notifications?.Show(message, false, null, null);
            }
        }

        private void HandleLanguageChanged(string _)
        {
            // Only the visible line re-localizes; the notification stays as it was.
            RefreshErrorText();
        }

        private string RefreshErrorText()
        {
            // Empty text when no connection system was found.
            string message = _launcher != null ? _launcher.LastError : "";
            if (_errorText != null)
            {
                _errorText.text = message;
            }

            return message;
        }

        private void HandleCreateLobby()
        {
            // The study mode path returns before the click sound plays.
            if (StudyLocalMode.Enabled)
            {
                StudyLocalMode.StartFromMenu();
                return;
            }

            AudioManager.PlaySound(CommonSound.ButtonClick);

            if (_launcher == null)
            {
                return;
            }

            if (_runSelectPopup == null)
            {
                _launcher.StartHost();
                return;
            }

            // StartHost is passed as the callback, so hosting begins only if the popup invokes it.
            _runSelectPopup.Show(_launcher.StartHost);
        }

        private void HandleJoin()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);

            if (_launcher == null || _roomCodeField == null || string.IsNullOrWhiteSpace(_roomCodeField.text))
            {
                return;
            }

            // Example: " ab12 " becomes "AB12"; blank or whitespace-only input was already
            // rejected above.
            _launcher.RoomCode = _roomCodeField.text.Trim().ToUpperInvariant();
            _launcher.StartClient();
        }
    }
}
