/*
 * Animates the main menu. Play fades the side fades in from transparent while buttons slide in
 * from past the canvas's left edge and key hints rise from below it, each item delayed by its
 * index. PlayOutro runs the reverse and then calls back, and the menu flow waits on that before
 * opening a screen that hides the menu. Rest positions are captured once in Awake, and Play and
 * PlayOutro first snap items back to them, so offscreen offsets are measured from the laid-out
 * position. A CanvasGroup on this object blocks input during the outro, and disabling the object
 * jumps everything to its finished, usable state.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Menu
{
    public class MenuIntroAnimator : MonoBehaviour
    {
        [Header("Side fades")]
        [SerializeField]
        private CanvasGroup _fades;

        [SerializeField]
        private float _fadeDuration = 1f;

        [Header("Buttons (top to bottom — slide order)")]
        [SerializeField]
        private RectTransform[] _slideItems;

        [SerializeField]
        private float _slideStartDelay = 0.35f;

        [SerializeField]
        private float _slideStagger = 0.12f;

        [SerializeField]
        private float _slideDuration = 0.7f;

        [SerializeField]
        private Ease _slideEase = Ease.OutBack;

        [Tooltip("Extra distance past the canvas edge the items start from.")]
        [SerializeField]
        private float _offscreenMargin = 50;

        [Header("Key hints (left to right — slide up from below)")]
        [SerializeField]
        private RectTransform[] _bottomItems;

        [SerializeField]
        private float _bottomStartDelay = 0.6f;

        [SerializeField]
        private float _bottomStagger = 0.12f;

        [SerializeField]
        private float _bottomDuration = 0.6f;

        [SerializeField]
        private Ease _bottomEase = Ease.OutBack;

        [Header("Outro (reverse, before a sub-screen like Settings opens)")]
        [SerializeField]
        private float _outroStagger = 0.07f;

        [SerializeField]
        private float _outroDuration = 0.4f;

        [SerializeField]
        private Ease _outroEase = Ease.InBack;

        [Tooltip("Replay every time the menu is re-shown (e.g. returning from Settings), not only on scene entry.")]
        [SerializeField]
        private bool _replayOnReenable;

        /// <summary>
        /// Indexed like _slideItems and _bottomItems; entries for null items stay zero and are
        /// skipped along with the item.
        /// </summary>
        private Vector2[] _restPositions;
        private Vector2[] _bottomRestPositions;
        /// <summary>
        /// Play, PlayOutro, Complete and OnDestroy each kill the previous sequence before going on.
        /// </summary>
        private Sequence _sequence;
        /// <summary>
        /// Set in Start, so the first OnEnable, which Unity runs before Start, does not replay the
        /// intro that Start plays.
        /// </summary>
        private bool _started;
        private CanvasGroup _inputGroup;

        private void Awake()
        {
            // Reuses or adds a CanvasGroup, so SetInputEnabled has one to toggle.
            _inputGroup = GetComponent<CanvasGroup>();
            if (_inputGroup == null)
            {
                _inputGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // Captured before any animation moves the items; capturing later could store an
            // offscreen position as the rest position.
            _restPositions = CaptureRest(_slideItems);
            _bottomRestPositions = CaptureRest(_bottomItems);
        }

        private void Start()
        {
            _started = true;
            Play();
        }

        private void OnEnable()
        {
            if (_started && _replayOnReenable)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            // Jumps to the finished state, so a menu hidden mid-intro or mid-outro comes back
            // visible and clickable.
            Complete();
        }

        private void OnDestroy()
        {
            _sequence?.Kill();
        }

        private void Play()
        {
            _sequence?.Kill();
            SetInputEnabled(true);
            RestoreRest(_slideItems, _restPositions);
            RestoreRest(_bottomItems, _bottomRestPositions);

            // SetUpdate(true) runs on unscaled time, so the menu still animates with
            // Time.timeScale at 0; SetLink ties the sequence's life to this GameObject.
            _sequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);

            if (_fades != null)
            {
                // Set before the fade is queued so the fades don't show opaque for the first
                // frame.
                _fades.alpha = 0f;
                _sequence.Insert(0f, _fades.DOFade(1f, _fadeDuration).SetEase(Ease.OutQuad));
            }

            RectTransform canvasRect = GetCanvasRect();

            for (int i = 0; i < _slideItems.Length; i++)
            {
                RectTransform item = _slideItems[i];
                if (item == null)
                {
                    continue;
                }

                Vector2 rest = _restPositions[i];
                // Example: an item resting at x 200 with an offset of -900 starts at x -700 and
                // slides back to 200.
                item.anchoredPosition = rest + new Vector2(OffscreenOffsetX(item, canvasRect), 0f);
                // With a 0.35 delay and a 0.12 stagger, the third item (i = 2) starts at 0.35 + 2
                // × 0.12 = 0.59s.
                _sequence.Insert(_slideStartDelay + i * _slideStagger, item.DOAnchorPos(rest, _slideDuration).SetEase(_slideEase));
            }

            for (int i = 0; i < _bottomItems.Length; i++)
            {
                RectTransform item = _bottomItems[i];
                if (item == null)
                {
                    continue;
                }

                Vector2 rest = _bottomRestPositions[i];
                item.anchoredPosition = rest + new Vector2(0f, OffscreenOffsetY(item, canvasRect));
                // With the defaults, the second hint (i = 1) starts at 0.6 + 0.12 = 0.72s.
                _sequence.Insert(_bottomStartDelay + i * _bottomStagger, item.DOAnchorPos(rest, _bottomDuration).SetEase(_bottomEase));
            }
        }

        public void PlayOutro(Action onComplete)
        {
            // With nothing to animate, the callback runs at once so the caller still goes on.
            if (!isActiveAndEnabled)
            {
                onComplete?.Invoke();
                return;
            }

            _sequence?.Kill();
            SetInputEnabled(false);
            // Items are snapped to rest first, so an interrupted intro exits from the laid-out
            // position rather than from mid-slide.
            RestoreRest(_slideItems, _restPositions);
            RestoreRest(_bottomItems, _bottomRestPositions);

            _sequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);

            RectTransform canvasRect = GetCanvasRect();

            // Reverse order: bottom hints sink first...
            for (int i = 0; i < _bottomItems.Length; i++)
            {
                RectTransform item = _bottomItems[i];
                if (item == null)
                {
                    continue;
                }

                Vector2 off = _bottomRestPositions[i] + new Vector2(0f, OffscreenOffsetY(item, canvasRect));
                _sequence.Insert(i * _outroStagger, item.DOAnchorPos(off, _outroDuration).SetEase(_outroEase));
            }

            // ...then buttons exit bottom to top
            int order = 0;
            // order counts only non-null items, so gaps in the array add no empty stagger steps,
            // unlike the hint loop above, which staggers by raw index.
            for (int i = _slideItems.Length - 1; i >= 0; i--)
            {
                RectTransform item = _slideItems[i];
                if (item == null)
                {
                    continue;
                }

                Vector2 off = _restPositions[i] + new Vector2(OffscreenOffsetX(item, canvasRect), 0f);
                _sequence.Insert(order++ * _outroStagger, item.DOAnchorPos(off, _outroDuration).SetEase(_outroEase));
            }

            if (_fades != null)
            {
                // The fade spans the whole outro: 2 hints and 3 buttons at 0.07 stagger and 0.4
                // duration give a 0.14 + 0.4 = 0.54s sequence, so the fades take 0.54s.
                float len = Mathf.Max(_outroDuration, _sequence.Duration());
                _sequence.Insert(0f, _fades.DOFade(0f, len).SetEase(Ease.InQuad));
            }

            // _sequence is cleared before the callback, so a later Kill from Complete or Play
            // finds no finished sequence to act on.
            _sequence.OnComplete(delegate
            {
                _sequence = null;
                onComplete?.Invoke();
            });
        }

        /// <summary>
        /// Unlike the outro's end state, this leaves items at rest, fades opaque and input on.
        /// </summary>
        private void Complete()
        {
            _sequence?.Kill();
            _sequence = null;
            SetInputEnabled(true);

            if (_fades != null)
            {
                _fades.alpha = 1f;
            }

            RestoreRest(_slideItems, _restPositions);
            RestoreRest(_bottomItems, _bottomRestPositions);
        }

        private void SetInputEnabled(bool value)
        {
            if (_inputGroup != null)
            {
                _inputGroup.interactable = value;
                _inputGroup.blocksRaycasts = value;
            }
        }

        /// <summary>
        /// Null entries keep a zero position.
        /// </summary>
        private static Vector2[] CaptureRest(RectTransform[] items)
        {
            Vector2[] rest = new Vector2[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null)
                {
                    rest[i] = items[i].anchoredPosition;
                }
            }

            return rest;
        }

        private static void RestoreRest(RectTransform[] items, Vector2[] rest)
        {
            // rest is null only before Awake has captured the positions.
            if (rest == null)
            {
                return;
            }

            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null)
                {
                    items[i].anchoredPosition = rest[i];
                }
            }
        }

        private RectTransform GetCanvasRect()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            // Uses the root canvas, so offscreen means past the edge of the whole canvas, not of a
            // nested one.
            return canvas != null ? (RectTransform)canvas.rootCanvas.transform : null;
        }

        private float OffscreenOffsetX(RectTransform item, RectTransform canvasRect)
        {
            if (canvasRect == null)
            {
                // Fixed fallback distance, in the parent's local units, when there is no canvas.
                return -1000f;
            }

            var worldCorners = new Vector3[4];
            item.GetWorldCorners(worldCorners);
            float itemRight = worldCorners[2].x;

            canvasRect.GetWorldCorners(worldCorners);
            float canvasLeft = worldCorners[0].x;

            RectTransform parentRect = (RectTransform)item.parent;
            // Brings the item's right edge onto the canvas's left edge: item right at world x 300
            // and canvas left at 0 give -300 in world space, which becomes -600 under a parent
            // scale of 0.5, then _offscreenMargin further left.
            float worldDelta = canvasLeft - itemRight;
            Vector3 localDelta = parentRect.InverseTransformVector(new Vector3(worldDelta, 0f, 0f));
            return localDelta.x - _offscreenMargin;
        }

        private float OffscreenOffsetY(RectTransform item, RectTransform canvasRect)
        {
            if (canvasRect == null)
            {
                return -500f;
            }

            var worldCorners = new Vector3[4];
            item.GetWorldCorners(worldCorners);
            float itemTop = worldCorners[1].y;

            canvasRect.GetWorldCorners(worldCorners);
            float canvasBottom = worldCorners[0].y;

            RectTransform parentRect = (RectTransform)item.parent;
            // Same as OffscreenOffsetX on the vertical axis: the item's top edge goes down to the
            // canvas's bottom edge, then _offscreenMargin lower.
            float worldDelta = canvasBottom - itemTop;
            Vector3 localDelta = parentRect.InverseTransformVector(new Vector3(0f, worldDelta, 0f));
            return localDelta.y - _offscreenMargin;
        }
    }
}
