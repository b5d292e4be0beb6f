using System.Globalization;
using UnityEngine;

namespace ObveRa.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Makes the first character in a word into upper case.
        /// </summary>
        public static string FirstCharacterToUpper(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            // Only the first UTF-16 char changes, using the current culture, so "hello" gives
            // "Hello". Null and "" come back unchanged.
            return char.ToUpper(str[0]) + str.Substring(1);
        }

        /// <summary>
        /// Makes the first character in a word into upper case based on a <see cref="CultureInfo"/>.
        /// </summary>
        public static string FirstCharacterToUpper(this string str, CultureInfo cultureInfo)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            return char.ToUpper(str[0], cultureInfo) + str.Substring(1);
        }

        /// <summary>
        /// Makes the first character in a word into lower case.
        /// </summary>
        public static string FirstCharacterToLower(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            return char.ToLower(str[0]) + str.Substring(1);
        }

        /// <summary>
        /// Makes the first character in a word into lower case based on a <see cref="CultureInfo"/>.
        /// </summary>
        public static string FirstCharacterToLower(this string str, CultureInfo cultureInfo)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            return char.ToLower(str[0], cultureInfo) + str.Substring(1);
        }

        public static string Colored(this string value, Color color)
        {
            // Alpha is dropped, so Color.red with "text" gives "<color=#FF0000>text</color>".
            string htmlColor = ColorUtility.ToHtmlStringRGB(color);
            return $"<color=#{htmlColor}>{value}</color>";
        }
    }
}
