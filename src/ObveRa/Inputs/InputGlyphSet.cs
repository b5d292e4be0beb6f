using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ObveRa.Inputs
{
    /// <summary>
    /// Artwork for a family of devices, named by the device layouts it covers, with one glyph
    /// per control path. A device whose layout is based on one of those layouts matches too.
    /// </summary>
    [CreateAssetMenu(menuName = "ObveRa/Input/Glyph Set", fileName = "InputGlyphSet")]
    public sealed class InputGlyphSet : ScriptableObject
    {
        [Tooltip("Device layouts this set draws. A derived layout matches too: " +
                 "\"Gamepad\" covers every gamepad.")]
        [SerializeField] private string[] _deviceLayouts = Array.Empty<string>();

        [SerializeField] private InputGlyph[] _glyphs = Array.Empty<InputGlyph>();

        public IReadOnlyList<string> DeviceLayouts => _deviceLayouts;
        public IReadOnlyList<InputGlyph> Glyphs => _glyphs;

        /// <summary>
        /// The declared layout a device layout is based on — itself included. When several
        /// match, the most specific one is returned.
        /// </summary>
        public string FindMatchingLayout(string deviceLayout)
        {
            if (string.IsNullOrEmpty(deviceLayout))
                return null;

            string best = null;

            // Empty entries are skipped. If a set declares both "Gamepad" and "DualShockGamepad",
            // a DualShock device gets "DualShockGamepad".
            foreach (string layout in _deviceLayouts)
            {
                if (string.IsNullOrEmpty(layout) ||
                    !InputSystem.IsFirstLayoutBasedOnSecond(deviceLayout, layout))
                    continue;

                if (best == null || InputGlyphConfig.IsMoreSpecificLayout(layout, best))
                    best = layout;
            }

            return best;
        }

        /// <summary>
        /// The artwork for a <see cref="InputControlPath">control path</see>, compared
        /// case-insensitively. A path with no entry of its own falls back to its parent,
        /// so a stick's entry also answers for its axes.
        /// </summary>
        public bool TryGetGlyph(string controlPath, out InputGlyph glyph)
        {
            // "leftStick/x" tries "leftStick/x", then "leftStick". The search ends once no parent
            // is left.
            string path = controlPath;

            while (!string.IsNullOrEmpty(path))
            {
                if (TryGetExactGlyph(path, out glyph))
                    return true;

                int cut = path.LastIndexOf('/');
                // A slash at position 0 or no slash ends the search, so an empty or root prefix is
                // never tried.
                path = cut > 0 ? path.Substring(0, cut) : null;
            }

            glyph = default;
            return false;
        }

        private bool TryGetExactGlyph(string controlPath, out InputGlyph glyph)
        {
            // The first entry with a matching path wins; later duplicates are ignored.
            foreach (InputGlyph candidate in _glyphs)
            {
                if (string.Equals(candidate.ControlPath, controlPath, StringComparison.OrdinalIgnoreCase))
                {
                    glyph = candidate;
                    return true;
                }
            }

            glyph = default;
            return false;
        }
    }
}
