/*
 * Runs an inventory search form that takes no action on confirm, cancel, save or restore, and
 * instead exposes the user's input through GetSearchFields. As each view element is shown,
 * OnShowNewViewElement limits the supplier picker to company suppliers. On a control's first
 * initialisation it also ticks the in-use checkbox and preselects a location. That location comes
 * from GetInventoryLocationId, which tries the logged-in user's own inventory location, then a
 * global billing default, then a per-workflow default from global config. GetSearchFields looks up
 * each control by its id and leaves a field at its default when the control is missing or empty.
 */
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using System.Collections.Generic;

namespace Central.Mobile.Main.Ui.Forms
{
    public class InventorySearchForm : Form
    {
        /// <summary>
        /// Search criteria filled by GetSearchFields. Zero ids and empty strings mean the criterion
        /// was not entered, because those fields are only assigned when their control holds a
        /// value.
        /// </summary>
        public class SearchFields
        {
            public string Name { get; set; } = string.Empty;
            public int TypeId { get; set; }
            public string IdType { get; set; } = string.Empty;
            public string IdValue { get; set; } = string.Empty;
            public int LocationId { get; set; }
            public int SupplierRef { get; set; }
            public bool InUse { get; set; }
            public bool InStock { get; set; }
        }

        public override string GetCancelPromptMessage()
        {
            return string.Empty;
        }

        public override string GetCancelPromptTitle()
        {
            return string.Empty;
        }

        public override string GetName()
        {
            return "inv_search";
        }

        public override string GetUiName()
        {
            return "Search Inventory";
        }

        public override void OnCancel()
        {
        }

        public override async System.Threading.Tasks.Task<string> OnConfirm()
        {
            return string.Empty;
        }

        public override void OnLeave()
        {
        }

        public override void OnLoad(Dictionary<string, string> props)
        {
            var wfObj = Context.GetWorkflowObject();
            Services.Log.Event("Form", $"Opening Inventory Search form for {wfObj.GetPrefix()}{wfObj.GetRef()}");
        }

        protected override void OnRestore(ILoader loader)
        {
        }
        protected override void OnSave(ISaver saver)
        {
        }

        public override void OnShowNewViewElement(ViewElementBehaviour behaviour)
        {
            if (behaviour.Descriptor.FormId == "supplier")
            {
                var supplierBehaviour = behaviour as WorkflowObjectPickerViewElementBehaviour;
                supplierBehaviour.CompanySupplierOnly = true;
            }
            else if (behaviour.Descriptor.FormId == "in_use")
            {
                // The default is applied only while the element is not yet initialised, so showing
                // it again does not overwrite the user's choice.
                if (!behaviour.FormInitialised)
                {
                    var checkboxBehaviour = behaviour as CheckboxViewElementBehaviour;
                    checkboxBehaviour.Checked = true;
                }
            }
            else if (behaviour.Descriptor.FormId == "location")
            {
                if (!behaviour.FormInitialised)
                {
                    int id = GetInventoryLocationId();
                    // An id of zero or below means no default was found, so the picker keeps its
                    // own selection.
                    if (id > 0)
                    {
                        var locationBehaviour = behaviour as InventoryLocationViewElementBehaviour;
                        locationBehaviour.SelectedLocationId = id;
                    }
                }
            }
        }

        /// <summary>
        /// Falls through three sources, each tried only while id is still zero or below: the user's
        /// assigned location, the global "Billing.DefaultInventoryLocationId", then
        /// "InventorySearch." plus the workflow plus ".DefaultLocationID". For example, if the user
        /// has no location and the billing key holds "abc", TryParse sets id to 0 and the workflow
        /// key is tried next. The result is 0 if no source yields a positive id.
        /// </summary>
        private int GetInventoryLocationId()
        {
            int id = Services.DataAccess.GetPersonInventoryLocationId(1, Services.CentralInstance.LoggedInUser.Ref);
            if (id <= 0)
            {
                if (Services.GlobalConfig.ContainsKey("Billing.DefaultInventoryLocationId"))
                {
                    int.TryParse(Services.GlobalConfig["Billing.DefaultInventoryLocationId"], out id);
                }
            }

            var wfObj = Context.GetWorkflowObject();
            var wf = wfObj.GetWorkflow();
            // The key is built even when an earlier source already produced an id; it is only read
            // when id is still zero or below.
            string globalOptions = "InventorySearch." + wf + ".DefaultLocationID";
            if (id <= 0)
            {
                //fall back to the default location configured for the workflow
                if (Services.GlobalConfig.ContainsKey(globalOptions))
                {
                    int.TryParse(Services.GlobalConfig[globalOptions], out id);
                }
            }

            return id;
        }

        /// <summary>
        /// Reads the current state of each search control by id and returns a new SearchFields.
        /// Absent controls are skipped, so the form works with any subset of the controls.
        /// </summary>
        public SearchFields GetSearchFields()
        {
            SearchFields sf = new SearchFields();
            var nameBehaviour = Context.GetBehaviourFromId<TextInputViewElementBehaviour>("name");
            if (nameBehaviour != null)
            {
                // A null Text becomes an empty string, so Name is never null.
                sf.Name = nameBehaviour.Text == null ? string.Empty : nameBehaviour.Text;
            }

            var typeBehaviour = Context.GetBehaviourFromId<CategoryPickerViewElementBehaviour>("type");
            if (typeBehaviour != null && typeBehaviour.HasSelectedCategory())
            {
                // Only the first selected category is used, even if several are selected.
                sf.TypeId = typeBehaviour.SelectedCategories[0].Id;
            }

            var idBehaviour = Context.GetBehaviourFromId<InventoryItemIdViewElementBehaviour>("id");
            if (idBehaviour != null)
            {
                // A blank or whitespace-only id leaves both IdType and IdValue empty. The value
                // itself is stored untrimmed.
                if (idBehaviour.IdValue.Trim() != string.Empty)
                {
                    string idType;
                    // Maps the selected id kind to its text label. Any unlisted kind falls back to
                    // "external ref", the same label as ExternalRef.
                    switch (idBehaviour.SelectedIdType)
                    {
                        case InventoryItemIdViewElementBehaviour.IdType.Barcode:
                            idType = "barcode";
                            break;
                        case InventoryItemIdViewElementBehaviour.IdType.Code:
                            idType = "code";
                            break;
                        case InventoryItemIdViewElementBehaviour.IdType.ExternalRef:
                            idType = "external ref";
                            break;
                        case InventoryItemIdViewElementBehaviour.IdType.ItemId:
                            idType = "inv item id";
                            break;
                        case InventoryItemIdViewElementBehaviour.IdType.Model:
                            idType = "model";
                            break;
                        case InventoryItemIdViewElementBehaviour.IdType.PartNo:
                            idType = "part no";
                            break;
                        case InventoryItemIdViewElementBehaviour.IdType.SerialNo:
                            idType = "serial no";
                            break;
                        case InventoryItemIdViewElementBehaviour.IdType.SystemSerialNo:
                            idType = "system serial no";
                            break;
                        default:
                            idType = "external ref";
                            break;
                    }
                    sf.IdType = idType;
                    sf.IdValue = idBehaviour.IdValue;
                }
            }

            var locationBehaviour = Context.GetBehaviourFromId<InventoryLocationViewElementBehaviour>("location");
            if (locationBehaviour != null)
            {
                // A zero selection leaves LocationId at 0, meaning no location filter.
                if (locationBehaviour.SelectedLocationId != 0)
                {
                    sf.LocationId = locationBehaviour.SelectedLocationId;
                }
            }

            var supplierBehaviour = Context.GetBehaviourFromId<WorkflowObjectPickerViewElementBehaviour>("supplier");
            if (supplierBehaviour != null)
            {
                if (supplierBehaviour.SelectedWorkflowObject != null)
                {
                    sf.SupplierRef = supplierBehaviour.SelectedWorkflowObject.GetRef();
                }
            }

            var inUseBehaviour = Context.GetBehaviourFromId<CheckboxViewElementBehaviour>("in_use");
            if (inUseBehaviour != null)
            {
                // Both checkboxes are copied whenever their control exists, so an unchecked box
                // and a missing control both give false.
                sf.InUse = inUseBehaviour.Checked;
            }

            var inStockBehaviour = Context.GetBehaviourFromId<CheckboxViewElementBehaviour>("in_stock");
            if (inStockBehaviour != null)
            {
                sf.InStock = inStockBehaviour.Checked;
            }

            return sf;
        }
    }
}
