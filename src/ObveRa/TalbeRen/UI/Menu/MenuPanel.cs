/*
 * Base for the screens the menu flow stacks. It shows or hides its root, directly or through a
 * popup animator, and picks a starting selection for keyboard and gamepad. Subclasses call
 * RequestClose to raise Closed, and the flow controller answers by popping the panel and calling
 * Close with a callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ObveRa.TalbeRen.UI.Menu
{
    public abstract class MenuPanel : MonoBehaviour
    {
        [SerializeField]
        private bool _hidesMenuRoot;

        [SerializeField]
        private GameObject _root;

        [Tooltip("Optional. When set, open/close are animated through it instead of a plain SetActive; it should sit on the root object.")]
        [SerializeField]
        private UIPopupAnimator _animator;

        [Tooltip("Optional. Selected when the screen opens, so arrows / gamepad start from it. Empty = its first button.")]
        [SerializeField]
        private Selectable _firstSelected;

        public event Action Closed;

        public bool HidesMenuRoot => _hidesMenuRoot;

        // Screens close on cancel by default; a screen that needs cancel for itself overrides this.
        public virtual bool CanCloseWithCancel => true;

        /// <summary>
        /// Falls back to the panel's own GameObject when no root is assigned.
        /// </summary>
        private GameObject Root => _root != null ? _root : gameObject;

        /// <summary>
        /// Only raises Closed; the panel stays open until a listener calls Close.
        /// </summary>
        protected void RequestClose()
        {
            Closed?.Invoke();
        }

        public virtual void Open()
        {
            if (_animator != null)
            {
                _animator.Show();
            }
            else
            {
                Root.SetActive(true);
            }

            SelectDefault();
        }

        public void RestoreSelectionIfLost()
        {
            if (!HasUsableSelection())
            {
                SelectDefault();
            }
        }

        protected virtual bool HasUsableSelection()
        {
            return !UISelection.IsLost;
        }

        protected virtual void SelectDefault()
        {
            if (_firstSelected != null)
            {
                UISelection.Select(_firstSelected);
                return;
            }

            UISelection.SelectFirst(Root);
        }

        /// <summary>
        /// onClosed runs once hidden: at once without an animator, otherwise it is handed to the
        /// animator's Hide.
        /// </summary>
        public virtual void Close(Action onClosed = null)
        {
            if (_animator != null)
            {
                _animator.Hide(false, onClosed);
            }
            else
            {
                Root.SetActive(false);
                onClosed?.Invoke();
            }
        }
    }
}
