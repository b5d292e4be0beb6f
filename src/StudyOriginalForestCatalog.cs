using UnityEngine;

/// <summary>A list of scenery models (mesh, materials, category) loaded from Resources by its name.</summary>
public sealed class StudyOriginalForestCatalog : ScriptableObject
{
    public StudyOriginalForest.Model[] models = new StudyOriginalForest.Model[0];
}
