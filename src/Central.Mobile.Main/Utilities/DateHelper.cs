/*
 * Converts DateTimes between UTC and one app-wide time zone. The zone is the NodaTime TZDB id in
 * config "mobile.globalTimeZone", or the device default when that is absent, empty or unknown. The
 * zone is cached in a static field, set by Init or lazily by the first conversion. GetDuration
 * splits a minute count into days, hours and minutes.
 */
using System;
using NodaTime;
using Xamarin.Essentials;

namespace Central.Mobile.Main.Utilities
{
    public class DateHelpers
    {
        /// <summary>
        /// Cached zone; only Init recomputes it once it is set, so a later config change takes
        /// effect only after calling Init again.
        /// </summary>
        private static DateTimeZone _timeZone;
        public static void Init()
        {
            _timeZone = GetTimeZone();
        }
        
        private static DateTimeZone GetTimeZone()
        {
            var zone = string.Empty;
            if (Services.GlobalConfig.ContainsKey("mobile.globalTimeZone"))
                zone = Services.GlobalConfig["mobile.globalTimeZone"];

            if (!string.IsNullOrEmpty(zone))
            {
                try
                {
                    // An unknown id makes GetZoneOrNull return null, which falls back to the
                    // system default.
                    return DateTimeZoneProviders.Tzdb.GetZoneOrNull(zone) ?? DateTimeZoneProviders.Tzdb.GetSystemDefault();
                }
                catch (Exception e)
                {
                    Services.Log.Error(nameof(DateHelpers), e);
                    return DateTimeZoneProviders.Tzdb.GetSystemDefault();
                }
            }

            return DateTimeZoneProviders.Tzdb.GetSystemDefault();
        }

        public static DateTime ConvertUTCToLocal(DateTime dateTime)
        {
            if (_timeZone == null)
                _timeZone = GetTimeZone();

            // The input is treated as UTC whatever its Kind, and the result has Kind Unspecified.
            return Instant.FromDateTimeUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)).InZone(_timeZone).ToDateTimeUnspecified();
        }

        public static DateTime ConvertLocalToUTC(DateTime dateTime)
        {
            if (_timeZone == null)
                _timeZone = GetTimeZone();

            var time = LocalDateTime.FromDateTime(dateTime);
            // AtLeniently resolves local times that fall in a daylight-saving gap by shifting them
            // forward. Ambiguous local times take the earlier offset.
            return _timeZone.AtLeniently(time).ToInstant().ToDateTimeUtc();
        }

        public static Duration GetDuration(int durationInMins)
        {
            // 1565 gives Hrs 26 and Mins 5, then Days 1 and Hrs 2. Negative input such as -90
            // gives Hrs -1 and Mins -30, which are clamped to all zeros.
            Duration duration = new Duration { Mins = durationInMins };
            duration.Hrs = duration.Mins / 60;
            duration.Mins = duration.Mins % 60; // We subtract the hours in mins from the time entried
            duration.Days = duration.Hrs / 24;
            duration.Hrs = duration.Hrs % 24; // We subtract the days in hours from the time entried
            if (duration.Days < 0)
                duration.Days = 0;

            if (duration.Hrs < 0)
                duration.Hrs = 0;

            if (duration.Mins < 0)
                duration.Mins = 0;

            return duration;
        }

        public struct Duration
        {
            public int Mins, Hrs, Days;

            public int GetDurationInMins()
            {
                // The inverse of GetDuration: 5 + (2 + 1 * 24) * 60 = 1565.
                return Mins + (Hrs + (Days * 24)) * 60;
            }
        }
    }
}
