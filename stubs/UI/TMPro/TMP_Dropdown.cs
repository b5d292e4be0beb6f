// Stand-in for TextMeshPro: TMP_Dropdown keeps its options and the chosen index, raising onValueChanged when it changes.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        private readonly List<OptionData> _options = new List<OptionData>();
        private int _value;

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public List<OptionData> options { get { return _options; } }

        public int value
        {
            get { return _value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(int input) { Set(input, false); }

        private void Set(int input, bool sendCallback)
        {
            int v = Mathf.Clamp(input, 0, Math.Max(0, _options.Count - 1));
            if (_value == v) return;
            _value = v;
            if (sendCallback) onValueChanged.Invoke(_value);
        }

        /// <summary>
        /// No caption text is kept in this stub, so adding or clearing options shows nothing,
        /// unlike TextMeshPro, which refreshes the shown value in both.
        /// </summary>
        public void ClearOptions() { _options.Clear(); _value = 0; }

        public void AddOptions(List<string> options)
        {
            foreach (var s in options) _options.Add(new OptionData(s));
        }
    }
}
