// Stand-in for the Unity Input System: devices (keyboard, mouse, gamepad) whose controls the host presses and releases
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Haptics;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal int m_UpdatedFrame = -1;
        internal bool m_Added;

        public InputDevice() : this("InputDevice") { }

        protected InputDevice(string layoutName)
        {
            layout = layoutName;
            name = layoutName;
            displayName = layoutName;
            device = this;
        }

        public int deviceId { get; internal set; }
        public bool added => m_Added;
        /// <summary>
        /// A device is enabled exactly when it is added in this stub, unlike Unity, where a device
        /// can be disabled while it stays added.
        /// </summary>
        public bool enabled => m_Added;
        public double lastUpdateTime { get; internal set; }

        public override object ReadValueAsObject() => null;

        /// <summary>Makes this device the current one of its kind (Keyboard.current, Gamepad.current...).</summary>
        public virtual void MakeCurrent() { }

        internal virtual void OnRemoved() { }

        /// <summary>Sets the device on each of its controls once the tree is built.</summary>
        internal void FinishSetup()
        {
            var all = new List<InputControl>();
            CollectAll(all);
            foreach (InputControl control in all) control.device = this;
            m_Leaves = null;
        }

        List<InputControl> m_Leaves;

        /// <summary>The controls the host sets (the others are computed from them).</summary>
        internal List<InputControl> Leaves
        {
            get
            {
                if (m_Leaves == null) CollectLeaves(m_Leaves = new List<InputControl>());
                return m_Leaves;
            }
        }
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8,
        Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
        LeftWindows = LeftMeta, LeftApple = LeftMeta, LeftCommand = LeftMeta,
        RightWindows = RightMeta, RightApple = RightMeta, RightCommand = RightMeta, AltGr = RightAlt,
    }

    public class Keyboard : InputDevice
    {
        public const int KeyCount = (int)Key.OEM5;
        static Keyboard s_Current;
        readonly KeyControl[] m_Keys = new KeyControl[KeyCount + 1];

        public static Keyboard current { get { InputState.Touch(); return s_Current; } }

        public Keyboard() : base("Keyboard")
        {
            anyKey = Add(new ButtonControl(), "anyKey", "Any Key", null, true);
            for (int i = 1; i <= KeyCount; i++)
            {
                Key key = (Key)i;
                string controlName = KeyControlName(key);
                var control = Add(new KeyControl(), controlName, KeyDisplayName(key, controlName));
                control.keyCode = key;
                m_Keys[i] = control;
            }
            FinishSetup();
        }

        /// <summary>
        /// Key.None or any value past OEM5 gives null in this stub, unlike Unity, which throws
        /// ArgumentOutOfRangeException for a key outside the keyboard's range.
        /// </summary>
        public KeyControl this[Key key] => (int)key > 0 && (int)key <= KeyCount ? m_Keys[(int)key] : null;
        public ButtonControl anyKey { get; }
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl cKey => this[Key.C];
        public KeyControl vKey => this[Key.V];

        public override void MakeCurrent() => s_Current = this;
        internal override void OnRemoved() { if (s_Current == this) s_Current = null; }

        internal override void Refresh()
        {
            bool any = false;
            for (int i = 1; i <= KeyCount && !any; i++) any = m_Keys[i].isPressed;
            anyKey.Store(any ? 1f : 0f);
        }

        /// <summary>Control name of a key as paths name it: "space", "a", "1", "leftArrow", "numpad0", "f1".</summary>
        internal static string KeyControlName(Key key)
        {
            string n = key.ToString();
            if (key >= Key.Digit1 && key <= Key.Digit0) return n.Substring(5);
            if (key >= Key.OEM1 && key <= Key.OEM5) return n.ToLowerInvariant();
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        static string KeyDisplayName(Key key, string controlName)
        {
            switch (key)
            {
                case Key.Backquote: return "`";
                case Key.Quote: return "'";
                case Key.Semicolon: return ";";
                case Key.Comma: return ",";
                case Key.Period: return ".";
                case Key.Slash: return "/";
                case Key.Backslash: return "\\";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
            }
            if (controlName.Length == 1) return controlName.ToUpperInvariant();
            return InputControlPath.SplitWords(controlName);
        }
    }

    public class Pointer : InputDevice
    {
        static Pointer s_Current;
        public static Pointer current { get { InputState.Touch(); return s_Current; } }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }

        public Pointer() : this("Pointer") { FinishSetup(); }

        protected Pointer(string layoutName) : base(layoutName)
        {
            position = Add(new Vector2Control(), "position", "Position");
            delta = Add(new Vector2Control(), "delta", "Delta");
            delta.x.m_ResetsEachFrame = delta.y.m_ResetsEachFrame = true;
            press = Add(new ButtonControl(), "press", "Press", null, layoutName != "Pointer");
        }

        public override void MakeCurrent() => s_Current = this;
        internal override void OnRemoved() { if (s_Current == this) s_Current = null; }
    }

    public class Mouse : Pointer
    {
        static Mouse s_Current;
        public static new Mouse current { get { InputState.Touch(); return s_Current; } }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public Mouse() : base("Mouse")
        {
            scroll = Add(new Vector2Control(), "scroll", "Scroll");
            scroll.x.m_ResetsEachFrame = scroll.y.m_ResetsEachFrame = true;
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button", "LMB");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button", "RMB");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button", "MMB");
            FinishSetup();
        }

        public override void MakeCurrent() { base.MakeCurrent(); s_Current = this; }
        internal override void OnRemoved() { base.OnRemoved(); if (s_Current == this) s_Current = null; }
        internal override void Refresh() => press.Store(leftButton.m_Value);
    }

    public class Gamepad : InputDevice, IDualMotorRumble
    {
        static Gamepad s_Current;
        static readonly List<Gamepad> s_All = new List<Gamepad>();
        internal float m_LowMotor, m_HighMotor;

        public static Gamepad current { get { InputState.Touch(); return s_Current; } }
        public static ReadOnlyArray<Gamepad> all { get { InputState.Touch(); return new ReadOnlyArray<Gamepad>(s_All.ToArray()); } }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        public Gamepad() : base("Gamepad")
        {
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "Button South", "A");
            buttonEast = Add(new ButtonControl(), "buttonEast", "Button East", "B");
            buttonWest = Add(new ButtonControl(), "buttonWest", "Button West", "X");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", "Button North", "Y");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder", "LB");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder", "RB");
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "Left Trigger", "LT");
            rightTrigger = Add(new ButtonControl(), "rightTrigger", "Right Trigger", "RT");
            startButton = Add(new ButtonControl(), "start", "Start");
            selectButton = Add(new ButtonControl(), "select", "Select");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "Left Stick Press", "LSB");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press", "RSB");
            leftStick = Add(new StickControl(), "leftStick", "Left Stick", "LS");
            rightStick = Add(new StickControl(), "rightStick", "Right Stick", "RS");
            FinishSetup();
        }

        public ButtonControl this[GamepadButton button]
        {
            get
            {
                switch (button)
                {
                    case GamepadButton.DpadUp: return dpad.up;
                    case GamepadButton.DpadDown: return dpad.down;
                    case GamepadButton.DpadLeft: return dpad.left;
                    case GamepadButton.DpadRight: return dpad.right;
                    case GamepadButton.North: return buttonNorth;
                    case GamepadButton.East: return buttonEast;
                    case GamepadButton.South: return buttonSouth;
                    case GamepadButton.West: return buttonWest;
                    case GamepadButton.LeftStick: return leftStickButton;
                    case GamepadButton.RightStick: return rightStickButton;
                    case GamepadButton.LeftShoulder: return leftShoulder;
                    case GamepadButton.RightShoulder: return rightShoulder;
                    case GamepadButton.Start: return startButton;
                    case GamepadButton.Select: return selectButton;
                    case GamepadButton.LeftTrigger: return leftTrigger;
                    case GamepadButton.RightTrigger: return rightTrigger;
                    // A GamepadButton value with no case here gives null in this stub, unlike
                    // Unity, which throws InvalidEnumArgumentException.
                    default: return null;
                }
            }
        }

        /// <summary>
        /// The two speeds are only stored in m_LowMotor and m_HighMotor, and nothing rumbles. Unity
        /// sends them to the device as a rumble command.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            m_LowMotor = lowFrequency;
            m_HighMotor = highFrequency;
        }

        /// <summary>
        /// Pausing and resuming do nothing here, so the stored motor speeds stay as they are. Unity
        /// stops the motors on pause and brings the saved speeds back on resume.
        /// </summary>
        public void PauseHaptics() { }
        public void ResumeHaptics() { }
        public void ResetHaptics() => SetMotorSpeeds(0f, 0f);

        public override void MakeCurrent() => s_Current = this;

        internal void OnAdded() { if (!s_All.Contains(this)) s_All.Add(this); }

        internal override void OnRemoved()
        {
            s_All.Remove(this);
            if (s_Current == this) s_Current = s_All.Count > 0 ? s_All[s_All.Count - 1] : null;
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East, Cross = South, Square = West, Triangle = North, Circle = East,
    }
}

namespace UnityEngine.InputSystem.Haptics
{
    public interface IHaptics
    {
        void PauseHaptics();
        void ResumeHaptics();
        void ResetHaptics();
    }

    public interface IDualMotorRumble : IHaptics
    {
        void SetMotorSpeeds(float lowFrequency, float highFrequency);
    }
}
