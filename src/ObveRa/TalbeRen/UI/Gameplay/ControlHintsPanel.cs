using TalbeRen.Settings;
using TMPro;
using UnityEngine;

namespace ObveRa.TalbeRen.UI.Gameplay
{
    /// <summary>
    /// Writes every displayed binding from the live key bindings, so a rebind
    /// reaches the panel as soon as <see cref="KeyBindings.OnChanged"/> fires.
    /// </summary>
    public class ControlHintsPanel : MonoBehaviour
    {
        [System.Serializable]
        private class HintBinding
        {
            [Tooltip("The row's LEFT (key) text. The action text on the right is not touched.")]
            public TMP_Text KeyText;

            [Tooltip("The action(s) this row shows. Several are joined with a comma.")]
            public GameAction[] Actions = { GameAction.NormalGas };
        }

        [SerializeField] private HintBinding[] _bindings;

        private void Awake()
        {
            // Each key label follows language changes.
            if (_bindings == null)
            {
                return;
            }

            foreach (HintBinding hint in _bindings)
            {
                if (hint != null) LanguageFollow.Label(hint.KeyText);
            }
        }

        /// <summary>
        /// Refreshing on enable picks up rebinds made while the panel was disabled and
        /// unsubscribed.
        /// </summary>
        private void OnEnable ()
        {
            Refresh();
            KeyBindings.OnChanged += Refresh;
        }

        /// <summary>
        /// Paired with OnEnable so a disabled panel gets no OnChanged calls.
        /// </summary>
        private void OnDisable () => KeyBindings.OnChanged -= Refresh;

        /// <summary>
        /// Redraws every row. Public so the panel can also be refreshed
        /// explicitly without waiting for an OnEnable cycle.
        /// </summary>
        public void Refresh()
        {
            if (_bindings == null)
            {
                return;
            }

            foreach (HintBinding hint in _bindings)
            {
                // Skipped rows keep whatever text they already had.
                if (hint == null || hint.KeyText == null || hint.Actions == null || hint.Actions.Length == 0)
                {
                    continue;
                }

                hint.KeyText.text = BuildText(hint.Actions);
            }
        }

        private static string BuildText(GameAction[] actions)
        {
            // The first name stands alone and each further one follows a comma, so actions A and B
            // give "A, B".
            string text = KeyBindings.DisplayName(actions[0]);
            for (int i = 1; i < actions.Length; i++)
            {
                text += ", " + KeyBindings.DisplayName(actions[i]);
            }

            return text;
        }
    }
}
