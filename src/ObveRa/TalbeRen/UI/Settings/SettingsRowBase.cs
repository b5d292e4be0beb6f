/*
 * Common base for settings rows. The factory calls Setup right after instantiating a row, which
 * records its tab and caches the SettingsRowSelectable on the same object. SetTitle fills the
 * optional title text. By default a row is not editable, and Submit and Step do nothing.
 */
using TMPro;
using UnityEngine;
namespace ObveRa.TalbeRen.UI.Settings
{
    // Base for selectable settings rows. Concrete rows override the virtual
    // input handlers.
    public abstract class SettingsRowBase : MonoBehaviour
    {
        [SerializeField] private TMP_Text _title;

        public SettingsTabType TabType { get; private set; }

        public SettingsRowSelectable RowSelectable { get; private set; }

        public virtual bool CanEdit => false;

        public virtual void Submit()
        {
        }

        public virtual void Step(int direction)
        {
        }

        public void Setup(SettingsTabType tabType)
        {
            TabType = tabType;
            // Null when the object has no SettingsRowSelectable, and callers check for that.
            RowSelectable = GetComponent<SettingsRowSelectable>();
        }

        public void SetTitle(string title)
        {
            if (_title != null)
            {
                _title.text = title;
            }
        }
    }
}
