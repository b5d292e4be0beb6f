using UnityEngine.InputSystem;
namespace ObveRa.Inputs
{
    /// <summary>
    /// A resolved binding: its display text, control path, device layout and device,
    /// and whether it is a composite.
    /// </summary>
    public readonly struct InputBindingInfo
    {
        public string Text { get; }
        public string ControlPath { get; }
        public string DeviceLayout { get; }
        public InputDevice Device { get; }
        public bool IsComposite { get; }

        /// <summary>
        /// Bound when either the display text or the control path is non-empty. The device and
        /// layout are not consulted, so default(InputBindingInfo) is unbound.
        /// </summary>
        public bool IsBound => !string.IsNullOrEmpty(Text) || !string.IsNullOrEmpty(ControlPath);

        public InputBindingInfo(string text, string controlPath, string deviceLayout, InputDevice device, bool isComposite)
        {
            Text = text;
            ControlPath = controlPath;
            DeviceLayout = deviceLayout;
            Device = device;
            IsComposite = isComposite;
        }
    }
}
