/*
 * Test helpers that drive the app and its server. Phone starts a fresh App on the host's main
 * context with its own data folder, first ending the previous test's app and its timers. It finds
 * elements by StyleId in the top page's tree, types and taps through Host and polls until
 * conditions hold. Server runs a Central server for a test class and reads or writes its SQLite
 * data directly through the server's connection string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CentralServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Rg.Plugins.Popup.Services;
using Microsoft.Extensions.DependencyInjection;
using Xamarin.Forms;
using Xunit;

// The app keeps its services in statics: its tests run one at a time, each on the phone's main loop.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Central.Mobile.Main.Tests
{
    // Plays the user through the stand-in's host hooks, as the console host does.
    public static class Phone
    {
        public static string NewDataFolder()
        {
            // A new folder under the temp path for each call, so every start with no folder given
            // begins with no local data.
            return Path.Combine(Path.GetTempPath(), "torretor-test-" + Guid.NewGuid().ToString("N"));
        }

        public static App Start(string dataFolder = null)
        {
            // Answering leftover questions with null keeps the previous test's dialogs from
            // blocking this start.
            foreach (var question in Host.Questions)
            {
                question.Answer(null);
            }
            Host.WaitIdle();
            PopupNavigation.Instance.PopAllAsync();
            if (Application.Current is App previous)
            {
                Leave(previous);
            }
            // Awaits in the new app then resume on the host's main loop, which WaitIdle runs.
            SynchronizationContext.SetSynchronizationContext(Host.MainContext);
            // Set before the App is built, so its database goes in this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder ?? NewDataFolder());
            var app = new App();
            Host.Start(app);
            Host.WaitIdle();
            return app;
        }

        // Ends an earlier test's app as the phone ends its process: the timers of its services, pages and forms stop, and so does its
        // wait for the server (they would otherwise go on against the statics that the next app sets).
        private static void Leave(App app)
        {
            var owners = new List<object> { Services.Database, Services.Clock };
            owners.AddRange(app.MainPage.Navigation.NavigationStack);
            // ToList takes a copy of the forms before AddRange runs; adding to owners while a lazy
            // query still enumerates it would throw.
            owners.AddRange(owners.OfType<Ui.IViewElementContext>().Select(p => p.GetForm()).ToList());
            foreach (var owner in owners.Where(o => o != null))
            {
                // Only non-public instance fields declared on or inherited by the runtime type are
                // found, so a private timer field declared on a base class is missed. A null timer
                // field is skipped.
                foreach (var field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(System.Timers.Timer)))
                {
                    ((System.Timers.Timer)field.GetValue(owner))?.Dispose();
                }
            }
            // Sets the shared central instance back online.
            Services.CentralInstance.SetOnline(true);
        }

        public static IEnumerable<Element> Elements(Element element = null)
        {
            element ??= Host.TopPage;
            // Depth-first, each element before its children, starting at the top page unless a
            // root is given.
            return new[] { element }.Concat(Host.Children(element).SelectMany(Elements));
        }

        public static T Find<T>(string name) where T : Element
        {
            // First throws if no element of that type has the StyleId, which fails the test.
            return Elements().OfType<T>().First(e => e.StyleId == name);
        }

        public static void Type(string name, string text)
        {
            Host.Type(Find<InputView>(name), text);
            Host.WaitIdle();
        }

        public static void Tap(string name)
        {
            Host.Tap(Find<Element>(name));
            Host.WaitIdle();
        }

        public static Question WaitForQuestion()
        {
            Assert.True(WaitFor(() => Host.Questions.Count > 0), "no question was asked");
            // Returns the first pending question without removing it; answering it is up to the
            // caller.
            return Host.Questions[0];
        }

        public static bool WaitFor(Func<bool> condition, int ms = 30000)
        {
            // Polls until the condition holds or the time runs out, letting the main loop run
            // between checks; on timeout it returns false so that the caller's assertion fails.
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Host.WaitIdle(50, 200);
            }
            return true;
        }

        /// <summary>
        /// Does not wait for the result; callers wait for the Dashboard or for an error.
        /// </summary>
        public static void LogIn(string server, string username, string password)
        {
            Type("ServerEntry", server);
            Type("UsernameEntry", username);
            Type("PasswordEntry", password);
            Tap("LoginButton");
        }
    }

    // The Central server stand-in on a loopback port, new for each test class.
    public sealed class Server : IAsyncLifetime
    {
        private string _url;

        public WebApplication App { get; private set; }
        /// <summary>
        /// The host:port of the first URL, the form the login page's server field takes.
        /// </summary>
        public string Address => new Uri(App.Urls.First()).Authority;

        public async Task InitializeAsync()
        {
            App = await CentralServerProgram.Start().ConfigureAwait(false);
        }

        public async Task Stop()
        {
            // Keeps the URL so that StartAgain brings the server back on the same address.
            _url = App.Urls.First();
            await App.DisposeAsync().ConfigureAwait(false);
        }

        public async Task StartAgain()
        {
            App = await CentralServerProgram.Start(_url).ConfigureAwait(false);
        }

        public object Scalar(string sql)
        {
            // Opens a new connection for each call.
            using var connection = new SqliteConnection(App.Services.GetRequiredService<CentralServer.Central>().ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        // Rows of a server's data, cells joined by '|'.
        public static List<string> Rows(WebApplication app, string sql)
        {
            using var connection = new SqliteConnection(app.Services.GetRequiredService<CentralServer.Central>().ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
            {
                // Each cell is converted with the invariant culture and cells are joined with '|';
                // for example a row of 1 and 0 becomes "1|0", and a NULL cell becomes an empty
                // string.
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
            }
            return rows;
        }

        public List<string> Rows(string sql)
        {
            return Rows(App, sql);
        }

        public void Execute(string sql)
        {
            // Goes through the server's own Execute rather than a new connection, and accepts
            // several statements separated by semicolons.
            App.Services.GetRequiredService<CentralServer.Central>().Execute(sql);
        }

        public async Task DisposeAsync()
        {
            await App.DisposeAsync().ConfigureAwait(false);
        }
    }
}
