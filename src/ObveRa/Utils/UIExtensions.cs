/*
 * Extension helpers for Unity UI: alpha and sprite setters for Image, TMP text and Button,
 * RectTransform inset, size, anchor and pivot setters, Button listener shortcuts, and a way to
 * turn a child's position into a ScrollRect normalized position. The alpha setters copy the color
 * struct, change only its alpha and write it back.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ObveRa.Utils
{
    public static class UIExtensions
    {
        public static void SetAlpha(this Image image, float alphaAmount)
        {
            Color color = image.color;
            color.a = alphaAmount;
            image.color = color;
        }

        /// <summary>
        /// Restores opaque white and resizes the rect to the current sprite's pixel size.
        /// </summary>
        public static void Reset(this Image image)
        {
            image.color = Color.white;
            image.SetNativeSize();
        }

        /// <summary>
        /// Setting a sprite also resizes the rect to that sprite's native size, replacing any size
        /// set before.
        /// </summary>
        public static void SetSprite(this Image image, Sprite sprite)
        {
            image.sprite = sprite;
            image.SetNativeSize();
        }

        public static void SetAlpha(this TMP_Text text, float alphaAmount)
        {
            Color color = text.color;
            color.a = alphaAmount;
            text.color = color;
        }

        public static void SetLeft(this RectTransform rt, float left)
        {
            rt.offsetMin = new Vector2(left, rt.offsetMin.y);
        }

        /// <summary>
        /// offsetMax is measured from the upper-right anchor, so an inward inset is stored negated.
        /// Example: SetRight(10) writes offsetMax.x = -10, which puts the right edge 10 units
        /// inside the anchor.
        /// </summary>
        public static void SetRight(this RectTransform rt, float right)
        {
            rt.offsetMax = new Vector2(-right, rt.offsetMax.y);
        }

        /// <summary>
        /// Negated for the same reason as SetRight, because the top edge lives in offsetMax.y.
        /// </summary>
        public static void SetTop(this RectTransform rt, float top)
        {
            rt.offsetMax = new Vector2(rt.offsetMax.x, -top);
        }


        public static void SetBottom(this RectTransform rt, float bottom)
        {
            rt.offsetMin = new Vector2(rt.offsetMin.x, bottom);
        }

        /// <summary>
        /// Sets all four insets at once, with the same sign rules as the single-edge setters.
        /// </summary>
        public static void SetOffsets(this RectTransform rt, float left, float right, float top, float bottom)
        {
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }


        /// <summary>
        /// sizeDelta equals the width only when both x anchors coincide. With stretched anchors it
        /// is the amount added to the span between the anchors.
        /// </summary>
        public static void SetWidth(this RectTransform rt, float width)
        {
            Vector2 size = rt.sizeDelta;
            size.x = width;
            rt.sizeDelta = size;
        }

        public static void SetHeight(this RectTransform rt, float height)
        {
            Vector2 size = rt.sizeDelta;
            size.y = height;
            rt.sizeDelta = size;
        }
        public static void SetSize(this RectTransform rt, float width, float height)
        {
            rt.sizeDelta = new Vector2(width, height);
        }

        public static void SetSize(this RectTransform rt, Vector2 size)
        {
            rt.sizeDelta = size;
        }

        public static void SetAnchors(this RectTransform rt, Vector2 min, Vector2 max)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
        }

        public static void SetAnchors(this RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            SetAnchors(rt, new Vector2(minX, minY), new Vector2(maxX, maxY));
        }

        public static void SetMinAnchors(this RectTransform rt, Vector2 min)
        {
            rt.anchorMin = min;
        }

        public static void SetMaxAnchors(this RectTransform rt, Vector2 max)
        {
            rt.anchorMax = max;
        }

        public static void SetXAnchors(this RectTransform rt, float minX, float maxX)
        {
            SetAnchors(rt, new Vector2(minX, rt.anchorMin.y), new Vector2(maxX, rt.anchorMax.y));
        }

        /// <summary>
        /// minMax.x becomes the new anchorMin.x and minMax.y the new anchorMax.x, while the
        /// vertical anchors are kept.
        /// </summary>
        public static void SetXAnchors(this RectTransform rt, Vector2 minMax)
        {
            SetAnchors(rt, new Vector2(minMax.x, rt.anchorMin.y), new Vector2(minMax.y, rt.anchorMax.y));
        }

        public static void SetYAnchors(this RectTransform rt, float minY, float maxY)
        {
            SetAnchors(rt, new Vector2(rt.anchorMin.x, minY), new Vector2(rt.anchorMax.x, maxY));
        }

        public static void SetYAnchors(this RectTransform rt, Vector2 minMax)
        {
            SetAnchors(rt, new Vector2(rt.anchorMin.x, minMax.x), new Vector2(rt.anchorMax.x, minMax.y));
        }

        /// <summary>
        /// Puts both anchors at the parent's center, where sizeDelta equals the actual size.
        /// </summary>
        public static void ResetAnchors(this RectTransform rt)
        {
            SetAnchors(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
        }

        public static void ResetPivot(this RectTransform rt)
        {
            rt.pivot = new Vector2(0.5f, 0.5f);
        }

        public static void RemoveAllListeners(this Button btn)
        {
            btn.onClick.RemoveAllListeners();
        }

        public static void AddListener(this Button btn, UnityEngine.Events.UnityAction call)
        {
            btn.onClick.AddListener(call);
        }

        public static void RemoveListener(this Button btn, UnityEngine.Events.UnityAction call)
        {
            btn.onClick.RemoveListener(call);
        }

        public static void SetAlpha(this Button btn, float value)
        {
            btn.image.SetAlpha(value);
        }

        /// <summary>
        /// Gibt die normalisierte Scroll-Position zurück, an der das Element im ScrollRect liegt
        /// </summary>
        /// <param name="scrollRect">ScrollRect das den Content und den Viewport ausmacht</param>
        /// <param name="target">Element im ScrollRect</param>
        public static Vector2 GetNormalizedPosition(this ScrollRect scrollRect, RectTransform target)
        {
            RectTransform content = scrollRect.content;
            // If no viewport is assigned, the ScrollRect's own rect stands in for the visible
            // area.
            RectTransform viewport = scrollRect.viewport != null
                ? scrollRect.viewport
                : scrollRect.GetComponent<RectTransform>();

            // The target's pivot, moved into content space, is the point being located.
            Vector2 targetLocalPos = content.InverseTransformPoint(target.position);

            // Horizontal
            float normalizedX = 0f;
            if (scrollRect.horizontal)
            {
                float contentWidth = content.rect.width;
                float viewportWidth = viewport.rect.width;

                // Only the part of the content wider than the viewport can scroll. If nothing can
                // scroll, the axis stays 0.
                float scrollableWidth = contentWidth - viewportWidth;
                if (scrollableWidth > 0)
                {
                    float contentLeft = content.rect.xMin;
                    // Example: content 1000 wide with pivot x 0.5 has xMin -500. A 400-wide
                    // viewport leaves 600 to scroll, and a target at local x -200 gives (-200 +
                    // 500) / 600 = 0.5.
                    normalizedX = (targetLocalPos.x - contentLeft) / scrollableWidth;
                    normalizedX = Mathf.Clamp01(normalizedX);
                }
            }

            // Vertical
            float normalizedY = 0f;
            if (scrollRect.vertical)
            {
                float contentHeight = content.rect.height;
                float viewportHeight = viewport.rect.height;

                float scrollableHeight = contentHeight - viewportHeight;
                if (scrollableHeight > 0)
                {
                    float contentTop = content.rect.yMax;
                    float distanceFromTop = contentTop - targetLocalPos.y;

                    // The vertical normalized position is 1 at the top, so the distance down from
                    // the top edge is subtracted from 1. Example: content 1000 high with its pivot
                    // at the top has yMax 0. A 400-high viewport leaves 600, and a target at y
                    // -300 gives 1 - 300/600 = 0.5.
                    normalizedY = 1f - (distanceFromTop / scrollableHeight);
                    normalizedY = Mathf.Clamp01(normalizedY);
                }
            }

            return new Vector2(normalizedX, normalizedY);
        }
    }
}
