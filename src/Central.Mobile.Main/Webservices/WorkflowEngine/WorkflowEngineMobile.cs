/*
 * Abstract contract for the workflow engine client. Callers set the credentials and Url, then call
 * Connect and Authenticate to get the user. The client lists workflows and places and searches and
 * fetches tokens. It lists and runs transitions singly or in batches, reads global properties,
 * polls the connection, sends error reports and adds tokens.
 */
using System;
using Central.Mobile.Main.Webservices.Data;
using System.Collections.Generic;

namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    public abstract class WorkflowEngineMobile
    {
        public AuthenticationTokenMobile AuthenticationTokenValue { get; set; }

        public abstract string Url { get; set; }
        
        /// <summary>
        /// Analytics combines DeviceId and DeviceGUID as "id (guid)" in error reports.
        /// </summary>
        public abstract string DeviceId { get; set; }
        
        public abstract string DeviceGUID { get; set; }

        public abstract IWorkflowProperty GetNewWorkflowProperty(string name = null, string value = null);
        public abstract UserMobile Authenticate();

		public abstract ReturnValue<WorkflowMobile[]> GetWorkflows();
		public abstract ReturnValue<IDataSetMobile> SearchTokens(string workflowId, string query, bool checkIsOwner, bool returnTokenIdsOnly, int fromRow, int toRow);
		/// <summary>
		/// This overload takes grouping, sorting and region filtering through TokenSearchOptions
		/// rather than positional flags.
		/// </summary>
		public abstract ReturnValue<IDataSetMobile> SearchTokens(string workflowId, string query, bool returnTokenIdsOnly, int fromRow, int toRow, TokenSearchOptions searchOptions);
		public abstract ReturnValue<TokenMobile[]> GetManyTokensByIds(params int[] tokenIds);
		public abstract ReturnValue<TokenMobile> GetTokenByRefWorkflow(int tokenRef, string workflow);

        public abstract ReturnValue<List<WorkflowTransitionMobile>> GetTransitions(int tokenId, params Object[] props);
        public abstract ReturnValue<WorkflowResponseMobile> DoTransition(string transitionId, int tokenId, params Object[] props);
        public abstract ReturnValue<WorkflowResponseMobile> DoManyTransitions(params TransitionMobile[] transitions);
        public abstract ReturnValue<List<PlaceMobile>> GetPlaces(string workflowId, bool includeHiddenPlaces, bool checkIsOwner, int[] regionFilters, string regionFilterType);

        /// <summary>
        /// lastModifiedUTC must be in UTC.
        /// </summary>
        public abstract ReturnValue<IDataSetMobile> GetGlobalPropertiesIfModified(DateTime lastModifiedUTC);
        public abstract ReturnValue<IDataSetMobile> GetGlobalProperties();

        public abstract ReturnValue<bool> PollForConnection();
        public abstract ReturnValue<string> GetGlobalProperty(string propName);

        /// <summary>
        /// The log is passed as a Base64 string.
        /// </summary>
        public abstract bool SendErrorInfo(string subject, string body, string logBase64);
        public abstract void Connect();

        public abstract ReturnValue<WorkflowResponseMobile> AddToken(string workflowId, string createId, object[] props);

        /// <summary>
        /// Defaults mean no owner check, full rows, no grouping or sorting (empty column names),
        /// ascending order and no region filter.
        /// </summary>
        public class TokenSearchOptions
        {
            public bool CheckIsOwner { get; set; } = false;

            public bool ReturnTokenIdsOnly { get; set; } = false;

            public string GroupColumn { get; set; } = "";

            public string GroupOrder { get; set; } = "ASC";

            public string SortColumn { get; set; } = "";

            public string SortOrder { get; set; } = "ASC";

            /// <summary>
            /// An empty array rather than null, so the option is safe to enumerate.
            /// </summary>
            public int[] RegionFilters { get; set; } = new int[] { };

            public string RegionFilterType { get; set; } = "";

            public bool IsGroupingByDate { get; set; } = false;
        }
	}
}
