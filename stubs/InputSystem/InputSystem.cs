// Stand-in for the Unity Input System: the device list, device events and the per-frame update that applies the host's input
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged,
        SoftReset, HardReset,
    }

    public static class InputSystem
    {
        static readonly Dictionary<string, string> s_BaseLayouts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Mouse", "Pointer" }, { "Pen", "Pointer" }, { "Touchscreen", "Pointer" },
            { "Key", "Button" }, { "Button", "Axis" }, { "Stick", "Vector2" }, { "Dpad", "Vector2" },
            { "DualShockGamepad", "Gamepad" }, { "DualShock4GamepadHID", "DualShockGamepad" },
            { "DualSenseGamepadHID", "DualShockGamepad" }, { "XInputController", "Gamepad" },
            { "XInputControllerWindows", "XInputController" }, { "SwitchProControllerHID", "Gamepad" },
        };

        public static ReadOnlyArray<InputDevice> devices
        {
            get { InputState.Touch(); return new ReadOnlyArray<InputDevice>(InputState.s_Devices.ToArray()); }
        }

        public static event Action<InputDevice, InputDeviceChange> onDeviceChange
        {
            add { InputState.Touch(); InputState.s_DeviceChange += value; }
            remove { InputState.s_DeviceChange -= value; }
        }

        /// <summary>Reports each button that goes down on any device.</summary>
        public static IObservable<InputControl> onAnyButtonPress { get { InputState.Touch(); return InputState.s_AnyButton; } }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice));
            if (!string.IsNullOrEmpty(name)) device.name = name;
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            InputState.Touch();
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.m_Added) return;
            if (device.deviceId == 0) device.deviceId = InputState.s_NextDeviceId++;
            string baseName = device.name;
            for (int i = 1; InputState.s_Devices.Exists(d => string.Equals(d.name, device.name, StringComparison.OrdinalIgnoreCase)); i++)
                device.name = baseName + i;
            device.m_Added = true;
            InputState.s_Devices.Add(device);
            if (device is Gamepad pad) pad.OnAdded();
            device.MakeCurrent();
            InputState.version++;
            InputUser.OnDeviceAdded(device);
            InputState.s_DeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        public static void RemoveDevice(InputDevice device)
        {
            InputState.Touch();
            if (device == null || !device.m_Added) return;
            ResetDevice(device);
            device.m_Added = false;
            InputState.s_Devices.Remove(device);
            device.OnRemoved();
            InputState.version++;
            InputUser.OnDeviceRemoved(device);
            InputState.s_DeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }

        /// <summary>
        /// The newest added device of the type wins here, because the search walks the list from
        /// its end. Unity instead returns the device of that type that was used most recently,
        /// going by lastUpdateTime.
        /// </summary>
        public static TDevice GetDevice<TDevice>() where TDevice : InputDevice
        {
            InputState.Touch();
            for (int i = InputState.s_Devices.Count - 1; i >= 0; i--)
                if (InputState.s_Devices[i] is TDevice d) return d;
            return null;
        }

        /// <summary>Puts every control of the device back to its default state now; actions on it are canceled.</summary>
        public static void ResetDevice(InputDevice device, bool alsoResetDontResetControls = false)
        {
            if (device == null) return;
            foreach (InputControl leaf in device.Leaves)
                if (leaf.m_Value != 0f) InputState.Apply(leaf, 0f);
            InputState.ProcessActions();
        }

        /// <summary>True when the first layout is the second one or derives from it.</summary>
        public static bool IsFirstLayoutBasedOnSecond(string firstLayoutName, string secondLayoutName)
        {
            if (string.IsNullOrEmpty(firstLayoutName) || string.IsNullOrEmpty(secondLayoutName)) return false;
            string layout = firstLayoutName;
            while (true)
            {
                if (string.Equals(layout, secondLayoutName, StringComparison.OrdinalIgnoreCase)) return true;
                if (!s_BaseLayouts.TryGetValue(layout, out layout)) return false;
            }
        }
    }

    /// <summary>
    /// Stand-in-only: the input state shared by devices and actions. Host changes are queued and applied at the start
    /// of the next frame (StandInPlayer.OnEarlyUpdate), where actions see them and raise their callbacks.
    /// </summary>
    internal static class InputState
    {
        internal static int frame;
        internal static int version = 1;
        internal static int s_NextDeviceId = 1;
        internal static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        internal static readonly List<InputAction> s_Enabled = new List<InputAction>();
        internal static readonly List<InputActionRebindingExtensions.RebindingOperation> s_Rebinds =
            new List<InputActionRebindingExtensions.RebindingOperation>();
        internal static readonly AnyButtonObservable s_AnyButton = new AnyButtonObservable();
        internal static Action<InputDevice, InputDeviceChange> s_DeviceChange;
        static readonly List<KeyValuePair<InputControl, float>> s_Pending = new List<KeyValuePair<InputControl, float>>();

        static InputState()
        {
            StandInPlayer.OnEarlyUpdate += Update;
            StandInPlayer.OnReset += Reset;
            AddDefaultDevices();
        }

        internal static void Touch() { }

        static void AddDefaultDevices()
        {
            InputSystem.AddDevice(new Keyboard());
            InputSystem.AddDevice(new Mouse());
        }

        internal static void Queue(InputControl leaf, float value)
        {
            Touch();
            s_Pending.Add(new KeyValuePair<InputControl, float>(leaf, value));
        }

        /// <summary>One input update: per-frame controls go back to zero, queued changes apply, actions follow.</summary>
        static void Update()
        {
            frame++;
            var pending = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (InputDevice device in s_Devices.ToArray())
            {
                foreach (InputControl leaf in device.Leaves)
                    if (leaf.m_ResetsEachFrame && leaf.m_Value != 0f && Array.FindIndex(pending, p => p.Key == leaf) < 0)
                        Apply(leaf, 0f);
            }
            foreach (var change in pending)
                if (change.Key.device != null && change.Key.device.m_Added) Apply(change.Key, change.Value);
            foreach (var rebind in s_Rebinds.ToArray()) rebind.Tick();
            ProcessActions();
        }

        internal static void Apply(InputControl leaf, float value)
        {
            if (leaf.m_Value == value) return;
            InputDevice device = leaf.device;
            leaf.Store(value);
            device.RefreshTree();
            device.lastUpdateTime = Time.realtimeSinceStartupAsDouble;
            device.m_UpdatedFrame = frame;
            device.MakeCurrent();
            if (leaf is ButtonControl button && button.wasPressedThisFrame && button.isPressed)
                s_AnyButton.Raise(leaf);
            foreach (var rebind in s_Rebinds.ToArray()) rebind.OnControlChanged(leaf);
            ProcessActions();
        }

        internal static void ProcessActions()
        {
            foreach (InputAction action in s_Enabled.ToArray())
                if (action.enabled) action.Evaluate();
        }

        static void Reset()
        {
            s_DeviceChange = null;
            s_Pending.Clear();
            s_Rebinds.Clear();
            s_AnyButton.Clear();
            foreach (InputAction action in s_Enabled) action.m_Enabled = false;
            s_Enabled.Clear();
            InputUser.ResetAll();
            foreach (InputDevice device in s_Devices.ToArray()) InputSystem.RemoveDevice(device);
            frame = 0;
            version++;
            AddDefaultDevices();
        }

        internal sealed class AnyButtonObservable : IObservable<InputControl>
        {
            readonly List<IObserver<InputControl>> m_Observers = new List<IObserver<InputControl>>();

            public IDisposable Subscribe(IObserver<InputControl> observer)
            {
                m_Observers.Add(observer);
                return new Unsubscriber(() => m_Observers.Remove(observer));
            }

            internal void Raise(InputControl control)
            {
                foreach (var observer in m_Observers.ToArray()) observer.OnNext(control);
            }

            internal void Clear() => m_Observers.Clear();
        }
    }

    internal sealed class Unsubscriber : IDisposable
    {
        Action m_Action;
        internal Unsubscriber(Action action) { m_Action = action; }
        public void Dispose() { m_Action?.Invoke(); m_Action = null; }
    }

    /// <summary>
    /// Stand-in-only: how the host (the player's key command, tests) drives the devices. Changes apply at the start of
    /// the next frame, where controls report wasPressedThisFrame and actions bound to them fire.
    /// </summary>
    public static class StandInInput
    {
        public static void Press(InputControl control) => Set(control, 1f);
        public static void Release(InputControl control) => Set(control, 0f);

        public static void Set<T>(InputControl control, T value) where T : struct
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            object boxed = value;
            if (boxed is Vector2 v)
            {
                if (control is DpadControl dpad)
                {
                    InputState.Queue(dpad.up, v.y > 0f ? v.y : 0f);
                    InputState.Queue(dpad.down, v.y < 0f ? -v.y : 0f);
                    InputState.Queue(dpad.left, v.x < 0f ? -v.x : 0f);
                    InputState.Queue(dpad.right, v.x > 0f ? v.x : 0f);
                }
                else if (control is Vector2Control v2)
                {
                    InputState.Queue(v2.x, v.x);
                    InputState.Queue(v2.y, v.y);
                }
                else throw new ArgumentException($"{control} does not take a Vector2.");
                return;
            }
            float f = boxed is bool b ? (b ? 1f : 0f) : Convert.ToSingle(boxed);
            if (control.m_Children.Count > 0 || control.synthetic)
                throw new ArgumentException($"{control} is computed from other controls; set those instead.");
            InputState.Queue(control, f);
        }

        /// <summary>Presses a key by its Key name ("Space", "Escape", "A") or control name ("space", "1", "leftArrow").</summary>
        public static bool PressKey(string keyName) => SetKey(keyName, 1f);
        public static bool ReleaseKey(string keyName) => SetKey(keyName, 0f);

        /// <summary>The key, or a button of the mouse or gamepad, that a host key name means; null when none.</summary>
        public static InputControl FindKey(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName)) return null;
            string n = keyName.Trim();
            switch (n.ToLowerInvariant())
            {
                case "return": n = "enter"; break;
                case "esc": n = "escape"; break;
                case "up": n = "upArrow"; break;
                case "down": n = "downArrow"; break;
                case "left": n = "leftArrow"; break;
                case "right": n = "rightArrow"; break;
                case "shift": n = "leftShift"; break;
                case "ctrl": n = "leftCtrl"; break;
                case "alt": n = "leftAlt"; break;
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && !char.IsDigit(n[0]) && Enum.TryParse(n, true, out Key key) && keyboard[key] != null)
                return keyboard[key];
            foreach (InputDevice device in new InputDevice[] { keyboard, Mouse.current, Gamepad.current })
            {
                if (device == null) continue;
                InputControl control = InputControlPath.TryFindChild(device, n);
                if (control is ButtonControl && !control.synthetic) return control;
            }
            return null;
        }

        static bool SetKey(string keyName, float value)
        {
            InputControl control = FindKey(keyName);
            if (control == null) return false;
            Set(control, value);
            return true;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;
        readonly int m_Start;
        readonly int m_Length;

        public ReadOnlyArray(TValue[] array)
        {
            m_Array = array;
            m_Start = 0;
            m_Length = array?.Length ?? 0;
        }

        public ReadOnlyArray(TValue[] array, int index, int length)
        {
            m_Array = array;
            m_Start = index;
            m_Length = length;
        }

        public int Count => m_Length;
        public TValue this[int index]
        {
            get
            {
                if (index < 0 || index >= m_Length) throw new ArgumentOutOfRangeException(nameof(index));
                return m_Array[m_Start + index];
            }
        }

        public TValue[] ToArray()
        {
            var result = new TValue[m_Length];
            if (m_Length > 0) Array.Copy(m_Array, m_Start, result, 0, m_Length);
            return result;
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++) yield return m_Array[m_Start + i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Observable
    {
        /// <summary>Runs the action for each value the source reports, until the returned handle is disposed.</summary>
        public static IDisposable Call<TValue>(this IObservable<TValue> source, Action<TValue> action) =>
            source.Subscribe(new CallObserver<TValue>(action));

        sealed class CallObserver<TValue> : IObserver<TValue>
        {
            readonly Action<TValue> m_Action;
            public CallObserver(Action<TValue> action) { m_Action = action; }
            public void OnNext(TValue value) => m_Action(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
