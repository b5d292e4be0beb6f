/*
 * Tints the capybara with one of 18 named colours, softened when the class loads by scaling
 * saturation by 0.88 and value by 0.97. The first six colours are free; the rest count as unlocked
 * only when the store reports NoAds. SetSkin wraps the index and writes MaterialPropertyBlocks.
 * The capybara mesh gets the colour, with no fur, on its first two material slots, and every other
 * renderer gets the colour as fur. A bot variation of 0..5 switches the shader to a vivid bot
 * pattern, and clearing it with -1 repaints with the player style.
 */
using UnityEngine;

public sealed class StudyCapybaraSkin : MonoBehaviour
{
    /// <summary>
    /// Names and Colors share indices and both hold 18 entries.
    /// </summary>
    public static readonly string[] Names = {
        "Caramelo", "Areia", "Chocolate", "Neve", "Azul lagoa", "Rosa flor",
        "Verde neon", "Violeta", "Vermelho intenso", "Turquesa viva",
        "Amarelo vivo", "Roxo vibrante", "Laranja vivo", "Azul elétrico",
        "Rosa choque", "Verde lima", "Ciano", "Magenta"
    };
    public static readonly Color[] Colors = Soften(new[] {
        // The first six are the free 0-5 options.
        new Color(0.72f, 0.43f, 0.20f), new Color(0.94f, 0.77f, 0.48f),
        new Color(0.31f, 0.16f, 0.10f), new Color(0.94f, 0.94f, 0.88f),
        new Color(0.24f, 0.65f, 0.93f), new Color(0.95f, 0.42f, 0.62f),
        new Color(0.01f, 1.00f, 0.08f), new Color(0.38f, 0.015f, 1.00f),
        new Color(1.00f, 0.005f, 0.012f), new Color(0.00f, 1.00f, 0.68f),
        new Color(1.00f, 0.90f, 0.00f), new Color(0.65f, 0.005f, 1.00f),
        new Color(1.00f, 0.20f, 0.00f), new Color(0.015f, 0.13f, 1.00f),
        new Color(1.00f, 0.015f, 0.32f), new Color(0.42f, 1.00f, 0.00f),
        new Color(0.00f, 0.78f, 1.00f), new Color(1.00f, 0.00f, 0.95f)
    });
    // Menu presentation colours for the free 0-5 options.
    private static readonly Color[] NaturalMenuColors = Soften(new Color[] {
        new Color(0.90f, 0.58f, 0.28f), new Color(0.98f, 0.78f, 0.46f),
        new Color(0.63f, 0.37f, 0.23f), new Color(0.96f, 0.93f, 0.82f),
        new Color(0.30f, 0.68f, 0.94f), new Color(0.96f, 0.48f, 0.67f),
    });
    /// <summary>
    /// The array is changed in place and the same array is returned.
    /// </summary>
    private static Color[] Soften(Color[] palette)
    {
        for (int i = 0; i < palette.Length; i++) {
            float hue, saturation, value;
            Color.RGBToHSV(palette[i], out hue, out saturation, out value);
            palette[i] = Color.HSVToRGB(hue, saturation * 0.88f, value * 0.97f);
        }
        return palette;
    }
    public const int FreeColors = 6;
    /// <summary>
    /// Out-of-range indices are clamped, and the first six use their separate menu colours.
    /// </summary>
    public static Color MenuColor(int index) {
        index = Mathf.Clamp(index, 0, Colors.Length - 1);
        return index < FreeColors ? NaturalMenuColors[index] : Colors[index];
    }
    public static Color BotColor(int index) { return Colors[Mathf.Clamp(index, 0, Colors.Length - 1)]; }
    /// <summary>
    /// Indices outside Names are never unlocked.
    /// </summary>
    public static bool IsUnlocked(int index) {
        return index >= 0 && index < Names.Length && (index < FreeColors || StudyRemoveAdsStore.Ensure().NoAds);
    }
    public int Index { get; private set; }

    private Renderer[] renderers;
    private MaterialPropertyBlock properties;

    /// <summary>
    /// -1 means no bot variation.
    /// </summary>
    public int BotVariation { get; private set; } = -1;
    public void ClearBotVariation() {
        if (BotVariation < 0) return;
        BotVariation = -1;
        SetSkin(Index);
    }
    public void SetBotVariation(int value) {
        // Any value is folded into 0..5 before comparing, so repeated calls with an equal result
        // do not repaint.
        value = Mathf.Abs(value) % 6;
        if (BotVariation == value) return;
        BotVariation = value;
        SetSkin(Index);
    }

    public void SetSkin(int index)
    {
        // Wraps in both directions, so -1 becomes 17 and 18 becomes 0.
        Index = ((index % Names.Length) + Names.Length) % Names.Length;
        Color color = BotVariation >= 0
            ? BotColor(Index)
            : Colors[Index];
        // Renderers, including inactive ones, are collected on the first call and reused, so
        // renderers added later are not tinted.
        if (renderers == null) renderers = GetComponentsInChildren<Renderer>(true);
        if (properties == null) properties = new MaterialPropertyBlock();
        foreach (Renderer target in renderers)
        {
            // The first two material slots of the capybara mesh take the colour directly.
            if (target is SkinnedMeshRenderer skin && skin.sharedMesh &&
                skin.sharedMesh.name.StartsWith("CapivaraFusao")) {
                for (int slot = 0; slot < 2; slot++) {
                    // Clearing first keeps values from the earlier slot or renderer out of this
                    // block.
                    properties.Clear();
                    properties.SetColor("_Color", color);
                    properties.SetFloat("_FurAmount", 0f);
                    properties.SetFloat("_BotVividness", BotVariation < 0 ? 0f : 1f);
                    // Paid colours always use pattern 1; free colours use BotVariation+1, which is
                    // 0 when there is no bot variation.
                    properties.SetFloat("_BotPattern", Index >= FreeColors ? 1 : BotVariation + 1);
                    target.SetPropertyBlock(properties, slot);
                    StudyRigidHead rigid;
                    // Once each slot is set, it is passed to CopySlot on any StudyRigidHead
                    // attached to the same object.
                    if (skin.TryGetComponent<StudyRigidHead>(out rigid)) rigid.CopySlot(slot);
                }
            }
            else {
                // The existing block is read first so properties set elsewhere are kept.
                target.GetPropertyBlock(properties);
                properties.SetFloat("_FurAmount", 1f);
                properties.SetColor("_FurColor", color);
                target.SetPropertyBlock(properties);
            }
        }
    }
}
