/*
 * Adds a mesh as a child of root that casts and receives no shadows, using a new Study/ShoreBank
 * material. The mesh and material are both appended to the caller's lists.
 */
using UnityEngine;
using UnityEngine.Rendering;

public static class StudyShoreBank
{
    public static void Attach(GameObject root, Mesh mesh, System.Collections.Generic.List<Mesh> meshes, System.Collections.Generic.List<Material> materials)
    {
        // A missing mesh leaves both lists and the hierarchy untouched.
        if (!mesh) { return; }
        meshes.Add(mesh);
        Material material = new Material(Shader.Find("Study/ShoreBank"));
        materials.Add(material);
        GameObject overlay = new GameObject("Encontro fechado entre terra e agua");
        overlay.transform.SetParent(root.transform, false);
        overlay.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = overlay.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }
}
