/*
 * Keeps a local SQLite copy of server reference tables up to date. PerformDatabaseSync first drops
 * every local table when the server or app version changes. It then recreates the tables through
 * ReloadDB, loads and refreshes the global config, and compares each sync table's stored
 * TableModifiedStatus ticks against the server's table_modified_status rows. Only the tables that
 * differ are fetched and rewritten. A successful sync starts a two-minute timer whose handler
 * calls DatabaseRequiresUpdate and syncs again when any table is stale. Status rows are keyed as
 * server address + ";" + mobile table name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.ViewElements;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.Toolkit;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Utilities.AppLifecycle;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Database
{
    public class LocalDb
    {
        /// <summary>
        /// Connection source; each method here opens its own connection and disposes it with using.
        /// </summary>
        public ISQLite SQLite { get; }
        /// <summary>
        /// Fixed in the constructor. Its order sets the order of both the status comparison and the
        /// table fills.
        /// </summary>
        private List<SyncTableInfo> _syncTables;
        /// <summary>
        /// Stopped at the start of every sync and only recreated at the end of a successful one, so
        /// the early error returns leave it stopped.
        /// </summary>
        private System.Timers.Timer _syncCheckTimer;
        /// <summary>
        /// Set only inside the PerformDatabaseSyncAsync task, so the timer handler skips its check
        /// only while an async sync runs; direct PerformDatabaseSync calls leave it false.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Maps a local table name to the server table name. For example, ("custom_view", true)
        /// gives ServerName "mobile_custom_view", while ("workflow", false) keeps "workflow".
        /// </summary>
        private struct SyncTableInfo
        {
            public SyncTableInfo(string mobileName, bool serverMobilePrefix = true, bool allowFailure = false)
            {
                MobileName = mobileName;
                if (serverMobilePrefix)
                {
                    ServerName = "mobile_" + mobileName;
                }
                else
                {
                    ServerName = mobileName;
                }
                // Read by SyncTable. When true, a failed fill of this table is rolled back and
                // skipped instead of aborting the whole sync.
                AllowFailure = allowFailure;
            }

            public string MobileName { get; }
            public string ServerName { get; }
            public bool AllowFailure { get; }
        }

        /// <summary>
        /// Server table whose rows hold table_name and last_modified for each server table; it is
        /// read by both DatabaseRequiresUpdate and PerformDatabaseSync.
        /// </summary>
        private const string SERVER_UPDATE_TABLE = "table_modified_status";
        /// <summary>
        /// Serialises the rebuilding of Services.GlobalConfig within this instance.
        /// </summary>
        private object _configLock = new object();

        public LocalDb(ISQLite sqlite)
        {
            SQLite = sqlite;
            // SyncTable puts MobileName straight into its DELETE and INSERT SQL, so each name must
            // match a table that ReloadDB creates. "central_images" is recognised by name and
            // filled by SyncImagesTable instead.
            _syncTables = new List<SyncTableInfo>
            {
                //                         | Table name                                 | server_mobile_prefix  | allow failure for local table missing
                new SyncTableInfo("custom_view",                                          true,                   false                                  ),
                new SyncTableInfo("custom_view_binding",                                  true,                   false                                  ),
                new SyncTableInfo("workflow_order_option",                                true,                   false                                  ),
                new SyncTableInfo("workflow_prefix",                                      true,                   false                                  ),
                new SyncTableInfo("appstate_int_server",                                  true,                   false                                  ),
                new SyncTableInfo("appstate_string_server",                               true,                   false                                  ),
                new SyncTableInfo("workflow_place_sort_order",                            false,                  false                                  ),
                new SyncTableInfo("survey_link",                                          false,                  true                                   ),
                new SyncTableInfo("survey_type",                                          false,                  true                                   ),
                new SyncTableInfo("survey_section",                                       false,                  true                                   ),
                new SyncTableInfo("survey_question",                                      false,                  true                                   ),
                new SyncTableInfo("survey_option",                                        false,                  true                                   ),
                new SyncTableInfo("survey_conditional_question_condition",                false,                  true                                   ),
                new SyncTableInfo("survey_conditional_question_group",                    false,                  true                                   ),
                new SyncTableInfo("categorisation_item",                                  false,                  false                                  ),
                new SyncTableInfo("categorisation_type",                                  false,                  false                                  ),
                new SyncTableInfo("workflow",                                             false,                  false                                  ),
                new SyncTableInfo("central_required_fields",                              false,                  false                                  ),
                new SyncTableInfo("billing_category",                                     false,                  false                                  ),
                new SyncTableInfo("cost_center_code",                                     false,                  false                                  ),
                new SyncTableInfo("work_log_time_track_settings",                         false,                  false                                  ),
                new SyncTableInfo("billing_time_track_settings",                          false,                  false                                  ),
                new SyncTableInfo("billing_time_track_states",                            false,                  false                                  ),
                new SyncTableInfo("desktop_link",                                         false,                  true                                   ),
                new SyncTableInfo("locking_period_groups",                                false,                  true                                   ),
                new SyncTableInfo("central_images",                                       false,                  false                                  ),
                new SyncTableInfo("related_search_queries",                               false,                  false                                  ),
                new SyncTableInfo("form_report",                                          false,                  false                                  ),
                new SyncTableInfo("form_report_parameter",                                false,                  false                                  ),
                new SyncTableInfo("time_log_type",                                        false,                  true                                   )
            };
        }

        /// <summary>
        /// async void, so every failure must be caught here; both steps post their errors to
        /// analytics. It passes an empty version and newServer false, so a timer-driven sync never
        /// drops tables and never saves app_version.
        /// </summary>
        private async void _syncCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_syncing)
            {
                return;
            }
            bool? dbrequiresupdate = false;
            try
            {
                // Any exception during the check counts as "no update needed" for this tick.
                dbrequiresupdate = DatabaseRequiresUpdate();
            }
            catch (Exception exception)
            {
                Services.Analytics.PostError(exception, "LocalDb", null);
                dbrequiresupdate = false;
            }
            if (dbrequiresupdate == true)
            {
                try
                {
                    await PerformDatabaseSyncAsync(string.Empty, false);
                }
                catch (Exception exception)
                {
                    Services.Analytics.PostError(exception, "LocalDb", null);
                }
            }
        }

        /// <summary>
        /// Runs the blocking sync on the thread pool. _syncing is cleared in finally even when the
        /// sync throws, and the exception is logged and rethrown to the awaiting caller.
        /// </summary>
        public async Task<UiReturn<bool>> PerformDatabaseSyncAsync(string currentVersion, bool newServer)
        {
            return await Task.Run(() =>
            {
                try
                {
                    _syncing = true;
                    return PerformDatabaseSync(currentVersion, newServer);
                }
                catch (Exception e)
                {
                    Services.Log.Error("PerformDatabaseSync", "EXCEPTION: " + e);
                    throw;
                }
                finally
                {
                    _syncing = false;
                }
            });
        }

        /// <summary>
        /// Creates every table that the sync or a reset touches, so it must follow the drops in
        /// PerformDatabaseSync. SavedPassword is created here but never dropped there, so it
        /// survives a reset.
        /// </summary>
        public void ReloadDB(IDbConnection connection)
        {
            connection.CreateTable<CustomViewRow>();
            connection.CreateTable<CustomViewBinding>();
            connection.CreateTable<WorkflowOrderOption>();
            connection.CreateTable<WorkflowPrefix>();
            connection.CreateTable<TableModifiedStatus>();
            connection.CreateTable<GlobalConfig>();
            connection.CreateTable<WorkflowPlaceSortOrder>();
            connection.CreateTable<TempFile>();
            connection.CreateTable<SurveyLink>();
            connection.CreateTable<SurveyType>();
            connection.CreateTable<SurveySection>();
            connection.CreateTable<SurveyQuestion>();
            connection.CreateTable<SurveyOption>();
            connection.CreateTable<SurveyConditionalQuestionCondition>();
            connection.CreateTable<SurveyConditionalQuestionGroup>();
            connection.CreateTable<CategorisationItem>();
            connection.CreateTable<CategorisationType>();
            connection.CreateTable<Workflow>();
            connection.CreateTable<RequiredFields>();
            connection.CreateTable<BillingCategories>();
            connection.CreateTable<CostCentreCode>();
            connection.CreateTable<WorkLogTimeTrackSettings>();
            connection.CreateTable<BillingTimeTrackSettings>();
            connection.CreateTable<BillingTimeTrackStates>();
            connection.CreateTable<DesktopLink>();
            connection.CreateTable<LockingPeriodGroup>();
            connection.CreateTable<SavedState>();
            connection.CreateTable<CentralImages>();
            connection.CreateTable<RelatedQuery>();
            connection.CreateTable<FormReport>();
            connection.CreateTable<FormReportParameter>();
            connection.CreateTable<TimeLogType>();

            //Offline only tables
            connection.CreateTable<OfflineClockEvent>();
            connection.CreateTable<SavedPassword>();

            DataLoaderSimple.ReloadDB(connection);
        }

        /// <summary>
        /// Fills one reused GlobalConfig instance per name/value pair and writes it with
        /// InsertOrReplace inside a single transaction. CreateTable first makes sure the table
        /// exists.
        /// </summary>
        private void SaveConfigLocally(IDbConnection connection, Dictionary<string, string> config)
        {
            connection.BeginTransaction();
            connection.CreateTable<GlobalConfig>();
            var configRow = new GlobalConfig();
            foreach(var row in config)
            {
                configRow.Name = row.Key;
                configRow.Value = row.Value;
                connection.InsertOrReplace(configRow);
            }
            connection.Commit();
        }

        /// <summary>
        /// Fetches the server status table and, for each sync table with a matching row, compares
        /// the server last_modified ticks with the local LastModified. It returns true at the first
        /// stale table; for example, local 100 against server 150 gives true. Tables with no server
        /// row are never reported, and a failed server fetch returns false.
        /// </summary>
        public bool DatabaseRequiresUpdate()
        {
            Services.Log.Debug("LocalDb", "Checking for outdated local database tables...");
            var tableModifiedResult = Services.DataAccess.GetTableData(new[] { SERVER_UPDATE_TABLE });
            if (tableModifiedResult == null || tableModifiedResult.HasErrors())
            {
                Services.Log.Error("LocalDb",
                                   "Error retrieving table_modified_status from server: " +
                                   tableModifiedResult?.GetError());
                return false;
            }

            var tableModified = tableModifiedResult.GetValue();

            using (var connection = SQLite.GetConnection())
            {
                //check each table
                foreach (SyncTableInfo info in _syncTables)
                {
                    var serverName = info.ServerName;
                    foreach (var row in tableModified[SERVER_UPDATE_TABLE].Rows)
                    {
                        if (row["table_name"].ToString() == serverName)
                        {
                            // Key example: server address "a" and table "workflow" give
                            // "a;workflow".
                            var tableStatus = connection.Get<TableModifiedStatus>(Services.CentralInstance.ServerAddress + ";" + info.MobileName);
                            if (tableStatus.LastModified < ((DateTime)row["last_modified"]).Ticks)
                            {
                                Services.Log.Info("LocalDb", "Table " + info.MobileName + " is out of date");
                                return true;
                            }
                        }
                    }
                }
            }
            Services.Log.Debug("LocalDb", "Local database is up to date");
            return false;
        }

        /// <summary>
        /// Blocking full sync. Each server call retries every 3 seconds with no limit until it
        /// succeeds, so this does not return while the server is unreachable. Errors come back in
        /// the UiReturn instead of being thrown, except for a failing SyncImagesTable call or
        /// server data request.
        /// </summary>
        public UiReturn<bool> PerformDatabaseSync(String currentVersion, bool newServer)
        {
            // Stops background checks so the timer cannot start a second sync while this one runs.
            _syncCheckTimer?.Stop();
            UiReturn<bool> result = new UiReturn<bool>();

            using (var connection = SQLite.GetConnection())
            {
                bool appVersionChanged;
                try
                {
                    // An empty version means the caller has no version to compare (the timer
                    // path), so no reset happens for that reason.
                    if (currentVersion == string.Empty)
                    {
                        appVersionChanged = false;
                    }
                    else
                    {
                        appVersionChanged = Services.Loader.GetString(currentVersion, "app_version") != currentVersion;
                    }
                }
                catch (Exception) //Setting does not exist
                {
                    // If reading the stored version throws, it counts as a version change and
                    // causes a full reset.
                    appVersionChanged = true;
                }

                // Dropping TableModifiedStatus clears every stored tick, so after a reset each
                // table is treated as new and fully synced. All drops share one try, so an
                // exception stops the remaining drops without failing the sync.
                if (newServer | appVersionChanged) //Clear the database on a new server and/or app version change
                {
                    try //seperate try, do not require tables to exist for dropping
                    {
                        connection.DropTable<CustomViewBinding>();
                        connection.DropTable<CustomViewRow>();
                        connection.DropTable<GlobalConfig>();
                        connection.DropTable<TableModifiedStatus>();
                        connection.DropTable<WorkflowPlaceSortOrder>();
                        connection.DropTable<WorkflowOrderOption>();
                        connection.DropTable<WorkflowPrefix>();
                        connection.DropTable<TempFile>();
                        connection.DropTable<SurveyLink>();
                        connection.DropTable<SurveyType>();
                        connection.DropTable<SurveySection>();
                        connection.DropTable<SurveyQuestion>();
                        connection.DropTable<SurveyOption>();
                        connection.DropTable<SurveyConditionalQuestionCondition>();
                        connection.DropTable<SurveyConditionalQuestionGroup>();
                        connection.DropTable<CategorisationItem>();
                        connection.DropTable<CategorisationType>();
                        connection.DropTable<Workflow>();
                        connection.DropTable<RequiredFields>();
                        connection.DropTable<BillingCategories>();
                        connection.DropTable<CostCentreCode>();
                        connection.DropTable<WorkLogTimeTrackSettings>();
                        connection.DropTable<BillingTimeTrackSettings>();
                        connection.DropTable<BillingTimeTrackStates>();
                        connection.DropTable<DesktopLink>();
                        connection.DropTable<LockingPeriodGroup>();
                        connection.DropTable<SavedState>();
                        connection.DropTable<CentralImages>();
                        connection.DropTable<RelatedQuery>();
                        connection.DropTable<FormReport>();
                        connection.DropTable<FormReportParameter>();
                        connection.DropTable<TimeLogType>();
                        connection.DropTable<OfflineClockEvent>();
                    }
                    catch { }
                }

                try //try to save the new version, same as above, do seperately
                {
                    // The version is saved only when one was given, so the timer path never
                    // overwrites it.
                    if (currentVersion != string.Empty)
                        Services.Loader.SaveString("app_version", currentVersion);

                }
                catch (Exception) { }

                // Recreates the tables (including any just dropped) and clears the service cache.
                // If this fails, the sync returns with an error before touching the config or
                // data.
                try
                {
                    ReloadDB(connection);
                    Services.Instance.ClearCache();
                }
                catch (Exception e)
                {
                    Services.Log.Error("LocalDb", e);
                    result.AddError(0, "Failed to initialize local database",
                                    "Please try again or contact Torretor Solutions support if the issue persists");
                    return result;
                }

                //load local config
                lock (_configLock)
                {
                    Services.GlobalConfig = new Dictionary<string, string>();
                    foreach (GlobalConfig row in connection.Table<GlobalConfig>())
                    {
                        Services.GlobalConfig.Add(row.Name, row.Value);
                    }
                }

                IDataSetMobile globalProperties;
                // A non-empty local config means a previous sync saved one, so only changes since
                // its stored config.lastModifiedTicks are requested. The ticks string is turned
                // back into a DateTime.
                if (Services.GlobalConfig.Count > 0)
                {
                    DateTime lastModified =
                        new DateTime(Convert.ToInt64(Services.GlobalConfig["config.lastModifiedTicks"]));
                    ReturnValue<IDataSetMobile> getGlobalPropsResult = null;
                    while (getGlobalPropsResult == null || getGlobalPropsResult.HasErrors())
                    {
                        if (getGlobalPropsResult != null)
                            Task.Delay(3000).Wait();
                        getGlobalPropsResult = Services.WorkflowEngine.GetGlobalPropertiesIfModified(lastModified);
                    }

                    globalProperties = getGlobalPropsResult.GetValue();
                }
                else //first sync
                {
                    ReturnValue<IDataSetMobile> getGlobalPropsResult = null;
                    while (getGlobalPropsResult == null || getGlobalPropsResult.HasErrors())
                    {
                        if (getGlobalPropsResult != null)
                            Task.Delay(3000).Wait();
                        getGlobalPropsResult = Services.WorkflowEngine.GetGlobalProperties();
                    }

                    globalProperties = getGlobalPropsResult.GetValue();
                }

                // When the result has tables, the first table's name/value rows replace the config
                // and are saved locally. Otherwise the config loaded from the local table is kept.
                if (globalProperties?.Tables != null)
                {
                    lock (_configLock)
                    {
                        Services.GlobalConfig.Clear();
                        foreach (var row in globalProperties.Tables[0].Rows)
                        {
                            Services.GlobalConfig.Add((String)row["name"], (String)row["value"]);
                        }
                    }

                    SaveConfigLocally(connection, Services.GlobalConfig);
                }

                // Fetches the current server status table, retrying every 3 seconds until it
                // succeeds.
                ReturnValue<IDataSetMobile> tableModifiedResult = null;
                while (tableModifiedResult == null || tableModifiedResult.HasErrors())
                {
                    if (tableModifiedResult != null)
                        Task.Delay(3000).Wait();
                    tableModifiedResult = Services.DataAccess.GetTableData(new[] { SERVER_UPDATE_TABLE });
                }

                var tableModified = tableModifiedResult.GetValue();

                Services.Log.Info("LocalDb", "Updating tables...");
                var tablesToSync = new List<SyncTableInfo>();
                var tablesToModifiedCheck = new List<string>();

                //perform a table status comparison, that we then check against actual sync success.
                //we do this offline. and later set last_modified as the server last_modified_ticks
                //the fact that every sync updates the last_modified_ticks makes this sort of easier.

                try
                {
                    // For each sync table this picks its server status row (the last match wins),
                    // reads the local status, and decides whether the table needs a refill.
                    foreach (var info in _syncTables)
                    {
                        string serverName = info.ServerName;
                        DataRowMobile rowToCheck = null;

                        foreach (var row in tableModified[SERVER_UPDATE_TABLE].Rows)
                        {
                            if (row["table_name"].ToString() == serverName)
                            {
                                rowToCheck = row;
                            }
                        }

                        long serverLastMod = 0;
                        TableModifiedStatus thisTableState = null;
                        try
                        {
                            //if is possible that columns where added to local db table schema that do not exist in the server(because not migrated yet)
                            //this will cause an exception, but we can just ignore it and make "thisTableState" NULL so it will trigger
                            //a new update on this table on server.
                            thisTableState = connection.Get<TableModifiedStatus>(Services.CentralInstance.ServerAddress + ";" + info.MobileName);
                        }
                        catch { }
                        if (rowToCheck != null)
                        {
                            serverLastMod = ((DateTime)rowToCheck["last_modified"]).Ticks;
                        }

                        bool updateFlag = false;
                        // A missing server row or missing local status always flags the table. The
                        // new status takes the server ticks when there is a row, otherwise the
                        // current UTC ticks. A table with no server row is therefore refilled on
                        // every sync.
                        if (rowToCheck == null || thisTableState == null) //table state not exist in local db
                        {
                            updateFlag = true;
                            thisTableState = new TableModifiedStatus()
                            {
                                TableName = Services.CentralInstance.ServerAddress + ";" + info.MobileName,
                                LastModified = rowToCheck != null ? serverLastMod : DateTime.UtcNow.Ticks
                            };
                        }
                        else if (serverLastMod > thisTableState.LastModified)
                        {
                            updateFlag = true;
                            thisTableState.LastModified = serverLastMod;
                        }

                        // The new status is written before any data is pulled. The catch around
                        // the fill deletes these rows again if a required table fails, so the next
                        // sync retries all of them.
                        if (updateFlag) //does not match server status
                        {
                            // Server names collected here form the single data request below;
                            // tablesToSync keeps the full info, including MobileName and
                            // AllowFailure, for the fill.
                            tablesToModifiedCheck.Add(serverName);
                            tablesToSync.Add(info);
                            Services.Log.Info("LocalDb", Services.CentralInstance.ServerAddress + ";" + info.MobileName);
                            try
                            {
                                connection.Delete<TableModifiedStatus>(Services.CentralInstance.ServerAddress + ";" + info.MobileName);
                                connection.InsertOrReplace(thisTableState);
                            }
                            catch (Exception ex)
                            {
                                Services.Log.Warning("LocalDb", "Exception in sync comparison add: " + ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Services.Log.Warning("LocalDb", "Exception in sync comparison: " + ex);
                }


                // pull data and hydrate tables
                ReturnValue<IDataSetMobile> dataResult = null;
                // One request fetches the data for every flagged table, retrying every 3 seconds
                // until it succeeds.
                while (dataResult == null || dataResult.HasErrors())
                {
                    if (dataResult != null)
                        Task.Delay(3000).Wait();
                    dataResult = Services.DataAccess.GetTableData(tablesToModifiedCheck.ToArray());
                }

                var data = dataResult.GetValue();
                try
                {
                    foreach (SyncTableInfo info in tablesToSync)
                    {
                        // central_images is fetched and written by its own method because its
                        // binary image data is stored as base64 text.
                        if (info.MobileName == "central_images")
                            SyncImagesTable(connection);
                        else
                            SyncTable(connection, info.MobileName, data[info.ServerName], info.AllowFailure);
                    }
                }
                catch (Exception e)
                {
                    connection.Rollback();
                    tablesToSync.ForEach(t => connection.Delete<TableModifiedStatus>(Services.CentralInstance.ServerAddress + ";" + t.MobileName));
                    Services.Log.Error("LocalDb", e.ToString());
                    result.AddError(new UiErrorValue(0, "Does not support Torretor Mobile",
                                                     "The Torretor Central server does not appear to support this version of Torretor Mobile."));
                    return result;
                }

                // Reached only after a successful fill: the old timer is disposed and a fresh
                // 120000 ms timer starts the periodic DatabaseRequiresUpdate checks.
                _syncCheckTimer?.Dispose();
                _syncCheckTimer = null;
                _syncCheckTimer = new System.Timers.Timer(120000); // 2 minute
                _syncCheckTimer.Elapsed += _syncCheckTimer_Elapsed;
                _syncCheckTimer.Start();
            }
            return result;
        }

        /// <summary>
        /// Makes its own server request, deletes all local image rows, then inserts each server row
        /// as (id, base64 of imagedata, filename, name) in that column order. It runs without a
        /// transaction of its own.
        /// </summary>
        private void SyncImagesTable(IDbConnection connection)
        {
            var sql = $@"INSERT INTO central_images VALUES (?,?,?,?)";
            var dataResult = Services.DataAccess.GetTableData(new[] { "central_images" });
            var data = dataResult.GetValue();
            connection.Execute("DELETE FROM central_images");
            foreach (var row in data.Tables[0].Rows)
            {
                string imageData = Convert.ToBase64String((byte[])row["imagedata"]);
                connection.CreateCommand(sql, (int)row["id"], imageData, (string)row["filename"], (string)row["name"])
                    .ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces all rows of one local table inside a transaction. The transaction is committed
        /// on success, and rolled back on failure so the previous rows stay.
        /// </summary>
        private void SyncTable(IDbConnection connection, string mobileName, DataTableMobile table, bool allowFailure)
        {
            // sync to local table

            bool syncSuccess = true;
            connection.BeginTransaction();
            try
            {
                string deleteCommand = @"DELETE FROM " + mobileName;
                try
                {
                    // A failed delete is only logged and the inserts still run against whatever
                    // rows remain.
                    connection.Execute(deleteCommand);
                }
                catch (Exception)
                {
                    Services.Log.Error("LocalDb", "Failed execution: " + deleteCommand);
                }

                var tableInfo = connection.TableInfo(mobileName);
                Services.Log.Debug("LocalDb",
                                   $"Syncing local table {mobileName} ({tableInfo.Count} columns) with server table ({table.Columns.Count} columns)");
                // A column count mismatch is only logged. Values bind by position, so the server
                // column order must line up with the local schema.
                if (tableInfo.Count != table.Columns.Count)
                {
                    Services.Log.Warning("LocalDb",
                                         $"Local database table {mobileName} column count mismatch with server table (l:{tableInfo.Count} to r:{table.Columns.Count})");
                }

                // One placeholder per local column. For example, 3 local columns give "INSERT OR
                // IGNORE INTO t VALUES (?,?,?);". OR IGNORE makes SQLite skip rows that break a
                // constraint, such as a duplicate key, instead of failing.
                var insertCommand = $"INSERT OR IGNORE INTO {mobileName} VALUES (";
                for (int i = 0; i < tableInfo.Count; i++)
                {
                    insertCommand += (i == 0 ? "?" : ",?");
                }

                insertCommand += ");\n";

                foreach (var row in table.Rows)
                {
                    connection.CreateCommand(insertCommand, row.Cells.ToArray()).ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // The rollback restores the deleted rows. Without allowFailure the wrapped
                // exception aborts the whole sync in PerformDatabaseSync.
                connection.Rollback();
                syncSuccess = false;
                if (!allowFailure)
                {
                    throw new Exception("Error filling local database", e);
                }
            }

            if (syncSuccess)
            {
                connection.Commit();
            }
        }

        /// <summary>
        /// Opens a new connection from the platform source; the caller must dispose it.
        /// </summary>
        public IDbConnection GetConnection()
        {
            return SQLite.GetConnection();
        }

        public void DeleteDatabase()
        {
            SQLite.DeleteDatabase();
        }
    }
}
