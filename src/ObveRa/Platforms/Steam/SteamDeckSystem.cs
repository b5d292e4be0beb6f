using System;
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Utils;
using Steamworks;
using UnityEngine;

namespace ObveRa.Platforms.Steam
{
    /// <summary>
    /// Steam Deck and Big Picture support (<c>ISteamUtils</c> gamepad text input).
    ///
    /// Two entry points are offered: the floating gamepad text input, anchored
    /// to a screen rectangle or a Unity RectTransform (which
    /// <see cref="SteamDeckInputField"/> does automatically for TMP input
    /// fields), and the modal text input.
    /// </summary>
    [RequireSystem(typeof(SteamSystem))]
    public sealed class SteamDeckSystem : IGameSystem, IShutdownSystem
    {
        /// <summary>
        /// Set in Initialize and cleared only by the instance that set it. SteamDeckInputField
        /// finds the system through this.
        /// </summary>
        public static SteamDeckSystem Active { get; private set; }

        /// <summary>Fires when the app resumes after a system suspend.</summary>
        public event Action OnResumedFromSuspend;

        public event Action OnFloatingKeyboardDismissed;

        private readonly SteamSystem _steam;
        private bool _textInputOpen;

        private Callback<AppResumingFromSuspend_t> _resumeCallback;
        private Callback<FloatingGamepadTextInputDismissed_t> _floatingDismissedCallback;

        public string SystemId => "SteamDeckSystem";

        public bool IsSteamDeck => _steam.IsAvailable && _steam.IsSteamDeck;

        /// <summary>Running in Big Picture mode (Steam Deck game or TV/living-room PC).</summary>
        public bool IsBigPicture => _steam.IsAvailable && SteamUtils.IsSteamInBigPictureMode();

        /// <summary>Platform has no persistent keyboard and expects on-demand input.</summary>
        public bool PrefersOnScreenKeyboard => IsSteamDeck || IsBigPicture;

        public SteamDeckSystem(SteamSystem steam)
        {
            _steam = steam;
        }

        public UniTask Initialize()
        {
            Active = this;
            // Active is set even without Steam, so input fields find a system.
            // PrefersOnScreenKeyboard is false then and they do nothing.
            if (!_steam.IsAvailable) return UniTask.CompletedTask;

            // Held in fields so the callbacks stay registered until Shutdown disposes them.
            _resumeCallback = Callback<AppResumingFromSuspend_t>.Create(_ => OnResumedFromSuspend?.Invoke());
            _floatingDismissedCallback = Callback<FloatingGamepadTextInputDismissed_t>.Create(
                _ => OnFloatingKeyboardDismissed?.Invoke());

            return UniTask.CompletedTask;
        }

        public UniTask Shutdown()
        {
            if (Active == this) Active = null;
            _resumeCallback?.Dispose();
            _floatingDismissedCallback?.Dispose();
            _resumeCallback = null;
            _floatingDismissedCallback = null;
            // Dropping the subscribers keeps them from being held past shutdown.
            OnResumedFromSuspend = null;
            OnFloatingKeyboardDismissed = null;
            return UniTask.CompletedTask;
        }

        // --- Floating gamepad text input --------------------------------------

        /// <summary>
        /// Opens the Deck's floating virtual keyboard, anchored to a UI element,
        /// without committing to the blocking modal flow — ideal for inline forms.
        /// </summary>
        public bool ShowFloatingKeyboard(RectTransform field,
            SteamKeyboardMode mode = SteamKeyboardMode.SingleLine)
        {
            if (field == null) return false;
            return ShowFloatingKeyboard(ScreenRectOf(field), mode);
        }

        /// <summary>
        /// Opens the floating keyboard next to a rectangle in Unity screen
        /// coordinates; Steam is given pixels with a top-left origin.
        /// </summary>
        public bool ShowFloatingKeyboard(Rect screenRect, SteamKeyboardMode mode = SteamKeyboardMode.SingleLine)
        {
            if (!_steam.IsAvailable) return false;

            int left   = Mathf.RoundToInt(screenRect.xMin);
            // Unity's y grows upward from the bottom, while Steam wants a top-left origin. With a
            // height of 800 and yMax 150, top is 650.
            int top    = Mathf.RoundToInt(Screen.height - screenRect.yMax);
            // Clamped to at least 1 pixel, so a collapsed rectangle still yields a positive size.
            int width  = Mathf.Max(1, Mathf.RoundToInt(screenRect.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(screenRect.height));

            var inputMode = mode switch
            {
                SteamKeyboardMode.MultipleLines => EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeMultipleLines,
                SteamKeyboardMode.Email         => EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeEmail,
                SteamKeyboardMode.Numeric       => EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeNumeric,
                _                               => EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine,
            };

            return SteamUtils.ShowFloatingGamepadTextInput(inputMode, left, top, width, height);
        }

        /// <summary>
        /// Hides the floating keyboard programmatically (e.g. on scene change / focus loss).
        /// User dismissal fires <see cref="OnFloatingKeyboardDismissed"/> instead.
        /// </summary>
        public void DismissFloatingKeyboard()
        {
            if (_steam.IsAvailable) SteamUtils.DismissFloatingGamepadTextInput();
        }

        // --- Modal gamepad text input (blocking flow) -------------------------

        /// <summary>
        /// Ask the gamepad text input for a string, awaiting the
        /// <see cref="GamepadTextInputDismissed_t"/> callback. Null whenever the
        /// user cancels or Steam is unavailable.
        /// </summary>
        public async UniTask<string> ShowTextInputAsync(
            string description,
            string existingText = "",
            int maxChars = 64,
            bool password = false,
            bool multipleLines = false,
            System.Threading.CancellationToken ct = default)
        {
            // Only one modal input at a time. A second call gets null at once, not the first
            // call's text.
            if (!_steam.IsAvailable || _textInputOpen) return null;

            var tcs = new UniTaskCompletionSource<GamepadTextInputDismissed_t>();
            // Registered before the keyboard opens, so the dismissal callback cannot be missed.
            var callback = Callback<GamepadTextInputDismissed_t>.Create(cb => tcs.TrySetResult(cb));

            _textInputOpen = true;
            try
            {
                bool opened = SteamUtils.ShowGamepadTextInput(
                    password ? EGamepadTextInputMode.k_EGamepadTextInputModePassword
                             : EGamepadTextInputMode.k_EGamepadTextInputModeNormal,
                    multipleLines ? EGamepadTextInputLineMode.k_EGamepadTextInputLineModeMultipleLines
                                  : EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine,
                    description ?? string.Empty,
                    (uint)Mathf.Max(1, maxChars),
                    existingText ?? string.Empty);

                if (!opened) return null;

                GamepadTextInputDismissed_t result;
                try
                {
                    result = await tcs.Task.AttachExternalCancellation(ct);
                }
                catch (OperationCanceledException)
                {
                    // Closes Steam's keyboard so it does not stay on screen after the caller gave
                    // up.
                    SteamUtils.DismissGamepadTextInput();
                    throw;
                }

                // Not submitted means the user backed out, which is reported as null.
                if (!result.m_bSubmitted) return null;

                uint length = SteamUtils.GetEnteredGamepadTextLength();
                // The buffer gets one more than the reported length to leave room for a
                // terminator.
                return SteamUtils.GetEnteredGamepadTextInput(out string text, length + 1)
                    ? text
                    : string.Empty;
            }
            finally
            {
                // Runs on every exit, including a failed open and cancellation, so the next call
                // is never blocked.
                callback.Dispose();
                _textInputOpen = false;
            }
        }

        // --- Geometry ---------------------------------------------------------

        private static Rect ScreenRectOf(RectTransform rect)
        {
            // The root canvas decides the camera. Overlay canvases use a null camera, where world
            // and screen points coincide.
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            Camera cam = null;
            if (canvas != null)
            {
                canvas = canvas.rootCanvas;
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay) cam = canvas.worldCamera;
            }

            // A rotated or anchored element is not axis-aligned on screen — use the
            // bounding box of all four corners, not its anchored position.
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);

            // Starting at the extremes lets the first corner set both bounds.
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var corner in corners)
            {
                var p = RectTransformUtility.WorldToScreenPoint(cam, corner);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }

            // The result is still in Unity screen coordinates with a bottom-left origin.
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}
