using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace ObveRa.Inputs
{
    /// <summary>
    /// Decides which device types may own an <see cref="InputPlayer"/>,
    /// how many players one physical device can host, which control scheme(s)
    /// a device belongs to, and which companion devices join alongside it.
    ///
    /// Rules are keyed on the device type; an unruled subtype is judged by its nearest ruled ancestor.
    ///
    /// Rules are also a whitelist, not just caps: once any rule is registered, a device
    /// with no matching rule is refused at join and skipped for a <c>SinglePlayer</c> avatar,
    /// unless it is a declared companion. With no rules at all every device is allowed.
    /// </summary>
    public sealed class InputDeviceRules
    {
        /// <summary>Caps used for device types that have no rule of their own.</summary>
        public int DefaultMaxPlayersPerDevice { get; set; } = 1;

        /// <summary>
        /// Whether any rule has been registered — with none, every device is welcome.
        /// Once true, only ruled devices (and their declared companions) may take part.
        /// </summary>
        public bool IsWhitelist => _rules.Count > 0;

        /// <summary>
        /// Keyed by the exact registered type. Lookups walk up the base types from the device's
        /// concrete type.
        /// </summary>
        private readonly Dictionary<Type, Rule> _rules = new();
        private readonly Dictionary<Type, List<Type>> _companions = new();
        private static readonly IReadOnlyList<Type> NO_COMPANIONS = Array.Empty<Type>();

        /// <summary>
        /// Registering the same type again replaces its rule. maxPerDevice below 1 becomes 1. Null
        /// or empty schemes leave the device unconstrained.
        /// </summary>
        public InputDeviceRules Allow<TDevice>(int maxPerDevice = 1, params string[] controlSchemes)
            where TDevice : InputDevice
        {
            _rules[typeof(TDevice)] = new Rule(Math.Max(1, maxPerDevice), controlSchemes);
            return this;
        }

        public InputDeviceRules AddCompanion<TDevice, TCompanion>()
            where TDevice : InputDevice where TCompanion : InputDevice
        {
            // Keyed by the exact owner type. A companion type added twice is stored once.
            if (!_companions.TryGetValue(typeof(TDevice), out List<Type> list))
            {
                list = new List<Type>();
                _companions[typeof(TDevice)] = list;
            }

            if (!list.Contains(typeof(TCompanion)))
                list.Add(typeof(TCompanion));

            return this;
        }


        public bool IsDeviceTypeAllowed(InputDevice device)
        {
            if (device == null)
                return false;

            return !IsWhitelist || TryFindRule(device, out _);
        }

        public int GetMaxPlayersForDevice(InputDevice device)
        {
            // Null yields 0, so any count check against it fails.
            if (device == null)
                return 0;

            return TryFindRule(device, out Rule rule) ? rule.MaxPerDevice : DefaultMaxPlayersPerDevice;
        }

        /// <summary>The control scheme(s) this device type belongs to; <c>null</c> if unconstrained.</summary>
        public string[] GetControlSchemes(InputDevice device)
        {
            if (device == null)
                return null;

            return TryFindRule(device, out Rule rule) && rule.ControlSchemes is { Length: > 0 }
                ? rule.ControlSchemes
                : null;
        }

        /// <summary>
        /// Every control scheme any rule names. Scheme-less rules contribute nothing.
        /// </summary>
        public IEnumerable<string> GetAllControlSchemes()
        {
            // A scheme named by two rules is yielded twice.
            foreach (Rule rule in _rules.Values)
                if (rule.ControlSchemes != null)
                    foreach (string scheme in rule.ControlSchemes)
                        yield return scheme;
        }

        public IReadOnlyList<Type> GetCompanionTypes(InputDevice device)
        {
            if (device == null)
                return NO_COMPANIONS;

            // A companion registered for a base type also applies to its subtypes. The nearest
            // registration wins, and lists are not merged.
            for (Type type = device.GetType(); IsDeviceType(type); type = type.BaseType)
            {
                if (_companions.TryGetValue(type, out List<Type> list))
                    return list;
            }

            return NO_COMPANIONS;
        }

        public bool IsCompanionDevice(InputDevice device)
        {
            if (device == null)
                return false;

            // Matches by instance, so a subclass of a companion type counts too, whichever owner
            // declared it.
            foreach (List<Type> list in _companions.Values)
                foreach (Type type in list)
                    if (type.IsInstanceOfType(device))
                        return true;

            return false;
        }


        private bool TryFindRule(InputDevice device, out Rule rule)
        {
            // The nearest ancestor wins. With rules for both Gamepad and DualShockGamepad, a
            // DualShock device uses the DualShockGamepad rule.
            for (Type type = device.GetType(); IsDeviceType(type); type = type.BaseType)
            {
                if (_rules.TryGetValue(type, out rule))
                    return true;
            }

            rule = default;
            return false;
        }

        private static bool IsDeviceType(Type type) =>
            type != null && typeof(InputDevice).IsAssignableFrom(type);

        private readonly struct Rule
        {
            public readonly int MaxPerDevice;
            public readonly string[] ControlSchemes;

            public Rule(int maxPerDevice, string[] controlSchemes)
            {
                MaxPerDevice = maxPerDevice;
                ControlSchemes = controlSchemes;
            }
        }
    }
}
