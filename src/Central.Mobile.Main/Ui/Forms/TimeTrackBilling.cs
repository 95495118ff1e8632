/*
 * Records time billing on a workflow token and then performs the form's transition. OnLoad caches
 * the workflow object in _wfObject, and ShouldShow, OnShowNewViewElement and OnConfirm all rely on
 * it having been set. ShouldShow offers the form only to users allowed mobile billing, and only
 * when the token's workflow and current place match a stored time-track state that has settings.
 * The billing-category control is seeded with the token's workflow and place. Whenever a category
 * with a positive cost-centre code is shown or chosen, that code is pushed into the cost-centre
 * control. OnConfirm packs the chosen values and the device location into workflow properties,
 * sends the transition, and turns any failure into a message.
 */
using System.Linq;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using System.Collections.Generic;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using System;

namespace Central.Mobile.Main.Ui.Forms
{
    public class TimeTrackBilling : Form
    {
        /// <summary>
        /// Set in OnLoad and null before it.
        /// </summary>
        private IWorkflowObject _wfObject;

        public override string GetName()
        {
            return "time_track_billing";
        }

        public override string GetUiName()
        {
            return "Add Time Billing";
        }

        public override string GetCancelPromptTitle()
        {
            return "Cancel Adding Time Billing?";
        }

        public override string GetCancelPromptMessage()
        {
            return "No billing will be added and the task will not change status.";
        }

        public override void OnCancel()
        {

        }

        /// <summary>
        /// A category is required only when Add was clicked; otherwise billing is skipped. A null
        /// result means the input is valid.
        /// </summary>
        public override string OnValidate()
        {
            var billingCategoryBehaviour = Context.GetBehaviour<BillingCategoryViewElementBehaviour>("Billing Category");
            var addButtonBehaviour = Context.GetBehaviour<AddTimeBillingButtonViewElementBehaviour>("Add");

            if (addButtonBehaviour.AddClicked && billingCategoryBehaviour.SelectedCategory == null)
            {
                return "Please select a billing category.";
            }

            return null;//no problem

        }

        /// <summary>
        /// When Add was not clicked, billingCategory is sent empty and billingCategoryId as "0".
        /// settingsId and the cost-centre id are sent in every case. A return of null means
        /// success; any string is an error shown to the user.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> OnConfirm()
        {
            var billingCategoryBehaviour = Context.GetBehaviour<BillingCategoryViewElementBehaviour>("Billing Category");
            var costCentreCodeBehaviour = Context.GetBehaviour<CostCentreCodeViewElementBehaviour>("Cost Centre Code");
            var addButtonBehaviour = Context.GetBehaviour<AddTimeBillingButtonViewElementBehaviour>("Add");

            var props = new List<IWorkflowProperty>();
            var prop = Services.WorkflowEngine.GetNewWorkflowProperty();
            prop.Name = "billingCategory";
            // Dereferences SelectedCategory only when Add was clicked, the case in which
            // OnValidate demands a category.
            prop.Value = addButtonBehaviour.AddClicked ? billingCategoryBehaviour.SelectedCategory.Name : string.Empty;
            props.Add(prop);

            prop = Services.WorkflowEngine.GetNewWorkflowProperty();
            prop.Name = "settingsId";
            prop.Value = billingCategoryBehaviour.TimeTrackSettingsId.ToString();
            props.Add(prop);

            prop = Services.WorkflowEngine.GetNewWorkflowProperty();
            prop.Name = "costCenterCodeId";
            // Any non-positive selection is normalised, so for example -1 is sent as "0".
            prop.Value = costCentreCodeBehaviour.SelectedCostCentreCode <= 0 ? "0" : costCentreCodeBehaviour.SelectedCostCentreCode.ToString();
            props.Add(prop);

            prop = Services.WorkflowEngine.GetNewWorkflowProperty();
            prop.Name = "billingCategoryId";
            prop.Value = addButtonBehaviour.AddClicked ? billingCategoryBehaviour.SelectedCategory.Id.ToString() : "0";
            props.Add(prop);

            var location = await Services.Location.GetCurrentPositionInfo();
            // When location is unavailable and access is enforced, the form stops here and no
            // transition is sent.
            if (!location.LocationAvailable && Services.Location.LocationAccessEnforced)
            {
                return Services.Location.LocationAccessRequiredMessage();
            }

            // Store location details on token
            props.Add(Services.Location.GetLocationTransitionProp(location));

            WorkflowResponseMobile response = null;
            try
            {
                response = Services.WorkflowEngine.DoTransition(Transition.Id, _wfObject.GetTokenId(), props.ToArray()).GetValue();
            }
            catch (Exception ex)
            {
                // A transition exception is logged, the app is marked offline, and the exception
                // message is returned.
                Services.Log.Error("TimeTrackBilling", "Error on DoTransition: " + ex?.ToString());
                Services.CentralInstance.SetOnline(false);
                return "An error has occurred: " + ex.Message;
            }
            // A null response is treated the same as success. The workflow object is flagged so
            // the list view refreshes it.
            if (response == null || response.Succeeded)
            {
                Services.Log.Info("TimeTrackBilling", "response Succeeded");
                Context.GetWorkflowObject().SetShouldRefreshInListView(true);
                return null;
            }

            Services.Log.Info("TimeTrackBilling", "Response Failed: " + response.StatusMessage);
            return "The following error has occured: " + response.StatusMessage;
        }

        public override void OnLeave()
        {
        }

        public override void OnLoad(Dictionary<string, string> props)
        {
            _wfObject = Context.GetWorkflowObject();
            Services.Log.Event("Form", $"Opening Time Track Billing form for {_wfObject.GetPrefix()}{_wfObject.GetRef()}");
        }

        protected override void OnRestore(Ui.Persistance.ILoader loader)
        {
        }

        protected override void OnSave(Ui.Persistance.ISaver saver)
        {
        }

        public override bool ShouldAskBeforeLeaving()
        {
            return true; // Always confirm cancel
        }

        public override void OnShowNewViewElement(ViewElementBehaviour behaviour)
        {
            if (behaviour is BillingCategoryViewElementBehaviour)
            {
                var bcBehaviour = behaviour as BillingCategoryViewElementBehaviour;
                bcBehaviour.Workflow = _wfObject.GetToken().Workflow;
                bcBehaviour.WorkflowState = _wfObject.GetToken().CurrentPlace;
            }
            else if (behaviour is CostCentreCodeViewElementBehaviour)
            {
                // Seeds the cost-centre code from whatever category is already selected when this
                // element first appears.
                var bcBehaviour = Context.GetBehaviour<BillingCategoryViewElementBehaviour>("Billing Category");
                var costCentreCodeBehaviour = behaviour as CostCentreCodeViewElementBehaviour;
                int costCentreCodeId = bcBehaviour.SelectedCategoryCostCentreCode();
                if (costCentreCodeId > 0)
                {
                    costCentreCodeBehaviour.SelectedCostCentreCode = costCentreCodeId;
                }
            }
        }

        /// <summary>
        /// Scans every time-track state row and shows the form if any row matches the token's
        /// workflow and current place and a settings row has the same Id as that state row. The
        /// loop does not stop at the first match.
        /// </summary>
        public override bool ShouldShow()
        {
            if (!Services.CentralInstance.LoggedInUser.AllowMobileBilling)
                return false;

            bool show = false;
            using (var conn = Services.Database.GetConnection())
            {
                foreach (BillingTimeTrackStates r in conn.Table<BillingTimeTrackStates>())
                {
                    if (r.WorkflowId == _wfObject.GetToken().Workflow && r.State == _wfObject.GetToken().CurrentPlace)
                    {
                        if (conn.Table<BillingTimeTrackSettings>().Where(a => a.Id == r.Id).Count() > 0)
                        {
                            show = true;
                        }
                    }
                }
            }

            return show;
        }

        public override void OnViewElementValueChanged(ViewElementBehaviour behaviour)
        {
            if (behaviour is BillingCategoryViewElementBehaviour)
            {
                var bcBehaviour = behaviour as BillingCategoryViewElementBehaviour;
                // Only a positive code overwrites the cost centre and triggers a refresh. Choosing
                // a category with no code leaves the previous cost-centre selection in place.
                int costCentreCodeId = bcBehaviour.SelectedCategoryCostCentreCode();
                if (costCentreCodeId > 0)
                {
                    var costCentreCodeBehaviour = Context.GetBehaviour<CostCentreCodeViewElementBehaviour>("Cost Centre Code");
                    costCentreCodeBehaviour.SelectedCostCentreCode = costCentreCodeId;
                    Context.InvalidateAndRefresh();
                }
            }
        }
    }
}
