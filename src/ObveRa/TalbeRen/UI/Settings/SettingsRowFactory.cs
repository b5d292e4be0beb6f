/*
 * Creates settings rows from a serialized list that maps row types to prefabs. CreateRow takes the
 * first entry whose type matches and instantiates that prefab under the given parent. It then
 * calls Setup with the tab, so the row knows its tab and selectable before the caller gets it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObveRa.TalbeRen.UI.Settings
{
    public class SettingsRowFactory : MonoBehaviour
    {
        [Serializable]
        private struct RowPrefabEntry
        {
            public SettingsRowType RowType;
            public SettingsRowBase Prefab;
        }

        [SerializeField] private List<RowPrefabEntry> _prefabs;

        public T CreateRow<T>(SettingsRowType rowType, SettingsTabType tabType, Transform parent)
            where T : SettingsRowBase
        {
            SettingsRowBase matchingPrefab = null;
            foreach (var entry in _prefabs)
            {
                if (entry.RowType == rowType)
                {
                    matchingPrefab = entry.Prefab;
                    break;
                }
            }

            // An unregistered row type throws instead of returning null.
            if (matchingPrefab == null)
            {
                throw new ArgumentException($"No prefab registered for row type {rowType}");
            }

            // The cast throws InvalidCastException when the matching prefab's component is not a
            // T.
            var row = (T)Instantiate(matchingPrefab, parent);
            row.Setup(tabType);
            return row;
        }
    }
}
