/*
 * UI tests that drive the mobile app through a phone host against a test server fixture, then
 * check the server's database. Each test logs in as demo, opens the work log form of the task, and
 * fills in checklist sections or asset inspections through the helpers. The helpers find controls
 * by label text or name and wait for the host to go idle after each action. xUnit builds a new
 * instance for each test, so the constructor's cleanup runs before every test, while the Server
 * fixture and its database are shared by all of them. Tests that change seed rows put them back in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Central.Mobile.Main.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xunit;

namespace Central.Mobile.Main.Tests
{
    // The checklists and asset inspections of TSK1050 (seed: task nature 13, AHU-1 and 11 extinguishers) in its work log form.
    public class ChecklistTests : IClassFixture<Server>
    {
        /// <summary>
        /// Tapped as a list entry, so it must equal the label text exactly, since Label matches
        /// whole text only.
        /// </summary>
        private const string Task = "TSK1050: Site safety inspection (In Progress)";
        private readonly Server _server;

        public ChecklistTests(Server server)
        {
            _server = server;
            // Responses go first because the subquery finds them through their detail rows.
            // Deleting details first would empty the subquery and leave those responses behind. It
            // clears both the task's own checklist details (item_ref 1050) and the inspection
            // details tied to token 150.
            _server.Execute("DELETE FROM survey_response WHERE survey_response_detail_id IN (SELECT id FROM survey_response_detail WHERE item_ref = 1050 "
                + "OR task_token_id = 150); DELETE FROM survey_response_detail WHERE item_ref = 1050 OR task_token_id = 150");
        }

        /// <summary>
        /// Returns the first label with exactly this text on the current screen, or null when there
        /// is none.
        /// </summary>
        private static Label Label(string text) => Phone.Elements().OfType<Label>().FirstOrDefault(l => l.Text == text);

        /// <summary>
        /// Searches only under the label's parent, so the control must sit in the same container as
        /// its caption. First throws when no control of type T is there.
        /// </summary>
        private static T Under<T>(string label) => Phone.Elements(Label(label).Parent).OfType<T>().First();

        private static bool Shown(string text)
        {
            // Walks from the label up through its ancestors, because a hidden container hides
            // everything in it even when the label's own IsVisible is true.
            for (Element e = Label(text); e != null; e = e.Parent)
            {
                if (e is VisualElement v && !v.IsVisible)
                {
                    return false;
                }
            }
            // A missing label skips the loop, so this check is what makes an absent question count
            // as not shown.
            return Label(text) != null;
        }

        private static void Tap(string text)
        {
            // Waits for either a label or a button with the text, and passes the text as the
            // failure message.
            Assert.True(Phone.WaitFor(() => Label(text) != null || Phone.Elements().OfType<Button>().Any(b => b.Text == text)), text);
            // Prefers the label when both a label and a button carry the same text.
            Host.Tap((Element)Label(text) ?? Phone.Elements().OfType<Button>().First(b => b.Text == text));
            Host.WaitIdle();
        }

        private static void Answer(string text)
        {
            // Answers the next dialog with the text, whether that is an action sheet choice, a
            // prompt's input or an alert button.
            Phone.WaitForQuestion().Answer(text);
            Host.WaitIdle();
        }

        private static void Pick(string title, string item)
        {
            var picker = Phone.Elements().OfType<Picker>().First(p => p.Title == title);
            // IndexOf gives -1 for an item not in the list, which clears the selection instead of
            // failing here.
            picker.SelectedIndex = picker.Items.IndexOf(item);
            Host.WaitIdle();
        }

        private static void Check(string label)
        {
            Under<CheckBox>(label).IsChecked = true;
            Host.WaitIdle();
        }

        private static void Type(string label, string text)
        {
            Host.Type(Under<InputView>(label), text);
            Host.WaitIdle();
        }

        private static void Open(CollectionView list, int index)
        {
            Host.Select(list, index);
            // Choosing a row of an inspections or history list opens a checklist section page.
            Assert.True(Phone.WaitFor(() => Host.TopPage is ChecklistSection));
        }

        private static void Back(int times = 1)
        {
            for (var i = 0; i < times; i++)
            {
                // Waiting for idle after each back lets the previous page settle before the next
                // step; AnswerRequired passes 2 to leave both the section and the checklist list.
                Host.Back();
                Host.WaitIdle();
            }
        }

        private void OpenWorkLog()
        {
            Phone.Start();
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            Phone.Tap("TasksButton");
            Tap(Task);
            Tap("Add Work Log");
            // The work log form counts as ready only once its Checklists entry is showing.
            Assert.True(Phone.WaitFor(() => Host.TopPage is FormPage && Label("Checklists") != null));
        }

        private static void OpenSection(string section)
        {
            Tap("Checklists");
            Tap(section);
            // A section page is titled with the section's name, which tells us the tap opened the
            // right section.
            Assert.True(Phone.WaitFor(() => Host.TopPage.Title == section));
        }

        // the required questions of the Site Safety checklist, then back to the work log
        private static void AnswerRequired(string hazards = "No")
        {
            OpenSection("Arrival");
            Check("Area made safe *");
            Pick("Hazards present? *", hazards);
            Back(2);
        }

        /// <summary>
        /// Gives the message of the first dialog raised by Accept, or null when the save went
        /// straight to the token detail page. Tests assert null for a successful save.
        /// </summary>
        private static string Save()
        {
            // Fills the work log text before accepting, so the checklists are what the save
            // checks.
            Type("Work Log", "Checked the site");
            Tap("Accept");
            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail || Host.Questions.Count > 0));
            return Host.Questions.FirstOrDefault()?.Message;
        }

        [Fact]
        public void EveryQuestionTypeAnswered_IsSavedWithTheWorkLog()
        {
            OpenWorkLog();
            OpenSection("Arrival");
            Check("Area made safe *");
            Pick("Hazards present? *", "Yes");
            Type("Describe the hazards *", "Loose cables");
            Host.Tap(Under<Button>("Hazard types"));
            Tap("Electrical");
            Check("Gloves");
            Check("Boots");
            Check("Power isolated");
            Host.Type(Phone.Elements().OfType<Entry>().First(e => e.Placeholder == "Note"), "Breaker off");
            Tap("Sign-off >");
            Host.Tap(Under<Button>("Site contact"));
            Answer("Carol");
            Answer("1");
            Host.Tap(Under<Button>("Contractor company"));
            Answer("Acme");
            Answer("1");
            Tap("Tap to sign");
            Answer("1");
            Host.Sign(Phone.Find<SignaturePadView>("SignaturePad"), new[] { new Point(10, 10), new Point(60, 40) });
            Phone.Tap("DoneButton");
            Assert.True(Phone.WaitFor(() => Label("Signed by Dana Demo") != null));
            Assert.NotNull(Label("Risk rating: Low"));
            Tap("Done >");
            Tap("Readings");
            Type("Equipment tag", "FE-RACK-3");
            Type("Units serviced", "12");
            Type("Pressure (kPa)", "250.5");
            Under<DatePicker>("Last service date").Date = new DateTime(2024, 6, 1);
            Under<TimePicker>("Time finished").Time = new TimeSpan(15, 30, 0);
            Under<DatePicker>("Next service due").Date = new DateTime(2025, 7, 1);
            Pick("Overall result", "Pass");
            Tap("Done >");
            Back();
            Assert.Null(Save());

            // Each row is question:option:text. Question 123 is compared only as length > 100,
            // which SQLite turns into 1, and dates are cut to their first 10 characters. The time
            // 15:30 appears as 930, which is 15 × 60 + 30 minutes.
            Assert.Equal(new[] { "102:1:", "103:1031:Yes", "104:0:Loose cables", "105:0:321", "106:1061:Gloves", "106:1063:Boots", "107:1:Breaker off",
                "121:0:4", "122:0:1", "123:0:1", "201:0:FE-RACK-3", "202:0:12", "203:0:250.5", "204:0:2024-06-01", "205:0:930", "206:0:2025-07-01", "207:1:Pass" },
                _server.Rows("SELECT r.question_id || ':' || r.option_id || ':' || CASE WHEN r.question_id = 123 THEN length(r.text_response) > 100 "
                + "WHEN r.question_id IN (204, 206) THEN substr(r.datetime_response, 1, 10) ELSE r.text_response END FROM survey_response r "
                + "JOIN survey_response_detail d ON d.id = r.survey_response_detail_id WHERE d.item_ref = 1050 AND d.workflow = 'Tasks' ORDER BY r.question_id, r.option_id"));
        }

        [Fact]
        public void InspectionsFoundByAScan_MarkedFailedAndPassed_GoToTheAssetsOnSave()
        {
            OpenWorkLog();
            AnswerRequired();
            Tap("Inspections");
            Phone.Tap("BarcodeImage");
            // The scanned code is answered through the dialog, and the list then narrows to the
            // one matching extinguisher.
            Answer("FE-7");
            var list = Phone.Find<CollectionView>("InspectionsList");
            Assert.Single(list.ItemsSource.Cast<object>());
            Open(list, 0);
            Pick("Result *", "Fail");
            Type("Fault found", "Hose cracked");
            Back();
            Assert.NotNull(Label("Fail"));
            // Closing the search brings back the full inspection list, which is split across
            // pages.
            Phone.Tap("CloseSearchImage");
            Assert.Equal("Page 1/2", Phone.Find<Label>("PageLabel").Text);
            Phone.Tap("NextPage");
            // After moving to the next page, the item's Fail result is still there, so results
            // survive paging.
            Assert.Equal("Fail", ((Ui.Checklists.AssetInspection)list.ItemsSource.Cast<object>().Last()).InspectionResult);
            Phone.Tap("PrevPage");
            Open(list, 0);
            Pick("Result *", "Pass");
            Back();
            // With the result changed to Pass, the Failed Only filter leaves just one row, and it
            // must be FE-7.
            Host.Tap(Phone.Find<View>("FilterButton"));
            Answer("Failed Only");
            Assert.Equal("Fire extinguisher FE-7", ((Ui.Checklists.AssetInspection)list.ItemsSource.Cast<object>().Single()).AssetName);
            Back();
            Assert.Null(Save());

            Assert.Equal(new[] { "1|1", "2|2" }, _server.Rows("SELECT item_ref, inspection_result FROM survey_response_detail WHERE task_token_id = 150 AND item_ref < 3 ORDER BY item_ref"));
            // The fault text is stored as an answer to question 302 on the inspection's detail
            // row, not on the task's checklist.
            Assert.Equal(new[] { "Hose cracked" }, _server.Rows("SELECT r.text_response FROM survey_response r JOIN survey_response_detail d ON d.id = r.survey_response_detail_id "
                + "WHERE d.task_token_id = 150 AND r.question_id = 302"));
        }

        [Fact]
        public void AnAssetsInspectionHistory_ShowsAPastInspectionReadOnly()
        {
            // Opens the task without starting a work log, since history is reached from the
            // asset's page.
            Phone.Start();
            Phone.LogIn(_server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            Phone.Tap("TasksButton");
            Tap(Task);
            Tap("AST1: Air handler AHU-1 (In Service)");
            Tap("Inspection History");
            Assert.True(Phone.WaitFor(() => Host.TopPage is AssetInspectionHistory));
            var list = Phone.Find<CollectionView>("InspectionHistoryList");
            var past = list.ItemsSource.Cast<AssetInspectionHistory.Inspection>().ToList();
            Assert.Equal("HVAC Inspection Fail", past[0].ChecklistName + " " + past[0].InspectionResult);
            Open(list, 0);
            var result = Phone.Elements().OfType<Picker>().First(p => p.Title == "Result *");
            var filter = Phone.Elements().OfType<Picker>().First(p => p.Title == "Filter condition");
            // Checks both pickers of the past inspection show their stored choices, and the
            // disabled Result picker shows the page is read only.
            Assert.Equal(("Fail", "Dirty"), (result.Items[result.SelectedIndex], filter.Items[filter.SelectedIndex]));
            Assert.False(result.IsEnabled);
        }

        [Fact]
        public void AConditionalQuestion_ShowsWhileItsConditionIsChosen()
        {
            OpenWorkLog();
            OpenSection("Arrival");
            // The hazards question starts hidden and follows each change of its condition, both
            // ways.
            Assert.False(Shown("Describe the hazards *"));
            Pick("Hazards present? *", "Yes");
            Assert.True(Shown("Describe the hazards *"));
            Pick("Hazards present? *", "No");
            Assert.False(Shown("Describe the hazards *"));
        }

        // the server's checklists with gaps: a task's required link and an asset's inspection link to a checklist that the device doesn't
        // have, and a question with no conditional group
        [Fact]
        public void LinksToAnUnknownChecklistArePassedOver_AQuestionWithNoGroupShows_AndTheTaskCompletes()
        {
            // Links 5 and 6 point to checklist 99, which the device doesn't have. Question 101
            // loses its conditional group, so Site conditions must show with no condition.
            _server.Execute("INSERT INTO survey_link VALUES (5, 'Tasks', 13, 99, 1, 'worklog', 'Extra_required', '', 5, 'always', 1, 1, 0, 0, 0, 0), "
                + "(6, 'AssetManagement', 1, 99, 0, 'worklog', 'Inspections', '', 6, 'always', 1, 1, 0, 13, 0, 0); "
                + "UPDATE survey_question SET conditional_group_id = NULL WHERE id = 101");
            try
            {
                OpenWorkLog();
                OpenSection("Arrival");
                Assert.True(Shown("Site conditions"));
                Back(2);
                AnswerRequired();
                Pick("Status", "Complete");
                Assert.Null(Save());
                // Setting the status to Complete and saving moves the token to Closed on the
                // server.
                Assert.Equal("Closed", _server.Scalar("SELECT currentPlace FROM tokens WHERE tokenId = 150"));
            }
            finally
            {
                // The shared fixture keeps these rows for later tests, so the links, the
                // question's group, the token's place and its transition log entry are restored
                // here.
                _server.Execute("DELETE FROM survey_link WHERE id IN (5, 6); UPDATE survey_question SET conditional_group_id = 0 WHERE id = 101; "
                    + "UPDATE tokens SET currentPlace = 'InProgress' WHERE tokenId = 150; DELETE FROM transition_log WHERE tokenId = 150 AND transition = 'Complete'");
            }
        }

        // the descriptors of page elements that have no subcontext
        [Fact]
        public void DescriptorsOfOneIdWithoutASubcontext_AreOneKey()
        {
            // Two descriptors with the same id and no subcontext must compare equal and hash
            // alike, so the set keeps one.
            Assert.Single(new HashSet<ViewDescriptor> { new ViewDescriptor(102, "checklist"), new ViewDescriptor(102, "checklist") });
        }

        [Fact]
        public void ARequiredQuestionUnanswered_IsNamedOnSave_UnlessItIsHidden()
        {
            OpenWorkLog();
            AnswerRequired("Yes");
            // Answering Yes makes the hazards description required. The message names its
            // checklist, section and question, with the " *" marker dropped.
            Assert.Equal("Required checklist not filled out.\nChecklist: Site Safety\nSection: Arrival\nQuestion: Describe the hazards", Save());
            // Dismissing the alert leaves the form open so the answer can be changed.
            Answer("OK");
            OpenSection("Arrival");
            // Choosing No hides the required question, and a hidden question no longer blocks the
            // save.
            Pick("Hazards present? *", "No");
            Back(2);
            Assert.Null(Save());
        }

        [Fact]
        public void AOnceChecklistKeepsItsAnswers_AnAlwaysOneStartsAnewEachWorkLog()
        {
            // Seeds answers from an earlier work log: a Readings tag of TAG-9 and a checked Area
            // made safe. Only the first must reappear in the new work log.
            _server.Execute("INSERT INTO survey_response_detail VALUES (11, 2, 1050, 'Tasks', 1, 'worklog', 0, 0, 0, '2025-01-11 10:00:00', '2025-01-11 10:00:00'), "
                + "(12, 1, 1050, 'Tasks', 1, 'worklog', 0, 0, 99, '2025-01-11 10:00:00', '2025-01-11 10:00:00'); INSERT INTO survey_response VALUES "
                + "(11, 2, 21, 201, 0, 1050, 'Tasks', 'TAG-9', 0, '1753-01-01 00:00:00'), (12, 1, 11, 102, 1, 1050, 'Tasks', '', 0, '1753-01-01 00:00:00')");
            OpenWorkLog();
            OpenSection("Readings");
            Assert.Equal("TAG-9", Under<Entry>("Equipment tag").Text);
            Back(2);
            OpenSection("Arrival");
            Assert.False(Under<CheckBox>("Area made safe *").IsChecked);
        }

        [Fact]
        public void AnswersAndInspections_AreKeptThroughSuspendAndResume()
        {
            OpenWorkLog();
            AnswerRequired("Yes");
            OpenSection("Arrival");
            Type("Describe the hazards *", "Wet floor");
            Back(2);
            Tap("Inspections");
            Open(Phone.Find<CollectionView>("InspectionsList"), 0);
            Pick("Result *", "Rectified");
            Back(2);
            var form = Host.TopPage;
            Host.Sleep();
            Host.Resume();
            // Resuming builds a new form page, so the answers checked below must come from saved
            // state, not from the old page.
            Assert.True(Phone.WaitFor(() => Host.TopPage is FormPage && Host.TopPage != form));
            Tap("Inspections");
            Assert.NotNull(Label("Rectified"));
            Back();
            OpenSection("Arrival");
            Assert.Equal("Wet floor", Under<InputView>("Describe the hazards *").Text);
            Back(2);
            Assert.Null(Save());
            // Only the inspection marked Rectified ends up with a result on the server.
            Assert.Equal(new[] { "1|4" }, _server.Rows("SELECT item_ref, inspection_result FROM survey_response_detail WHERE task_token_id = 150 AND inspection_result > 0"));
        }
    }
}
