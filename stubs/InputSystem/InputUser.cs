// Stand-in for the Unity Input System: users that pair devices and restrict their actions to them and to a control scheme
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Users
{
    public enum InputUserChange
    {
        Added, Removed, DevicePaired, DeviceUnpaired, DeviceLost, DeviceRegained, AccountChanged, AccountNameChanged,
        AccountSelectionInProgress, AccountSelectionCanceled, AccountSelectionComplete, ControlSchemeChanged, ControlsChanged,
    }

    [Flags]
    public enum InputUserPairingOptions
    {
        None = 0,
        ForcePlatformUserAccountSelection = 1 << 0,
        ForceNoPlatformUserAccountSelection = 1 << 1,
        UnpairCurrentDevicesFromUser = 1 << 3,
    }

    public struct InputUser : IEquatable<InputUser>
    {
        sealed class UserData
        {
            public uint Id;
            public readonly List<InputDevice> Devices = new List<InputDevice>();
            public readonly List<InputDevice> Lost = new List<InputDevice>();
            public InputActionAsset Actions;
            public InputControlScheme? Scheme;
        }

        static readonly List<UserData> s_Users = new List<UserData>();
        static uint s_NextId = 1;
        static Action<InputUser, InputUserChange, InputDevice> s_OnChange;

        readonly uint m_Id;
        InputUser(uint id) { m_Id = id; }

        public static event Action<InputUser, InputUserChange, InputDevice> onChange
        {
            add { InputState.Touch(); s_OnChange += value; }
            remove { s_OnChange -= value; }
        }

        public uint id => m_Id;
        public bool valid => Data != null;
        public int index => s_Users.IndexOf(Data);
        public InputControlScheme? controlScheme => Data?.Scheme;
        public ReadOnlyArray<InputDevice> pairedDevices => new ReadOnlyArray<InputDevice>(Data?.Devices.ToArray() ?? Array.Empty<InputDevice>());

        public static ReadOnlyArray<InputUser> all
        {
            get
            {
                var users = new InputUser[s_Users.Count];
                for (int i = 0; i < users.Length; i++) users[i] = new InputUser(s_Users[i].Id);
                return new ReadOnlyArray<InputUser>(users);
            }
        }

        UserData Data
        {
            get
            {
                foreach (UserData u in s_Users) if (u.Id == m_Id && m_Id != 0) return u;
                return null;
            }
        }

        /// <summary>Pairs the device with the user, creating a new user when none (or an invalid one) is given.</summary>
        public static InputUser PerformPairingWithDevice(InputDevice device, InputUser user = default,
            InputUserPairingOptions options = InputUserPairingOptions.None)
        {
            InputState.Touch();
            if (device == null) throw new ArgumentNullException(nameof(device));
            UserData data = user.Data;
            if (data == null)
            {
                data = new UserData { Id = s_NextId++ };
                s_Users.Add(data);
                user = new InputUser(data.Id);
                Raise(user, InputUserChange.Added, null);
            }
            if ((options & InputUserPairingOptions.UnpairCurrentDevicesFromUser) != 0) user.UnpairDevices();
            if (!data.Devices.Contains(device))
            {
                data.Devices.Add(device);
                UpdateActions(data);
                Raise(user, InputUserChange.DevicePaired, device);
            }
            return user;
        }

        /// <summary>The actions then read only from the user's devices (and the active scheme's bindings).</summary>
        public void AssociateActionsWithUser(InputActionAsset actions)
        {
            UserData data = Data ?? throw new InvalidOperationException("User is not valid.");
            data.Actions = actions;
            UpdateActions(data);
            if (data.Scheme.HasValue && actions != null) actions.bindingMask = InputBinding.MaskByGroup(data.Scheme.Value.bindingGroup);
        }

        /// <summary>
        /// Returns nothing, unlike the Input System, whose ActivateControlScheme returns a syntax
        /// object for chaining calls such as AndPairRemainingDevices.
        /// </summary>
        public void ActivateControlScheme(InputControlScheme scheme)
        {
            UserData data = Data ?? throw new InvalidOperationException("User is not valid.");
            data.Scheme = scheme;
            if (data.Actions != null) data.Actions.bindingMask = InputBinding.MaskByGroup(scheme.bindingGroup);
            Raise(this, InputUserChange.ControlSchemeChanged, null);
        }

        public void UnpairDevices()
        {
            UserData data = Data;
            if (data == null) return;
            foreach (InputDevice device in data.Devices.ToArray())
            {
                data.Devices.Remove(device);
                UpdateActions(data);
                Raise(this, InputUserChange.DeviceUnpaired, device);
            }
            data.Lost.Clear();
        }

        public void UnpairDevicesAndRemoveUser()
        {
            UserData data = Data;
            if (data == null) return;
            UnpairDevices();
            if (data.Actions != null)
            {
                data.Actions.devices = null;
                data.Actions.bindingMask = null;
            }
            s_Users.Remove(data);
            Raise(this, InputUserChange.Removed, null);
        }

        static void UpdateActions(UserData data)
        {
            if (data.Actions != null) data.Actions.devices = new ReadOnlyArray<InputDevice>(data.Devices.ToArray());
        }

        static void Raise(InputUser user, InputUserChange change, InputDevice device) => s_OnChange?.Invoke(user, change, device);

        internal static void OnDeviceRemoved(InputDevice device)
        {
            foreach (UserData data in s_Users.ToArray())
            {
                if (!data.Devices.Remove(device)) continue;
                data.Lost.Add(device);
                UpdateActions(data);
                Raise(new InputUser(data.Id), InputUserChange.DeviceLost, device);
            }
        }

        internal static void OnDeviceAdded(InputDevice device)
        {
            foreach (UserData data in s_Users.ToArray())
            {
                if (!data.Lost.Remove(device)) continue;
                data.Devices.Add(device);
                UpdateActions(data);
                Raise(new InputUser(data.Id), InputUserChange.DeviceRegained, device);
            }
        }

        internal static void ResetAll()
        {
            s_Users.Clear();
            s_OnChange = null;
        }

        public bool Equals(InputUser other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is InputUser other && Equals(other);
        public override int GetHashCode() => (int)m_Id;
        public static bool operator ==(InputUser left, InputUser right) => left.m_Id == right.m_Id;
        public static bool operator !=(InputUser left, InputUser right) => left.m_Id != right.m_Id;
        public override string ToString() => valid ? $"User #{index}" : "<Invalid>";
    }
}
