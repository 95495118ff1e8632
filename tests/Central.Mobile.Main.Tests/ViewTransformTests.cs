/*
 * Checks the named view transforms that turn stored values into display text, plus the
 * local-to-UTC conversion the date transforms rely on. Each test asks
 * ViewTransformUtil.GetTransform for a transform by name and calls ConvertTo with a null second
 * argument. The constructor swaps in a global config that sets the user zone and re-initialises
 * DateHelpers, and Dispose puts the earlier config back, so every test runs in the same zone
 * without leaking it to other classes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Utilities;
using Xunit;

namespace Central.Mobile.Main.Tests
{
    public class ViewTransformTests : IDisposable
    {
        /// <summary>
        /// Holds whatever config was global before this test, which may be null, so Dispose can put
        /// it back.
        /// </summary>
        private readonly Dictionary<string, string> _previousConfig;

        // The date transforms show times in the user's zone, read from the global config
        // "mobile.globalTimeZone" (NZDT is UTC+13 in January). An app of an earlier test keeps its services.
        public ViewTransformTests()
        {
            Services.Instance ??= new Services();
            _previousConfig = Services.GlobalConfig;
            Services.GlobalConfig = new Dictionary<string, string>
            {
                { "mobile.globalTimeZone", "Pacific/Auckland" }
            };
            // Called only after the new config is in place, so DateHelpers picks up the zone from
            // it.
            DateHelpers.Init();
        }

        public void Dispose()
        {
            Services.GlobalConfig = _previousConfig;
            // DateHelpers is re-initialised only when there was an earlier config to restore; with
            // null, the set-up from this test is left as it is.
            if (_previousConfig != null)
            {
                DateHelpers.Init();
            }
        }

        [Fact]
        public void Date_ShowsCalendarDayInUserTimeZone()
        {
            // At UTC+13, 20:00 UTC is 09:00 on the next calendar day, so the expected date is one
            // day later with no time part.
            var utcEvening = new DateTime(2024, 1, 15, 20, 0, 0, DateTimeKind.Utc);

            Assert.Equal(new DateTime(2024, 1, 16), ViewTransformUtil.GetTransform("date").ConvertTo(utcEvening, null));
        }

        [Fact]
        public void Date_Before1800_IsBlank()
        {
            // DateTime.MinValue is year 1, well before the cutoff, so the transform returns null
            // rather than a date.
            Assert.Null(ViewTransformUtil.GetTransform("date").ConvertTo(DateTime.MinValue, null));
        }

        [Theory]
        [InlineData(-1, "Yesterday")]
        [InlineData(0, "Today")]
        [InlineData(1, "Tomorrow")]
        public void DateString_NamesDaysNextToToday(int daysFromToday, string expected)
        {
            // Noon is far from either midnight, so the round trip through UTC cannot move the
            // value onto a neighbouring day.
            var userNoon = DateTime.Today.AddDays(daysFromToday).AddHours(12);
            // The transform expects UTC input, so the user-zone time is converted first.
            var utc = DateHelpers.ConvertLocalToUTC(userNoon);

            Assert.Equal(expected, ViewTransformUtil.GetTransform("datestring").ConvertTo(utc, null));
        }

        [Theory]
        [InlineData("2024-09-29 02:30", "2024-09-28 14:30")]  // clocks go forward at 2:00, so 2:30 is read as 3:30 NZDT
        [InlineData("2024-04-07 02:30", "2024-04-06 13:30")]  // clocks go back at 3:00, so 2:30 comes twice: the first (NZDT) is taken
        public void ConvertLocalToUTC_ReadsATimeAtAClockChange(string local, string utc)
        {
            // Both cases are worked at UTC+13: a skipped 02:30 becomes 03:30, which is 14:30 UTC
            // on the previous day, and a repeated 02:30 gives 13:30 UTC on the previous day.
            Assert.Equal(DateTime.Parse(utc, CultureInfo.InvariantCulture), DateHelpers.ConvertLocalToUTC(DateTime.Parse(local, CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void DateString_OtherDay_IsShortDateOfUserDay()
        {
            var previous = CultureInfo.CurrentCulture;
            // The invariant culture's short date pattern is month/day/year, which fixes the
            // expected string whatever the machine's culture; the finally block restores the
            // culture for other tests.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var utcEvening = new DateTime(2024, 1, 15, 20, 0, 0, DateTimeKind.Utc);

                Assert.Equal("01/16/2024", ViewTransformUtil.GetTransform("datestring").ConvertTo(utcEvening, null));
            }
            finally
            {
                CultureInfo.CurrentCulture = previous;
            }
        }

        /// <summary>
        /// Each unit is singular or plural by its own count, and the minutes part is left out when
        /// it is zero, as in 60 giving "1 Hour"; 1501 minutes is 25 × 60 + 1.
        /// </summary>
        [Theory]
        [InlineData(0, "0 Minutes")]
        [InlineData(1, "1 Minute")]
        [InlineData(60, "1 Hour")]
        [InlineData(125, "2 Hours 5 Minutes")]
        [InlineData(1501, "25 Hours 1 Minute")]  // whole days are shown as hours
        public void Duration_SpellsOutHoursAndMinutes(int minutes, string expected)
        {
            Assert.Equal(expected, ViewTransformUtil.GetTransform("duration").ConvertTo(minutes, null));
        }

        [Fact]
        public void TitleCase_CapitalisesEachSpaceSeparatedWordAndLowersTheRest()
        {
            // transform names are matched trimmed and case-insensitively
            var transform = ViewTransformUtil.GetTransform(" TitleCase ");

            // Only spaces split words, so after the hyphen "anne" stays lower case.
            Assert.Equal("Mary-anne Van Dyke", transform.ConvertTo("MARY-ANNE van DYKE", null));
        }

        [Theory]
        [InlineData("Open \\ In Progress \\ Awaiting Parts", "Awaiting Parts")]
        [InlineData("Parts\\Labour", "Parts\\Labour")]  // a backslash without spaces is not a level separator
        public void StateShorten_KeepsLastLevelOfStatePath(string state, string expected)
        {
            // Only a backslash with a space on each side splits levels, and the text after the
            // last such separator is kept.
            Assert.Equal(expected, ViewTransformUtil.GetTransform("stateshorten").ConvertTo(state, null));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("no-such-transform")]
        public void GetTransform_MissingOrUnknownName_FallsBackToTrimmingDefault(string name)
        {
            // Both a null name and an unknown name give the default transform, which only trims
            // surrounding whitespace.
            Assert.Equal("Job 42", ViewTransformUtil.GetTransform(name).ConvertTo("  Job 42  ", null));
        }
    }
}
