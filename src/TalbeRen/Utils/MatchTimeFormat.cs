/*
 * Converts a second count into localized text: 125 becomes 2 and 5 through the minutes_seconds
 * key, while 120 uses the minutes-only key.
 */
using ObveRa.Localization;

namespace TalbeRen.Utils
{
    public static class MatchTimeFormat
    {
        public static string Format(int seconds)
        {
            var min = seconds / 60;
            var sec = seconds % 60;
            return sec != 0
                ? Loc.Get("net.duration.minutes_seconds", ("minutes", min), ("seconds", sec))
                : Loc.Get("net.duration.minutes", ("minutes", min));
        }
    }
}
