using ObveRa.Core;

namespace ObveRa.Inputs
{
    /// <summary>The input service systems resolve with GetSystem&lt;IInputCoreSystem&gt;().</summary>
    public interface IInputCoreSystem : IGameSystem
    {
        /// <summary>The first player, or null when none has joined.</summary>
        InputPlayer PrimaryPlayer { get; }
        /// <summary>Clears the state of every device, so no key or button stays held.</summary>
        void ResetAllDevices();
    }

    /// <summary>SinglePlayer gives one player every device; LocalMultiplayer lets players join per device.</summary>
    public enum InputPlayerMode
    {
        SinglePlayer,
        LocalMultiplayer
    }

    /// <summary>Why a device's join press was refused.</summary>
    public enum InputJoinRejectReason
    {
        None,
        PlayerCapReached,
        DeviceTypeNotAllowed,
        DeviceFull,
        ControlSchemeTaken
    }

    /// <summary>The phase of an action a subscription fires on.</summary>
    public enum InputActionTrigger
    {
        Started,
        Performed,
        Canceled
    }

    /// <summary>What a rebind does when the captured control is already bound to another action.</summary>
    public enum InputRebindConflictPolicy
    {
        /// <summary>Keep the new binding; both actions share the control.</summary>
        Allow,
        /// <summary>Swap: the other action takes this action's previous control.</summary>
        Replace,
        /// <summary>Restore the previous binding and report the conflict.</summary>
        Reject
    }

    /// <summary>Settings for InputPlayer.RebindAsync; the default rebinds in the active scheme.</summary>
    public struct InputRebindOptions
    {
        /// <summary>The scheme whose binding is rebound; null means the player's active scheme.</summary>
        public string ControlScheme;
        /// <summary>The part of a composite binding to rebind (e.g. "left").</summary>
        public string CompositePart;
        /// <summary>The control that cancels the capture; null means Escape.</summary>
        public string CancelControlPath;
        /// <summary>When set, only these control paths may be captured.</summary>
        public string[] AllowedControlPaths;
        public InputRebindConflictPolicy ConflictPolicy;
    }
}
