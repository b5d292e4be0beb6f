using TalbeRen.Obstacles;
using UnityEngine;

/// <summary>
/// A whirlpool spawned by the level builder gets its visible swirl: a flat disc as wide as the pull
/// area, just above the water, drawn with the whirlpool material.
/// </summary>
public static class StudyWhirlpoolVisual
{
    public static void Prepare(GameObject spawned)
    {
        if (!spawned) return;
        Whirlpool whirlpool = spawned.GetComponentInChildren<Whirlpool>();
        if (!whirlpool || whirlpool.transform.Find("Redemoinho")) return;
        var disc = new StudyForest.Geometry(1);
        disc.Fan(Vector3.zero, 1, 1, angle => 1f);
        var swirl = new GameObject("Redemoinho");
        swirl.transform.SetParent(whirlpool.transform, false);
        swirl.transform.position = whirlpool.transform.position + Vector3.up * .06f;
        Vector3 scale = whirlpool.transform.lossyScale;
        float radius = whirlpool.Radius;
        swirl.transform.localScale = new Vector3(radius / Mathf.Max(.001f, Mathf.Abs(scale.x)), 1, radius / Mathf.Max(.001f, Mathf.Abs(scale.z)));
        swirl.AddComponent<MeshFilter>().sharedMesh = disc.Mesh("Redemoinho");
        swirl.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Study/Whirlpool")) { color = new Color(.1f, .35f, .45f, .7f) };
    }
}
