/*
 * Formats numbers as short suffixed strings and second counts or TimeSpans as clock strings. The
 * int, float and double overloads convert to long or int, truncating toward zero, and reuse the
 * long or int versions; negatives are handled by formatting the absolute value and prefixing a
 * minus sign.
 */
using System;

namespace ObveRa.Utils
{
    public static class FormatExtensions
    {
        public static string ToCompact(this long value, int decimals = 1)
        {
            bool isNegative = value < 0;
            long absValue = Math.Abs(value);
            
            string result;
            // Thresholds are tested from largest down: 1_234_567 falls to the M branch and gives
            // 1.234567, printed as "1.2M" with one decimal; values under 1000 print as plain
            // integers.
            if (absValue >= 1_000_000_000_000)
                result = CompactWithSuffix(absValue, 1_000_000_000_000, "T", decimals);
            else if (absValue >= 1_000_000_000)
                result = CompactWithSuffix(absValue, 1_000_000_000, "B", decimals);
            else if (absValue >= 1_000_000)
                result = CompactWithSuffix(absValue, 1_000_000, "M", decimals);
            else if (absValue < 1_000)
                result = absValue.ToString();
            else
                result = CompactWithSuffix(absValue, 1_000, "K", decimals);
            
            return isNegative ? "-" + result : result;
        }

        public static string ToCompact(this int value, int decimals = 1)
        {
            return ToCompact((long)value, decimals);
        }

        /// <summary>
        /// 1999.9 truncates to 1999, which rounds to "2K".
        /// </summary>
        public static string ToCompact(this double value, int decimals = 1)
        {
            return ToCompact((long)value, decimals);
        }

        public static string ToCompact(this float value, int decimals = 1)
        {
            return ToCompact((long)value, decimals);
        }

        private static string CompactWithSuffix(long value, long divisor, string suffix, int decimals)
        {
            double result = value / (double)divisor;
            // '#' digits drop trailing zeros, so 2_000_000 prints "2M", not "2.0M"; the decimal
            // separator follows the current culture.
            string format = decimals > 0 ? "0." + new string('#', decimals) : "0";
            return result.ToString(format) + suffix;
        }

        /// <summary>
        /// Minutes are not capped at 59: 3725 seconds gives "62:05"; D2 pads to at least two
        /// digits.
        /// </summary>
        public static string ToMMSS(this int totalSeconds)
        {
            int abs = Math.Abs(totalSeconds);
            int minutes = abs / 60;
            int seconds = abs % 60;
            var result = $"{minutes:D2}:{seconds:D2}";
            return totalSeconds < 0 ? "-" + result : result;
        }

        public static string ToMMSS(this float totalSeconds)
        {
            return ToMMSS((int)totalSeconds);
        }

        /// <summary>
        /// For 3725 seconds: 3725 / 3600 = 1 hour, 125 / 60 = 2 minutes, 3725 % 60 = 5 seconds,
        /// giving "01:02:05".
        /// </summary>
        public static string ToHHMMSS(this int totalSeconds)
        {
            int abs = Math.Abs(totalSeconds);
            int hours = abs / 3600;
            int minutes = (abs % 3600) / 60;
            int seconds = abs % 60;
            var result = $"{hours:D2}:{minutes:D2}:{seconds:D2}";
            return totalSeconds < 0 ? "-" + result : result;
        }

        public static string ToHHMMSS(this float totalSeconds)
        {
            return ToHHMMSS((int)totalSeconds);
        }

        public static string ToMMSS(this TimeSpan ts)
        {
            int minutes = (int)Math.Abs(ts.TotalMinutes);
            // TotalMinutes already includes hours and is truncated; the Seconds component is
            // negative for negative spans, hence Math.Abs, with the sign taken from TotalSeconds.
            int seconds = Math.Abs(ts.Seconds);
            var result = $"{minutes:D2}:{seconds:D2}";
            return ts.TotalSeconds < 0 ? "-" + result : result;
        }

        public static string ToHHMMSS(this TimeSpan ts)
        {
            int hours = (int)Math.Abs(ts.TotalHours);
            int minutes = Math.Abs(ts.Minutes);
            int seconds = Math.Abs(ts.Seconds);
            var result = $"{hours:D2}:{minutes:D2}:{seconds:D2}";
            return ts.TotalSeconds < 0 ? "-" + result : result;
        }

        /// <summary>
        /// Switches format at one hour: 3599 gives "59:59", 3600 gives "01:00:00".
        /// </summary>
        public static string ToTimeString(this int totalSeconds)
        {
            if (Math.Abs(totalSeconds) < 3600)
                return ToMMSS(totalSeconds);
            return ToHHMMSS(totalSeconds);
        }

        public static string ToTimeString(this float totalSeconds)
        {
            return ToTimeString((int)totalSeconds);
        }

        public static string ToTimeString(this TimeSpan ts)
        {
            if (Math.Abs(ts.TotalHours) < 1)
                return ToMMSS(ts);
            return ToHHMMSS(ts);
        }
    }
}
