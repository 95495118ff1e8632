/*
 * IWorkflowObjectFactory builds workflow objects from a token id, a ref, optional search data, or
 * serialized bytes; Deserialize pairs with IWorkflowObject.Serialize. IWorkflowObject extends
 * IDataSource so views can bind to it. It exposes its token, search row, content data (live and
 * cached), attachments and transition history. Load, set, invalidate and Has... members manage
 * each cached part, and Save returns a string.
 */
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main
{
    public interface IWorkflowObjectFactory
    {
        IWorkflowObject GetNewFromTokenId(int tokenId, string workflowId);
        IWorkflowObject GetNewFromRef(int tokenRef, string workflowId);
        IWorkflowObject GetNewFromTokenIdAndWorkflowIdAndSearchData(int tokenId, string workflowId, DataRowMobile searchData);
        IWorkflowObject GetNewFromTokenIdAndRefAndSearchData(int tokenId, string workflowId, int tokenRef, DataRowMobile searchData);
        IWorkflowObject GetNewFromTokenIdAndWorkflowIdAndRef(int tokenId, string workflowId, int tokenRef);
        IWorkflowObject Deserialize(byte[] serializedData);
    }

    public interface IWorkflowObject : IDataSource
    {
        string GetWorkflow();

        void LoadSearchRow();
        void LoadContentData();
        IDataSetMobile GetContentData();
        IDataSetMobile GetCachedContentData();
        DataRowMobile GetSearchData();
        /// <summary>
        /// Stores a Task for the token load so other code can later retrieve it with
        /// GetTokenLoadingTask and await it.
        /// </summary>
        void SetTokenLoadingTask(Task loadingTask);
        Task GetTokenLoadingTask();
        void SetToken(TokenMobile token);
        TokenMobile GetToken();
        void InvalidateSearchData();
        void Invalidate();

        int GetTokenId();
        int GetRef();
        string GetPrefix();
        /// <summary>
        /// Flag read and written through the matching setter, marking whether list views should
        /// refresh this object.
        /// </summary>
        bool ShouldRefreshInListview();
        void SetShouldRefreshInListView(bool value);

        bool HasContentData();
        bool HasSearchData();


        void InvalidateAttachments();
        void SetAttachments(IDataSetMobile attachments);
        IDataSetMobile GetAttachments();

        IDataSource GetDataSource();
        string Save();
        byte[] Serialize();

        IDataSetMobile GetTransitionHistory();
    }
}
