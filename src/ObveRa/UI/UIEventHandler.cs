using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace ObveRa.UI
{
    /// <summary>
    /// Forwards Unity UI pointer &amp; keyboard callbacks as plain C# events
    /// for clean, event-driven communication with higher-level systems.
    /// Supports all standard Unity UI interactions: hover, press, click, select.
    /// </summary>
    public class UIEventHandler : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler, IPointerClickHandler,
        ISelectHandler, IDeselectHandler
    {
        // ------------------------------------------------------------ unity events
        [SerializeField] private UnityEvent _onPointerEnter;
        [SerializeField] private UnityEvent _onPointerExit;
        [SerializeField] private UnityEvent _onPointerDown;
        [SerializeField] private UnityEvent _onPointerUp;
        [SerializeField] private UnityEvent _onPointerClick;
        [SerializeField] private UnityEvent _onSelect;
        [SerializeField] private UnityEvent _onDeselect;

        // ------------------------------------------------------------ runtime events
        public event Action<PointerEventData> PointerEntered;
        public event Action<PointerEventData> PointerExited;
        public event Action<PointerEventData> PointerPressed;
        public event Action<PointerEventData> PointerReleased;
        public event Action<PointerEventData> Clicked;
        public event Action<BaseEventData> Selected;
        public event Action<BaseEventData> Deselected;

        /// <summary>
        /// Invoked when the pointer begins hovering over this element.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            // In every handler, inspector listeners run before code subscribers; keep that order
            // when adding handlers.
            _onPointerEnter?.Invoke();
            PointerEntered?.Invoke(eventData);
        }

        /// <summary>
        /// Invoked when the pointer stops hovering over this element.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            _onPointerExit?.Invoke();
            PointerExited?.Invoke(eventData);
        }

        /// <summary>
        /// Invoked when the primary pointer button is pressed down on this element.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            _onPointerDown?.Invoke();
            PointerPressed?.Invoke(eventData);
        }

        /// <summary>
        /// Invoked when the primary pointer button is released.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            // Unity sends pointer-up to the object that received the press, even if the pointer
            // has left it, so this can fire without a click.
            _onPointerUp?.Invoke();
            PointerReleased?.Invoke(eventData);
        }

        /// <summary>
        /// Invoked when the element is clicked (a full press + release within its bounds).
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // Fires only when both the press and the release landed on this same object.
            _onPointerClick?.Invoke();
            Clicked?.Invoke(eventData);
        }

        /// <summary>
        /// Invoked when the element is selected (e.g. keyboard/gamepad navigation).
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            _onSelect?.Invoke();
            Selected?.Invoke(eventData);
        }

        /// <summary>
        /// Invoked when the element is deselected.
        /// </summary>
        public void OnDeselect(BaseEventData eventData)
        {
            _onDeselect?.Invoke();
            Deselected?.Invoke(eventData);
        }
    }
}
