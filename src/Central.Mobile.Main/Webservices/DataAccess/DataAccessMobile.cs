/*
 * Abstract contract for the general data client. Unlike the other clients, the credentials and Url
 * are public fields. After Connect it serves table data, attachments and auth codes, survey
 * definitions and responses, billing time tracking, markup lookups and inventory search. Some
 * methods wrap results in ReturnValue; survey, time-tracking and inventory methods return datasets
 * or an int directly.
 */
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Webservices.DataAccess
{
    public abstract class DataAccessMobile
    {
        public AuthenticationTokenMobile AuthenticationTokenValue;
        public string Url;


        public abstract void Connect();
		public abstract ReturnValue<IDataSetMobile> GetTableData(params string[] tables);
		/// <summary>
		/// typeId defaults to 0.
		/// </summary>
		public abstract ReturnValue<IDataSetMobile> GetAttachments(int tokenId, string workflowId, bool allGroupTasks, bool isProject, int typeId = 0);

        public abstract ReturnValue<string> CreateAuthCode(int tokenId, int expireInDays, string fileName, string metaData);
		public abstract ReturnValue<bool> SaveAttachment(IDataSetMobile attachment);
        
		public abstract IDataSetMobile GetSurveyLink(string workflowId, int natureId, string displayForm);
		public abstract IDataSetMobile GetSurveyTypes();
		public abstract IDataSetMobile GetSurveyType(int[] typeIds);
        public abstract IDataSetMobile GetSurveyTypesForWorkflow(string workflow);
		public abstract IDataSetMobile GetSurveySections(int surveyType);
		public abstract IDataSetMobile GetSurveyGroupQuestions(int surveyType, string questionGroup);	
		public abstract IDataSetMobile GetSurveySectionQuestions(int surveyType, int surveySection);	
		public abstract IDataSetMobile GetSurveyTypeQuestions(int surveyType);	
		public abstract IDataSetMobile GetSurveyQuestions();	
		public abstract IDataSetMobile GetSurveyResponseLink(int surveyTypeId, int questionId, int optionId);	
		public abstract IDataSetMobile GetSurveyOptions(int surveyType);
		public abstract IDataSetMobile GetAllSurveyOptions();
		public abstract IDataSetMobile GetSurveyResponse(string surveyResponseDetailId);

		public abstract IDataSetMobile GetBillingTimeTrackSettings(string workflowId);
		public abstract IDataSetMobile GetBillingTimeTrack(int tokenId);

		/// <summary>
		/// Charge rate for a markup scale and billing category, wrapped as a nullable double.
		/// </summary>
		public abstract ReturnValue<double?> GetMarkupChargeRate(int chargeMarkupScaleId, int billingCategoryId);
		/// <summary>
		/// BillingHelpers treats a result with errors as 0% markup.
		/// </summary>
		public abstract ReturnValue<double> GetMarkupPercentage(int markupScaleId, int invTypeId);
        
        /// <summary>
        /// The ids follow three optional bools, so callers must pass all three flags before any
        /// ids.
        /// </summary>
        public abstract IDataSetMobile GetInventoryItemsById(bool invItem = true, bool invItemSupplier = false, bool invItemLocation = true, params int[] inventoryItemIds);
		public abstract IDataSetMobile SearchInventory(string name, int supplierRef, int invLocationId, int inventoryTypeId, string identifierSearchType, string identifier, string orderedForType, int orderedForTypeRef, bool inUse, bool inStock, bool primarySuppliersOnly, bool showSerials, bool showSuppliers);
		public abstract IDataSetMobile GetAllInventoryLocations();
		public abstract int GetPersonInventoryLocationId(int instanceId, int personRef);

        public class AuthenticationTokenMobile
        {
            public string UserName { get; set; }      
            public string Password { get; set; }
            public int CompanyRef { get; set; }
        }
    }
}
