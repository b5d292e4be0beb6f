/*
 * Tints a SpriteRenderer: SetAlpha replaces only the alpha of the current color, and Reset sets
 * opaque white.
 */
using UnityEngine;

namespace ObveRa.Utils
{
    public static class SpriteRendererExtensions
    {
        public static void SetAlpha(this SpriteRenderer spriteRenderer, float alpha)
        {
            // Color is a struct, so it is copied, edited and assigned back.
            Color color = spriteRenderer.color;
            color.a = alpha;
            spriteRenderer.color = color;
        }

        public static void Reset(this SpriteRenderer spriteRenderer)
        {
            spriteRenderer.color = Color.white;
        }
    }
}
