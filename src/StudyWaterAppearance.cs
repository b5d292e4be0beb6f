using UnityEngine;

/// <summary>The one water look of the study maps: colours, clarity and shine set on a water material.</summary>
public static class StudyWaterAppearance
{
    static readonly Color Shallow = new Color(.16f, .62f, .66f, .78f), Deep = new Color(.03f, .24f, .36f, .94f);

    public static void Apply(Material material)
    {
        if (!material) return;
        material.SetColor("_ShallowColor", Shallow);
        material.SetColor("_DeepColor", Deep);
        material.SetFloat("_DepthFade", 2.4f);
        material.SetFloat("_Smoothness", .92f);
    }
}
