using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Vertical palette list inside the swipeable pages. A gesture that starts mostly sideways is
/// handed to the page swipe above it; otherwise it scrolls the content, held within its bounds.
/// </summary>
public sealed class StudyPaletteScroll : ScrollRect, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    StudyCustomizationSwipe parentSwipe;
    bool decided, sideways;

    StudyCustomizationSwipe Parent => parentSwipe ? parentSwipe : parentSwipe = transform.parent ? transform.parent.GetComponentInParent<StudyCustomizationSwipe>() : null;

    public void OnPointerDown(PointerEventData data) { decided = false; if (Parent) Parent.OnPointerDown(data); }
    public void OnDrag(PointerEventData data)
    {
        if (!decided && data.delta != Vector2.zero) { decided = true; sideways = Mathf.Abs(data.delta.x) > Mathf.Abs(data.delta.y); }
        if (sideways) { if (Parent) Parent.OnDrag(data); return; }
        if (!content || !vertical) return;
        float room = Mathf.Max(0, content.rect.height - (viewport ? viewport.rect.height : 0));
        Vector2 position = content.anchoredPosition;
        position.y = Mathf.Clamp(position.y + data.delta.y, 0, room);
        content.anchoredPosition = position;
        verticalNormalizedPosition = room > 0 ? 1 - position.y / room : 1;
    }
    public void OnPointerUp(PointerEventData data)
    {
        if (Parent) Parent.OnPointerUp(data);
        decided = sideways = false;
    }
}
