/*
 * Tweens the color, or only the alpha, of a TMP_Text or Image on the same GameObject. Components
 * are resolved on enable, and again in ApplyStartValues when neither was found. CreateTween and
 * ApplyStartValues both favour the TMP_Text when both components exist, so the start and target
 * values land on the same component. With neither present, a warning is logged, no tween is made
 * and no start value is set.
 */
using DG.Tweening;
using ObveRa.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.Tweens
{
    /// <summary>
    /// DOTween animation for color on a UI <see cref="Image"/> or <see cref="TMP_Text"/>
    /// with a configurable start color. Auto-detects the supported component.
    /// </summary>
    public class ColorTweenAnimation : TweenAnimation
    {
        // ------------------------------------------------------------
        // Color
        // ------------------------------------------------------------
        [Header("Color")]
        [SerializeField] private Color startColor = new Color(1f, 1f, 1f, 0f);
        /// <summary>
        /// With alphaOnly set, only the alpha of startColor and targetColor is used and the
        /// component keeps its current RGB.
        /// </summary>
        [SerializeField] private Color targetColor = Color.white;

        [Header("Mode")]
        [Tooltip("Animate only the alpha channel, leaving RGB unchanged.")]
        [SerializeField] private bool alphaOnly;

        private Image _image;
        private TMP_Text _tmp;

        // ------------------------------------------------------------
        // Unity Lifecycle Methods
        // ------------------------------------------------------------

        protected override void OnEnable()
        {
            ResolveComponents();
            base.OnEnable();
        }

        private void ResolveComponents()
        {
            _image = gameObject.GetComponent<Image>();
            _tmp = gameObject.GetComponent<TMP_Text>();

            if (_image == null && _tmp == null)
            {
                GameLogger.Warning($"[ColorTweenAnimation] No supported component on '{gameObject.name}'. Add Image, TextMeshProUGUI, or TMP_Text.");
            }
        }

        // ------------------------------------------------------------
        // TweenAnimation Implementation
        // ------------------------------------------------------------

        protected override Tweener CreateTween()
        {
            // TMP text takes precedence over an Image on the same object.
            if (_tmp != null)
            {
                // Example: targetColor (1, 0, 0, 0.5) with alphaOnly fades the text's alpha to 0.5
                // and keeps its RGB; without alphaOnly the text tweens to red at half alpha.
                return alphaOnly
                    ? _tmp.DOFade(targetColor.a, duration)
                    : _tmp.DOColor(targetColor, duration);
            }

            if (_image != null)
            {
                return alphaOnly
                    ? _image.DOFade(targetColor.a, duration)
                    : _image.DOColor(targetColor, duration);
            }

            return null;
        }

        protected override void ApplyStartValues()
        {
            // The lookup is repeated only when both references are null, so a component that was
            // already found is not replaced here.
            if (_image == null && _tmp == null)
            {
                ResolveComponents();
            }

            if (_tmp != null)
            {
                if (alphaOnly)
                {
                    _tmp.SetAlpha(startColor.a);
                }
                else
                {
                    _tmp.color = startColor;
                }
            }
            else if (_image != null)
            {
                if (alphaOnly)
                {
                    _image.SetAlpha(startColor.a);
                }
                else
                {
                    _image.color = startColor;
                }
            }
        }
    }
}
