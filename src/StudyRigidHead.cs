/*
 * Draws a head mesh as a plain MeshRenderer parented to one bone of a skinned body, so it moves
 * rigidly with that bone instead of being skinned. It copies the body's materials and per-slot
 * property blocks at setup. Each LateUpdate then mirrors the body's visibility and writes a rigid
 * flag and a bone-to-body matrix into slot 0 for the shader.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Cabeça rígida: segue o osso do corpo sem herdar a deformação da malha.
/// </summary>
[DefaultExecutionOrder(10010)]
public sealed class StudyRigidHead : MonoBehaviour
{
    SkinnedMeshRenderer source;
    Transform bone;
    MeshRenderer head;
    MaterialPropertyBlock block;
    static readonly int rigid = Shader.PropertyToID("_StudyRigidAmount");
    static readonly int toBody = Shader.PropertyToID("_StudyRigidToBody");
    public bool OriginalGeometry;
    public MeshRenderer Renderer => head;

    /// <summary>
    /// Must run before the other methods; boneIndex indexes body.bones. Shadow casting is off while
    /// the probe settings follow the body.
    /// </summary>
    public void Initialize(SkinnedMeshRenderer body, int boneIndex, Mesh mesh)
    {
        source = body; bone = body.bones[boneIndex]; block = new MaterialPropertyBlock();
        var holder = new GameObject("Cabeca - geometria rigida do osso");
        holder.layer = body.gameObject.layer;
        holder.transform.SetParent(bone, false);
        var filter = holder.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
        head = holder.AddComponent<MeshRenderer>();
        head.sharedMaterials = body.sharedMaterials;
        head.shadowCastingMode = ShadowCastingMode.Off;
        head.receiveShadows = body.receiveShadows;
        head.lightProbeUsage = body.lightProbeUsage;
        head.reflectionProbeUsage = body.reflectionProbeUsage;
        head.probeAnchor = body.probeAnchor;
        for (int slot = 0; slot < body.sharedMaterials.Length; slot++) { CopySlot(slot); }
    }
    public void SetMesh(Mesh mesh)
    {
        if (head) { head.GetComponent<MeshFilter>().sharedMesh = mesh; }
    }
    /// <summary>
    /// Copies one material slot's overrides from the body through the shared block.
    /// </summary>
    public void CopySlot(int slot)
    {
        if (!head || !source) { return; }
        source.GetPropertyBlock(block, slot);
        head.SetPropertyBlock(block, slot);
    }
    void LateUpdate()
    {
        if (!head || !source) { return; }
        // Hidden when OriginalGeometry is set or when the body is disabled, forced off or
        // inactive.
        head.enabled = !OriginalGeometry && source.enabled && !source.forceRenderingOff && source.gameObject.activeInHierarchy;
        if (!head.enabled) { return; }
        head.GetPropertyBlock(block, 0);
        block.SetFloat(rigid, 1f);
        // Maps bone space into the body's local space.
        block.SetMatrix(toBody, source.worldToLocalMatrix * bone.localToWorldMatrix);
        head.SetPropertyBlock(block, 0);
    }
    void OnDisable() { if (head) { head.enabled = false; } }
    /// <summary>
    /// The holder lives under the bone, not under this object, so it is destroyed explicitly.
    /// </summary>
    void OnDestroy() { if (head) { Destroy(head.gameObject); } }
}
