using TalbeRen.Obstacles;
using UnityEngine;

/// <summary>
/// The flow of a boost pad or a water current: a strip on the water whose texture scrolls along
/// the push, faster for a stronger push. Generated levels get it through Attach; an authored level
/// keeps its own art (RestoreAuthored removes the strips under it).
/// </summary>
public sealed class StudyCurrentVisual : MonoBehaviour
{
    GameObject strip; Material material; float speed, offset; bool authored;

    public static void Attach(Component owner)
    {
        if (!owner) return;
        StudyCurrentVisual visual = owner.GetComponent<StudyCurrentVisual>();
        if (!visual) visual = owner.gameObject.AddComponent<StudyCurrentVisual>();
        visual.enabled = !visual.authored;
    }

    public static void RestoreAuthored(Transform root)
    {
        if (!root) return;
        foreach (StudyCurrentVisual visual in root.GetComponentsInChildren<StudyCurrentVisual>(true))
        {
            visual.authored = true; visual.enabled = false;
            if (visual.strip) { Destroy(visual.strip); visual.strip = null; }
        }
    }

    void OnEnable()
    {
        if (!strip)
        {
            strip = GameObject.CreatePrimitive(PrimitiveType.Quad);
            strip.name = "Fluxo da corrente";
            Collider collider = strip.GetComponent<Collider>(); if (collider) Destroy(collider);
            strip.transform.SetParent(transform, false);
            material = new Material(Shader.Find("Study/CurrentFlow")) { color = new Color(.85f, .97f, 1f, .55f) };
            strip.GetComponent<MeshRenderer>().sharedMaterial = material;
        }
        strip.SetActive(true);
        DirectionChanged();
    }

    void OnDisable() { if (strip) strip.SetActive(false); }

    /// <summary>Lays the strip along the current push and sets its scroll speed from the force.</summary>
    public void DirectionChanged()
    {
        if (!strip) return;
        Vector3 direction = transform.forward; float force = 0;
        if (TryGetComponent(out GustZone gust)) { direction = gust.WorldDirection; force = gust.Force; }
        else if (TryGetComponent(out BoostPad pad)) force = pad.Force;
        direction.y = 0;
        if (direction.sqrMagnitude < 1e-6f) direction = Vector3.forward;
        // The quad faces up, its texture's v axis along the push, just above the water.
        strip.transform.rotation = Quaternion.LookRotation(Vector3.down, direction.normalized);
        strip.transform.position = transform.position + Vector3.up * .05f;
        speed = Mathf.Clamp(force / 1000f, .2f, 3f);
    }

    void Update() { if (!material) return; offset = Mathf.Repeat(offset + speed * Time.deltaTime, 1f); material.SetFloat("_FlowOffset", offset); }

    void OnDestroy() { if (material) Destroy(material); }
}
