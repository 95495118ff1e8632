/*
 * Maps each data call to the server method of the same name. Methods returning ReturnValue go
 * through Call or CallDataSet and hand back any failure inside the result; the survey, billing and
 * inventory methods use Invoke or InvokeDataSet and let exceptions reach the caller. Connect does
 * nothing, since the URL and credentials are read again for each request.
 */
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Webservices.DataAccess
{
    // GeneralDataAccess over JsonServiceClient. The members that answer a bare dataset or value throw on errors
    // (WebException when the server can't be reached, WebServiceException when it reports one).
    public class DataAccessClient : DataAccessMobile
    {
        private readonly JsonServiceClient _service;

        public DataAccessClient()
        {
            AuthenticationTokenValue = new AuthenticationTokenMobile();
            // Passing lambdas instead of values means a later change of Url or of the token's user
            // name and password reaches the next call without rebuilding the client.
            _service = new JsonServiceClient(() => Url, () => AuthenticationTokenValue?.UserName, () => AuthenticationTokenValue?.Password);
        }

        public override void Connect()
        {
        }

        public override ReturnValue<IDataSetMobile> GetTableData(params string[] tables)
        {
            // The table names go as one JSON array; a call with none sends an empty array.
            return _service.CallDataSet("GetTableData", new { tables });
        }

        public override ReturnValue<IDataSetMobile> GetAttachments(int tokenId, string workflowId, bool allGroupTasks, bool isProject, int typeId = 0)
        {
            // typeId is sent even when left at its default of 0.
            return _service.CallDataSet("GetAttachments", new { tokenId, workflowId, allGroupTasks, isProject, typeId });
        }

        public override ReturnValue<string> CreateAuthCode(int tokenId, int expireInDays, string fileName, string metaData)
        {
            // The answer string comes back inside the ReturnValue, with any failure in its error
            // instead.
            return _service.Call<string>("CreateAuthCode", new { tokenId, expireInDays, fileName, metaData });
        }

        public override ReturnValue<bool> SaveAttachment(IDataSetMobile attachment)
        {
            // The dataset travels as its XML string; a null attachment sends a JSON null.
            return _service.Call<bool>("SaveAttachment", new { attachment = attachment?.GetXml() });
        }

        public override IDataSetMobile GetSurveyLink(string workflowId, int natureId, string displayForm)
        {
            // Any WebException, WebServiceException or parse failure propagates from here, unlike
            // the ReturnValue methods above.
            return _service.InvokeDataSet("GetSurveyLink", new { workflowId, natureId, displayForm });
        }

        public override IDataSetMobile GetSurveyTypes()
        {
            // With no arguments the request body holds only the credentials.
            return _service.InvokeDataSet("GetSurveyTypes");
        }

        public override IDataSetMobile GetSurveyType(int[] typeIds)
        {
            // typeIds goes as a JSON array.
            return _service.InvokeDataSet("GetSurveyType", new { typeIds });
        }

        public override IDataSetMobile GetSurveyTypesForWorkflow(string workflow)
        {
            return _service.InvokeDataSet("GetSurveyTypesForWorkflow", new { workflow });
        }

        public override IDataSetMobile GetSurveySections(int surveyType)
        {
            return _service.InvokeDataSet("GetSurveySections", new { surveyType });
        }

        public override IDataSetMobile GetSurveyGroupQuestions(int surveyType, string questionGroup)
        {
            return _service.InvokeDataSet("GetSurveyGroupQuestions", new { surveyType, questionGroup });
        }

        public override IDataSetMobile GetSurveySectionQuestions(int surveyType, int surveySection)
        {
            return _service.InvokeDataSet("GetSurveySectionQuestions", new { surveyType, surveySection });
        }

        public override IDataSetMobile GetSurveyTypeQuestions(int surveyType)
        {
            return _service.InvokeDataSet("GetSurveyTypeQuestions", new { surveyType });
        }

        public override IDataSetMobile GetSurveyQuestions()
        {
            return _service.InvokeDataSet("GetSurveyQuestions");
        }

        public override IDataSetMobile GetSurveyResponseLink(int surveyTypeId, int questionId, int optionId)
        {
            return _service.InvokeDataSet("GetSurveyResponseLink", new { surveyTypeId, questionId, optionId });
        }

        public override IDataSetMobile GetSurveyOptions(int surveyType)
        {
            return _service.InvokeDataSet("GetSurveyOptions", new { surveyType });
        }

        public override IDataSetMobile GetAllSurveyOptions()
        {
            return _service.InvokeDataSet("GetAllSurveyOptions");
        }

        public override IDataSetMobile GetSurveyResponse(string surveyResponseDetailId)
        {
            return _service.InvokeDataSet("GetSurveyResponse", new { surveyResponseDetailId });
        }

        public override IDataSetMobile GetBillingTimeTrackSettings(string workflowId)
        {
            // The billing calls follow the same throwing path as the survey calls.
            return _service.InvokeDataSet("GetBillingTimeTrackSettings", new { workflowId });
        }

        public override IDataSetMobile GetBillingTimeTrack(int tokenId)
        {
            return _service.InvokeDataSet("GetBillingTimeTrack", new { tokenId });
        }

        public override ReturnValue<double?> GetMarkupChargeRate(int chargeMarkupScaleId, int billingCategoryId)
        {
            // A null rate stays null through double?; a null answer to GetMarkupPercentage below
            // becomes 0.
            return _service.Call<double?>("GetMarkupChargeRate", new { chargeMarkupScaleId, billingCategoryId });
        }

        public override ReturnValue<double> GetMarkupPercentage(int markupScaleId, int invTypeId)
        {
            return _service.Call<double>("GetMarkupPercentage", new { markupScaleId, invTypeId });
        }

        public override IDataSetMobile GetInventoryItemsById(bool invItem = true, bool invItemSupplier = false, bool invItemLocation = true, params int[] inventoryItemIds)
        {
            // The three flags keep their defaults when only ids are given; all four values go as
            // named JSON properties, the ids as an array.
            return _service.InvokeDataSet("GetInventoryItemsById", new { invItem, invItemSupplier, invItemLocation, inventoryItemIds });
        }

        public override IDataSetMobile SearchInventory(string name, int supplierRef, int invLocationId, int inventoryTypeId, string identifierSearchType, string identifier,
            string orderedForType, int orderedForTypeRef, bool inUse, bool inStock, bool primarySuppliersOnly, bool showSerials, bool showSuppliers)
        {
            // Each of the 13 parameters goes as a JSON property of the same name, so these names
            // must match the server's.
            return _service.InvokeDataSet("SearchInventory", new
            {
                name, supplierRef, invLocationId, inventoryTypeId, identifierSearchType, identifier, orderedForType, orderedForTypeRef,
                inUse, inStock, primarySuppliersOnly, showSerials, showSuppliers,
            });
        }

        public override IDataSetMobile GetAllInventoryLocations()
        {
            return _service.InvokeDataSet("GetAllInventoryLocations");
        }

        public override int GetPersonInventoryLocationId(int instanceId, int personRef)
        {
            // Throws on failure like the dataset methods; a null answer gives 0.
            return _service.Invoke<int>("GetPersonInventoryLocationId", new { instanceId, personRef });
        }
    }
}
