/*
 * Provides the sources from which list screens get WorkflowObjectGroups, all behind one abstract
 * base that the data contract serializer can restore through the listed known types. The worklist
 * source builds an SQL token search from stored settings, configuration and the user's filter. The
 * sub-task and related-asset sources read link tables from a parent task's content and build
 * objects from the linked token ids. The related source runs a configured related search for one
 * token. Settings are kept in data members so a source can be serialized, while looked-up workflow
 * objects are held only in memory and fetched again when missing. In every subclass,
 * GetUpdatedList does the same load on the calling thread and returns a task that simply yields
 * the finished group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Utilities;
using WorkflowEngine = Central.Mobile.Main.Webservices.WorkflowEngine.WorkflowEngineMobile;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main
{
    /// <summary>
    /// KnownType lets a serialized reference typed as this base be restored as any of the four
    /// subclasses.
    /// </summary>
    [DataContract]
    [KnownType(typeof(WorklistWorkflowObjectGroupSource))]
    [KnownType(typeof(SubTasksWorkflowObjectGroupSource))]
    [KnownType(typeof(RelatedAssetsWorkflowObjectGroupSource))]
    [KnownType(typeof(RelatedWorkflowObjectGroupSource))]
    public abstract class WorkflowObjectGroupSource
    {
        /// <summary>
        /// Only the worklist source reads filter; the other sources ignore it.
        /// </summary>
        public abstract WorkflowObjectGroup GetList(string filter);
        public abstract Task<WorkflowObjectGroup> GetUpdatedList(string filter);
        public abstract string Workflow { get; }
        public abstract bool IsSearchable { get; }
    }

    [DataContract]
    public class WorklistWorkflowObjectGroupSource : WorkflowObjectGroupSource
    {
        #region Private Variables

        /// <summary>
        /// With Empty, a blank search returns an empty group instead of running the query. With
        /// Full, a blank search lists everything the query allows.
        /// </summary>
        [DataMember] private WorklistWorkflowObjectGroupSource.UnfilteredReturnType _unfilteredReturnType;
        [DataMember] private bool _checkIsOwner;
        /// <summary>
        /// Passed to the token search as the result limit.
        /// </summary>
        [DataMember] private int _maxCount;
        [DataMember] private bool _isSearchable;
        [DataMember] private string _workflow;
        /// <summary>
        /// WHERE clause fragment supplied by the caller; when null, the configured custom worklist
        /// query is used instead.
        /// </summary>
        [DataMember] private string _query;
        /// <summary>
        /// Stored as a ready-made SQL list of quoted names, or null when no states were given.
        /// </summary>
        [DataMember] private string _allowedStates;
        [DataMember] private string _disallowedStates;
        /// <summary>
        /// Configuration key for the global worklist query used when no query was supplied.
        /// </summary>
        private const string CUSTOM_QUERY_CONFIG = "Mobile.customWorklistQuery";

        #endregion

        #region Public Enums

        public enum UnfilteredReturnType
        {
            Empty,
            Full,
        }

        #endregion

        #region Constructors

        public WorklistWorkflowObjectGroupSource(string workflow, bool checkIsOwner, int maxCount, bool searchable, WorklistWorkflowObjectGroupSource.UnfilteredReturnType unfilteredReturnType)
        {
            _workflow = workflow;
            _checkIsOwner = checkIsOwner;
            _maxCount = maxCount;
            _isSearchable = searchable;
            _unfilteredReturnType = unfilteredReturnType;
        }

        public WorklistWorkflowObjectGroupSource(string workflow, bool checkIsOwner, int maxCount,
            bool searchable, WorklistWorkflowObjectGroupSource.UnfilteredReturnType unfilteredReturnType, string query, string[] allowedStates, string[] disallowedStates)
            : this(workflow, checkIsOwner, maxCount, searchable, unfilteredReturnType)
        {
            _query = query;

            if (allowedStates == null || allowedStates.Length == 0)
            {
                _allowedStates = null;
            }
            else
            {
                // Example: ["Open", "On Hold"] becomes 'Open','On Hold'.
                _allowedStates = "'";
                for (var passIndex = 0; passIndex < allowedStates.Length; passIndex++)
                {
                    if (passIndex != 0)
                    {
                        _allowedStates += ",'";
                    }
                    _allowedStates += allowedStates[passIndex] + "'";
                }
            }

            if (disallowedStates == null || disallowedStates.Length == 0)
            {
                _disallowedStates = null;
            }
            else
            {
                _disallowedStates = "'";
                for (var passIndex = 0; passIndex < disallowedStates.Length; passIndex++)
                {
                    if (passIndex != 0)
                    {
                        _disallowedStates += ",'";
                    }
                    _disallowedStates += disallowedStates[passIndex] + "'";
                }
            }
        }

        #endregion

        #region Overridden Properties

        public override bool IsSearchable => _isSearchable;
        public override string Workflow => _workflow;

        #endregion

        /// <summary>
        /// Applies only to the CompanyManagement workflow, where it keeps only companies flagged as
        /// suppliers.
        /// </summary>
        [DataMember]
        public bool CompanySupplierOnly { get; set; }

        /// <summary>
        /// Applies only to ContactManagement, where a value above zero limits results to people of
        /// that company.
        /// </summary>
        [DataMember]
        public int ContactCompanyRef { get; set; }

        #region Public Methods

        public override WorkflowObjectGroup GetList(string filter)
        {
            return LoadTasks(Services.CentralInstance.LoggedInUser, filter);
        }

        public override Task<WorkflowObjectGroup> GetUpdatedList(string filter)
        {
            var list = LoadTasks(Services.CentralInstance.LoggedInUser, filter);
            return Task.Run(() => list);
        }

        #endregion

        #region Private Methods

        private WorkflowObjectGroup LoadTasks(Webservices.WorkflowEngine.UserMobile user, string searchFilter)
        {
            try
            {
                // For Empty sources, a null, empty or whitespace-only filter ends here, before any
                // configuration or server access.
                if (_unfilteredReturnType == UnfilteredReturnType.Empty)
                {
                    if (searchFilter == null || searchFilter.Trim() == "")
                    {
                        return new WorkflowObjectGroup(Workflow);
                    }
                }

                string defaultQuery = "";
                string filter = "";
                string joins = "";

                if(_query == null)
                {
                    defaultQuery = Services.GlobalConfig.ContainsKey(CUSTOM_QUERY_CONFIG) ? Services.GlobalConfig[CUSTOM_QUERY_CONFIG] : "";
                } else {
                    defaultQuery = _query;
                }

                // The owner condition uses the ##USER_REF## placeholder. It is replaced below
                // together with any placeholder in a supplied or configured query.
                if (_checkIsOwner)
                {
                    defaultQuery += "AND(tokens.owner = ##USER_REF##) ";
                }

                // Allowed states take precedence; disallowed states are applied only when no
                // allowed list was stored.
                if (_allowedStates != null)
                {
                    defaultQuery += "AND tokens.currentPlace IN (" + _allowedStates + ")";
                }
                else if (_disallowedStates != null)
                {
                    defaultQuery += "AND tokens.currentPlace NOT IN (" + _disallowedStates + ")";
                }

                defaultQuery = defaultQuery.Replace("##USER_REF##", user.Ref.ToString());

                if (!string.IsNullOrEmpty(searchFilter))
                {
                    // Single quotes in the search text are doubled so the text stays inside the
                    // LIKE string literal. Example: it's becomes '%it''s%'.
                    filter = " AND displayName LIKE '%" + searchFilter.Replace("'", "''") + "%'";
               }

                // The workflow name is compared case-insensitively through ToLower.
                if (this.Workflow.ToLower() == "companymanagement" && CompanySupplierOnly)
                {
                    joins += " LEFT JOIN company ON company.token_id = tokens.tokenId ";
                    filter += " AND company.is_supplier = 1 ";
                }

                if (this.Workflow.ToLower() == "contactmanagement" && ContactCompanyRef > 0)
                {
                    filter += " AND Person.comp_ref = " + ContactCompanyRef;
                    joins += " LEFT JOIN Person ON Person.token_id = tokens.tokenId ";
                }

                // The final shape is SELECT tokens.tokenId FROM tokens [joins] WHERE
                // tokens.workflow = '<workflow>' [default query] [filter].
                string sql = "SELECT tokens.tokenId FROM tokens " + joins + " WHERE tokens.workflow = '" + Workflow + "' " + defaultQuery + " " + filter;

                Services.Log.Info("WorklistView", "sql = " + sql);

                Webservices.ReturnValue<Webservices.Data.IDataSetMobile> retVal = null;
                int i;
                // Tries the search up to 10 times, stopping at the first result without errors.
                for (i = 0; (retVal == null || retVal.HasErrors()) && i < 10; i++)
                {
                    retVal = Services.WorkflowEngine.SearchTokens(Workflow,sql, _checkIsOwner, true, 0, _maxCount);
                }

                if (retVal == null || retVal.HasErrors())
                {
                    return new WorkflowObjectGroup(Workflow);
                }

                // The dataset constructor skips archived rows and loads tokens in the background.
                return new WorkflowObjectGroup(Workflow, retVal.GetValue());
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into an empty group, so callers never see a
                // failure from this method.
                Services.Log.Info("WorklistView", "error in LoadTasks: " + ex?.ToString());
                return new WorkflowObjectGroup(Workflow);
            }
        }

        #endregion
    }

    [DataContract]
    public class SubTasksWorkflowObjectGroupSource : WorkflowObjectGroupSource
    {
        [DataMember] private int _ref;
        [DataMember] private string _workflow;
        /// <summary>
        /// Not serialized. After deserialization it is null, and it is looked up again from _ref
        /// and _workflow on the next load.
        /// </summary>
        private IWorkflowObject _wfObj;

        public override string Workflow => _workflow;
        public override bool IsSearchable => false;

        public SubTasksWorkflowObjectGroupSource(int taskRef, string workflowId)
        {
            _workflow = workflowId;
            _ref = taskRef;
        }

        public override WorkflowObjectGroup GetList(string filter)
        {
            return LoadSubTasks();
        }

        public override Task<WorkflowObjectGroup> GetUpdatedList(string filter)
        {
            var list = LoadSubTasks();
            return Task.Run(() => list);
        }

        private WorkflowObjectGroup LoadSubTasks()
        {
            var newGroup = new WorkflowObjectGroup(Workflow);

            if (_wfObj == null)
            {
                // The parent task is looked up in the same workflow as the sub-tasks.
                _wfObj = Services.WorkflowObjectFactory.GetNewFromRef(_ref, _workflow);
            }

            // Sub-task token ids come from the parent's task_sub_task table; without rows there,
            // the group stays empty.
            Webservices.Data.IDataSetMobile ds = _wfObj.GetContentData();
            if (!ds.TableHasRows("task_sub_task"))
            {
                return newGroup;
            }

            List<int> tokenIds = new List<int>();
            foreach (Webservices.Data.DataRowMobile row in ds["task_sub_task"].Rows)
            {
                tokenIds.Add((int) row["sub_token_id"]);
            }

            // Fetches the content of every sub-task in one call. On any failure, an error is
            // logged and the empty group is returned.
            Webservices.ReturnValue<Webservices.Data.IDataSetMobile> retVal = Services.ContentEngine.GetManyDatabaseContentsByTokenIds(tokenIds.ToArray());
            if (retVal == null || retVal.HasErrors() || retVal.GetValue() == null)
            {
                Services.Log.Error("SubTasksWorkflowObjectGroupSource", string.Format("Error getting sub task content for task TSK{0}", _ref));
                return newGroup;
            }

            // Sub-tasks are listed by perform_date, earliest first. Only those whose token owner
            // equals the logged-in user's ref are kept.
            foreach (Webservices.Data.DataRowMobile row in retVal.GetValue()["task"].Rows.OrderBy(a => (DateTime) a["perform_date"]))
            {
                IWorkflowObject subTask = Services.WorkflowObjectFactory.GetNewFromTokenId((int)row["token_id"], Workflow);
                if (subTask.GetToken().Owner == Services.CentralInstance.LoggedInUser.Ref)
                {
                    newGroup.Add(subTask);
                }
            }

            // Example: a prefix P and ref 42 give "Sub Tasks of P42".
            newGroup.DisplayObject = string.Format("Sub Tasks of {0}{1}", _wfObj.GetPrefix(), _ref);
            return newGroup;
        }
    }

    [DataContract]
    public class RelatedAssetsWorkflowObjectGroupSource : WorkflowObjectGroupSource
    {
        [DataMember] private int _ref;
        [DataMember] private string _workflow;
        /// <summary>
        /// Workflow of the parent task, used only to find the parent. _workflow is the assets'
        /// workflow, used for the group and for each asset.
        /// </summary>
        [DataMember] private string _taskWorkflow;
        private IWorkflowObject _wfObj;

        public override string Workflow => _workflow;
        public override bool IsSearchable => false;

        public RelatedAssetsWorkflowObjectGroupSource(int taskRef, string taskWorkflowId, string workflowId)
        {
            _workflow = workflowId;
            _taskWorkflow = taskWorkflowId;
            _ref = taskRef;
        }

        public override WorkflowObjectGroup GetList(string filter)
        {
            return LoadRelatedAssets();
        }

        public override Task<WorkflowObjectGroup> GetUpdatedList(string filter)
        {
            var list = LoadRelatedAssets();
            return Task.Run(() => list);
        }

        private WorkflowObjectGroup LoadRelatedAssets()
        {
            var newGroup = new WorkflowObjectGroup(Workflow);

            if (_wfObj == null)
            {
                _wfObj = Services.WorkflowObjectFactory.GetNewFromRef(_ref, _taskWorkflow);
            }

            Webservices.Data.IDataSetMobile ds = _wfObj.GetContentData();
            if (!ds.TableHasRows("task_related_asset"))
            {
                return newGroup;
            }

            List<int> tokenIds = new List<int>();
            // Asset ids are sorted ascending, and repeated ids produce repeated entries.
            foreach (Webservices.Data.DataRowMobile row in ds["task_related_asset"].Rows.OrderBy(r => (int) r["asset_token_id"]))
            {
                tokenIds.Add((int) row["asset_token_id"]);
            }

            foreach (int tokenId in tokenIds)
            {
                newGroup.Add(Services.WorkflowObjectFactory.GetNewFromTokenId(tokenId, Workflow));
            }

            // Example: a prefix P and ref 42 give "P42 Related Assets".
            newGroup.DisplayObject = string.Format("{0}{1} Related Assets", _wfObj.GetPrefix(), _ref);
            return newGroup;
        }
    }

    [DataContract]
    public class RelatedWorkflowObjectGroupSource : WorkflowObjectGroupSource
    {
        [DataMember] private string _workflow;
        /// <summary>
        /// Identifies a related search configured for _workflow; the search is looked up again on
        /// each load.
        /// </summary>
        [DataMember] private int _relatedSearchId;
        /// <summary>
        /// Resolved once at construction from the related search, and empty when none is found. It
        /// becomes the workflow of the groups this source returns.
        /// </summary>
        [DataMember] private string _relatedWorkflowId;
        [DataMember] private int _tokenId;
        [DataMember] private string _sortColumn;
        [DataMember] private string _sortOrder;

        public override string Workflow => _workflow;
        public override bool IsSearchable => false;

        public int TokenId => _tokenId;

        public int RelatedSearchId => _relatedSearchId;

        public string RelatedWorkflowId => _relatedWorkflowId;

        public string SortColumn => _sortColumn;

        public string SortOrder => _sortOrder;

        /// <summary>
        /// By default results are sorted ascending with no sort column given.
        /// </summary>
        public RelatedWorkflowObjectGroupSource(string workflowId, int relatedSearchId, int tokenId, string sortColumn = "", string sortOrder = "ASC")
        {
            this._workflow = workflowId;
            this._relatedSearchId = relatedSearchId;
            this._tokenId = tokenId;
            this._relatedWorkflowId = Services.Util.GetRelatedSearch(workflowId, relatedSearchId)?.RelatedWorkflow ?? string.Empty;
            this._sortColumn = sortColumn;
            this._sortOrder = sortOrder;
        }

        public override WorkflowObjectGroup GetList(string filter)
        {
            return LoadRelatedTokens();
        }

        public override Task<WorkflowObjectGroup> GetUpdatedList(string filter)
        {
            var list = LoadRelatedTokens();
            return Task.Run(() => list);
        }

        public string GetTitle()
        {
            RelatedQuery relQuery = Services.Util.GetRelatedSearch(Workflow, RelatedSearchId);
            // Gives just "Related: " when no related search is found.
            return "Related: " + relQuery?.Name;
        }

        private WorkflowObjectGroup LoadRelatedTokens()
        {
            try
            {
                // The search runs for this source's single token id, using the stored sort
                // settings.
                RelatedQuery relQuery = Services.Util.GetRelatedSearch(Workflow, RelatedSearchId);

                WorkflowEngine.TokenSearchOptions tokenSearchOptions = new WorkflowEngine.TokenSearchOptions()
                {
                    SortColumn = SortColumn,
                    SortOrder = SortOrder
                };

                Webservices.Data.IDataSetMobile dataset = Services.Util.PerformRelatedSearch(relQuery, tokenSearchOptions, new int[] { TokenId });
                
                // The group belongs to the related workflow, not to _workflow. The dataset
                // constructor loads the tokens in the background.
                var group = new WorkflowObjectGroup(RelatedWorkflowId, dataset);
                group.DisplayObject = "Related: " + relQuery.Name;
                return group;
            }
            catch (Exception ex)
            {
                // Any exception is logged and gives an empty group in the related workflow. This
                // includes a null related search reaching relQuery.Name.
                Services.Log.Info("RelatedSearch","Error in LoadRelatedTokens: " + ex?.ToString());
                return new WorkflowObjectGroup(RelatedWorkflowId);
            }
        }
    }
}
