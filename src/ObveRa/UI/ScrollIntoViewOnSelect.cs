using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ObveRa.UI
{
    /// <summary>
    /// Keeps keyboard/controller selection inside a ScrollRect's viewport.
    /// Attach to each row of a setting list: when a row — or anything it contains — is selected
    /// by the keyboard or a gamepad, the list scrolls just enough to bring it into view.
    /// Mouse/touch selection is ignored (the user is manipulating it directly).
    /// </summary>
    public class ScrollIntoViewOnSelect : MonoBehaviour, ISelectHandler
    {
        [Tooltip("What must be visible. Empty = this object (e.g. set the whole row, not just its slider).")]
        [SerializeField] private RectTransform _viewTarget;

        [Tooltip("Space kept between the target and the viewport edge.")]
        [SerializeField] private float _padding = 16f;

        private ScrollRect _scrollRect;

        public void OnSelect(BaseEventData eventData)
        {
            // Mouse/touch selection: the user is already manipulating it directly.
            if (eventData is PointerEventData)
            {
                return;
            }

            // Looked up on the first keyboard or gamepad selection and cached from then on.
            if (_scrollRect == null)
            {
                _scrollRect = GetComponentInParent<ScrollRect>();
            }

            if (_scrollRect == null || _scrollRect.content == null)
            {
                return;
            }

            ScrollToTarget();
        }

        private void ScrollToTarget()
        {
            // An empty view target means this row, and a ScrollRect without a viewport uses its
            // own rect.
            RectTransform target = _viewTarget != null ? _viewTarget : (RectTransform)transform;
            RectTransform viewport = _scrollRect.viewport != null ? _scrollRect.viewport : (RectTransform)_scrollRect.transform;

            // Rebuild pending layouts/paddings so the computed scroll offset matches what's on screen.
            Canvas.ForceUpdateCanvases();

            // Target bounds expressed in the viewport's local space.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(viewport, target);
            Rect viewRect = viewport.rect;

            Vector2 delta = Vector2.zero;

            if (_scrollRect.vertical)
            {
                // Only one edge per axis is corrected, and the top is checked first. A target
                // taller than the padded viewport therefore ends up aligned to the top.
                if (bounds.max.y + _padding > viewRect.yMax)
                {
                    // For example, a target top at 120 with padding 16 against a viewport yMax of
                    // 100 gives delta.y = 36.
                    delta.y = (bounds.max.y + _padding) - viewRect.yMax;
                }
                else if (bounds.min.y - _padding < viewRect.yMin)
                {
                    delta.y = (bounds.min.y - _padding) - viewRect.yMin;
                }
            }

            if (_scrollRect.horizontal)
            {
                if (bounds.max.x + _padding > viewRect.xMax)
                {
                    delta.x = (bounds.max.x + _padding) - viewRect.xMax;
                }
                else if (bounds.min.x - _padding < viewRect.xMin)
                {
                    delta.x = (bounds.min.x - _padding) - viewRect.xMin;
                }
            }

            if (delta != Vector2.zero)
            {
                // Dropping the inertia velocity keeps the list from drifting on after the jump.
                _scrollRect.StopMovement();
                // Moving content by -delta shifts the target by the same amount in viewport space.
                // The result is not clamped to the content's scroll limits.
                _scrollRect.content.anchoredPosition -= delta;
            }
        }
    }
}
