/*
 * Serializable haptics switch kept in the device-local store; a new instance has it enabled.
 */
using System;

namespace TalbeRen.Save
{
    [Serializable]
    public sealed class HapticsData
    {
        public bool enabled = true;
    }
}
