/*
 * Tracks the user's clock-on, clock-off and break state, mirrors each change to the server as a
 * TimeLogs workflow token, and queues changes in the local database when the server can't be
 * reached. Init clears every cache and state field, sends any queued events, then rebuilds the
 * state from the user's newest server time logs and starts a one-minute timer. ClockOn, ClockOff,
 * StartBreak and EndBreak update the in-memory times and try the server; a failed send becomes an
 * OfflineClockEvent row instead. The timer, and each Init, replay those rows oldest first under a
 * lock, stopping at the first one that still fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Xamarin.Essentials;

namespace Central.Mobile.Main
{
    /// <summary>
    /// Times held in the public properties are user-local; every value sent to the server goes
    /// through ToUserUniversalTime, and values read back go through ToUserLocalTime.
    /// </summary>
    public class Clock
    {
        /// <summary>
        /// Stored as an int in OfflineClockEvent.Type, so reordering these members would change how
        /// rows already queued are read back.
        /// </summary>
        public enum EventType { ClockOn, ClockOff, BreakStart, BreakEnd, AddTimeLog }
        /// <summary>
        /// Result of TransitionAllowed, derived from the mobile.offClockTransitions config value.
        /// </summary>
        public enum TransitionAction { Allow, Warn, Restrict }

        /// <summary>
        /// Lightweight id/name pair built from the database TimeLogType rows, which share this name
        /// and are reached by their full name below.
        /// </summary>
        public struct TimeLogType
        {
            public int TypeId;
            public string Name;
        }

        private Timer _timer;
        /// <summary>
        /// Makes ProcessOfflineEvents run one call at a time, because the Timers.Timer Elapsed
        /// handler runs on a pool thread and can overlap with Init.
        /// </summary>
        private readonly object _offlineEventsLock = new object();

        public DateTime? ClockedOnTime { get; set; }
        public DateTime? BreakStartTime { get; set; }
        public DateTime? LastClockOffTime { get; set; }
        public bool IsOnClock { get { return ClockedOnTime.HasValue; } }
        public bool IsOnBreak { get { return BreakStartTime.HasValue; } }

        /// <summary>
        /// Zero when not clocked on; otherwise measured against DateTime.Now, which is why
        /// ClockedOnTime must hold local time.
        /// </summary>
        public TimeSpan ClockedOnDuration { get
        {
            if (!IsOnClock)
                return new TimeSpan();
            return DateTime.Now.Subtract(ClockedOnTime.Value);
        } }

        public TimeSpan BreakDuration { get
        {
            if (!IsOnBreak)
                return new TimeSpan();
            return DateTime.Now.Subtract(BreakStartTime.Value);
        } }

        /// <summary>
        /// -1 means not looked up yet; the first read scans the local TimeLogType table and caches
        /// the id, and Init resets it to -1 to force a fresh lookup.
        /// </summary>
        private int _clockOnTimeLogType = -1;
        public int ClockOnTimeLogType
        {
            get
            {
                // If no time-point type named "clock on" in any case exists, the field stays -1
                // and each read scans the table again.
                if (_clockOnTimeLogType < 0)
                {
                    using (IDbConnection conn = Services.Database.GetConnection())
                    {
                        foreach (var tlt in conn.Table<Central.Mobile.Main.Database.DbClasses.TimeLogType>())
                            if (tlt.IsTimePoint && tlt.Name.ToLower() == "clock on")
                            {
                                _clockOnTimeLogType = tlt.Id;
                                break;
                            }
                    }
                }
                return _clockOnTimeLogType;
            }
        }

        private int _clockOffTimeLogType = -1;
        public int ClockOffTimeLogType
        {
            get
            {
                if (_clockOffTimeLogType < 0)
                {
                    using (IDbConnection conn = Services.Database.GetConnection())
                    {
                        foreach (var tlt in conn.Table<Central.Mobile.Main.Database.DbClasses.TimeLogType>())
                            if (tlt.IsTimePoint && tlt.Name.ToLower() == "clock off")
                            {
                                _clockOffTimeLogType = tlt.Id;
                                break;
                            }
                    }
                }
                return _clockOffTimeLogType;
            }
        }

        /// <summary>
        /// Token id of the open break time log on the server and its type id; -1 when unknown, for
        /// instance after a break start was queued offline.
        /// </summary>
        private int _breakTimeLogType = -1;
        private int _currentBreakTimeLogTokenId = -1;
        private int _currentBreakType = -1;
        List<TimeLogType> _breakTypes;

        /// <summary>
        /// Cached list of every type flagged IsBreak, built on first read and cleared by Init; an
        /// empty list is cached as well, so it is not re-queried.
        /// </summary>
        public IEnumerable<TimeLogType> BreakTimeLogTypes
        {
            get
            {
                if (_breakTypes != null)
                    return _breakTypes;

                using (IDbConnection conn = Services.Database.GetConnection())
                {
                    _breakTypes = new List<TimeLogType>();

                    foreach (var tlt in conn.Table<Central.Mobile.Main.Database.DbClasses.TimeLogType>())
                        if (tlt.IsBreak)
                            _breakTypes.Add(new TimeLogType { TypeId = tlt.Id, Name = tlt.Name });
                }

                return _breakTypes;
            }
        }

        List<TimeLogType> _otherLogTypes;

        /// <summary>
        /// Types the user may log freely: AllowTimeLog set and neither a break nor a time point.
        /// Cached on first read like BreakTimeLogTypes.
        /// </summary>
        public IEnumerable<TimeLogType> OtherTimeLogTypes
        {
            get
            {
                if (_otherLogTypes != null)
                    return _otherLogTypes;

                using (IDbConnection conn = Services.Database.GetConnection())
                {
                    _otherLogTypes = new List<TimeLogType>();

                    foreach (var tlt in conn.Table<Central.Mobile.Main.Database.DbClasses.TimeLogType>())
                        if (tlt.AllowTimeLog && !tlt.IsBreak && !tlt.IsTimePoint)
                            _otherLogTypes.Add(new TimeLogType { TypeId = tlt.Id, Name = tlt.Name });
                }

                return _otherLogTypes;
            }
        }

        /// <summary>
        /// Falls back to "Break" when no break type is known, e.g. when _currentBreakType is -1
        /// because the break start is still queued.
        /// </summary>
        public string CurrentBreakTypeName
        {
            get
            {
                foreach (TimeLogType btlt in BreakTimeLogTypes)
                    if (btlt.TypeId == _currentBreakType)
                        return btlt.Name;
                return "Break";
            }
        }

        /// <summary>
        /// Returns the user's clock-on, clock-off and break logs from the server, newest start_time
        /// first, or null when the user token or the search fails.
        /// </summary>
        private IDataSetMobile GetTimeLogsForLoggedInUser()
        {
            // Get logged in user's token
            TokenMobile loggedInUser = GetLoggedInUserToken();
            if (loggedInUser == null)
            {
                Services.Log.Error("Clock", "Unable to get logged in user's token");
                return null;
            }

            // Get time logs for user
            IDataSetMobile timeLogs = null;
            WorkflowEngineMobile.TokenSearchOptions options = new WorkflowEngineMobile.TokenSearchOptions()
            {
                CheckIsOwner = false,
                SortColumn = "start_time",
                SortOrder = "DESC"
            };

            // Builds a comma-prefixed id list: break types 7 and 9 give ",7,9", so with clock-on 3
            // and clock-off 4 the filter becomes "IN (3,4,7,9)"; with no break types it is "IN
            // (3,4)".
            var breakTypesCS = string.Concat(BreakTimeLogTypes.Select(t => "," + t.TypeId));

            var returnValue = Services.WorkflowEngine.SearchTokens("TimeLogs", string.Format("SELECT token_id FROM time_log WHERE person_token_id = {0} ", loggedInUser.TokenId) +
                string.Format("AND type_id IN ({0},{1}{2})", ClockOnTimeLogType, ClockOffTimeLogType, breakTypesCS), true, 0, 99, options);

            if (returnValue.HasValue())
                timeLogs = returnValue.GetValue();
            else if (returnValue.HasErrors())
                Services.Log.Error("Clock", "Unable to get time logs for logged in user: " + returnValue.GetError().ToString());

            return timeLogs;
        }

        /// <summary>
        /// Must be called before the clock is used; calling it again discards all cached types and
        /// state and rebuilds them.
        /// </summary>
        public void Init()
        {
            _clockOnTimeLogType = -1;
            _clockOffTimeLogType = -1;
            _breakTimeLogType = -1;
            _currentBreakTimeLogTokenId = -1;
            _currentBreakType = -1;
            _breakTypes = null;
            _otherLogTypes = null;

            ClockedOnTime = null;
            BreakStartTime = null;
            LastClockOffTime = null;

            // The old timer is stopped and disposed so repeated Init calls don't leave several
            // timers firing.
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;

            // Queued events are sent first so the server history read next already includes them.
            ProcessOfflineEvents();
            
            IDataSetMobile timeLogs = GetTimeLogsForLoggedInUser();
            if (timeLogs != null && timeLogs.TableHasRows(0))
            {
                Services.Log.Info("Clock", timeLogs.GetXml());

                // Rows come newest first, so the walk stops at the most recent clock-off or
                // clock-on. For example, rows [open break, clock on] leave the user on clock and
                // on break, while [clock off, clock on] leave the user off clock.
                foreach (var row in timeLogs.Tables[0].Rows)
                {
                    int timeLogTypeId = (int)row["type_id"];
                    DateTime startTime = (DateTime)row["start_time"];

                    if (timeLogTypeId == ClockOffTimeLogType)
                    {
                        Services.Log.Info("Clock", "Found 'clock off' time log at " + startTime.ToUserLocalTime() + " - not on clock");
                        ClockedOnTime = null;
                        BreakStartTime = null;
                        // Records when the user last clocked off; the break below means only the
                        // newest clock-off row is examined.
                        if (LastClockOffTime == null || startTime.ToUserLocalTime() > LastClockOffTime)
                            LastClockOffTime = startTime.ToUserLocalTime();
                        break;
                    }

                    foreach (var breakType in BreakTimeLogTypes)
                    {
                        if (timeLogTypeId == breakType.TypeId)
                        {
                            DateTime endTime = (DateTime)row["end_time"];
                            // An end_time whose year matches the database minimum date marks a
                            // break that has not ended; only the first such row, the newest, is
                            // taken as the current break.
                            if (BreakStartTime == null && endTime.Year == DbUtils.GetDatabaseMinDate().Year)
                            {
                                Services.Log.Info("Clock", "Found '" + breakType.Name + "' time log at " + startTime.ToUserLocalTime() + " with no end time - on break");
                                BreakStartTime = startTime.ToUserLocalTime();
                                _currentBreakTimeLogTokenId = (int)row["token_id"];
                                _currentBreakType = (int)row["type_id"];
                            }
                            else
                            {
                                Services.Log.Info("Clock", "Found '" + breakType.Name + "' time log at " + startTime.ToUserLocalTime() + " with end time - ignored");
                            }
                        }
                    }

                    // A clock-on is reached only when no newer clock-off was found, so the user is
                    // on clock from this time.
                    if (timeLogTypeId == ClockOnTimeLogType)
                    {
                        Services.Log.Info("Clock", "Found 'clock on' time log at " + startTime.ToUserLocalTime() + " - on clock");
                        ClockedOnTime = startTime.ToUserLocalTime();
                        break;
                    }
                }
            }

            // Fires every 60,000 ms (one minute) to retry queued events.
            _timer = new Timer(1000 * 60);
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();
        }

        /// <summary>
        /// Looks up the ContactManagement token for the logged-in user; null on error or no value.
        /// </summary>
        private TokenMobile GetLoggedInUserToken()
        {
            var loggedInUserContent = Services.WorkflowEngine.GetTokenByRefWorkflow(Services.CentralInstance.LoggedInUser.Ref, "ContactManagement");
            if (!loggedInUserContent.HasErrors() && loggedInUserContent.GetValue() != null)
                return loggedInUserContent.GetValue();
            else
                return null;
        }

        /// <summary>
        /// Builds a time_log row for the user and submits it as a new TimeLogs token through the
        /// CreateTimeLogMobile workflow. Returns false on any failure, and callers treat false as a
        /// reason to queue the event offline; response is non-null only when AddToken returned a
        /// value.
        /// </summary>
        private bool CreateTimeLog(int type, DateTime? startTime, DateTime? endTime, string actionName, out WorkflowResponseMobile response, bool useWorkingHours = false)
        {
            response = null;
            // Get logged in user's token
            TokenMobile loggedInUser = GetLoggedInUserToken();
            if (loggedInUser == null)
            {
                Services.Log.Error("Clock", "Failed to " + actionName + " - unable to get logged in user's token");
                return false;
            }

            // Create time log content
            IDataSetMobile timeLogContent = CreateEmptyTimeLog();
            // Errors from the content engine are already reported inside CreateEmptyTimeLog.
            if (timeLogContent == null)
                return false;
            timeLogContent["time_log"].AddRow(-1, "TimeLogs", -1, type, loggedInUser.TokenId,
                startTime.HasValue ? (object)startTime.Value : null, endTime.HasValue ? (object)endTime.Value : null, string.Empty, string.Empty,
                                                                      0, 0, 0, 0, Guid.Empty);

            // Create TimeLog token with NoAction workflow in transient state
            var wfProperties = new List<IWorkflowProperty>
            {
                Services.WorkflowEngine.GetNewWorkflowProperty("contentData", timeLogContent.GetXml()),
                Services.WorkflowEngine.GetNewWorkflowProperty("displayName", loggedInUser.DisplayName + " - " + actionName),
                Services.WorkflowEngine.GetNewWorkflowProperty("useWorkingHours", useWorkingHours ? "true" : "false")
            };

            var returnValue = Services.WorkflowEngine.AddToken("TimeLogs", "CreateTimeLogMobile", wfProperties.ToArray());
            if (!returnValue.HasValue())
            {
                if (returnValue.HasErrors())
                    Services.Log.Error("Clock", "Unable to " + actionName + " - error in AddToken: " + returnValue.GetError().Exception);
                else
                    Services.Log.Error("Clock", "Unable to " + actionName + " - AddToken returned no value");
                return false;
            }
            response = returnValue.GetValue();
            if (!response.Succeeded)
            {
                Services.Log.Error("Clock", "Unable to " + actionName + " - workflow error: " + response.StatusMessage);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the edited content of an existing time log through the UpdateViaMobile transition;
        /// false if the call fails or the workflow reports no success.
        /// </summary>
        private bool UpdateTimeLog(int tokenId, IDataSetMobile contentDS)
        {
            var returnValue = Services.WorkflowEngine.DoTransition("UpdateViaMobile", tokenId,
                Services.WorkflowEngine.GetNewWorkflowProperty("contentData", contentDS.GetXml()));
            if (!returnValue.HasValue())
            {
                if (returnValue.HasErrors())
                    Services.Log.Error("Clock", $"Unable to update time log {tokenId} - error: " + returnValue.GetError().Exception);
                else
                    Services.Log.Error("Clock", $"Unable to update time log {tokenId} - DoTransition returned no value");
                return false;
            }
            if (!returnValue.GetValue().Succeeded)
            {
                Services.Log.Error("Clock", $"Unable to update time log {tokenId} - workflow error: {returnValue.GetValue().StatusMessage}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true both when the server accepted the clock-on and when it was queued; false
        /// only when an exception was thrown, in which case the local clock-on is undone.
        /// </summary>
        public bool ClockOn(DateTime time)
        {
            if (IsOnClock)
                return true;

            try
            {
                // Set before sending so the user is on clock locally even while offline.
                ClockedOnTime = time;
                // An open log is sent with the database minimum date as its end time.
                if (!CreateTimeLog(ClockOnTimeLogType, ClockedOnTime.Value.ToUserUniversalTime(), DbUtils.GetDatabaseMinDate(), "Clock On", out WorkflowResponseMobile response))
                {
                    // Store clock on time so it can be sent when internet is available
                    using (IDbConnection conn = Services.Database.GetConnection())
                    {
                        conn.Insert(new OfflineClockEvent() {Type = (int)EventType.ClockOn, Time = ClockedOnTime.Value});
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Services.Analytics.PostError(e, "Clock");
                ClockedOnTime = null;
                return false;
            }
        }

        /// <summary>
        /// Mirrors ClockOn: on a failed send the clock-off is queued, and either way the user is
        /// marked off clock locally.
        /// </summary>
        public bool ClockOff(DateTime time)
        {
            if (!IsOnClock)
                return true;

            try
            {
                if (!CreateTimeLog(ClockOffTimeLogType, time.ToUserUniversalTime(), DbUtils.GetDatabaseMinDate(), "Clock Off", out WorkflowResponseMobile response))
                {
                    // Store clock off time so it can be sent when internet is available
                    using (IDbConnection conn = Services.Database.GetConnection())
                    {
                        conn.Insert(new OfflineClockEvent() { Type = (int)EventType.ClockOff, Time = time });
                    }
                }

                ClockedOnTime = null;
                LastClockOffTime = time;

                return true;
            }
            catch (Exception e)
            {
                Services.Analytics.PostError(e, "Clock");
                return false;
            }
        }

        /// <summary>
        /// Falls back to "Break" when the id is not a known break type.
        /// </summary>
        private string BreakTypeName(int breakTypeId)
        {
            foreach (var breakType in BreakTimeLogTypes)
                if (breakType.TypeId == breakTypeId)
                    return breakType.Name;

            return "Break";
        }

        /// <summary>
        /// On success the new token id is kept so EndBreak can close that log directly; on a queued
        /// start both ids are reset, so EndBreak must search for the log or queue its end after the
        /// start.
        /// </summary>
        public bool StartBreak(DateTime time, int breakTypeId)
        {
            if (IsOnBreak)
                return true;

            try
            {
                BreakStartTime = time;

                if (!CreateTimeLog(breakTypeId, BreakStartTime.Value.ToUserUniversalTime(), DbUtils.GetDatabaseMinDate(),
                    BreakTypeName(breakTypeId), out WorkflowResponseMobile response))
                {
                    // Store start of break so it can be sent when internet is available
                    using (IDbConnection conn = Services.Database.GetConnection())
                    {
                        conn.Insert(new OfflineClockEvent() {Type = (int)EventType.BreakStart, Time = time, BreakTypeId = breakTypeId });
                    }

                    _currentBreakTimeLogTokenId = -1;
                    _currentBreakType = -1;
                }
                else
                {
                    // If the response has no value, -1 is stored and the log is found later by
                    // searching.
                    _currentBreakTimeLogTokenId = response?.Token.TokenId ?? -1;
                    _currentBreakType = breakTypeId;
                }

                return true;
            }
            catch (Exception e)
            {
                Services.Analytics.PostError(e, "Clock");
                BreakStartTime = null;
                return false;
            }
        }

        /// <summary>
        /// Uses the remembered token id when there is one; otherwise looks only at the user's
        /// newest time log and adopts it when it is a break whose end year equals the minimum-date
        /// year and no local break start is set, remembering its token and type ids.
        /// </summary>
        private IWorkflowObject GetCurrentBreakWfObj()
        {
            if (_currentBreakTimeLogTokenId > 0)
            {
                return Services.WorkflowObjectFactory.GetNewFromTokenId(_currentBreakTimeLogTokenId, "TimeLogs");
            }
            else
            {
                // No existing token ID, go looking for it
                IDataSetMobile timeLogs = GetTimeLogsForLoggedInUser();
                if (timeLogs != null && timeLogs.TableHasRows(0))
                {
                    var row = timeLogs.Tables[0].Rows[0];
                    int timeLogTypeId = (int)row["type_id"];
                    DateTime startTime = (DateTime)row["start_time"];

                    if (timeLogTypeId != ClockOffTimeLogType && timeLogTypeId != ClockOnTimeLogType)
                    {
                        foreach (var breakType in BreakTimeLogTypes)
                        {
                            if (timeLogTypeId == breakType.TypeId)
                            {
                                DateTime endTime = (DateTime)row["end_time"];
                                if (BreakStartTime == null && endTime.Year == DbUtils.GetDatabaseMinDate().Year)
                                {
                                    Services.Log.Info("Clock", "Found '" + breakType.Name + "' time log at " + startTime.ToUserLocalTime() + " with no end time - on break");
                                    _currentBreakTimeLogTokenId = (int)row["token_id"];
                                    _currentBreakType = (int)row["type_id"];
                                    return Services.WorkflowObjectFactory.GetNewFromTokenId(_currentBreakTimeLogTokenId, "TimeLogs");
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sets end_time on the first time_log row of the token's content and sends the update;
        /// false when the content has no such row or the update fails.
        /// </summary>
        private bool EndBreakTimeLog(IWorkflowObject timeLog, DateTime endTimeUTC)
        {
            var contentData = timeLog.GetContentData();
            if (contentData != null && contentData.TableHasRows("time_log"))
            {
                DataRowMobile row = contentData["time_log"].Rows[0];

                row["end_time"] = endTimeUTC;

                contentData["time_log"].UpdateRow(row);

                return UpdateTimeLog(timeLog.GetTokenId(), contentData);
            }
            return false;
        }

        /// <summary>
        /// Closes the current break on the server or queues the end offline, then clears the local
        /// break state; returns false only when an exception was thrown.
        /// </summary>
        public bool EndBreak(DateTime time)
        {
            if (!IsOnBreak)
                return true;

            try
            {
                var timeLog = GetCurrentBreakWfObj();
                if (timeLog != null)
                {
                    // A failed update is queued with the token id so replay can target that exact
                    // log.
                    if (!EndBreakTimeLog(timeLog, time.ToUserUniversalTime()))
                    {
                        // Store end of break so it can be sent when internet is available
                        using (IDbConnection conn = Services.Database.GetConnection())
                        {
                            conn.Insert(new OfflineClockEvent() {Type = (int)EventType.BreakEnd, Time = time, TokenId = timeLog.GetTokenId() });
                        }

                        BreakStartTime = null;

                        return true;
                    }
                }
                else
                {
                    using (IDbConnection conn = Services.Database.GetConnection())
                    {
                        // With no known log but a queued break start, the end is queued without a
                        // token id; because replay goes in Time order, the start is sent first and
                        // sets the id that GetCurrentBreakWfObj then uses.
                        if (conn.Table<OfflineClockEvent>().Count(e => e.Type == (int)EventType.BreakStart) > 0)
                        {
                            // Store end of break so it can be sent after its start, which is still to be sent
                            conn.Insert(new OfflineClockEvent() { Type = (int)EventType.BreakEnd, Time = time });
                        }
                        else
                            Services.Log.Warning("Clock", "Unable to find current break time log, ending break locally only");
                    }
                }

                BreakStartTime = null;
                _currentBreakTimeLogTokenId = -1;
                _currentBreakType = -1;

                return true;
            }
            catch (Exception e)
            {
                Services.Analytics.PostError(e, "Clock");
                return false;
            }
        }

        /// <summary>
        /// Creates a closed log of a free-form type straight away, with no offline queue;
        /// statusMessage carries the workflow's message or null when no response came back.
        /// </summary>
        public bool AddTimeLog(int typeId, DateTime startTime, DateTime endTime, bool useWorkingHours, out string statusMessage)
        {
            var actionName = "Time Log";
            // The display name comes from OtherTimeLogTypes; an id not in that list keeps the
            // generic "Time Log" name.
            foreach (var timeLogType in OtherTimeLogTypes)
            {
                if (timeLogType.TypeId == typeId)
                {
                    actionName = timeLogType.Name;
                    break;
                }
            }

            bool retVal = CreateTimeLog(typeId, startTime.ToUserUniversalTime(), endTime.ToUserUniversalTime(), actionName, out WorkflowResponseMobile response, useWorkingHours);
            statusMessage = response?.StatusMessage;
            return retVal;
        }

        /// <summary>
        /// Always allows work while on clock and not on break; otherwise the
        /// mobile.offClockTransitions config value decides, with a missing key or unknown value
        /// treated as Allow.
        /// </summary>
        public TransitionAction TransitionAllowed()
        {
            if (IsOnClock && !IsOnBreak)
                return TransitionAction.Allow;

            if (!Services.GlobalConfig.ContainsKey("mobile.offClockTransitions"))
                return TransitionAction.Allow;

            switch (Services.GlobalConfig["mobile.offClockTransitions"])
            {
                case "warn": return TransitionAction.Warn;
                case "restrict": return TransitionAction.Restrict;
                default: return TransitionAction.Allow;
            }
        }

        private IDataSetMobile CreateEmptyTimeLog()
        {
            var dataSet = Services.ContentEngine.GetDatabaseEmptyContent("TimeLogs");
            if (dataSet.HasErrors())
            {
                Services.Analytics.PostError(dataSet.GetError().Exception, "ContentEngine");
                return null;
            }
            return dataSet.GetValue();
        }

        /// <summary>
        /// Replays queued events oldest Time first, deleting each once sent; the first failure
        /// returns false and leaves that event and all later ones for the next run, so their order
        /// is kept.
        /// </summary>
        private bool ProcessOfflineEvents()
        {
            lock (_offlineEventsLock)
            using (IDbConnection conn = Services.Database.GetConnection())
            {
                OfflineClockEvent ce = conn.Table<OfflineClockEvent>().OrderBy(e => e.Time).FirstOrDefault();

                while (ce != null)
                {
                    bool success = false;
                    switch ((EventType) ce.Type)
                    {
                        case EventType.ClockOn:
                            success = CreateTimeLog(ClockOnTimeLogType,
                                ce.Time.ToUserUniversalTime(), ce.Time.ToUserUniversalTime(), "Clock On", out WorkflowResponseMobile response);
                            break;
                        case EventType.ClockOff:
                            success = CreateTimeLog(ClockOffTimeLogType,
                                ce.Time.ToUserUniversalTime(), ce.Time.ToUserUniversalTime(), "Clock Off", out response);
                            if (success)
                                LastClockOffTime = ce.Time;
                            break;
                        case EventType.BreakStart:
                            success = CreateTimeLog(ce.BreakTypeId,
                                ce.Time.ToUserUniversalTime(), DbUtils.GetDatabaseMinDate(), BreakTypeName(ce.BreakTypeId), out response);
                            if (success)
                            {
                                _currentBreakTimeLogTokenId = response?.Token.TokenId ?? -1;
                                _currentBreakType = ce.BreakTypeId;
                            }
                            break;
                        case EventType.BreakEnd:
                            // A stored token id is used directly; without one the open break is
                            // found via the remembered id set when the queued start was replayed.
                            var timeLog = ce.TokenId > 0 ? Services.WorkflowObjectFactory.GetNewFromTokenId(ce.TokenId, "TimeLogs") : GetCurrentBreakWfObj();
                            if (timeLog != null)
                                success = EndBreakTimeLog(timeLog, ce.Time.ToUserUniversalTime());
                            break;
                        case EventType.AddTimeLog:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    if (!success)
                        return false;

                    // Delete completed event
                    conn.Delete<OfflineClockEvent>(ce.Time);

                    // Get next event
                    ce = conn.Table<OfflineClockEvent>().OrderBy(e => e.Time).FirstOrDefault();
                }
            }
            return true;
        }

        /// <summary>
        /// Skips the retry when there is no internet access, so queued events wait for the next
        /// tick.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                Services.Log.Warning("Clock", "No internet connection, not running clock timer");
                return;
            }

            ProcessOfflineEvents();
        }
    }
}
