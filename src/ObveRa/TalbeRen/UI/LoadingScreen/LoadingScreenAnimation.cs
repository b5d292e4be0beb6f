/*
 * Drives two independent looping stop-motion animations: one cycles an Image through a sprite
 * array, the other sets a RectTransform's local Z rotation from a list of angles. Start puts both
 * on their first frame, then each Update adds the frame time to a separate accumulator per
 * animation and advances one frame for every whole interval it holds. Either animation does
 * nothing while its target or frame list is missing or empty, without affecting the other.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.LoadingScreen
{
    /// <summary>
    /// Stop-motion animation for the loading screen: a sprite swap and a wobble
    /// rotation, both stepped by accumulating <c>Time.deltaTime</c> and looping
    /// through their frames.
    /// </summary>
    public class LoadingScreenAnimation : MonoBehaviour
    {
        [Header("Sprite Swap Animation")]
        [SerializeField] private Image _spriteSwapImage;
        [SerializeField] private Sprite[] _spriteSwapFrames;
        [SerializeField] private float _spriteSwapFramesPerSecond = 8f;

        [Header("Wobble Rotation (stop-motion style)")]
        [SerializeField] private RectTransform _wobbleTarget;
        [SerializeField] private float[] _wobbleAngles;
        [SerializeField] private float _wobbleFramesPerSecond = 6f;

        /// <summary>
        /// Time left over below one interval, carried between Updates so the rate holds steady
        /// instead of drifting with uneven frame times.
        /// </summary>
        private float _spriteSwapElapsed;
        private int _spriteSwapFrameIndex;

        private float _wobbleElapsed;
        private int _wobbleFrameIndex;

        private void Start()
        {
            ResetSpriteSwap();
            ResetWobble();
        }

        private void Update()
        {
            UpdateSpriteSwap();
            UpdateWobble();
        }

        private void UpdateSpriteSwap()
        {
            if (_spriteSwapImage == null || _spriteSwapFrames == null || _spriteSwapFrames.Length == 0)
            {
                return;
            }

            // The rate is floored at 0.0001 so a zero or negative setting gives a very long
            // interval instead of a division by zero; at the default 8 fps the interval is 0.125
            // s.
            float frameInterval = 1f / Mathf.Max(_spriteSwapFramesPerSecond, 0.0001f);
            _spriteSwapElapsed += Time.deltaTime;

            // A loop rather than a single step lets a slow frame catch up: with a 0.125 s
            // interval, a 0.3 s hitch advances two frames and carries 0.05 s into the next Update.
            while (_spriteSwapElapsed >= frameInterval)
            {
                _spriteSwapElapsed -= frameInterval;
                _spriteSwapFrameIndex = (_spriteSwapFrameIndex + 1) % _spriteSwapFrames.Length;
                _spriteSwapImage.sprite = _spriteSwapFrames[_spriteSwapFrameIndex];
            }
        }

        /// <summary>Restores the sprite-swap animation to frame zero.</summary>
        private void ResetSpriteSwap()
        {
            _spriteSwapElapsed = 0f;
            _spriteSwapFrameIndex = 0;
            if (_spriteSwapImage != null && _spriteSwapFrames != null && _spriteSwapFrames.Length > 0)
            {
                _spriteSwapImage.sprite = _spriteSwapFrames[0];
            }
        }

        private void UpdateWobble()
        {
            if (_wobbleTarget == null || _wobbleAngles == null || _wobbleAngles.Length == 0)
            {
                return;
            }

            float frameInterval = 1f / Mathf.Max(_wobbleFramesPerSecond, 0.0001f);
            _wobbleElapsed += Time.deltaTime;

            while (_wobbleElapsed >= frameInterval)
            {
                _wobbleElapsed -= frameInterval;
                _wobbleFrameIndex = (_wobbleFrameIndex + 1) % _wobbleAngles.Length;
                // Only Z is replaced, so any X and Y in the target's current local rotation are
                // kept.
                Vector3 euler = _wobbleTarget.localEulerAngles;
                euler.z = _wobbleAngles[_wobbleFrameIndex];
                _wobbleTarget.localEulerAngles = euler;
            }
        }

        /// <summary>Restores the wobble rotation to its first angle.</summary>
        private void ResetWobble()
        {
            _wobbleElapsed = 0f;
            _wobbleFrameIndex = 0;
            if (_wobbleTarget != null && _wobbleAngles != null && _wobbleAngles.Length > 0)
            {
                Vector3 euler = _wobbleTarget.localEulerAngles;
                euler.z = _wobbleAngles[0];
                _wobbleTarget.localEulerAngles = euler;
            }
        }
    }
}
