using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sets the planted props of a landscape onto its final ground: every StudyOriginalForest under
/// the root drops its props onto the support collider.
/// </summary>
public static class StudySceneryGrounding
{
    public static void Apply(GameObject root, MeshCollider support, List<Mesh> owned)
    {
        if (!root || !support) return;
        foreach (StudyOriginalForest forest in root.GetComponentsInChildren<StudyOriginalForest>(true)) forest.Ground(support);
    }
}
