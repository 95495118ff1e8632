/*
 * Builds a scrolling list of a token's attachments, grouped under bold category labels sorted by
 * category name, with each row showing a 48×48 thumbnail beside a tappable name. SetWorkflowObject
 * and SetViewContext feed the shared AttachmentView, so they must come before Initialise.
 * Initialise loads that view on a background thread and then builds the rows. Thumbnail loads for
 * stored attachments are queued once per attachment and, when done, set the source of every image
 * showing it. The loader stops once the page leaves the navigation stack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.Attachments;
using Xamarin.Forms;

namespace Central.Mobile.Main.Forms
{
    // The "attachments" custom view: a token's attachments (AttachmentView) under their categories, with thumbnails; a tap opens one.
    public class Attachments : ContentPage, ICustomView
    {
        // Where downloads and thumbnails go (the temp-file cache, TempFileManager, keeps track of them).
        private static string CacheFolder => Path.Combine(App.DataFolder, "attachments");

        private readonly AttachmentView _view = new AttachmentView();
        private readonly StackLayout _rows = new StackLayout();
        private IViewElementContext _context;

        public Attachments()
        {
            Title = "Attachments";
            Content = new ScrollView { Content = _rows };
            _view.SetAttachmentFactory(new AttachmentFactory());
            Disappearing += (s, e) =>
            {
                // Disappearing also fires when a page is pushed on top, so the loader is stopped
                // only after this page itself has been popped.
                if (!Navigation.NavigationStack.Contains(this))
                {
                    _view.StopThumbLoader();
                }
            };
        }

        public void SetWorkflowObject(IWorkflowObject workflowObj) => _view.SetWorkflowObject(workflowObj);

        public void SetViewContext(IViewElementContext viewContext)
        {
            _context = viewContext;
            _view.SetViewContext(viewContext);
        }

        public IViewElementContext GetViewContext() => _context;

        public async Task Initialise()
        {
            IsBusy = true;
            await Task.Run(() => _view.Initialise());
            var names = _view.GetCategoryNames();
            var images = new Dictionary<Attachment, List<Image>>();
            // Every category key must have an entry in names, or the indexer throws.
            foreach (var category in _view.GetAttachments().OrderBy(c => names[c.Key]))
            {
                _rows.Children.Add(new Label { Text = names[category.Key], FontAttributes = FontAttributes.Bold });
                foreach (var attachment in category.Value)
                {
                    var image = new Image { WidthRequest = 48, HeightRequest = 48, Source = attachment.ThumbLocation };
                    var name = new Label { Text = attachment.Name };
                    name.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await Open(attachment)) });
                    _rows.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, Children = { image, name } });
                    // An attachment listed under several categories gets one thumbnail request,
                    // and the callback updates all of its images through the shared list.
                    if (!images.TryGetValue(attachment, out var shown))
                    {
                        images[attachment] = shown = new List<Image>();
                        // URL attachments and new ones have no stored thumbnail to fetch, so they
                        // keep their current ThumbLocation.
                        if (!attachment.IsURL && !attachment.New)
                        {
                            // The thumbnail is cached under the row's id; the callback moves to
                            // the main thread because it changes image sources.
                            _view.LoadThumbnailAsync(attachment, Path.Combine(CacheFolder, attachment.Row["id"].ToString()),
                                () => Device.BeginInvokeOnMainThread(() => shown.ForEach(i => i.Source = attachment.ThumbLocation)));
                        }
                    }
                    shown.Add(image);
                }
            }
            // The dictionary holds distinct attachments, so zero means no category held any.
            if (images.Count == 0)
            {
                _rows.Children.Add(new Label { Text = "No attachments" });
            }
            _view.StartThumbLoader();
            IsBusy = false;
        }

        private async Task Open(Attachment attachment)
        {
            // A URL opens its Name as the URI, and a new attachment opens its local file; neither
            // is downloaded.
            if (attachment.IsURL || attachment.New)
            {
                Device.OpenUri(new Uri(attachment.IsURL ? attachment.Name : attachment.LocalLocation));
                return;
            }
            // Stored attachments download into the cache under the file-name part of Name, then
            // open; a failure shows an alert instead.
            await _view.DownloadAttachment(attachment, () => Device.BeginInvokeOnMainThread(() => Device.OpenUri(new Uri(attachment.LocalLocation))),
                () => Device.BeginInvokeOnMainThread(async () => await DisplayAlert("Attachments", "Unable to download " + attachment.Name + ".", "OK")),
                Path.Combine(CacheFolder, Path.GetFileName(attachment.Name)));
        }
    }
}
