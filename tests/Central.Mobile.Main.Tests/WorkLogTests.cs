/*
 * Drives the app end to end to check the work log form that opens from a task, using the Phone and
 * Host helpers against a Server fixture. IClassFixture makes xUnit create one Server for the class
 * and hand the same instance to every test. OpenWorkLog logs in, opens the in-progress task and
 * taps "Add Work Log", waiting at each step because pages fill in asynchronously. Tests that
 * change server rows or stop the server undo that in a finally block, so later tests start from
 * the seeded data. Results are checked by reading the server database directly with LastLog and
 * Scalar.
 */
using System;
using System.Linq;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices.Data;
using Xamarin.Forms;
using Xunit;

namespace Central.Mobile.Main.Tests
{
    public class WorkLogTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public WorkLogTests(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// Returns null when no button has that text, so it can be polled inside WaitFor.
        /// </summary>
        private static Button Button(string text)
        {
            return Phone.Elements().OfType<Button>().FirstOrDefault(b => b.Text == text);
        }

        /// <summary>
        /// Takes the first Editor on screen and throws if none is shown yet.
        /// </summary>
        private static Editor LogText => Phone.Elements().OfType<Editor>().First();

        private void OpenWorkLog()
        {
            Phone.Start();
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            Phone.Tap("TasksButton");
            Assert.True(Phone.WaitFor(() => Phone.Elements().OfType<Label>().Any(l => l.Text == "TSK1002: Inspect fire extinguishers (In Progress)")));
            // The label is looked up again after the wait because it only exists once the list has
            // loaded.
            Host.Tap(Phone.Elements().OfType<Label>().First(l => l.Text == "TSK1002: Inspect fire extinguishers (In Progress)"));
            Assert.True(Phone.WaitFor(() => Button("Add Work Log") != null));
            Host.Tap(Button("Add Work Log"));
            Assert.True(Phone.WaitFor(() => Host.TopPage is FormPage && Button("Accept") != null));
        }

        private string LastLog()
        {
            // Newest work log row for token 102: rowid descending with LIMIT 1 picks the last
            // inserted entry.
            return (string)_server.Scalar("SELECT log_plain FROM task_work_log WHERE token_id = 102 ORDER BY rowid DESC LIMIT 1");
        }

        [Fact]
        public void AcceptSendsTheWorkLogWithTheTransition()
        {
            OpenWorkLog();
            Host.Type(LogText, "Replaced two extinguishers");
            Host.Tap(Button("Accept"));

            // Getting back to TokenDetail shows that Accept finished and the form closed.
            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail));
            Assert.Equal("Replaced two extinguishers", LastLog());
        }

        [Fact]
        public void ARootCauseRequiredOnCloseIsAskedFor_AndTheFormStaysOpen()
        {
            // Adds a rule making root cause required for the Tasks workflow and sets the task's
            // root cause category to 0; the finally block deletes the rule.
            _server.Execute("INSERT INTO central_required_fields VALUES ('Tasks', 'task_work_log', 'root_cause', 1, 'Tasks', 'Root Cause'); UPDATE task SET rootcause_category_id = 0 WHERE token_id = 102");
            try
            {
                OpenWorkLog();
                var status = Phone.Elements().OfType<Picker>().First(p => p.Title == "Status");
                Assert.True(Phone.WaitFor(() => status.Items.Contains("Complete")));
                // Choosing Complete is what brings the required-field check into play on Accept.
                status.SelectedIndex = status.Items.IndexOf("Complete");
                Host.Tap(Button("Accept"));
                var question = Phone.WaitForQuestion();
                Assert.Equal("Missing required field: Please provide a root cause", question.Message);
                question.Answer("OK");
                // After the message is dismissed the form must still be on top with Accept usable
                // again.
                Assert.True(Phone.WaitFor(() => Host.TopPage is FormPage && Button("Accept").IsEnabled));
            }
            finally
            {
                _server.Execute("DELETE FROM central_required_fields WHERE field_name = 'root_cause'");
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task AHandOverGroupPickedWhileTheServerIsDown_LeavesTheFormOpen()
        {
            OpenWorkLog();
            var group = Phone.Elements().OfType<Picker>().First(p => p.Title == "Group");
            Assert.True(Phone.WaitFor(() => group.Items.Contains("Office")));
            // The server is stopped only after the Group list has loaded, so the request that
            // follows picking a group is the one that fails.
            await _server.Stop();
            try
            {
                group.SelectedIndex = group.Items.IndexOf("Office");
                // Gives the failed request a second to settle; the form must stay open and the
                // User list must remain empty.
                Host.WaitIdle(1000);
                Assert.IsType<FormPage>(Host.TopPage);
                Assert.Empty(Phone.Elements().OfType<Picker>().First(p => p.Title == "User").Items);
            }
            finally
            {
                await _server.StartAgain();
            }
        }

        [Fact]
        public void AStateEnteredAtNoRecordedTimeStartsTheWorkLogNow()
        {
            // Clears the time at which the task's current state was entered; the finally block
            // writes a fixed time back.
            _server.Execute("UPDATE transition_log SET transitionTime = NULL WHERE id = 3");
            try
            {
                OpenWorkLog();
                Assert.Equal(DateTime.Today, Phone.Elements().OfType<DatePicker>().First().Date);
            }
            finally
            {
                _server.Execute("UPDATE transition_log SET transitionTime = '2025-01-08 09:00:00' WHERE id = 3");
            }
        }

        [Fact]
        public void BackAsksBeforeAbandoningTheWorkLog()
        {
            OpenWorkLog();
            // Back asks before leaving; answering No must leave the form where it was.
            Host.Back();
            var question = Phone.WaitForQuestion();
            Assert.Equal("Abandon Work Log?", question.Title);
            question.Answer("No");
            Host.WaitIdle();
            Assert.IsType<FormPage>(Host.TopPage);

            Host.Back();
            Phone.WaitForQuestion().Answer("Yes");
            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail));
        }

        [Fact]
        public void WhatWasEnteredComesBackAfterTheAppSleepsAndResumes()
        {
            OpenWorkLog();
            Host.Type(LogText, "Checked pressure gauges");
            var asset = Phone.Elements().OfType<Picker>().First(p => p.Title.StartsWith("Related Asset"));
            Assert.True(Phone.WaitFor(() => asset.Items.Contains("Air handler AHU-1")));
            asset.SelectedIndex = asset.Items.IndexOf("Air handler AHU-1");
            // Keeping the old page lets the wait below prove that resuming built a new form page.
            var before = Host.TopPage;
            Host.Sleep();
            Host.Resume();

            // The new page must show the text typed before sleeping.
            Assert.True(Phone.WaitFor(() => Host.TopPage is FormPage && Host.TopPage != before && LogText.Text == "Checked pressure gauges"));
            Host.Tap(Button("Accept"));
            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail));
            Assert.Equal("Checked pressure gauges", LastLog());
            // 401 is the token id of the asset picked above; Scalar returns the integer column as
            // a long.
            Assert.Equal(401L, _server.Scalar("SELECT asset_token_id FROM task_work_log WHERE token_id = 102 ORDER BY rowid DESC LIMIT 1"));
            using (var connection = Services.Database.GetConnection())
            {
                // An empty string array written to the local database must read back as empty.
                new DatabaseSaver(connection).PutStringArray("noCategories", new string[0]);
                Assert.Empty(new DatabaseLoader(connection).GetStringArray("noCategories"));
            }
        }

        [Fact]
        public void AColumnThatARowHasNoValueForReadsAsTheDefault()
        {
            var data = new DataSetMobile();
            data.AddEmptyTable("task_work_log", new DataColumnMobile("id", typeof(long)), new DataColumnMobile("log_plain", typeof(string)));
            // The row is given only one cell, for the first column, so "id" reads 5 and
            // "log_plain" has no value.
            var row = new DataRowMobile(data["task_work_log"]) { Cells = { 5L } };

            Assert.Equal(5L, row["id"]);
            // GetValue returns the supplied default when the row holds nothing for that column.
            Assert.Equal("none", row.GetValue("log_plain", "none"));
        }
    }
}
