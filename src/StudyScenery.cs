/*
 * Value types that hold scenery placements: position, rotation and scale per instance, with one
 * uniform scale for grass; static scenery also stores a matrix and a bounding sphere.
 */
using UnityEngine;

public struct StudySceneryInstance {
    public Vector3 position; public Quaternion rotation; public Vector3 scale;
    public StudySceneryInstance(Vector3 p, Quaternion r, Vector3 s) {
        position = p; rotation = r; scale = s;
    }
}
public struct StudyGrassInstance {
    public Vector3 position; public Quaternion rotation; public float scale;
    public StudyGrassInstance(Vector3 p, Quaternion r, float s) {
        position = p; rotation = r; scale = s;
    }
}
public struct StudyStaticSceneryInstance {
    public Matrix4x4 matrix; public Vector3 center; public float radius;
    public StudyStaticSceneryInstance(StudyOriginalForest.Model model, Vector3 position,
        Quaternion rotation, Vector3 scale) {
        matrix = Matrix4x4.TRS(position, rotation, scale);
        var b = model.mesh.bounds;
        center = matrix.MultiplyPoint3x4(b.center);
        // The radius is the bounds' half-diagonal times the largest scale axis; for example,
        // extents (1, 2, 2) with scale (1, 2, 1) give 3 × 2 = 6.
        radius = b.extents.magnitude * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
    }
}
