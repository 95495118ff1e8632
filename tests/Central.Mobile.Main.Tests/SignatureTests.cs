/*
 * Tests signing from a work log form and from a checklist's signature question, with helpers
 * imported statically from AttachmentTests. OpenWorkLog opens a task's work log form and waits for
 * its Accept button. Sign taps a signature row, goes through the terms and name choice, draws on
 * the pad and waits to return to the page it started from. Results are read back from the server's
 * task_work_log and survey_response tables.
 */
using System.Linq;
using Central.Mobile.Main.Forms;
using SignaturePad.Forms;
using Xamarin.Forms;
using Xunit;
using static Central.Mobile.Main.Tests.AttachmentTests;

namespace Central.Mobile.Main.Tests
{
    public class SignatureTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public SignatureTests(Server server)
        {
            _server = server;
        }

        internal static Button Button(string text)
        {
            // Returns null when no such button is shown, so callers can wait for it to appear.
            return Phone.Elements().OfType<Button>().FirstOrDefault(b => b.Text == text);
        }

        /// <summary>
        /// The first Editor on the top page; the test treats it as the work log's text.
        /// </summary>
        internal static Editor LogText => Phone.Elements().OfType<Editor>().First();

        internal static void OpenWorkLog(Server server, string task)
        {
            OpenTask(server, task);
            Host.Tap(Button("Add Work Log"));
            Assert.True(Phone.WaitFor(() => Host.TopPage is FormPage && Button("Accept") != null));
        }

        // Taps the signature element, accepts the terms where they are shown, picks the name (or types it after "Other"), draws and taps Done.
        private static void Sign(string element, string name, bool terms)
        {
            // Remembered so the wait at the end can require a return to this same page.
            var from = Host.TopPage;
            Host.Tap(Row(element));
            Assert.True(Phone.WaitFor(() => Host.TopPage is Signature));
            // Checked both ways: the terms view must be hidden when terms is false.
            Assert.Equal(terms, Phone.Find<WebView>("TOSWebView").IsVisible);
            if (terms)
            {
                Assert.EndsWith("/tos", ((UrlWebViewSource)Phone.Find<WebView>("TOSWebView").Source).Url);
                Phone.Tap("AcceptButton");
            }
            var sheet = Phone.WaitForQuestion();
            Assert.Equal(new[] { "Dana Demo", "Carol Customer", "Other" }, sheet.Options.Where(o => o != "Cancel"));
            // A name that is not listed is chosen through "Other" and then typed as the answer to
            // the next question.
            sheet.Answer(sheet.Options.Contains(name) ? name : "Other");
            if (!sheet.Options.Contains(name))
            {
                Phone.WaitForQuestion().Answer(name);
            }
            Assert.True(Phone.WaitFor(() => Phone.Find<SignaturePadView>("SignaturePad").IsVisible));
            // Three points form a stroke, so the pad holds a drawn signature before Done is
            // tapped.
            Host.Sign(Phone.Find<SignaturePadView>("SignaturePad"), new[] { new Point(10, 10), new Point(120, 60), new Point(300, 20) });
            Phone.Tap("DoneButton");
            // Signing is finished only when the original page is back on top and shows a "Signed
            // by" row with the name.
            Assert.True(Phone.WaitFor(() => Host.TopPage == from && Row("Signed by " + name) != null));
        }

        [Fact]
        public void AWorkLogSignedAfterTheTermsByAContactOfTheTask_IsSavedWithTheSignature()
        {
            OpenWorkLog(_server, "TSK1002: Inspect fire extinguishers (In Progress)");
            Sign("Customer Signature", "Carol Customer", true);
            Host.Type(LogText, "Signed off on site");
            Host.Tap(Button("Accept"));

            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail));
            // The query yields the signer's name and 1 when more than 100 bytes of signature were
            // stored.
            Assert.Equal("Carol Customer|1", _server.Scalar("SELECT signature_of || '|' || (length(signature) > 100) FROM task_work_log WHERE log_plain = 'Signed off on site'"));
        }

        [Fact]
        public void WhenTheServerSaysSo_SigningLocksTheWorkLog()
        {
            // With this property true, signing locks the work log; the finally block sets it back
            // to false.
            _server.Execute("UPDATE global_property SET value = 'true' WHERE name = 'mobile.lockWorkLogWhenSigned'");
            try
            {
                OpenWorkLog(_server, "TSK1050: Site safety inspection (In Progress)");
                Assert.True(LogText.IsEnabled);
                Sign("Customer Signature", "Dana Demo", true);
                Assert.False(LogText.IsEnabled);
                // The first two date pickers must also be locked.
                Assert.All(Phone.Elements().OfType<DatePicker>().Take(2), d => Assert.False(d.IsEnabled));

                Host.Tap(Row("Checklists"));
                Assert.True(Phone.WaitFor(() => Host.TopPage is TaskChecklists && Button("Sign-off") != null));
                Host.Tap(Button("Sign-off"));
                Assert.True(Phone.WaitFor(() => Host.TopPage is ChecklistSection { Title: "Sign-off" }));
                // On the locked work log, tapping the checklist's signature row must not open the
                // Signature page.
                Host.Tap(Row("Supervisor signature"));
                Host.WaitIdle();
                Assert.IsType<ChecklistSection>(Host.TopPage);
            }
            finally
            {
                _server.Execute("UPDATE global_property SET value = 'false' WHERE name = 'mobile.lockWorkLogWhenSigned'");
            }
        }

        [Fact]
        public void ASignatureQuestionOfAChecklist_SignedByANameTyped_IsSavedAsItsAnswer()
        {
            OpenWorkLog(_server, "TSK1050: Site safety inspection (In Progress)");
            // Waits until the Checklists row shows 2 before opening it.
            Assert.True(Phone.WaitFor(() => Under("Checklists") == "2"));
            Host.Tap(Row("Checklists"));
            Assert.True(Phone.WaitFor(() => Host.TopPage is TaskChecklists && Button("Arrival") != null));
            Host.Tap(Button("Arrival"));
            Assert.True(Phone.WaitFor(() => Host.TopPage is ChecklistSection { Title: "Arrival" }));
            Phone.Elements().OfType<CheckBox>().First().IsChecked = true;
            var hazards = Phone.Elements().OfType<Picker>().First();
            hazards.SelectedIndex = hazards.Items.IndexOf("No");
            Host.Tap(Button("Sign-off >"));
            Assert.True(Phone.WaitFor(() => Host.TopPage is ChecklistSection { Title: "Sign-off" }));
            // This name is not in the list, so Sign types it after "Other"; this section shows no
            // terms.
            Sign("Supervisor signature", "Sam Supervisor", false);
            Host.Tap(Button("Done >"));
            Assert.True(Phone.WaitFor(() => Host.TopPage is TaskChecklists));
            Host.Tap(Button("Sign-off"));
            // Coming back to the section shows the question as Signed.
            Assert.True(Phone.WaitFor(() => Host.TopPage is ChecklistSection { Title: "Sign-off" } && Under("Supervisor signature") == "Signed"));
            Host.Back();
            Host.WaitIdle();
            Host.Back();
            Assert.True(Phone.WaitFor(() => Host.TopPage is FormPage));
            Host.Type(LogText, "Plant room checked");
            Host.Tap(Button("Accept"));

            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail));
            // SQLite returns the comparison as a 64-bit integer, hence 1L; it is 1 when the stored
            // answer is longer than 100 characters.
            Assert.Equal(1L, _server.Scalar("SELECT length(text_response) > 100 FROM survey_response WHERE question_id = 123"));
        }
    }
}
