/*
 * Abstract contract for the miscellaneous data client: credentials, Url and Connect, then
 * transition history and parent tasks for a token id.
 */
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Webservices.MiscData
{
    public abstract class MiscDataMobile
    {
        public AuthenticationTokenMobile AuthenticationTokenValue { get; set; }
        public string Url { get; set; }


        public abstract void Connect();

        public abstract ReturnValue<IDataSetMobile> GetTransitionHistory(int tokenId);
        /// <summary>
        /// BillingHelpers.GetBillTo reads "tokenId" from the first row of the first table returned
        /// here.
        /// </summary>
        public abstract ReturnValue<IDataSetMobile> GetParentTasks(int tokenId);

        public class AuthenticationTokenMobile
        {
            public string UserName { get; set; }      
            public string Password { get; set; }
            public int CompanyRef { get; set; }
        }
    }
}
