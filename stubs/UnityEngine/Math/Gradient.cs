// Stand-in for UnityEngine.Gradient: color and alpha keys evaluated by blending (or stepping, in Fixed mode) over time 0..1.
using System;

namespace UnityEngine
{
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        [SerializeField] GradientMode m_Mode;
        public GradientMode mode { get => m_Mode; set => m_Mode = value; }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set { m_ColorKeys = (GradientColorKey[])value.Clone(); Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time)); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set { m_AlphaKeys = (GradientAlphaKey[])value.Clone(); Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        Color EvaluateColor(float t)
        {
            var k = m_ColorKeys;
            if (k.Length == 0) return Color.white;
            if (mode == GradientMode.Fixed)
            {
                // The first key whose time is past t.
                foreach (var key in k) if (key.time > t) return key.color;
                return k[k.Length - 1].color;
            }
            // Fixed is the only mode handled separately, so PerceptualBlend falls through to this
            // plain linear blend of the stored components, unlike Unity, whose PerceptualBlend
            // mixes colors in a perceptual color space.
            if (t <= k[0].time) return k[0].color;
            for (int i = 1; i < k.Length; i++)
            {
                if (t > k[i].time) continue;
                float span = k[i].time - k[i - 1].time;
                return Color.LerpUnclamped(k[i - 1].color, k[i].color, span > 0f ? (t - k[i - 1].time) / span : 1f);
            }
            return k[k.Length - 1].color;
        }

        float EvaluateAlpha(float t)
        {
            var k = m_AlphaKeys;
            if (k.Length == 0) return 1f;
            if (mode == GradientMode.Fixed)
            {
                foreach (var key in k) if (key.time > t) return key.alpha;
                return k[k.Length - 1].alpha;
            }
            if (t <= k[0].time) return k[0].alpha;
            for (int i = 1; i < k.Length; i++)
            {
                if (t > k[i].time) continue;
                float span = k[i].time - k[i - 1].time;
                return Mathf.LerpUnclamped(k[i - 1].alpha, k[i].alpha, span > 0f ? (t - k[i - 1].time) / span : 1f);
            }
            return k[k.Length - 1].alpha;
        }
    }
}
