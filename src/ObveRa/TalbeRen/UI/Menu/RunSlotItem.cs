using System;
using ObveRa.Audio;
using ObveRa.Localization;
using TalbeRen.Save;
using TalbeRen.Track;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Menu
{
    /// <summary>
    /// One host-run summary row shared by the run list and the run details:
    /// map name, last-updated date and elapsed game time. The row doubles as
    /// its own select button — OnSelected fires on click. A display-only
    /// instance leaves the button hook empty (only text binds).
    /// </summary>
    public class RunSlotItem : MonoBehaviour
    {
        #region HOOKS
        [Tooltip("Optional. Leave empty on a display-only item (the run details).")]
        [SerializeField]
        private Button _selectButton;
        [SerializeField]
        private LocalizedText _mapLabel;
        [SerializeField]
        private TMP_Text _dateLabel;
        [SerializeField]
        private TMP_Text _timeLabel;
        #endregion

        /// <summary>
        /// Set only by Bind; null until the row is bound.
        /// </summary>
        public string RunId { get; private set; }

        /// <summary>Navigation anchor for keyboard/gamepad selection; null on a display-only item.</summary>
        public Selectable SelectButton => _selectButton;

        public event Action<RunSlotItem> OnSelected;

        private void Awake()
        {
            if (_selectButton != null)
            {
                _selectButton.onClick.AddListener(HandleSelectClicked);
            }
        }

        private void OnDestroy()
        {
            if (_selectButton != null)
            {
                _selectButton.onClick.RemoveListener(HandleSelectClicked);
            }
        }

        public void Bind(HostRunData run)
        {
            RunId = run.id;
            if (_mapLabel != null)
            {
                _mapLabel.SetKey(MapNameKey(run.mapId));
            }

            if (_dateLabel != null)
            {
                _dateLabel.text = FormatDate(run.updatedAt);
            }

            if (_timeLabel != null)
            {
                _timeLabel.text = FormatTime(run.elapsedSeconds);
            }
        }

        private void HandleSelectClicked()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            OnSelected?.Invoke(this);
        }

        // Map 7 is the platform map, everything else is the parkour map.
        private static string MapNameKey(int mapId)
        {
            return mapId == LevelBuilder.PlatformMap ? "map.platform" : "map.parkur";
        }

        // Unix ms -> local date.
        private static string FormatDate(long unixMilliseconds)
        {
            // The stored value is read as UTC milliseconds since the epoch; converting to the
            // device zone can move the shown day away from the UTC day.
            DateTimeOffset date = DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds);
            date = date.ToLocalTime();
            // Invariant culture keeps the digits and separators the same on every locale.
            return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Elapsed game seconds -> Hms. Minutes (1m05s) up to an hour (1h05m35s).
        private static string FormatTime(float seconds)
        {
            // The cast truncates and negative values clamp to 0. Example: 65.9 becomes 65, shown
            // as "1m05s"; -3 becomes "0m00s".
            int total = Mathf.Max(0, (int)seconds);
            int hours = total / 3600;
            int minutes = (total / 60) % 60;
            int secs = total % 60;
            // Under an hour the hours part is left out, and the minutes are not zero-padded.
            if (hours <= 0)
            {
                return $"{minutes}m{secs:00}s";
            }

            return $"{hours}h{minutes:00}m{secs:00}s";
        }
    }
}
