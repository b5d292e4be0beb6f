/*
 * An immutable pair holding the device whose join was refused and the reason for the refusal.
 */
using UnityEngine.InputSystem;

namespace ObveRa.Inputs
{
    public readonly struct InputJoinRejection
    {
        public InputDevice Device { get; }
        public InputJoinRejectReason Reason { get; }

        public InputJoinRejection(InputDevice device, InputJoinRejectReason reason)
        {
            Device = device;
            Reason = reason;
        }
    }
}
