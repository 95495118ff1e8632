/*
 * Drives the Dashboard clock button and its popup against a shared server, then checks the
 * button's look and the TimeLogs rows and transitions the server ends with. Each test starts with
 * an empty TimeLogs history, may seed earlier logs with Log, logs the demo user in, and works the
 * popup through Open, Ok and Do. Button and TimeLogs reduce the button's look and the server rows
 * to short strings, so assertions compare plain arrays. Two tests make the server unreachable or
 * make it refuse an update, then check that the phone queues the events and replays them in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Forms;
using CentralServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xamarin.Forms;
using Xunit;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main.Tests
{
    // The clock popup and service against the server's TimeLogs workflow (time_log_type 1 Clock On, 2 Clock Off, 3 Lunch, 4 Training).
    public class ClockTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public ClockTests(Server server)
        {
            _server = server;
            // xUnit builds a new instance for each test but shares the fixture server, so this
            // clears every time_log row and the TimeLogs tokens and transitions before each test.
            // Without it, an earlier test's logs would change the clock state worked out at log-in
            // and the row arrays asserted below.
            server.Execute("DELETE FROM time_log; DELETE FROM tokens WHERE workflow = 'TimeLogs'; DELETE FROM transition_log WHERE workflow = 'TimeLogs'");
        }

        private void LogIn(string address = null)
        {
            Phone.Start();
            // A null address means the class's server; the offline test passes the host:port of a
            // server it started itself.
            Phone.LogIn(address ?? _server.Address, "demo", "demo");
            // Log-in counts as finished only when the Dashboard is on top; WaitFor polls for up to
            // 30 seconds and returns false rather than throwing.
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
        }

        // A time log of demo (person token 201) already on the server.
        private void Log(int id, int type, string start, string end = "1753-01-01 01:00:00")
        {
            // The token and the time_log row share one id for tokenId, token_id and ref. The
            // default end is a 1753 time, which TimeLogs reads as not ended, so a call without an
            // end leaves the log open. For example, Log(902, 3, "2025-01-10 12:00:00") seeds an
            // open Lunch.
            _server.Execute($"INSERT INTO tokens VALUES ({id}, {id}, 'TimeLogs', 'Recorded', 1, 'log', '{start}', '{start}', 1, 1); INSERT INTO time_log "
                + $"(token_id, workflow_id, ref, type_id, person_token_id, start_time, end_time) VALUES ({id}, 'TimeLogs', {id}, {type}, 201, '{start}', '{end}')");
        }

        /// <summary>
        /// Each row reads "type|ended", where ended is 1 unless end_time starts with 1753, in
        /// token_id order. A clock-on followed by a lunch that was later ended gives {"1|0",
        /// "3|1"}.
        /// </summary>
        private List<string> TimeLogs() => _server.Rows("SELECT type_id, end_time NOT LIKE '1753%' FROM time_log ORDER BY token_id");

        // The Dashboard's clock button: off (red), on (green) or break (goldenrod).
        private static string Button()
        {
            // The state is read from both the glyph and the colour. A pair that matches no arm
            // returns the glyph text with the colour, so a failed assertion shows what was on
            // screen.
            var color = Phone.Find<View>("ClockButton").BackgroundColor;
            return Phone.Find<Label>("ClockImageLabel").Text switch
            {
                "\uF150" when color == Color.DarkRed => "off",
                "\uFFC9" when color == Color.DarkGreen => "on",
                "\uF3E6" when color == Color.DarkGoldenrod => "break",
                var t => t + color,
            };
        }

        private static void Open(string button)
        {
            Phone.Tap("ClockButton");
            // Tap already waits for idle, so the popup must be on top straight away. The Dashboard
            // and the popup each have a ClockButton, and Find searches only the top page, so the
            // next tap reaches the popup's button.
            Assert.True(Host.TopPage is Forms.Clock);
            Phone.Tap(button);
        }

        private static void Ok()
        {
            // Searches only the top page's tree and throws if no OK button is there.
            Host.Tap(Phone.Elements().OfType<Button>().First(b => b.Text == "OK"));
            Host.WaitIdle();
        }

        // Taps a popup button, keeps the time it proposes (now) and waits for the popup to close.
        private static void Do(string button)
        {
            Open(button);
            Ok();
            // Do is only for actions that close the popup; paths that raise an alert use Open, Ok
            // and AnswerAlert instead.
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
        }

        private static void AnswerAlert(string message)
        {
            // Fails unless the first pending question carries exactly this message, then answers
            // OK and lets the app settle.
            var alert = Phone.WaitForQuestion();
            Assert.Equal(message, alert.Message);
            alert.Answer("OK");
            Host.WaitIdle();
        }

        [Fact]
        public void LogInWorksOutTheStateFromTheLatestTimeLogs()
        {
            // Both seeded logs are open, so at log-in the latest one (a Lunch) sets the break
            // state, while the clock-on time comes from the earlier Clock On.
            Log(901, 1, "2025-01-10 08:00:00");
            Log(902, 3, "2025-01-10 12:00:00");
            LogIn();
            Assert.Equal("break", Button());
            Assert.Equal(new DateTime(2025, 1, 10, 8, 0, 0), Services.Clock.ClockedOnTime);
            Open("BreakButton");
            Assert.StartsWith("On Lunch since 12:00 PM", Phone.Find<Label>("StatusLabel").Text);
            Assert.Equal("End Lunch", Phone.Find<Label>("BreakButtonLabel").Text);
            // Closes the popup without choosing anything, so nothing is stored.
            Host.Back();
        }

        [Fact]
        public void ClockOnStoresAClockOnTimeLog()
        {
            LogIn();
            Assert.Equal("off", Button());
            Do("ClockButton");
            Assert.Equal("on", Button());
            // One Clock On row that is still open.
            Assert.Equal(new[] { "1|0" }, TimeLogs());
            // The token's display name joins the user's name with the log type.
            Assert.Equal(new[] { "Dana Demo - Clock On|Recorded" }, _server.Rows("SELECT displayName, currentPlace FROM tokens WHERE workflow = 'TimeLogs'"));
        }

        [Fact]
        public void ClockOffStoresAClockOffTimeLog()
        {
            Log(901, 1, "2025-01-10 08:00:00");
            LogIn();
            Assert.Equal("on", Button());
            Do("ClockButton");
            Assert.Equal("off", Button());
            // Clocking off adds its own type 2 row and leaves the Clock On row open; it does not
            // end it.
            Assert.Equal(new[] { "1|0", "2|0" }, TimeLogs());
        }

        [Fact]
        public void ABreakIsStoredOpen_ThenItsEndIsUpdatedViaMobile()
        {
            Log(901, 1, "2025-01-10 08:00:00");
            LogIn();
            Do("BreakButton");
            Assert.Equal("break", Button());
            // Starting a break stores an open Lunch (type 3) row.
            Assert.Equal(new[] { "1|0", "3|0" }, TimeLogs());
            Do("BreakButton");
            Assert.Equal("on", Button());
            // Ending the break updates the same Lunch row instead of adding a row, as the single
            // UpdateViaMobile transition confirms.
            Assert.Equal(new[] { "1|0", "3|1" }, TimeLogs());
            Assert.Equal(new[] { "CreateTimeLogMobile", "UpdateViaMobile" }, _server.Rows("SELECT transition FROM transition_log WHERE workflow = 'TimeLogs'"));
        }

        [Fact]
        public void AddTimeLogStoresTheChosenTypeAndTimes()
        {
            LogIn();
            Open("TimeLogButton");
            Phone.Tap("TimeLogTypeButton");
            var sheet = Phone.WaitForQuestion();
            // Only Training and Lunch are offered as types here, not clock on or clock off.
            Assert.Equal(new[] { "Training", "Lunch", "Cancel" }, sheet.Options);
            sheet.Answer("Training");
            Host.WaitIdle();
            // With the switch off, the stored row carries exactly the picked dates and times, as
            // the last assertion shows.
            Phone.Find<Switch>("UseWorkingHoursCheckBox").IsToggled = false;
            Phone.Find<DatePicker>("StartDate").Date = Phone.Find<DatePicker>("EndDate").Date = new DateTime(2025, 1, 9);
            Phone.Find<TimePicker>("StartTime").Time = TimeSpan.FromHours(10);
            Phone.Find<TimePicker>("EndTime").Time = TimeSpan.FromHours(12);
            Ok();
            AnswerAlert("Added Time Log successfully");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            // Adding a Training log does not clock the user on.
            Assert.Equal("off", Button());
            Assert.Equal(new[] { "4|2025-01-09 10:00:00|2025-01-09 12:00:00" }, _server.Rows("SELECT type_id, start_time, end_time FROM time_log"));
        }

        [Fact]
        public void ThePopupRefusesTimesOutOfOrder()
        {
            Log(901, 1, "2025-01-10 08:00:00");
            Log(902, 2, "2025-01-10 17:00:00");
            LogIn();
            Open("ClockButton");
            Phone.Find<DatePicker>("StartDate").Date = new DateTime(2025, 1, 10);
            Phone.Find<TimePicker>("StartTime").Time = TimeSpan.FromHours(16);
            // The seeded clock-off is at 17:00 on the same day, so a 16:00 start is refused, and
            // the message quotes the previous time as dd/MM/yyyy with a 12-hour clock.
            Ok();
            AnswerAlert("Please select a date & time that is later than the previous clock off time (10/01/2025 05:00 PM).");
            // The start time stays at 16:00; moving the date to tomorrow makes the start lie in
            // the future.
            Phone.Find<DatePicker>("StartDate").Date = DateTime.Today.AddDays(1);
            Ok();
            AnswerAlert("Please select a date & time that is not in the future.");

            // Tapped inside the still open popup; an end at 09:00 before a start at 10:00 on the
            // same day is refused.
            Phone.Tap("TimeLogButton");
            Phone.Find<Switch>("UseWorkingHoursCheckBox").IsToggled = false;
            Phone.Find<DatePicker>("EndDate").Date = Phone.Find<DatePicker>("StartDate").Date = new DateTime(2025, 1, 9);
            Phone.Find<TimePicker>("StartTime").Time = TimeSpan.FromHours(10);
            Phone.Find<TimePicker>("EndTime").Time = TimeSpan.FromHours(9);
            Ok();
            AnswerAlert("Please select an end date & time that is later than the start date & time.");
            Host.Back();
            Host.WaitIdle();
            // No refused entry reached the server; only the two seeded rows remain.
            Assert.Equal(new[] { "1|0", "2|0" }, TimeLogs());
        }

        [Fact]
        public void OfflineEventsAreReplayedInOrderWhenTheServerIsBack()
        {
            // Task.Run starts the server on the thread pool, so its awaits do not try to resume on
            // the phone's main context, which Phone.Start installed on this thread and which
            // .Result blocks.
            var server = Task.Run(() => CentralServerProgram.Start()).Result;
            var url = server.Urls.First();
            LogIn(new Uri(url).Authority);
            // With this server gone, the four actions below cannot reach any server and are kept
            // on the phone.
            Task.Run(() => server.DisposeAsync().AsTask()).Wait();

            Do("ClockButton");
            Do("BreakButton");
            Do("BreakButton");
            Do("ClockButton");
            Assert.Equal("off", Button());
            using (var db = Services.Database.GetConnection())
            {
                var types = new List<int>();
                foreach (var e in db.Table<OfflineClockEvent>().OrderBy(e => e.Time))
                {
                    types.Add(e.Type);
                }
                // The queued types follow the action order clock on, break start, break end, clock
                // off, so that order maps to 0, 2, 3 and 1. These are not the server's type ids.
                Assert.Equal(new[] { 0, 2, 3, 1 }, types);
            }

            // Restarted on the same URL, so the address the app kept reaches it again.
            server = Task.Run(() => CentralServerProgram.Start(url)).Result;
            try
            {
                // Logging out and in again replays them (as the clock's timer does each minute)
                Host.Back();
                Host.WaitIdle();
                Phone.LogIn(new Uri(url).Authority, "demo", "demo");
                Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
                // Four queued events give three rows, because the replayed break end updates the
                // Lunch row created just before it.
                Assert.Equal(new[] { "1|Dana Demo - Clock On", "3|Dana Demo - Lunch", "2|Dana Demo - Clock Off" },
                    Server.Rows(server, "SELECT type_id, displayName FROM time_log JOIN tokens ON tokenId = token_id ORDER BY start_time"));
                // Transition ids come out in replay order, which matches the order the events were
                // queued in.
                Assert.Equal(new[] { "CreateTimeLogMobile", "CreateTimeLogMobile", "UpdateViaMobile", "CreateTimeLogMobile" },
                    Server.Rows(server, "SELECT transition FROM transition_log WHERE workflow = 'TimeLogs' ORDER BY id"));
                using var db = Services.Database.GetConnection();
                // Once replayed, the queue on the phone is empty.
                Assert.Equal(0, db.Table<OfflineClockEvent>().Count());
            }
            finally
            {
                Task.Run(() => server.DisposeAsync().AsTask()).Wait();
            }
        }

        // The server refuses a break's end, so it waits with its break's token; replayed after a new break began, it ends its own break.
        [Fact]
        public void AQueuedBreakEndIsReplayedOnItsOwnBreak()
        {
            Log(901, 1, "2025-01-10 08:00:00");
            Log(902, 3, "2025-01-10 12:00:00");
            LogIn();
            // While the UpdateViaMobile transition has another id, the server refuses a break's
            // end; the finally block restores it for later tests even if the tap fails.
            _server.Execute("UPDATE transitions SET id = 'Refused' WHERE workflow_id = 'TimeLogs' AND id = 'UpdateViaMobile'");
            try
            {
                // This break end is refused and stays queued with the token of the 12:00 break.
                Do("BreakButton");
            }
            finally
            {
                _server.Execute("UPDATE transitions SET id = 'UpdateViaMobile' WHERE workflow_id = 'TimeLogs' AND id = 'Refused'");
            }
            // The phone now treats the break as ended, so this tap starts a new break while the
            // refused end still waits.
            Do("BreakButton");
            Host.Back();
            Host.WaitIdle();
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            // On replay the queued end closes its own, earlier Lunch ("3|1"), and the new Lunch
            // stays open ("3|0"), so the button still shows a break.
            Assert.Equal(new[] { "1|0", "3|1", "3|0" }, TimeLogs());
            Assert.Equal("break", Button());
        }

        [Fact]
        public void RestrictWhileOffTheClockRefusesATaskTransition()
        {
            // With the property set to restrict, task transitions are refused while the user is
            // off the clock; the finally block sets it back to allow.
            _server.Execute("UPDATE global_property SET value = 'restrict' WHERE name = 'mobile.offClockTransitions'");
            try
            {
                LogIn();
                Phone.Tap("TasksButton");
                Label row = null;
                // The lambda keeps the label it found in row, so the same element can be tapped
                // once the wait succeeds.
                Assert.True(Phone.WaitFor(() => (row = Phone.Elements().OfType<Label>().FirstOrDefault(l => l.Text == "TSK1001: Replace air filter (Assigned)")) != null));
                Host.Tap(row);
                Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail && Phone.Elements().OfType<Button>().Any(b => b.Text == "Start Work")));
                Host.Tap(Phone.Elements().OfType<Button>().First(b => b.Text == "Start Work"));
                AnswerAlert("Clock on before performing Start Work.");
                // The refused transition never reached the server, so the task is still Assigned.
                Assert.Equal(new[] { "Assigned" }, _server.Rows("SELECT currentPlace FROM tokens WHERE tokenId = 101"));
            }
            finally
            {
                _server.Execute("UPDATE global_property SET value = 'allow' WHERE name = 'mobile.offClockTransitions'");
            }
        }
    }
}
