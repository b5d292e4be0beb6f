// Stand-in for DOTween (DG.Tweening): the shortcut tweens on engine components (audio sources, sprite renderers, materials).
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensionsEngine
    {
        static Color Lerp(Color a, Color b, float t) => a + (b - a) * t;
        static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Unlike DOTween, which clamps the end volume of an AudioSource fade to the range 0 to 1,
        /// this stub tweens towards endValue unchanged.
        /// </summary>
        public static TweenerCore<float, float, FloatOptions> DOFade(this AudioSource target, float endValue, float duration) =>
            ShortcutExtensions.Make<float, float, FloatOptions>(target, () => target.volume, v => target.volume = v, endValue, duration, Lerp);

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this SpriteRenderer target, Color endValue, float duration) =>
            ShortcutExtensions.Make<Color, Color, ColorOptions>(target, () => target.color, c => target.color = c, endValue, duration, Lerp);

        // Fades the alpha only; the colour channels stay as they are.
        public static TweenerCore<float, float, FloatOptions> DOFade(this SpriteRenderer target, float endValue, float duration) =>
            ShortcutExtensions.Make<float, float, FloatOptions>(target, () => target.color.a, a => { var c = target.color; c.a = a; target.color = c; }, endValue, duration, Lerp);

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Material target, Color endValue, float duration) =>
            ShortcutExtensions.Make<Color, Color, ColorOptions>(target, () => target.color, c => target.color = c, endValue, duration, Lerp);

        public static TweenerCore<float, float, FloatOptions> DOFade(this Material target, float endValue, float duration) =>
            ShortcutExtensions.Make<float, float, FloatOptions>(target, () => target.color.a, a => { var c = target.color; c.a = a; target.color = c; }, endValue, duration, Lerp);

        public static int DOKill(this Material target, bool complete = false) => DOTween.Kill(target, complete);
    }
}
