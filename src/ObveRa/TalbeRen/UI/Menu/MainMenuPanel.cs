/*
 * Wires the main menu buttons in Awake and removes those listeners in OnDestroy. Local co-op
 * either runs the study-mode start flow or calls ConnectionSystem.StartSolo, directly or through
 * the run-select popup. The ConnectionSystem arrives asynchronously, and until it does, local
 * co-op does nothing beyond the click sound. The other two buttons quit the application and open
 * an external link.
 */
using TMPro;
using ObveRa.Audio;
using ObveRa.Core;
using TalbeRen.Backend;
using ObveRa.Utils;
using TalbeRen.Systems;
using TalbeRen.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Menu
{
    public class MainMenuPanel : MonoBehaviour
    {
        [SerializeField] private Button _localCoopButton;
        [SerializeField] private Button _exitButton;
        [SerializeField] private TMP_Text _applicationInfoText;

        [Tooltip("Optional. Shown before Local Co-op starts (new game / continue a saved run).")]
        [SerializeField] private RunSelectPopup _runSelectPopup;

        [Header("External")]
        [SerializeField] private Button _dcButton;
        /// <summary>
        /// Null until the WhenSystemReady callback delivers the system; it is only requested when
        /// CoreSystemHandler.Instance exists.
        /// </summary>
        private ConnectionSystem _connection;
        
        private void Awake()
        {
            _applicationInfoText.text = CoreSystemHandler.ApplicaitonInfo;

            if (CoreSystemHandler.Instance != null)
            {
                this.WhenSystemReady<ConnectionSystem, CoreSystemHandler>(system =>
                {
                    // Unity's overloaded null check guards against the callback arriving after
                    // this panel has been destroyed.
                    if (this != null) _connection = system;
                });
            }

            // Hidden instantly so the popup starts invisible without playing a hide transition.
            if (_runSelectPopup != null)
                _runSelectPopup.Hide(instant: true);

            // The local co-op button and the popup are optional, while the exit and external
            // buttons are used without null checks.
            if (_localCoopButton != null)
                _localCoopButton.onClick.AddListener(HandleLocalCoop);

            _exitButton.onClick.AddListener(HandleExit);
            _dcButton.onClick.AddListener(OpenDiscord);
        }

        private void OnDestroy()
        {
            if (_localCoopButton != null)
                _localCoopButton.onClick.RemoveListener(HandleLocalCoop);

            _exitButton.onClick.RemoveListener(HandleExit);
            _dcButton.RemoveListener(OpenDiscord);
        }

        private void HandleLocalCoop()
        {
            // Study modunda buton kendi başlangıç akışını çalıştırır.
            if (StudyLocalMode.Enabled)
            {
                StudyLocalMode.StartFromMenu();
                return;
            }

            AudioManager.PlaySound(CommonSound.ButtonClick);
            if (_connection == null) return;

            // With a popup, StartSolo is handed to Show as a callback instead of being called
            // directly.
            if (_runSelectPopup == null)
                _connection.StartSolo();
            else
                _runSelectPopup.Show(_connection.StartSolo);
        }

        private void HandleExit()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            AppQuit.Now();
        }

        private void OpenDiscord()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            ExternalLinkHelper.OpenDiscord();
        }
    }
}
