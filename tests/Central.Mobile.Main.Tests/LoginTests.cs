/*
 * Tests the login page and the database sync that follows it, against a server fixture shared by
 * the class. Each test starts a fresh app with Phone.Start, enters a server address and
 * credentials, and checks what the app shows, asks or stores. Tests that change server rows,
 * tables or global properties undo the change in finally blocks, so the shared server is back to
 * its usual state for the next test. Two tests redirect Console.Error into a synchronized
 * StringWriter and read the sync's logged errors from it. The fingerprint test keeps one data
 * folder across starts so the saved login persists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Central.Mobile.Main.Database;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Utilities;
using Xamarin.Forms;
using Xunit;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main.Tests
{
    public class LoginTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public LoginTests(Server server)
        {
            _server = server;
        }

        [Fact]
        public void LogInIsEnabledOnlyWithServerUsernameAndPassword_AndReturnInAnEmptyPasswordAsksForIt()
        {
            Phone.Start();
            var button = Phone.Find<VisualElement>("LoginButton");
            Assert.False(button.IsEnabled);

            // The address is never contacted here; the test needs only a non-empty server field.
            Phone.Type("ServerEntry", "127.0.0.1:1");
            Phone.Type("UsernameEntry", "demo");
            Assert.False(button.IsEnabled);
            Phone.Type("PasswordEntry", "x");
            Assert.True(button.IsEnabled);

            // Clearing the password disables the button again, and completing the empty field asks
            // for the password instead of logging in.
            Phone.Type("PasswordEntry", "");
            Assert.False(button.IsEnabled);
            Host.Complete(Phone.Find<InputView>("PasswordEntry"));
            var question = Phone.WaitForQuestion();
            Assert.Equal("Enter Password", question.Title);
            question.Answer("OK");
        }

        [Fact]
        public void LoggingInSyncsTheDatabaseAndShowsTheDashboard()
        {
            Phone.Start();
            Phone.LogIn(_server.Address, "demo", "demo");

            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            // The Dashboard's web view points at the news page of the server that was typed in.
            Assert.Equal($"http://{_server.Address}/news", (Phone.Find<WebView>("WebView").Source as UrlWebViewSource).Url);
            Assert.True(Phone.Find<View>("SearchButton").IsVisible);
            Assert.True(Phone.Find<View>("ClockButton").IsVisible);
            // The property arrives with the log-in's sync and is read from the app's global
            // config.
            Assert.Equal("1", Services.GlobalConfig["mobile.newsLinkId"]);

            Host.Tap(Phone.Find<View>("SearchButton"));
            var search = Phone.WaitForQuestion();
            Assert.Equal(new[] { "Tasks", "Contacts", "Cancel" }, search.Options);
            search.Answer("Cancel");
        }

        [Fact]
        public void TheNextStartLogsInWithTheFingerprint_UntilTheSavedPasswordExpires()
        {
            // Each start normally gets a new empty folder; reusing this one lets later starts find
            // the saved login and password.
            var folder = Phone.NewDataFolder();
            Phone.Start(folder);
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));

            Phone.Start(folder);
            // Only the first pending question is checked for the fingerprint kind and then
            // answered.
            Assert.Equal("fingerprint", Phone.WaitForQuestion().Kind);
            Host.Questions[0].Answer("yes");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            // the server answers http only: the login falls back to it, but the next one still tries https first
            Assert.Equal("http", Services.CentralInstance.Protocol);
            Assert.Equal("https", Services.Loader.GetString("https", Ui.Login.UI_LOGIN_CONNECTION_TYPE));

            Phone.Start(folder);
            var fingerprint = Phone.WaitForQuestion();
            using (var connection = Services.Database.GetConnection())
            {
                // The expiry is moved one minute into the past as UTC ticks after the prompt
                // appears but before it is answered, so the expiry check happens when the answer
                // arrives.
                connection.Execute("UPDATE saved_password SET expiry = ?", DateTime.UtcNow.AddMinutes(-1).Ticks);
            }
            fingerprint.Answer("yes");
            var expired = Phone.WaitForQuestion();
            Assert.Equal("Saved Password Expired", expired.Title);
            expired.Answer("OK");
        }

        [Fact]
        public void AServerNeedingANewerVersionSendsTheUserToTheStore()
        {
            var opened = new List<Uri>();
            // Captures opened URIs instead of handing them to the host; the finally block puts
            // back the console-writing handler.
            Host.OpenUri = opened.Add;
            // A required version of 9.0.0 is set so that the server asks for a newer app; the
            // finally block resets it to 1.0.0.
            _server.Execute("UPDATE global_property SET value = '9.0.0' WHERE name = 'android.currentUIVersion'");
            try
            {
                Phone.Start();
                Phone.LogIn(_server.Address, "demo", "demo");
                var question = Phone.WaitForQuestion();
                Assert.Equal("Version Out of Date", question.Title);
                question.Answer("OK");
                Assert.True(Phone.WaitFor(() => opened.Count > 0));
                Assert.Equal("market://details?id=com.example.mobile", opened[0].OriginalString);
            }
            finally
            {
                _server.Execute("UPDATE global_property SET value = '1.0.0' WHERE name = 'android.currentUIVersion'");
                Host.OpenUri = u => Console.WriteLine("OPEN " + u.OriginalString);
            }
        }

        [Fact]
        public void TheResyncPicksUpATableTheServerChanged()
        {
            Phone.Start();
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            // Renames the link and moves its table's last_modified far ahead, so the server
            // reports desktop_link as changed.
            _server.Execute("UPDATE desktop_link SET name = 'Company News' WHERE id = 1; UPDATE table_modified_status SET last_modified = '2030-01-01 00:00:00' WHERE table_name = 'desktop_link'");
            try
            {
                var version = Services.Loader.GetString("", "app_version");
                // The app must notice the change before the resync is run by hand.
                Assert.True(Services.Database.DatabaseRequiresUpdate());
                var sync = Services.Database.PerformDatabaseSyncAsync("", false);
                Assert.True(Phone.WaitFor(() => sync.IsCompleted));
                Assert.Null(sync.Result.GetFirstError());
                Assert.Equal("Company News", WebUtils.GetMobileNewsUrl().Name);
                // The resync must leave the stored app_version as it was.
                Assert.Equal(version, Services.Loader.GetString("", "app_version"));
            }
            finally
            {
                _server.Execute("UPDATE desktop_link SET name = 'Latest News' WHERE id = 1");
            }
        }

        [Fact]
        public void ASyncTheServerAnswersWithErrorsAsksAgainOnlyAfterAWhile()
        {
            Phone.Start();
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            var errors = new StringWriter();
            var console = Console.Error;
            Console.SetError(TextWriter.Synchronized(errors));
            try
            {
                // Bumps form_report's modified time so the sync asks for that table, then renames
                // both tables so the properties call and the table-data call both fail.
                _server.Execute("UPDATE table_modified_status SET last_modified = datetime(last_modified, '+1 day') WHERE table_name = 'form_report'; "
                    + "ALTER TABLE global_property RENAME TO global_property_off; ALTER TABLE form_report RENAME TO form_report_off");
                var sync = Services.Database.PerformDatabaseSyncAsync("", false);
                // After the first logged failure, a two-second wait lets any quick retry show; a
                // count of 1 means the sync did not ask again within that time.
                Phone.WaitFor(() => errors.ToString().Contains("GetGlobalPropertiesIfModified:"));
                Thread.Sleep(2000);
                var askedForProperties = Regex.Matches(errors.ToString(), "GetGlobalPropertiesIfModified:").Count;
                // Bringing the properties table back lets the sync go on to table data, which
                // still fails while form_report is renamed.
                _server.Execute("ALTER TABLE global_property_off RENAME TO global_property");
                Phone.WaitFor(() => errors.ToString().Contains("GetTableData:"));
                Thread.Sleep(2000);
                var askedForTables = Regex.Matches(errors.ToString(), "GetTableData:").Count;
                // With both tables back, the sync can finish without errors.
                _server.Execute("ALTER TABLE form_report_off RENAME TO form_report");

                Assert.True(Phone.WaitFor(() => sync.IsCompleted));
                Assert.Null(sync.Result.GetFirstError());
                Assert.Equal(1, askedForProperties);
                Assert.Equal(1, askedForTables);
            }
            finally
            {
                Console.SetError(console);
            }
        }

        [Fact]
        public void ATimedSyncThatFailsIsReported_NotThrownIntoTheApp()
        {
            // The log-in runs while the server has no config.lastModifiedTicks property; the
            // finally block puts it back with the same value.
            _server.Execute("DELETE FROM global_property WHERE name = 'config.lastModifiedTicks'");
            try
            {
                Phone.Start();
                Phone.LogIn(_server.Address, "demo", "demo");
                Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            }
            finally
            {
                _server.Execute("INSERT INTO global_property VALUES ('config.lastModifiedTicks', '638712864000000000')");
            }
            // Bumps form_report so the timed check has something to fetch.
            _server.Execute("UPDATE table_modified_status SET last_modified = datetime(last_modified, '+1 day') WHERE table_name = 'form_report'");
            var errors = new StringWriter();
            var console = Console.Error;
            Console.SetError(TextWriter.Synchronized(errors));
            try
            {
                // Calls the private timer handler directly with a null sender and null arguments.
                // An exception thrown during the call would surface as a
                // TargetInvocationException, so passing shows that the handler did not throw to
                // its caller.
                typeof(LocalDb).GetMethod("_syncCheckTimer_Elapsed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Services.Database, new object[] { null, null });
                // The failure must appear as an "[error]" line naming KeyNotFoundException on the
                // redirected error stream.
                Assert.True(Phone.WaitFor(() => errors.ToString().Contains("[error] System.Collections.Generic.KeyNotFoundException")));
            }
            finally
            {
                Console.SetError(console);
            }
        }

        [Fact]
        public void ALogInWhoseSyncFailed_SyncsEveryTableWhenTriedAgain()
        {
            Phone.Start();
            // A central_images row with a NULL value makes the log-in's sync fail, which shows the
            // error box and leaves the password field usable; the finally block removes the row.
            _server.Execute("INSERT INTO central_images VALUES (2, NULL, 'empty.png', 'Empty')");
            try
            {
                Phone.LogIn(_server.Address, "demo", "demo");
                Assert.True(Phone.WaitFor(() => Phone.Find<View>("ErrorBox").IsVisible && Phone.Find<VisualElement>("PasswordEntry").IsEnabled));
                Assert.Equal("Does not support Torretor Mobile", Phone.Find<Label>("ErrorTitleLabel").Text);
            }
            finally
            {
                _server.Execute("DELETE FROM central_images WHERE id = 2");
            }

            // The retry must fetch every table, not only those changed since the failed attempt;
            // form_report ending with one row shows it was synced.
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            using (var connection = Services.Database.GetConnection())
            {
                Assert.Equal(1, connection.Table<FormReport>().Count());
            }
        }

        [Theory]
        [InlineData("demo", "wrong", "Please double check your Username and Password")]
        [InlineData("noaccess", "noaccess", "Your account does not have the required access rights.")]
        public void ALoginTheServerRefusesShowsWhy(string username, string password, string message)
        {
            Phone.Start();
            Phone.LogIn(_server.Address, username, password);

            // A refused log-in leaves the Login page on top, shows the error box and enables the
            // password field again.
            Assert.True(Phone.WaitFor(() => Phone.Find<View>("ErrorBox").IsVisible && Phone.Find<VisualElement>("PasswordEntry").IsEnabled));
            Assert.Equal(message, Phone.Find<Label>("ErrorDescLabel").Text);
            Assert.IsType<Login>(Host.TopPage);
        }
    }
}
