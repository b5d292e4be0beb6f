/*
 * A serializable record pairing one control path with the sprite, and optional text, that a glyph
 * set shows for it. Its fields are set in the inspector or by the constructor and are exposed
 * read-only.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ObveRa.Inputs
{
    /// <summary>
    /// One control's artwork: the <see cref="InputControlPath">path</see> it answers for,
    /// the sprite — and optionally an overriding label — to show instead.
    /// </summary>
    [Serializable]
    public struct InputGlyph
    {
        [Tooltip("The control on the device, without the device part — \"buttonSouth\", \"space\", " +
                 "\"dpad/left\", \"leftStick\". A stick entry also covers its axes (\"leftStick/x\").")]
        [SerializeField] private string _controlPath;

        [SerializeField] private Sprite _sprite;

        [Tooltip("Optional text for this control, e.g. \"✕\" for a PlayStation cross. " +
                 "Empty keeps the device's own name.")]
        [SerializeField] private string _text;

        public string ControlPath => _controlPath;
        public Sprite Sprite => _sprite;
        public string Text => _text;

        /// <summary>
        /// Lets code build a glyph without the inspector; text is null when omitted.
        /// </summary>
        public InputGlyph(string controlPath, Sprite sprite, string text = null)
        {
            _controlPath = controlPath;
            _sprite = sprite;
            _text = text;
        }
    }
}
