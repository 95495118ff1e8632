/*
 * Collects helpers that read the local database, global configuration and the logged-in user
 * through the shared Services object. They cover locking periods, related searches, form report
 * links, saved passwords, unique ids, a user access check and running async work on the UI thread.
 * Each database helper opens its own connection inside a using block, so no connection outlives a
 * call. The one piece of instance state is the cached related-search limit. Only the Random used
 * for ids is static.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Xamarin.Forms;

namespace Central.Mobile.Main.Utilities
{
	public class MiscUtils
	{
		/// <summary>
		/// Holds -1 until MaxRelatedSearchResults first runs, then caches the resolved limit for
		/// the life of this instance.
		/// </summary>
		private int _maxRelatedSearchResults = -1;

		public MiscUtils ()
		{
		}

		/// <summary>
		/// Returns true only when the named group exists, is active, and the local date of dateUtc
		/// is on or before the end of its lock date. A missing group, an inactive group or an empty
		/// table returns false.
		/// </summary>
		public bool IsLockGroupActive(string lockGroupCodeName, DateTime dateUtc)
		{
            // A user whose GroupAdministration policies include AllowModBeforeLockDate is never
            // locked out, so the database is not read.
            if (Services.CentralInstance.LoggedInUser.EnabledPolicies["GroupAdministration"].Contains("AllowModBeforeLockDate"))
            {
                return false;
            }

            using (IDbConnection conn = Services.Database.GetConnection()) {
				ITableQuery<LockingPeriodGroup> lockingPeriodGroup = conn.Table<LockingPeriodGroup> ();
				// The Count check avoids the lookup on an empty table. FirstOrDefault still gives
				// null when no row has this code name.
				if (lockingPeriodGroup.Count () > 0) {
                    var selectedLockGroup = lockingPeriodGroup.Where(g => g.CodeName == lockGroupCodeName).FirstOrDefault();

                    if (selectedLockGroup != null)
                    {
                        if (!selectedLockGroup.Active) { return false; }

                        DateTime lockDate = selectedLockGroup.LockDate();
                        // Moves the lock date to its last second, so the whole day counts. A lock
                        // date at midnight of day D becomes D 23:59:59.
                        lockDate = lockDate.AddHours(23).AddMinutes(59).AddSeconds(59);
                        // dateUtc goes through ToUserLocalTime and is cut to a date before the
                        // compare. Any local date up to and including D is therefore inside the
                        // locked period.
                        return (lockDate >= dateUtc.ToUserLocalTime().Date);
                    }
				}
			}

			return false;
		}

        /// <summary>
        /// Returns the group row with this code name, or null when the table is empty or no row
        /// matches.
        /// </summary>
        public LockingPeriodGroup GetLockingGroup(string lockGroupCodeName)
        {
            using (IDbConnection conn = Services.Database.GetConnection())
            {
                ITableQuery<LockingPeriodGroup> lockingPeriodGroup = conn.Table<LockingPeriodGroup>();
                if (lockingPeriodGroup.Count() > 0)
                {
                    return lockingPeriodGroup.Where(g => g.CodeName == lockGroupCodeName).FirstOrDefault();
                }
            }

            return null;
        }

        /// <summary>
        /// Falls back to the code name wrapped in brackets when no group matches, so a code name X
        /// shows as "[X]".
        /// </summary>
        public string LockGroupDisplayName(string lockGroupCodeName)
        {
            using (IDbConnection conn = Services.Database.GetConnection()) {
                ITableQuery<LockingPeriodGroup> lockingPeriodGroup = conn.Table<LockingPeriodGroup>();
                if (lockingPeriodGroup.Count() > 0)
                {
                    var selectedLockGroup = lockingPeriodGroup.Where(g => g.CodeName == lockGroupCodeName).FirstOrDefault();
                    if (selectedLockGroup != null)
                    {
                        return selectedLockGroup.DisplayName;
                    }
                }
            }

            return $"[{lockGroupCodeName}]";
        }

        /// <summary>
        /// Runs the related query against the token ids and returns its data set. It returns null
        /// when relatedQuery is null, and the value of the last attempt otherwise.
        /// </summary>
        public IDataSetMobile PerformRelatedSearch(RelatedQuery relatedQuery, WorkflowEngineMobile.TokenSearchOptions searchOptions, params int[] tokenIds)
        {
            if (relatedQuery != null)
            {
                ReturnValue<IDataSetMobile> results = null;
                // The stored query is a format string; its {0} is replaced by the ids joined with
                // commas, e.g. ids 4, 9 give "4,9".
                var sql = string.Format(relatedQuery.Query, string.Join(",", tokenIds));

                Services.Log.Debug("RelatedSearch", "Related Search SQL: " + sql);

                // Retries the search up to 10 times while the result is missing or has errors.
                // Each try is capped at MaxRelatedSearchResults rows.
                for (int attempt = 0; (results == null || results.HasErrors()) && attempt < 10; attempt++)
                {
                    results = Services.WorkflowEngine.SearchTokens(relatedQuery.RelatedWorkflow, sql, true, 0, MaxRelatedSearchResults, searchOptions);
                }

                return results?.GetValue();
            }

            return null;
        }

        /// <summary>
        /// Matches on both the workflow id and the query id; gives null when no row matches.
        /// </summary>
        public RelatedQuery GetRelatedSearch(string workflowId, int relatedSearchId)
        {
            using (IDbConnection conn = Services.Database.GetConnection())
            {
                return conn.Table<RelatedQuery>().Where(r => r.WorkflowId == workflowId && r.Id == relatedSearchId).FirstOrDefault();
            }
        }

        /// <summary>
        /// Reads mobile.maxRelatedSearchResults from global config on first access and keeps that
        /// value. Later changes to the config are not seen by this instance.
        /// </summary>
        public int MaxRelatedSearchResults
        {
            get
            {
                if (_maxRelatedSearchResults < 0)
                {
                    int maxResults;
                    if (Services.GlobalConfig.ContainsKey("mobile.maxRelatedSearchResults") && int.TryParse(Services.GlobalConfig["mobile.maxRelatedSearchResults"], out maxResults))
                    {
                        _maxRelatedSearchResults = maxResults;
                    }

                    // Covers a missing key, a value that does not parse, and a negative value, all
                    // of which end at 50. A configured 0 is kept.
                    if (_maxRelatedSearchResults < 0)
                    {
                        _maxRelatedSearchResults = 50;
                    }
                }

                return _maxRelatedSearchResults;
            }
        }

        private static Random _randomNumber = new Random();
        /// <summary>
        /// Builds a numeric id from the current UTC ticks and a random number in 1000000–9999998,
        /// since Random.Next excludes its upper bound.
        /// </summary>
        public long GetUniqueId()
        {
            string currentTicks = DateTime.UtcNow.Ticks.ToString();
            string sevenDigitRandomNumber = _randomNumber.Next(1000000, 9999999).ToString();

            // Joins the first 4 tick digits, the 7 random digits and 8 tick digits from offset 6
            // into one 19-digit string, then parses it as a long.
            return Convert.ToInt64(currentTicks.Substring(0, 4) + sevenDigitRandomNumber + currentTicks.Substring(6, 8));
        }

        /// <summary>
        /// Builds a report URL for the FormReport with this id, or returns an empty string when no
        /// such report exists. The tokens supply parameter values.
        /// </summary>
        public string GetFormReportLink(int formReportId, string reportFormat, params TokenMobile[] tokens)
        {
            using (IDbConnection conn = Services.Database.GetConnection())
            {
                FormReport form = conn.Table<FormReport>().Where(r => r.Id == formReportId).FirstOrDefault();

                if (form == null)
                {
                    return string.Empty;
                }

                // Starts the query string with the format. Each parameter row then adds
                // "&name=value", e.g. "format=pdf&id=42".
                string parameterList = "format=" + reportFormat;

                foreach (FormReportParameter param in conn.Table<FormReportParameter>().Where(r => r.FormReportId == formReportId))
                {
                    parameterList += "&" + param.Name + "=";
                    // The stored value names a source, matched after trimming and lowercasing. Any
                    // unrecognised value leaves the parameter present with an empty value.
                    switch (param.Value.Trim().ToLower())
                    {
                        case "ref":
                            // ref, workflow and token_id read the first token, so these cases need
                            // at least one token. token_ids uses every token.
                            parameterList += tokens[0].Ref;
                            break;

                        case "workflow":
                            parameterList += tokens[0].Workflow;
                            break;

                        case "token_id":
                            parameterList += tokens[0].TokenId.ToString();
                            break;

                        case "token_ids":
                            parameterList += string.Join(",", tokens.Select(t => t.TokenId));
                            break;

                        case "country":
                            parameterList += Services.CentralInstance.LoggedInUser.TimeZoneCountryId.ToString();
                            break;

                        case "state":
                            parameterList += Services.CentralInstance.LoggedInUser.TimeZoneStateId.ToString();
                            break;

                        case "gstrate":
                            parameterList += Services.GlobalConfig["Billing.gstRate"];
                            break;

                        default:
                            break;
                    }

                }

                // Gets an auth code for this report file and exact parameter list. The same list
                // is then appended to the URL after the report name.
                var authCode = Services.DataAccess.CreateAuthCode(0, 0, form.FileName, parameterList);
                return Services.CentralInstance.Protocol + "://" + Services.CentralInstance.ServerAddress + Services.GlobalConfig["wfengine.resource"] + "?authcode=" + authCode.GetValue() + "&report=" + form.FileName + "&" + parameterList;
            }
        }

        /// <summary>
        /// Wraps Device.BeginInvokeOnMainThread, which returns nothing, in a Task. The caller can
        /// then await the result of work done on the UI thread.
        /// </summary>
        public Task<T> BeginInvokeOnMainThreadAsync<T>(Func<Task<T>> aFunction)
        {
            TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
            // The lambda is async, so awaiting aFunction happens on the main thread. Its result or
            // exception is passed on through the TaskCompletionSource.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    tcs.SetResult(await aFunction());
                }
                catch (Exception exception)
                {
                    tcs.SetException(exception);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Same bridge for work that returns nothing. The task completes with true on success or
        /// faults with the thrown exception.
        /// </summary>
        public Task<bool> BeginInvokeOnMainThreadAsync(Func<Task> aFunction)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await aFunction();
                    tcs.SetResult(true);
                }
                catch (Exception exception)
                {
                    tcs.SetException(exception);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Looks up a stored password by server and user name. Any exception from the query gives
        /// null, the same as no match.
        /// </summary>
        public SavedPassword GetSavedPassword(string aServer, string aUsername)
        {
            using (IDbConnection conn = Services.Database.GetConnection())
            {
                // Both keys are lowercased and trimmed here and in SavePassword, so a lookup
                // matches what was stored whatever the case or spacing.
                aServer = aServer.ToLower().Trim();
                aUsername = aUsername.ToLower().Trim();
                try
                {
                    return conn.Table<SavedPassword>().Where(r => r.Server == aServer && r.Username == aUsername).FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Stores or refreshes the password for this server and user. The expiry comes from
        /// mobile.savedPasswordExpiryMins, with 43200 minutes as the default.
        /// </summary>
        public void SavePassword(string aServer, string aUsername, string aPassword)
        {
            using (IDbConnection conn = Services.Database.GetConnection())
            {
                aServer = aServer.ToLower().Trim();
                aUsername = aUsername.ToLower().Trim();
                SavedPassword savedPassword = conn.Table<SavedPassword>().Where(r => r.Server == aServer && r.Username == aUsername).FirstOrDefault();
                int minsToSave = 43200;
                string str;
                if (Services.GlobalConfig.TryGetValue("mobile.savedPasswordExpiryMins", out str))
                {
                    int.TryParse(str, out minsToSave);
                }

                // With no existing row, a new one is inserted under an id from GetUniqueId.
                if (savedPassword == null)
                {
                    conn.Insert(new SavedPassword()
                    {
                        ID = GetUniqueId(),
                        Server = aServer,
                        Username = aUsername,
                        Password = aPassword,
                        Expiry = DateTime.UtcNow.AddMinutes(minsToSave)
                    });
                    return;
                }

                // An existing row is rewritten under its own id only when the password changed or
                // the row has expired. An unchanged, unexpired entry keeps its old expiry.
                if (savedPassword.Password != aPassword || savedPassword.Expiry < DateTime.UtcNow)
                {
                    conn.InsertOrReplace(new SavedPassword()
                    {
                        ID = savedPassword.ID,
                        Server = aServer,
                        Username = aUsername,
                        Password = aPassword,
                        Expiry = DateTime.UtcNow.AddMinutes(minsToSave)
                    });
                }
            }
        }

        /// <summary>
        /// Returns false when the user's ContactManagement token is not in the InUse place, or when
        /// its access-rights row denies both desktop and mobile access.
        /// </summary>
        public bool CheckLoggedInUserAccess()
        {
            try
            {
                var loggedInUserRef = Services.CentralInstance.LoggedInUser.Ref;
                var wfObject = Services.WorkflowObjectFactory.GetNewFromRef(loggedInUserRef, "ContactManagement");
                if (wfObject.GetToken().CurrentPlace != "InUse")
                {
                    return false;
                }

                IDataSetMobile userData = wfObject.GetContentData();
                // With no access-rights row, no restriction applies and the method goes on to
                // return true.
                if (userData.TableHasRows("person_access_rights"))
                {
                    DataRowMobile row = userData["person_access_rights"].Rows[0];
                    if ((Boolean)row["allow_desktop_access"] == false && (Boolean)row["allow_mobile_access"] == false)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Services.Analytics.PostError(ex, "CheckLoggedInUserAccess", null);

                //Allow user access in case of an exception...
                return true;
            }

            return true;
        }
    }
}
