/*
 * Drives the task worklist, token detail, search and transition loading against a shared Server
 * fixture, using the same Phone and Host helpers. LogIn starts the app and waits for the
 * Dashboard, and Row finds a label by its exact text. The tests rely on the seeded tasks: TSK1001
 * is Assigned, TSK1002 is In Progress, and TSK1003 and TSK1004 are not in this user's task list.
 * Tests that redirect Host.OpenUri or stop the server put that back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui;
using Xamarin.Forms;
using Xunit;

namespace Central.Mobile.Main.Tests
{
    public class WorklistTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public WorklistTests(Server server)
        {
            _server = server;
        }

        private static Label Row(string text)
        {
            // Returns null when no label matches, so it can be polled inside WaitFor.
            return Phone.Elements().OfType<Label>().FirstOrDefault(l => l.Text == text);
        }

        private void LogIn()
        {
            Phone.Start();
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
        }

        [Fact]
        public void MyTasksListsTheUsersOpenTasks_AndATransitionWithoutAFormMovesTheTask()
        {
            LogIn();
            Phone.Tap("TasksButton");
            Assert.True(Phone.WaitFor(() => Row("TSK1001: Replace air filter (Assigned)") != null));
            Assert.NotNull(Row("TSK1002: Inspect fire extinguishers (In Progress)"));
            // Only the user's open tasks are listed, so neither of the other two tasks may appear.
            Assert.DoesNotContain(Phone.Elements().OfType<Label>(), l => l.Text.StartsWith("TSK1003") || l.Text.StartsWith("TSK1004"));

            Host.Tap(Row("TSK1001: Replace air filter (Assigned)"));
            // Start Work is a transition with no form, so tapping it should move the task straight
            // away.
            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail && Phone.Elements().OfType<Button>().Any(b => b.Text == "Start Work")));
            Host.Tap(Phone.Elements().OfType<Button>().First(b => b.Text == "Start Work"));
            Assert.True(Phone.WaitFor(() => Row("State: In Progress") != null));

            Host.Back();
            // Going back must show the list refreshed with the task's new state.
            Assert.True(Phone.WaitFor(() => Row("TSK1001: Replace air filter (In Progress)") != null));

            Host.Back();
            Phone.Tap("TasksButton");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Worklist));
            // Reopening the list shows the order picker set to Perform Date.
            Assert.Equal("Perform Date", Phone.Elements().OfType<Picker>().Single().SelectedItem);
        }

        [Fact]
        public void ATaskShowsItsDetails_AndEmailPhoneAndSubTaskOpenWhatTheyPointAt()
        {
            var opened = new List<Uri>();
            // Opened URIs are recorded instead of launched; the finally block puts back a handler
            // that only writes them to the console.
            Host.OpenUri = opened.Add;
            try
            {
                LogIn();
                Phone.Tap("TasksButton");
                Assert.True(Phone.WaitFor(() => Row("TSK1002: Inspect fire extinguishers (In Progress)") != null));
                Host.Tap(Row("TSK1002: Inspect fire extinguishers (In Progress)"));
                Assert.True(Phone.WaitFor(() => Row("carol@acme.example") != null && Row("1 Main Street, Sydney NSW 2000") != null));

                Host.Tap(Row("carol@acme.example"));
                Host.Tap(Row("02 9000 0004"));
                Assert.True(Phone.WaitFor(() => opened.Count == 2));
                // The email link carries an empty subject and body, and the phone link keeps only
                // the digits of the displayed number.
                Assert.Equal("mailto:carol@acme.example?subject=&body=", opened[0].OriginalString);
                Assert.Equal("tel:0290000004", opened[1].OriginalString);

                Host.Tap(Row("TSK1001: Replace air filter (Assigned)"));
                // Tapping the sub-task row opens that task, whose page title has no state suffix.
                Assert.True(Phone.WaitFor(() => Host.TopPage.Title == "TSK1001: Replace air filter"));
            }
            finally
            {
                Host.OpenUri = u => Console.WriteLine("OPEN " + u.OriginalString);
            }
        }

        [Fact]
        public void AnOrderPickedWhileTheListStillLoadsIsShownOnceItHasLoaded()
        {
            LogIn();
            // The worklist is built directly and its order is changed right away, before its items
            // have loaded.
            var worklist = new Worklist(new Dashboard.WorklistArgs { WorkflowId = "Tasks" });
            var order = Phone.Elements(worklist).OfType<Picker>().Single();
            order.SelectedIndex = order.Items.IndexOf("State");
            // The State label appears only if the order picked during loading is applied once the
            // items arrive.
            Assert.True(Phone.WaitFor(() => Phone.Elements(worklist).OfType<Label>().Any(l => l.Text == "InProgress")));
        }

        [Fact]
        public void TransitionsTheServerKeepsRefusingAreAskedForAFewTimes_ThenGivenUp()
        {
            LogIn();
            // Token 999 is loaded on a thread pool task so the test can give up after ten seconds
            // instead of hanging on repeated refused requests.
            var load = Task.Run(() => new TransitionLoader().LoadTransitions(Services.WorkflowObjectFactory.GetNewFromTokenId(999, "Tasks")));
            var ended = load.Wait(10000);
            if (!ended)
            {
                // If the loader is still running, the instance is switched offline before the
                // assertion fails.
                Services.CentralInstance.SetOnline(false);
            }
            Assert.True(ended);
            // A false result means the loader gave up after its retries.
            Assert.False(load.Result);
        }

        [Fact]
        public void SearchShowsNothingUntilAFilterIsTyped_ThenTheTokensWhoseNameMatches()
        {
            LogIn();
            Host.Tap(Phone.Find<View>("SearchButton"));
            // The search button first asks which workflow to search; answering Tasks opens the
            // search page.
            Phone.WaitForQuestion().Answer("Tasks");
            Assert.True(Phone.WaitFor(() => Row("Type to search") != null));

            Host.Type(Phone.Elements().OfType<Entry>().First(), "extinguish");
            Assert.True(Phone.WaitFor(() => Row("TSK1002: Inspect fire extinguishers (In Progress)") != null));
            Assert.Null(Row("TSK1001: Replace air filter (Assigned)"));
        }
    
        [Fact]
        public void AWorklistOfSomeStatesListsTheTasksInThem_OrThoseNotInThem()
        {
            LogIn();
            var states = new[] { "Assigned", "Closed" };
            // The same state list is passed as the states to include here and as the states to
            // exclude in the next line.
            var inStates = new WorklistWorkflowObjectGroupSource("Tasks", false, 200, false, WorklistWorkflowObjectGroupSource.UnfilteredReturnType.Full, "", states, null);
            var notInStates = new WorklistWorkflowObjectGroupSource("Tasks", false, 200, false, WorklistWorkflowObjectGroupSource.UnfilteredReturnType.Full, "", null, states);

            // Objects are compared by token id: 103 and 104 are in the chosen states, and 102 is
            // not.
            var listed = inStates.GetList(null).Objects.Select(o => o.GetTokenId()).ToList();
            Assert.Contains(103, listed);
            Assert.Contains(104, listed);
            Assert.DoesNotContain(102, listed);
            listed = notInStates.GetList(null).Objects.Select(o => o.GetTokenId()).ToList();
            Assert.Contains(102, listed);
            Assert.DoesNotContain(103, listed);
            Assert.DoesNotContain(104, listed);
        }

        [Fact]
        public async Task ATokenOpenedWhileTheServerIsDownShowsTheOfflineNotice_UntilTheServerIsBack()
        {
            LogIn();
            Phone.Tap("TasksButton");
            Assert.True(Phone.WaitFor(() => Row("TSK1002: Inspect fire extinguishers (In Progress)") != null));
            // The server is stopped after the list has loaded, so only opening the task meets the
            // outage.
            await _server.Stop();
            try
            {
                Host.Tap(Row("TSK1002: Inspect fire extinguishers (In Progress)"));
                Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail && Host.TopPage.ToolbarItems.Any(t => t.Text == "Offline")));
            }
            finally
            {
                await _server.StartAgain();
            }
            // Once the server is back the Offline item must go away without leaving the page.
            Assert.True(Phone.WaitFor(() => !Host.TopPage.ToolbarItems.Any(t => t.Text == "Offline")));
        }
    }
}
