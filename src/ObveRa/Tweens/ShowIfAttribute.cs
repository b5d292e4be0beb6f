using System;
using UnityEngine;

namespace ObveRa.Tweens
{
    /// <summary>
    /// Shows a serialized field in the inspector only while another field is true, or holds the
    /// given value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ShowIfAttribute : PropertyAttribute
    {
        public string Condition { get; }
        public object Value { get; }

        public ShowIfAttribute(string condition) : this(condition, true) { }

        public ShowIfAttribute(string condition, object value)
        {
            Condition = condition;
            Value = value;
        }
    }
}
