/*
 * Holds an ordered list of workflow objects for one workflow, plus display, ordering and sort
 * metadata for the callers that show the group. A group can be built empty, filtered from another
 * group, or from a token search dataset. The dataset constructor creates one object per
 * non-archived row and starts a background task that fetches the rows' tokens in one call and
 * hands each object its token. Readers get a read-only view through Objects, which is cached and
 * reset whenever OrderBy, OrderByDescending or RemoveDuplicates replaces the list. Equality and
 * hashing follow SortObject only, so groups with the same sort key compare equal whatever they
 * contain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Webservices.Data;
using System.Collections.ObjectModel;
using Central.Mobile.Main.Webservices;

namespace Central.Mobile.Main
{
    /// <summary>
    /// A class for containing a group of IWorkflow objects, and some meta data about that group.
    /// </summary>
    public class WorkflowObjectGroup
    {
        #region Private Variables

        /// <summary>
        /// Background token fetch started by the dataset constructor. Each object created there
        /// receives this task so it can wait for its token.
        /// </summary>
        private Task _getTokensAsyncTask;
        /// <summary>
        /// Cached wrapper over _workflowObjects. It reflects later Add calls but must be cleared
        /// whenever the list field is replaced.
        /// </summary>
        private ReadOnlyCollection<IWorkflowObject> _readOnlyWorkflowObjects;
        private List<IWorkflowObject> _workflowObjects;

        #endregion

        #region Public Variables
        
        public object DisplayObject { get; set; }
        public string Workflow { get; }
        public object OrderObject { get; set; }
        public WorkflowOrderOption OrderOption { get; set; }
        public object SortObject { get; set; }
        public object UntransformedSortObject { get; set; }
        
        #endregion

        #region Constructors

        public WorkflowObjectGroup(string workflow)
        {
            Workflow = workflow;
            _workflowObjects = new List<IWorkflowObject>();
        }

        /// <summary>
        /// The new group shares the accepted objects with the source group rather than copying
        /// them, and keeps their order.
        /// </summary>
        public WorkflowObjectGroup(string workflow, WorkflowObjectGroup group, Func<IWorkflowObject, bool> workflowAddCallback)
        {
            Workflow = workflow;
            _workflowObjects = new List<IWorkflowObject>();

            foreach (IWorkflowObject workflowObject in group._workflowObjects)
            {
                if (workflowAddCallback(workflowObject))
                {
                    _workflowObjects.Add(workflowObject);
                }
            }
        }

        public WorkflowObjectGroup(string workflow, IDataSetMobile tokenSearchDataset)
        {
            Workflow = workflow;
            _workflowObjects = new List<IWorkflowObject>();

            // A missing dataset, table list, first table or row collection gives an empty group
            // and starts no background task.
            if (tokenSearchDataset?.Tables == null || tokenSearchDataset.Tables.Count < 1 || tokenSearchDataset.Tables[0]?.Rows == null)
            {
                return;
            }

            // The background task takes its own lock on this same list, so it waits until this
            // block has added every object. Its matching therefore never sees a half-filled list.
            lock (_workflowObjects)
            {
                _getTokensAsyncTask = Task.Run(() =>
                {
                    // Ids are taken from every row, including rows skipped below, so one server
                    // call covers the whole result.
                    int[] tokenIds = new int[tokenSearchDataset.Tables[0].Rows.Count];
                    for (int i = 0; i < tokenSearchDataset.Tables[0].Rows.Count; i++)
                    {
                        tokenIds[i] = (int) tokenSearchDataset.Tables[0].Rows[i]["token_id"];
                    }

                    ReturnValue<TokenMobile[]> retVal = Services.WorkflowEngine.GetManyTokensByIds(tokenIds);
                    // On failure the offline indicator is shown and the request is tried once
                    // more. If that also fails, this task gives the objects no token.
                    if (retVal.HasErrors())
                    {
                        Services.OfflineIndicator.Show(true);
                        retVal = Services.WorkflowEngine.GetManyTokensByIds(tokenIds);
                    }

                    if (!retVal.HasErrors())
                    {
                        TokenMobile[] tokens = retVal.GetValue();
                        lock (_workflowObjects)
                        {
                            foreach (IWorkflowObject workflowObject in _workflowObjects)
                            {
                                foreach (TokenMobile token in tokens)
                                {
                                    // Each object is matched to its token by the token_id in its
                                    // search data. The nested scan takes n×n comparisons for n
                                    // objects and n tokens.
                                    if (token.TokenId == (int) workflowObject.GetSearchData()["token_id"])
                                    {
                                        workflowObject.SetToken(token);
                                    }
                                }
                            }
                        }
                    }
                });

                foreach (DataRowMobile row in tokenSearchDataset.Tables[0].Rows)
                {
                    // Rows whose current place is "Archived" produce no object.
                    if (row["token_current_place"].ToString() == "Archived")
                    {
                        continue;
                    }

                    IWorkflowObject wfo = Services.WorkflowObjectFactory.GetNewFromTokenIdAndWorkflowIdAndSearchData(
                        Convert.ToInt32(row["token_id"].ToString()), workflow, row);

                    wfo.SetTokenLoadingTask(_getTokensAsyncTask);

                    _workflowObjects.Add(wfo);
                }
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Built on first access. Because it wraps the list rather than copying it, objects added
        /// later through Add appear in it.
        /// </summary>
        public ReadOnlyCollection<IWorkflowObject> Objects
        {
            get
            {
                if (_readOnlyWorkflowObjects == null)
                {
                    _readOnlyWorkflowObjects = new ReadOnlyCollection<IWorkflowObject>(_workflowObjects);
                }

                return _readOnlyWorkflowObjects;
            }
        }

        #endregion

        #region Indexer

        public IWorkflowObject this[int i]
        {
            get
            {
                return Objects[i];
            }
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Two groups are equal when both sort objects are null or their string forms match. Any
        /// exception, such as when exactly one side is null, yields false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is WorkflowObjectGroup))
            {
                return false;
            }

            WorkflowObjectGroup other = (WorkflowObjectGroup) obj;

            try
            {
                var sortMatch = other.SortObject == null && this.SortObject == null;
                if (!sortMatch)
                {
                    sortMatch = other.SortObject.ToString() == this.SortObject.ToString();
                }
                
                return sortMatch;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null sort object hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (SortObject == null)
            {
                return 0;
            }

            return SortObject.GetHashCode();
        }

        #endregion

        #region Public Methods

        public void Add(IWorkflowObject workflowObject)
        {
            _workflowObjects.Add(workflowObject);
        }

        /// <summary>
        /// Appends the other group's objects in their current order. Duplicates are kept until
        /// RemoveDuplicates runs.
        /// </summary>
        public void Add(WorkflowObjectGroup workflowObjectGroup)
        {
            foreach (IWorkflowObject workflowObject in workflowObjectGroup.Objects)
            {
                Add(workflowObject);
            }
        }
            
        /// <summary>
        /// Replaces the list with a sorted copy and drops the cached view, so Objects rebuilds over
        /// the new list. Returns this group for chaining.
        /// </summary>
        public WorkflowObjectGroup OrderBy<TKey>(Func<IWorkflowObject, TKey> keySelector)
        {
            _workflowObjects = _workflowObjects.OrderBy(keySelector).ToList();
            _readOnlyWorkflowObjects = null;
            return this;
        }

        public WorkflowObjectGroup OrderByDescending<TKey>(Func<IWorkflowObject, TKey> keySelector)
        {
            _workflowObjects = _workflowObjects.OrderByDescending(keySelector).ToList();
            _readOnlyWorkflowObjects = null;
            return this;
        }

        public int Count => Objects.Count;

        /// <summary>
        /// Asks the server for the current tokens of all objects and reports whether any is newer
        /// than the copy held here. Example: a held token with LastModified 100 and a server token
        /// with the same id and 120 gives true. The call is retried once after showing the offline
        /// indicator; if both calls fail, the method returns false.
        /// </summary>
        public bool NeedsRefresh()
        {
            int[] tokenIds = _workflowObjects.Select(o => o.GetTokenId()).ToArray();
            ReturnValue<TokenMobile[]> retVal = Services.WorkflowEngine.GetManyTokensByIds(tokenIds);
            if (retVal.HasErrors())
            {
                Services.OfflineIndicator.Show(true);
                retVal = Services.WorkflowEngine.GetManyTokensByIds(tokenIds);
            }

            if (!retVal.HasErrors())
            {
                TokenMobile[] tokens = retVal.GetValue();
                foreach (TokenMobile token in tokens)
                {
                    foreach (TokenMobile current in _workflowObjects.Select(o => o.GetToken()))
                    {
                        if (current.TokenId == token.TokenId && current.LastModified < token.LastModified)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public void RemoveDuplicates()
        {
            // Uses the objects' own equality, keeping the first occurrence of each in its original
            // order.
            _workflowObjects = _workflowObjects.Distinct().ToList();
            _readOnlyWorkflowObjects = null;
        }

        #endregion
    }
}
