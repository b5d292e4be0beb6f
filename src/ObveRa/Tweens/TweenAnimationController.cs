/*
 * Plays a list of TweenAnimation steps in order from a coroutine, optionally waiting for each one
 * to complete and pausing after it, and can repeat the whole list. Play restarts the coroutine,
 * Stop halts it and every step's animation, and Restart also resets each animation to its start
 * values before playing again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ObveRa.Tweens
{
    public class TweenAnimationController : MonoBehaviour
    {
        [System.Serializable]
        public class AnimationStep
        {
            public TweenAnimation Animation;
            [Tooltip("Extra delay (seconds) after this step before starting the next one.")]
            public float DelayAfter = 0f;
            [Tooltip("If true, waits for this Animation to fully complete before moving to the next step.\nSet to false to overlap with the next Animation.")]
            public bool WaitForCompletion = true;
        }

        [Header("Controller")]
        [SerializeField] private bool startOnEnable = true;
        [SerializeField] private bool loopSequence = false;
        [SerializeField] private float initialDelay = 0f;

        [Header("Steps")]
        [SerializeField] private List<AnimationStep> steps = new List<AnimationStep>();

        private Coroutine _coroutine;

        public event Action OnSequenceComplete;

        // Lifecycle
        private void OnEnable()
        {
            if (startOnEnable)
                Play();
        }

        private void OnDisable()
        {
            Stop();
        }

        // Public API
        [ContextMenu("Play")]
        public void Play()
        {
            // Stopping an existing run first means two sequences never drive the same steps.
            if (_coroutine != null) StopCoroutine(_coroutine);
            _coroutine = StartCoroutine(RunSequence());
        }

        [ContextMenu("Stop")]
        public void Stop()
        {
            if (_coroutine != null)
            {
                StopCoroutine(_coroutine);
                _coroutine = null;
            }

            foreach (var step in steps)
                step.Animation?.Stop();
        }

        [ContextMenu("Restart")]
        public void Restart()
        {
            Stop();
            foreach (var step in steps)
                step.Animation?.ResetToStart();
            Play();
        }

        // Sequence runner
        private IEnumerator RunSequence()
        {
            if (initialDelay > 0f)
                yield return new WaitForSeconds(initialDelay);

            do
            {
                int passFrame = Time.frameCount;
                for (int i = 0; i < steps.Count; i++)
                {
                    var step = steps[i];
                    if (step.Animation == null) continue;

                    bool completed = false;
                    // Each step gets its own flag and handler, so a completion from another step
                    // cannot end this wait.
                    Action onComplete = () => completed = true;

                    step.Animation.OnComplete += onComplete;
                    step.Animation.Play();

                    if (step.WaitForCompletion)
                        yield return new WaitUntil(() => completed);

                    if (step.DelayAfter > 0f)
                        yield return new WaitForSeconds(step.DelayAfter);

                    // The handler stays subscribed until after DelayAfter, so an overlapping step
                    // that finishes during that delay only sets an unread flag.
                    step.Animation.OnComplete -= onComplete;
                }

                // Raised at the end of every pass, including each repeat.
                OnSequenceComplete?.Invoke();

                // A pass that waited on nothing hands back one frame before repeating.
                if (loopSequence && Time.frameCount == passFrame)
                    yield return null;
            }
            while (loopSequence);

            // Clearing the handle lets a later Stop skip StopCoroutine on a finished run.
            _coroutine = null;
        }
    }
}
