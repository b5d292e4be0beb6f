using UnityEngine;

/// <summary>
/// The ready-made capybara look of a body: while enabled its "~CapivaraPronta" child is shown in
/// place of the body's own mesh.
/// </summary>
public sealed class StudyReadyCapybaraVisual : MonoBehaviour
{
    void OnEnable() { Show(true); }
    void OnDisable() { Show(false); }

    void Show(bool ready)
    {
        SkinnedMeshRenderer body = GetComponent<SkinnedMeshRenderer>();
        if (body) body.forceRenderingOff = ready;
        Transform child = transform.Find("~CapivaraPronta");
        if (child) child.gameObject.SetActive(ready);
    }
}
