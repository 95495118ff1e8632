/*
 * Backs a survey question whose answer is a workflow object chosen from the workflow given to the
 * constructor, stored in responses as its integer ref. LoadResponse rebuilds the object from that
 * ref and attaches its token. The first loaded ref becomes the baseline for change detection. For
 * "company_contact" questions, PreInitialise also looks up the logged-in user's company ref. Save
 * and Load persist the selection in serialized form together with the search state.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class WorkflowObjectPickerViewElementBehaviour : ViewElementBehaviour, ISurveyQuestionHandler
    {
        /// <summary>
        /// Ref of the first loaded selection; 0 means none.
        /// </summary>
        private int _initialRef = 0;
        private List<SurveyResponse> _loadedResponses;

        public WorkflowObjectPickerViewElementBehaviour(string workflow)
        {
            Workflow = workflow;
        }

        public string Workflow { get; }
        public IWorkflowObject SelectedWorkflowObject { get; set; }
        public string SearchQuery { get; set; } = "";
        public bool CompanySupplierOnly { get; set; }

        public int ContactCompanyRef { get; set; }

        public List<SurveyResponse> LoadedResponses => _loadedResponses ?? (_loadedResponses = new List<SurveyResponse>());
        public long ResponseDetailId { get; private set; }
        public SurveyQuestion Question { get; protected set; }
        public bool IsResponded => SelectedWorkflowObject != null;

        public List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            var list = new List<SurveyResponse>();
            var response = new SurveyResponse(responseDetailId, itemRef, workflowId, Question);

            if (SelectedWorkflowObject != null)
            {
                response.Int = SelectedWorkflowObject.GetRef();
                // A ref of 0 is written as empty Text, so on reload it fails the int parse in
                // LoadResponse and no object is selected.
                response.Text = response.Int == 0 ? string.Empty : response.Int.ToString();
            }
            else
            {
                response.Int = 0;
                response.Text = "";
            }

            list.Add(response);
            return list;
        }

        public void LoadResponse(SurveyResponse response)
        {
            // A response is applied only when its question and survey type match and its Text
            // parses as an int. Empty or non-numeric Text is ignored.
            if (response.QuestionId == Question.Id && response.SurveyTypeId == Question.Section.Type.Id && int.TryParse(response.Text, out var refNumber))
            {
                SelectedWorkflowObject = Services.WorkflowObjectFactory.GetNewFromRef(refNumber, Workflow);
                ReturnValue<TokenMobile> tokenResult = Services.WorkflowEngine.GetTokenByRefWorkflow(refNumber, Workflow);
                if (!tokenResult.HasErrors())
                {
                    // A failed token lookup keeps the object selected, only without a token.
                    SelectedWorkflowObject.SetToken(tokenResult.GetValue());
                }

                if (!Question.ResponseLoaded)
                {
                    _initialRef = refNumber;
                }

                Question.ResponseLoaded = true;

                if (response.SurveyResponseDetailId > 0)
                {
                    ResponseDetailId = response.SurveyResponseDetailId;
                }
            }
        }

        public void FinishedLoading(bool hadResponses)
        {
        }

        public bool IsAnswerChanged()
        {
            // No selection counts as ref 0, so it is unchanged only if the baseline was also 0.
            if (SelectedWorkflowObject == null)
            {
                return _initialRef != 0;
            }

            return SelectedWorkflowObject.GetRef() != _initialRef;
        }

	    public override bool ShouldShow()
        {
            return true;
        }

	    /// <summary>
	    /// Returns the comp_ref of the first row of the "person" table, matched case-insensitively,
	    /// in the user's ContactManagement content. It gives 0 on an error, a null result or a
	    /// missing table.
	    /// </summary>
	    private int LoggedInUserCompanyRef()
        {
            var result = Services.ContentEngine.GetDatabaseContent(Services.CentralInstance.LoggedInUser.Ref, "ContactManagement");
            if (result.HasErrors() || result.GetValue() == null)
            {
                return 0;
            }

            foreach (DataTableMobile content in result.GetValue().Tables)
            {
                if (content.TableName.ToLower() == "person")
                {
                    return (int)content.Rows[0]["comp_ref"];
                }
            }

            return 0;
        }

	    protected override void PreInitialise()
	    {
	        // The exact-type check means only a plain SurveyQuestion binds the question and loads
	        // responses.
	        if (DataSource.GetType() == typeof(SurveyQuestion))
	        {
	            var question = (SurveyQuestion) DataSource;
	            Question = question;
	            IsRequired = Question.IsRequired;

	            if (Question.ResponseType == "company_contact")
	            {
	                ContactCompanyRef = LoggedInUserCompanyRef();
	            }

	            LoadChecklistQuestionResponse();
	        }
	    }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutInt("InitialRef", _initialRef);
            saver.PutString("SearchQuery", SearchQuery);

            // The key is written only for a selection, and Load checks ContainsKey before reading
            // it.
            if (SelectedWorkflowObject != null)
            {
                saver.PutByteArray("SelectedWorkflowObject", SelectedWorkflowObject.Serialize());
            }

            saver.PutBool("CompanySupplierOnly", CompanySupplierOnly);
            saver.PutInt("ContactCompanyRef", ContactCompanyRef);
            saver.PutSerializable("LoadedResponses", LoadedResponses);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            _initialRef = loader.GetInt("InitialRef");
            SearchQuery = loader.GetString("SearchQuery");

            if (loader.ContainsKey("SelectedWorkflowObject"))
            {
                SelectedWorkflowObject = Services.WorkflowObjectFactory.Deserialize(loader.GetByteArray("SelectedWorkflowObject"));
            }

            CompanySupplierOnly = loader.GetBool("CompanySupplierOnly");
            ContactCompanyRef = loader.GetInt("ContactCompanyRef");
            _loadedResponses = loader.GetSerializable<List<SurveyResponse>>("LoadedResponses");
        }

        public override void Reset()
        {
            base.Reset();
            _initialRef = 0;
            SearchQuery = string.Empty;
            SelectedWorkflowObject = null;
            CompanySupplierOnly = false;
            ContactCompanyRef = 0;
            _loadedResponses = new List<SurveyResponse>();
        }
    }
}
