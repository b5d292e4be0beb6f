/*
 * Turns a held press on a Button into timed events in one of two modes. Confirm reports progress
 * every frame and fires completion once the hold lasts long enough; Repeat fires ticks on press,
 * after an initial delay, then at a fixed interval. OnPointerDown starts one UniTask loop tied to
 * a CancellationTokenSource. Releasing every tracked pointer, a mouse leaving the button, or
 * disabling the component cancels it. Each event is raised through the C# event and then the
 * serialized UnityEvent.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ObveRa.UI
{
    [RequireComponent(typeof(Button))]
    public class HoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        public enum HoldMode
        {
            Confirm,
            Repeat
        }

        [System.Serializable]
        public class HoldProgressEvent : UnityEvent<float>
        {
        }

        [Header("Behaviour")]
        [Tooltip("Confirm = fire once after holding long enough. Repeat = fire repeatedly while held.")]
        [SerializeField] private HoldMode _mode = HoldMode.Confirm;

        [Tooltip("Ignore Time.timeScale so the button still works while the game is paused.")]
        [SerializeField] private bool _unscaledTime = true;

        [Header("Confirm mode")]
        [Tooltip("How long (seconds) the button must be held before OnHoldCompleted fires.")]
        [SerializeField] private float _holdDuration = 1.0f;

        [Header("Repeat mode")]
        [Tooltip("Fire one tick immediately on press, before the initial delay.")]
        [SerializeField] private bool _fireOnPress = true;

        [Tooltip("Delay (seconds) after the first tick before repeating begins.")]
        [SerializeField] private float _initialDelay = 0.4f;

        [Tooltip("Seconds between repeat ticks while held.")]
        [SerializeField] private float _repeatInterval = 0.1f;

        [Header("Events")]
        [Tooltip("Fired when the press begins (both modes).")]
        [SerializeField] private UnityEvent _onHoldStarted;

        [Tooltip("Confirm mode: hold progress 0..1, fired every frame while held.")]
        [SerializeField] private HoldProgressEvent _onHoldProgress;

        [Tooltip("Confirm mode: held long enough. Repeat mode: each tick.")]
        [SerializeField] private UnityEvent _onHoldCompleted;

        [Tooltip("Confirm mode: released before completing the hold.")]
        [SerializeField] private UnityEvent _onHoldCanceled;

        [Tooltip("Fired when the press ends, regardless of outcome (both modes).")]
        [SerializeField] private UnityEvent _onHoldReleased;


        private Button _button;
        private CancellationTokenSource _cts;
        private bool _isHolding;
        /// <summary>
        /// Ids of pointers currently pressing the button, so with two fingers down lifting one does
        /// not end the hold; only the last release does.
        /// </summary>
        private readonly List<int> _pointers = new List<int>();

        public bool IsHolding => _isHolding;

        public event System.Action OnHoldStarted;
        public event System.Action<float> OnHoldProgress;
        public event System.Action OnHoldCompleted;
        public event System.Action OnHoldCanceled;
        public event System.Action OnHoldReleased;

        #region MonoBehaviour

        private void Awake()
        {
            _button = GetComponent<Button>();
        }

        private void OnDisable()
        {
            // Clearing drops ids whose pointer-up may never arrive while disabled, so they cannot
            // keep a later hold alive.
            _pointers.Clear();
            Release();
        }

        #endregion

        #region Event Handlers

        public void OnPointerDown(PointerEventData eventData)
        {
            // A press on a non-interactable button is not recorded; its later pointer-up reaches
            // Release, which returns early because no hold is running.
            if (!_button.interactable)
            {
                return;
            }

            if (!_pointers.Contains(eventData.pointerId))
            {
                _pointers.Add(eventData.pointerId);
            }

            // A second pointer joining an ongoing hold is tracked but does not restart the loop or
            // raise OnHoldStarted again.
            if (_isHolding)
            {
                return;
            }

            _isHolding = true;
            _cts = new CancellationTokenSource();

            OnHoldStarted?.Invoke();
            _onHoldStarted.Invoke();

            if (_mode == HoldMode.Confirm)
            {
                RunConfirmAsync(_cts.Token).Forget();
            }
            else
            {
                RunRepeatAsync(_cts.Token).Forget();
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            ReleasePointer(eventData);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Only cancel on a real mouse drag-off; synthetic touch pointers stay down after OnPointerDown.
            if (eventData.pointerId < 0)
            {
                ReleasePointer(eventData);
            }
        }

        #endregion

        #region Core

        private void ReleasePointer(PointerEventData eventData)
        {
            _pointers.Remove(eventData.pointerId);

            // Release checks _isHolding itself, so extra pointer-up or exit events after the hold
            // ended do nothing.
            if (_pointers.Count <= 0)
            {
                Release();
            }
        }

        private void Release()
        {
            if (!_isHolding)
            {
                return;
            }

            _isHolding = false;

            // Cancelling the token makes the pending await in the running loop throw
            // OperationCanceledException; the source is then disposed and cleared so the next
            // press creates a fresh one.
            CancelLoop();

            OnHoldReleased?.Invoke();
            _onHoldReleased.Invoke();
        }

        private void CancelLoop()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
        }

        private async UniTaskVoid RunConfirmAsync(CancellationToken token)
        {
            float elapsed = 0f;
            // The floor keeps the division away from zero. With a hold duration of 0 or less, the
            // first nonzero frame delta already reaches it, so progress 1 and completion fire
            // inside OnPointerDown before any await.
            float duration = Mathf.Max(0.0001f, _holdDuration);

            try
            {
                while (elapsed < duration)
                {
                    // Example: with a 1 second hold at a steady 60 frames per second, each pass
                    // adds about 0.0167, so progress rises in about 60 steps and the pass that
                    // reaches 1 raises completion.
                    elapsed += _unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;

                    OnHoldProgress?.Invoke(Mathf.Clamp01(elapsed / duration));
                    _onHoldProgress.Invoke(Mathf.Clamp01(elapsed / duration));

                    if (elapsed >= duration)
                    {
                        break;
                    }

                    await UniTask.Yield(PlayerLoopTiming.Update, token);
                }
            }
            catch (System.OperationCanceledException)
            {
                // Holding was canceled (released / disabled) before the hold completed.
                OnHoldCanceled?.Invoke();
                _onHoldCanceled.Invoke();
                return;
            }

            // Completion does not clear _isHolding; the hold stays active until release, which
            // still raises OnHoldReleased, and cancelling the finished loop raises nothing.
            OnHoldCompleted?.Invoke();
            _onHoldCompleted.Invoke();
        }

        private async UniTaskVoid RunRepeatAsync(CancellationToken token)
        {
            try
            {
                if (_fireOnPress)
                {
                    FireTick();
                }

                // Example with the defaults: ticks at 0, 0.4, 0.5, 0.6 seconds and so on; with
                // _fireOnPress off the first tick comes at 0.4. The bool argument makes the delay
                // ignore time scale, matching the Confirm loop.
                await UniTask.Delay(ToMs(_initialDelay), _unscaledTime, PlayerLoopTiming.Update, token);

                int intervalMs = ToMs(Mathf.Max(0.0001f, _repeatInterval));

                while (true)
                {
                    FireTick();
                    await UniTask.Delay(intervalMs, _unscaledTime, PlayerLoopTiming.Update, token);
                }
            }
            catch (System.OperationCanceledException)
            {
                // Released / disabled — loop ends silently (release already fired OnHoldReleased).
            }
        }

        private void FireTick()
        {
            OnHoldCompleted?.Invoke();
            _onHoldCompleted.Invoke();
        }

        private static int ToMs(float seconds)
        {
            // Rounds to whole milliseconds and floors at 0, so -0.2 becomes 0, 0.4 becomes 400 and
            // 0.0004 becomes 0.
            return Mathf.Max(0, Mathf.RoundToInt(seconds * 1000f));
        }

        #endregion
    }
}
