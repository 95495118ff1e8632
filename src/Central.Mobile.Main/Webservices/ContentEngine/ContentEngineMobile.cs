/*
 * Abstract contract for the content engine client. Callers set the credentials and Url, call
 * Connect, then fetch content datasets by token ref and workflow, by one or many token ids, or as
 * an empty template for a workflow, each wrapped in a ReturnValue.
 */
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Webservices.ContentEngine
{
    public abstract class ContentEngineMobile
    {
        public AuthenticationTokenMobile AuthenticationTokenValue { get; set; }
        public string Url { get; set; }


        public abstract void Connect();

        public abstract ReturnValue<IDataSetMobile> GetDatabaseContent(int tokenRef, string workflow);

        public abstract ReturnValue<IDataSetMobile> GetDatabaseContentByTokenId(int tokenId);
        public abstract ReturnValue<IDataSetMobile> GetManyDatabaseContentsByTokenIds(params int[] tokenIds);


        public abstract ReturnValue<IDataSetMobile> GetDatabaseEmptyContent(string workflow);

        /// <summary>
        /// A nested token type separate from the same-named classes of the other service clients,
        /// so those instances cannot be shared.
        /// </summary>
        public class AuthenticationTokenMobile
        {
            public string UserName { get; set; }
            
            public string Password { get; set; }

            public int CompanyRef { get; set; }
        }
    }
}
