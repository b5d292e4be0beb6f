/*
 * Keeps the eyeball bones of one particular capybara mesh fixed in their sockets on the head bone.
 * Initialize takes submesh 2 as the eye geometry and finds the head bone by its ":Head" suffix.
 * For each bone named "eye.", it finds the centre of the eye vertices mainly weighted to that bone
 * and stores that centre in both the eye's and the head's bind-pose space. Each LateUpdate, which
 * runs late because of the execution order, Apply clamps the eye's scale and moves the eye so the
 * two stored points meet again. MaximumSocketError reports the largest remaining gap.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rigidly animates the capybara's already skinned eyeball submesh and binds it
/// to the mesh's own Head transform.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class StudyCapybaraEyes : MonoBehaviour
{
    private struct Socket
    {
        public Transform eye;
        public Vector3 eyePoint;
        public Vector3 headPoint;
    }

    private readonly List<Socket> sockets = new List<Socket>();
    private Transform head;

    public int SocketCount { get { return sockets.Count; } }

    private void Awake()
    {
        Initialize();
    }

    public void Initialize()
    {
        sockets.Clear();
        var skin = GetComponent<SkinnedMeshRenderer>();
        // Only meshes whose name has this prefix are handled; any other mesh leaves the socket
        // list empty and Apply does nothing.
        if (!skin || !skin.sharedMesh || !skin.sharedMesh.name.StartsWith("CapivaraFusao")) return;

        var mesh = skin.sharedMesh;
        var bones = skin.bones;
        int headIndex = System.Array.FindIndex(bones, b => b && b.name.EndsWith(":Head"));
        // Submesh 2 is read as the eyes, so at least three submeshes are needed.
        if (headIndex < 0 || mesh.subMeshCount < 3) return;
        head = bones[headIndex];

        Vector3[] vertices = mesh.vertices;
        BoneWeight[] weights = mesh.boneWeights;
        Matrix4x4[] bindPoses = mesh.bindposes;
        var eyeVertices = new HashSet<int>(mesh.GetTriangles(2));
        for (int b = 0; b < bones.Length; b++) {
            if (!bones[b] || !bones[b].name.StartsWith("eye.", System.StringComparison.OrdinalIgnoreCase)) continue;
            Bounds eyeSpace = new Bounds();
            bool seen = false;
            foreach (int v in eyeVertices) {
                BoneWeight w = weights[v];
                // A vertex belongs to this eye only when this bone is its first weight, at 0.5 or
                // more.
                if (w.boneIndex0 != b || w.weight0 < 0.5f) continue;
                if (!seen) { eyeSpace = new Bounds(vertices[v], Vector3.zero); seen = true; }
                else eyeSpace.Encapsulate(vertices[v]);
            }
            // Eye bones with no such vertices get no socket.
            if (!seen) continue;
            sockets.Add(new Socket {
                eye = bones[b],
                eyePoint = bindPoses[b].MultiplyPoint3x4(eyeSpace.center),
                headPoint = bindPoses[headIndex].MultiplyPoint3x4(eyeSpace.center)
            });
        }
    }

    private void LateUpdate()
    {
        Apply();
    }

    /// <summary>Moves each eye back into its socket on the head.</summary>
    public void Apply()
    {
        foreach (var s in sockets) {
            // Clamp malformed local scale, then solve translation from rest
            // against the live head so the eye remains socketed.
            var scale = s.eye.localScale;
            scale.x = Mathf.Clamp(scale.x, 0.0f, 1.65f);
            scale.y = Mathf.Clamp(scale.y, 0.0f, 1.65f);
            scale.z = Mathf.Clamp(scale.z, 0.0f, 1.65f);
            s.eye.localScale = scale;
            // The eye is translated by the gap between the two world points, so its rotation is
            // kept.
            s.eye.position += head.TransformPoint(s.headPoint) - s.eye.TransformPoint(s.eyePoint);
        }
    }

    public float MaximumSocketError()
    {
        float max = 0;
        foreach (var s in sockets)
            max = Mathf.Max(max, Vector3.Distance(head.TransformPoint(s.headPoint), s.eye.TransformPoint(s.eyePoint)));
        return max;
    }
}
