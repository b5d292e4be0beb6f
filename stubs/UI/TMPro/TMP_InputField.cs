// Stand-in for TextMeshPro: TMP_InputField holds its text (cut to characterLimit), shows it on its text component, and raises onValueChanged, onSelect/onDeselect, onSubmit and onEndEdit as Unity does.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = string.Empty;
        private int _characterLimit;
        private TMP_Text _textComponent;
        private Graphic _placeholder;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool richText { get; set; } = true;
        public RectTransform textViewport { get; set; }
        public bool isFocused { get; private set; }

        public TMP_Text textComponent { get { return _textComponent; } set { _textComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return _placeholder; } set { _placeholder = value; UpdateLabel(); } }

        public int characterLimit
        {
            get { return _characterLimit; }
            set { _characterLimit = Math.Max(0, value); if (_characterLimit > 0 && m_Text.Length > _characterLimit) text = m_Text; }
        }

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        /// <summary>
        /// No keyboard or caret handling exists in this stub, so the text changes only through text
        /// and SetTextWithoutNotify, unlike TextMeshPro, which reads typed input while the field is
        /// focused.
        /// </summary>
        private void SetText(string value, bool sendCallback)
        {
            if (value == null) value = string.Empty;
            value = value.Replace("\0", string.Empty);
            if (lineType == LineType.SingleLine) value = value.Replace("\n", string.Empty).Replace("\r", string.Empty);
            if (_characterLimit > 0 && value.Length > _characterLimit) value = value.Substring(0, _characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        // The text component shows the text (masked for passwords and pins); the placeholder shows only when empty.
        private void UpdateLabel()
        {
            if (_textComponent != null)
                _textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text;
            if (_placeholder != null) _placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        /// <summary>
        /// Focus is set at once here, unlike TextMeshPro, which activates the field on its next
        /// update, so isFocused stays false until then.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            isFocused = true;
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        // Submitting a focused field raises onSubmit and ends the edit; submitting an unfocused one focuses it.
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) { ActivateInputField(); return; }
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        protected override void OnDisable()
        {
            isFocused = false;
            base.OnDisable();
        }
    }
}
