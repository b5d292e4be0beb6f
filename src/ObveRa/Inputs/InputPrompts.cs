/*
 * Static state shared by every prompt view: the glyph config, the attached InputCoreSystem and the
 * primary player read from it. Attach and Detach are internal; player joins and leaves re-read the
 * primary player, and both events fire only when the stored value actually changes. Resolve turns
 * one binding into an icon and text, and TryResolveCompositePair builds on it for two-part
 * composites. All state, including event subscribers, is cleared when a play session starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObveRa.Inputs
{
    /// <summary>
    /// Resolves what to show for an action on screen: a glyph from the active
    /// <see cref="InputGlyphConfig"/> when one matches, the binding's display text otherwise.
    /// Tracks the input system's primary player for views that have no player of their own.
    /// </summary>
    public static class InputPrompts
    {
        /// <summary>
        /// Only one system is attached at a time; attaching another detaches the first.
        /// </summary>
        private static InputCoreSystem _system;
        private static InputGlyphConfig _glyphConfig;
        private static InputPlayer _primaryPlayer;

        public static InputPlayer PrimaryPlayer => _primaryPlayer;

        public static InputGlyphConfig GlyphConfig => _glyphConfig;

        public static event Action OnPrimaryPlayerChanged;

        public static event Action OnGlyphConfigChanged;

        public static void SetGlyphConfig(InputGlyphConfig glyphConfig)
        {
            // Setting the same config again raises no event, so views don't redraw for nothing.
            if (_glyphConfig == glyphConfig)
            {
                return;
            }

            _glyphConfig = glyphConfig;
            OnGlyphConfigChanged?.Invoke();
        }

        public static InputPromptContent Resolve(InputPlayer player, string actionName, string compositePart = null, string controlScheme = null)
        {
            if (player == null || string.IsNullOrEmpty(actionName))
            {
                return default;
            }

            // compositePart selects one part of a composite; the view passes null for the whole
            // binding.
            InputBindingInfo binding = player.GetBindingInfo(actionName, compositePart, controlScheme);
            if (!binding.IsBound)
            {
                return default;
            }

            // Composite bindings skip the glyph lookup and return their display text.
            if (_glyphConfig != null && !binding.IsComposite &&
                _glyphConfig.TryGetGlyph(binding.DeviceLayout, binding.ControlPath, out InputGlyph glyph))
            {
                // A glyph without its own text keeps the binding's display text, so the content
                // carries both icon and text.
                return new InputPromptContent(glyph.Sprite, string.IsNullOrEmpty(glyph.Text) ? binding.Text : glyph.Text);
            }

            return new InputPromptContent(null, binding.Text);
        }

        /// <summary>
        /// Resolves both parts of a two-part composite. True only when both parts have an icon.
        /// </summary>
        public static bool TryResolveCompositePair(InputPlayer player, string actionName, out InputPromptContent first, out InputPromptContent second, string controlScheme = null)
        {
            first = default;
            second = default;

            if (player == null || string.IsNullOrEmpty(actionName))
            {
                return false;
            }

            IReadOnlyList<string> partNames = player.GetCompositePartNames(actionName, controlScheme);
            // Only composites with exactly two parts qualify; for example four parts give false
            // with both outs left empty.
            if (partNames.Count != 2)
            {
                return false;
            }

            // Both outs are filled even when the result is false, so callers must check the return
            // before using them.
            first = Resolve(player, actionName, partNames[0], controlScheme);
            second = Resolve(player, actionName, partNames[1], controlScheme);
            return first.HasIcon && second.HasIcon;
        }

        internal static void Attach(InputCoreSystem system)
        {
            // Attaching the same system again returns early, so its handlers are not added twice.
            if (ReferenceEquals(_system, system))
            {
                return;
            }

            if (_system != null)
            {
                Detach(_system);
            }

            _system = system;
            _system.OnPlayerJoined += HandlePlayerCountChanged;
            _system.OnPlayerLeft += HandlePlayerCountChanged;
            RefreshPrimaryPlayer();
        }

        internal static void Detach(InputCoreSystem system)
        {
            // A system that is no longer the attached one leaves the state untouched when it
            // detaches.
            if (_system == null || !ReferenceEquals(_system, system))
            {
                return;
            }

            _system.OnPlayerJoined -= HandlePlayerCountChanged;
            _system.OnPlayerLeft -= HandlePlayerCountChanged;
            _system = null;
            // With no system the primary player becomes null, which tells following views to
            // unbind.
            RefreshPrimaryPlayer();
        }

        /// <summary>
        /// Joins and leaves both just re-read the system's primary player; the player argument is
        /// ignored.
        /// </summary>
        private static void HandlePlayerCountChanged(InputPlayer _) => RefreshPrimaryPlayer();

        private static void RefreshPrimaryPlayer()
        {
            InputPlayer primaryPlayer = _system?.PrimaryPlayer;
            // Views are notified only when the primary player actually changes.
            if (_primaryPlayer == primaryPlayer)
            {
                return;
            }

            _primaryPlayer = primaryPlayer;
            OnPrimaryPlayerChanged?.Invoke();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            _system = null;
            _glyphConfig = null;
            _primaryPlayer = null;
            OnPrimaryPlayerChanged = null;
            OnGlyphConfigChanged = null;
        }
    }
}
