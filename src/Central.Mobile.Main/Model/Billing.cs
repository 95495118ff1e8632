/*
 * Holds one billing line in memory and moves it between DataRowMobile rows and objects. Load reads
 * a row by column name, and the row constructor calls it; Save writes the same columns back, so a
 * field added to one must be added to the other under the same key. Copy moves the charge details
 * from another Billing but leaves identifiers such as TaskRef, WorkflowId and Id as they were.
 * Editable combines a stored flag with a lock check on DateOccured that runs on every read.
 * DumpDebugInfo logs a summary whose middle section depends on Category.
 */
using System;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Model
{
    public class Billing
    {
        /// <summary>
        /// Backing flag for Editable; it is returned only when the lock check on DateOccured is
        /// inactive, so setting it to true does not by itself make the item editable.
        /// </summary>
        private bool _editable;

        /// <summary>
        /// Constructor containing default values
        /// </summary>
        public Billing()
        {
            // Sets the listed fields to zero, empty or false; the fields not listed (the inclusive
            // prices and line taxes, RelatedBillingId, PrePaidPackageId, ActualBillableTime,
            // ActualBillableTimeRecorded, InvoiceNo, IsCurrentStateBilling) keep the language
            // defaults, which are also 0 or false.
            TaskRef = 0;
            WorkflowId = string.Empty;
            // A new item is dated now in UTC, and Editable checks its lock against this date, so
            // the lock state of a fresh item is judged by its creation time.
            DateOccured = System.DateTime.UtcNow;
            BillableTime = 0;
            Category = string.Empty;
            ChargeRateExclusive = 0;
            PurchaseName = string.Empty;
            PurchaseId = 0;
            SupplierRef = 0;
            PurchaseExternalRef = string.Empty;
            PurchaseSerialNo = string.Empty;
            PurchaseQuantity = 0;
            PurchaseUOM = string.Empty;
            PurchaseSalePriceExclusive = 0;
            PurchaseLocationId = 0;
            ChargeClient = false;
            DisplayOnBill = false;
            Comment = string.Empty;
            WorkerUserRef = 0;
            PurchasePurchasePriceExclusive = 0;
            CostRateExclusive = 0;
            PurchaseSystemSerialNo = 0;
            RelatedAssetTokenId = 0;
            CostCenterCodeId = 0;
            Id = 0;
            TaxInclusive = false;
            TaxExempt = false;
            // ModifiedDate and EndTime each read the clock separately, so they may differ slightly
            // from DateOccured.
            ModifiedDate = DateTime.UtcNow;
            EndTime = DateTime.UtcNow;
            RelatedWorklogId = 0;
            WorkerGroupRef = 0;
            ForceTemplatePrices = false;
            OrderRef = 0;
            QuoteRef = 0;
            Total = 0;
            Discount = 0;
            DiscountAmount = 0;
            // Only stores the flag in _editable; the getter can still return false because of the
            // lock check.
            Editable = true;
            GroupId = 0;
            BillingCategoryId = 0;
        }

        /// <summary>
        /// Unfortunately, a default constructor with parameters cannot be defined for this class, thus the need for this constructor
        /// </summary>
        /// <param name="taskRef"></param>
        /// <param name="workflowId"></param>
        public Billing(int taskRef = 0, string workflowId = "")
        {
            // With no arguments, C# overload resolution picks the parameterless constructor rather
            // than this one, so this body runs only when at least one argument is passed, e.g. new
            // Billing(42) or new Billing(42, "wf").
            TaskRef = taskRef;
            WorkflowId = workflowId;
            DateOccured = System.DateTime.UtcNow;
            BillableTime = 0;
            Category = string.Empty;
            ChargeRateExclusive = 0;
            PurchaseName = string.Empty;
            PurchaseId = 0;
            SupplierRef = 0;
            PurchaseExternalRef = string.Empty;
            PurchaseSerialNo = string.Empty;
            PurchaseQuantity = 0;
            PurchaseUOM = string.Empty;
            PurchaseSalePriceExclusive = 0;
            PurchaseLocationId = 0;
            ChargeClient = false;
            DisplayOnBill = false;
            Comment = string.Empty;
            WorkerUserRef = 0;
            PurchasePurchasePriceExclusive = 0;
            CostRateExclusive = 0;
            PurchaseSystemSerialNo = 0;
            RelatedAssetTokenId = 0;
            CostCenterCodeId = 0;
            Id = 0;
            TaxInclusive = false;
            TaxExempt = false;
            ModifiedDate = DateTime.UtcNow;
            EndTime = DateTime.UtcNow;
            RelatedWorklogId = 0;
            WorkerGroupRef = 0;
            ForceTemplatePrices = false;
            OrderRef = 0;
            QuoteRef = 0;
            Total = 0;
            Discount = 0;
            DiscountAmount = 0;
            Editable = true;
            GroupId = 0;
            BillingCategoryId = 0;
        }

        /// <summary>
        /// Constructor that takes in a DataRowMobile data object
        /// </summary>
        /// <param name="row">the data row from which a billing object is to be constructed</param>
        public Billing(DataRowMobile row)
        {
            // Load never touches Editable, and _editable defaults to false, so without this line a
            // loaded item would report itself as not editable.
            Load(row);
            Editable = true;
        }

        /// <summary>
        /// Loads an associated data row into this object.
        /// </summary>
        /// <param name="row">the data row to load</param>
        public void Load(DataRowMobile row)
        {
            // Each cast fixes the type expected for that column: id, related_worklog_id,
            // related_billing_id and group_id are read as long, while the other numeric keys are
            // read as int or double. The key names must match the ones written in Save.
            TaskRef = (int)row["ref"];
            WorkflowId = (string)row["workflow_id"];
            DateOccured = (DateTime)row["date_occured"];
            BillableTime = (int)row["billable_time"];
            Category = (string)row["category"];
            ChargeRateExclusive = (double)row["charge_rate"];
            PurchaseName = (string)row["purchase_name"];
            PurchaseId = (int)row["purchase_id"];
            SupplierRef = (int)row["purchase_supplier_ref"];
            PurchaseExternalRef = (string)row["purchase_external_ref"];
            PurchaseSerialNo = (string)row["purchase_serial_no"];
            PurchaseQuantity = (double)row["purchase_quantity"];
            PurchaseUOM = (string)row["purchase_uom"];
            PurchaseSalePriceExclusive = (double)row["purchase_sale_price"];
            PurchaseLocationId = (int)row["purchase_location_id"];
            ChargeClient = (bool)row["charge_client"];
            DisplayOnBill = (bool)row["display_on_bill"];
            Comment = (string)row["comment"];
            WorkerUserRef = (int)row["worker_ref"];
            PurchasePurchasePriceExclusive = (double)row["purchase_purchase_price"];
            CostRateExclusive = (double)row["cost_rate"];
            PurchaseSystemSerialNo = (int)row["purchase_sys_serial_no"];
            RelatedAssetTokenId = (int)row["asset_token_id"];
            CostCenterCodeId = (int)row["cost_center_code_id"];
            // Id is read here but not set by Copy, so the row identity survives a later Copy.
            Id = (long)row["id"];
            TaxInclusive = (bool)row["tax_inclusive"];
            TaxExempt = (bool)row["tax_exempt"];
            ModifiedDate = (DateTime)row["modified_date"];
            EndTime = (DateTime)row["end_time"];
            RelatedWorklogId = (long)row["related_worklog_id"];
            WorkerGroupRef = (int)row["worker_group_ref"];
            ForceTemplatePrices = (bool)row["force_template_prices"];
            OrderRef = (int)row["order_ref"];
            QuoteRef = (int)row["quote_ref"];
            RelatedBillingId = (long)row["related_billing_id"];
            PrePaidPackageId = (int)row["pre_paid_package_id"];
            PurchaseSalePriceInclusive = (double)row["purchase_sale_price_inclusive"];
            PurchaseSaleLineTaxExclusive = (double)row["purchase_sale_tax_exclusive"];
            PurchaseSaleLineTaxInclusive = (double)row["purchase_sale_tax_inclusive"];
            ChargeRateInclusive = (double)row["charge_rate_inclusive"];
            ChargeRateLineTaxInclusive = (double)row["charge_rate_tax_inclusive"];
            ChargeRateLineTaxExclusive = (double)row["charge_rate_tax_exclusive"];
            // The property names differ from the column names here: Total comes from line_total,
            // and Discount comes from discount_percent, a percentage that DiscountMultiplier turns
            // into a factor.
            Total = (double)row["line_total"];
            Discount = (double)row["discount_percent"];
            DiscountAmount = (double)row["discount_amount"];
            GroupId = (long)row["group_id"];
            BillingCategoryId = (int)row["billing_category_id"];
            ActualBillableTime = (int)row["actual_billable_time"];
            ActualBillableTimeRecorded = (bool)row["actual_billable_time_recorded"];
        }

        /// <summary>
        /// Saves the information from this object into an associated data row.
        /// </summary>
        /// <param name="row">the data row object to save this object into</param>
        public void Save(DataRowMobile row)
        {
            // Writes the same 49 keys that Load reads, so a Save followed by a Load on the same
            // row gives back those values. InvoiceNo, IsCurrentStateBilling and the editable flag
            // are not stored in the row.
            row["ref"] = TaskRef;
            row["workflow_id"] = WorkflowId;
            row["date_occured"] = DateOccured;
            row["billable_time"] = BillableTime;
            row["category"] = Category;
            row["charge_rate"] = ChargeRateExclusive;
            row["purchase_name"] = PurchaseName;
            row["purchase_id"] = PurchaseId;
            row["purchase_supplier_ref"] = SupplierRef;
            row["purchase_external_ref"] = PurchaseExternalRef;
            row["purchase_serial_no"] = PurchaseSerialNo;
            row["purchase_quantity"] = PurchaseQuantity;
            row["purchase_uom"] = PurchaseUOM;
            row["purchase_sale_price"] = PurchaseSalePriceExclusive;
            row["purchase_location_id"] = PurchaseLocationId;
            row["charge_client"] = ChargeClient;
            row["display_on_bill"] = DisplayOnBill;
            row["comment"] = Comment;
            row["worker_ref"] = WorkerUserRef;
            row["purchase_purchase_price"] = PurchasePurchasePriceExclusive;
            row["cost_rate"] = CostRateExclusive;
            row["purchase_sys_serial_no"] = PurchaseSystemSerialNo;
            row["asset_token_id"] = RelatedAssetTokenId;
            row["cost_center_code_id"] = CostCenterCodeId;
            row["id"] = Id;
            row["tax_inclusive"] = TaxInclusive;
            row["tax_exempt"] = TaxExempt;
            row["modified_date"] = ModifiedDate;
            row["end_time"] = EndTime;
            row["related_worklog_id"] = RelatedWorklogId;
            row["worker_group_ref"] = WorkerGroupRef;
            row["force_template_prices"] = ForceTemplatePrices;
            row["order_ref"] = OrderRef;
            row["quote_ref"] = QuoteRef;
            row["related_billing_id"] = RelatedBillingId;
            row["pre_paid_package_id"] = PrePaidPackageId;
            row["purchase_sale_price_inclusive"] = PurchaseSalePriceInclusive;
            row["purchase_sale_tax_exclusive"] = PurchaseSaleLineTaxExclusive;
            row["purchase_sale_tax_inclusive"] = PurchaseSaleLineTaxInclusive;
            row["charge_rate_inclusive"] = ChargeRateInclusive;
            row["charge_rate_tax_inclusive"] = ChargeRateLineTaxInclusive;
            row["charge_rate_tax_exclusive"] = ChargeRateLineTaxExclusive;
            row["line_total"] = Total;
            row["discount_percent"] = Discount;
            row["discount_amount"] = DiscountAmount;
            row["group_id"] = GroupId;
            row["billing_category_id"] = BillingCategoryId;
            row["actual_billable_time"] = ActualBillableTime;
            row["actual_billable_time_recorded"] = ActualBillableTimeRecorded;
        }

        /// <summary>
        /// Simply copies values from the given Billing into this object.
        /// </summary>
        /// <param name="copy">the Billing to copy from</param>
        public void Copy(Billing copy)
        {
            // Copy leaves TaskRef, WorkflowId, Id, WorkerUserRef, WorkerGroupRef, ModifiedDate,
            // InvoiceNo, IsCurrentStateBilling and the editable flag as they were, so the target
            // keeps its own identity and ownership. A null argument fails on this first access.
            DateOccured = copy.DateOccured;
            BillableTime = copy.BillableTime;
            Category = copy.Category;
            ChargeRateExclusive = copy.ChargeRateExclusive;
            ChargeRateInclusive = copy.ChargeRateInclusive;
            ChargeRateLineTaxExclusive = copy.ChargeRateLineTaxExclusive;
            ChargeRateLineTaxInclusive = copy.ChargeRateLineTaxInclusive;
            PurchaseName = copy.PurchaseName;
            PurchaseId = copy.PurchaseId;
            SupplierRef = copy.SupplierRef;
            PurchaseExternalRef = copy.PurchaseExternalRef;
            PurchaseSerialNo = copy.PurchaseSerialNo;
            PurchaseQuantity = copy.PurchaseQuantity;
            PurchaseUOM = copy.PurchaseUOM;
            PurchaseSalePriceExclusive = copy.PurchaseSalePriceExclusive;
            PurchaseSalePriceInclusive = copy.PurchaseSalePriceInclusive;
            PurchaseSaleLineTaxInclusive = copy.PurchaseSaleLineTaxInclusive;
            PurchaseSaleLineTaxExclusive = copy.PurchaseSaleLineTaxExclusive;
            PurchaseLocationId = copy.PurchaseLocationId;
            ChargeClient = copy.ChargeClient;
            DisplayOnBill = copy.DisplayOnBill;
            Comment = copy.Comment;
            PurchasePurchasePriceExclusive = copy.PurchasePurchasePriceExclusive;
            CostRateExclusive = copy.CostRateExclusive;
            PurchaseSystemSerialNo = copy.PurchaseSystemSerialNo;
            RelatedAssetTokenId = copy.RelatedAssetTokenId;
            CostCenterCodeId = copy.CostCenterCodeId;
            TaxInclusive = copy.TaxInclusive;
            TaxExempt = copy.TaxExempt;
            EndTime = copy.EndTime;
            RelatedWorklogId = copy.RelatedWorklogId;
            ForceTemplatePrices = copy.ForceTemplatePrices;
            OrderRef = copy.OrderRef;
            QuoteRef = copy.QuoteRef;
            RelatedBillingId = copy.RelatedBillingId;
            PrePaidPackageId = copy.PrePaidPackageId;
            Total = copy.Total;
            Discount = copy.Discount;
            DiscountAmount = copy.DiscountAmount;
            GroupId = copy.GroupId;
            BillingCategoryId = copy.BillingCategoryId;
            ActualBillableTime = copy.ActualBillableTime;
            ActualBillableTimeRecorded = copy.ActualBillableTimeRecorded;
        }

        /// <summary>
        /// Writes a multi-line summary of the charge to the debug log under the "Billing" tag; it
        /// does not change any state.
        /// </summary>
        public void DumpDebugInfo()
        {
            // The conditional is in parentheses so that the shared trailing lines (cost centre,
            // asset, total and discounts) are appended in both branches. The == comparison is
            // case-sensitive, so only the exact Category "Purchase" shows the purchase fields, and
            // any other value shows the time fields. Minutes are divided by 60.0 to keep the
            // fraction, e.g. 90 minutes is logged as 1.5 hours, where 60 would give 1.
            Services.Log.Debug("Billing",
                $"Category: {Category}\n" +
                (Category == "Purchase" ?
                    $"Purchase Name: {PurchaseName}\n" +
                    $"Inventory Item Id: {PurchaseId}\n" +
                    $"Quantity: {PurchaseQuantity}\n" +
                    $"Price (Exclusive): {PurchaseSalePriceExclusive}\n" +
                    $"Price (Inclusive): {PurchaseSalePriceInclusive}\n" +
                    $"Line Tax (Exclusive): {PurchaseSaleLineTaxExclusive}\n" +
                    $"Line Tax (Inclusive): {PurchaseSaleLineTaxInclusive}\n" +
                    $"Cost (Exclusive): {PurchasePurchasePriceExclusive}\n"
                    : $"Start Time: {DateOccured.ToLocalTime()}\n" +
                    $"End Time: {EndTime.ToLocalTime()}\n" +
                    $"Billable Time: {BillableTime} mins ({BillableTime / 60.0} hours)\n" +
                    $"Actual Billable Time: {ActualBillableTime} mins ({ActualBillableTime / 60.0} hours)\n" +
                    $"Charge Rate (Exclusive): {ChargeRateExclusive}\n" +
                    $"Charge Rate (Inclusive): {ChargeRateInclusive}\n" +
                    $"Line Tax (Exclusive): {ChargeRateLineTaxExclusive}\n" +
                    $"Line Tax (Inclusive): {ChargeRateLineTaxInclusive}\n" +
                    $"Cost Rate (Exclusive): {CostRateExclusive}\n") +
                $"Cost Centre Code: {CostCenterCodeId}\n" +
                $"Related Asset (token id): {RelatedAssetTokenId}\n" +
                $"Total: {Total}\n" +
                $"Discount: {Discount}\n" +
                $"Discount Amount: {DiscountAmount}\n"
            );
        }

        /// <summary>
        /// Read from and written to the row's "ref" column; Copy does not change it.
        /// </summary>
        public int TaskRef
        { get; set; }

        public string WorkflowId
        { get; set; }

        public DateTime DateOccured
        { get; set; }

        /// <summary>
        /// A count of minutes, as the debug log treats it when converting to hours.
        /// </summary>
        public int BillableTime
        { get; set; }

        /// <summary>
        /// Also in minutes; it is stored separately from BillableTime, and
        /// ActualBillableTimeRecorded is persisted alongside it.
        /// </summary>
        public int ActualBillableTime
        { get; set; }

        /// <summary>
        /// Number indicating the invoice this billing belongs to.   If 0 then it has not yet been invoiced
        /// </summary>
        public int InvoiceNo
        { get; set; }

        /// <summary>
        /// The exact value "Purchase" selects the purchase branch of DumpDebugInfo; any other
        /// value, including an empty string, is logged as a time entry.
        /// </summary>
        public string Category
        { get; set; }

        /// <summary>
        /// Charge Rate (Excl. Tax)
        /// </summary>
        public double ChargeRateExclusive
        { get; set; }

        /// <summary>
        /// Charge Rate (Incl. Tax)
        /// </summary>
        public double ChargeRateInclusive
        { get; set; }

        /// <summary>
        /// Line Item Tax on Charge for a Time item
        /// </summary>
        public double ChargeRateLineTaxInclusive
        { get; set; }

        /// <summary>
        /// Line Item Tax on Charge for a Time item
        /// </summary>
        public double ChargeRateLineTaxExclusive
        { get; set; }

        public string PurchaseName
        { get; set; }

        public int PurchaseId
        { get; set; }

        public int SupplierRef
        { get; set; }

        public string PurchaseExternalRef
        { get; set; }

        public string PurchaseSerialNo
        { get; set; }

        /// <summary>
        /// A double, so fractional quantities can be kept.
        /// </summary>
        public double PurchaseQuantity
        { get; set; }

        public string PurchaseUOM
        { get; set; }

        /// <summary>
        /// Sales Price (Excl. Tax)
        /// </summary>
        public double PurchaseSalePriceExclusive
        { get; set; }

        /// <summary>
        /// Sale Price (Incl. Tax)
        /// </summary>
        public double PurchaseSalePriceInclusive
        { get; set; }

        /// <summary>
        /// Line Item Tax on Sales Price (Incl. Tax) if the charge was for a purchase item
        /// </summary>
        public double PurchaseSaleLineTaxInclusive
        { get; set; }

        /// <summary>
        /// Line Item Tax on Sales Price (incl. Tax) if the charge was for a purchase item
        /// </summary>
        public double PurchaseSaleLineTaxExclusive
        { get; set; }

        public int PurchaseLocationId
        { get; set; }

        public bool ChargeClient
        { get; set; }

        public bool DisplayOnBill
        { get; set; }

        public string Comment
        { get; set; }

        public int WorkerUserRef
        { get; set; }

        public double PurchasePurchasePriceExclusive
        { get; set; }

        /// <summary>
        /// The cost of the charge (excl. Tax)
        /// </summary>
        public double CostRateExclusive
        { get; set; }
        public int PurchaseSystemSerialNo
        { get; set; }

        public int RelatedAssetTokenId
        { get; set; }

        public int CostCenterCodeId
        { get; set; }

        /// <summary>
        /// A long, unlike most references here, which are int; the constructors start it at 0.
        /// </summary>
        public long Id
        { get; set; }

        public bool TaxInclusive
        { get; set; }

        public bool TaxExempt
        { get; set; }

        public DateTime ModifiedDate
        { get; set; }

        public DateTime EndTime
        { get; set; }

        public long RelatedWorklogId
        { get; set; }

        public int WorkerGroupRef
        { get; set; }

        public bool ForceTemplatePrices
        { get; set; }

        public int OrderRef
        { get; set; }

        public int QuoteRef
        { get; set; }

        /// <summary>
        /// Computed on every read: the lock group is queried with the current DateOccured before
        /// the stored flag is consulted.
        /// </summary>
        public bool Editable
        {
            get
            {
                // When a lock is active for the "BillingItemsOccurred" group at DateOccured, the
                // item is reported as read-only whatever _editable holds.
                if (Services.Util.IsLockGroupActive("BillingItemsOccurred", DateOccured))
                {
                    return false;
                }
                return _editable;
            }
            set
            {
                _editable = value;
            }
        }

        public int PrePaidPackageId
        { get; set; }

        public long RelatedBillingId
        { get; set; }

        public double Total
        { get; set; }

        public double Discount
        { get; set; }

        public double DiscountAmount
        { get; set; }

        /// <summary>
        /// Turns the percentage in Discount into a factor to multiply an amount by; it is read-only
        /// and has no backing state.
        /// </summary>
        public double DiscountMultiplier
        {
            get
            {
                // A zero discount returns exactly 1; the formula below would give the same value.
                if (Discount == 0)
                {
                    return 1;
                }
                // Example: Discount 15 gives 1 - 15/100 = 0.85. Discount 100 gives 0, and values
                // above 100 give a negative factor, because the input is not clamped.
                return 1 - (Discount / 100);
            }
        }

        public long GroupId
        { get; set; }

        public int BillingCategoryId
        { get; set; }

        public bool ActualBillableTimeRecorded
        { get; set; }

        /// <summary>
        /// Not set by the constructors, Load or Copy, and not written by Save, so it holds only
        /// what callers assign during the object's lifetime.
        /// </summary>
        public bool IsCurrentStateBilling
        { get; set; }

        /// <summary>
        /// The numeric values are given explicitly, so casts to and from int map Time to 0,
        /// Inventory to 1 and NonInventory to 2.
        /// </summary>
        public enum ItemType
        {
            Time = 0,
            Inventory = 1,
            NonInventory = 2
        }
    }
}
