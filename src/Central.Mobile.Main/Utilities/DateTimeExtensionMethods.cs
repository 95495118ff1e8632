using System;
using System.Linq;

namespace Central.Mobile.Main.Utilities
{
    /// <summary>
    ///  Extension function for DateTime. Converts to local time, etc. 
    /// </summary>
    public static class DateTimeExtensionMethods
    {
        public static DateTime ToUserLocalTime(this DateTime dateTime, bool zeroSeconds = false)
        {
            return DateHelpers.ConvertUTCToLocal(zeroSeconds ? dateTime.ZeroSeconds() : dateTime);
        }

        /// <summary>
        /// Converts from the user's current time zone to UTC.
        /// </summary>
        public static DateTime ToUserUniversalTime(this DateTime dateTime, bool zeroSeconds = false)
        {
            return DateHelpers.ConvertLocalToUTC(zeroSeconds ? dateTime.ZeroSeconds() : dateTime);
        }

        /// <summary>
        /// Removes the seconds and milliseconds from a date
        /// </summary>
        public static DateTime ZeroSeconds(this DateTime dateTime)
        {
            // Subtracting the seconds and milliseconds keeps the date, hour and minute, so
            // 10:15:42.123 becomes 10:15:00.000. Any ticks finer than a millisecond are left in
            // place.
            return dateTime.AddSeconds(-dateTime.Second).AddMilliseconds(-dateTime.Millisecond);
        }

        /// <summary>
        /// Returns the current time in the user's local time
        /// </summary>
        public static DateTime UserNow
        {
            get { return DateHelpers.ConvertUTCToLocal(DateTime.UtcNow); }
        }

        /// <summary>
        /// Returns the current time in UTC time
        /// </summary>
        public static DateTime UserNowUniversal
        {
            get { return DateHelpers.ConvertLocalToUTC(UserNow); }
        }

        /// <summary>
        /// Gets the first day of the week
        /// </summary>
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            // DayOfWeek runs from Sunday = 0 to Saturday = 6. For a Wednesday (3) with a Monday
            // (1) start, the difference is 2. For a Monday (1) with a Saturday (6) start, it is -5
            // + 7 = 2, so it steps back to Saturday.
            int diff = dt.DayOfWeek - startOfWeek;
            if (diff < 0)
            {
                diff += 7;
            }
            // .Date drops the time of day, so the result is midnight of the first day of the week.
            return dt.AddDays(-1 * diff).Date;
        }
    }
}
