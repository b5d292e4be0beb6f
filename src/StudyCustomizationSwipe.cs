using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Horizontal swipe over the customisation pages. While the finger moves, Drag gets the offset
/// from where it went down; on release a long enough swipe turns the page (left is the next page)
/// and anything shorter cancels.
/// </summary>
public sealed class StudyCustomizationSwipe : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    public Action<int> Swipe;
    public Action<float> Drag;
    public Action Cancel;
    /// <summary>Pixels the finger must travel before the strip follows, and before a release turns the page.</summary>
    const float Slop = 12, Turn = 80;
    Vector2 start;
    bool down, dragging;

    public void OnPointerDown(PointerEventData data) { start = data.position; down = true; dragging = false; }
    public void OnDrag(PointerEventData data)
    {
        if (!down) { start = data.position - data.delta; down = true; }
        float offset = data.position.x - start.x;
        if (!dragging && Mathf.Abs(offset) < Slop) return;
        dragging = true;
        Drag?.Invoke(offset);
    }
    public void OnPointerUp(PointerEventData data)
    {
        if (!down) return;
        down = false;
        float offset = data.position.x - start.x;
        bool turned = dragging && Mathf.Abs(offset) >= Turn;
        dragging = false;
        if (turned) Swipe?.Invoke(offset < 0 ? 1 : -1); else Cancel?.Invoke();
    }
}
