using UnityEngine;

/// <summary>
/// The finished Gerstner field, registered once with its owning ocean object.
/// Cameras can sample this continuous surface instead of probing one near
/// square panel.
/// </summary>
public static class StudyCameraTerrain
{
    private static GameObject owner;
    private static float[] floor;
    private static int nx, nz;
    private static float x0, z0, step;

    /// <summary>
    /// The owner converts to false once destroyed, so a torn-down ocean reads as not ready.
    /// </summary>
    public static bool Ready { get { return (bool)owner && floor != null; } }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset() { owner = null; floor = null; }

    /// <summary>
    /// Arrays are row-major with width per row: index = j * width + i. Wet points use the water
    /// height plus 0.05 whenever that lies above the vertex.
    /// </summary>
    public static void Register(GameObject root, Vector3[] vertices, bool[] wet,
        float[] waterHeights, int width, int depth, float startX, float startZ, float spacing)
    {
        owner = root; nx = width; nz = depth; x0 = startX; z0 = startZ; step = spacing;
        floor = new float[vertices.Length];
        for (int i = 0; i < floor.Length; i++)
            floor[i] = wet[i] ? Mathf.Max(vertices[i].y, waterHeights[i] + 0.05f) : vertices[i].y;
    }

    /// <summary>
    /// Only the current owner can clear, so an old ocean's teardown leaves a newer registration
    /// intact.
    /// </summary>
    public static void Clear(GameObject root)
    {
        if (owner == root) { owner = null; floor = null; }
    }

    public static bool TryHeight(Vector3 p, out float height)
    {
        height = 0f; if (!Ready) return false;
        float u = (p.x - x0) / step, v = (p.z - z0) / step;
        // Excludes the last row and column, so s + nx + 1 stays inside the array.
        if (u < 0f || v < 0f || u >= nx - 1 || v >= nz - 1) return false;
        int i = (int)u, j = (int)v, s = j * nx + i;
        float fu = u - i, fv = v - j;
        // Each cell is split along its diagonal. Points with fu + fv ≤ 1 interpolate from corner
        // s, the rest from the opposite corner.
        height = fu + fv <= 1f
            ? floor[s] + (floor[s + 1] - floor[s]) * fu + (floor[s + nx] - floor[s]) * fv
            : floor[s + nx + 1] + (floor[s + nx] - floor[s + nx + 1]) * (1f - fu)
                               + (floor[s + 1] - floor[s + nx + 1]) * (1f - fv);
        return true;
    }

    private static readonly Vector3[] footprint = {
        Vector3.zero, new Vector3(.45f, 0, 0), new Vector3(-.45f, 0, 0),
        new Vector3(0, 0, .45f), new Vector3(0, 0, -.45f),
        new Vector3(.32f, 0, .32f), new Vector3(.32f, 0, -.32f),
        new Vector3(-.32f, 0, .32f), new Vector3(-.32f, 0, -.32f)
    };

    /// <summary>
    /// Maximum over nine samples up to 0.45 from p. False only when every sample is off the grid.
    /// </summary>
    private static bool CameraFloor(Vector3 p, out float h)
    {
        h = float.NegativeInfinity;
        bool found = false;
        foreach (Vector3 o in footprint)
            if (TryHeight(p + o, out float sample)) { h = Mathf.Max(h, sample); found = true; }
        return found;
    }

    /// <summary>Raises an absolute eye position above the highest surface sample under its footprint.</summary>
    public static Vector3 KeepAbove(Vector3 p, float clearance)
    {
        if (CameraFloor(p, out float h))
            p.y = Mathf.Max(p.y, h + clearance);
        return p;
    }

    /// <summary>
    /// Lifts a camera-local boom so its eye stays above the registered
    /// Gerstner surface.
    /// </summary>
    public static Vector3 PrepareOffset(Vector3 pivot, Vector3 desired)
    {
        return KeepAbove(pivot + desired, 0.65f) - pivot;
    }

    /// <summary>
    /// Sweeps the boom against the registered surface instead of only checking
    /// its terminal eye. This handles a high shoulder shot passing over a dune
    /// or wave crest.
    /// </summary>
    public static float SafeDistance(Vector3 pivot, Vector3 desired, float clearance = 0.5f)
    {
        float full = desired.magnitude;
        if (!Ready || full < 0.001f) return full;
        // Samples are at most 0.4 apart, with at least two of them.
        int steps = Mathf.Max(2, Mathf.CeilToInt(full / 0.4f));
        float previous = 0f;
        for (int k = 1; k <= steps; k++) {
            float sample = (float)k / steps;
            Vector3 p = pivot + desired * sample;
            if (CameraFloor(p, out float floor) && p.y < floor + clearance) {
                float low = previous, high = sample;
                // Nine halvings narrow the first blocked step to 1/512 of its length.
                for (int n = 0; n < 9; n++) {
                    float middle = (low + high) * 0.5f;
                    Vector3 trial = pivot + desired * middle;
                    if (CameraFloor(trial, out float trialFloor) && trial.y < trialFloor + clearance)
                        high = middle; else low = middle;
                }
                // Backs off a further 0.12, never below zero.
                return Mathf.Max(0f, full * low - 0.12f);
            }
            previous = sample;
        }
        return full;
    }

    /// <summary>
    /// Shortens/raises only the camera-local arm.
    /// A final overlap lift covers the circular rim footprint near a bank.
    /// </summary>
    public static Vector3 ResolveOffset(Vector3 pivot, Vector3 desired)
    {
        desired = PrepareOffset(pivot, desired);
        float full = desired.magnitude;
        // A zero-length arm has no direction to normalise, so it is returned unchanged.
        if (full < 0.001f) return desired;
        float safeDistance = SafeDistance(pivot, desired);
        // Keeps at least 0.15 of arm, then lifts with a slightly smaller clearance than the first
        // pass.
        return KeepAbove(pivot + desired.normalized * Mathf.Max(0.15f, safeDistance), 0.55f) - pivot;
    }
}
