/*
 * Culls scenery instances against the frustum and distance of the camera stored by Begin, then
 * draws the rest with Graphics.DrawMeshInstanced, using one shared 1023-slot matrix buffer for
 * every call. Begin must run before Sphere, Draw or DrawGrass, because they read the planes and
 * eye position it stores; with no camera every test fails and nothing is drawn. Trees and other
 * models are drawn at once, chunk by chunk. Grass matrices collect per model between BeginCombined
 * and EndCombined and are flushed in chunks through the same Submit path, with shadows off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Instanced drawing of scenery for one camera: Begin takes the camera's frustum, Draw culls each
/// batch and each instance by frustum and distance and draws the rest in calls of up to 1023.
/// Grass goes through BeginCombined/DrawGrass/EndCombined, gathered per model and drawn at the end.
/// </summary>
public static class StudySceneryBatch
{
    /// <summary>
    /// Unity's per-call instance limit for DrawMeshInstanced, which is also the size of the shared
    /// matrix buffer.
    /// </summary>
    const int MaxInstances = 1023;
    const float GrassRange = 75f;
    /// <summary>
    /// frame starts at -1 so that the first Begin always resets the tree count.
    /// </summary>
    static Camera camera; static Vector3 eye; static int frame = -1;
    static readonly Plane[] planes = new Plane[6];
    static readonly Matrix4x4[] matrices = new Matrix4x4[MaxInstances];
    static readonly Dictionary<StudyOriginalForest.Model, List<Matrix4x4>> grass = new Dictionary<StudyOriginalForest.Model, List<Matrix4x4>>();
    static MaterialPropertyBlock scratch;
    public static int VisibleTrees { get; private set; }

    public static bool Begin(Camera view)
    {
        camera = view;
        if (!view) return false;
        // The count resets only on the first Begin of a frame, so when several cameras draw in one
        // frame their visible trees add up.
        if (frame != Time.frameCount) { frame = Time.frameCount; VisibleTrees = 0; }
        GeometryUtility.CalculateFrustumPlanes(view, planes);
        eye = view.transform.position;
        return true;
    }

    public static bool Sphere(Vector3 center, float radius, float distance)
    {
        // The distance limit is widened by the radius. For example, with distance 100 and radius
        // 5, a center 110 away fails because 110² > 105².
        if (!camera || (center - eye).sqrMagnitude > (distance + radius) * (distance + radius)) return false;
        // A sphere is culled only when it lies wholly outside a plane, that is, more than one
        // radius behind it.
        for (int i = 0; i < planes.Length; i++) if (planes[i].GetDistanceToPoint(center) < -radius) return false;
        return true;
    }

    /// <summary>
    /// SqrDistance is zero when the eye is inside the bounds, so a batch around the camera always
    /// passes the distance part of the test.
    /// </summary>
    static bool Visible(Bounds bounds, float distance) { return camera && bounds.SqrDistance(eye) <= distance * distance && GeometryUtility.TestPlanesAABB(planes, bounds); }

    public static void Draw(StudyOriginalForest.Model model, StudySceneryInstance[] instances, Bounds bounds, float maxDistance, int shadows, int layer, MaterialPropertyBlock properties, IStudyInstanceProperties perInstance)
    {
        if (model == null || !model.mesh || model.materials == null || instances == null || !Visible(bounds, maxDistance)) return;
        // When a per-instance callback has nothing to write into, one lazily created block is
        // reused across every Draw call.
        if (perInstance != null && properties == null) properties = scratch ?? (scratch = new MaterialPropertyBlock());
        // The bounding-box half-diagonal times the largest scale axis gives a sphere that covers
        // the instance under non-uniform scale.
        float radius = model.mesh.bounds.extents.magnitude; int count = 0;
        for (int i = 0; i < instances.Length; i++)
        {
            StudySceneryInstance item = instances[i];
            float scale = Mathf.Max(item.scale.x, Mathf.Max(item.scale.y, item.scale.z));
            // The sphere is centered on the mesh's bounds center, scaled and rotated into place,
            // rather than on the instance pivot.
            if (!Sphere(item.position + item.rotation * Vector3.Scale(model.mesh.bounds.center, item.scale), radius * scale, maxDistance)) continue;
            matrices[count] = Matrix4x4.TRS(item.position, item.rotation, item.scale);
            // Maps the source instance index to its slot in the current chunk, so per-instance
            // values line up with the matrices.
            perInstance?.Add(i, count);
            // The buffer is flushed as soon as it is full and then refilled from slot 0. For
            // example, 2500 visible instances are drawn as 1023, 1023 and 454.
            if (++count == MaxInstances) { Submit(model, count, properties, perInstance, shadows, layer); count = 0; }
        }
        if (count > 0) Submit(model, count, properties, perInstance, shadows, layer);
    }

    static void Submit(StudyOriginalForest.Model model, int count, MaterialPropertyBlock properties, IStudyInstanceProperties perInstance, int shadows, int layer)
    {
        // Apply runs before each draw so the block holds values for exactly this chunk.
        perInstance?.Apply(properties);
        if (model.category == StudyOriginalForest.Category.Trees) VisibleTrees += count;
        // Submeshes without a matching material are skipped rather than indexed past the array.
        int submeshes = Mathf.Min(model.mesh.subMeshCount, model.materials.Length);
        for (int sub = 0; sub < submeshes; sub++)
            Graphics.DrawMeshInstanced(model.mesh, sub, model.materials[sub], matrices, count, properties,
                shadows > 0 ? ShadowCastingMode.On : ShadowCastingMode.Off, true, layer, camera, LightProbeUsage.Off);
    }

    /// <summary>
    /// The per-model lists are kept between frames and only emptied, so their storage is reused.
    /// </summary>
    public static void BeginCombined() { foreach (List<Matrix4x4> list in grass.Values) list.Clear(); }

    public static void DrawGrass(StudyOriginalForest.Model model, StudyGrassInstance[] instances, Bounds bounds, int layer)
    {
        if (model == null || !model.mesh || instances == null || !Visible(bounds, GrassRange)) return;
        // A model seen for the first time gets its own list. Later calls for the same model, from
        // other batches, append to it.
        if (!grass.TryGetValue(model, out List<Matrix4x4> list)) grass.Add(model, list = new List<Matrix4x4>());
        foreach (StudyGrassInstance item in instances)
            if ((item.position - eye).sqrMagnitude <= GrassRange * GrassRange)
                list.Add(Matrix4x4.TRS(item.position, item.rotation, Vector3.one * item.scale));
        // One layer serves all grass, and the value from the last DrawGrass call before
        // EndCombined wins.
        grassLayer = layer;
    }
    static int grassLayer;

    public static void EndCombined()
    {
        foreach (KeyValuePair<StudyOriginalForest.Model, List<Matrix4x4>> entry in grass)
        {
            List<Matrix4x4> list = entry.Value;
            // The pile is copied into the shared buffer in slices. For example, 2100 matrices are
            // drawn as 1023, 1023 and 54.
            for (int start = 0; start < list.Count; start += MaxInstances)
            {
                int count = Mathf.Min(MaxInstances, list.Count - start);
                list.CopyTo(start, matrices, 0, count);
                Submit(entry.Key, count, null, null, 0, grassLayer);
            }
            // Each list is emptied after drawing, so grass gathered without a new BeginCombined is
            // never drawn twice.
            list.Clear();
        }
    }
}
