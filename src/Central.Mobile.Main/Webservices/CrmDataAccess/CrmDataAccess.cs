/*
 * Abstract contract for the CRM data client. Callers set the credentials and Url, then call
 * Connect. It answers group policy queries, returns company and person inventory and charge
 * markups as ints, and returns user groups with their members and location or person addresses.
 * Every result is wrapped in a ReturnValue.
 */
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Webservices.CrmDataAccess
{
    public abstract class CrmDataAccess
    {
        public AuthenticationTokenMobile AuthenticationTokenValue { get; set; }
        public string Url { get; set; }

        public abstract void Connect();

        public abstract ReturnValue<bool> IsGroupPolicyInEffect(string workflowId, string propertyCodeName, int userRef);
		public abstract ReturnValue<string[]> GetGroupPolicyCodesForUser(string workflowId, int userRef);
		public abstract ReturnValue<int> GetCompanyInventoryMarkup(int companyRef);
		public abstract ReturnValue<int> GetCompanyChargeMarkup(int companyRef);
		public abstract ReturnValue<int> GetPersonInventoryMarkup(int personRef);
		public abstract ReturnValue<int> GetPersonChargeMarkup(int personRef);
        /// <summary>
        /// excludeSpecialGroups defaults to true, so callers must pass false to get special groups
        /// included.
        /// </summary>
        public abstract ReturnValue<IDataSetMobile> GetComponentUserGroups(string workflowId, bool assignable, bool excludeSpecialGroups = true);
		public abstract ReturnValue<IDataSetMobile> GetGroupMembers(int groupRef,bool activeOnly);

		public abstract ReturnValue<string> GetLocationFullAddress(int compRef, int locationId);
		public abstract ReturnValue<IDataSetMobile> GetPersonAddress(int personRef, int addressId);

        public class AuthenticationTokenMobile
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public int CompanyRef { get; set; }
        }
    }
}
