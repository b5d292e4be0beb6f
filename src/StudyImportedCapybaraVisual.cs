/*
 * When StudyLocalMode is enabled, puts a skinned body in its imported look: it turns rendering
 * back on and removes StudyReadyCapybaraVisual and two named children. Then, only for meshes whose
 * name starts with CapivaraFusao, it adds or reuses StudyCapybaraSkin, applies skinId and has a
 * parent StudyCharacterLod refresh.
 */
using UnityEngine;

public static class StudyImportedCapybaraVisual
{
    public static void Apply(SkinnedMeshRenderer body, int skinId = 0)
    {
        if (!StudyLocalMode.Enabled || !body || !body.sharedMesh) return;
        body.forceRenderingOff = false;
        StudyReadyCapybaraVisual readyVisual = body.GetComponent<StudyReadyCapybaraVisual>();
        // Disabled first because Destroy only takes effect at the end of the frame.
        if (readyVisual) { readyVisual.enabled = false; Object.Destroy(readyVisual); }
        Transform ready = body.transform.Find("~CapivaraPronta");
        if (ready) Object.Destroy(ready.gameObject);
        Transform old = body.transform.Find("~CapivaraImportada");
        if (old) Object.Destroy(old.gameObject);
        if (!body.sharedMesh.name.StartsWith("CapivaraFusao")) return;
        StudyCapybaraSkin skin = body.GetComponent<StudyCapybaraSkin>();
        if (!skin) skin = body.gameObject.AddComponent<StudyCapybaraSkin>();
        skin.SetSkin(skinId);
        StudyCharacterLod lod = body.GetComponentInParent<StudyCharacterLod>();
        if (lod) lod.InvalidateVisual();
    }
}
