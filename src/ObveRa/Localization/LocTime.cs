/*
 * Turns time spans, dates, clock times and month numbers into display strings. Each one passes
 * Loc.Get a key, an English default template and named arguments, so a translation can reorder or
 * rename the parts. Date and MonthYear reuse the localized month names.
 */
using System;
using System.Globalization;

namespace ObveRa.Localization
{
    /// <summary>
    /// Locale-aware time formatting for date and time strings.
    /// </summary>
    public static class LocTime
    {
        public static string Remaining(TimeSpan remaining)
        {
            // A past deadline shows as zero instead of a negative count.
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            // The largest whole unit picks the pair shown. For example, 1 day 3 hours gives 1D 3H,
            // 90 minutes gives 1H 30M, and 45 seconds gives 0M 45S.
            if (remaining.TotalDays >= 1)
            {
                // Days are the truncated TotalDays, so a span longer than a month still counts in
                // days; hours are what is left within the day.
                return Loc.Get("time/remaining_dh", "{days}D {hours}H",
                    ("days", (int)remaining.TotalDays), ("hours", remaining.Hours));
            }

            if (remaining.TotalHours >= 1)
            {
                return Loc.Get("time/remaining_hm", "{hours}H {minutes}M",
                    ("hours", remaining.Hours), ("minutes", remaining.Minutes));
            }

            return Loc.Get("time/remaining_ms", "{minutes}M {seconds}S",
                ("minutes", remaining.Minutes), ("seconds", remaining.Seconds));
        }

        public static string Date(DateTime date)
        {
            return Loc.Get("time/date", "{month} {day}, {year}",
                ("month", Month(date.Month)), ("day", date.Day), ("year", date.Year));
        }

        /// <summary>12-hour clock, e.g. 3:07 PM.</summary>
        public static string Clock(DateTime time)
        {
            // Hour 15 maps to 3, and hour 0 maps to 12, so midnight reads 12 AM.
            int hour12 = time.Hour % 12;
            if (hour12 == 0)
            {
                hour12 = 12;
            }

            // The zero-padded 24-hour value is also passed as hour, for a translated template that
            // uses a 24-hour clock.
            return Loc.Get("time/clock", "{hour12}:{minute} {meridiem}",
                ("hour", Pad(time.Hour)), ("hour12", hour12), ("minute", Pad(time.Minute)),
                ("meridiem", Loc.Get(time.Hour < 12 ? "time/am" : "time/pm", time.Hour < 12 ? "AM" : "PM")));
        }

        public static string MonthYear(int year, int month)
        {
            return Loc.Get("time/month_year", "{month} {year}", ("month", Month(month)), ("year", year));
        }

        /// <summary>Month name, January .. December.</summary>
        public static string Month(int month)
        {
            if (month < 1 || month > 12)
            {
                return string.Empty;
            }

            // Month 3 looks up time/month_3, with March as the English default.
            return Loc.Get($"time/month_{month}", EnglishMonths[month - 1]);
        }

        private static readonly string[] EnglishMonths =
        {
            "January", "February", "March", "April", "May", "June",
            "July", "August", "September", "October", "November", "December"
        };

        private static string Pad(int value)
        {
            return value.ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
