using UnityEngine;

namespace ObveRa.Inputs
{
    /// <summary>What a prompt shows: an icon, a text, or both.</summary>
    public readonly struct InputPromptContent
    {
        public Sprite Icon { get; }

        public string Text { get; }

        public bool HasIcon => Icon != null;

        /// <summary>
        /// default(InputPromptContent) is empty, which is what Resolve returns for a missing
        /// player, action or binding.
        /// </summary>
        public bool IsEmpty => Icon == null && string.IsNullOrEmpty(Text);

        public InputPromptContent(Sprite icon, string text)
        {
            Icon = icon;
            Text = text;
        }
    }
}
