/*
 * Serializable language choice, written only once the player has explicitly picked a language.
 */
using System;

namespace TalbeRen.Save
{
    [Serializable]
    public sealed class LanguageData
    {
        public string code;
    }
}
