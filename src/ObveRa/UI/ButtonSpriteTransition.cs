/*
 * Swaps an Image's sprite per button state as the ButtonTransition base reports it; changes are
 * always immediate, so the instant flag is ignored. Any state left without a sprite falls back to
 * the normal sprite, which itself defaults to whatever the Image showed at Awake.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.UI
{
    public class ButtonSpriteTransition : ButtonTransition
    {
        [Tooltip("The Image whose sprite will be swapped.")]
        [SerializeField] private Image _targetImage;

        [Header("Sprites")]
        [Tooltip("Sprite applied in the Normal state. Leave empty to keep the Image's current sprite.")]
        [SerializeField] private Sprite _normalSprite;

        [Tooltip("Sprite applied in the Highlighted state.")]
        [SerializeField] private Sprite _highlightSprite;

        [Tooltip("Sprite applied in the Pressed state.")]
        [SerializeField] private Sprite _pressedSprite;

        [Tooltip("Sprite applied in the Selected state.")]
        [SerializeField] private Sprite _selectedSprite;

        [Tooltip("Sprite applied in the Disabled state.")]
        [SerializeField] private Sprite _disabledSprite;

        #region Implementation

        protected override void Awake()
        {
            base.Awake();

            // Captured here because the base OnEnable runs next and applies the Normal state
            // instantly; with no captured sprite, Apply would assign null and blank the Image.
            if (_normalSprite == null && _targetImage != null)
            {
                _normalSprite = _targetImage.sprite;
            }
        }

        #endregion

        #region Setters

        protected override void ApplyNormal(bool instant)
        {
            Apply(_normalSprite);
        }

        protected override void ApplyHighlighted(bool instant)
        {
            Apply(_highlightSprite);
        }

        protected override void ApplyPressed(bool instant)
        {
            Apply(_pressedSprite);
        }

        protected override void ApplySelected(bool instant)
        {
            Apply(_selectedSprite);
        }

        protected override void ApplyDisabled(bool instant)
        {
            Apply(_disabledSprite);
        }

        #endregion

        #region Utilities
        private void Apply(Sprite sprite)
        {
            if (_targetImage == null)
            {
                return;
            }

            // Example: with only a pressed sprite assigned, Highlighted, Selected and Disabled all
            // show the normal sprite.
            _targetImage.sprite = sprite != null ? sprite : _normalSprite;
        }

        private void Reset()
        {
            // Reset on add or reset in the Editor picks up an Image on the same GameObject.
            _targetImage = GetComponent<Image>();
        }


        #endregion
    }
}
