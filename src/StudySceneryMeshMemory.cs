/// <summary>
/// Scenery meshes are only drawn instanced: once their bounds are known the CPU copy is released,
/// keeping only what the GPU holds.
/// </summary>
public static class StudySceneryMeshMemory
{
    public static void Prepare(StudyOriginalForest.Model[] models)
    {
        if (models == null) return;
        foreach (StudyOriginalForest.Model model in models)
            if (model != null && model.mesh && model.mesh.isReadable) model.mesh.UploadMeshData(true);
    }
}
