/*
 * Backs a signature field used on task screens, in questionnaires and in work-log views. The
 * generic subclass only adds a caller-typed SigData payload and sets the detail view and whether a
 * signature is required. The abstract base answers the survey-question handler calls and reads any
 * existing signature from a work-log source. For other sources it starts a background task that
 * builds the list of contacts who may sign. Save, Load and Reset keep this state across view
 * recreation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class SignatureViewElementBehaviour<TSigData> : SignatureViewElementBehaviour
    {
        public TSigData SigData;

        public SignatureViewElementBehaviour(SignatureDetails detailView, bool requiresSignature)
        {
            DetailView = detailView;
            RequiresSignature = requiresSignature;
        }
    }

    public abstract class SignatureViewElementBehaviour : ViewElementBehaviour, ISurveyQuestionHandler
    {
        private string _initialValue;
        private List<SurveyResponse> _loadedResponses;
        private Task<List<IWorkflowObject>> _signatureOfLoadTask;

        public bool ReadOnly { get; private set; }

        public SignatureDetails DetailView { get; set; }

        public string Signature { get; set; }

        public string SignatureOf { get; set; }

        protected bool RequiresSignature { get; set; }

        /// <summary>
        /// Looks for the key "&lt;workflow&gt;.TOS.Enabled", using "Tasks" when there is no
        /// workflow object. Only the value "true", in any letter case, turns it on; a missing key
        /// turns it off.
        /// </summary>
        public bool ShowTOS
        {
            get
            {
                var workflow = Context.GetWorkflowObject()?.GetWorkflow() ?? "Tasks";

                return Services.GlobalConfig.ContainsKey(workflow + ".TOS.Enabled")
                       && Services.GlobalConfig[workflow + ".TOS.Enabled"].ToLower() == "true";
            }
        }

        /// <summary>
        /// Starts the contact load on first access if PreInitialise has not already started it.
        /// This covers the case after Load, which does not restore the task.
        /// </summary>
        public Task<List<IWorkflowObject>> SignatureOfLoadTask
        {
            get
            {
                if (_signatureOfLoadTask == null) StartSignatureLoadTaskAsync();

                return _signatureOfLoadTask;
            }
        }

        public List<SurveyResponse> LoadedResponses =>
            _loadedResponses ?? (_loadedResponses = new List<SurveyResponse>());

        public long ResponseDetailId { get; private set; }

        public SurveyQuestion Question { get; private set; }

        public bool IsResponded => !string.IsNullOrEmpty(Signature);

        /// <summary>
        /// Always produces a single response that carries the current signature, or an empty string
        /// when none has been given.
        /// </summary>
        public List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            var responses = new List<SurveyResponse>();
            var response = new SurveyResponse(responseDetailId, itemRef, workflowId, Question) {Text = Signature ?? ""};
            responses.Add(response);

            return responses;
        }

        public void LoadResponse(SurveyResponse response)
        {
            // Responses for other questions or other survey types are ignored. The first response
            // loaded for this question becomes the baseline that IsAnswerChanged compares against.
            // Later loads update Signature but leave that baseline unchanged.
            if (response.QuestionId == Question.Id && response.SurveyTypeId == Question.Section.Type.Id)
            {
                Signature = response.Text;
                if (!Question.ResponseLoaded)
                {
                    // We are loading a response for the first time
                    _initialValue = response.Text;
                }

                Question.ResponseLoaded = true;

                if (response.SurveyResponseDetailId > 0)
                {
                    // capture this so we can update the detail id when saving
                    ResponseDetailId = response.SurveyResponseDetailId;
                }
            }
        }

        public void FinishedLoading(bool hadResponses)
        {
        }

        public bool IsAnswerChanged()
        {
            return _initialValue != Signature;
        }

        /// <summary>
        /// Builds the signer list only when RequiresSignature is set; otherwise the task yields an
        /// empty list. The assigned user comes first, then each raised-by person not already
        /// listed. For example, assigned ref 7 with raised-by refs 7 and 9 gives contacts 7 and 9.
        /// Both parts are included unless the global config sets their flag to something other than
        /// "true". Each contact's content data is fetched inside the task, before the list is
        /// returned.
        /// </summary>
        private void StartSignatureLoadTaskAsync()
        {
            // The catch only sees failures in starting the task. Exceptions thrown inside the
            // lambda are stored in the returned task and surface when it is awaited.
            try
            {
                if (_signatureOfLoadTask != null) return;
                _signatureOfLoadTask = Task.Run(() =>
                {
                    var dataSet = Context.GetWorkflowObject().GetContentData();
                    var signatureOfItems = new List<IWorkflowObject>();
                    var taskRefs = new List<int>();

                    var showAssigned = true;
                    var showRaisedBy = true;
                    if (Services.GlobalConfig.TryGetValue("mobile.signatureOf.showAssigned", out var vString))
                    {
                        showAssigned = vString.ToLower() == "true";
                    }

                    if (Services.GlobalConfig.TryGetValue("mobile.signatureOf.showRaisedBy", out var rString))
                    {
                        showRaisedBy = rString.ToLower() == "true";
                    }

                    if (RequiresSignature)
                    {
                        if (showAssigned)
                        {
                            var assignedUserRef = (int) dataSet["task"].Rows[0]["assigned_user_ref"];

                            signatureOfItems.Add(
                                Services.WorkflowObjectFactory.GetNewFromRef(
                                    assignedUserRef,
                                    "ContactManagement"
                                ));

                            taskRefs.Add(assignedUserRef);
                        }

                        if (showRaisedBy && dataSet.TableHasRows("task_raised_by"))
                        {
                            foreach (DataRowMobile rb in dataSet["task_raised_by"].Rows)
                            {
                                var personRef = (int) rb["person_ref"];
                                if (!taskRefs.Contains(personRef))
                                {
                                    taskRefs.Add(personRef);
                                    signatureOfItems.Add(Services.WorkflowObjectFactory.GetNewFromRef(
                                        personRef,
                                        "ContactManagement"
                                    ));
                                }
                            }
                        }
                    }

                    foreach (var o in signatureOfItems)
                    {
                        o.GetContentData();
                        Services.Log.Debug("SignatureViewElement", "SignatureOfList: " + o);
                    }

                    return signatureOfItems;
                });
            }
            catch (Exception e)
            {
                Services.Log.Error("LoginViewController", "ERROR:" + e);
                throw;
            }
        }

        public override bool ShouldShow()
        {
            return true;
        }

        public override bool HasClick()
        {
            return !ReadOnly;
        }

        /// <summary>
        /// A questionnaire question supplies the required flag and its saved response, then carries
        /// on to the read-only check and the contact load. The two work-log sources only copy the
        /// stored signature and return early, which leaves ReadOnly and the load task untouched.
        /// </summary>
        protected override void PreInitialise()
        {
            // first see if we are using the signature behaviour in a questionnaire viewer
            if (DataSource is SurveyQuestion question)
            {
                Question = question;
                IsRequired = Question.IsRequired;
                LoadChecklistQuestionResponse();
            }
            else if (DataSource is TaskWorkLogDataSource workLog)
            {
                Signature = workLog.GetSignature();
                SignatureOf = workLog.GetSignatureOf();
                return;
            }
            else if (DataSource is WorkLog workLogModel)
            {
                Signature = workLogModel.GetSignature();
                SignatureOf = workLogModel.GetSignatureOf();
                return;
            }

            // The element is read-only exactly when the descriptor context is "work_log_view", and
            // HasClick then reports no click.
            ReadOnly = Descriptor.Context == "work_log_view";

            StartSignatureLoadTaskAsync();
        }

        /// <summary>
        /// Re-reads the signature from a work-log source on each refresh, so the view shows the
        /// source's current values. ReadOnly is recomputed for every source.
        /// </summary>
        public override void PreRefreshViews()
        {
            base.PreRefreshViews();
            if (DataSource is TaskWorkLogDataSource workLog)
            {
                Signature = workLog.GetSignature();
                SignatureOf = workLog.GetSignatureOf();
            }
            else if (DataSource is WorkLog workLogModel)
            {
                Signature = workLogModel.GetSignature();
                SignatureOf = workLogModel.GetSignatureOf();
            }

            ReadOnly = Descriptor.Context == "work_log_view";
        }

        /// <summary>
        /// Values are keyed by member name, so renaming a property changes its saved key.
        /// DetailView is stored as its enum integer, and the load task is not saved.
        /// </summary>
        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutBool(nameof(ReadOnly), ReadOnly);
            saver.PutInt(nameof(DetailView), (int) DetailView);
            saver.PutString(nameof(Signature), Signature);
            saver.PutString(nameof(SignatureOf), SignatureOf);
            saver.PutBool(nameof(RequiresSignature), RequiresSignature);
            saver.PutSerializable(nameof(LoadedResponses), LoadedResponses);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            ReadOnly = loader.GetBool(nameof(ReadOnly));
            DetailView = (SignatureDetails) loader.GetInt(nameof(DetailView));
            Signature = loader.GetString(nameof(Signature));
            SignatureOf = loader.GetString(nameof(SignatureOf));
            RequiresSignature = loader.GetBool(nameof(RequiresSignature));
            _loadedResponses = loader.GetSerializable<List<SurveyResponse>>(nameof(LoadedResponses));
        }

        /// <summary>
        /// Returns the element to its defaults: editable, the TermsOfContract detail view, no
        /// signature and an empty response list.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            ReadOnly = false;
            DetailView = SignatureDetails.TermsOfContract;
            Signature = null;
            SignatureOf = null;
            RequiresSignature = false;
            _loadedResponses = new List<SurveyResponse>();
        }

        public enum SignatureDetails
        {
            TermsOfContract,
            Custom
        }
    }
}
