/*
 * Turns remaining time into label text, rounding up at each unit so the shown value never falls
 * below the real one.
 */
using System;

namespace Sellevan.UiDynamic.Engine.Timing
{
    /// <summary>
    /// Countdown text for an element's label while a timed revert is pending.
    /// </summary>
    public static class Countdown
    {
        public static string Format(TimeSpan remaining)
        {
            if (remaining <= TimeSpan.Zero) return string.Empty;
            var seconds = (long)Math.Ceiling(remaining.TotalSeconds);

            if (seconds < 60)
            {
                return seconds + "s remaining";
            }

            // For example, 61 s gives 2 mins, and 3601 s gives 61 minutes, shown as "1h 01m".
            var minutes = (seconds + 59) / 60;
            if (minutes < 60)
            {
                return minutes == 1 ? "1 min remaining" : minutes + " mins remaining";
            }

            var hours = minutes / 60;
            var rest = minutes % 60;
            return hours + "h " + rest.ToString("00") + "m remaining";
        }
    }
}
