// Stand-in for the Unity Input System: bindings (paths, overrides, groups, composites), binding masks and control schemes
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public struct InputBinding : IEquatable<InputBinding>
    {
        public const char Separator = ';';

        [Flags]
        public enum DisplayStringOptions
        {
            DontUseShortDisplayNames = 1 << 0,
            DontOmitDevice = 1 << 1,
            DontIncludeInteractions = 1 << 2,
            IgnoreBindingOverrides = 1 << 3,
        }

        public string name { get; set; }
        public Guid id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string overrideInteractions { get; set; }
        public string processors { get; set; }
        public string overrideProcessors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        public string effectivePath => overridePath ?? path;
        public string effectiveProcessors => overrideProcessors ?? processors;
        public bool hasOverrides => overridePath != null || overrideInteractions != null || overrideProcessors != null;

        public InputBinding(string path, string action = null, string groups = null, string processors = null,
            string interactions = null, string name = null)
        {
            this.path = path;
            this.action = action;
            this.groups = groups;
            this.processors = processors;
            this.interactions = interactions;
            this.name = name;
            id = Guid.Empty;
            overridePath = overrideInteractions = overrideProcessors = null;
            isComposite = isPartOfComposite = false;
        }

        /// <summary>A mask that keeps the bindings of one binding group (a control scheme's).</summary>
        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };

        /// <summary>Used as a mask: true when every property set on this binding agrees with the given binding.</summary>
        public bool Matches(InputBinding binding)
        {
            if (path != null && !string.Equals(path, binding.effectivePath, StringComparison.OrdinalIgnoreCase)) return false;
            if (action != null && !string.Equals(action, binding.action, StringComparison.OrdinalIgnoreCase)) return false;
            if (name != null && !string.Equals(name, binding.name, StringComparison.OrdinalIgnoreCase)) return false;
            if (id != Guid.Empty && id != binding.id) return false;
            if (groups != null)
            {
                if (string.IsNullOrEmpty(binding.groups)) return false;
                bool any = false;
                foreach (string wanted in groups.Split(Separator))
                    foreach (string has in binding.groups.Split(Separator))
                        any |= string.Equals(wanted.Trim(), has.Trim(), StringComparison.OrdinalIgnoreCase);
                if (!any) return false;
            }
            return true;
        }

        /// <summary>
        /// Every field is compared as stored and case-sensitively, name and id included; the Input
        /// System ignores case, name and id, and compares effective path, interactions and
        /// processors plus groups and action.
        /// </summary>
        public bool Equals(InputBinding other) =>
            name == other.name && id == other.id && path == other.path && overridePath == other.overridePath &&
            groups == other.groups && action == other.action && isComposite == other.isComposite &&
            isPartOfComposite == other.isPartOfComposite && processors == other.processors && interactions == other.interactions;

        public override bool Equals(object obj) => obj is InputBinding other && Equals(other);
        public override int GetHashCode() => (path ?? string.Empty).GetHashCode() ^ id.GetHashCode();
        public override string ToString() => (action != null ? action + ":" : string.Empty) + effectivePath;
    }

    public struct InputControlScheme : IEquatable<InputControlScheme>
    {
        readonly DeviceRequirement[] m_Requirements;

        public string name { get; }
        public string bindingGroup { get; }
        public ReadOnlyArray<DeviceRequirement> deviceRequirements => new ReadOnlyArray<DeviceRequirement>(m_Requirements);

        public InputControlScheme(string name, IEnumerable<DeviceRequirement> devices = null, string bindingGroup = null)
        {
            this.name = name;
            this.bindingGroup = string.IsNullOrEmpty(bindingGroup) ? name : bindingGroup;
            m_Requirements = devices != null ? new List<DeviceRequirement>(devices).ToArray() : Array.Empty<DeviceRequirement>();
        }

        /// <summary>True when one of the scheme's device requirements names the device.</summary>
        public bool SupportsDevice(InputDevice device)
        {
            // A null device gives false here; the Input System throws ArgumentNullException.
            if (device == null || m_Requirements == null) return false;
            foreach (DeviceRequirement requirement in m_Requirements)
                if (InputControlPath.TryFindControl(device, requirement.controlPath) != null) return true;
            return false;
        }

        /// <summary>
        /// Only name and binding group are compared here; the Input System's Equals also compares
        /// the device requirements.
        /// </summary>
        public bool Equals(InputControlScheme other) => name == other.name && bindingGroup == other.bindingGroup;
        public override bool Equals(object obj) => obj is InputControlScheme other && Equals(other);
        public override int GetHashCode() => (name ?? string.Empty).GetHashCode();
        public override string ToString() => name;

        public struct DeviceRequirement
        {
            public string controlPath { get; set; }
            public bool isOptional { get; set; }
            public bool isOR { get; set; }
        }
    }
}
