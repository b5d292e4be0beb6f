/*
 * Attaches a LocalizedText component to TMP labels: Label adds one unless the label already
 * carries LocalizedText or LanguageNameText, and AllLabels applies that to every TMP_Text under a
 * root, inactive ones included.
 */
using ObveRa.Localization;
using TMPro;
using UnityEngine;

namespace ObveRa.TalbeRen.UI
{
    public static class LanguageFollow
    {
        public static void Label(TMP_Text label)
        {
            if (label == null)
            {
                return;
            }

            if (label.GetComponent<LocalizedText>() != null || label.GetComponent<LanguageNameText>() != null)
            {
                return;
            }

            label.gameObject.AddComponent<LocalizedText>();
        }

        public static void AllLabels(Component root)
        {
            if (root == null)
            {
                return;
            }

            TMP_Text[] labels = root.GetComponentsInChildren<TMP_Text>(includeInactive: true);

            foreach (TMP_Text label in labels)
            {
                Label(label);
            }
        }
    }
}
