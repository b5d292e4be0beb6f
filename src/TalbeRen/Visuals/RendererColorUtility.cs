/*
 * Sets a renderer's color per instance using one static MaterialPropertyBlock that every call
 * reuses. Renderers without a shared material, or whose material has neither color property, are
 * left unchanged.
 */
using UnityEngine;

namespace TalbeRen.Visuals
{
    /// <summary>
    /// Renderer'ın malzemesinde bulunan renk property'lerine (_BaseColor ve/veya _Color)
    /// paylaşılan malzemeyi değiştirmeden MaterialPropertyBlock ile renk basar.
    /// </summary>
    internal static class RendererColorUtility
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId     = Shader.PropertyToID("_Color");
        private static readonly MaterialPropertyBlock PropertyBlock = new();

        public static void SetColor(Renderer renderer, Color color)
        {
            if (renderer == null) return;
            Material mat = renderer.sharedMaterial;
            if (mat == null) return;

            bool hasBase  = mat.HasProperty(BaseColorId);
            bool hasColor = mat.HasProperty(ColorId);
            if (!hasBase && !hasColor) return;

            // Reading the renderer's current block first keeps any other overrides it already had.
            renderer.GetPropertyBlock(PropertyBlock);
            if (hasBase)  PropertyBlock.SetColor(BaseColorId, color);
            if (hasColor) PropertyBlock.SetColor(ColorId, color);
            renderer.SetPropertyBlock(PropertyBlock);
            // Clearing the shared block afterwards stops this renderer's values from leaking into
            // the next call.
            PropertyBlock.Clear();
        }
    }
}
