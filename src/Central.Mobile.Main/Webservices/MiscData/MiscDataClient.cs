/*
 * Fetches a token's transition history and parent tasks from the server methods of the same names,
 * each as a dataset wrapped in a ReturnValue that carries any failure.
 */
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Webservices.MiscData
{
    // MiscDataAccess over JsonServiceClient.
    public class MiscDataClient : MiscDataMobile
    {
        private readonly JsonServiceClient _service;

        public MiscDataClient()
        {
            AuthenticationTokenValue = new AuthenticationTokenMobile();
            // URL and credentials are read again at every call, so later changes apply without a
            // new client.
            _service = new JsonServiceClient(() => Url, () => AuthenticationTokenValue?.UserName, () => AuthenticationTokenValue?.Password);
        }

        public override void Connect()
        {
        }

        public override ReturnValue<IDataSetMobile> GetTransitionHistory(int tokenId)
        {
            return _service.CallDataSet("GetTransitionHistory", new { tokenId });
        }

        public override ReturnValue<IDataSetMobile> GetParentTasks(int tokenId)
        {
            return _service.CallDataSet("GetParentTasks", new { tokenId });
        }
    }
}
