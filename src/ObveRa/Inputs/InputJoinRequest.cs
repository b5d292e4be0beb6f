using UnityEngine.InputSystem;

namespace ObveRa.Inputs
{
    /// <summary>
    /// A device asked to become a player. Unless the join options add the player automatically,
    /// the game answers with <see cref="InputCoreSystem.AddPlayer"/> or ignores it.
    /// </summary>
    public readonly struct InputJoinRequest
    {
        /// <summary>
        /// IsDeviceAlreadyAssigned reflects the state at the press, before any auto-add.
        /// </summary>
        public InputDevice Device { get; }

        /// <summary>True when the device already drives another player (a keyboard shared between two).</summary>
        public bool IsDeviceAlreadyAssigned { get; }

        /// <summary>The control scheme this surface binds under, resolved from the joining control.</summary>
        public string ControlScheme { get; }

        /// <summary>
        /// ControlScheme is null when the rules name no schemes for the device or none is free.
        /// </summary>
        public InputJoinRequest(InputDevice device, bool isDeviceAlreadyAssigned, string controlScheme)
        {
            Device = device;
            IsDeviceAlreadyAssigned = isDeviceAlreadyAssigned;
            ControlScheme = controlScheme;
        }
    }
}
