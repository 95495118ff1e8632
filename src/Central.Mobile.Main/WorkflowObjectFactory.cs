/*
 * Creates IWorkflowObject instances by passing the given token id, workflow id, token reference
 * and search data straight to WorkflowObject constructors, and rebuilds one from serialized bytes.
 * When a method has no token id or reference of its own but a later argument needs that slot, it
 * passes 0 there, so GetNewFromRef builds (0, workflowId, tokenRef).
 */
using System;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main
{
    public class WorkflowObjectFactory : IWorkflowObjectFactory
    {
        public IWorkflowObject GetNewFromTokenId(int tokenId, string workflowId)
        {
            return new WorkflowObject(tokenId, workflowId);
        }

        public IWorkflowObject GetNewFromRef(int tokenRef, string workflowId)
        {
            return new WorkflowObject(0, workflowId, tokenRef);
        }

        public IWorkflowObject GetNewFromTokenIdAndWorkflowIdAndSearchData(int tokenId, string workflowId, DataRowMobile searchData)
        {
            return new WorkflowObject(tokenId, workflowId, 0, searchData);
        }

        public IWorkflowObject GetNewFromTokenIdAndRefAndSearchData(int tokenId, string workflowId, int tokenRef, DataRowMobile searchData)
        {
            return new WorkflowObject(tokenId, workflowId, tokenRef, searchData);
        }

        public IWorkflowObject GetNewFromTokenIdAndWorkflowIdAndRef(int tokenId, string workflowId, int tokenRef)
        {
            return new WorkflowObject(tokenId, workflowId, tokenRef);
        }

        // Reads WorkflowObject.Serialize's bytes (and Save's, once base64-decoded).
        public IWorkflowObject Deserialize(byte[] serializedData)
        {
            // Null or zero-length input yields null and never reaches BinarySerializer.
            return serializedData == null || serializedData.Length == 0 ? null : BinarySerializer.Deserialize<WorkflowObject>(serializedData);
        }
    }
}
