/*
 * Forwards each content request to the server method of the same name and wraps the dataset or the
 * error in a ReturnValue; Connect does nothing, since every call posts on its own.
 */
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Webservices.ContentEngine
{
    // ContentEngineWS over JsonServiceClient: the content datasets of tokens.
    public class ContentEngineClient : ContentEngineMobile
    {
        private readonly JsonServiceClient _service;

        public ContentEngineClient()
        {
            AuthenticationTokenValue = new AuthenticationTokenMobile();
            // The lambdas are read on every call, so a later change to Url or to the token's user
            // name and password applies to the next request.
            _service = new JsonServiceClient(() => Url, () => AuthenticationTokenValue?.UserName, () => AuthenticationTokenValue?.Password);
        }

        public override void Connect()
        {
        }

        public override ReturnValue<IDataSetMobile> GetDatabaseContent(int tokenRef, string workflow)
        {
            return _service.CallDataSet("GetDatabaseContent", new { tokenRef, workflow });
        }

        public override ReturnValue<IDataSetMobile> GetDatabaseContentByTokenId(int tokenId)
        {
            return _service.CallDataSet("GetDatabaseContentByTokenId", new { tokenId });
        }

        public override ReturnValue<IDataSetMobile> GetManyDatabaseContentsByTokenIds(params int[] tokenIds)
        {
            // The ids go as one JSON array under "tokenIds".
            return _service.CallDataSet("GetManyDatabaseContentsByTokenIds", new { tokenIds });
        }

        public override ReturnValue<IDataSetMobile> GetDatabaseEmptyContent(string workflow)
        {
            return _service.CallDataSet("GetDatabaseEmptyContent", new { workflow });
        }
    }
}
