/*
 * Keeps a stack of open menu panels on top of a main menu root. It opens and closes them one at a
 * time and puts keyboard and gamepad selection back as they come and go. Open pushes a panel,
 * first waiting for the menu animator's outro when the panel hides the menu root. Close pops only
 * the top panel, then waits for the panel's close callback before restoring the selection saved
 * when that panel opened. Both paths and the input handlers share the _transitioning flag, so an
 * open, close or cancel during an animation is dropped. Cancel and navigate input are wired once
 * the core systems report ready.
 */
using System.Collections.Generic;
using ObveRa.Audio;
using ObveRa.Core;
using ObveRa.Inputs;
using TalbeRen.Settings;
using TalbeRen.Systems;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Menu
{
    public class MenuFlowController : MonoBehaviour
    {
        [SerializeField]
        private GameObject _menuRoot;

        [Tooltip("Optional. Plays the menu's outro before a screen that hides the menu root opens.")]
        [SerializeField]
        private MenuIntroAnimator _menuAnimator;

        [Tooltip("Optional. Main menu button selected at start, so arrows / gamepad work right away. Empty = the first button.")]
        [SerializeField]
        private Selectable _menuFirstSelected;

        /// <summary>
        /// OpenNow pushes onto _stack and _selectionsBeforeOpen together, and Close pops both
        /// together, so each saved selection lines up with the panel it was taken for.
        /// </summary>
        private readonly Stack<MenuPanel> _stack = new Stack<MenuPanel>();
        private readonly Stack<GameObject> _selectionsBeforeOpen = new Stack<GameObject>();
        /// <summary>
        /// One Closed handler per panel, kept so the same delegate can be removed again later.
        /// </summary>
        private readonly Dictionary<MenuPanel, System.Action> _closeHandlers = new Dictionary<MenuPanel, System.Action>();
        /// <summary>
        /// True while an outro or a panel's close animation runs; Open, Close, cancel and navigate
        /// all return early while it is set.
        /// </summary>
        private bool _transitioning;

        private System.IDisposable _cancelSubscription;
        private System.IDisposable _navigateSubscription;

        private void Start()
        {
            SelectMenuDefault();
        }

        private void Awake()
        {
            if (CoreSystemHandler.Instance != null)
            {
                // WhenReady defers ResolveSystems until the core systems exist; without a
                // CoreSystemHandler nothing is subscribed, and cancel and navigate do nothing.
                CoreSystemHandler.Instance.WhenReady(ResolveSystems);
            }
        }

        private void ResolveSystems()
        {
            // The ready callback can arrive after this object was destroyed; Unity's overloaded ==
            // then makes this == null true, so nothing is subscribed on a dead controller.
            if (this == null || !this.TryGetSystem<PlayerInputSystem, CoreSystemHandler>(out var playerInput))
            {
                return;
            }

            // Both subscriptions are kept so OnDestroy can dispose them; if Player is null, the
            // cancel subscription stays null.
            _cancelSubscription = playerInput.Player?.Subscribe("UI/Cancel", InputActionTrigger.Performed, HandleCancelPressed);
            _navigateSubscription = UISelection.SubscribeNavigatePressed(playerInput.Player, HandleNavigatePressed);
        }

        private void HandleNavigatePressed()
        {
            // Keyboard / gamepad input while the menu screen has lost its selection (last
            // item deselected by a mouse click) brings it back. Transitions
            // animate items, so don't re-grab selection then.
            if (_transitioning)
            {
                return;
            }

            // With a panel open, only the top panel restores its own selection; the main menu is
            // reselected only when no panel is open.
            if (_stack.Count > 0)
            {
                _stack.Peek().RestoreSelectionIfLost();
            }
            else if (UISelection.IsLost)
            {
                SelectMenuDefault();
            }
        }

        private void SelectMenuDefault()
        {
            if (_menuFirstSelected != null)
            {
                UISelection.Select(_menuFirstSelected);
                return;
            }

            UISelection.SelectFirst(_menuRoot);
        }

        private void HandleCancelPressed()
        {
            // Cancel is ignored while a key is being rebound, so pressing it during a rebind does
            // not also close the panel.
            if (_transitioning || _stack.Count == 0 || KeyBindings.IsRebinding)
            {
                return;
            }

            MenuPanel top = _stack.Peek();
            if (!top.CanCloseWithCancel)
            {
                return;
            }

            AudioManager.PlaySound(CommonSound.ButtonClick);
            Close(top);
        }

        public void Open(MenuPanel panel)
        {
            // The click plays even when the open is then dropped because a transition is running.
            AudioManager.PlaySound(CommonSound.ButtonClick);

            if (_transitioning)
            {
                return;
            }

            // Play the outro before a screen that hides the menu root opens (Settings); the
            // menu root can then stay hidden through a stack of panels without re-hiding.
            bool menuVisible = _menuRoot != null && _menuRoot.activeSelf;
            // Example: Settings, which hides the root, opened from the visible main menu waits for
            // the outro; a second hiding panel opened from Settings finds the root already
            // inactive and opens at once.
            if (panel.HidesMenuRoot && menuVisible && _menuAnimator != null)
            {
                _transitioning = true;
                _menuAnimator.PlayOutro(delegate
                {
                    _transitioning = false;
                    OpenNow(panel);
                });
                return;
            }

            OpenNow(panel);
        }

        public void Close(MenuPanel panel)
        {
            if (_transitioning)
            {
                return;
            }

            // Only the top panel can close; a Closed event from a panel lower in the stack is
            // logged and ignored.
            if (_stack.Count == 0 || _stack.Peek() != panel)
            {
                Debug.LogWarning("MenuFlowController: tried to close " + panel.name + " but it is not the top panel");
                return;
            }

            // The panel is popped and unsubscribed before its animation runs, so
            // UpdateMenuRootVisibility in the callback already sees the stack without it.
            _stack.Pop();
            UnsubscribeClose(panel);

            // The saved selection can be null if nothing was selected at open; it is passed to
            // UISelection.Select as is.
            GameObject selectionBeforeOpen = _selectionsBeforeOpen.Count > 0 ? _selectionsBeforeOpen.Pop() : null;
            _transitioning = true;
            panel.Close(delegate
            {
                _transitioning = false;
                UpdateMenuRootVisibility();
                UISelection.Select(selectionBeforeOpen);
                Debug.Log("MenuFlowController: closed " + panel.name + ", stack depth " + _stack.Count);
            });
        }

        private void OpenNow(MenuPanel panel)
        {
            // Saved before panel.Open, which selects the panel's own default.
            _selectionsBeforeOpen.Push(UISelection.Current);
            _stack.Push(panel);
            SubscribeClose(panel);
            panel.Open();
            UpdateMenuRootVisibility();
            Debug.Log("MenuFlowController: opened " + panel.name + ", stack depth " + _stack.Count);
        }

        private void SubscribeClose(MenuPanel panel)
        {
            if (_closeHandlers.ContainsKey(panel))
            {
                return;
            }

            // The closure calls Close with this panel, so a panel's RequestClose goes through the
            // same top-of-stack check as cancel.
            System.Action handler = delegate { Close(panel); };
            _closeHandlers[panel] = handler;
            panel.Closed += handler;
        }

        private void UnsubscribeClose(MenuPanel panel)
        {
            if (_closeHandlers.Remove(panel, out System.Action handler))
            {
                panel.Closed -= handler;
            }
        }

        private void OnDestroy()
        {
            // Panels under a different root (e.g. a scene's own lifetime panel)
            // survive this controller, so release owned subscriptions explicitly.
            foreach (KeyValuePair<MenuPanel, System.Action> entry in _closeHandlers)
            {
                if (entry.Key != null)
                {
                    entry.Key.Closed -= entry.Value;
                }
            }

            _closeHandlers.Clear();
            _cancelSubscription?.Dispose();
            _navigateSubscription?.Dispose();
        }

        /// <summary>
        /// The root is shown only when no panel in the stack hides it; for example, a stack holding
        /// Settings (hides) under a panel that doesn't hide still keeps the root off.
        /// </summary>
        private void UpdateMenuRootVisibility()
        {
            bool anyHidesMenu = false;
            foreach (MenuPanel p in _stack)
            {
                if (p.HidesMenuRoot)
                {
                    anyHidesMenu = true;
                    break;
                }
            }

            if (_menuRoot != null)
            {
                _menuRoot.SetActive(!anyHidesMenu);
            }
        }
    }
}
