/*
 * Plays one toast: it sets text and colour, fades and scales the item in, holds for the given
 * duration, then fades out, and the returned task finishes when that sequence completes or throws
 * when the token is cancelled.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using ObveRa.Localization;
using TMPro;
using UnityEngine;

namespace ObveRa.TalbeRen.UI
{
    public class NotificationItem : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private TMP_Text _label;
        [SerializeField] private RectTransform _rect;

        private const float FADE_IN_DURATION = 0.25f;
        private const float FADE_OUT_DURATION = 0.3f;
        private const float SPAWN_SCALE = 0.85f;

        private Sequence _sequence;

        private void Awake()
        {
            LanguageFollow.Label(_label);
        }

        public async UniTask PlayAsync(string text, Color color, float duration, CancellationToken ct)
        {
            _label.text = text;
            _label.color = color;

            _canvasGroup.alpha = 0f;
            _rect.localScale = Vector3.one * SPAWN_SCALE;

            _sequence?.Kill();
            // SetLink ties the tween to this object, so destroying the item kills the sequence.
            _sequence = DOTween.Sequence().SetLink(gameObject);

            _sequence.Append(_canvasGroup.DOFade(1f, FADE_IN_DURATION));
            _sequence.Join(_rect.DOScale(1f, FADE_IN_DURATION).SetEase(Ease.OutBack));
            // Negative durations clamp to zero; for example, a duration of 2 gives about 0.25 + 2
            // + 0.3 = 2.55 seconds in total.
            _sequence.AppendInterval(Mathf.Max(0f, duration));
            _sequence.Append(_canvasGroup.DOFade(0f, FADE_OUT_DURATION));

            try
            {
                await _sequence.AsyncWaitForCompletion().AsUniTask().AttachExternalCancellation(ct);
            }
            catch (System.OperationCanceledException)
            {
                // The sequence is killed and the exception rethrown, so the caller can tell
                // cancellation apart from normal completion.
                _sequence?.Kill();
                throw;
            }
        }
    }
}
