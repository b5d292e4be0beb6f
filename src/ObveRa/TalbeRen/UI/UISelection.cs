using System;
using ObveRa.Inputs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI
{
    /// <summary>
    /// Keyboard / gamepad focus helpers.
    /// </summary>
    public static class UISelection
    {
        // Below this a stick is considered untouched, so noise cannot move the focus on its own.
        private const float NAVIGATE_MIN_SQUARED_MAGNITUDE = 0.25f;

        public static GameObject Current
        {
            get { return EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null; }
        }

        /// <summary>
        /// True when nothing is selected or the selected object is inactive.
        /// </summary>
        public static bool IsLost
        {
            get
            {
                GameObject current = Current;
                return current == null || !current.activeInHierarchy;
            }
        }

        public static void Select(GameObject target)
        {
            EventSystem eventSystem = EventSystem.current;

            // EventSystem rejects a selection change made during another one, so the call is
            // skipped.
            if (eventSystem == null || target == null || !target.activeInHierarchy || eventSystem.alreadySelecting)
            {
                return;
            }

            // Objects without a Selectable can still be selected; only non-interactable
            // Selectables are refused.
            if (target.TryGetComponent(out Selectable selectable) && !selectable.IsInteractable())
            {
                return;
            }

            eventSystem.SetSelectedGameObject(target);
        }

        public static void Select(Selectable target)
        {
            if (target != null)
            {
                Select(target.gameObject);
            }
        }

        /// <summary>
        /// Focuses the first interactable selectable under <paramref name="root"/> whose navigation mode is not None.
        /// </summary>
        public static void SelectFirst(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            // Hierarchy order decides which one is first; inactive children are not searched.
            Selectable[] selectables = root.GetComponentsInChildren<Selectable>();

            foreach (Selectable selectable in selectables)
            {
                if (!selectable.IsInteractable())
                {
                    continue;
                }

                // Selectables with navigation mode None cannot be reached by moving focus, so they
                // are passed over.
                if (selectable.navigation.mode == Navigation.Mode.None)
                {
                    continue;
                }

                Select(selectable.gameObject);
                return;
            }
        }

        /// <summary>
        /// Calls <paramref name="handler"/> at the end of the frame whenever <paramref name="player"/> steers focus
        /// (D-pad / left stick). Dispose the returned subscription when the screen closes.
        /// </summary>
        public static IDisposable SubscribeNavigatePressed(InputPlayer player, Action handler)
        {
            if (player == null || handler == null)
            {
                // Null input yields no subscription, so callers must null-check before Dispose.
                return null;
            }

            // Captured by the posted callback, so a call already queued when the subscription is
            // disposed does nothing.
            bool isActive = true;

            IDisposable subscription = player.Subscribe("UI/Navigate", InputActionTrigger.Performed, (InputAction.CallbackContext context) =>
            {
                Vector2 direction = context.ReadValue<Vector2>();

                // Threshold 0.25 equals a length of 0.5; a stick at (0.3, 0.3) gives 0.18 and is
                // ignored.
                if (direction.sqrMagnitude < NAVIGATE_MIN_SQUARED_MAGNITUDE)
                {
                    return;
                }

                // Deferred to the end of the frame so the handler sees focus after this navigation
                // move was applied.
                Cysharp.Threading.Tasks.UniTask.Post(() =>
                {
                    if (isActive)
                    {
                        handler();
                    }
                }, Cysharp.Threading.Tasks.PlayerLoopTiming.LastPostLateUpdate);
            });

            return new Unsubscriber(() =>
            {
                isActive = false;
                subscription.Dispose();
            });
        }

        /// <summary>
        /// Makes two selectables a keyboard / gamepad pair: left/right both reach the other one.
        /// </summary>
        public static void LinkPair(Selectable first, Selectable second)
        {
            if (first == null || second == null)
            {
                return;
            }

            // The whole navigation is replaced, leaving up and down without targets.
            first.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = second,
                selectOnRight = second,
            };

            second.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = first,
                selectOnRight = first,
            };
        }

        /// <summary>
        /// Deselects the current object.
        /// </summary>
        public static void Clear()
        {
            EventSystem eventSystem = EventSystem.current;

            if (eventSystem != null && !eventSystem.alreadySelecting)
            {
                eventSystem.SetSelectedGameObject(null);
            }
        }

        private sealed class Unsubscriber : IDisposable
        {
            private Action _dispose;

            public Unsubscriber(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose()
            {
                // The action is cleared after the first call, so disposing twice unsubscribes
                // once.
                _dispose?.Invoke();
                _dispose = null;
            }
        }
    }
}
