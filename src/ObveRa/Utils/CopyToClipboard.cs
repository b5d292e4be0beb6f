/*
 * Copies text to the system clipboard through an IMGUI TextEditor by selecting all of its text;
 * null or empty text leaves the clipboard unchanged.
 */
using UnityEngine;

namespace ObveRa.Utils
{
    public static class CopyToClipboard
    {
        public static void Copy(string textToBeCopied)
        {
            if (!string.IsNullOrEmpty(textToBeCopied))
            {
                TextEditor te = new()
                {
                    text = textToBeCopied
                };
    
                te.SelectAll();
                te.Copy();
            }
        }
    }
}
