/*
 * Serializable game settings kept in the main save store, covering sensitivities, volumes and
 * camera options; the initializers set a new instance's values.
 */
using System;

namespace TalbeRen.Save
{
    [Serializable]
    public sealed class SettingsData
    {
        public float mouseSensitivity = .5f;
        public float padSensitivity = 1f;
        public bool invertMouse;
        public float masterVolume = .8f;
        public float musicVolume = .8f;
        public float sfxVolume = .8f;
        public float fartVolume = .8f;
        public bool muted;
        public bool cameraShake = true;
        public float cameraMaxDistance = 30f;
    }
}
