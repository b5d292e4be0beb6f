/*
 * Fills one character-grid cell from Setup's arguments. When the cell's button is clicked, it
 * plays the click sound and passes the stored character id to the callback given in Setup.
 * SetSelected only toggles the frame, so whoever owns the grid decides which cell counts as
 * selected.
 */
using System;
using ObveRa.Audio;
using TalbeRen.Cosmetics;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Lobby
{
    /// <summary>
    /// One pick in the lobby character grid: an icon, or a colour swatch when
    /// there is no icon, in a background frame.
    /// </summary>
    public class LobbyCharacterSelectionItem : MonoBehaviour
    {
        #region HOOKS
        [SerializeField]
        private Image _icon;
        [SerializeField]
        private Image _background;
        [SerializeField]
        private GameObject _selectedFrame;
        [SerializeField]
        private Button _button;
        #endregion

        private int _characterId;
        private Action<int> _onClick;

        public void Setup(int characterId, Sprite icon, Color? accent, Action<int> onClick)
        {
            _characterId = characterId;
            _onClick = onClick;

            // A null accent leaves the background at its current colour, so a second Setup call
            // with null keeps the earlier accent.
            if (_background != null && accent != null)
            {
                _background.color = accent.Value;
            }

            if (_icon != null)
            {
                if (icon != null)
                {
                    _icon.sprite = icon;
                    // White tint shows the sprite in its own colours; without it, a swatch colour
                    // set by an earlier Setup call would tint the sprite.
                    _icon.color = Color.white;
                }
                else
                {
                    // With no icon, the image keeps whatever sprite it has and only takes the
                    // catalog's character-skin swatch colour for this id.
                    _icon.color = CosmeticCatalog.SwatchColor(CosmeticSlot.CharacterSkin, characterId);
                }
            }

            if (_button != null)
            {
                // Clearing runtime listeners first means repeated Setup calls leave a single
                // HandleClick listener rather than stacking them.
                _button.onClick.RemoveAllListeners();
                _button.onClick.AddListener(HandleClick);
            }
        }

        public void SetSelected(bool selected)
        {
            if (_selectedFrame != null)
            {
                _selectedFrame.SetActive(selected);
            }
        }

        private void HandleClick()
        {
            AudioManager.PlaySound(CommonSound.ButtonClick);
            // The callback is read at click time, so the latest Setup wins; with a null callback,
            // only the sound plays.
            _onClick?.Invoke(_characterId);
        }
    }
}
