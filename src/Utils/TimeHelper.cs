/*
 * Converts Unix-epoch millisecond timestamps to DateTime, and durations to minutes and seconds
 * text with one decimal.
 */
using System;
using System.Globalization;
using Dravevik.Shared;

namespace Dravevik.Utils
{
    public static class TimeHelper
    {
        public static DateTime TimestampToDateTime(long timestamp)
        {
            // The epoch parsed this way has Kind Unspecified, so the result is not marked as UTC.
            // For example, 86,400,000 gives 1970-01-02 00:00.
            return DateTime.ParseExact("1970-01-01", "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMilliseconds(timestamp);
        }

        public static string MillisecondsToDurationFormat(long total)
        {
            // 75,300 ms becomes 75.3 s, which formats as "01:15.3".
            return SecondsToDurationFormat(total / 1000f);
        }

        public static string SecondsToDurationFormat(float total)
        {
            // Example: 75.3 gives minutes 1 and seconds 15.3, shown "01:15.3". Rounded to the tenth
            // shown first, so 59.96 is "01:00.0", not "00:60.0".
            total = (float) Math.Round(total, 1);
            // A negative remainder is clamped to 0, and the cast truncates toward zero, so -5
            // gives "00:00.0". Three or more minutes digits print in full, for example "100:00.0".
            var seconds = Math.Max(0, total % 60);
            var minutes = (int) (total / 60);
            return string.Format("{0:00}:{1:00.0}", minutes, seconds);
        }
    }
}
