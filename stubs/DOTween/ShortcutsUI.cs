// Stand-in for DOTween (DG.Tweening): the shortcut tweens of the UI and TextMeshPro modules (canvas groups, graphics, images, texts).
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensionsUI
    {
        static Color Lerp(Color a, Color b, float t) => a + (b - a) * t;
        static float Lerp(float a, float b, float t) => a + (b - a) * t;

        static TweenerCore<Color, Color, ColorOptions> ColorTween(Graphic target, Color endValue, float duration) =>
            ShortcutExtensions.Make<Color, Color, ColorOptions>(target, () => target.color, c => target.color = c, endValue, duration, Lerp);

        // Fades the alpha only; the colour channels stay as they are.
        static TweenerCore<float, float, FloatOptions> FadeTween(Graphic target, float endValue, float duration) =>
            ShortcutExtensions.Make<float, float, FloatOptions>(target, () => target.color.a, a => { var c = target.color; c.a = a; target.color = c; }, endValue, duration, Lerp);

        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration) =>
            ShortcutExtensions.Make<float, float, FloatOptions>(target, () => target.alpha, a => target.alpha = a, endValue, duration, Lerp);

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration) => ColorTween(target, endValue, duration);
        public static TweenerCore<float, float, FloatOptions> DOFade(this Graphic target, float endValue, float duration) => FadeTween(target, endValue, duration);
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Image target, Color endValue, float duration) => ColorTween(target, endValue, duration);
        public static TweenerCore<float, float, FloatOptions> DOFade(this Image target, float endValue, float duration) => FadeTween(target, endValue, duration);
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this TMP_Text target, Color endValue, float duration) => ColorTween(target, endValue, duration);
        public static TweenerCore<float, float, FloatOptions> DOFade(this TMP_Text target, float endValue, float duration) => FadeTween(target, endValue, duration);
    }
}
