/*
 * Drives the app through Phone and Host as a user would, to check the Attachments view, file
 * downloads and thumbnails, the Work Logs views and photos added to a work log. Every test uses
 * the same Server, because xUnit shares one fixture across all tests in the class. Each test
 * starts the phone, logs in and opens a task from the task list with OpenTask. It then taps labels
 * found by their text, waiting with Phone.WaitFor after each step because the app loads and
 * navigates asynchronously. The tests that replace Host.OpenUri or rename files on the server put
 * them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.Attachments;
using Xamarin.Forms;
using Xunit;
using static Central.Mobile.Main.Tests.SignatureTests;

namespace Central.Mobile.Main.Tests
{
    public class AttachmentTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public AttachmentTests(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// Returns the first label whose text matches exactly, or null while none is shown, so it
        /// serves both as a wait condition and as a tap target.
        /// </summary>
        internal static Label Row(string text)
        {
            return Phone.Elements().OfType<Label>().FirstOrDefault(l => l.Text == text);
        }

        // The text under a title (a detail row's value).
        internal static string Under(string title)
        {
            // Takes the labels in element order: SkipWhile drops those before the title and
            // Skip(1) drops the title itself, so the next label's text comes back. For labels
            // "Attachments", "4" this gives "4"; it gives null if the title is absent or is the
            // last label.
            var labels = Phone.Elements().OfType<Label>().ToList();
            return labels.SkipWhile(l => l.Text != title).Skip(1).FirstOrDefault()?.Text;
        }

        /// <summary>
        /// Each step waits for the state the previous one leads to. The "Work Logs" row only
        /// appears once TokenDetail has filled in, so later lookups would find nothing if they ran
        /// before that.
        /// </summary>
        internal static void OpenTask(Server server, string row)
        {
            Phone.Start();
            Phone.LogIn(server.Address, "demo", "demo");
            Assert.True(Phone.WaitFor(() => Host.TopPage is Dashboard));
            Phone.Tap("TasksButton");
            Assert.True(Phone.WaitFor(() => Row(row) != null));
            Host.Tap(Row(row));
            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail && Row("Work Logs") != null));
        }

        [Fact]
        public void TheAttachmentsViewListsWhatTheUserMaySeeByCategory_WithThumbnails_AndOpensAFileOrALink()
        {
            var opened = new List<Uri>();
            // Records the URIs the app asks to open instead of printing them, so the test can read
            // the files behind them.
            Host.OpenUri = opened.Add;
            try
            {
                OpenTask(_server, "TSK1001: Replace air filter (Assigned)");
                // Waiting for the count ensures the task's attachments have loaded before the row
                // is tapped.
                Assert.True(Phone.WaitFor(() => Under("Attachments") == "4"));
                Host.Tap(Row("Attachments"));
                Assert.True(Phone.WaitFor(() => Host.TopPage is Attachments && Row("Photos") != null));
                // quote.txt is barred to this user, old-filter.png hidden; site-plan.txt is in two categories
                Assert.Equal(new[] { "Photos", "filter.png", "site-plan.txt", "Plans and Manuals", "https://help.example/manuals/ahu-1", "site-plan.txt" },
                    Phone.Elements().OfType<Label>().Select(l => l.Text));
                // Three Image elements must end up with a FileImageSource whose file exists on
                // disk; the wait allows for thumbnails arriving after the list itself.
                Assert.True(Phone.WaitFor(() => Phone.Elements().OfType<Image>().Count(i => i.Source is FileImageSource f && File.Exists(f.File)) == 3));

                Host.Tap(Row("filter.png"));
                Assert.True(Phone.WaitFor(() => opened.Count == 1));
                // The opened URI is a local file path, and its bytes must equal the
                // attachment_file data the server stores.
                Assert.Equal((byte[])_server.Scalar("SELECT data FROM attachment_file WHERE file_name = 'filter.png'"), File.ReadAllBytes(opened[0].OriginalString));
                Host.Tap(Row("https://help.example/manuals/ahu-1"));
                Assert.True(Phone.WaitFor(() => opened.Count == 2));
                // A link attachment is handed on as its URL instead of being downloaded.
                Assert.Equal("https://help.example/manuals/ahu-1", opened[1].OriginalString);

                // a download the cache still lists but whose file is gone is fetched again
                File.Delete(opened[0].OriginalString);
                Host.Tap(Row("filter.png"));
                Assert.True(Phone.WaitFor(() => opened.Count == 3));
                // The third open downloads the file again, and its bytes must again match the
                // server's data.
                Assert.Equal((byte[])_server.Scalar("SELECT data FROM attachment_file WHERE file_name = 'filter.png'"), File.ReadAllBytes(opened[2].OriginalString));
            }
            finally
            {
                // Puts back the same console-printing delegate that Host starts with.
                Host.OpenUri = u => Console.WriteLine("OPEN " + u.OriginalString);
            }
        }

        [Fact]
        public void AFileNamedWithAFolderDownloadsIntoTheCacheFolder_AndAThumbLoaderStartedAgainLoadsThumbnails()
        {
            var opened = new List<Uri>();
            Host.OpenUri = opened.Add;
            // The class shares this server, so the rename is undone in finally. Both the
            // attachment row and its stored file get the folder-prefixed name.
            _server.Execute("UPDATE attachment SET file_name = 'photos/filter.png' WHERE id = 1; UPDATE attachment_file SET file_name = 'photos/filter.png' WHERE file_name = 'filter.png'");
            try
            {
                OpenTask(_server, "TSK1001: Replace air filter (Assigned)");
                var page = (TokenDetail)Host.TopPage;
                // Builds an AttachmentView by hand on the open task's workflow object and page, so
                // the thumbnail loader can be driven directly. Initialise runs after the setters
                // and before GetAllAttachments reads the list.
                var view = new AttachmentView();
                view.SetWorkflowObject(page.GetWorkflowObject());
                view.SetViewContext(page);
                view.SetAttachmentFactory(new AttachmentFactory());
                view.Initialise();
                var attachment = view.GetAllAttachments().Select(a => a.Value).First(a => a.Name == "photos/filter.png");
                var loaded = false;
                // Starts and stops the loader, queues a load, then starts it again, to check that
                // a restarted loader still picks up work; the callback sets loaded.
                view.StartThumbLoader();
                view.StopThumbLoader();
                view.LoadThumbnailAsync(attachment, Path.Combine(App.DataFolder, "attachments", "1"), () => loaded = true);
                view.StartThumbLoader();
                try
                {
                    // Allows up to 10000 ms for the thumbnail. The loader is stopped in finally
                    // whether or not the wait succeeds.
                    Assert.True(Phone.WaitFor(() => loaded, 10000));
                }
                finally
                {
                    view.StopThumbLoader();
                }

                Host.Tap(Row("Attachments"));
                Assert.True(Phone.WaitFor(() => Host.TopPage is Attachments && Row("photos/filter.png") != null));
                Host.Tap(Row("photos/filter.png"));
                Assert.True(Phone.WaitFor(() => opened.Count == 1));
                // The folder part of the name is dropped, and the file lands directly in the
                // attachments cache folder as filter.png.
                Assert.Equal(Path.Combine(App.DataFolder, "attachments", "filter.png"), opened[0].OriginalString);
            }
            finally
            {
                _server.Execute("UPDATE attachment SET file_name = 'filter.png' WHERE id = 1; UPDATE attachment_file SET file_name = 'filter.png' WHERE file_name = 'photos/filter.png'");
                Host.OpenUri = u => Console.WriteLine("OPEN " + u.OriginalString);
            }
        }

        [Fact]
        public void TheWorkLogsViewListsTheTasksLogs_AndOpensOneReadOnlyWithItsSignature()
        {
            OpenTask(_server, "TSK1002: Inspect fire extinguishers (In Progress)");
            Host.Tap(Row("Work Logs"));
            Assert.True(Phone.WaitFor(() => Host.TopPage is WorkLogs && Phone.Elements().OfType<Label>().Any()));
            var row = Phone.Elements().OfType<Label>().First(l => l.Text.Contains("Checked level 1."));
            // A row reads as the date and time, the log text, and then the signer in parentheses.
            Assert.Equal("08/01/2025 9:00 AM: Checked level 1. (signed by Carol Customer)", row.Text);

            Host.Tap(row);
            Assert.True(Phone.WaitFor(() => Host.TopPage is WorkLogDetail && Row("Signed by Carol Customer") != null));
            Assert.Equal("45 Minutes", Under("Duration"));
            Assert.Equal("Checked level 1.", Under("Work Log"));
            // The signature is the page's only Image and comes from a stream.
            Assert.IsType<StreamImageSource>(Phone.Elements().OfType<Image>().Single().Source);
            Host.Tap(Row("Signed by Carol Customer"));
            Host.WaitIdle();
            // Tapping the signer's label leaves the read-only detail page on top.
            Assert.IsType<WorkLogDetail>(Host.TopPage);
        }

        [Fact]
        public void PhotosTakenAndChosenInAWorkLogAreUploadedWithIt_AndShownInTheTasksAttachments()
        {
            // Makes a temporary copy of filter.png's bytes under a unique name, so the file is a
            // real picture and its name can be found on the server later.
            var photo = Path.Combine(Path.GetTempPath(), $"meter-{Guid.NewGuid():N}.png");
            File.WriteAllBytes(photo, (byte[])_server.Scalar("SELECT data FROM attachment_file WHERE file_name = 'filter.png'"));
            // OpenWorkLog, Button and LogText come through the static import of SignatureTests.
            OpenWorkLog(_server, "TSK1002: Inspect fire extinguishers (In Progress)");
            Host.Tap(Button("Add Attachment - Camera Roll"));
            // Answering the Camera Roll question with the test assembly's path offers a file that
            // is not a picture, and the app answers with an alert.
            Phone.WaitForQuestion().Answer(typeof(AttachmentTests).Assembly.Location);
            Assert.Equal("The photo could not be added: it is not a picture.", Phone.WaitForQuestion().Message);
            // WaitForQuestion only returned the alert without answering it, so it is answered
            // through Host.Questions.
            Host.Questions[0].Answer("OK");
            Host.Tap(Button("Add Attachment - Take Photo"));
            Phone.WaitForQuestion().Answer(photo);
            // Each photo counts as new until the work log is saved.
            Assert.True(Phone.WaitFor(() => Under("Attachments") == "0 attached, 1 new"));
            Host.Tap(Button("Add Attachment - Camera Roll"));
            Phone.WaitForQuestion().Answer(photo);
            Assert.True(Phone.WaitFor(() => Under("Attachments") == "0 attached, 2 new"));
            // Both photos reach the server while the work log is still open, stored under token_id
            // 0.
            Assert.True(Phone.WaitFor(() => (long)_server.Scalar("SELECT COUNT(*) FROM attachment_file WHERE token_id = 0") == 2));
            Host.Type(LogText, "Photos of the gauges");
            Host.Tap(Button("Accept"));

            Assert.True(Phone.WaitFor(() => Host.TopPage is TokenDetail && Under("Attachments") == "2"));
            Host.Tap(Row("Attachments"));
            Assert.True(Phone.WaitFor(() => Host.TopPage is Attachments && Row("No Category") != null));
            // Skip(1) drops the "No Category" heading, leaving the two file names.
            var names = Phone.Elements().OfType<Label>().Skip(1).Select(l => l.Text).ToList();
            Assert.Equal(2, names.Count);
            Assert.Contains(Path.GetFileName(photo), names);
            // After Accept, the photo is stored under token 102 with the same bytes it was copied
            // from.
            Assert.Equal(1L, _server.Scalar($"SELECT COUNT(*) FROM attachment_file WHERE token_id = 102 AND file_name = '{Path.GetFileName(photo)}' "
                + "AND data = (SELECT data FROM attachment_file WHERE file_name = 'filter.png')"));
        }
    }
}
