/*
 * Builds every shared service on the static Services holder before any page exists, loads the
 * GlobalConfig table into an in-memory dictionary and puts the login page at the root of one
 * NavigationPage. After login, page-to-page flow is driven by MessagingCenter messages. Each
 * subscriber checks which page is on top, then pushes the next page onto that same stack on the
 * main thread. Across sleep and resume, a FormPage on top is written to the database and rebuilt
 * in place, and the logged-in user's access is checked again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Central.Mobile.Main.Database;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.CustomViewInitialisers;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Utilities.AppLifecycle;
using Central.Mobile.Main.Utilities.DeviceSpecific;
using Central.Mobile.Main.Webservices.ContentEngine;
using Central.Mobile.Main.Webservices.CrmDataAccess;
using Central.Mobile.Main.Webservices.DataAccess;
using Central.Mobile.Main.Webservices.MiscData;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Xamarin.Forms;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main
{
    public class App : Application
    {
        public const string VersionName = "1.0.0";
        public const int VersionCode = 1;

        /// <summary>
        /// The one navigation stack that every message handler and lifecycle override reads and
        /// pushes onto; its CurrentPage decides whether a handler acts.
        /// </summary>
        private readonly NavigationPage _navigation;

        // The app's own data: database, log, device id, temp files and downloaded attachments.
        public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TorretorMobile");

        public App()
        {
            // DataFolder rebuilds its path on each read, so it is read once here and every file
            // below is placed in the same folder.
            var dataFolder = DataFolder;
            // The subfolder must exist before the log, database and device id files are opened
            // inside it.
            Directory.CreateDirectory(dataFolder);

            Services.Instance = new Services();
            Services.Log = new FileLog(Path.Combine(dataFolder, "torretor.log"));
            // Database is assigned before the connection below is opened, and Loader before
            // login.Setup reads strings from it.
            Services.Database = new LocalDb(new SQLiteNetDb(Path.Combine(dataFolder, "torretor.db3")));
            Services.Loader = new DataLoaderSimple();
            Services.GlobalConfig = new Dictionary<string, string>();
            // ReloadDB runs before GlobalConfig is read, and the connection is disposed when the
            // block ends. The dictionary is already filled when the remaining services are
            // constructed.
            using (var connection = Services.Database.GetConnection())
            {
                Services.Database.ReloadDB(connection);
                foreach (GlobalConfig row in connection.Table<GlobalConfig>())
                {
                    // Assigning through the indexer means a repeated Name keeps the last row's
                    // Value; Add would throw instead.
                    Services.GlobalConfig[row.Name] = row.Value;
                }
            }
            Services.DeviceInfo = new InstallDeviceInfo(Path.Combine(dataFolder, "device.guid"));
            Services.FileHelper = new FileHelper();
            Services.ThreadingHelper = new FormsThreadingHelper();
            Services.ModalLoadingDisplayFactory = new PopupLoadingDisplayFactory();
            Services.OfflineIndicator = new ToolbarOfflineIndicator();
            Services.Util = new MiscUtils();
            Services.Analytics = new Analytics();
            Services.Location = new Location();
            Services.CentralInstance = new CentralInstance();
            Services.Clock = new Clock();
            Services.WorkflowEngine = new WorkflowEngineClient();
            Services.ContentEngine = new ContentEngineClient();
            Services.DataAccess = new DataAccessClient();
            Services.MiscDataAccess = new MiscDataClient();
            Services.CrmDataAccess = new CrmDataAccessClient();
            Services.WorkflowObjectFactory = new WorkflowObjectFactory();
            Services.CustomViewFactory = new PageCustomViewFactory();
            Services.MobileBarcodeScannerFactory = new ZXingMobileBarcodeScannerFactory();
            Services.FormActionFactory = new Ui.PageFormActionFactory();
            Services.AttachmentHelper = new HttpAttachmentHelper();

            TempFileManager.DeleteOldTempFiles();

            var login = new Login();
            _navigation = new NavigationPage(login);
            MainPage = _navigation;
            // The server and username prompts come from Loader with an empty first argument, and
            // the last argument is passed as an empty string.
            login.Setup(VersionName, VersionCode, Services.Loader.GetString("", "UI_LOGIN_SERVER"), Services.Loader.GetString("", "UI_LOGIN_USERNAME"), "");

            MessagingCenter.Subscribe<object>(this, Login.Messages.LoginSuccessful, sender =>
            {
                // Every handler marshals its navigation to the UI thread, whichever thread sent
                // the message.
                Device.BeginInvokeOnMainThread(async () => await _navigation.PushAsync(new Dashboard()));
            });
            MessagingCenter.Subscribe<object, Dashboard.WorklistArgs>(this, Dashboard.Messages.OpenWorklist, (sender, args) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The top page is read before the push, because afterwards CurrentPage is the
                    // new Worklist. LoadingTasks is cleared only after the worklist is shown, and
                    // only if the top page was a Dashboard.
                    var dashboard = _navigation.CurrentPage as Dashboard;
                    await _navigation.PushAsync(new Worklist(args));
                    if (dashboard != null)
                    {
                        dashboard.LoadingTasks = false;
                    }
                });
            });
            MessagingCenter.Subscribe<object, int>(this, AssetInspections.Messages.OpenAssetDetails, (sender, assetTokenId) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                    await TokenDetail.Open(_navigation.CurrentPage, Services.WorkflowObjectFactory.GetNewFromTokenId(assetTokenId, "AssetManagement")));
            });
            // an inspection of the work log (its first section), or a past one read-only over the asset whose history lists it
            MessagingCenter.Subscribe<object, AssetInspection>(this, AssetInspections.Messages.OpenInspection, (sender, inspection) =>
            {
                // The message is dropped unless a TaskInspections page with a view context is on
                // top. The section gets that context's form, so its answers reach that form.
                if ((_navigation.CurrentPage as TaskInspections)?.GetViewContext() is Ui.IViewElementContext context)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                        await _navigation.PushAsync(new ChecklistSection(context.GetWorkflowObject(), context.GetForm(), inspection.Section, inspection.AssetRef)));
                }
            });
            MessagingCenter.Subscribe<object, AssetInspectionHistory.Inspection>(this, AssetInspectionHistory.Messages.OpenInspection, (sender, inspection) =>
            {
                var stack = _navigation.Navigation.NavigationStack;
                // The asset page must sit directly beneath the history page, second from the top
                // of the stack. The past inspection opens with no form, asset ref 0 and the
                // inspection's DetailId.
                if (_navigation.CurrentPage is AssetInspectionHistory && stack[stack.Count - 2] is Ui.IViewElementContext asset)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                        await _navigation.PushAsync(new ChecklistSection(asset.GetWorkflowObject(), null, inspection.Section, 0, inspection.DetailId)));
                }
            });
        }

        protected override void OnSleep()
        {
            // Only a FormPage on top is saved. Existing saved_state rows are deleted first, so
            // older saved state does not survive this save.
            if (_navigation.CurrentPage is FormPage page)
            {
                using (var connection = Services.Database.GetConnection())
                {
                    connection.Execute("DELETE FROM saved_state");
                    page.Save(new DatabaseSaver(connection));
                }
            }
        }

        protected override async void OnResume()
        {
            if (_navigation.CurrentPage is FormPage page)
            {
                using (var connection = Services.Database.GetConnection())
                {
                    // The restored page is inserted beneath the current one, and that one is
                    // popped, so the rebuilt FormPage takes its place in the stack. Restore reads
                    // through the same connection before it closes.
                    _navigation.Navigation.InsertPageBefore(FormPage.Restore(new DatabaseLoader(connection)), page);
                }
                await _navigation.PopAsync();
            }
            // Without a logged-in user there is no access to check.
            if (Services.CentralInstance.LoggedInUser == null)
            {
                return;
            }
            // The access check runs on the thread pool. When it fails, the user is cleared and the
            // stack pops back to the login page at its root.
            if (!await Task.Run(() => Services.Util.CheckLoggedInUserAccess()))
            {
                Services.CentralInstance.LoggedInUser = null;
                await _navigation.PopToRootAsync();
                return;
            }
            // The news page reloads only when a Dashboard is on top and CheckNewsUpdate reports an
            // update.
            if (_navigation.CurrentPage is Dashboard dashboard && await WebUtils.CheckNewsUpdate())
            {
                dashboard.LoadNewsPage();
            }
        }
    }
}
