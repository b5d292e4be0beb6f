/*
 * Sorts scenery renderers by name and swaps rocks for catalog meshes. IsLegacyNature and
 * IsLegacyVegetation match name prefixes. Available checks that the OriginalForest catalog loads
 * from Resources with a first model whose source starts with CC0. ReplaceRock hides an old
 * renderer and adds a child rock sized to its bounds.
 */
using UnityEngine;

public static class StudyLicensedScenery
{
    public static bool IsLegacyNature(string mesh)
    {
        // Only the first prefix ignores case; the others are case-sensitive.
        return mesh.StartsWith("tree", System.StringComparison.OrdinalIgnoreCase)
            || mesh.StartsWith("bgr_jungle_tree_top")
            || mesh.StartsWith("ZBrush_defualt_group")
            || mesh.StartsWith("yaprak")
            || mesh.StartsWith("GM_3D_Obstacle_Rock");
    }

    public static bool IsLegacyVegetation(MeshRenderer renderer)
    {
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        string mesh = filter && filter.sharedMesh ? filter.sharedMesh.name : "";
        if (IsLegacyNature(mesh) || IsLegacyNature(renderer.name))
            if (!renderer.name.StartsWith("GM_3D_Obstacle_Rock") && !mesh.StartsWith("GM_3D_Obstacle_Rock")) return true;
        // Only the nearest ancestor named New_environment or Start_env matters; below it, the
        // renderer's own name prefix decides.
        for (Transform parent = renderer.transform.parent; parent; parent = parent.parent)
        {
            if (parent.name != "New_environment" && parent.name != "Start_env") continue;
            string own = renderer.name;
            return own.StartsWith("Cylinder") || own.StartsWith("Circle") || own.StartsWith("model") || own.StartsWith("maiin da");
        }
        return false;
    }
    public static bool Available
    {
        get
        {
            StudyOriginalForestCatalog catalog = Resources.Load<StudyOriginalForestCatalog>("OriginalForest");
            return catalog && catalog.models.Length != 0 && catalog.models[0].source.StartsWith("CC0 ");
        }
    }

    public static void ReplaceRock(MeshRenderer old, int variant)
    {
        StudyOriginalForestCatalog catalog = Resources.Load<StudyOriginalForestCatalog>("OriginalForest");
        if (!catalog) return;
        StudyOriginalForest.Model[] rocks = System.Array.FindAll(catalog.models, m => m.category == StudyOriginalForest.Category.Rocks);
        if (rocks.Length == 0) return;
        // Abs lets negative variants pick as well; for example, variant -7 with 3 rocks picks
        // index 1.
        StudyOriginalForest.Model chosen = rocks[Mathf.Abs(variant) % rocks.Length];
        Bounds bounds = old.bounds;
        old.enabled = false;
        GameObject rock = new GameObject("Pedra CC0 - " + chosen.source);
        rock.transform.SetParent(old.transform, false);
        float targetDimension = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        float sourceDimension = Mathf.Max(chosen.mesh.bounds.size.x, chosen.mesh.bounds.size.y, chosen.mesh.bounds.size.z);
        // Placed in world space, centred on the old bounds and sunk 0.08 below their bottom; a yaw
        // of 137.5° per variant varies the orientation.
        rock.transform.position = new Vector3(bounds.center.x, bounds.min.y - 0.08f, bounds.center.z);
        rock.transform.rotation = Quaternion.Euler(0f, variant * 137.5f, 0f);
        Vector3 parentScale = old.transform.lossyScale;
        // The rock's largest side is matched to the old bounds' largest side, then divided by the
        // parent's lossy scale (floored at 0.001) because the rock inherits it; for example,
        // target 2, source 0.5 and parent scale 2 give a local scale of 2.
        float uniformScale = targetDimension / sourceDimension;
        rock.transform.localScale = new Vector3(
            uniformScale / Mathf.Max(0.001f, Mathf.Abs(parentScale.x)),
            uniformScale / Mathf.Max(0.001f, Mathf.Abs(parentScale.y)),
            uniformScale / Mathf.Max(0.001f, Mathf.Abs(parentScale.z)));
        rock.AddComponent<MeshFilter>().sharedMesh = chosen.mesh;
        rock.AddComponent<MeshRenderer>().sharedMaterials = chosen.materials;
    }
}
