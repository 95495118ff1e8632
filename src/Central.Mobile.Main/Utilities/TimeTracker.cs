/*
 * Builds a timeline of the places a workflow token has passed through from its transition log. It
 * also attaches billing data to periods that carry a time-track record. The constructor loads the
 * transitions, the work-log time-track settings and the place sort order, then calls
 * CalculateStateHistory. That method turns each kept transition into a StatePeriod that ends when
 * the next kept one begins. The last period runs up to the current time. Reload fetches the
 * transitions again but keeps the settings and places already loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Utilities.TimeTrack
{
    public class StateBillingInvItem
    {
        public int ItemId { get; set; }
        public bool ChargeClient { get; set; }
    }

    /// <summary>
    /// Holds a period's billing category, the time-track row id, billed and charge flags, and the
    /// inventory items of its category.
    /// </summary>
    public class StateBillingInfo
    {
        public StateBillingInfo()
        {
            CategoryId = 0;
            CategoryName = String.Empty;
            Id = 0;
            Billed = false;
            CostCenterCodeId = 0;
            InventoryItems = new List<StateBillingInvItem>();
        }

        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public long Id { get; set; } //Row id of billing master table (Id of transition)
        public bool Billed { get; set; }
        public bool ChargeClient { get; set; }
        public int CostCenterCodeId { get; set; }
        public List<StateBillingInvItem> InventoryItems { get; set; }

        /// <summary>
        /// Copies the category, id and charge flag from a settings row. It takes the name (the
        /// category's Path) and the cost centre from the matching billing category, then reloads
        /// the inventory items for that category.
        /// </summary>
        public void LoadBillingInfo(BillingTimeTrackSettings settingsRow)
        {
            CategoryId = settingsRow.BillingCategoryId;
            Id = settingsRow.Id;
            ChargeClient = settingsRow.ChargeClient;

            var category = Services.BillingCategories.FirstOrDefault(a => a.Id == CategoryId);
            if (category != null)
            {
                CategoryName = category.Path;
                CostCenterCodeId = category.CostCentreCodeId;
            }

            LoadInventoryItems();
        }

        /// <summary>
        /// Clears the list first, so repeated calls do not add duplicates. It then keeps the rows
        /// of the whole billing_category_inv_item table whose category matches CategoryId.
        /// </summary>
        public void LoadInventoryItems()
        {
            InventoryItems.Clear();

            var result = Services.DataAccess.GetTableData("billing_category_inv_item");
            var table = result.GetValue().Tables[0];
            foreach (DataRowMobile row in table.Rows)
            {
                if ((int)row["billing_category_id"] == CategoryId)
                {
                    InventoryItems.Add(new StateBillingInvItem() { ItemId = (int)row["inventory_item_id"], ChargeClient = (bool)row["charge_client"] });
                }
            }
        }
    }

    /// <summary>
    /// One stay in a place: when it was entered, by whom, through which transition, and when it
    /// ended.
    /// </summary>
    public class StatePeriod
    {
        public StatePeriod()
        {
            BillingInfo = new StateBillingInfo();
        }

        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string TransitionIn { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string UserName { get; set; }
        public int UserRef { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Depends on EndTime, which CalculateStateHistory sets from the next period's start, or
        /// UpdateCurrentState sets to now for the last period.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                return EndTime.Subtract(StartTime);
            }
        }
        /// <summary>
        /// Created in the constructor and never replaced, so it is never null.
        /// CalculateStateHistory fills it in place.
        /// </summary>
        public StateBillingInfo BillingInfo { get; private set; }
        public bool TimeTrackedState { get; set; }
        public bool BillableState { get; set; }
    }

    public class TimeTracker
    {
        private IWorkflowObject _wfObject;
        private List<TransitionLog> _transitionHistory;
        private List<StatePeriod> _stateHistory;
        private List<WorkLogTimeTrackSettings> _workLogTimeTrackSettings;
        private List<WorkflowPlaceSortOrder> _places;
        private long _itemIdFilter;

        /// <summary>
        /// An item id of 0 turns off the item filter, so every transition is used.
        /// </summary>
        public TimeTracker(IWorkflowObject wfObject) : this(wfObject, 0) { }

        /// <summary>
        /// The Ignore and AlwaysShow options are set before the history is first computed. Changing
        /// them later has no effect until CalculateStateHistory runs again.
        /// </summary>
        public TimeTracker(IWorkflowObject wfObject, long itemId)
        {
            _itemIdFilter = itemId;
            _wfObject = wfObject;
            _stateHistory = new List<StatePeriod>();
            IgnoreSelfTransitions = true;
            IgnoreHiddenStates = true;
            IgnoreTimeBilling = false;
            AlwaysShowCurrent = false;
            LoadTransitionHistory();
            LoadWorkLogTimeTrackSettings();
            LoadPlaces();
            CalculateStateHistory();
        }

        private void LoadTransitionHistory()
        {
            _transitionHistory = new List<TransitionLog>();
            var table = _wfObject.GetTransitionHistory().Tables[0];

            foreach(DataRowMobile row in table.Rows)
            {
                _transitionHistory.Add(new TransitionLog(row));
            }
        }

        private void LoadWorkLogTimeTrackSettings()
        {
            _workLogTimeTrackSettings = new List<WorkLogTimeTrackSettings>();

            using (var conn = Services.Database.GetConnection())
            {
                foreach (var workLogType in conn.Table<WorkLogTimeTrackSettings>())
                {
                    _workLogTimeTrackSettings.Add(workLogType);
                }
            }
        }

        private void LoadPlaces()
        {
            _places = new List<WorkflowPlaceSortOrder>();

            using (var conn = Services.Database.GetConnection())
            {
                foreach (var workflowPlace in conn.Table<WorkflowPlaceSortOrder>())
                {
                    _places.Add(workflowPlace);
                }
            }
        }

        /// <summary>
        /// True when any time-track setting for this state has IncludeInTotal above zero.
        /// </summary>
        private bool IsTimeTrackedState(string state)
        {
            foreach (var workLogType in _workLogTimeTrackSettings)
            {
                if (workLogType.State == state && workLogType.IncludeInTotal > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the list in place, so references taken from StateHistory see the new periods.
        /// An empty log, or no transitions for the filtered item, leaves the list empty.
        /// </summary>
        public void CalculateStateHistory()
        {
            _stateHistory.Clear();
            if (_transitionHistory.Count == 0) { return; }

            // Transitions are sorted by time, so each period closes at the start of the next one
            // in time order.
            var transitions = _itemIdFilter > 0 ? _transitionHistory.Where(a => a.ItemId == _itemIdFilter).OrderBy(a => a.TransitionTime).ToArray() : _transitionHistory.OrderBy(a => a.TransitionTime).ToArray();
            if (!transitions.Any()) { return; }

            var billingResult = Services.DataAccess.GetTableData("billing_time_track");
            var billingTable = billingResult.GetValue();
            var tsSettingResult = Services.DataAccess.GetTableData("billing_time_track_settings");
            var tsSettingTable = tsSettingResult.GetValue();

            // Only place entries for this token's workflow are used for display names and the
            // hidden flag.
            var workflowPlaces = _places.Where(a => a.SortWorkflow == _wfObject.GetWorkflow()).ToArray();

            bool firstState = true;

            var totalStates = transitions.Length;
            var itemCounter = -1;
            
            foreach (var transition in transitions)
            {
                itemCounter++;
                var statePeriod = new StatePeriod();
                string currentPlace = transition.CurrentPlace;
                string prevPlace = string.Empty;
                if (transition.PreviousPlace != null)
                    prevPlace = transition.PreviousPlace;

                // A transition back into the same place is dropped unless it has a time-track id
                // and billing is not ignored. With AlwaysShowCurrent, the last transition is also
                // kept.
                if (IgnoreSelfTransitions && currentPlace == prevPlace)
                {
                    var doSkip = transition.TimeTrackId == 0 || IgnoreTimeBilling;
                    if (itemCounter == totalStates - 1 && AlwaysShowCurrent)
                    {
                        doSkip = false;
                    }

                    // A dropped transition does not close the open period. With A at t0, A→A at t1
                    // and B at t2, period A runs from t0 to t2.
                    if (doSkip) 
                        continue;
                }

                var hiddenState = false;
                // The raw place id is shown when no sort-order entry matches.
                var fmtedName = currentPlace;
                
                foreach (var wfPlace in workflowPlaces)
                {
                    if (wfPlace.SortPlaceId == currentPlace)
                    {
                        fmtedName = wfPlace.SortPlaceDisplayName;
                        hiddenState = wfPlace.Hidden;
                        break;
                    }
                }

                // Hidden places are dropped the same way, so the period before them stretches
                // across the hidden time.
                if (IgnoreHiddenStates && hiddenState) { continue; }

                statePeriod.StartTime = transition.TransitionTime;
                statePeriod.TransitionIn = transition.TransitionDN;
                statePeriod.Id = transition.CurrentPlace;
                statePeriod.UserName = transition.UserName ?? "";
                statePeriod.Comment = transition.AdditionalInfo;
                statePeriod.DisplayName = fmtedName;
                statePeriod.UserRef = transition.UserRef;
                statePeriod.TimeTrackedState = false;
                if (transition.IsAutoTransition)
                {
                    statePeriod.TransitionIn += " (Auto)";
                };

                statePeriod.TimeTrackedState = IsTimeTrackedState(statePeriod.Id);

                // The first kept transition has no earlier period to close.
                if (firstState)
                {
                    firstState = false;
                    _stateHistory.Add(statePeriod);
                }
                else
                {
                    var prevStateData = _stateHistory[_stateHistory.Count - 1];
                    // The new transition ends the previous period. Its time-track id also
                    // describes that previous period, so billing data is written there.
                    prevStateData.EndTime = statePeriod.StartTime;

                    if (transition.TimeTrackId > 0)
                    {
                        Services.Log.Debug("TimeTracker", "Transition TimeTrackId " + transition.TimeTrackId);
                        // Billing rows are limited to this token, then matched on the transition's
                        // TimeTrackId. Values are copied only when the row's settings id also
                        // exists in the settings table.
                        foreach (var row in billingTable["billing_time_track"].Rows.Where(a => (int)a["token_id"] == TokenId))
                        {
                            if ((long)row["id"] == transition.TimeTrackId)
                            {
                                Services.Log.Debug("TimeTracker", "Found matching transition id");
                                var settingsId = (int)row["time_tracker_settings_id"];
                                var selectedSetting = tsSettingTable.Tables[0].Rows.Where(a => (int)a["id"] == settingsId).ToArray();
                                if (selectedSetting.Length > 0)
                                {
                                    Services.Log.Debug("TimeTracker", "Found matching settings id " + settingsId);

                                    prevStateData.BillingInfo.Billed = (bool)row["billed"];
                                    prevStateData.BillingInfo.CategoryId = (int)row["billing_category_id"];
                                    prevStateData.BillingInfo.CategoryName = (string)row["billing_category"];
                                    prevStateData.BillingInfo.ChargeClient = (bool)selectedSetting[0]["charge_client"];
                                    prevStateData.BillingInfo.Id = transition.TimeTrackId;
                                    prevStateData.BillingInfo.CostCenterCodeId = (int)row["cost_center_code_id"];
                                }
                            }
                        }
                    }

                    _stateHistory.Add(statePeriod);
                }
            }

            // The last period is left open and given the current time as its end.
            UpdateCurrentState();
        }

        /// <summary>
        /// Call this again to move the open period's end to now before reading durations or
        /// GetTotalTime.
        /// </summary>
        public void UpdateCurrentState()
        {
            if (_stateHistory.Count > 0)
            {
                _stateHistory[_stateHistory.Count - 1].EndTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Adds up the durations of every period in the history, whatever their TimeTrackedState.
        /// </summary>
        public TimeSpan GetTotalTime()
        {
            TimeSpan ts = new TimeSpan();
            foreach (var statePeriod in _stateHistory)
            {
                ts = ts.Add(statePeriod.Duration);
            }

            return ts;
        }

        /// <summary>
        /// Only the transition log is reloaded; work-log settings and places keep the values from
        /// construction.
        /// </summary>
        public void Reload()
        {
            LoadTransitionHistory();
            CalculateStateHistory();
        }

        public bool IgnoreSelfTransitions { get; set; }

        public bool IgnoreHiddenStates { get; set; }

        public List<StatePeriod> StateHistory
        {
            get { return _stateHistory; }
        }

        public int TokenId
        {
            get { return _wfObject.GetTokenId(); }
        }

        /// <summary>
        /// The last period, i.e. the place the token is in now, or null when no period was built.
        /// </summary>
        public StatePeriod CurrentState
        {
            get 
            {
                if (_stateHistory.Count > 0)
                    return _stateHistory[_stateHistory.Count - 1];
                
                return null;
            }
        }

        public bool IgnoreTimeBilling { get; set; }

        public bool AlwaysShowCurrent { get; set; }

        public string Workflow { get => _wfObject.GetWorkflow(); }
    }
}
