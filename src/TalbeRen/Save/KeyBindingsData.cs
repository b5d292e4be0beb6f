/*
 * Serializable bindings record that holds either an override string or per-action keyboard keys
 * and gamepad buttons read from legacy preferences.
 */
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace TalbeRen.Save
{
    [Serializable]
    public sealed class KeyBindingsData
    {
        public string overrides;
        public Key[] keyboard;
        public GamepadButton[] gamepad;
    }
}
