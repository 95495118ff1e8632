/*
 * Builds and serves the attachments a user may see for one workflow object, grouped by category
 * id. After the context, workflow object and factory setters have run, Initialise reads the
 * attachment, attachment_type and attachment_access_right tables, resolves category names, applies
 * per-person access rights and adds newly attached local files from the view's persistent data,
 * filling Attachments. Read-only views of that dictionary are built on first request and cached.
 * Thumbnails are fetched by closures that LoadThumbnailAsync queues and ThumbLoader runs one at a
 * time on a background task. DownloadAttachment fetches full files and reuses cached temp files.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.Attachments;
using Central.Mobile.Main.Webservices.Data;


namespace Central.Mobile.Main.Ui {

    public class AttachmentView {
        /// <summary>
        /// Category key for attachments left with no known category; Initialise maps it to the name
        /// "No Category".
        /// </summary>
        private const int NO_CATEGORY_VALUE = int.MinValue;

        /// <summary>
        /// Only the name of None is used here: an access_level string equal to "None" denies
        /// access, and any other string grants it.
        /// </summary>
        public enum AccessType : int
        {
            None = 0,
            List = 1,
            View = 2,
            Update = 3,
            Remove = 4,
            Delete = 5
        }

        /// <summary>
        /// These three fields must be set through their setters before Initialise, which
        /// dereferences the context and workflow object and uses the factory for every attachment
        /// it adds.
        /// </summary>
        private IViewElementContext _viewContext;
        private IWorkflowObject _workflowObject;
        private AttachmentFactory _attachmentFactory;
        
        /// <summary>
        /// Maps each category id to the attachments in it; one Attachment instance appears in the
        /// list of every category it carries.
        /// </summary>
        public Dictionary<int, List<Attachment>> Attachments { get; set; } = new Dictionary<int, List<Attachment>>();
        
        /// <summary>
        /// OldCount counts server attachments added by Initialise and is also the number of
        /// dequeued thumbnail jobs after which ThumbLoader stops; NewCount counts local new
        /// attachments.
        /// </summary>
        public int OldCount { get; set; }
        public int NewCount { get; set; }

        public void SetViewContext(IViewElementContext viewContext) {
            this._viewContext = viewContext;
        }

        public void SetWorkflowObject(IWorkflowObject workflowObject) {
            _workflowObject = workflowObject;
        }

        public void SetAttachmentFactory(AttachmentFactory attachmentFactory) {
            _attachmentFactory = attachmentFactory;
        }

        /// <summary>
        /// Category id to display name, filled by Initialise from Services.CategorisationItems.
        /// </summary>
        private Dictionary<int, string> _categoryNames = new Dictionary<int, string>();
        private ReadOnlyDictionary<int, string> _categoryNamesReadOnly;
        /// <summary>
        /// Type ids with no matching categorisation item; AddAttachmentToList strips these from
        /// each attachment's categories.
        /// </summary>
        private List<int> _missingCategories = new List<int>();

        /// <summary>
        /// The wrapper is created once over the live dictionary, so names added by a later
        /// Initialise still show through it.
        /// </summary>
        public ReadOnlyDictionary<int, string> GetCategoryNames() {
            if(_categoryNamesReadOnly == null) {
                _categoryNamesReadOnly = new ReadOnlyDictionary<int, string>(_categoryNames);
            }
            return _categoryNamesReadOnly;
        }

        private ReadOnlyCollection<KeyValuePair<int, Attachment>> _allAttachmentsReadOnly;
        /// <summary>
        /// Flattens Attachments into (category, attachment) pairs, so an attachment in two
        /// categories appears twice. The list is a snapshot built on the first call and rebuilt
        /// only after RemoveAttachment clears it.
        /// </summary>
        public ReadOnlyCollection<KeyValuePair<int, Attachment>> GetAllAttachments() {
            if (_allAttachmentsReadOnly == null) {
                var allAttachments = new List<KeyValuePair<int, Attachment>>();
                foreach (var item in Attachments) {
                    foreach (var attachment in item.Value) {
                        allAttachments.Add(new KeyValuePair<int, Attachment>(item.Key, attachment));
                    }
                }
                _allAttachmentsReadOnly = new ReadOnlyCollection<KeyValuePair<int, Attachment>>(allAttachments);
            }
            return _allAttachmentsReadOnly;
        }

        private ReadOnlyDictionary<int, ReadOnlyCollection<Attachment>> _attachmentsReadOnly;
        /// <summary>
        /// Volatile so the loop in ThumbLoader sees the write made by StopThumbLoader on another
        /// thread.
        /// </summary>
        private volatile bool _thumbLoaderRunning = true;

        /// <summary>
        /// Built once; each category's collection wraps the live list, so removals show through,
        /// but categories added after the first call do not appear.
        /// </summary>
        public ReadOnlyDictionary<int, ReadOnlyCollection<Attachment>> GetAttachments() {
            if(_attachmentsReadOnly == null) {
                var builder = new Dictionary<int, ReadOnlyCollection<Attachment>>();
                foreach (var item in Attachments) {
                    builder.Add(item.Key, new ReadOnlyCollection<Attachment>(Attachments[item.Key]));
                }
                _attachmentsReadOnly = new ReadOnlyDictionary<int, ReadOnlyCollection<Attachment>>(builder);
            }
            return _attachmentsReadOnly;
        }

        /// <summary>
        /// Removes the one instance from the list of every category it carries; each of those
        /// categories must already be a key in Attachments, or the indexer throws. Only the
        /// flattened cache is cleared, because the per-category views wrap the lists themselves.
        /// </summary>
        public void RemoveAttachment(Attachment attachmentToDelete) {
            foreach (int category in attachmentToDelete.Category) {
                Attachments[category].Remove(attachmentToDelete);
            }
            _allAttachmentsReadOnly = null;
        }

        /// <summary>
        /// Reuses attachment data already held by the workflow object; otherwise it fetches the
        /// data from the data service and stores it back on the object.
        /// </summary>
        public void Initialise() {
            _categoryNames.Clear();
            _categoryNames.Add(NO_CATEGORY_VALUE, "No Category");

            bool abort = false;

            var attachments = _workflowObject.GetAttachments();
            // When the locked type is nonzero, only that type is counted and attachments without
            // it are skipped. For example, with lock 7 an attachment of types 3 and 7 is kept with
            // types [7], and one of type 3 alone is dropped.
            var attachLock = Attachment.LockedAttachmentType();

            if (attachments == null) {
                attachments = Services.DataAccess.GetAttachments(_workflowObject.GetTokenId(), _workflowObject.GetWorkflow(), true, false, 0).GetValue();
                _workflowObject.SetAttachments(attachments);
            }

            if (attachments != null && attachments.Tables.Count > 0) {
                if (attachments.Tables[0].Rows.Count > 0) {
                    foreach(DataRowMobile attachment in attachments["attachment"].Rows) {

                        if (!(bool)attachment["hidden"] | abort) {
                            var types = new List<int>();

                            // Collects this attachment's type ids by matching attachment_id
                            // against its id; the whole type table is scanned for each attachment.
                            foreach (DataRowMobile attachmentType in attachments["attachment_type"].Rows) {
                                if (attachLock != 0 && (int)attachmentType["type_id"] != attachLock) {
                                    continue;
                                }

                                if ((int)attachment["id"] != (int)attachmentType["attachment_id"]) {
                                    continue;
                                }

                                //Add the type to the set for this attachment
                                types.Add((int)attachmentType["type_id"]);
                            }

                            if (attachLock != 0) {
                                if (!types.Contains(attachLock)) {
                                    continue;
                                }
                            }

                            if (types.Count > 0) {
                                foreach (int item in types) {
                                    // Each type id is looked up once; ids not found go to
                                    // _missingCategories and get no name.
                                    if (!_categoryNames.ContainsKey(item)) {
                                        var cat = Services.CategorisationItems.Where(o => o.Id == item).FirstOrDefault();

                                        string name;

                                        if(cat == null) {
                                            name = null;
                                            _missingCategories.Add(item);
                                        } else {
                                            name = cat.Name;
                                        }

                                        if (name != null) {
                                            Services.Log.Info("AttachmentViewController", $"Adding category: {name}");
                                            _categoryNames.Add(item, name);
                                        }
                                    }
                                }
                            }

                            var listOfRows = new List<DataRowMobile>();
                            // Gathers this attachment's access-right rows; with no rows,
                            // accessAllowed stays false and the attachment is not shown.
                            foreach (DataRowMobile attachmentAccessRight in attachments["attachment_access_right"].Rows) {
                                if ((int)attachmentAccessRight["attachment_id"] == (int)attachment["id"]) {
                                    listOfRows.Add(attachmentAccessRight);
                                }
                            }

                            var rows = listOfRows.ToArray();
                            bool accessAllowed = false;
                            bool personFound = false;

                            // A row for the logged-in user decides the result and makes later
                            // person_ref 0 rows ignored; a person_ref 0 row grants access only
                            // while no user row has been seen. For example, rows [0:View,
                            // user:None] end denied, while [user:List, 0:None] end allowed.
                            foreach (DataRowMobile accessRight in rows) {
                                int personId = (int)accessRight["person_ref"];
                                string accesslevel = (string)accessRight["access_level"];

                                if (personId == Services.CentralInstance.LoggedInUser.Ref) {
                                    accessAllowed = !accesslevel.Equals(AccessType.None.ToString());
                                    personFound = true;
                                } else if (personId == 0 && !personFound) {
                                    if (!accesslevel.Equals(AccessType.None.ToString())) {
                                        accessAllowed = true;
                                    }
                                }
                            }

                            if (accessAllowed) {
                                OldCount++;
                                AddAttachmentToList(attachment, types);
                            }
                        }
                    }
                }
            }

            // Now, we check the viewContext persistant data if there are any new attachments passed through
            // to this view, and then we present those in the same way

            if (_viewContext.GetPersistantData().ContainsKey("newAttachments")) {
                // Names and thumbnails are split on ";" and paired by index, so the thumbnail list
                // needs at least as many entries as the name list. Pairs with either side empty,
                // such as the trailing empty entry of "a.jpg;b.jpg;", are skipped.
                var attachmentNames = _viewContext.GetPersistantData()["newAttachments"].Split(new string[] { ";" }, System.StringSplitOptions.None);
                var attachmentThumbs = _viewContext.GetPersistantData()["newAttachmentsThumb"].Split(new string[] { ";" }, System.StringSplitOptions.None);

                for (var i = 0; i < attachmentNames.Length; i++) {
                    var name = attachmentNames[i];
                    var thumbName = attachmentThumbs[i];

                    if (name != "" && thumbName != "") {
                        NewCount++;
                        // New files keep their full local path and thumbnail path, are named by
                        // file name only, and get no categories, so they land under
                        // NO_CATEGORY_VALUE.
                        AddAttachmentToList(null, System.IO.Path.GetFileName(name), name, thumbName, new List<int>(), true, false);
                    }
                }
            }
        }

        /// <summary>
        /// URL attachments are named by their location_text and flagged as URLs; all others are
        /// named by file_name.
        /// </summary>
        private void AddAttachmentToList(DataRowMobile attachmentRow, List<int> category) {
            if (attachmentRow["location_type"].ToString() == "URL") {
                AddAttachmentToList(attachmentRow, attachmentRow["location_text"].ToString(), null, null, category, false, true);
                return;
            }

            AddAttachmentToList(attachmentRow, attachmentRow["file_name"].ToString(), null, null, category, false, false);
        }

        /// <summary>
        /// Builds one Attachment from the factory and files it under each of its categories.
        /// </summary>
        private void AddAttachmentToList(DataRowMobile attachmentRow, string name, string localLocation, string thumbLocation, List<int> category, bool isNew, bool isUrl) {
            var newAttachment = _attachmentFactory.GetNewAttachment();
            newAttachment.Name = name;
            newAttachment.Row = attachmentRow;
            newAttachment.LocalLocation = localLocation;
            newAttachment.ThumbLocation = thumbLocation;
            newAttachment.IsURL = isUrl;

            // Supplying a thumbnail path marks the thumbnail as loading or loaded up front, as
            // LoadThumbnailAsync also does.
            if (newAttachment.ThumbLocation != null) {
                newAttachment.LoadingOrHasLoadedThumb = true;
            }

            var noCategories = true;
            newAttachment.Category = new List<int>();

            // Missing category ids are dropped; if none remain, the attachment gets
            // NO_CATEGORY_VALUE, so Category is never empty after this step. For example,
            // categories [3, 9] with 9 missing give [3], and [9] alone gives [int.MinValue].
            foreach (var item in category) {
                if (_missingCategories.Contains(item)) {
                    continue;
                }
                newAttachment.Category.Add(item);
                noCategories = false;
            }

            if (noCategories) {
                newAttachment.Category.Add(NO_CATEGORY_VALUE);
            }

            newAttachment.New = isNew;

            if (isNew) {
                Services.Log.Info("AttachmentView", "In AddAttachmentToList");
            }

            if (newAttachment.Category.Count == 0) {
                if (!this.Attachments.ContainsKey(NO_CATEGORY_VALUE)) {
                    this.Attachments.Add(NO_CATEGORY_VALUE, new List<Attachment>());
                }
                this.Attachments[NO_CATEGORY_VALUE].Add(newAttachment);
            } else {
                // The same instance is added to each category's list, and each list is created on
                // first use.
                foreach (var item in newAttachment.Category) {
                    if (!this.Attachments.ContainsKey(item)) {
                        this.Attachments.Add(item, new List<Attachment>());
                    }
                    this.Attachments[item].Add(newAttachment);
                }
            }
        }

        /// <summary>
        /// Pending thumbnail jobs, shared between LoadThumbnailAsync and the ThumbLoader task and
        /// guarded by locking the queue itself.
        /// </summary>
        private Queue<System.Action> _thumbLoadingQueue = new Queue<System.Action>();

        /// <summary>
        /// Runs on the ThumbLoader task. completeAction is invoked only on success, including a
        /// cache hit; on any exception a warning is logged, LoadingThumb is cleared and
        /// completeAction is skipped.
        /// </summary>
        private void LoadThumbnail(Attachment attachment, string tempFileName, System.Action completeAction) {
            using (var db = Services.Database.GetConnection()) {
                try {
                    string fileName = (string)attachment.Row["file_name"];

                    // Thumbnails are cached under the file name plus "**thumb", which keeps them
                    // apart from the full-file entries DownloadAttachment stores under the bare
                    // file name.
                    string cachedThumb = TempFileManager.GetTempFile(db, fileName + "**thumb");

                    bool cacheHit = false;

                    if (cachedThumb != null && Services.FileHelper.FileExists(cachedThumb)) {
                        Services.Log.Info("AttachmentView", $"Getting attachment from cache: {cachedThumb}");
                        attachment.ThumbLocation = cachedThumb;
                        cacheHit = true;
                    }

                    if (!cacheHit) {
                        // Swapping the extension for ".a" and cutting two characters removes the
                        // extension, then the server thumbnail suffix is appended; "report.pdf"
                        // becomes "report_thumb.jpg".
                        fileName = System.IO.Path.ChangeExtension(fileName, "a");
                        fileName = fileName.Substring(0, fileName.Length - 2);
                        fileName += "_thumb.jpg";

                        Services.Log.Info("AttachmentView", $"Creating auth code: {fileName}");

                        int tokenId = (int)attachment.Row["token_id"];
                        var authcode = Services.DataAccess.CreateAuthCode(tokenId, 0, fileName, string.Empty).GetValue();

                        Services.Log.Info("AttachmentView", $"Created auth code");

                        // The local path takes the directory and stem of tempFileName plus the
                        // attachment's file name, then the same trimming: "/tmp/x.tmp" with
                        // "report.pdf" gives "/tmp/x.report_thumb.jpeg".
                        var dest = System.IO.Path.ChangeExtension(tempFileName, System.IO.Path.GetFileName((string)attachment.Row["file_name"]));
                        dest = System.IO.Path.ChangeExtension(dest, "a");
                        dest = dest.Substring(0, dest.Length - 2);
                        dest += "_thumb.jpeg";

                        Services.Log.Info("AttachmentView", "Downloading file...");

                        Services.AttachmentHelper.DownloadFile(authcode, tokenId, fileName, dest);

                        Services.Log.Info("AttachmentView", "Downloaded file");

                        string errMsg = string.Empty;

                        // An invalid server response becomes an exception, so nothing is cached
                        // and the catch below handles it.
                        if(!Services.AttachmentHelper.ValidateServerResponseByFilepath(dest, out errMsg)) {
                            throw new System.Exception(errMsg);
                        }

                        TempFileManager.AddTempFile(db, dest, (string)attachment.Row["file_name"] + "**thumb");


                        //Update the attachment thumbnail
                        lock (attachment.ThumbLock) {
                            attachment.ThumbLocation = dest;
                        }
                    }



                    attachment.LoadingThumb = false;
                    completeAction.Invoke();
                } catch (System.Exception ex) {
                    attachment.LoadingThumb = false;
                    Services.Log.Warning("AttachmentViewController", $"error when loading thumbnail: {ex}");
                }
            }
        }

        /// <summary>
        /// Only marks the attachment and queues the job; nothing downloads until the ThumbLoader
        /// task dequeues it.
        /// </summary>
        public void LoadThumbnailAsync(Attachment attachment, string tempFileName, System.Action completeAction) {
            attachment.LoadingThumb = true;
            attachment.LoadingOrHasLoadedThumb = true;

            Services.Log.Info("AttachmentView", $"Download dest: {tempFileName}");


            lock (_thumbLoadingQueue) {
                _thumbLoadingQueue.Enqueue(() => LoadThumbnail(attachment, tempFileName, completeAction));
            }
        }

        /// <summary>
        /// Runs queued jobs one at a time and polls every 100 ms while the queue is empty. It ends
        /// once OldCount jobs have been dequeued or StopThumbLoader clears the flag; for example,
        /// with OldCount 3 the loop exits after the third job, and jobs queued after that are not
        /// run by this task.
        /// </summary>
        public async Task ThumbLoader() {
            try {
                // Loop until all thumbnails are loaded or the loader is stopped.
                int thumbCounter = 0;
                while (thumbCounter < OldCount && _thumbLoaderRunning) {
                    System.Action action = null;

                    lock (_thumbLoadingQueue) {
                        if (_thumbLoadingQueue.Count > 0) {
                            action = _thumbLoadingQueue.Dequeue();
                            thumbCounter++;
                        }
                    }

                    if (action != null) {
                        action.Invoke();
                    } else {
                        //If there is nothing, wait 100ms
                        await Task.Delay(100);
                    }

                }
            } catch (System.Exception ex) {
                // Errors are logged and rethrown, which faults the task started by
                // StartThumbLoader.
                Services.Log.Error("LoginViewController", "ERROR in StartThumbLoader lambda:" + ex);
                throw;
            }
        }

        private Task _thumbLoadingTask = null;

        /// <summary>
        /// Starts at most one loader per instance until StopThumbLoader clears the task; a loader
        /// that ended on its own is not restarted.
        /// </summary>
        public void StartThumbLoader() {
            if (_thumbLoadingTask == null) {// Run if the thumb loading task has not been run before for this particular viewcontroller instance
                _thumbLoaderRunning = true;
                _thumbLoadingTask = Task.Run(ThumbLoader);
            }
        }

        /// <summary>
        /// Clearing the flag ends the loop after its current job or delay; dropping the task
        /// reference lets StartThumbLoader start a fresh loader.
        /// </summary>
        public void StopThumbLoader() {
            _thumbLoaderRunning = false;
            _thumbLoadingTask = null;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so onSuccess and onFailure are invoked there. Any
        /// exception, including a failed validation, leads to onFailure; on success, LocalLocation
        /// points to the cached or freshly downloaded file.
        /// </summary>
        public async Task DownloadAttachment(Attachment attachmentToOpen, System.Action onSuccess, System.Action onFailure, string destPath) {
            await Task.Run(() => {
                using (var db = Services.Database.GetConnection()) {
                    try {
                        int tokenId = (int)attachmentToOpen.Row["token_id"];
                        var authcode = Services.DataAccess.CreateAuthCode(tokenId, 0, (string)attachmentToOpen.Row["file_name"], string.Empty).GetValue();

                        // The file is saved in the directory of destPath under the attachment's
                        // own file name.
                        string dest = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(destPath), System.IO.Path.GetFileName((string)attachmentToOpen.Row["file_name"]));

                        string fileName = (string)attachmentToOpen.Row["file_name"];

                        // A cache entry is reused only if its file still exists; otherwise the
                        // file is downloaded, validated and recorded under the bare file name.
                        string cachedFile = TempFileManager.GetTempFile(db, fileName);
                        if (cachedFile == null || !Services.FileHelper.FileExists(cachedFile)) {
                            // Not cached...

                            Services.AttachmentHelper.DownloadFile(authcode, tokenId, fileName, dest);

                            string errMsg = string.Empty;
                            if (!Services.AttachmentHelper.ValidateServerResponseByFilepath(dest, out errMsg)) {
                                throw new System.Exception(errMsg);
                            }

                            TempFileManager.AddTempFile(db, dest, fileName);
                        } else {
                            dest = cachedFile;
                        }

                        attachmentToOpen.LocalLocation = dest;

                        onSuccess?.Invoke();
                    } catch (System.Exception ex) {
                        Services.Log.Warning("AttachmentView", $"DownloadAttachment ERROR: {ex}");
                        onFailure?.Invoke();
                    }
                }
            });
        }
    }
}
