/*
 * Forwards group-policy, markup, group and address queries to server methods of the same names;
 * each result or error comes back as a ReturnValue, so callers check it rather than catch.
 */
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Webservices.CrmDataAccess
{
    // CrmDataAccess over JsonServiceClient: group policies, markups, groups and addresses.
    public class CrmDataAccessClient : CrmDataAccess
    {
        private readonly JsonServiceClient _service;

        public CrmDataAccessClient()
        {
            AuthenticationTokenValue = new AuthenticationTokenMobile();
            // URL and credentials are read from the lambdas at each call; a null token sends a
            // null user name and password.
            _service = new JsonServiceClient(() => Url, () => AuthenticationTokenValue?.UserName, () => AuthenticationTokenValue?.Password);
        }

        public override void Connect()
        {
        }

        public override ReturnValue<bool> IsGroupPolicyInEffect(string workflowId, string propertyCodeName, int userRef)
        {
            // The anonymous object's property names become the JSON argument names, so renaming a
            // parameter here changes what the server receives.
            return _service.Call<bool>("IsGroupPolicyInEffect", new { workflowId, propertyCodeName, userRef });
        }

        public override ReturnValue<string[]> GetGroupPolicyCodesForUser(string workflowId, int userRef)
        {
            return _service.Call<string[]>("GetGroupPolicyCodesForUser", new { workflowId, userRef });
        }

        public override ReturnValue<int> GetCompanyInventoryMarkup(int companyRef)
        {
            // A null answer is not an error here: it yields a successful ReturnValue of 0, just as
            // a null bool answer would give false.
            return _service.Call<int>("GetCompanyInventoryMarkup", new { companyRef });
        }

        public override ReturnValue<int> GetCompanyChargeMarkup(int companyRef)
        {
            return _service.Call<int>("GetCompanyChargeMarkup", new { companyRef });
        }

        public override ReturnValue<int> GetPersonInventoryMarkup(int personRef)
        {
            return _service.Call<int>("GetPersonInventoryMarkup", new { personRef });
        }

        public override ReturnValue<int> GetPersonChargeMarkup(int personRef)
        {
            return _service.Call<int>("GetPersonChargeMarkup", new { personRef });
        }

        public override ReturnValue<IDataSetMobile> GetComponentUserGroups(string workflowId, bool assignable, bool excludeSpecialGroups = true)
        {
            // excludeSpecialGroups is always sent, as true when the caller leaves it out.
            return _service.CallDataSet("GetComponentUserGroups", new { workflowId, assignable, excludeSpecialGroups });
        }

        public override ReturnValue<IDataSetMobile> GetGroupMembers(int groupRef, bool activeOnly)
        {
            return _service.CallDataSet("GetGroupMembers", new { groupRef, activeOnly });
        }

        public override ReturnValue<string> GetLocationFullAddress(int compRef, int locationId)
        {
            // A null address from the server comes back as a successful null string.
            return _service.Call<string>("GetLocationFullAddress", new { compRef, locationId });
        }

        public override ReturnValue<IDataSetMobile> GetPersonAddress(int personRef, int addressId)
        {
            return _service.CallDataSet("GetPersonAddress", new { personRef, addressId });
        }
    }
}
