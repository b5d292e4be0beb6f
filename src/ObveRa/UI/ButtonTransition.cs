/*
 * Tracks pointer hover, press, selection and interactability for a Button and turns them into one
 * of five visual states, which subclasses render through the abstract Apply methods. Event-system
 * callbacks update the flags and call RefreshState, which picks the state by fixed priority.
 * Update polls interactability because it can change without any callback. Awake switches off the
 * Button's own transition so only the subclass drives the visuals.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ObveRa.UI
{
    [RequireComponent(typeof(Button))]
    public abstract class ButtonTransition : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        protected Button Button { get; private set; }

        private bool _isCurrentlyInteractable => Button.IsInteractable();

        private bool _isPointerOver;
        private bool _isPressed;
        private bool _isSelected;
        private bool _wasInteractable;

        #region MonoBehavior

        protected virtual void Awake()
        {
            Button = GetComponent<Button>();
            // Setting Transition.None stops the Selectable's built-in tint or sprite swap from
            // also changing the same graphics.
            Button.transition = Selectable.Transition.None;
        }

        protected virtual void OnEnable()
        {
            _isPointerOver = false;
            _isPressed = false;

            // Recording interactability here keeps the first Update from seeing a change and
            // re-applying the state with a tween right after the instant refresh.
            _wasInteractable = _isCurrentlyInteractable;

            // Instant so a button appearing on screen shows its state at once, rather than
            // animating in from whatever it displayed before.
            RefreshState(instant: true);
        }

        protected virtual void OnDisable()
        {
            _isPointerOver = false;
            _isPressed = false;
            _isSelected = false;
        }

        protected virtual void Update()
        {
            // IsInteractable() reads parented CanvasGroups / parent interactability, so a hide
            // driven by a parent container can flip it without ever firing OnEnable/OnDisable.
            if (_isCurrentlyInteractable != _wasInteractable)
            {
                _wasInteractable = _isCurrentlyInteractable;
                RefreshState();
            }
        }

        #endregion

        #region Event Handlers

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isPointerOver = true;

            // pointerPress equals this object when a press that began on this button drags back
            // over it, so the pressed look returns instead of only the highlight.
            if (eventData != null && eventData.pointerPress == gameObject)
            {
                _isPressed = true;
            }

            RefreshState();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isPointerOver = false;

            // Only mouse pointers (negative pointerIds) release the press when leaving the button,
            // keeping the usual "drag-off-cancels-click" feel. Touch pointers (pointerId >= 0) keep
            // the press until OnPointerUp, so quick taps still visually register as pressed.
            if (eventData == null || eventData.pointerId < 0)
            {
                _isPressed = false;
            }

            RefreshState();
        }

        public void OnPointerDown(PointerEventData _)
        {
            _isPressed = true;
            RefreshState();
        }

        public void OnPointerUp(PointerEventData _)
        {
            _isPressed = false;
            RefreshState();
        }

        public void OnSelect(BaseEventData _)
        {
            _isSelected = true;
            RefreshState();
        }

        public void OnDeselect(BaseEventData _)
        {
            _isSelected = false;
            RefreshState();
        }

        #endregion

        #region State

        /// <summary>
        /// Priority is Disabled, then Pressed, Highlighted, Selected, Normal; for example a
        /// selected button under a hovering pointer shows Highlighted, and a pressed button that
        /// turns non-interactable shows Disabled.
        /// </summary>
        private void RefreshState(bool instant = false)
        {
            if (!_isCurrentlyInteractable)
            {
                ApplyDisabled(instant);
                return;
            }

            if (_isPressed)
            {
                ApplyPressed(instant);
                return;
            }

            if (_isPointerOver)
            {
                ApplyHighlighted(instant);
                return;
            }

            if (_isSelected)
            {
                ApplySelected(instant);
                return;
            }

            ApplyNormal(instant);
        }

        #endregion

        #region Apply Setter

        protected abstract void ApplyNormal(bool instant);
        protected abstract void ApplyHighlighted(bool instant);
        protected abstract void ApplyPressed(bool instant);
        protected abstract void ApplySelected(bool instant);
        protected abstract void ApplyDisabled(bool instant);

        #endregion
    }
}
