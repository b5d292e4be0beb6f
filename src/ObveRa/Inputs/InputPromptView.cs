/*
 * Draws an action's prompt into an optional icon, an optional second icon and an optional label.
 * The view binds to one player at a time, preferring an assigned player over the primary player
 * from InputPrompts, and while enabled listens to that player's device, scheme, binding and
 * removal events. Every change funnels into Refresh, which asks InputPrompts for the content,
 * tries a fallback action and a two-icon composite form, and skips the UI writes when nothing
 * visible changed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.Inputs
{
    /// <summary>
    /// Shows the icon or text of an action's binding for the assigned player, or for
    /// the primary player when none is assigned, and redraws when the device, control
    /// scheme, bindings or glyph set change.
    /// </summary>
    [AddComponentMenu("ObveRa/Input Prompt View")]
    public sealed class InputPromptView : MonoBehaviour
    {
        [Tooltip("The action to show, e.g. \"Jump\". Write \"Map/Action\" when two maps share the name.")]
        [SerializeField]
        private string _actionName;

        [Tooltip("One part of a composite (\"up\", \"left\", \"negative\"...). Empty shows the whole binding.")]
        [SerializeField]
        private string _compositePart;

        [Tooltip("Shown when the action has no binding on the current device — e.g. a keyboard-only \"Start\" that a gamepad triggers with its confirm button. Empty = nothing is shown then.")]
        [SerializeField]
        private string _fallbackActionName;

        [SerializeField]
        private Image _icon;

        [Tooltip("Optional, on its own object. The second key of a two-part binding (D of A / D, R1 of R2 / R1). Its object is hidden when the binding is a single control.")]
        [SerializeField]
        private Image _secondIcon;

        [SerializeField]
        private TMP_Text _label;

        [Tooltip("Keep the label visible next to the icon. Off: the label shows only when there is no icon.")]
        [SerializeField]
        private bool _isTextShownWithIcon;

        /// <summary>
        /// Player set through SetPlayer; null means the view follows the primary player.
        /// </summary>
        private InputPlayer _assignedPlayer;
        /// <summary>
        /// Player whose events are subscribed and whose bindings Refresh resolves; null while
        /// disabled.
        /// </summary>
        private InputPlayer _boundPlayer;
        /// <summary>
        /// False until the first draw, so the first Refresh writes the UI even when the content
        /// equals the default empty content.
        /// </summary>
        private bool _isDrawn;

        public string ActionName => _actionName;

        public InputPromptContent Content { get; private set; }

        public InputPromptContent SecondContent { get; private set; }

        /// <summary>
        /// Refresh runs even while disabled; the bound player is then null, so the prompt draws
        /// empty until the view is enabled again.
        /// </summary>
        public void SetAction(string actionName, string compositePart = null, string fallbackActionName = null)
        {
            _actionName = actionName;
            _compositePart = compositePart;
            _fallbackActionName = fallbackActionName;
            Refresh();
        }

        public void SetPlayer(InputPlayer player)
        {
            _assignedPlayer = player;

            // While disabled only the assignment is stored; OnEnable binds it later.
            if (isActiveAndEnabled)
            {
                BindToPlayer(GetWantedPlayer());
            }
        }

        public void Refresh()
        {
            // An empty serialized string counts as no part, so the whole binding is resolved.
            string compositePart = string.IsNullOrEmpty(_compositePart) ? null : _compositePart;
            string actionName = _actionName;

            InputPromptContent content = InputPrompts.Resolve(_boundPlayer, _actionName, compositePart);
            // The fallback is used only when the main action gives neither icon nor text, and it
            // is resolved whole, without a composite part.
            if (content.IsEmpty && !string.IsNullOrEmpty(_fallbackActionName))
            {
                actionName = _fallbackActionName;
                compositePart = null;
                content = InputPrompts.Resolve(_boundPlayer, _fallbackActionName);
            }

            InputPromptContent secondContent = default;
            // Tried only with a second Image, no part selected and no single icon. For example a
            // text-only "A / D" binding whose parts A and D both have glyphs draws A in the first
            // icon and D in the second; if either part lacks an icon, the single content stays.
            if (_secondIcon != null && compositePart == null && !content.HasIcon &&
                InputPrompts.TryResolveCompositePair(_boundPlayer, actionName, out InputPromptContent first, out InputPromptContent second))
            {
                content = first;
                secondContent = second;
            }

            // Skips the redraw when nothing shown would change; the second text is not compared
            // because only the second icon is ever drawn.
            if (_isDrawn && content.Icon == Content.Icon && content.Text == Content.Text &&
                secondContent.Icon == SecondContent.Icon)
            {
                return;
            }

            Content = content;
            SecondContent = secondContent;
            _isDrawn = true;

            if (_secondIcon != null)
            {
                _secondIcon.sprite = SecondContent.Icon;
                // The second icon's whole object is toggled, while the first icon only enables or
                // disables its Image component.
                _secondIcon.gameObject.SetActive(SecondContent.HasIcon);
            }

            if (_icon != null)
            {
                _icon.sprite = Content.Icon;
                _icon.enabled = Content.HasIcon;
            }

            if (_label != null)
            {
                // The label hides behind an icon unless text is kept next to it; without an Image
                // assigned, the text shows even when a glyph matched.
                bool iconReplacesText = Content.HasIcon && _icon != null && !_isTextShownWithIcon;
                bool isTextShown = !Content.IsEmpty && !iconReplacesText;
                _label.text = isTextShown ? Content.Text : string.Empty;
                _label.enabled = isTextShown;
            }
        }

        private void OnEnable()
        {
            InputPrompts.OnPrimaryPlayerChanged += HandlePrimaryPlayerChanged;
            InputPrompts.OnGlyphConfigChanged += Refresh;
            BindToPlayer(GetWantedPlayer());
        }

        private void OnDisable()
        {
            InputPrompts.OnPrimaryPlayerChanged -= HandlePrimaryPlayerChanged;
            InputPrompts.OnGlyphConfigChanged -= Refresh;
            UnbindPlayer();
        }

        /// <summary>
        /// The assigned player wins; otherwise the current primary player, which can be null.
        /// </summary>
        private InputPlayer GetWantedPlayer() => _assignedPlayer ?? InputPrompts.PrimaryPlayer;

        private void BindToPlayer(InputPlayer player)
        {
            // Binding the same player again keeps its subscriptions but still redraws below.
            if (_boundPlayer != player)
            {
                UnbindPlayer();
                _boundPlayer = player;

                if (_boundPlayer != null)
                {
                    _boundPlayer.OnLastUsedDeviceChanged += HandlePlayerInputChanged;
                    _boundPlayer.OnControlSchemeChanged += HandlePlayerInputChanged;
                    _boundPlayer.OnBindingsChanged += HandlePlayerInputChanged;
                    _boundPlayer.OnRemoved += HandlePlayerRemoved;
                }
            }

            Refresh();
        }

        private void UnbindPlayer()
        {
            if (_boundPlayer == null)
            {
                return;
            }

            _boundPlayer.OnLastUsedDeviceChanged -= HandlePlayerInputChanged;
            _boundPlayer.OnControlSchemeChanged -= HandlePlayerInputChanged;
            _boundPlayer.OnBindingsChanged -= HandlePlayerInputChanged;
            _boundPlayer.OnRemoved -= HandlePlayerRemoved;
            _boundPlayer = null;
        }

        private void HandlePlayerInputChanged(InputPlayer _) => Refresh();

        private void HandlePrimaryPlayerChanged()
        {
            // A view with an assigned player ignores primary player changes.
            if (_assignedPlayer == null)
            {
                BindToPlayer(InputPrompts.PrimaryPlayer);
            }
        }

        private void HandlePlayerRemoved(InputPlayer removedPlayer)
        {
            // Removal clears the assignment so the view falls back to the primary player.
            if (_assignedPlayer == removedPlayer)
            {
                _assignedPlayer = null;
            }

            InputPlayer wantedPlayer = GetWantedPlayer();
            // The primary player may still be the removed one, so the view binds to nothing
            // instead; a later primary change rebinds it.
            BindToPlayer(wantedPlayer == removedPlayer ? null : wantedPlayer);
        }
    }
}
