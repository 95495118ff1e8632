/*
 * Maps each WorkflowEngineMobile operation onto one named call of a single JsonServiceClient. The
 * arguments go as an anonymous object whose property names become the request's parameter names.
 * Call and CallDataSet give back ReturnValue wrappers for the callers to check, while Invoke gives
 * the bare value, so Authenticate and SendErrorInfo get no wrapper. Property arrays, alone or
 * inside transitions, go through JsonServiceClient.Props before they are sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    // WorkflowEngineWS over JsonServiceClient. Authenticate throws when the server can't be reached or fails (Login then tries the
    // other protocol) and answers null for bad credentials.
    public class WorkflowEngineClient : WorkflowEngineMobile
    {
        private readonly JsonServiceClient _service;
        private string _url;

        public WorkflowEngineClient()
        {
            // Starts with an empty token rather than null, though the delegates below still guard
            // against a later null.
            AuthenticationTokenValue = new AuthenticationTokenMobile();
            // The client reads the URL and credentials through delegates, so each request uses the
            // current Url and AuthenticationTokenValue. Setting either after construction takes
            // effect on the next call without a new client.
            _service = new JsonServiceClient(() => Url, () => AuthenticationTokenValue?.UserName, () => AuthenticationTokenValue?.Password);
        }

        // Throws UriFormatException for a URL that isn't one (Login reports "Bad server URL").
        public override string Url
        {
            get => _url;
            set => _url = value == null || Uri.TryCreate(value, UriKind.Absolute, out _) ? value : throw new UriFormatException($"Not a URL: {value}");
        }

        public override string DeviceId { get; set; }
        public override string DeviceGUID { get; set; }

        /// <summary>
        /// Nothing is set up ahead of the first call here.
        /// </summary>
        public override void Connect()
        {
        }

        public override IWorkflowProperty GetNewWorkflowProperty(string name = null, string value = null)
        {
            return new WorkflowProperty(name, value);
        }

        public override UserMobile Authenticate()
        {
            return _service.Invoke<UserMobile>("Authenticate");
        }

        public override ReturnValue<WorkflowMobile[]> GetWorkflows()
        {
            return _service.Call<WorkflowMobile[]>("GetWorkflows");
        }

        public override ReturnValue<IDataSetMobile> SearchTokens(string workflowId, string query, bool checkIsOwner, bool returnTokenIdsOnly, int fromRow, int toRow)
        {
            // Both SearchTokens overloads post to the same server method; this one sends
            // checkIsOwner, and the other sends searchOptions instead.
            return _service.CallDataSet("SearchTokens", new { workflowId, query, checkIsOwner, returnTokenIdsOnly, fromRow, toRow });
        }

        public override ReturnValue<IDataSetMobile> SearchTokens(string workflowId, string query, bool returnTokenIdsOnly, int fromRow, int toRow, TokenSearchOptions searchOptions)
        {
            return _service.CallDataSet("SearchTokens", new { workflowId, query, returnTokenIdsOnly, fromRow, toRow, searchOptions });
        }

        public override ReturnValue<TokenMobile[]> GetManyTokensByIds(params int[] tokenIds)
        {
            return _service.Call<TokenMobile[]>("GetManyTokensByIds", new { tokenIds });
        }

        public override ReturnValue<TokenMobile> GetTokenByRefWorkflow(int tokenRef, string workflow)
        {
            return _service.Call<TokenMobile>("GetTokenByRefWorkflow", new { tokenRef, workflow });
        }

        public override ReturnValue<List<WorkflowTransitionMobile>> GetTransitions(int tokenId, params object[] props)
        {
            // The property values go through Props, the same conversion used by DoTransition,
            // DoManyTransitions and AddToken.
            return _service.Call<List<WorkflowTransitionMobile>>("GetTransitions", new { tokenId, props = JsonServiceClient.Props(props) });
        }

        public override ReturnValue<WorkflowResponseMobile> DoTransition(string transitionId, int tokenId, params object[] props)
        {
            return _service.Call<WorkflowResponseMobile>("DoTransition", new { transitionId, tokenId, props = JsonServiceClient.Props(props) });
        }

        public override ReturnValue<WorkflowResponseMobile> DoManyTransitions(params TransitionMobile[] transitions)
        {
            return _service.Call<WorkflowResponseMobile>("DoManyTransitions", new
            {
                transitions = transitions?.Select(t => new { t.TransitionId, t.TokenId, TransitionProps = JsonServiceClient.Props(t.TransitionProps) }).ToArray(),
            });
        }

        public override ReturnValue<List<PlaceMobile>> GetPlaces(string workflowId, bool includeHiddenPlaces, bool checkIsOwner, int[] regionFilters, string regionFilterType)
        {
            return _service.Call<List<PlaceMobile>>("GetPlaces", new { workflowId, includeHiddenPlaces, checkIsOwner, regionFilters, regionFilterType });
        }

        public override ReturnValue<IDataSetMobile> GetGlobalPropertiesIfModified(DateTime lastModifiedUTC)
        {
            return _service.CallDataSet("GetGlobalPropertiesIfModified", new { lastModifiedUTC });
        }

        public override ReturnValue<IDataSetMobile> GetGlobalProperties()
        {
            return _service.CallDataSet("GetGlobalProperties");
        }

        public override ReturnValue<bool> PollForConnection()
        {
            return _service.Call<bool>("PollForConnection");
        }

        public override ReturnValue<string> GetGlobalProperty(string propName)
        {
            return _service.Call<string>("GetGlobalProperty", new { propName });
        }

        public override bool SendErrorInfo(string subject, string body, string logBase64)
        {
            // Any failure, whether an unreachable server or a server-reported error, turns into
            // false, so reporting an error never throws at the caller.
            try
            {
                return _service.Invoke<bool>("SendErrorInfo", new { subject, body, logBase64 });
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override ReturnValue<WorkflowResponseMobile> AddToken(string workflowId, string createId, object[] props)
        {
            return _service.Call<WorkflowResponseMobile>("AddToken", new { workflowId, createId, props = JsonServiceClient.Props(props) });
        }
    }
}
