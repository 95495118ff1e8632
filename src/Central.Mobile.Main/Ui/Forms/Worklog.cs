/*
 * Collects a work log for one workflow item (start time, duration, notes, outcome, checklists,
 * signature, billing lines and photo attachments) and submits it as a single workflow transition.
 * OnLoad and OnRestore set up billing configuration and a ten-second timer. OnShowNewViewElement
 * seeds each view element once from the cached task content data or from the work log being
 * edited. OnViewElementValueChanged then keeps start time, end time, duration and the time-tracked
 * billing line in step, and timer ticks extend the duration until the user edits a time field.
 * OnConfirm validates the form and writes the work log, billing and checklist rows into the cached
 * content data. It then uploads attachments and calls DoTransition with that data as XML plus the
 * performed actions; OnSave and OnRestore carry the form state across recreation.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Ui.Attachments;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Form_Actions;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Central.Mobile.Main.Utilities;
using static Central.Mobile.Main.Utilities.Analytics;
using Central.Mobile.Main.Utilities.TimeTrack;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Newtonsoft.Json;
using Xamarin.Forms;
using Task = System.Threading.Tasks.Task;

namespace Central.Mobile.Main.Ui.Forms
  {
  public class Worklog : Form
    {
    #region Attachment

    /// <summary>
    /// A photo captured or chosen on the device and tracked through upload. Status moves from Local
    /// to Uploading, then to Uploaded on success, and back to Local on any failure so a later pass
    /// retries it.
    /// </summary>
    public class Attachment
      {
      /// <summary>
      /// Parsed from the part of the file name before the first "--". FormActionCompleted uses it
      /// to avoid adding the same file twice.
      /// </summary>
      public long UploadID;
      public string LocalFile;
      public AttachmentStatus Status;
      }

    public enum AttachmentStatus
      {
      Local,
      Uploading,
      Uploaded
      }

    #endregion

    #region AttachmentToProcess

    /// <summary>
    /// One entry of the JSON array sent as the "attachmentsToProcess" workflow property. This form
    /// fills only FileName, UploadId, ProcessType (always Add) and, when a locked type is
    /// configured, AttachmentTypes.
    /// </summary>
    public class AttachmentToProcess
      {
      public int? TokenId { get; set; }
      public string FileName { get; set; }
      public long? UploadId { get; set; }
      public int? CopyFromTokenId { get; set; }
      /// <summary>
      /// Each instance gets a fresh Guid when it is constructed, so two entries for the same file
      /// still differ here.
      /// </summary>
      public Guid Uid { get; set; } = Guid.NewGuid();
      public AttachmentProcessType ProcessType { get; set; }
      public int[] AttachmentTypes { get; set; }
      public List<AttachmentAccessRight> AccessRights { get; set; }
      public bool IsItemImage { get; set; }
      public bool IsInternal { get; set; }
      public string Description { get; set; }
      public AttachmentLocationType? LocationType { get; set; }
      public string LocationText { get; set; }
      public string SectionName { get; set; }
      public string SectionItemName { get; set; }
      public int Size { get; set; }
      }

    public enum AttachmentProcessType
      {
      Add,
      Delete,
      Copy,
      Update
      }

    #endregion

    #region AttachmentAccessRight

    public class AttachmentAccessRight
      {
      public int PersonRef { get; set; }
      public AttachmentAccessLevel AccessLevel { get; set; }
      }

    /// <summary>
    /// The numeric values are fixed explicitly from 0 to 4, so anything serialized as a number
    /// keeps its meaning if members are reordered.
    /// </summary>
    public enum AttachmentAccessLevel
      {
      None = 0,
      List = 1,
      View = 2,
      Update = 3,
      Delete = 4
      }

    #endregion

    #region AttachmentLocationType

    public enum AttachmentLocationType
      {
      File,
      Location,
      URL
      }

    #endregion

    /// <summary>
    /// Public table name string. The queries in this class reach that data through
    /// connection.Table&lt;WorkLogTimeTrackSettings&gt;() rather than through this constant.
    /// </summary>
    public const string TABLE_WORK_LOG_TIME_TRACK_SETTINGS = "work_log_time_track_settings";
    /// <summary>
    /// Built from _wfObj on first need by UpdateTimeTrackedBilling or LoadTimeTrackedBilling, and
    /// rebuilt in OnRestore. The last entry of its StateHistory is treated as the current state.
    /// </summary>
    Main.Utilities.TimeTrack.TimeTracker _timeTracker;
    /// <summary>
    /// The behaviour fields below are filled either by the lazy properties further down or directly
    /// by OnShowNewViewElement when the element is shown.
    /// </summary>
    CategoryPickerViewElementBehaviour _actionRequiredVEB;
    TextInputViewElementBehaviour _actionRequiredCommentVEB;
    BillingCategoryViewElementBehaviour _billingCategoryVEB;
    /// <summary>
    /// Default "charge client" flag handed to AddBillingAction. It is true only when invoice_type
    /// is "Actual" and the workflow's ChargeClientChecked config parses as true.
    /// </summary>
    bool _billingChargeClient;
    /// <summary>
    /// When true, billing lines are marked DisplayOnBill even if the client is not charged for
    /// them.
    /// </summary>
    bool _billingDisplayOnBillNoCharge;
    BillingListViewElementBehaviour _billingVEB;
    BillTo _billTo;
    CostCentreCodeViewElementBehaviour _costCentreCodeVEB;
    DurationPickerViewElementBehaviour _durationVEB;
    /// <summary>
    /// Tax rate read from the "Billing.gstRate" config; 0.0 when reading or converting fails.
    /// </summary>
    double _gstRate;
    /// <summary>
    /// Inventory markup scale of the bill-to company or contact; it stays 0 for any other bill-to
    /// type.
    /// </summary>
    int _invMarkupScaleId;
    /// <summary>
    /// Non-null only when OnLoad found an existing task_work_log row for the requested id;
    /// EditingExisting depends on it.
    /// </summary>
    WorkLog _loadedWorkLog;
    int? _natureId;
    bool _singlePublicWorkLog;
    DateTimePickerViewElementBehaviour _startTimeVEB;
    DateTimePickerViewElementBehaviour _endTimeVEB;

    /// <summary>
    /// Tri-state cache: null until StateHasTimeTrackBillingCategories has queried the database
    /// once.
    /// </summary>
    bool? _stateHasTimeTrackBillingCategories;
    IDataSetMobile _surveyLinkDS;
    /// <summary>
    /// Ticks every ten seconds into TimerElapsed to extend the duration while the user has not set
    /// the times by hand.
    /// </summary>
    Timer _timer;
    /// <summary>
    /// Either the id passed in the "workLogId" prop or a fresh unique id. It links billing lines
    /// (RelatedWorklogId), checklists and the transitionItemId property to this log.
    /// </summary>
    long _workLogId;
    IWorkflowObject _wfObj;
    /// <summary>
    /// Set once the user edits start time, end time or duration. After that the timer is never
    /// restarted by OnRestore, OnResume or InitialiseStartTime.
    /// </summary>
    bool _timerStopped;
    List<WorkLogTimeTrackSettings> _workLogTimeTrackSettings;
    /// <summary>
    /// Set when the log is signed and lock-when-signed is configured. It stops UpdateDuration,
    /// makes new question elements read-only and blocks AddBillingAction.
    /// </summary>
    bool _workLogLocked;
    List<Attachment> _attachments;

    public int ChargeMarkupScaleId { get; private set; }

    public int BillingTimeIncrements { get; private set; }

    public bool TaxInclusive { get; private set; }

    /// <summary>
    /// True only while a saved work log is being edited, not when creating a new one.
    /// </summary>
    public bool EditingExisting => _loadedWorkLog != null;

    public Checklists.Checklists Checklists { get; } = new Checklists.Checklists();

    /// <summary>
    /// Each lazy property looks the behaviour up by form id on first use. A failed lookup stores
    /// null, so the lookup is tried again on the next access.
    /// </summary>
    public BillingListViewElementBehaviour BillingVEB
      {
      get { return _billingVEB ?? (_billingVEB = Context.GetBehaviourFromId<BillingListViewElementBehaviour>("billing")); }
      }

    public DateTimePickerViewElementBehaviour StartTimeVEB
      {
      get { return _startTimeVEB ?? (_startTimeVEB = Context.GetBehaviourFromId<DateTimePickerViewElementBehaviour>("start_time")); }
      }

    public DateTimePickerViewElementBehaviour EndTimeVEB
      {
      get { return _endTimeVEB ?? (_endTimeVEB = Context.GetBehaviourFromId<DateTimePickerViewElementBehaviour>("end_time")); }
      }

    public DurationPickerViewElementBehaviour DurationVEB
      {
      get { return _durationVEB ?? (_durationVEB = Context.GetBehaviourFromId<DurationPickerViewElementBehaviour>("duration")); }
      }

    public BillingCategoryViewElementBehaviour BillingCategoryVEB
      {
      get { return _billingCategoryVEB ?? (_billingCategoryVEB = Context.GetBehaviourFromId<BillingCategoryViewElementBehaviour>("category")); }
      }

    public CostCentreCodeViewElementBehaviour CostCentreCodeVEB
      {
      get { return _costCentreCodeVEB ?? (_costCentreCodeVEB = Context.GetBehaviourFromId<CostCentreCodeViewElementBehaviour>("cost_centre_code")); }
      }

    public CategoryPickerViewElementBehaviour ActionRequiredVEB
      {
      get { return _actionRequiredVEB ?? (_actionRequiredVEB = Context.GetBehaviourFromId<CategoryPickerViewElementBehaviour>("action_required")); }
      }

    public TextInputViewElementBehaviour ActionRequiredCommentVEB
      {
      get { return _actionRequiredCommentVEB ?? (_actionRequiredCommentVEB = Context.GetBehaviourFromId<TextInputViewElementBehaviour>("action_required_comment")); }
      }

    public override string GetName()
      {
      return "worklog";
      }

    public override string GetUiName()
      {
      return "Work Log";
      }

    public override string GetCancelPromptTitle()
      {
      // A new log is abandoned, while an existing one only loses edits; the prompt wording follows
      // EditingExisting.
      if (!EditingExisting)
        {
        return "Abandon Work Log?";
        }
      return "Discard Changes?";
      }

    public override string GetCancelPromptMessage()
      {
      if (!EditingExisting)
        {
        return "You will lose any details entered in this work log.";
        }
      return string.Empty;
      }

    /// <summary>
    /// Chooses the start time for a new log. Outside a time-tracking state it is simply now. Inside
    /// one, the transition history is walked from newest to oldest to find when the item entered
    /// the current run of time-tracking states, or the nearest transition that carries an itemId.
    /// Either way the timer is started afterwards unless the user already stopped it.
    /// </summary>
    void InitialiseStartTime()
      {
      var connection = Services.Database.GetConnection();

      var workflow = Context.GetWorkflowObject().GetWorkflow();
      var wfSettings = new List<WorkLogTimeTrackSettings>();
      // The settings query is deferred, so it is copied into wfSettings inside the using block,
      // before the connection is disposed.
      using (connection)
        {
        var settings = connection.Table<WorkLogTimeTrackSettings>().Where(s => s.WorkflowId == workflow);
        foreach (var setting in settings)
          {
          wfSettings.Add(setting);
          }
        }

      // Outside a tracked state the start time is local now and the history is not consulted at
      // all.
      if (!IsTimeTrackingState(wfSettings, _wfObj.GetToken().CurrentPlace))
        {
        _startTimeVEB.StartTime = DateTime.Now;
        if (!_timerStopped)
          {
          _timer?.Start();
          }
        return;
        }

      //if in a timetracking state
      var transitionHistory = Services.MiscDataAccess.GetTransitionHistory(Context.GetWorkflowObject().GetTokenId());
      var history = transitionHistory.GetValue().Tables[0].Rows.ToList();
      // Sorts newest first, with rows that have no transitionTime placed last.
      history.Sort(
        (DataRowMobile x, DataRowMobile y) =>
        {
        if (x["transitionTime"] == null && y["transitionTime"] == null)
          {
          return 0;
          }
        if (x["transitionTime"] == null)
          {
          return 1;
          }
        if (y["transitionTime"] == null)
          {
          return -1;
          }
        // Negating CompareTo turns the ascending comparison into a descending one.
        return -((DateTime) x["transitionTime"]).CompareTo((DateTime) y["transitionTime"]);
        });
      var sortedHistory = history.ToArray();

      var workLogCreated = false;
      // History times are treated as UTC; the final value is converted with ToLocalTime.
      var thisStateEntryTime = DateTime.UtcNow;
      foreach (var row in sortedHistory)
        {
        // Every row visited overwrites the candidate start, so after a break it holds the time of
        // the row that caused the break; a null time falls back to now.
        thisStateEntryTime = (DateTime?) row["transitionTime"] ?? DateTime.UtcNow;
        // A transition that carries an itemId greater than 0 ends the walk, and its time becomes
        // the start.
        if (row["itemId"] != null && (long) row["itemId"] > 0)
          {
          workLogCreated = true;
          break;
          }

        var currentPlace = (string) row["currentPlace"];
        var previousPlace = string.Empty;
        if (row["previousPlace"] != null)
          {
          previousPlace = (string) row["previousPlace"];
          }

        // Example: newest T3 goes from tracked A to tracked B, and T2 goes from untracked X to A.
        // T3 does not match because A is tracked; T2 does, so the start is T2's time, when the
        // tracked run began.
        if (IsTimeTrackingState(wfSettings, currentPlace) && !IsTimeTrackingState(wfSettings, previousPlace))
          {
          //this is the first time we have entered the current state; start time is this transition's transitionTime
          workLogCreated = true;
          break;
          }
        }

      // Neither rule matched. The candidate now holds the oldest row's time, so it is reset to now
      // and replaced by the newest transition's time only if that transition landed in a tracked
      // state.
      if (!workLogCreated && sortedHistory.Length > 0)
        {
        //use the last/first transition's transitionTime
        thisStateEntryTime = DateTime.UtcNow;
        var currentPlace = (string) sortedHistory[0]["currentPlace"];
        if (IsTimeTrackingState(wfSettings, currentPlace))
          {
          thisStateEntryTime = (DateTime?) sortedHistory[0]["transitionTime"] ?? thisStateEntryTime;
          }
        }

      // The picker works in device local time, so the UTC entry time is converted here.
      _startTimeVEB.StartTime = thisStateEntryTime.ToLocalTime();
      if (!_timerStopped)
        {
        _timer?.Start();
        }
      }

    /// <summary>
    /// Called for every element as it is shown. The FormInitialised checks make the seeding run
    /// once per behaviour, so redisplay or restore does not overwrite user edits; the flag is set
    /// at the very end.
    /// </summary>
    public override void OnShowNewViewElement(ViewElementBehaviour behaviour)
      {
      var question = behaviour as ISurveyQuestionHandler;
      // Survey questions are bound to this form's checklists once, and are read-only if the log is
      // already locked.
      if (question != null && question.Question != null && !behaviour.FormInitialised)
        {
        Checklists.SetupQuestionHandler(_wfObj.GetRef(), _wfObj.GetWorkflow(), question);
        behaviour.IsEditable = !_workLogLocked;
        }

      var categoryPicker = behaviour as CategoryPickerViewElementBehaviour;
      if (categoryPicker != null)
        {
        // The root cause picker is matched by form id or by display name, so either descriptor
        // form finds it.
        if (behaviour.Descriptor.FormId == "root_cause" || behaviour.Descriptor?.Name == "Root Cause")
          {
          if (!behaviour.FormInitialised)
            {
            // The value comes from the first row of the cached "task" table. Any missing link in
            // the null-conditional chain gives null, which becomes SelectCategory(0).
            var rootCauseCategoryId = (int?) _wfObj?.GetCachedContentData()?["task"]?.Rows[0]?["rootcause_category_id"];
            categoryPicker.SelectCategory(rootCauseCategoryId ?? 0);
            }
          }
        if (behaviour.Descriptor.FormId == "action_required")
          {
          if (!behaviour.FormInitialised)
            {
            var actionRequiredCategoryId = (int?) _wfObj?.GetCachedContentData()?["task"]?.Rows[0]?["action_required_category_id"];
            categoryPicker.SelectCategory(actionRequiredCategoryId ?? 0);
            }
          // Captured on every show, not only the first, so ActionRequiredVEB always points at the
          // instance currently displayed.
          _actionRequiredVEB = categoryPicker;
          }
        else if (behaviour.Descriptor.FormId == "outcome" && EditingExisting && !behaviour.FormInitialised)
          {
          // Only an existing log has an outcome to restore; new logs leave the picker as shown.
          categoryPicker.SelectCategory(_loadedWorkLog.OutcomeId);
          }
        }

      var textBehaviour = behaviour as TextInputViewElementBehaviour;
      if (textBehaviour != null)
        {
        if (behaviour.Descriptor.FormId == "action_required_comment")
          {
          if (!behaviour.FormInitialised)
            {
            var actionRequiredComment = (string) _wfObj?.GetCachedContentData()?["task"]?.Rows[0]?["action_required_comment"] ?? "";
            textBehaviour.SetText(actionRequiredComment);
            }
          // As with the action required picker, the displayed text input is captured every time
          // for use in OnConfirm.
          _actionRequiredCommentVEB = textBehaviour;
          }
        else if (behaviour.Descriptor.FormId == "log" && EditingExisting && !behaviour.FormInitialised)
          {
          textBehaviour.SetText(_loadedWorkLog.LogPlain);
          }
        }

      // The billing list is configured once; later shows return here before any of the checks
      // below run.
      if (behaviour is BillingListViewElementBehaviour)
        {
        if (behaviour.FormInitialised)
          {
          return;
          }

        BillingVEB.TaxInclusive = TaxInclusive;
        var enabledPolicies = Services.CentralInstance.LoggedInUser.EnabledPolicies;
        // Policies are looked up by the token's workflow id and tested for string flags; these two
        // control price and total columns.
        BillingVEB.ShowPrices = enabledPolicies[_wfObj.GetToken().Workflow].Contains("WLShowPrices");
        BillingVEB.ShowTotals = enabledPolicies[_wfObj.GetToken().Workflow].Contains("WLShowTotals");
        var prevBillingAllowed = enabledPolicies[_wfObj.GetToken().Workflow].Contains("WLShowPrevBilling");

        if (EditingExisting)
          {
          BillingVEB.WorkLogId = _workLogId;
          }

        //load any existing billing when we create the behaviour
        var content_data = _wfObj.GetCachedContentData();
        if (content_data.TableHasRows("task_billing"))
          {
          // A new log shows earlier task billing only under WLShowPrevBilling. An edited log
          // always shows its own billing.
          if (prevBillingAllowed || EditingExisting)
            {
            foreach (DataRowMobile row in content_data["task_billing"].Rows)
              {
              var billingItem = new Billing(row);
              // New log: every task_billing row is added read-only (Editable is false). Editing:
              // only rows whose RelatedWorklogId equals this log's id are added, and they are
              // editable.
              if (!EditingExisting || billingItem.RelatedWorklogId == _workLogId)
                {
                billingItem.Editable = EditingExisting;
                BillingVEB.AddBillingItem(billingItem, true);
                }
              }
            }
          }
        Services.Log.Info("Worklog", "Loaded " + BillingVEB.BillingItems.Count() + " billing items");

        // Existing rows are added first, so GetNextBillingId can see their ids when the
        // time-tracked lines below are numbered.
        LoadTimeTrackedBilling();
        InitCurrentStateBillingCategory();
        }

      var billingCategoryVEB = behaviour as BillingCategoryViewElementBehaviour;
      if (billingCategoryVEB != null)
        {
        // Workflow and current place are set once so the category picker works against the item's
        // current state.
        _billingCategoryVEB = billingCategoryVEB;
        if (!billingCategoryVEB.FormInitialised)
          {
          billingCategoryVEB.Workflow = _wfObj.GetToken().Workflow;
          billingCategoryVEB.WorkflowState = _wfObj.GetToken().CurrentPlace;
          }
        }

      var costCentreCodeVEB = behaviour as CostCentreCodeViewElementBehaviour;
      if (costCentreCodeVEB != null)
        {
        _costCentreCodeVEB = costCentreCodeVEB;
        }

      var dateVEB = behaviour as DateTimePickerViewElementBehaviour;
      if (dateVEB != null)
        {
        if (dateVEB.Descriptor.FormId == "start_time")
          {
          _startTimeVEB = dateVEB;
          // Whether the user may change the start time depends on the WLEditStartTime policy.
          dateVEB.IsEditable = Services.CentralInstance.LoggedInUser.EnabledPolicies[_wfObj.GetToken().Workflow].Contains("WLEditStartTime");
          if (EditingExisting && !dateVEB.FormInitialised)
            {
            // The saved start is UTC and is shown converted to the user's local time.
            dateVEB.StartTime = _loadedWorkLog.StartTime.ToUserLocalTime();
            }
          else if (!dateVEB.FormInitialised)
            {
            // A new log derives its start from the transition history, and this call also starts
            // the timer.
            InitialiseStartTime();
            Services.Log.Info("Worklog", "initialised start time");
            }
          }
        if (dateVEB.Descriptor.FormId == "end_time")
          {
          _endTimeVEB = dateVEB;
          // The end time shares the WLEditDuration policy, because changing it changes the
          // duration.
          dateVEB.IsEditable = Services.CentralInstance.LoggedInUser.EnabledPolicies[_wfObj.GetToken().Workflow].Contains("WLEditDuration");
          if (EditingExisting && !dateVEB.FormInitialised)
            {
            // End = saved start + Duration minutes; for example, a start of 09:00 with Duration 90
            // shows 10:30 before the local-time conversion.
            dateVEB.StartTime = _loadedWorkLog.StartTime.AddMinutes(_loadedWorkLog.Duration).ToUserLocalTime();
            }
          }
        if (dateVEB.Descriptor.FormId == "next_app_start_time" && !dateVEB.FormInitialised)
          {
          // The next-appointment start is optional and starts empty; OnConfirm checks it only when
          // set_next_app is ticked.
          dateVEB.IsRequired = false;
          dateVEB.StartTime = null;
          }
        }

      var durationVEB = behaviour as DurationPickerViewElementBehaviour;
      if (durationVEB != null && (durationVEB.Descriptor.FormId == "duration"))
        {
        _durationVEB = durationVEB;
        durationVEB.IsEditable = Services.CentralInstance.LoggedInUser.EnabledPolicies[_wfObj.GetToken().Workflow].Contains("WLEditDuration");

        if (!durationVEB.FormInitialised)
          {
          if (EditingExisting)
            {
            // An existing log shows its stored duration in minutes.
            _durationVEB.TimespanToShow = TimeSpan.FromMinutes(_loadedWorkLog.Duration);
            }
          else if (StartTimeVEB != null)
            {
            // A new log shows now minus the start, passed through RoundUpMinutes with an increment
            // of 1. This needs the start_time element to have a value already, because .Value is
            // read without a check.
            _durationVEB.TimespanToShow = TimeSpan.FromMinutes(CentralMath.RoundUpMinutes((DateTime.Now.Subtract(StartTimeVEB.StartTime.Value)).TotalMinutes,1));
            }
          }
        }

      var status = behaviour as StatusViewElementBehaviour;
      if (status != null)
        {
        // The status element offers the transition that opened this form.
        status.SetTransition(Transition);
        if (EditingExisting)
          {
          // An edited log never changes status, so the picker is hidden.
          status.IsVisible = ViewElementBehaviour.Visibility.Invisible;
          }
        else
          {
          // A transition can hide the picker with the property "status_change_visible_in_work_log"
          // set to "false", compared case-insensitively. OnConfirm then uses Transition.Id
          // directly.
          if (Transition.Properties.ContainsKey("status_change_visible_in_work_log")
              && Transition.Properties["status_change_visible_in_work_log"].ToLower() == "false")
            {
            status.IsVisible = ViewElementBehaviour.Visibility.Invisible;
            }
          }
        }

      var assetDropdownBehaviour = behaviour as DropdownViewElementBehaviour;
      if (assetDropdownBehaviour != null && behaviour.Descriptor.FormId == "related_asset" && EditingExisting && !behaviour.FormInitialised)
        {
        // An asset token id of 0 means no asset, so the selection is cleared instead of loading a
        // workflow object.
        assetDropdownBehaviour.SelectedAsset = _loadedWorkLog.AssetTokenId != 0
          ? Services.WorkflowObjectFactory.GetNewFromTokenId(_loadedWorkLog.AssetTokenId, "AssetManagement")
          : null;
        }

      var signatureBehaviour = behaviour as SignatureViewElementBehaviour;
      if (signatureBehaviour != null && behaviour.Descriptor.FormId == "signature" && EditingExisting && !behaviour.FormInitialised)
        {
        signatureBehaviour.Signature = _loadedWorkLog.Signature;
        signatureBehaviour.SignatureOf = _loadedWorkLog.SignatureOf;
        }

      var acceptButton = behaviour as AcceptButtonViewElementBehaviour;
      if (acceptButton != null && behaviour.Descriptor.FormId == "save" && EditingExisting)
        {
        // Only the "save" button of an edited log is relabelled.
        acceptButton.SetCustomText("Save Changes");
        }

      behaviour.FormInitialised = true;
      }

    /// <summary>
    /// The cost centre code element and the "Time Tracked Billing" list appear only for new logs
    /// whose current state has time-track billing categories, and their visibility flag is set to
    /// match. The billing category picker appears only for new logs when mobile billing is allowed.
    /// </summary>
    public override bool ShouldShowViewElement(ViewElementBehaviour behaviour)
      {
      if ((behaviour is CostCentreCodeViewElementBehaviour) ||
          (behaviour.Descriptor.ElementView == ViewDescriptor.ViewType.View_Selectable_List && behaviour.Descriptor.Name == "Time Tracked Billing"))
        {
        if (EditingExisting)
          {
          return false;
          }

        var show = StateHasTimeTrackBillingCategories();
        behaviour.IsVisible = show ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
        return show;
        }
      if (behaviour is BillingCategoryViewElementBehaviour)
        {
        return _loadedWorkLog == null && Services.CentralInstance.LoggedInUser.AllowMobileBilling;
        }
      return true;
      }

    /// <summary>
    /// Answers whether any billing time-track setting exists for the item's current workflow and
    /// place. A computed answer is cached; the early false for users without mobile billing is not
    /// cached.
    /// </summary>
    bool StateHasTimeTrackBillingCategories()
      {
      if (_stateHasTimeTrackBillingCategories.HasValue)
        {
        return _stateHasTimeTrackBillingCategories.Value;
        }

      if (!Services.CentralInstance.LoggedInUser.AllowMobileBilling)
        {
        return false;
        }

      var connection = Services.Database.GetConnection();
      using (connection)
        {
        var trackSettings = connection.Table<BillingTimeTrackSettings>();
        var states = connection.Table<BillingTimeTrackStates>();
        foreach (var stateRow in states)
          {
          // A state row matches on both workflow id and current place; its Id then keys into the
          // settings table.
          if (stateRow.WorkflowId == _wfObj.GetToken().Workflow && stateRow.State == _wfObj.GetToken().CurrentPlace)
            {
            //can be more than one per state
            if (trackSettings.Where(t => t.Id == stateRow.Id).Count() > 0)
              {
              _stateHasTimeTrackBillingCategories = true;
              return true;
              }
            }
          }
        }

      _stateHasTimeTrackBillingCategories = false;
      return false;
      }

    /// <summary>
    /// A state counts as time-tracking if any setting row for it has IncludeInTotal above 0.
    /// Several rows may share a state, and one qualifying row is enough.
    /// </summary>
    bool IsTimeTrackingState(List<WorkLogTimeTrackSettings> wfSettings, string state)
      {
      foreach (var setting in wfSettings)
        {
        if (setting.State == state)
          {
          if (setting.IncludeInTotal > 0)
            {
            return true;
            }
          }
        }
      return false;
      }

    /// <summary>
    /// Both scales reset to 0 first, so a bill-to type other than "company" or "contact" leaves
    /// them at 0. billToType must not be null, since Equals is called on it.
    /// </summary>
    void SetupMarkupScales(string billToType, int billToRef)
      {
      _invMarkupScaleId = 0;
      ChargeMarkupScaleId = 0;
      if (billToType.Equals("company"))
        {
        _invMarkupScaleId = Services.CrmDataAccess.GetCompanyInventoryMarkup(billToRef).GetValue();
        ChargeMarkupScaleId = Services.CrmDataAccess.GetCompanyChargeMarkup(billToRef).GetValue();
        }
      else if (billToType.Equals("contact"))
        {
        _invMarkupScaleId = Services.CrmDataAccess.GetPersonInventoryMarkup(billToRef).GetValue();
        ChargeMarkupScaleId = Services.CrmDataAccess.GetPersonChargeMarkup(billToRef).GetValue();
        }
      }

    /// <summary>
    /// Starts from a fresh unique id and bumps it by one until no current billing item uses it,
    /// rescanning the list after each bump. Example: items 100 and 101 with a unique id of 100 give
    /// 101, then 102.
    /// </summary>
    long GetNextBillingId()
      {
      var billingId = Services.Util.GetUniqueId();
      var found = true;
      while (found)
        {
        found = false;
        foreach (var billing in BillingVEB.BillingItems.ToArray())
          {
          if (billing.Id == billingId)
            {
            billingId++;
            found = true;
            break;
            }
          }
        }
      return billingId;
      }

    int GetSelectedAsset()
      {
      // The related asset dropdown is found by display name "Related Asset"; when it is absent the
      // token id is 0.
      var related_asset = Context.GetBehaviour<DropdownViewElementBehaviour, NameViewDescriptorSubcontext>("Related Asset");
      if (related_asset != null)
        {
        return related_asset.SelectedAssetTokenId;
        }
      return 0;
      }

    /// <summary>
    /// Builds one time billing line for a tracked state period. Quoted invoices never charge or
    /// display the line. ActualBillableTime uses an increment of 1 and BillableTime uses
    /// BillingTimeIncrements. The charge rate comes from the category and is replaced by the markup
    /// scale rate when that rate is positive. The cost rate is then set and the total computed
    /// last.
    /// </summary>
    Billing CreateTimeTrackBillingItem(StatePeriod period, StateBillingInfo billingInfo)
      {
      var contentData = _wfObj.GetCachedContentData();
      var billingItem = new Billing(_wfObj.GetRef(), _wfObj.GetWorkflow())
        {
        ChargeClient = !contentData["task"].Rows[0]["invoice_type"].Equals("Quoted") && billingInfo.ChargeClient,
        DisplayOnBill = !contentData["task"].Rows[0]["invoice_type"].Equals("Quoted") && (billingInfo.ChargeClient || _billingDisplayOnBillNoCharge),
        DateOccured = period.StartTime,
        ForceTemplatePrices = false,
        ModifiedDate = DateTime.UtcNow,
        RelatedWorklogId = _workLogId,
        Id = GetNextBillingId(),
        TaxExempt = false,
        TaxInclusive = false,
        WorkerGroupRef = (int) contentData["task"].Rows[0]["assigned_group_ref"],
        WorkerUserRef = (int) contentData["task"].Rows[0]["assigned_user_ref"],
        RelatedAssetTokenId = GetSelectedAsset(),
        WorkflowId = _wfObj.GetWorkflow(),
        CostCenterCodeId = billingInfo.CostCenterCodeId,
        Category = billingInfo.CategoryName,
        ActualBillableTime = CentralMath.RoundUpMinutes(period.Duration.TotalMinutes,1),
        ActualBillableTimeRecorded = true,
        BillableTime = CentralMath.RoundUpMinutes(period.Duration.TotalMinutes, BillingTimeIncrements),
        EndTime = period.EndTime
        };

      // Services.BillingCategories is searched for the category id; with no match the charge rate
      // is left untouched.
      var matchingCategories = Services.BillingCategories.Where((BillingCategories	 a) => a.Id == billingInfo.CategoryId);
      if (matchingCategories.FirstOrDefault() != null)
        {
        //Set charge rate from category
        var chargeRate = matchingCategories.FirstOrDefault().ChargeRate;

        //then recalculate the charge rate from the markup scale if there is one
        if (billingInfo.CategoryId > 0)
          {
          var ret = Services.DataAccess.GetMarkupChargeRate(ChargeMarkupScaleId, billingInfo.CategoryId);
          // A null or non-positive markup result keeps the category's own charge rate.
          if (ret.GetValue() != null && ret.GetValue() > 0)
            {
            chargeRate = (double) ret.GetValue();
            }
          }

        // The false flag matches the item's TaxInclusive = false set above.
        CentralMath.UpdateChargeRate(billingItem, chargeRate, _gstRate, false);
        }

      //set cost rate from category and worker
      billingItem.CostRateExclusive = BillingHelpers.GetWorkerCostRate(billingInfo.CategoryId, billingItem.WorkerUserRef);
      billingItem.BillingCategoryId = billingInfo.CategoryId;

      // Computed only after charge and cost rates are set, since the line total depends on them.
      billingItem.Total = CentralMath.GetLineTotal(billingItem, false);

      return billingItem;
      }

    Category GetSelectedBillingCategory() => BillingCategoryVEB?.SelectedCategory;

    /// <summary>
    /// Pushes the duration, start time and related asset onto a billing line: the one passed in, or
    /// else the line linked to the duration. Returns true when the billable time changed, was 0, or
    /// the asset changed. A change to the date alone returns false, so callers skip the refresh.
    /// </summary>
    bool UpdateCurrentStateBillingTime(Billing billingItem = null)
      {
      var item = billingItem ?? BillingVEB?.TimeTrackBillingItemLinkedToDuration;
      if (item == null)
        {
        return false;
        }

      var billingChanged = false;

      // Actual time always uses 1-minute increments; billable time below uses the configured
      // increment.
      item.ActualBillableTime = DurationVEB.GetTotalMinutes(1);
      item.ActualBillableTimeRecorded = true;
      var newBillableTime = DurationVEB.GetTotalMinutes(BillingTimeIncrements);
      // A BillableTime of 0 forces a recompute even when the new value is also 0.
      if (newBillableTime != item.BillableTime || item.BillableTime == 0)
        {
        billingChanged = true;
        item.BillableTime = newBillableTime;
        item.Total = CentralMath.GetLineTotal(item, false);
        }
      if (item.DateOccured != StartTimeVEB.StartTime)
        {
        // The picker holds local time, and the line stores it converted to UTC.
        item.DateOccured = StartTimeVEB.StartTime.Value.ToUserUniversalTime();
        }

      if (GetSelectedAsset() != item.RelatedAssetTokenId)
        {
        item.RelatedAssetTokenId = GetSelectedAsset();
        billingChanged = true;
        }

      // The charge rate is refreshed on every call, whatever changed.
      CentralMath.UpdateChargeRate(item, _gstRate, TaxInclusive);

      return billingChanged;
      }

    /// <summary>
    /// Rebuilds the single current-state time-track line. It finds the BillingTimeTrackStates id
    /// for the current workflow and place, then the settings row for that id and the selected
    /// category. If one is found, all time-track lines are replaced by a fresh one for the current
    /// period plus its inventory lines. With no category selected, all time-track lines are
    /// removed. With a category but no matching setting, the existing lines are left as they are.
    /// </summary>
    void UpdateTimeTrackedBilling()
      {
      if (_timeTracker == null)
        {
        _timeTracker = new Main.Utilities.TimeTrack.TimeTracker(_wfObj);
        _timeTracker.CalculateStateHistory();
        }

      // The last StateHistory period is the current state; the history is expected to be
      // non-empty.
      var currState = _timeTracker.StateHistory[_timeTracker.StateHistory.Count - 1];

      var selectedCategory = GetSelectedBillingCategory();

      if (selectedCategory != null)
        {
        var billingInfo = new StateBillingInfo();

        //get the id for the current billing time tracking state
        var connection = Services.Database.GetConnection();
        using (connection)
          {
          var states = connection.Table<BillingTimeTrackStates>();
          var id = 0;
          foreach (var stateRow in states)
            {
            if (stateRow.WorkflowId == _wfObj.GetToken().Workflow && stateRow.State == _wfObj.GetToken().CurrentPlace)
              {
              // When several state rows match, the last one read wins.
              id = stateRow.Id;
              }
            }
          if (id > 0)
            {
            foreach (var trackRow in connection.Table<BillingTimeTrackSettings>())
              {
              if (trackRow.Id == id && trackRow.BillingCategoryId == selectedCategory.Id)
                {
                billingInfo.LoadBillingInfo(trackRow);
                }
              }
            }
          }

        // billingInfo.Id stays 0 unless LoadBillingInfo matched a settings row.
        if (billingInfo.Id > 0)
          {
          billingInfo.LoadInventoryItems();

          // Clearing first means repeated calls, such as on every category change, never stack
          // duplicate lines.
          BillingVEB.RemoveAllTimeTrackBilling();

          var item = CreateTimeTrackBillingItem(currState, billingInfo);
          item.IsCurrentStateBilling = true;
          // The current-state line is driven by the duration and start time, not edited directly,
          // so it is read-only.
          item.Editable = false;
          item.RelatedWorklogId = _workLogId;

          // Brings the new line's time, date and asset in line with the pickers before it is
          // shown.
          UpdateCurrentStateBillingTime(item);

          BillingVEB.AddTimeTrackBillingItemLinkedToDuration(item);
          AddTimeTrackInvItems(currState, billingInfo, true);
          }
        }
      else
        {
        BillingVEB.RemoveAllTimeTrackBilling();
        }
      }

    /// <summary>
    /// For new logs only, this builds the current-state line and then one line for each past period
    /// that has billing info and is not yet billed. Those lines are editable only under the
    /// WLEditBilling policy.
    /// </summary>
    void LoadTimeTrackedBilling()
      {
      if (EditingExisting)
        {
        return;
        }

      if (_timeTracker == null)
        {
        _timeTracker = new Main.Utilities.TimeTrack.TimeTracker(_wfObj);
        _timeTracker.CalculateStateHistory();
        }

      UpdateTimeTrackedBilling();

      foreach (var period in _timeTracker.StateHistory)
        {
        Services.Log.Debug("Worklog", "Tracker period billing id " + period.BillingInfo.Id);
        if (period.BillingInfo.Id > 0 && !period.BillingInfo.Billed)
          {
          var billingItem = CreateTimeTrackBillingItem(period, period.BillingInfo);
          billingItem.Editable = Services.CentralInstance.LoggedInUser.EnabledPolicies[_wfObj.GetWorkflow()]
                                         .Contains("WLEditBilling");
          // Inventory items are loaded before AddTimeTrackInvItems, which returns early when the
          // list is empty.
          period.BillingInfo.LoadInventoryItems();
          BillingVEB.AddBillingItem(billingItem, false);
          AddTimeTrackInvItems(period, period.BillingInfo, false);
          Services.Log.Debug("Worklog", "Added time tracked billing");
          }
        }
      }

    /// <summary>
    /// Adds one "Purchase" billing line of quantity 1 for each inventory item linked to the
    /// period's billing info. The loop pairs returned rows with billingInfo.InventoryItems by
    /// index, so it relies on rows coming back in the same order as itemIds.
    /// </summary>
    void AddTimeTrackInvItems(StatePeriod period, StateBillingInfo billingInfo, bool isCurrentState)
      {
      if (billingInfo.InventoryItems.Count == 0)
        {
        return;
        }

      var contentData = _wfObj.GetCachedContentData();

      //get the required inventory
      var itemIds = billingInfo.InventoryItems.Select(i => i.ItemId).ToArray();
      var inventoryItemData = Services.DataAccess.GetInventoryItemsById(true, true, false, itemIds);
      var invItems = new List<InventoryItem>();
      foreach (DataRowMobile item in inventoryItemData["inv_item"].Rows)
        {
        invItems.Add(new InventoryItem(inventoryItemData, (int) item["id"]));
        }

      for (var i = 0; i < invItems.Count; i++)
        {
        var item = invItems[i];
        //calculate the sale price
        var salePrice = BillingHelpers.CalculateSellingPrice(item, _invMarkupScaleId, _gstRate, out var zeroTaxable, out var saleTaxExempt);
        var billingItem = new Billing(_wfObj.GetRef(), _wfObj.GetWorkflow())
          {
          ChargeClient = billingInfo.InventoryItems[i].ChargeClient,
          DateOccured = period.StartTime,
          ForceTemplatePrices = false,
          DisplayOnBill = billingInfo.InventoryItems[i].ChargeClient || _billingDisplayOnBillNoCharge,
          ModifiedDate = DateTime.UtcNow,
          RelatedWorklogId = _workLogId,
          Id = GetNextBillingId(),
          WorkerGroupRef = (int) contentData["task"].Rows[0]["assigned_group_ref"],
          WorkerUserRef = (int) contentData["task"].Rows[0]["assigned_user_ref"],
          RelatedAssetTokenId = GetSelectedAsset(),
          WorkflowId = _wfObj.GetWorkflow(),
          CostCenterCodeId = item.CostCenterCode,
          Category = "Purchase",
          PurchaseId = item.Id,
          PurchaseName = item.Name,
          PurchaseQuantity = 1,
          PurchaseExternalRef = item.ExternalRef,
          PurchasePurchasePriceExclusive = CentralMath.NormalizePrice(item.LastPurchasePrice, item.BuyingTaxInclusive, item.BuyingTaxExempt, false, _gstRate),
          PurchaseUOM = item.BuyingUom,
          TaxInclusive = TaxInclusive,
          TaxExempt = saleTaxExempt,
          Editable = Services.CentralInstance.LoggedInUser.EnabledPolicies[_wfObj.GetWorkflow()]
                             .Contains("WLEditBilling")
          };

        //convert the last purchase price from buying uom unit items per unit to selling uom items per unit 
        billingItem.PurchasePurchasePriceExclusive = BillingHelpers.ConvertBuyingAmountToSaleAmount(billingItem.PurchasePurchasePriceExclusive,
          item.BuyingItemsPerUnit, item.SellingItemsPerUnit);
        // The sale price goes in after the purchase price conversion, and the total is computed
        // last.
        CentralMath.UpdateSalePrice(billingItem, salePrice, _gstRate, zeroTaxable);
        billingItem.Total = CentralMath.GetLineTotal(billingItem, false);

        // isCurrentState is true only when called from UpdateTimeTrackedBilling.
        BillingVEB.AddTimeTrackInventoryItem(billingItem, isCurrentState);
        }
      }

    /// <summary>
    /// Reads configuration and task data into fields. _wfObj is taken first because every later
    /// step uses it. The timer is created here but not started; InitialiseStartTime starts it once
    /// the start time is known.
    /// </summary>
    public override void OnLoad(Dictionary<string, string> props)
      {
      Services.Log.Info("Worklog", "starting onload");

      _wfObj = Context.GetWorkflowObject();

      _attachments = new List<Attachment>();

      var data = _wfObj.GetCachedContentData();

      Services.Log.Event("Form", $"Opening Work Log form for {_wfObj.GetPrefix()}{_wfObj.GetRef()}");

      _natureId = (int) data["task_app_field"].Rows[0]["nature_id"];

      var workflow = _wfObj.GetWorkflow();

      //load some global configs
      _singlePublicWorkLog = Services.CentralInstance.LoggedInUser.EnabledPolicies[workflow].Contains("WLSinglePublicWorkLog");

      try
        {
        // A missing or non-numeric increment config falls back to whole minutes.
        BillingTimeIncrements = Convert.ToInt32(Services.GlobalConfig[$"{workflow}.billingMinuteIncrement"]);
        }
      catch (Exception)
        {
        BillingTimeIncrements = 1;
        }

      try
        {
        _gstRate = Convert.ToDouble(Services.GlobalConfig["Billing.gstRate"]);
        }
      catch (Exception)
        {
        _gstRate = 0.0;
        }

      _billingChargeClient = true;
      // Only "Actual" invoices can charge the client by default. bool.TryParse leaves false when
      // the config text is not a boolean, for example "yes".
      if (data["task"].Rows[0]["invoice_type"].Equals("Actual"))
        {
        bool.TryParse(Services.GlobalConfig[$"{workflow}.Billing.ChargeClientChecked"], out _billingChargeClient);
        }
      else
        {
        _billingChargeClient = false;
        }

      try
        {
        // Any value other than "false", compared case-insensitively, turns display-on-bill on; an
        // exception while reading or lowering it gives false.
        _billingDisplayOnBillNoCharge = Services.GlobalConfig[$"{workflow}.DisplayOnBillWhenNotChargingClient"].ToLower() != "false";
        }
      catch (Exception)
        {
        _billingDisplayOnBillNoCharge = false;
        }

      //load the work log
      if (props.ContainsKey("workLogId") && long.TryParse(props["workLogId"], out _workLogId))
        {
        var row = data["task_work_log"].Rows.FirstOrDefault(r => (long) r["id"] == _workLogId);
        if (row != null)
          {
          _loadedWorkLog = new WorkLog(row);
          }
        }
      else
        {
        // A new log gets its id now, so billing lines created before saving can point at it.
        _workLogId = Services.Util.GetUniqueId();
        }

      _billTo = BillingHelpers.GetBillTo(_wfObj);
      // The tax-inclusive flag is cast directly from the task row, so that column must hold a
      // boolean.
      TaxInclusive = (bool) data["task"].Rows[0]["billing_tax_inclusive"];
      SetupMarkupScales(_billTo.Type, _billTo.Ref);

      // Checklist responses are loaded for this log's id, or 0 for a new log.
      Checklists.LoadFromTask(data, "worklog", _loadedWorkLog?.Id ?? 0);
      _timer = new Timer(10000);
      _timer.Elapsed += TimerElapsed;
      }

    /// <summary>
    /// Defaults the billing category for new logs in states with time-track categories. It selects
    /// the first category and copies that category's cost centre code when positive. It then
    /// refreshes the duration element and rebuilds and syncs the current-state line. Any missing
    /// behaviour makes it do nothing.
    /// </summary>
    void InitCurrentStateBillingCategory()
      {
      if (BillingCategoryVEB == null || CostCentreCodeVEB == null || !StateHasTimeTrackBillingCategories() || EditingExisting)
        {
        return;
        }

      BillingCategoryVEB.SelectFirstCategory();
      if (BillingCategoryVEB.SelectedCategory != null)
        {
        foreach (var category in Services.BillingCategories)
          {
          if (category.Id == BillingCategoryVEB.SelectedCategory.Id)
            {
            if (category.CostCentreCodeId > 0)
              {
              CostCentreCodeVEB.SelectedCostCentreCode = category.CostCentreCodeId;
              }
            break;
            }
          }
        }
      // Runs before the billing rebuild, which reads the duration through DurationVEB.
      DurationVEB.PreRefreshViews();
      UpdateTimeTrackedBilling();
      UpdateCurrentStateBillingTime();
      }

    public override void OnShow()
      {
      }

    /// <summary>
    /// Builds the WorkLog model from the form controls. Start and duration from the pickers replace
    /// the placeholder values set in the initializer. Controls that are not shown leave their
    /// fields at defaults. IsPrivate comes from the workflow's checkWorklogPrivate config through
    /// Convert.ToBoolean.
    /// </summary>
    WorkLog FillWorklogModel(IDataSetMobile contentData)
      {
      Services.Log.Info("Worklog", "Creating new worklog");
      var workLog = new WorkLog
        {
        WorkerGroupRef = (int) contentData["task"].Rows[0]["assigned_group_ref"],
        WorkerRef = (int) contentData["task"].Rows[0]["assigned_user_ref"],
        Duration = 0,
        StartTime = DateTime.UtcNow, //reset start time to now
        Ref = _wfObj.GetRef(),
        WorkflowId = _wfObj.GetWorkflow(),
        Id = _workLogId,
        IsPrivate = Convert.ToBoolean(Services.GlobalConfig[$"{_wfObj.GetWorkflow()}.mobile.checkWorklogPrivate"]),
        ModifiedDate = DateTime.UtcNow
        };

      // Looked up by form id within the "worklog_2" container. Newlines become <br> for the HTML
      // copy, while the plain copy keeps them.
      var enteredText = Context.GetBehaviourFromId<TextInputViewElementBehaviour>("log", "worklog_2")?.Text ?? string.Empty;
      workLog.LogHtml = enteredText.Replace("\n", "<br>");
      workLog.LogPlain = enteredText;

      workLog.Duration = DurationVEB.GetTotalMinutes();

      // These throw rather than return a message; OnConfirm's outer catch turns them into "An
      // error has occurred: ...".
      if (_startTimeVEB.Optional == Optional.Optional)
        {
        throw new Exception("worklog startTimeBehaviour cannot be optional.");
        }
      if (!_startTimeVEB.StartTime.HasValue)
        {
        throw new Exception("worklog startTimeBehaviour must have a date specified.");
        }
      // Stored as UTC; the lock-period check in OnConfirm uses this value.
      workLog.StartTime = _startTimeVEB.StartTime.Value.ToUserUniversalTime();

      var sigBehaviour = Context.GetBehaviourFromId<SignatureViewElementBehaviour>("signature", "worklog_2");
      workLog.Signature = sigBehaviour?.Signature ?? "";
      workLog.SignatureOf = sigBehaviour?.SignatureOf ?? "";

      var assetBehaviour = Context.GetBehaviourFromId<DropdownViewElementBehaviour>("related_asset", "worklog_2");
      if (assetBehaviour != null)
        {
        workLog.AssetTokenId = assetBehaviour.SelectedAssetTokenId;
        }

      var outcomeBehaviour = Context.GetBehaviourFromId<CategoryPickerViewElementBehaviour>("outcome", "worklog_1");
      if (outcomeBehaviour != null && outcomeBehaviour.SelectedCategories.Count > 0)
        {
        // Only the first selected outcome is saved.
        workLog.OutcomeId = outcomeBehaviour.SelectedCategories[0].Id;
        }

      var actionRequiredBehaviour = Context.GetBehaviourFromId<CategoryPickerViewElementBehaviour>("action_required", "worklog_1");
      if (actionRequiredBehaviour != null && actionRequiredBehaviour.SelectedCategories.Count > 0)
        {
        workLog.ActionRequiredId = actionRequiredBehaviour.SelectedCategories[0].Id;
        }

      var actionRequiredCommentBehaviour = Context.GetBehaviourFromId<TextInputViewElementBehaviour>("action_required_comment", "worklog_1");
      if (actionRequiredCommentBehaviour != null)
        {
        workLog.ActionRequiredComment = actionRequiredCommentBehaviour.Text;
        }

      Services.Log.Info("Worklog", "created worklog: " + workLog.Id);
      return workLog;
      }

    /// <summary>
    /// Root cause is required when the RequiredFields table marks task_work_log.root_cause as
    /// required. If the rootCauseRequiredOnlyOnClose config is also true, it is required only when
    /// the chosen status transition type is "close". For example, required plus only-on-close plus
    /// a non-close transition gives false.
    /// </summary>
    bool IsRootCauseRequired()
      {
      var required = false;

      //if configured, only require the root cause on closing actions
      var rootCauseRequiredOnlyOnClose = false;

      var workflow = _wfObj.GetWorkflow();
      var connection = Services.Database.GetConnection();
      using (connection)
        {
        var rootCauseRequiredOnlyOnCloseKey = workflow + ".worklogForm.rootCauseRequiredOnlyOnClose";
        if (Services.GlobalConfig.ContainsKey(rootCauseRequiredOnlyOnCloseKey))
          {
          // TryParse sets false on unparseable text, so only a real boolean string can turn this
          // on.
          bool.TryParse(Services.GlobalConfig[rootCauseRequiredOnlyOnCloseKey], out rootCauseRequiredOnlyOnClose);
          }
        var requiredRow = connection.Table<RequiredFields>()
                                    .Where(r => r.WorkflowId == workflow && r.TableName == "task_work_log" && r.FieldName == "root_cause")
                                    .FirstOrDefault();
        if (requiredRow != null)
          {
          required = requiredRow.Required;
          }
        }

      if (!required)
        {
        return false;
        }
      if (!rootCauseRequiredOnlyOnClose)
        {
        return true;
        }
      var statusBehaviour = Context.GetBehaviour<StatusViewElementBehaviour, NameViewDescriptorSubcontext>("status");
      return statusBehaviour.GetTransitionType() == "close";
      }

    /// <summary>
    /// Records one "Add" performed action per added billing id and one "Delete" per removed id,
    /// against the item's token.
    /// </summary>
    void AddBillingPerformedActions(DataSet performedActions)
      {
      if (BillingVEB == null)
        {
        return;
        }
      var tokenId = _wfObj.GetTokenId();
      foreach (var id in BillingVEB.AddedBillingIds)
        {
        AddPerformedAction(performedActions, tokenId, "Billing", id, "Add");
        }
      foreach (var id in BillingVEB.RemovedBillingIds)
        {
        AddPerformedAction(performedActions, tokenId, "Billing", id, "Delete");
        }
      }

    /// <summary>
    /// Writes billing items into the cached task_billing table. An item with an existing row has
    /// that row updated. An item without a row gets a new row only if its id is in AddedBillingIds;
    /// other items are skipped. Removed ids are deleted, with a null row id read as 0. Returns true
    /// only when a row was added, since updates and deletions do not set the flag; this feeds the
    /// "Billing Added" analytics value.
    /// </summary>
    bool SaveBilling(IDataSetMobile contentData)
      {
      if (BillingVEB == null)
        {
        return false;
        }

      var changedContentData = false;

      //add or update the billing items
      foreach (var billingItem in BillingVEB.BillingItems)
        {
        billingItem.TaskRef = _wfObj.GetRef();
        billingItem.WorkflowId = _wfObj.GetWorkflow();

        var row = contentData["task_billing"].Rows.FirstOrDefault(r => (long) r["id"] == billingItem.Id);
        if (row != null)
          {
          billingItem.Save(row);
          contentData.UpdateRow("task_billing", row);
          }
        else if (BillingVEB.AddedBillingIds.Contains(billingItem.Id))
          {
          var newRow = new DataRowMobile(contentData["task_billing"]);
          billingItem.Save(newRow);
          contentData.AddRow("task_billing", newRow);
          changedContentData = true;
          }
        }

      //remove the billing items
      foreach (var id in BillingVEB.RemovedBillingIds)
        {
        contentData.RemoveRows("task_billing", r => ((long) (r["id"] ?? (long) 0)) == id);
        }
      return changedContentData;
      }

    /// <summary>
    /// Posts the SaveWorkLog analytics event. The error text is included only on failure, and the
    /// outcome reads "Failed: " plus the reason.
    /// </summary>
    void SaveWorkLogAnalyticsEvent(
      string transition,
      bool success,
      string failReason,
      string error,
      bool billingAdded,
      bool attachmentsAdded)
      {
      var dict = new Dictionary<string, string>
        {
        { "Outcome", success ? "Success" : ("Failed: " + failReason) },
        { "Transition", transition },
        { "Billing Added", billingAdded ? "Yes" : "No" },
        { "Attachments Added", attachmentsAdded ? "Yes" : "No" }
        };
      if (!success)
        {
        dict["Error"] = error;
        }
      Services.Analytics.PostEvent(Event.SaveWorkLog, dict);
      }

    //if null is returned, the form should not be dismissed
    public override async Task<string> OnConfirm()
      {
      // Any returned string is shown to the user and keeps the form open. Validation runs first:
      // root cause, status, lock period, checklists. Then the cached content data is changed and
      // attachments are uploaded, then location is checked, and DoTransition comes last.
      try
        {
        var data = _wfObj.GetCachedContentData();
        if (_wfObj == null)
          {
          _wfObj = Context.GetWorkflowObject();
          }
        var refId = _wfObj.GetRef();
        var workflow = _wfObj.GetWorkflow();

        var rootCauseBehaviour = Context.GetBehaviour<CategoryPickerViewElementBehaviour>("Root Cause");
        // The check applies only if a "Root Cause" picker is actually shown.
        if (IsRootCauseRequired() && rootCauseBehaviour != null && rootCauseBehaviour.SelectedCategories.Count == 0)
          {
          return "Missing required field: Please provide a root cause";
          }

        //determine the transition to do...
        var statusBehaviour = Context.GetBehaviourFromId<StatusViewElementBehaviour>("status");

        // A hidden status picker means the transition that opened the form is performed as-is.
        var transitionToDo = statusBehaviour.IsVisible == ViewElementBehaviour.Visibility.Visible
          ? statusBehaviour.GetStatusTransition()
          : Transition.Id;
        if (string.IsNullOrEmpty(transitionToDo))
          {
          return "Please select a Status";
          }

        var workLog = FillWorklogModel(data);

        var performedActions = CreatePerformedActionsDataSet();

        // The lock-period check uses the UTC start produced by FillWorklogModel.
        if (Services.Util.IsLockGroupActive("WorkLogsStart", workLog.StartTime))
          {
          var lockingPeriodGroup = Services.Util.GetLockingGroup("WorkLogsStart");
          return $"The locking period group \"{lockingPeriodGroup.DisplayName}\" is preventing you from saving this work log. " +
                 $"The start date ({workLog.StartTime.ToUserLocalTime():dd/MM/yyyy}) is before the locking period date " +
                 $"({lockingPeriodGroup.LockDate():dd/MM/yyyy}).";
          }

        // Current answers are copied from the question elements before the required-question and
        // close-time completeness checks.
        Checklists.UpdateResponses(refId, workflow, Context.GetBehaviours<ISurveyQuestionHandler>(), true);
        var unansweredRequired = Checklists.GetUnansweredRequiredQuestion(refId, workflow);
        if (unansweredRequired != null)
          {
          return $"Required checklist not filled out.\n{Checklists.QuestionDescription(unansweredRequired)}";
          }
        // Required checklists must be completed only when the chosen transition closes the item.
        if (statusBehaviour.GetTransitionType() == "close" && !Checklists.RequiredChecklistsCompleted(refId, workflow, out var checklistName))
          {
          return $"Required checklist not completed: {checklistName}";
          }

        // Checklist responses are stored in the content data under this log's id.
        Checklists.SaveToTask(data, workLog.Id);
        var changedContentData = false;
        if (BillingVEB != null)
          {
          changedContentData = SaveBilling(data);
          }

        // Attachments the user removed are dropped first, so they are not uploaded.
        RemoveDeletedAttachments();
        // Null means at least one upload failed; an empty array means there was nothing to upload.
        var attachmentsToProcess = await UploadAttachments();
        if (attachmentsToProcess == null)
          {
          return "Unable to upload attachments. Please try again.";
          }

        if (Checklists.Inspections.Count > 0)
          {
          // Asset inspections are saved by their own batch of transitions before the main one, and
          // a failure stops the save.
          var res = await SaveAssetInspections(workLog.Id);
          if (!res.Succeeded)
            {
            return $"Failed to save Asset Inspections: {res.StatusMessage}";
            }
          }

        //if no row in task_work_log, make sure that responded is set to 1
        if (data["task_work_log"].Rows.Count == 0)
          {
          data["task"].Rows[0]["responded"] = 1;
          }

        //replace any existing data row that we find with this id
        var rows = data["task_work_log"].Rows.Where(a => (long) a["id"] == _workLogId && (int) a["ref"] == workLog.Ref);
        if (!rows.Any())
          {
          Services.Log.Debug("WorkLog", $"No existing work log row with id {_workLogId}, creating row");
          var newWorkLogRow = new DataRowMobile(data["task_work_log"]);
          workLog.Save(newWorkLogRow);
          data.AddRow("task_work_log", newWorkLogRow);
          }
        else
          {
          Services.Log.Debug("WorkLog", $"Found existing work log row with id {_workLogId}, updating row");
          var workLogRow = rows.FirstOrDefault();
          workLog.Save(workLogRow);
          data.UpdateRow("task_work_log", workLogRow);
          }

        // Only a new log records a "Worklog Add" performed action; edits are carried by the
        // updated row.
        if (!EditingExisting)
          {
          AddPerformedAction(performedActions, Context.GetWorkflowObject().GetTokenId(), "Worklog", workLog.Id, "Add");
          }

        if (rootCauseBehaviour != null && rootCauseBehaviour.SelectedCategories.Count > 0)
          {
          // Root cause, action required and its comment are also copied onto the task row itself,
          // using the first selected category.
          data.SetCell("task", 0, "rootcause_category_id", rootCauseBehaviour.SelectedCategories[0].Id);
          }

        if (ActionRequiredVEB != null && ActionRequiredVEB.SelectedCategories.Count > 0)
          {
          data.SetCell("task", 0, "action_required_category_id", ActionRequiredVEB.SelectedCategories[0].Id);
          }

        if (ActionRequiredCommentVEB != null)
          {
          data.SetCell("task", 0, "action_required_comment", ActionRequiredCommentVEB.Text);
          }

        //remove these columns, otherwise deserialization fails as the tables contain multiple rows with the same id 
        data.RemoveColumn("multi_field_value", "id");
        // Both the multi_field_value and audited_field_value tables lose their "id" column.
        data.RemoveColumn("audited_field_value", "id");

        //setup start time and duration for appointments
        var setNextApp = Context.GetBehaviourFromId<CheckboxViewElementBehaviour>("set_next_app");
        // checkDates becomes true only when both next-appointment fields exist and pass
        // validation; it adds the appointmentTimeSet property later.
        var checkDates = false;
        if (setNextApp?.Checked == true)
          {
          var startTime = Context.GetBehaviourFromId<DateTimePickerViewElementBehaviour>("next_app_start_time");
          var duration = Context.GetBehaviourFromId<DurationPickerViewElementBehaviour>("next_app_duration");
          if (startTime != null && duration != null)
            {
            if (!startTime.StartTime.HasValue)
              {
              return "Please select a start time for the next appointment.";
              }

            // A zero-minute next appointment is rejected; the unticked checkbox resets it to zero
            // in OnViewElementValueChanged.
            if (duration.TimespanToShow.TotalMinutes == 0)
              {
              return "Please select a duration for the next appointment.";
              }

            // Scheduled time and perform date are stored as UTC; the duration is stored in
            // minutes, for example 90 for 1h30.
            data.SetCell("task_app_field", 0, "scheduled_time", (startTime.StartTime).Value.ToUserUniversalTime());
            data.SetCell("task", 0, "perform_date", (startTime.StartTime).Value.ToUserUniversalTime());
            data.SetCell("task_app_field", 0, "duration", duration.TimespanToShow.TotalMinutes);
            checkDates = true;
            }
          }

        // The workflow inputs: contentData XML, transitionItemId, performedActions,
        // ignoreMainDetails, optional attachments, billing and time-track properties, location,
        // and optional appointmentTimeSet.
        var inputs = new List<object>();

        var content = data.GetXml();
        var contentProp = Services.WorkflowEngine.GetNewWorkflowProperty();
        contentProp.Name = "contentData";
        contentProp.Value = content;
        inputs.Add(contentProp);

        var itemProp = Services.WorkflowEngine.GetNewWorkflowProperty();
        itemProp.Name = "transitionItemId";
        itemProp.Value = workLog.Id.ToString();
        inputs.Add(itemProp);

        // Billing actions are added before the stamping loop below, so they get the same date,
        // transition and interface values.
        AddBillingPerformedActions(performedActions);

        //update performance date
        foreach (DataRow pa in performedActions.Tables["performed_action"].Rows)
          {
          pa["performed_date"] = DateTime.UtcNow;
          pa["transition"] = "WorkLog";
          pa["interface"] = "Mobile";
          }
        var paProp = Services.WorkflowEngine.GetNewWorkflowProperty();
        paProp.Name = "performedActions";
        paProp.Value = performedActions.GetXml();
        inputs.Add(paProp);

        var mainDetailsProp = Services.WorkflowEngine.GetNewWorkflowProperty();
        mainDetailsProp.Name = "ignoreMainDetails";
        mainDetailsProp.Value = "true";
        inputs.Add(mainDetailsProp);

        if (attachmentsToProcess.Any())
          {
          var attProp = Services.WorkflowEngine.GetNewWorkflowProperty();
          attProp.Name = "attachmentsToProcess";
          attProp.Value = JsonConvert.SerializeObject(attachmentsToProcess);
          inputs.Add(attProp);
          }

        // Billing category properties are sent only for new logs by users allowed mobile billing,
        // and only when the state has time-track categories and a category is selected.
        if (Services.CentralInstance.LoggedInUser.AllowMobileBilling && !EditingExisting)
          {
          var billingCategorySelector = Context.GetBehaviourFromId<BillingCategoryViewElementBehaviour>("category");
          if (StateHasTimeTrackBillingCategories())
            {
            if (billingCategorySelector?.SelectedCategory != null)
              {
              var prop = Services.WorkflowEngine.GetNewWorkflowProperty();
              prop.Name = "billingCategory";
              prop.Value = billingCategorySelector.SelectedCategory.Name;
              inputs.Add(prop);

              var settingsId = Services.WorkflowEngine.GetNewWorkflowProperty();
              settingsId.Name = "settingsId";
              settingsId.Value = billingCategorySelector.TimeTrackSettingsId.ToString();
              inputs.Add(settingsId);

              var billedProp = Services.WorkflowEngine.GetNewWorkflowProperty();
              billedProp.Name = "billed";
              billedProp.Value = "true";
              inputs.Add(billedProp);

              var ccProp = Services.WorkflowEngine.GetNewWorkflowProperty();
              var costCentreCode = Context.GetBehaviourFromId<CostCentreCodeViewElementBehaviour>("cost_centre_code");
              ccProp.Name = "costCenterCodeId";
              // A cost centre code of 0 or less is sent as "0".
              ccProp.Value = costCentreCode.SelectedCostCentreCode <= 0 ? "0" : costCentreCode.SelectedCostCentreCode.ToString();
              inputs.Add(ccProp);

              //use this to save billing category on the worklog so it can be used for admin billing save
              var bcProp = Services.WorkflowEngine.GetNewWorkflowProperty();
              bcProp.Name = "billingCategoryId";
              bcProp.Value = billingCategorySelector.SelectedCategory.Id.ToString();
              inputs.Add(bcProp);
              }
            }

          // The ids of every tracked period with billing info are sent comma-separated, for
          // example "12,15". This relies on _timeTracker having been built by
          // LoadTimeTrackedBilling or OnRestore.
          if (BillingVEB != null)
            {
            var trackedStateIds = new List<long>();
            foreach (var t in _timeTracker.StateHistory)
              {
              if (t.BillingInfo.Id > 0)
                {
                trackedStateIds.Add(t.BillingInfo.Id);
                }
              }

            if (trackedStateIds.Count > 0)
              {
              var ttItems = Services.WorkflowEngine.GetNewWorkflowProperty();
              ttItems.Name = "timeTrackItemsBilled";
              ttItems.Value = string.Join(",", trackedStateIds);
              inputs.Add(ttItems);
              }
            }
          }

        // Location is fetched only after all other validation; when access is enforced and no
        // position is available, the save stops with the service's message.
        var position = await Services.Location.GetCurrentPositionInfo();
        if (!position.LocationAvailable && Services.Location.LocationAccessEnforced)
          {
          return Services.Location.LocationAccessRequiredMessage();
          }
        inputs.Add(Services.Location.GetLocationTransitionProp(position));

        if (checkDates)
          {
          inputs.Add(Services.WorkflowEngine.GetNewWorkflowProperty("appointmentTimeSet", "true"));
          }

        WorkflowResponseMobile doTransitionResponse = null;
        try
          {
          // DoTransition's result is read through GetValue. An exception here marks the app
          // offline, logs analytics and returns the message without touching the local files.
          doTransitionResponse = Services.WorkflowEngine.DoTransition(transitionToDo, _wfObj.GetTokenId(), inputs.ToArray()).GetValue();
          // The workflow object's attachments are cleared only once DoTransition has returned
          // without throwing.
          _wfObj.SetAttachments(null);
          }
        catch (Exception e)
          {
          Services.Log.Error("Worklog", "Error on DoTransition: " + e);
          Services.Analytics.PostError(e, "Worklog");
          Services.CentralInstance.SetOnline(false);
          SaveWorkLogAnalyticsEvent(transitionToDo, false, "Error on DoTransition", e.Message, changedContentData, attachmentsToProcess.Any());
          return $"An error has occurred: {e.Message}";
          }

        if (doTransitionResponse != null && doTransitionResponse.Succeeded)
          {
          // On success the local temp files are deleted and the item is flagged for a list
          // refresh; returning null dismisses the form.
          SaveWorkLogAnalyticsEvent(transitionToDo, true, "", "", changedContentData, attachmentsToProcess.Any());

          Services.Log.Info("WorklogForm", "response Succeeded");
          DeleteAttachments();
          Context.GetWorkflowObject().SetShouldRefreshInListView(true);
          return null;
          }

        Services.Log.Info("WorklogForm", "response Failed");
        string ret;
        // A response that did not succeed shows its status message, while a null response is
        // reported as a likely connectivity problem.
        if (doTransitionResponse != null)
          {
          Services.Log.Info("WorklogForm", doTransitionResponse.StatusMessage);
          ret = $"The following error has occured: {doTransitionResponse.StatusMessage}";
          SaveWorkLogAnalyticsEvent(transitionToDo, false, "Workflow Error", doTransitionResponse.StatusMessage, changedContentData,
            attachmentsToProcess.Any());
          }
        else
          {
          ret = "An error has occurred. This is likely due to poor internet availability.";
          SaveWorkLogAnalyticsEvent(transitionToDo, false, "Null Response", "Null Response from DoTransition", changedContentData,
            attachmentsToProcess.Any());
          }
        return ret;
        }
      catch (WebException)
        {
        // Web errors raised anywhere in the try outside the inner DoTransition catch end up here.
        return "A connection error occurred. Please check your internet connectivity and try again.";
        }
      catch (Exception e)
        {
        // Other failures, including the exceptions from FillWorklogModel, are logged and shown
        // with their message.
        Services.Log.Error("LoginViewController", "ERROR in OnConfirm:" + e);
        Services.Analytics.PostError(e, "Worklog");
        return "An error has occurred: " + e.Message;
        }
      }

    public override bool ShouldAskBeforeLeaving() => true;

    /// <summary>
    /// Stops the timer without setting _timerStopped, so returning to the form can restart it.
    /// </summary>
    public override void OnLeave()
      {
      Services.Log.Info("WorklogForm", "Leaving");
      _timer?.Stop();
      }

    public override void OnCancel()
      {
      // Cancelling deletes the local temp files of all tracked attachments; the timer stops too.
      DeleteAttachments();
      _timer?.Stop();
      }

    /// <summary>
    /// Persists form state under keys that OnRestore reads back. _natureId and the loaded work log
    /// are written only when present, matching the ContainsKey checks on restore. Checklist answers
    /// are pulled from the UI first so unsaved responses survive.
    /// </summary>
    protected override void OnSave(ISaver saver)
      {
      saver.PutBool("mSinglePublicWorkLog", _singlePublicWorkLog);
      saver.PutInt("mBillingTimeIncrements", BillingTimeIncrements);

      if (_natureId != null)
        {
        saver.PutInt("mNatureId", _natureId.Value);
        }

      saver.PutLong("mWorkLogID", _workLogId);

      saver.PutDouble("mGSTRate", _gstRate);
      saver.PutInt("mChargeMarkupScaleId", ChargeMarkupScaleId);
      saver.PutInt("mInvMarkupScaleId", _invMarkupScaleId);
      saver.PutString("mBillToType", _billTo.Type);
      saver.PutInt("mBillTo", _billTo.Ref);
      saver.PutBool("mTaxInclusive", TaxInclusive);
      saver.PutBool("mBillingChargeClient", _billingChargeClient);
      saver.PutBool("mBillingDisplayOnBillNoCharge", _billingDisplayOnBillNoCharge);

      saver.PutBool("TimerStopped", _timerStopped);

      if (_loadedWorkLog != null)
        {
        // The loaded work log is stored as a binary-serialized byte array.
        saver.PutByteArray("mLoadedWorkLog", BinarySerializer.Serialize(_loadedWorkLog));
        }

      saver.PutSerializable("Attachments", _attachments);
      saver.PutBool("WorkLogLocked", _workLogLocked);

      Checklists.UpdateResponses(_wfObj.GetRef(), _wfObj.GetWorkflow(), Context.GetBehaviours<ISurveyQuestionHandler>());
      Checklists.Save(saver, "Checklists");

      _timer?.Stop();
      }

    /// <summary>
    /// Restores the fields saved by OnSave, then rebuilds _wfObj and the time tracker from the
    /// current workflow object. A new timer replaces the old one and restarts only if the user had
    /// not stopped it.
    /// </summary>
    protected override void OnRestore(ILoader loader)
      {
      _singlePublicWorkLog = loader.GetBool("mSinglePublicWorkLog");
      BillingTimeIncrements = loader.GetInt("mBillingTimeIncrements");

      if (loader.ContainsKey("mNatureId"))
        {
        _natureId = loader.GetInt("mNatureId");
        }

      _workLogId = loader.GetLong("mWorkLogID");

      _gstRate = loader.GetDouble("mGSTRate");
      ChargeMarkupScaleId = loader.GetInt("mChargeMarkupScaleId");
      _invMarkupScaleId = loader.GetInt("mInvMarkupScaleId");
      // The bill-to is rebuilt from the saved type and ref instead of being queried again; the
      // markup scales come from the saved ids.
      _billTo = new BillTo
        {
        Type = loader.GetString("mBillToType"),
        Ref = loader.GetInt("mBillTo")
        };
      TaxInclusive = loader.GetBool("mTaxInclusive");
      _billingChargeClient = loader.GetBool("mBillingChargeClient");
      _billingDisplayOnBillNoCharge = loader.GetBool("mBillingDisplayOnBillNoCharge");
      _timerStopped = loader.GetBool("TimerStopped");

      if (loader.ContainsKey("mLoadedWorkLog"))
        {
        _loadedWorkLog = BinarySerializer.Deserialize<WorkLog>(loader.GetByteArray("mLoadedWorkLog"));
        }

      Checklists.Restore(loader, "Checklists", Context.GetWorkflowObject().GetCachedContentData());
      _attachments = loader.GetSerializable<List<Attachment>>("Attachments");

      _workLogLocked = loader.GetBool("WorkLogLocked");

      _wfObj = Context.GetWorkflowObject();
      _timeTracker = new Main.Utilities.TimeTrack.TimeTracker(_wfObj);
      _timeTracker.CalculateStateHistory();

      // Any existing timer is stopped before it is replaced, so two timers never tick together.
      _timer?.Stop();
      _timer = new Timer(10000);
      _timer.Elapsed += TimerElapsed;
      if (!_timerStopped)
        {
        _timer.Start();
        }
      }

    public override void FillListWithActions(List<FormAction> list, FormActionFactory factory)
      {
      // Photo actions are always offered; billing actions only when the form has a billing list.
      list.Add(factory.CreateTakePhotoAction());
      list.Add(factory.CreateChoosePhotoAction());

      if (Context != null)
        {
        if (BillingVEB != null)
          {
          list.Add(factory.CreateAddBillingAction());
          list.Add(factory.CreateSetBillingViewAction());
          }
        }
      }

    public override void PreExecuteAction(FormAction action)
      {
      // Hands the form's billing settings to AddBillingAction before it runs. The start time must
      // already be set, since .Value is read, and it is passed as UTC.
      var addBillingAction = action as AddBillingAction;
      if (addBillingAction != null)
        {
        var data = _wfObj.GetCachedContentData();
        addBillingAction.Form = this;
        addBillingAction.ChargeMarkupScaleId = ChargeMarkupScaleId;
        addBillingAction.InventoryMarkupScaleId = _invMarkupScaleId;
        addBillingAction.BillingTimeIncrements = BillingTimeIncrements;
        addBillingAction.StartTime = _startTimeVEB.StartTime.Value.ToUserUniversalTime();
        addBillingAction.Duration = _durationVEB.GetTotalMinutes();
        addBillingAction.TaxInclusive = TaxInclusive;
        addBillingAction.ChargeClient = _billingChargeClient;
        addBillingAction.WorkerGroupRef = (int) data["task"].Rows[0]["assigned_group_ref"];
        addBillingAction.WorkerUserRef = (int) data["task"].Rows[0]["assigned_user_ref"];
        }
      }

    public override bool CanExecuteAction(FormAction action)
      {
      //no changes to billing on a locked work log
      if (action is AddBillingAction && _workLogLocked)
        {
        return false;
        }
      return true;
      }

    /// <summary>
    /// Classifies a billing line for analytics. "purchase" (any case) with a PurchaseId above 0 is
    /// "Inventory", "purchase" without one is "Non-Inventory", and any other category is "Time".
    /// </summary>
    string BillingType(Billing item)
      {
      var category = item.Category.ToLower();
      if (category == "purchase")
        {
        if (item.PurchaseId > 0)
          {
          return "Inventory";
          }
        return "Non-Inventory";
        }
      return "Time";
      }

    public override void FormActionCompleted(FormAction action)
      {
      var addBillingAction = action as AddBillingAction;
      //add a billing item
      if (addBillingAction?.BillingItem != null)
        {
        Services.Analytics.PostEvent(Event.AddBilling, new Dictionary<string, string> { { "Type", BillingType(addBillingAction.BillingItem) } });
        // The id is assigned here from the form's list, so it cannot collide with lines already
        // shown.
        addBillingAction.BillingItem.Id = GetNextBillingId();
        addBillingAction.BillingItem.RelatedWorklogId = _workLogId;
        BillingVEB.AddBillingItem(addBillingAction.BillingItem, false);
        Context.InvalidateAndRefresh();
        }

      //attachment handling
      if (action is ChoosePhotoAction || action is TakePhotoAction)
        {
        Context.InvalidateAndRefresh();
        // newAttachments holds ";"-separated paths, each file named "<uploadId>--<name>";
        // "123--photo.jpg" gives upload id 123. A non-numeric prefix makes Convert.ToInt64 throw.
        var newAttachments = Context.GetPersistantData()["newAttachments"];
        if (!string.IsNullOrEmpty(newAttachments))
          {
          var cachedFiles = newAttachments.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries);
          foreach (var filename in cachedFiles)
            {
            var uploadId = Convert.ToInt64(Path.GetFileName(filename).Split(new[] {"--"}, StringSplitOptions.None)[0]);
            var exists = false;
            foreach (var att in _attachments)
              {
              if (att.UploadID == uploadId)
                {
                exists = true;
                break;
                }
              }
            if (!exists)
              {
              _attachments.Add(new Attachment() {LocalFile = filename, Status = AttachmentStatus.Local, UploadID = uploadId});
              // A new background upload starts only when none is running. A running one reads
              // _attachments.Count on every loop pass, so files added meanwhile are picked up if
              // it has not finished.
              if (_uploadTask == null || _uploadTask.IsCompleted)
                {
                _uploadTask = Task.Run(BackgroundUploadAttachments);
                }
              }
            }
          }
        }

      var showBillingAction = action as SetBillingViewAction;
      if (showBillingAction != null)
        {
        // Option 0 shows all billing and 1 only charged billing; any other value changes nothing
        // but still refreshes.
        switch (showBillingAction.SelectedOption)
          {
          case 0: //show all billing
            BillingVEB.ShowNonChargedItems = true;
            break;
          case 1: //show only charged billing
            BillingVEB.ShowNonChargedItems = false;
            break;
          }

        Context.InvalidateAndRefresh();
        }
      }

    /// <summary>
    /// The most recent background upload task; UploadAttachments waits on it before its own pass.
    /// </summary>
    private Task _uploadTask;

    private async Task BackgroundUploadAttachments()
      {
      var workflow = Context.GetWorkflowObject().GetWorkflow();
      var display = Services.ModalLoadingDisplayFactory.GetCurrent();
      for (var i = 0; i < _attachments.Count; i++)
        {
        var attachment = _attachments[i];
        if (attachment.Status != AttachmentStatus.Local)
          {
          continue;
          }
        attachment.Status = AttachmentStatus.Uploading;
        try
          {
          // The index is copied so the main-thread lambda shows the position of this file, not a
          // later loop value.
          var index = i;
          Device.BeginInvokeOnMainThread(() => { display.SetText($"Uploading attachments ({index + 1}/{_attachments.Count})"); });
          var filename = Path.GetFileName(attachment.LocalFile);
          Services.Log.Info("Worklog", "Upload filename: " + workflow + "/temp/" + filename);

          if (await Services.AttachmentHelper.UploadFile(attachment.LocalFile, workflow + "/temp/" + filename))
            {
            attachment.Status = AttachmentStatus.Uploaded;
            }
          else
            {
            attachment.Status = AttachmentStatus.Local;
            }
          }
        catch (Exception e)
          {
          Services.Log.Error("Worklog", $"ERROR uploading attachment: {e}");
          attachment.Status = AttachmentStatus.Local;
          }
        }
      }

    /// <summary>
    /// Waits for the background upload, then builds one Add entry per attachment in list order,
    /// uploading any that are not yet Uploaded. A single failed upload makes the whole call return
    /// null. No attachments gives an empty array, and unexpected exceptions are logged and
    /// rethrown.
    /// </summary>
    public async Task<AttachmentToProcess[]> UploadAttachments()
      {
      try
        {
        if (_attachments.Count == 0)
          {
          return new AttachmentToProcess[] {};
          }

        var display = Services.ModalLoadingDisplayFactory.GetCurrent();

        if (_uploadTask != null)
          {
          await Task.WhenAll(_uploadTask);
          }

        var workflow = Context.GetWorkflowObject().GetWorkflow();
        var attachmentsToProcess = new List<AttachmentToProcess>();
        for (var i = 0; i < _attachments.Count; i++)
          {
          var attachment = _attachments[i];
          var filename = Path.GetFileName(attachment.LocalFile);

          // The part after the first "--" is the file name sent to the server; "123--photo.jpg"
          // gives "photo.jpg".
          var parts = filename.Split(new[] {"--"}, StringSplitOptions.None);

          var attach = new AttachmentToProcess
            {
            FileName = parts[1],
            UploadId = attachment.UploadID,
            ProcessType = AttachmentProcessType.Add
            };

          // When LockedAttachmentType returns a positive type, every attachment is tagged with it.
          if (Attachments.Attachment.LockedAttachmentType() > 0)
            {
            attach.AttachmentTypes = new int[] { Attachments.Attachment.LockedAttachmentType() };
            }
          attachmentsToProcess.Add(attach);

          // Entries are added to the result before the upload check, so the array order always
          // matches _attachments.
          if (attachment.Status != AttachmentStatus.Uploaded)
            {
            Services.Log.Info("Worklog", "Uploading " + filename + "... ");
            display.SetText($"Uploading attachments ({i + 1}/{_attachments.Count})");
            try
              {
              Services.Log.Info("Worklog", "Upload filename: " + workflow + "/temp/" + filename);
              if (!await Services.AttachmentHelper.UploadFile(attachment.LocalFile, workflow + "/temp/" + filename))
                {
                return null;
                }
              attachment.Status = AttachmentStatus.Uploaded;
              }
            catch (Exception e)
              {
              Services.Log.Error("Worklog", $"ERROR uploading attachment: {e}");
              return null;
              }
            }
          }
        return attachmentsToProcess.ToArray();
        }
      catch (Exception e)
        {
        Services.Log.Error("Worklog", $"ERROR in UploadAttachments:{e}");
        throw;
        }
      }

    /// <summary>
    /// Keeps only attachments whose LocalFile is still listed in the newAttachments entry of the
    /// persistent data. A missing or empty entry clears the list, which then yields an empty upload
    /// result.
    /// </summary>
    void RemoveDeletedAttachments()
      {
      var newAtts = string.Empty;
      if (Context.GetPersistantData().ContainsKey("newAttachments"))
        {
        newAtts = Context.GetPersistantData()["newAttachments"];
        }

      if (string.IsNullOrEmpty(newAtts))
        {
        _attachments.Clear();
        return;
        }

      var atts = newAtts.Split(new[] {';'});

      //remove attachments that have been removed
      var toRemove = new List<Attachment>();
      foreach (var a in _attachments)
        {
        if (!atts.Contains(a.LocalFile))
          {
          toRemove.Add(a);
          }
        }

      foreach (var r in toRemove)
        {
        _attachments.Remove(r);
        }
      }

    /// <summary>
    /// Deletes each attachment's local temp file through one shared connection; the _attachments
    /// list itself is left as it is.
    /// </summary>
    public void DeleteAttachments()
      {
      using (var connection = Services.Database.GetConnection())
        {
        foreach (var attachment in _attachments)
          {
          TempFileManager.DeleteOldTempFile(attachment.LocalFile, connection);
          }
        }
      }

    /// <summary>
    /// Shows progress text and saves all asset inspection transitions for this log in one
    /// DoManyTransitions call, read through GetValue.
    /// </summary>
    async Task<WorkflowResponseMobile> SaveAssetInspections(long workLogId)
      {
      var display = Services.ModalLoadingDisplayFactory.GetCurrent();
      display.SetText("Saving Asset Inspections...");
      var transitions = Checklists.AssetInspectionSaveTransitions(workLogId);
      return Services.WorkflowEngine.DoManyTransitions(transitions.ToArray()).GetValue();
      }

    /// <summary>
    /// Locking on signature is on only when "mobile.lockWorkLogWhenSigned" is present and equals
    /// "true" in any case.
    /// </summary>
    public bool LockWhenSigned()
      {
      var locked = false;
      if (Services.GlobalConfig.TryGetValue("mobile.lockWorkLogWhenSigned", out var lockSetting))
        {
        locked = lockSetting.ToLower() == "true";
        }
      return locked;
      }

    /// <summary>
    /// Reacts to a user change by behaviour type; each branch returns, so only the first matching
    /// type is handled.
    /// </summary>
    public override void OnViewElementValueChanged(ViewElementBehaviour behaviour)
      {
      Services.Log.Debug("WorkLog Form", "OnViewElementValueChanged: " + behaviour.Descriptor.Name);

      var categoryBehaviour = behaviour as BillingCategoryViewElementBehaviour;
      if (categoryBehaviour != null)
        {
        // The category's cost centre code is copied only when positive. The time-track line is
        // rebuilt even when no category is selected, which removes it.
        if (categoryBehaviour.SelectedCategory != null)
          {
          foreach (var category in Services.BillingCategories)
            {
            if (category.Id == categoryBehaviour.SelectedCategory.Id)
              {
              if (category.CostCentreCodeId > 0)
                {
                var costCentreCodeBehaviour = Context.GetBehaviour<CostCentreCodeViewElementBehaviour>("Cost Centre Code");
                if (costCentreCodeBehaviour != null)
                  {
                  costCentreCodeBehaviour.SelectedCostCentreCode = category.CostCentreCodeId;
                  }
                }
              break;
              }
            }
          }

        UpdateTimeTrackedBilling();
        Context.InvalidateAndRefresh();
        return;
        }

      var costCentreCodeVEB = behaviour as CostCentreCodeViewElementBehaviour;
      if (costCentreCodeVEB != null)
        {
        var item = BillingVEB?.TimeTrackBillingItemLinkedToDuration;
        if (item != null)
          {
          // A cost centre code of 0 or less is stored as 0 on the duration-linked line.
          item.CostCenterCodeId = costCentreCodeVEB.SelectedCostCentreCode > 0 ? costCentreCodeVEB.SelectedCostCentreCode : 0;
          Context.InvalidateAndRefresh();
          }
        return;
        }

      var durationVEB = behaviour as DurationPickerViewElementBehaviour;
      if (durationVEB != null)
        {
        if (durationVEB.Descriptor.FormId == "duration")
          {
          // A manual duration edit stops the timer for good, so later ticks do not overwrite the
          // user's value.
          _timer?.Stop();
          _timerStopped = true;

          if (EndTimeVEB != null && StartTimeVEB.StartTime != null)
            {
            // End = start + duration; a start of 09:00 and a duration of 1:30 gives 10:30.
            EndTimeVEB.StartTime = StartTimeVEB.StartTime.Value.Add(DurationVEB.TimespanToShow);
            }


          if (UpdateCurrentStateBillingTime())
            {
            Context.InvalidateAndRefresh();
            }
          }
        if (durationVEB.Descriptor.FormId == "next_app_duration")
          {
          // Changing the next appointment duration ticks set_next_app so OnConfirm applies it.
          var checkbox = Context.GetBehaviourFromId<CheckboxViewElementBehaviour>("set_next_app");
          checkbox.Checked = true;
          Context.InvalidateAndRefresh();
          }
        return;
        }

      var dateVEB = behaviour as DateTimePickerViewElementBehaviour;
      if (dateVEB != null)
        {
        if (dateVEB.Descriptor.FormId == "start_time")
          {
          _timer?.Stop();
          _timerStopped = true;

          // When future start dates are not allowed (a config value that converts to false), a
          // start later than now is pulled back to now.
          if (Convert.ToBoolean(Services.GlobalConfig[$"{_wfObj.GetWorkflow()}.worklogForm.allowFutureStartDate"]) == false)
            {
            if (dateVEB.StartTime > DateTime.Now)
              {
              dateVEB.StartTime = DateTime.Now;
              }
            }

          // With UpdateDurationWhenStartTimeIsChanged the duration is recomputed as now minus
          // start; otherwise the duration stays and only the billing line is resynced to the new
          // start.
          if (Convert.ToBoolean(Services.GlobalConfig[_wfObj.GetWorkflow()+ ".UpdateDurationWhenStartTimeIsChanged"]))
            {
            UpdateDuration();
            }
          else UpdateCurrentStateBillingTime();

          Context.InvalidateAndRefresh();
          return;
          }

        if (dateVEB.Descriptor.FormId == "end_time")
          {
          _timer?.Stop();
          _timerStopped = true;

          // Duration = end − start; for example, 09:00 to 10:15 gives 1:15. Both pickers must hold
          // values, since .Value is read.
          DurationVEB.TimespanToShow = EndTimeVEB.StartTime.Value.Subtract(StartTimeVEB.StartTime.Value);
          if (UpdateCurrentStateBillingTime())
            {
            Context.InvalidateAndRefresh();
            }
          return;
          }

        if (dateVEB.Descriptor.FormId == "next_app_start_time")
          {
          var checkbox = Context.GetBehaviourFromId<CheckboxViewElementBehaviour>("set_next_app");
          checkbox.Checked = true;
          Context.InvalidateAndRefresh();
          return;
          }
        }

      // Any dropdown change re-tags every time-track inventory line and the duration-linked line
      // with the currently selected asset.
      var dropdown = behaviour as DropdownViewElementBehaviour;
      if (dropdown != null)
        {
        if (BillingVEB != null)
          {
          foreach (var billing in BillingVEB.TimeTrackInventoryItems)
            {
            billing.RelatedAssetTokenId = GetSelectedAsset();
            }

          if (BillingVEB.TimeTrackBillingItemLinkedToDuration != null)
            {
            BillingVEB.TimeTrackBillingItemLinkedToDuration.RelatedAssetTokenId = GetSelectedAsset();
            }
          }
        return;
        }

      var cbox = behaviour as CheckboxViewElementBehaviour;
      if (cbox != null)
        {
        if (behaviour.Descriptor.FormId == "set_next_app")
          {
          var startTime = Context.GetBehaviourFromId<DateTimePickerViewElementBehaviour>("next_app_start_time");
          var duration = Context.GetBehaviourFromId<DurationPickerViewElementBehaviour>("next_app_duration");
          // Unticking set_next_app clears the next-appointment start and duration, so they are not
          // validated or sent.
          if (!cbox.Checked && startTime != null)
            {
            startTime.StartTime = null;
            }

          if (!cbox.Checked && duration != null)
            {
            duration.TimespanToShow = TimeSpan.FromSeconds(0);
            }

          Context.InvalidateAndRefresh();
          return;
          }
        }

      var signature = behaviour as SignatureViewElementBehaviour;
      if (signature != null)
        {
        // Only user changes after initialisation count. For new logs with lock-when-signed, a
        // non-empty signature locks the log and makes the time, category, text, asset and question
        // elements read-only; clearing the signature unlocks them.
        if (behaviour.Descriptor.FormId == "signature" && behaviour.FormInitialised)
          {
          if (LockWhenSigned() && !EditingExisting)
            {
            var notSigned = string.IsNullOrEmpty(signature.Signature);
            _workLogLocked = !notSigned;
            EnableViewElement(StartTimeVEB, notSigned);
            EnableViewElement(EndTimeVEB, notSigned);
            EnableViewElement(DurationVEB, notSigned);
            EnableViewElement(Context.GetBehaviourFromId<ViewElementBehaviour>("root_cause"), notSigned);
            EnableViewElement(Context.GetBehaviourFromId<ViewElementBehaviour>("outcome"), notSigned);
            EnableViewElement(Context.GetBehaviourFromId<ViewElementBehaviour>("action_required"), notSigned);
            EnableViewElement(Context.GetBehaviourFromId<ViewElementBehaviour>("action_required_comment"), notSigned);
            EnableViewElement(Context.GetBehaviourFromId<ViewElementBehaviour>("category"), notSigned);
            EnableViewElement(Context.GetBehaviourFromId<ViewElementBehaviour>("cost_centre_code"), notSigned);
            EnableViewElement(Context.GetBehaviourFromId<ViewElementBehaviour>("log", "worklog_2"), notSigned);
            EnableViewElement(Context.GetBehaviourFromId<ViewElementBehaviour>("related_asset"), notSigned);
            foreach (var elem in Context.GetBehaviours<ISurveyQuestionHandler>())
              {
              if (elem.Question != null)
                {
                var questionBehaviour = elem as ViewElementBehaviour;
                if (questionBehaviour != null && questionBehaviour.FormInitialised)
                  {
                  // Only question elements that have already been set up are toggled; ones shown
                  // later get their state from _workLogLocked in OnShowNewViewElement.
                  questionBehaviour.IsEditable = notSigned;
                  }
                }
              }
            Context.InvalidateAndRefresh();
            }
          }
        return;
        }
      }

    /// <summary>
    /// Silently ignores elements that are not present on the form.
    /// </summary>
    void EnableViewElement(ViewElementBehaviour veb, bool enable)
      {
      if (veb != null)
        {
        veb.IsEditable = enable;
        }
      }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread; the view is refreshed only when
    /// the duration actually changed.
    /// </summary>
    void TimerElapsed(object sender, ElapsedEventArgs e)
      {
      Services.Log.Debug("Worklog", $"Work log timer running for task {_wfObj.GetRef()}");
      if(UpdateDuration())
        {
        Context.InvalidateAndRefresh();
        }
      }

    /// <summary>
    /// Sets the duration to now truncated to the minute minus the start, passed through
    /// RoundUpMinutes with an increment of 1. If that differs from the shown value, it also moves
    /// the end time and resyncs the billing line. Example: start 09:00:00 and now 09:14:45 give
    /// 09:14, so 14 minutes. It returns false without changes when locked or when the pickers are
    /// missing.
    /// </summary>
    bool UpdateDuration()
      {
      if (StartTimeVEB == null || DurationVEB == null || _workLogLocked)
        {
        return false;
        }

      var now = DateTime.Now;
      var currentTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
      var newDuration = TimeSpan.FromMinutes(CentralMath.RoundUpMinutes((currentTime.Subtract(StartTimeVEB.StartTime.Value)).TotalMinutes,1));
      if (DurationVEB.TimespanToShow != newDuration)
        {
        DurationVEB.TimespanToShow = newDuration;
        if(EndTimeVEB != null)
          {
          EndTimeVEB.StartTime = StartTimeVEB.StartTime.Value.Add(DurationVEB.TimespanToShow);
          }
        UpdateCurrentStateBillingTime();
        return true;
        }
      return false;
      }

    /// <summary>
    /// Pausing stops the timer without setting _timerStopped, so OnResume can restart it.
    /// </summary>
    public override void OnPause()
      {
      base.OnPause();
      Services.Log.Debug("Worklog", "Stopping Worklog form timer");
      _timer?.Stop();
      }

    public override void OnResume()
      {
      base.OnResume();
      // On resume the duration catches up at once for the time spent paused, and then the timer
      // restarts.
      if (!_timerStopped)
        {
        Services.Log.Debug("Worklog", "Resuming Worklog form timer");
        if (_timer != null)
          {
          if(UpdateDuration())
            {
            Context.InvalidateAndRefresh();
            }
          _timer?.Start();
          }
        }
      }

    /// <summary>
    /// Copies current question answers into Checklists without the extra flag OnConfirm passes;
    /// OnSave does the same before saving.
    /// </summary>
    public void UpdateChecklistResponses()
      {
      Checklists.UpdateResponses(_wfObj.GetRef(), _wfObj.GetWorkflow(), Context.GetBehaviours<ISurveyQuestionHandler>());
      }
    }
  }
