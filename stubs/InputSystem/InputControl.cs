// Stand-in for the Unity Input System: controls (buttons, keys, axes, sticks, d-pads) holding the state the host sets
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>A control on a device. Leaf controls hold a float; the others compute theirs from their children.</summary>
    public abstract class InputControl
    {
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal float m_Value;
        internal bool m_ResetsEachFrame;
        internal int m_PressFrame = -1, m_ReleaseFrame = -1;

        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string shortDisplayName { get; internal set; }
        public string layout { get; internal set; }
        public InputControl parent { get; internal set; }
        public InputDevice device { get; internal set; }
        public bool synthetic { get; internal set; }
        public bool noisy { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        public ReadOnlyArray<InputControl> children => new ReadOnlyArray<InputControl>(m_Children.ToArray());
        public InputControl this[string path] => InputControlPath.TryFindChild(this, path);

        public abstract object ReadValueAsObject();
        /// <summary>How far the control is actuated (0..1), or -1 when it has no magnitude.</summary>
        public virtual float EvaluateMagnitude() => -1f;
        public override string ToString() => layout + ":" + path;

        internal T Add<T>(T child, string childName, string display, string shortName = null, bool isSynthetic = false)
            where T : InputControl
        {
            child.name = childName;
            child.displayName = display;
            child.shortDisplayName = shortName;
            child.parent = this;
            child.synthetic = isSynthetic;
            m_Children.Add(child);
            return child;
        }

        /// <summary>Keeps the value and records the frame a press point was crossed.</summary>
        internal void Store(float value)
        {
            bool was = m_Value >= Controls.ButtonControl.DefaultPressPoint;
            m_Value = value;
            bool now = m_Value >= Controls.ButtonControl.DefaultPressPoint;
            if (now && !was) m_PressFrame = InputState.frame;
            if (was && !now) m_ReleaseFrame = InputState.frame;
        }

        /// <summary>Derived controls recompute their value from their sources here.</summary>
        internal virtual void Refresh() { }

        internal void RefreshTree()
        {
            foreach (InputControl child in m_Children) child.RefreshTree();
            Refresh();
        }

        internal void CollectLeaves(List<InputControl> into)
        {
            foreach (InputControl child in m_Children)
            {
                if (child.m_Children.Count == 0 && !child.synthetic) into.Add(child);
                child.CollectLeaves(into);
            }
        }

        internal void CollectAll(List<InputControl> into)
        {
            foreach (InputControl child in m_Children)
            {
                into.Add(child);
                child.CollectAll(into);
            }
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public TValue value => ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public AxisControl() { layout = "Axis"; }
        public override float ReadValue() => m_Value;
        public override float EvaluateMagnitude() => Mathf.Min(1f, Mathf.Abs(m_Value));
    }

    public class ButtonControl : AxisControl
    {
        internal const float DefaultPressPoint = 0.5f;
        public ButtonControl() { layout = "Button"; }
        /// <summary>
        /// The press point here is always the fixed 0.5, whereas Unity's ButtonControl uses its own
        /// pressPoint when one is set and otherwise the project's default button press point
        /// setting.
        /// </summary>
        public bool isPressed => m_Value >= DefaultPressPoint;
        public bool wasPressedThisFrame => m_PressFrame == InputState.frame && m_PressFrame >= 0;
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl() { layout = "Key"; }
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; }
        public AxisControl y { get; }

        public Vector2Control() : this(false) { }

        internal Vector2Control(bool derivedAxes)
        {
            layout = "Vector2";
            x = Add(new AxisControl(), "x", "X", null, derivedAxes);
            y = Add(new AxisControl(), "y", "Y", null, derivedAxes);
        }

        public override Vector2 ReadValue() => new Vector2(x.m_Value, y.m_Value);
        public override float EvaluateMagnitude() => ReadValue().magnitude;
    }

    /// <summary>A stick: x and y are set, up/down/left/right follow them.</summary>
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public StickControl()
        {
            layout = "Stick";
            up = Add(new ButtonControl(), "up", "Up", null, true);
            down = Add(new ButtonControl(), "down", "Down", null, true);
            left = Add(new ButtonControl(), "left", "Left", null, true);
            right = Add(new ButtonControl(), "right", "Right", null, true);
        }

        internal override void Refresh()
        {
            up.Store(Mathf.Max(0f, y.m_Value));
            down.Store(Mathf.Max(0f, -y.m_Value));
            left.Store(Mathf.Max(0f, -x.m_Value));
            right.Store(Mathf.Max(0f, x.m_Value));
        }
    }

    /// <summary>A d-pad: the four buttons are set, x and y follow them.</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public DpadControl() : base(true)
        {
            layout = "Dpad";
            up = Add(new ButtonControl(), "up", "Up");
            down = Add(new ButtonControl(), "down", "Down");
            left = Add(new ButtonControl(), "left", "Left");
            right = Add(new ButtonControl(), "right", "Right");
        }

        internal override void Refresh()
        {
            x.Store(right.m_Value - left.m_Value);
            y.Store(up.m_Value - down.m_Value);
        }
    }
}
