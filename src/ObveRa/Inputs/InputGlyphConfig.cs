using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ObveRa.Inputs
{
    /// <summary>
    /// A glyph library: a list of <see cref="InputGlyphSet"/> assets, with the match logic
    /// that turns a device layout and a control path into artwork.
    /// </summary>
    [CreateAssetMenu(menuName = "ObveRa/Input/Glyph Config", fileName = "InputGlyphConfig")]
    public sealed class InputGlyphConfig : ScriptableObject
    {
        /// <summary>
        /// Null entries are skipped at lookup.
        /// </summary>
        [SerializeField] private InputGlyphSet[] _sets = Array.Empty<InputGlyphSet>();

        public IReadOnlyList<InputGlyphSet> Sets => _sets;

        /// <summary>
        /// Finds the artwork for a <paramref name="controlPath"/>, judged against the
        /// <paramref name="deviceLayout">layout</paramref> of the device holding the control.
        /// Among the sets whose layouts the device layout is based on, the MOST specific
        /// one wins — <c>DualShockGamepad</c> over <c>Gamepad</c> over <c>InputDevice</c>,
        /// a fact of InputSystem's own layout ancestry.
        /// </summary>
        public bool TryGetGlyph(string deviceLayout, string controlPath, out InputGlyph glyph)
        {
            glyph = default;

            if (string.IsNullOrEmpty(deviceLayout) || string.IsNullOrEmpty(controlPath))
                return false;

            // When the best layouts are equal or unrelated, the earlier set in the list is kept.
            string bestLayout = null;

            foreach (InputGlyphSet set in _sets)
            {
                if (set == null)
                    continue;

                string matched = set.FindMatchingLayout(deviceLayout);
                // A set that matches the layout but lacks the control is passed over, so a more
                // general set can still supply it. A DualShockGamepad set without "buttonSouth"
                // falls back to a Gamepad set that has it.
                if (matched == null || !set.TryGetGlyph(controlPath, out InputGlyph found))
                    continue;

                if (bestLayout == null || IsMoreSpecificLayout(matched, bestLayout))
                {
                    bestLayout = matched;
                    glyph = found;
                }
            }

            return bestLayout != null;
        }

        /// <summary>
        /// Whether <paramref name="layout"/> is a different layout that is based on
        /// <paramref name="otherLayout"/>, i.e. the more specific of the two.
        /// </summary>
        internal static bool IsMoreSpecificLayout(string layout, string otherLayout) =>
            !string.Equals(layout, otherLayout, StringComparison.OrdinalIgnoreCase)
            && InputSystem.IsFirstLayoutBasedOnSecond(layout, otherLayout);
    }
}
