/*
 * Serializable per-device settings record kept in the device-local store; the field initializers
 * give a freshly constructed instance its starting values.
 */
using System;

namespace TalbeRen.Save
{
    [Serializable]
    public sealed class DeviceSettingsData
    {
        public bool micGas;
        public float micSensitivity = 1f;
        public string micDevice = "";
        public float touchSensitivity = 1f;
        public bool joystickOnLeft = true;
        public float buttonScale = 1f;
        public float buttonOpacity = .7f;
        public string graphicsQuality = "High";
    }
}
