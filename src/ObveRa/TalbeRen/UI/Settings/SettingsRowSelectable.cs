/*
 * Adds keyboard and gamepad behaviour to a settings row and colours it by state. Left/right either
 * raise OnTabStepRequested or, in editing mode, call the row's Step. Submit toggles editing on
 * rows whose CanEdit is true and calls Submit on the others. Cancel and deselection leave editing
 * mode. Colours are picked in DoStateTransition, with editing taking priority over selection, and
 * fade with DOTween. SetEditing re-runs that transition so a mode change restyles the row at once.
 */
using System;
using DG.Tweening;

namespace ObveRa.TalbeRen.UI.Settings
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    /// Ayar satırı seçilebilir: her ayar satırının köküne eklenir.
    /// Sol / sağ tab değiştirme isteği gönderir, düzenleme modunda ise değeri adımlar.
    /// Enter düzenlemeyi açar / kapatır (düzenlenemeyen satırda Submit çağırır),
    /// Esc kapatır; satır seçimini kaybedince düzenleme kapanır.
    /// Arka plan ve başlık renkleri normal / seçili / düzenleme durumuna göre solarak değişir.
    /// </summary>
    public class SettingsRowSelectable : Selectable, ISubmitHandler, ICancelHandler
    {
        [Header("Background")]
        [SerializeField] private Graphic _background;

        [Header("Title")]
        [SerializeField] private TMPro.TMP_Text _title;

        /// <summary>
        /// Defaults apply unless overridden in the inspector; the normal colours are not fields but
        /// are read from the graphics in Awake.
        /// </summary>
        [SerializeField]
        private Color _selectedBackgroundColor =
            new Color(208f / 255f, 70f / 255f, 129f / 255f, 1f);

        [Tooltip("While a slider / option row is being edited (left / right change the value).")]
        [SerializeField]
        private Color _editingBackgroundColor =
            new Color(148f / 255f, 36f / 255f, 86f / 255f, 1f);

        [SerializeField]
        private Color _selectedTitleColor = Color.white;

        [SerializeField]
        private Color _editingTitleColor = Color.white;

        private const float COLOR_FADE_DURATION = 0.1f;

        /// <summary>
        /// The SettingsRowBase on the same GameObject, which receives Step, CanEdit and Submit.
        /// </summary>
        private SettingsRowBase _row;
        /// <summary>
        /// Captured from the prefab's current colours, so the normal look is whatever the graphics
        /// start with.
        /// </summary>
        private Color _normalBackgroundColor;
        private Color _normalTitleColor;

        public bool IsEditing { get; private set; }

        /// <summary>
        /// Carries +1 for right and -1 for left, and is raised only when not editing.
        /// </summary>
        public event System.Action<int> OnTabStepRequested;
        /// <summary>
        /// Raised only on an actual change, since SetEditing returns early when the mode is already
        /// set.
        /// </summary>
        public event System.Action<bool> OnEditingChanged;

        protected override void Awake()
        {
            base.Awake();
            // Satır renkleri geçiş mantığımız tarafından yönetilir;
            // Selectable'ın kendi (ColorBlock) geçişi DoStateTransition'da atlanır.
            transition = Transition.None;
            _row = GetComponent<SettingsRowBase>();

            if (_background != null) _normalBackgroundColor = _background.color;
            if (_title != null) _normalTitleColor = _title.color;
        }

        /// <summary>Dikey komşu satırları Explicit navigasyonla bağlar.</summary>
        public void LinkVertical(Selectable up, Selectable down)
        {
            // Explicit mode replaces the whole navigation; left and right links stay empty because
            // OnMove handles those directions itself.
            navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = up,
                selectOnDown = down,
            };
        }

        /// <summary>Düzenleme modunu açar / kapatır.</summary>
        public void SetEditing(bool isEditing)
        {
            if (IsEditing == isEditing) return;

            IsEditing = isEditing;
            // Passing instant false makes the switch between editing and selected colours fade
            // rather than jump.
            DoStateTransition(currentSelectionState, false);
            OnEditingChanged?.Invoke(isEditing);
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (eventData.moveDir == MoveDirection.Left || eventData.moveDir == MoveDirection.Right)
            {
                int step = eventData.moveDir == MoveDirection.Right ? 1 : -1;
                if (IsEditing)
                    _row.Step(step);
                else
                    OnTabStepRequested?.Invoke(step);
                // Horizontal moves are always consumed, so they never move the selection to
                // another row.
                eventData.Use();
                return;
            }

            // While editing, vertical moves are consumed too, which keeps focus on the row until
            // editing ends.
            if (IsEditing)
            {
                eventData.Use();
                return;
            }

            base.OnMove(eventData);
        }

        public void OnSubmit(BaseEventData eventData)
        {
            // Non-interactable rows, or rows without a SettingsRowBase, ignore Submit entirely.
            if (_row == null || !IsInteractable()) return;

            if (IsEditing)
            {
                // Enter → düzenlemeyi kapat
                SetEditing(false);
                return;
            }

            if (_row.CanEdit)
                SetEditing(true);
            else
                _row.Submit();
        }

        public void OnCancel(BaseEventData eventData)
        {
            // Outside editing mode Cancel does nothing here and the event is not consumed.
            if (IsEditing)
                SetEditing(false);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);
            // Leaving the row by any means, such as a mouse click elsewhere, ends editing so the
            // mode never persists on an unselected row.
            SetEditing(false);
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            // The base call runs first so Selectable's pointer-inside state stays correct even
            // when selection is skipped below.
            base.OnPointerEnter(eventData);

            // Mouse hover'ı sadece gerçek işaretçi HAREKETİYLE seçim yapar; delta == 0 olan
            // sahte hover seçimi tetiklemez.
            if (eventData == null || eventData.delta.sqrMagnitude <= 0f) return;
            // A hidden cursor, as during gamepad play, must not steal the selection.
            if (!Cursor.visible || !IsInteractable()) return;

            var eventSystem = EventSystem.current;
            // Changing the selection while the EventSystem is already selecting is not allowed, so
            // the hover is ignored in that case.
            if (eventSystem != null && !eventSystem.alreadySelecting)
                eventSystem.SetSelectedGameObject(gameObject, eventData);
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            // In edit mode no colours change and no tweens start, so prefabs are not altered by
            // the editor.
            if (!Application.isPlaying) return;

            // Pressed counts as selected, so a click does not flash the normal colours.
            bool selectedLook = state == SelectionState.Selected || state == SelectionState.Pressed;

            if (IsEditing)
            {
                ApplyColors(_editingBackgroundColor, _editingTitleColor, instant);
                return;
            }

            if (selectedLook)
                ApplyColors(_selectedBackgroundColor, _selectedTitleColor, instant);
            else
                ApplyColors(_normalBackgroundColor, _normalTitleColor, instant);
        }

        private void ApplyColors(Color backgroundColor, Color titleColor, bool instant)
        {
            ApplyColor(_background, backgroundColor, instant);
            ApplyColor(_title, titleColor, instant);
        }

        private void ApplyColor(Graphic graphic, Color color, bool instant)
        {
            if (graphic == null) return;

            // Killing the running tween first stops an earlier fade from overwriting the new
            // target colour.
            graphic.DOKill();
            // Inactive objects get the colour directly because a tween would not play on them.
            if (instant || !isActiveAndEnabled)
                graphic.color = color;
            else
                graphic.DOColor(color, COLOR_FADE_DURATION).SetUpdate(true).SetLink(graphic.gameObject);
        }
    }
}
