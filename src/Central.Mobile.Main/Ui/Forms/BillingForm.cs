/*
 * Builds a single billing line for the current workflow object. The line is either a time entry
 * (category, start and end, billable duration, charge and cost rate) or a purchase (an inventory
 * item or a named non-inventory purchase, with quantity, sale price and purchase price). As each
 * view element is shown, OnShowNewViewElement stores its behaviour in a field, seeds it from
 * EditItem or the working _billingItem, and sets its visibility from user policies.
 * OnViewElementValueChanged then sends each edit to recalculation helpers that keep _billingItem's
 * rates, discount and total current and raise LineTotalUpdated. BillingItem() builds the finished
 * Billing from the controls, Validate and CheckIfLocked return an error string (empty when there
 * is none), and OnSave/OnRestore persist the working state under fixed keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices.Data;

using static Central.Mobile.Main.Model.Billing;
using static Central.Mobile.Main.Utilities.CentralMath;

namespace Central.Mobile.Main.Ui.Forms
{
    public class BillingForm : Form
    {
        /// <summary>
        /// Set from the DisableNegativeBilling policy in LoadPolicies. When true, the cost rate,
        /// quantity, sale price and purchase price inputs reject negatives; the charge rate rejects
        /// them regardless.
        /// </summary>
        private bool _disableNegative = false;
        /// <summary>
        /// The existing billing being edited, or null for a new line. Controls are seeded from it
        /// only while they are not yet FormInitialised.
        /// </summary>
        private Billing _editItem = null;
        /// <summary>
        /// Working copy that UpdateLineTotal and SetPricesFromCategory keep current, and that
        /// GetLineTotal and GetDiscountAmount read. BillingItem() builds a separate Billing and
        /// does not return this object.
        /// </summary>
        private Billing _billingItem = new Billing();
        /// <summary>
        /// Loaded from the "Billing.gstRate" config value in InitValues and passed to every
        /// CentralMath tax calculation. It stays 0 when that value does not parse.
        /// </summary>
        private double _gstRate = 0;
        /// <summary>
        /// True while OnShowNewViewElement is configuring a control, so value-change callbacks
        /// raised by the seeding are dropped by OnViewElementValueChanged.
        /// </summary>
        private bool _ignoreChanges = false;
        /// <summary>
        /// Lets LoadPolicies run lazily, the first time either OnShowNewViewElement or
        /// LineTotalString needs the policy flags.
        /// </summary>
        private bool _policiesLoaded = false;
        /// <summary>
        /// Set from the BillingShowCostRate policy; controls whether the cost rate is visible, and
        /// the purchase price for inventory items.
        /// </summary>
        private bool _showCost = false;
        /// <summary>
        /// Set from the WLShowPrices policy; controls whether the charge rate, discount and
        /// tax-exempt checkbox are visible, and the sale price for inventory items.
        /// </summary>
        private bool _showPrice = false;
        /// <summary>
        /// Set from the WLShowTotals policy; when false, LineTotalString shows a type label instead
        /// of an amount.
        /// </summary>
        private bool _showTotal = false;
        /// <summary>
        /// Chooses between the time layout and the two purchase layouts, in ShouldShowViewElement,
        /// in the recalculation helpers and in BillingItem().
        /// </summary>
        private ItemType _type = ItemType.Time;
        /// <summary>
        /// Each behaviour field stays null until its element has been shown. CheckControlsExist
        /// guards the recalculations that depend on them.
        /// </summary>
        private DurationPickerViewElementBehaviour _billableTimeVEB;
        private BillingCategoryViewElementBehaviour _categoryVEB;
        private OptionViewElementBehaviour _chargeClientVEB;
        private NumberInputViewElementBehaviour _chargeRateVEB;
        private TextInputViewElementBehaviour _commentVEB;
        private CostCentreCodeViewElementBehaviour _costCentreVEB;
        private NumberInputViewElementBehaviour _costRateVEB;
        private NumberInputViewElementBehaviour _discountVEB;
        private DateTimePickerViewElementBehaviour _endTimeVEB;
        private InventoryItemPickerViewElementBehaviour _invItemVEB;
        private NumberInputViewElementBehaviour _purchasePriceVEB;
        private TextInputViewElementBehaviour _purchaseVEB;
        private NumberInputViewElementBehaviour _quantityVEB;
        private DropdownViewElementBehaviour _relatedAssetVEB;
        private NumberInputViewElementBehaviour _salePriceVEB;
        private DateTimePickerViewElementBehaviour _startTimeVEB;
        private CheckboxViewElementBehaviour _taxExemptVEB;
        private GroupUserViewElementBehaviour _workerVEB;

        /// <summary>
        /// When greater than 0, SetPricesFromCategory asks for this scale's charge rate for the
        /// selected category, and uses it whenever it is non-null and non-zero.
        /// </summary>
        public int ChargeMarkupScaleId { get; set; }
        /// <summary>
        /// Passed to BillingHelpers.CalculateSellingPrice when an inventory item is picked.
        /// </summary>
        public int InventoryMarkupScaleId { get; set; }
        /// <summary>
        /// Minute step used by the billable-time duration picker.
        /// </summary>
        public int BillingTimeIncrements { get; set; }
        /// <summary>
        /// Whether the rates and prices the user types include GST. It picks the stored rate that
        /// is displayed, the "inc./exc. GST" postfix, and the mode of every CentralMath update.
        /// </summary>
        public bool TaxInclusive { get; set; }
        /// <summary>
        /// Worker group written to the built Billing. It is replaced by 0 whenever WorkerUserRef is
        /// 0.
        /// </summary>
        public int WorkerGroupRef { get; set; }
        public int WorkerUserRef { get; set; }
        /// <summary>
        /// Default for the charge-client option on a new line; an edited line uses its own stored
        /// flag instead.
        /// </summary>
        public bool ChargeClient { get; set; }
        /// <summary>
        /// Copied onto Id of the Billing returned by BillingItem(), replacing any Id copied from
        /// EditItem.
        /// </summary>
        public long ItemId { get; set; }
        /// <summary>
        /// Raised at the end of each UpdateLineTotal call that gets past CheckControlsExist.
        /// </summary>
        public event EventHandler LineTotalUpdated;

        public Billing EditItem
        {
            get => _editItem;
            // The setter reads value.TaxExempt, so it expects a non-null item. OnRestore assigns
            // _editItem directly and therefore skips this step.
            set
            {
                _editItem = value;
                TaxExempt = _editItem.TaxExempt;
            }
        }

        public ItemType Type
        {
            get => _type;
            // Any type other than Time presets the working category to "Purchase". Switching back
            // to Time does not undo that.
            set
            {
                _type = value;
                if (_type != ItemType.Time)
                {
                    _billingItem.Category = "Purchase";
                }
            }
        }

        public bool TaxExempt
        {
            // Uses the checkbox once it exists and falls back to the working item before then. A
            // value set early is picked up when the checkbox is created, because that step copies
            // _billingItem.TaxExempt into it.
            get => _taxExemptVEB?.Checked ?? _billingItem.TaxExempt;
            set
            {
                if (_taxExemptVEB != null)
                {
                    _taxExemptVEB.Checked = value;
                }
                else
                {
                    _billingItem.TaxExempt = value;
                }
            }
        }

        public override string GetCancelPromptMessage()
        {
            return "You will lose any changes made to this billing item.";
        }

        public override string GetCancelPromptTitle()
        {
            return "Discard Changes?";
        }

        public override string GetName()
        {
            return "billing";
        }

        public override string GetUiName()
        {
            return "";
        }

        public override void OnCancel()
        {
        }

        public override async Task<string> OnConfirm()
        {
            return string.Empty;
        }

        public override void OnLeave()
        {
        }

        /// <summary>
        /// Only logs which workflow object the form was opened for. Values come from the properties
        /// and InitValues.
        /// </summary>
        public override void OnLoad(Dictionary<string, string> props)
        {
            var wo = Context.GetWorkflowObject();
            Services.Log.Event("Form", string.Format("Opening Billing form for {0}{1}", wo.GetPrefix(), wo.GetRef()));
        }

        /// <summary>
        /// Reads back exactly the keys OnSave writes, so both methods must change together.
        /// Behaviour fields are not restored; they are captured again as OnShowNewViewElement runs
        /// for each reshown element.
        /// </summary>
        protected override void OnRestore(ILoader loader)
        {
            _billingItem = loader.GetBilling("mBillingItem");
            _editItem = loader.GetBilling("mEditItem");
            _gstRate = loader.GetDouble("mGSTRate");
            _type = (ItemType)loader.GetInt("mType");
            _ignoreChanges = loader.GetBool("mIgnoreChanges");
            _showPrice = loader.GetBool("mShowPrice");
            _showCost = loader.GetBool("mShowCost");
            _disableNegative = loader.GetBool("mDisableNegative");
            _showTotal = loader.GetBool("mShowTotal");
            _policiesLoaded = loader.GetBool("mPoliciesLoaded");
            ChargeMarkupScaleId = loader.GetInt("ChargeMarkupScaleId");
            InventoryMarkupScaleId = loader.GetInt("InventoryMarkupScaleId");
            BillingTimeIncrements = loader.GetInt("BillingTimeIncrements");
            WorkerGroupRef = loader.GetInt("WorkerGroupRef");
            WorkerUserRef = loader.GetInt("WorkerUserRef");
            TaxInclusive = loader.GetBool("TaxInclusive");
            ChargeClient = loader.GetBool("ChargeClient");
            ItemId = loader.GetLong("ItemID");
        }

        /// <summary>
        /// Key names here must match those read in OnRestore.
        /// </summary>
        protected override void OnSave(ISaver saver)
        {
            saver.PutBilling("mBillingItem", _billingItem);
            saver.PutBilling("mEditItem", _editItem);
            saver.PutDouble("mGSTRate", _gstRate);
            saver.PutInt("mType", (int)_type);
            saver.PutBool("mIgnoreChanges", _ignoreChanges);
            saver.PutBool("mShowPrice", _showPrice);
            saver.PutBool("mShowCost", _showCost);
            saver.PutBool("mDisableNegative", _disableNegative);
            saver.PutBool("mShowTotal", _showTotal);
            saver.PutBool("mPoliciesLoaded", _policiesLoaded);
            saver.PutInt("ChargeMarkupScaleId", ChargeMarkupScaleId);
            saver.PutInt("InventoryMarkupScaleId", InventoryMarkupScaleId);
            saver.PutInt("BillingTimeIncrements", BillingTimeIncrements);
            saver.PutInt("WorkerGroupRef", WorkerGroupRef);
            saver.PutInt("WorkerUserRef", WorkerUserRef);
            saver.PutBool("TaxInclusive", TaxInclusive);
            saver.PutBool("ChargeClient", ChargeClient);
            saver.PutLong("ItemID", ItemId);
        }

        /// <summary>
        /// Runs once for each element as it appears. It matches on behaviour type and, for most
        /// types, on Descriptor.FormId. Throughout this method, the FormInitialised checks keep a
        /// control's current or restored value from being overwritten by seeding.
        /// </summary>
        public override void OnShowNewViewElement(ViewElementBehaviour behaviour)
        {
            _ignoreChanges = true;

            // Policies must be loaded before the visibility decisions below read the _show flags.
            if (!_policiesLoaded)
            {
                LoadPolicies();
            }

            if (behaviour is BillingCategoryViewElementBehaviour vb && vb.Descriptor.FormId == "category")
            {
                _categoryVEB = vb;
                // Purchase lines have no billing category, so only time lines that are being
                // edited preselect one.
                if (EditItem != null && EditItem.Category != "Purchase" && !vb.FormInitialised)
                {
                    _categoryVEB.SetCategory(EditItem.BillingCategoryId);
                }
            }
            else if (behaviour is NumberInputViewElementBehaviour nvb)
            {
                if (nvb.Descriptor.FormId == "charge_rate")
                {
                    _chargeRateVEB = nvb;
                    nvb.Prefix = "$";
                    nvb.Postfix = TaxInclusive ? "inc. GST" : "exc. GST";
                    nvb.IsCurrency = true;
                    if (!nvb.FormInitialised)
                    {
                        if (EditItem != null)
                        {
                            nvb.SetValue(TaxInclusive ? EditItem.ChargeRateInclusive.ToString("N4") : EditItem.ChargeRateExclusive.ToString("N4"));
                        }
                        else
                        {
                            nvb.SetValue("0");
                        }
                    }
                    nvb.IsVisible = _showPrice ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
                    nvb.AllowNegative = false;
                }
                else if (nvb.Descriptor.FormId == "cost_rate")
                {
                    // Always shows the exclusive cost rate. It is visible only with
                    // BillingShowCostRate.
                    _costRateVEB = nvb;
                    nvb.Prefix = "$";
                    nvb.IsCurrency = true;
                    if (!nvb.FormInitialised)
                    {
                        nvb.SetValue(EditItem != null ? EditItem.CostRateExclusive.ToString("N4") : "0");
                    }
                    nvb.IsVisible = _showCost ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
                    if (_disableNegative)
                    {
                        nvb.AllowNegative = false;
                    }
                }
                else if (nvb.Descriptor.FormId == "discount")
                {
                    // The discount is a percentage shown to 2 decimals; OnViewElementValueChanged
                    // clamps values above 100.
                    _discountVEB = nvb;
                    nvb.Postfix = "%";
                    if (!nvb.FormInitialised)
                    {
                        nvb.SetValue(EditItem != null ? EditItem.Discount.ToString("N2") : "0");
                    }
                    nvb.IsVisible = _showPrice ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
                }
                else if (nvb.Descriptor.FormId == "quantity")
                {
                    _quantityVEB = nvb;
                    if (EditItem != null && !nvb.FormInitialised)
                    {
                        // Purchase lines store their quantity directly. Time lines store minutes,
                        // so 90 minutes shows as "1.500" hours.
                        if (EditItem.Category == "Purchase")
                        {
                            nvb.SetValue(EditItem.PurchaseQuantity.ToString("N3"));
                        }
                        else
                        {
                            nvb.SetValue((EditItem.BillableTime / 60.0).ToString("N3")); // billable items are stored in minutes, but the quantity is in hours
                            // For time lines, the quantity field is shown only when the category
                            // is quantity-based, and it carries that category's unit as its
                            // postfix.
                            nvb.IsVisible = BillingCategoryIsQuantity(EditItem.BillingCategoryId, out string unit) ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
                            nvb.Postfix = unit;
                        }
                    }
                    else if (!nvb.FormInitialised)
                    {
                        // A new time line keeps a hidden quantity that mirrors the billable time;
                        // a new purchase starts at a quantity of 1.
                        if (_type == ItemType.Time)
                        {
                            nvb.SetValue((_billingItem.BillableTime / 60.0).ToString("N3"));
                            nvb.IsVisible = ViewElementBehaviour.Visibility.Invisible;
                        }
                        else
                        {
                            nvb.SetValue("1");
                        }
                    }
                    if (_disableNegative)
                    {
                        nvb.AllowNegative = false;
                    }
                }
                else if (nvb.Descriptor.FormId == "sale_price")
                {
                    _salePriceVEB = nvb;
                    nvb.Prefix = "$";
                    nvb.Postfix = TaxString();
                    nvb.IsCurrency = true;
                    if (EditItem != null && !nvb.FormInitialised)
                    {
                        nvb.SetValue(TaxInclusive ? EditItem.PurchaseSalePriceInclusive.ToString("N4") : EditItem.PurchaseSalePriceExclusive.ToString("N4"));
                    }
                    // Non-inventory purchases always show the sale price. Inventory items show it
                    // only with WLShowPrices.
                    bool visible = _type == ItemType.NonInventory || _showPrice;
                    nvb.IsVisible = visible ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
                    if (_disableNegative)
                    {
                        nvb.AllowNegative = false;
                    }
                }
                else if (nvb.Descriptor.FormId == "purchase_price")
                {
                    _purchasePriceVEB = nvb;
                    nvb.Prefix = "$";
                    nvb.IsCurrency = true;
                    if (EditItem != null && !nvb.FormInitialised)
                    {
                        nvb.SetValue(EditItem.PurchasePurchasePriceExclusive.ToString("N4"));
                    }
                    // Non-inventory purchases always show the purchase price. Inventory items show
                    // it only with BillingShowCostRate.
                    bool visible = _type == ItemType.NonInventory || _showCost;
                    nvb.IsVisible = visible ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
                    if (_disableNegative)
                    {
                        nvb.AllowNegative = false;
                    }
                }
            }
            else if (behaviour is DateTimePickerViewElementBehaviour dvb)
            {
                if (dvb.Descriptor.FormId == "start_time")
                {
                    _startTimeVEB = dvb;
                    if (!dvb.FormInitialised)
                    {
                        // Stored items are converted to the user's local time, and BillingItem()
                        // converts back with ToUserUniversalTime. InitValues has already made
                        // _billingItem's times local.
                        dvb.StartTime = EditItem?.DateOccured.ToUserLocalTime() ?? _billingItem.DateOccured;
                    }
                }
                else if (dvb.Descriptor.FormId == "end_time")
                {
                    _endTimeVEB = dvb;
                    if (!dvb.FormInitialised)
                    {
                        // The picker's value property is called StartTime even on the end-time
                        // control.
                        dvb.StartTime = EditItem?.EndTime.ToUserLocalTime() ?? _billingItem.EndTime;
                    }
                }
            }
            else if (behaviour is DurationPickerViewElementBehaviour durationVEB && durationVEB.Descriptor.FormId == "billable_time")
            {
                _billableTimeVEB = durationVEB;
                _billableTimeVEB.MinuteInterval = BillingTimeIncrements;
                if (!durationVEB.FormInitialised)
                {
                    int mins = EditItem?.BillableTime ?? _billingItem.BillableTime;
                    // Splits stored minutes into hours and minutes, so 135 becomes 2:15.
                    _billableTimeVEB.TimespanToShow = new TimeSpan(mins / 60, mins % 60, 0);
                }
                // Quantity-based categories hide the duration picker, because the quantity field
                // holds the amount instead.
                if (EditItem != null && BillingCategoryIsQuantity(EditItem.BillingCategoryId, out string unit))
                {
                    _billableTimeVEB.IsVisible = ViewElementBehaviour.Visibility.Invisible;
                }
            }
            else if (behaviour is CostCentreCodeViewElementBehaviour ccvb)
            {
                _costCentreVEB = ccvb;
                if (EditItem != null && !ccvb.FormInitialised)
                {
                    _costCentreVEB.SelectedCostCentreCode = EditItem.CostCenterCodeId;
                }
            }
            else if (behaviour is TextInputViewElementBehaviour tvb)
            {
                if (tvb.Descriptor.FormId == "comment")
                {
                    _commentVEB = tvb;
                    if (EditItem != null && !tvb.FormInitialised)
                    {
                        _commentVEB.SetText(EditItem.Comment);
                    }
                }
                else if (tvb.Descriptor.FormId == "purchase")
                {
                    _purchaseVEB = tvb;
                    if (EditItem != null && !tvb.FormInitialised)
                    {
                        _purchaseVEB.SetText(EditItem.PurchaseName);
                    }
                }
            }
            else if (behaviour is DropdownViewElementBehaviour dpvb)
            {
                // Every dropdown element is treated as the related-asset picker. Asset viewing is
                // turned off, and a stored asset is rebuilt from its token id under the
                // "AssetManagement" workflow.
                _relatedAssetVEB = dpvb;
                _relatedAssetVEB.AllowViewAsset = false;
                if (EditItem != null && EditItem.RelatedAssetTokenId > 0 && !dpvb.FormInitialised)
                {
                    _relatedAssetVEB.SelectedAsset = Services.WorkflowObjectFactory.GetNewFromTokenId(EditItem.RelatedAssetTokenId, "AssetManagement");
                }
            }
            else if (behaviour is OptionViewElementBehaviour ovb)
            {
                _chargeClientVEB = ovb;
                if (!ovb.FormInitialised)
                {
                    // The order matters: indices 0, 1 and 2 are "yes", "display_bill" and "no",
                    // and the SelectedIndex choices below depend on it.
                    _chargeClientVEB.Options.Add(new OptionViewElementBehaviour.Option("yes", "Yes"));
                    _chargeClientVEB.Options.Add(new OptionViewElementBehaviour.Option("display_bill", "No (Display on Bill)"));
                    _chargeClientVEB.Options.Add(new OptionViewElementBehaviour.Option("no", "No"));
                }
                if (_chargeClientVEB.SelectedIndex < 0 && !ovb.FormInitialised)
                {
                    // An edited line uses its stored flags. A new line takes ChargeClient together
                    // with the workflow's DisplayOnBillWhenNotChargingClient setting, where
                    // display defaults to true but becomes false if the setting is present and
                    // fails to parse. For example, charge false with a setting of "False" selects
                    // index 2, "No".
                    bool charge = ChargeClient;
                    bool display = true;
                    if (EditItem != null)
                    {
                        charge = EditItem.ChargeClient;
                        display = EditItem.DisplayOnBill;
                    }
                    else
                    {
                        string workflow = Context.GetWorkflowObject().GetWorkflow();
                        if (Services.GlobalConfig.ContainsKey(workflow + ".DisplayOnBillWhenNotChargingClient"))
                        {
                            bool.TryParse(Services.GlobalConfig[workflow + ".DisplayOnBillWhenNotChargingClient"], out display);
                        }
                    }
                    if (charge)
                    {
                        _chargeClientVEB.SelectedIndex = 0;
                    }
                    else if (display)
                    {
                        _chargeClientVEB.SelectedIndex = 1;
                    }
                    else
                    {
                        _chargeClientVEB.SelectedIndex = 2;
                    }
                }
            }
            else if (behaviour is CheckboxViewElementBehaviour chvb && chvb.Descriptor.FormId == "tax_exempt")
            {
                _taxExemptVEB = chvb;
                if (!chvb.FormInitialised)
                {
                    // The working item's flag is applied first and then overridden by EditItem's
                    // for an edited line. The visibility rule is the same one the sale price uses.
                    _taxExemptVEB.Checked = _billingItem.TaxExempt;
                }
                _taxExemptVEB.RightAlign = true;
                if (EditItem != null && !chvb.FormInitialised)
                {
                    _taxExemptVEB.Checked = EditItem.TaxExempt;
                }
                bool visible = _type == ItemType.NonInventory || _showPrice;
                _taxExemptVEB.IsVisible = visible ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
            }
            else if (behaviour is GroupUserViewElementBehaviour guvb && guvb.Descriptor.FormId == "worker")
            {
                _workerVEB = guvb;
                _workerVEB.Workflow = Context.GetWorkflowObject().GetWorkflow();
                // An edited line loads its worker into the properties. The picker then always
                // shows the properties, which a caller or OnRestore may have set.
                if (EditItem != null && !guvb.FormInitialised)
                {
                    WorkerUserRef = EditItem.WorkerUserRef;
                    WorkerGroupRef = EditItem.WorkerGroupRef;
                }
                _workerVEB.SelectedGroup = WorkerGroupRef;
                _workerVEB.SelectedUser = WorkerUserRef;
            }
            else if (behaviour is InventoryItemPickerViewElementBehaviour ipvb && ipvb.Descriptor.FormId == "inv_item")
            {
                _invItemVEB = ipvb;
                if (EditItem != null && !ipvb.FormInitialised)
                {
                    // Looks the stored inventory item up by PurchaseId. If no rows come back, the
                    // picker is left without a selection.
                    var data = Services.DataAccess.GetInventoryItemsById(true, true, true, EditItem.PurchaseId);
                    if (data.TableHasRows())
                    {
                        _invItemVEB.SelectedItem = new InventoryItem(data, EditItem.PurchaseId);
                        _invItemVEB.SelectedLocationId = EditItem.PurchaseLocationId;
                    }
                }
            }

            // Returns early until every required control exists, so the first real total is worked
            // out when the last of them is shown.
            UpdateLineTotal();

            _ignoreChanges = false;
        }
        /// <summary>
        /// Linear search of the cached categories. An unknown id, including 0 when nothing is
        /// selected, gives false and an empty unit.
        /// </summary>
        private bool BillingCategoryIsQuantity(int categoryId, out string unit)
        {
            foreach (BillingCategories category in Services.BillingCategories)
            {
                if (category.Id == categoryId)
                {
                    unit = category.Unit;
                    return category.IsQuantity;
                }
            }
            unit = string.Empty;
            return false;
        }

        public override bool ShouldShowViewElement(ViewElementBehaviour behaviour)
        {
            // Non-inventory lines show the free-text purchase name, while inventory lines show the
            // item picker.
            if (behaviour.Descriptor.FormId == "purchase")
            {
                return _type == ItemType.NonInventory;
            }
            else if (behaviour.Descriptor.FormId == "inv_item")
            {
                return _type == ItemType.Inventory;
            }
            else if (new[] { "category", "billable_time", "end_time", "charge_rate", "cost_rate", "sale_price", "purchase_price" }.Contains(behaviour.Descriptor.FormId))
            {
                // Time lines show the five time elements and hide the two "_price" ones; purchase
                // lines do the reverse. For example, Inventory with "cost_rate" gives false !=
                // false, which hides it, and Inventory with "sale_price" gives false != true,
                // which shows it.
                return (_type == ItemType.Time) != behaviour.Descriptor.FormId.EndsWith("_price");
            }
            return base.ShouldShowViewElement(behaviour);
        }

        /// <summary>
        /// Reads the logged-in user's policy names for this workflow and sets the four _show and
        /// _disable flags.
        /// </summary>
        private void LoadPolicies()
        {
            string workflow = Context.GetWorkflowObject().GetWorkflow();
            _showPrice = Services.CentralInstance.LoggedInUser.EnabledPolicies[workflow].Contains("WLShowPrices");
            _showCost = Services.CentralInstance.LoggedInUser.EnabledPolicies[workflow].Contains("BillingShowCostRate");
            _disableNegative = Services.CentralInstance.LoggedInUser.EnabledPolicies[workflow].Contains("DisableNegativeBilling");
            _showTotal = Services.CentralInstance.LoggedInUser.EnabledPolicies[workflow].Contains("WLShowTotals");
            _policiesLoaded = true;
        }

        public void InitValues(DateTime? startTime, int duration)
        {
            // A null start falls back to DateTime.Now. The end is the start plus the duration, so
            // 09:00 with 45 minutes ends at 09:45.
            _billingItem.DateOccured = startTime.HasValue ? startTime.Value.ToUserLocalTime() : DateTime.Now;
            _billingItem.BillableTime = duration;
            _billingItem.EndTime = _billingItem.DateOccured.AddMinutes(duration);

            // TryParse writes 0 on failure, so a non-numeric config value leaves the rate at 0.
            _gstRate = 0;
            double.TryParse(Services.GlobalConfig["Billing.gstRate"], out _gstRate);
        }

        /// <summary>
        /// Recalculates from the working item instead of returning its stored Total.
        /// </summary>
        public double GetLineTotal()
        {
            return CentralMath.GetLineTotal(_billingItem, TaxInclusive);
        }

        public double GetDiscountAmount()
        {
            return _billingItem.DiscountAmount;
        }

        /// <summary>
        /// Needs at least one control from each rate pair and from the duration/quantity pair, plus
        /// the discount and start time. The category, end-time and cost-centre controls are not
        /// part of this check.
        /// </summary>
        private bool CheckControlsExist()
        {
            return (_chargeRateVEB != null || _salePriceVEB != null)
                && (_costRateVEB != null || _purchasePriceVEB != null)
                && _discountVEB != null
                && _startTimeVEB != null
                && (_billableTimeVEB != null || _quantityVEB != null)
                ;
        }

        /// <summary>
        /// Fills the working item's category, charge rate, cost rate and cost centre from the
        /// selected category, pushes them into the controls, switches between duration and quantity
        /// display, and then recalculates the total.
        /// </summary>
        private void SetPricesFromCategory()
        {
            if (!CheckControlsExist() || _categoryVEB == null)
            {
                return;
            }

            double cr = 0;
            double cost = 0;
            bool isQuantity = false;
            string unit = string.Empty;
            int costCentre = -1;

            // With no matching category, the charge and cost rates both become 0 and the cost
            // centre is left as it is.
            if (_categoryVEB.SelectedCategory != null)
            {
                var bc = Services.BillingCategories.FirstOrDefault(a => a.Id == _categoryVEB.SelectedCategory.Id);
                if (bc != null)
                {
                    _billingItem.Category = bc.Name;
                    _billingItem.BillingCategoryId = bc.Id;
                    cr = bc.ChargeRate;
                    if (ChargeMarkupScaleId > 0)
                    {
                        var rate = Services.DataAccess.GetMarkupChargeRate(ChargeMarkupScaleId, bc.Id).GetValue();
                        // A null or zero markup rate keeps the category's own charge rate.
                        if (rate != null && rate != 0)
                        {
                            cr = rate.Value;
                        }
                    }                  
                    // The cost rate depends on the worker, which is why a worker change also
                    // reruns this method.
                    cost = BillingHelpers.GetWorkerCostRate(bc.Id, WorkerUserRef);
                    isQuantity = bc.IsQuantity;
                    if (isQuantity)
                    {
                        unit = bc.Unit;
                    }

                    costCentre = bc.CostCentreCodeId;
                }
            }

            CentralMath.UpdateChargeRate(_billingItem, cr, _gstRate, TaxInclusive);
            _billingItem.CostRateExclusive = cost;
            // Only overwrites the cost centre when the category supplied an id of 0 or more, since
            // -1 means none was found.
            if (costCentre >= 0)
            {
                _billingItem.CostCenterCodeId = costCentre;
            }

            // The category rate is treated as exclusive, and its GST is added for display when the
            // form is tax inclusive.
            _chargeRateVEB.SetValue(TaxInclusive ? (cr + CentralMath.GetGstFor(cr, _gstRate)).ToString("N4") : cr.ToString("N4"));
            _costRateVEB.SetValue(cost.ToString("N4"));
            _costCentreVEB.SelectedCostCentreCode = _billingItem.CostCenterCodeId;
            // Quantity categories hide the duration picker and show the quantity with the
            // category's unit; others do the reverse.
            _billableTimeVEB.IsVisible = isQuantity ? ViewElementBehaviour.Visibility.Invisible : ViewElementBehaviour.Visibility.Visible;
            _billableTimeVEB.Invalidate();
            _quantityVEB.IsVisible = isQuantity ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
            _quantityVEB.Postfix = unit;
            _quantityVEB.Invalidate();

            Context.InvalidateAndRefresh();

            UpdateLineTotal();
        }

        /// <summary>
        /// Copies the current control values into the working item, recomputes its discount amount
        /// and total, and notifies listeners.
        /// </summary>
        private void UpdateLineTotal()
        {
            if (!CheckControlsExist())
            {
                return;
            }
                        
            _billingItem.DateOccured = _startTimeVEB.StartTime.Value;
            _billingItem.Discount = _discountVEB.GetDouble();
            if (_type == ItemType.Time)
            {
                // The time fields and charge rate are refreshed only once the end-time control
                // exists.
                if (_endTimeVEB != null)
                {
                    _billingItem.EndTime = _endTimeVEB.StartTime.Value;
                    // Quantity categories turn hours into whole minutes by truncation, so 2.5
                    // gives 150 and 0.333 gives 19 (from 19.98).
                    _billingItem.BillableTime = BillingCategoryIsQuantity(_categoryVEB?.SelectedCategory?.Id ?? 0, out _) ? (int)(_quantityVEB.GetDouble() * 60) : _billableTimeVEB.GetTotalMinutes();
                    CentralMath.UpdateChargeRate(_billingItem, _chargeRateVEB.GetDouble(), _gstRate, TaxInclusive);
                }
            }
            else
            {
                _billingItem.PurchaseQuantity = _quantityVEB.GetDouble();
                CentralMath.UpdateSalePrice(_billingItem, _salePriceVEB.GetDouble(), _gstRate, TaxInclusive);
            }

            // The discount amount is stored before the total is calculated.
            _billingItem.DiscountAmount = CentralMath.CalculateLineDiscount(_billingItem, TaxInclusive, _gstRate, false);
            _billingItem.Total = CentralMath.GetLineTotal(_billingItem, TaxInclusive, false, _gstRate, true);

            LineTotalUpdated?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Moves the end time so the duration stays fixed, so 10:00 plus 1:30 gives 11:30.
        /// </summary>
        private void UpdateEndTime()
        {
            if (!CheckControlsExist())
            {
                return;
            }

            _endTimeVEB.StartTime = _startTimeVEB.StartTime.Value.Add(_billableTimeVEB.TimespanToShow);
            Context.InvalidateAndRefresh();
            UpdateLineTotal();
        }

        /// <summary>
        /// Derives the duration from the start and end, and mirrors it in hours in the quantity
        /// field, so 09:00 to 10:45 gives 1:45 and "1.750". An end before the start produces a
        /// negative span.
        /// </summary>
        private void UpdateBillableTime()
        {
            if (!CheckControlsExist())
            {
                return;
            }

            _billableTimeVEB.TimespanToShow = _endTimeVEB.StartTime.Value.Subtract(_startTimeVEB.StartTime.Value);
            _quantityVEB.SetValue((_billableTimeVEB.TimespanToShow.TotalMinutes / 60).ToString("N3"));
            Context.InvalidateAndRefresh();
            UpdateLineTotal();
        }

        private string TaxString()
        {
            return TaxInclusive ? "inc. GST" : "exc. GST";
        }

        private void SetPricesFromInvItem()
        {
            if (_invItemVEB == null)
            {
                return;
            }            
            LoadInventoryItem(_invItemVEB.SelectedItem);
            UpdateLineTotal();
            Context.InvalidateAndRefresh();
        }

        /// <summary>
        /// A null item leaves every control unchanged.
        /// </summary>
        private void LoadInventoryItem(InventoryItem item)
        {
            if (item == null)
            {
                return;
            }
            
            double price = 0;

            // The item's last purchase price is the starting point. When it was bought tax
            // inclusive, its rounded GST part is subtracted to get an exclusive price.
            price = item.LastPurchasePrice;
            if (item.BuyingTaxInclusive)
            {
                price -= CentralMath.Round(CentralMath.GetIncGstForUnrounded(price, _gstRate), RoundingFor.Price);
            }

            // Converts the buying-unit price into a selling-unit price before showing it.
            _purchasePriceVEB.SetValue(BillingHelpers.ConvertBuyingAmountToSaleAmount(price, item.BuyingItemsPerUnit, item.SellingItemsPerUnit).ToString());

            double sellingPrice;
            bool taxExclusive, taxExempt;
            // The selling price comes from the markup scale. It is then normalised to the form's
            // TaxInclusive mode, and the item's tax-exempt flag is applied through the TaxExempt
            // property.
            sellingPrice = BillingHelpers.CalculateSellingPrice(item, InventoryMarkupScaleId, _gstRate, out taxExclusive, out taxExempt);
            sellingPrice = CentralMath.NormalizePrice(sellingPrice, taxExclusive, taxExempt, TaxInclusive, _gstRate);
            TaxExempt = taxExempt;
            _salePriceVEB.SetValue(sellingPrice.ToString());
            _costCentreVEB.SelectedCostCentreCode = item.CostCenterCode;
        }

        /// <summary>
        /// Sends each user edit to the recalculation for that field. Edits raised while a control
        /// is being configured are dropped.
        /// </summary>
        public override void OnViewElementValueChanged(ViewElementBehaviour behaviour)
        {
            if (_ignoreChanges)
            {
                return;
            }

            if (_type == ItemType.Time)
            {
                // These ids are acted on only for time lines.
                if (behaviour.Descriptor.FormId == "category")
                {
                    SetPricesFromCategory();
                }
                else if (behaviour.Descriptor.FormId == "billable_time")
                {
                    UpdateEndTime();
                }
                else if (behaviour.Descriptor.FormId == "start_time")
                {
                    UpdateBillableTime();
                }
                else if (behaviour.Descriptor.FormId == "end_time")
                {
                    UpdateBillableTime();
                }
                else if (behaviour.Descriptor.FormId == "charge_rate" || behaviour.Descriptor.FormId == "quantity")
                {
                    UpdateLineTotal();
                }
            }
            else if (behaviour.Descriptor.FormId == "quantity")
            {
                UpdateLineTotal();
            }
            else if (behaviour.Descriptor.FormId == "sale_price")
            {
                UpdateLineTotal();
            }

            if (behaviour.Descriptor.FormId == "discount")
            {
                // Percentages above 100 are clamped, so 150 becomes 100. Lower values are left as
                // typed.
                if (_discountVEB?.GetDouble() > 100)
                {
                    _discountVEB.SetValue("100");
                }
                UpdateLineTotal();
            }
            else if (behaviour.Descriptor.FormId == "tax_exempt")
            {
                // Tax-exempt lines show no GST postfix on the rate or price that is visible for
                // the current type.
                string tax = TaxString();
                if (_type == ItemType.Time)
                {
                    _chargeRateVEB.Postfix = TaxExempt ? "" : tax;
                }
                else
                {
                    _salePriceVEB.Postfix = TaxExempt ? "" : tax;
                }
                UpdateLineTotal();

                Context.InvalidateAndRefresh();
            }
            else if (behaviour.Descriptor.FormId == "worker")
            {
                // Negative picker selections are stored as 0. Category pricing runs again because
                // the cost rate depends on the worker.
                WorkerGroupRef = _workerVEB.SelectedGroup < 0 ? 0 : _workerVEB.SelectedGroup;
                WorkerUserRef = _workerVEB.SelectedUser < 0 ? 0 : _workerVEB.SelectedUser;
                SetPricesFromCategory();
            }
            else if (behaviour.Descriptor.FormId == "inv_item")
            {
                SetPricesFromInvItem();
            }
        }

        /// <summary>
        /// Builds a new Billing from the controls. It starts from a copy of EditItem, so fields
        /// this form does not touch are kept.
        /// </summary>
        public Billing BillingItem()
        {
            Billing b = new Billing();

            if (EditItem != null)
            {
                b.Copy(EditItem);
            }

            b.ModifiedDate = DateTime.UtcNow;

            // Times go back to UTC. Purchase lines have no duration, so their end time equals
            // their start.
            b.DateOccured = _startTimeVEB.StartTime.Value.ToUserUniversalTime();
            b.EndTime = _type == ItemType.Time ? _endTimeVEB.StartTime.Value.ToUserUniversalTime() : b.DateOccured;
            b.ChargeClient = _chargeClientVEB.SelectedId == "yes";
            // Both "yes" and "display_bill" put the line on the bill; only "yes" charges the
            // client.
            if (_chargeClientVEB.SelectedId == "yes" || _chargeClientVEB.SelectedId == "display_bill")
            {
                b.DisplayOnBill = true;
            }
            else
            {
                b.DisplayOnBill = false;
            }
            b.ForceTemplatePrices = false;
            b.Comment = _commentVEB.Text;
            b.WorkerUserRef = WorkerUserRef;
            // A group is kept only when a worker user is set.
            b.WorkerGroupRef = b.WorkerUserRef == 0 ? 0 : WorkerGroupRef;
            b.RelatedAssetTokenId = _relatedAssetVEB.SelectedAssetTokenId;

            b.CostCenterCodeId = _costCentreVEB.SelectedCostCentreCode;

            b.Discount = _discountVEB.GetDouble();
            b.TaxInclusive = TaxInclusive;
            b.TaxExempt = TaxExempt;

            if (_type == ItemType.Time)
            {
                // The category path is used here, whereas SetPricesFromCategory writes the
                // category name into the working item. With no selection, the id copied from
                // EditItem, or the default, is kept.
                Category cat = _categoryVEB.SelectedCategory;
                if (cat != null)
                {
                    b.Category = cat.Path;
                    b.BillingCategoryId = cat.Id;
                }
                bool isQuantity = BillingCategoryIsQuantity(b.BillingCategoryId, out string unit);
                if (isQuantity)
                {
                    // Hours become whole minutes by truncation, as in UpdateLineTotal.
                    b.BillableTime = (int)(_quantityVEB.GetDouble() * 60);
                }
                else
                {
                    b.BillableTime = _billableTimeVEB.GetTotalMinutes();
                }
                
                CentralMath.UpdateChargeRate(b, _chargeRateVEB.GetDouble(), _gstRate, TaxInclusive);

                // Time lines carry no purchase quantity.
                b.PurchaseQuantity = 0;
                b.CostRateExclusive = _costRateVEB.GetDouble();
            }
            else
            {
                b.Category = "Purchase";
                b.PurchaseQuantity = _quantityVEB.GetDouble();
                CentralMath.UpdateSalePrice(b, _salePriceVEB.GetDouble(), _gstRate, TaxInclusive);
                if (_type == ItemType.Inventory)
                {
                    // Copies the inventory item's identity, unit, external ref and location, and
                    // resets SupplierRef to 0.
                    InventoryItem item = _invItemVEB.SelectedItem;
                    b.PurchaseName = item.Name;
                    b.PurchaseId = item.Id;
                    b.PurchaseUOM = item.SellingUom;
                    b.PurchaseExternalRef = item.ExternalRef;
                    b.SupplierRef = 0;
                    b.PurchaseLocationId = item.LocationId;
                }
                else
                {
                    b.PurchaseName = _purchaseVEB.Text.Trim();
                }
                b.PurchasePurchasePriceExclusive = _purchasePriceVEB.GetDouble();
            }

            // Here the total is calculated before the discount amount, the reverse of the order in
            // UpdateLineTotal.
            b.Total = CentralMath.GetLineTotal(b, TaxInclusive, false, _gstRate, true);
            b.DiscountAmount = CentralMath.CalculateLineDiscount(b, TaxInclusive, _gstRate, false);

            b.Id = ItemId;

            return b;
        }

        /// <summary>
        /// Checks one required field for the current type. An empty string means nothing is
        /// missing.
        /// </summary>
        public string Validate()
        {
            string error = string.Empty;
            if (_type == ItemType.Time)
            {
                if (_categoryVEB.SelectedCategory == null)
                {
                    error = "Please select a category";
                }
            }
            else if (_type == ItemType.NonInventory)
            {
                if (_purchaseVEB.Text.Trim() == string.Empty)
                {
                    error = "Please enter a purchase name";
                }
            }
            else if (_type == ItemType.Inventory)
            {
                if (_invItemVEB.SelectedItem == null)
                {
                    error = "Please select an inventory item";
                }
            }
            return error;
        }

        public string CheckIfLocked()
        {
            // The lock check uses the UTC start date, and the message shows both dates as
            // dd/MM/yyyy.
            DateTime date = _startTimeVEB.StartTime.Value.ToUserUniversalTime();
            if (Services.Util.IsLockGroupActive("BillingItemsOccurred", date))
            {
                LockingPeriodGroup group = Services.Util.GetLockingGroup("BillingItemsOccurred");
                return $"The locking period group \"{group.DisplayName}\" is preventing you from saving this billing item. The item date ({date.ToUserLocalTime():dd/MM/yyyy}) is before the locking period date ({group.LockDate():dd/MM/yyyy}).";
            }
            return string.Empty;
        }

        /// <summary>
        /// Without WLShowTotals, returns a label for the line type instead of an amount. Otherwise
        /// returns "Total: x", with a discount suffix when the discount amount is non-zero.
        /// </summary>
        public string LineTotalString()
        {
            if (!_policiesLoaded)
            {
                LoadPolicies();
            }

            if(!_showTotal)
            {
                switch (_type)
                {
                    case ItemType.Time:
                        return "Time Billing";
                    case ItemType.Inventory:
                        return "Inventory Item";
                    case ItemType.NonInventory:
                        return "Non-Inventory Item";
                    default:
                        return string.Empty;
                }
            }

            string total = "Total: " + CentralMath.ToString(GetLineTotal(), RoundingFor.Total);
            if (GetDiscountAmount() != 0)
            {
                total += $" ({CentralMath.ToString(GetDiscountAmount(), RoundingFor.Total)} discount)";
            }
            return total;
        }
    }
}
