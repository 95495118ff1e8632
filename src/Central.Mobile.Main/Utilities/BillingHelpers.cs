/*
 * Billing calculations for workflow tasks and inventory items. GetBillTo reads the bill-to type
 * and ref from a task's cached content and recurses up to its parent task when either is missing.
 * GetWorkerCostRate prefers a person-specific cost rate for the billing category and falls back to
 * the category's own rate. CalculateSellingPrice fetches a markup percentage from
 * Services.DataAccess. Depending on the "inventory.markupField" setting, it applies that markup
 * either to the item's selling price or to its rounded cost price, then rounds with CentralMath
 * for prices.
 */
using System;
using System.Linq;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Webservices.ContentEngine;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Utilities
{
    public static class BillingHelpers
    {
        public delegate double GetMarkupPercentageDelegate(int markupScaleId, int inventoryType);

        public static BillTo GetBillTo(IWorkflowObject task)
        {
            var billTo = new BillTo();

            IDataSetMobile contentData = task.GetCachedContentData();
            // Only the first row of the "task" table is read. The casts require bill_to_type to
            // hold a string and bill_to an int.
            if (contentData.TableHasRows("task"))
            {
                billTo.Type = (string)contentData["task"].Rows[0]["bill_to_type"];
                billTo.Ref = (int)contentData["task"].Rows[0]["bill_to"];
            }

            // A ref of 0 or a blank type triggers the parent lookup. The parent's BillTo replaces
            // both fields, even one already found, and the recursion climbs until a task has both
            // values or has no parent.
            if (billTo.Ref == 0 || string.IsNullOrWhiteSpace(billTo.Type))
            {
                IDataSetMobile parentTasks = Services.MiscDataAccess.GetParentTasks(task.GetTokenId()).GetValue();
                if (parentTasks?.TableHasRows(0) == true)
                {
                    // Only the first row of the first parent table is used, and its "tokenId" must
                    // hold an int.
                    IWorkflowObject parentTask = Services.WorkflowObjectFactory.GetNewFromTokenId((int)parentTasks.Tables[0].Rows[0]["tokenId"], task.GetWorkflow());

                    if (parentTask != null)
                        billTo = GetBillTo(parentTask);
                }
            }

            return billTo;
        }

        /// <summary>
        /// Returns 0 when the category is 0, or when neither the person nor the category list has a
        /// rate for it.
        /// </summary>
        public static double GetWorkerCostRate(int billingCategoryId, int personRef)
        {
            // No billing category assigned, cost rate can't be determined
            if (billingCategoryId == 0)
                return 0;

            IWorkflowObject person = Services.WorkflowObjectFactory.GetNewFromRef(personRef, "ContactManagement");
            if (person != null)
            {
                IDataSetMobile personData = person.GetCachedContentData();
                if (personData.TableHasRows("person_billing_cost_rate"))
                {
                    // If several person rows share the category, the first one wins.
                    var row = personData["person_billing_cost_rate"].Rows.Where(a => (int)a["billing_category_id"] == billingCategoryId);
                    if (row.Any())
                        return (double)row.First()["cost_rate"];
                }
            }

            // If no billing category set up for worker, get the cost rate from the billing category
            foreach (BillingCategories cat in Services.BillingCategories)
            {
                if (cat.Id == billingCategoryId)
                    return cat.CostRate;
            }

            return 0;
        }

        /// <summary>
        /// Zero unit sizes are treated as 1. Price 10 bought per 12 and sold per 1 gives 10 / 12 *
        /// 1 ≈ 0.8333 in decimal, then rounded for prices.
        /// </summary>
        public static double ConvertBuyingAmountToSaleAmount(double price, int buyingUnitSize, int sellingUnitSize)
        {
            if (buyingUnitSize == 0)
                buyingUnitSize = 1;

            if (sellingUnitSize == 0)
                sellingUnitSize = 1;

            return (double)CentralMath.Round((decimal)price / buyingUnitSize * sellingUnitSize, CentralMath.RoundingFor.Price);
        }

        /// <summary>
        /// Non-serialised items use LastPurchasePrice as the cost price; serialised items always
        /// throw.
        /// </summary>
        public static double CalculateSellingPrice(InventoryItem item, int markupScaleId, double gstRate, out bool isTaxInclusive, out bool isTaxExempt)
        {
            if (!item.IsSerialised)
                return CalculateSellingPrice(item, item.LastPurchasePrice, markupScaleId, gstRate, out isTaxInclusive, out isTaxExempt);

            throw new Exception("Serialized item cannot be used here.");
        }

        #region Private methods

        private static double CalculateSellingPrice(InventoryItem item, double costPrice, int markupScaleID, double gstRate, out bool isTaxInclusive, out bool isTaxExempt)
        {
            // markupKey is lowercased, so the setting matches regardless of case. useItemMarkup
            // must be text Convert.ToBoolean accepts, such as "true" or "False".
            string markupKey = Services.GlobalConfig["inventory.markupField"].ToLower();
            bool useItemMarkup = Convert.ToBoolean(Services.GlobalConfig["inventory.useItemMarkup"]);

            // Check for markup settings
            isTaxInclusive = item.SellingTaxInclusive;
            isTaxExempt = item.SellingTaxExempt;

            // Without a scale, an item type or item markup enabled, the stored SellingPrice is
            // returned unrounded.
            if (markupScaleID == 0 || item.Type == 0 || !useItemMarkup)
                return item.SellingPrice;

            decimal itemPrice = (decimal)item.SellingPrice;

            var apiResult = Services.DataAccess.GetMarkupPercentage(markupScaleID, item.Type);
            // A failed lookup counts as 0%, so no markup is applied and the rounded SellingPrice
            // is returned.
            decimal markPercentage = apiResult.HasErrors() ? 0.0M : (decimal)apiResult.GetValue();
            if (markPercentage != decimal.Zero)
            {
                if (markupKey.Equals("sellprice"))
                {
                    // Markup is added only to a positive selling price: 100 at 25% gives 125.
                    if (itemPrice > decimal.Zero)
                        itemPrice += (itemPrice / 100.0M) * markPercentage;
                }
                else if (markupKey.Equals("lastpurchaseprice") || markupKey.Equals("costprice"))
                {
                    // The price is replaced by the rounded cost plus markup: cost 80 at 25% gives
                    // 100. A cost of 0 or less keeps SellingPrice, but the tax flags below still
                    // switch.
                    decimal roundedCostPrice = (decimal)CentralMath.Round(costPrice, CentralMath.RoundingFor.Price);
                    if (roundedCostPrice > decimal.Zero)
                        itemPrice = ApplyMarkup(roundedCostPrice, markPercentage);

                    // Only non-serialised items reach this method, so these flags become the
                    // item's buying tax flags.
                    isTaxExempt = !item.IsSerialised && item.BuyingTaxExempt;
                    isTaxInclusive = !item.IsSerialised && item.BuyingTaxInclusive;
                }
            }

            return CentralMath.Round((double)itemPrice, CentralMath.RoundingFor.Price);
        }

        /// <summary>
        /// price + price / 100 * percentage: 50 with 10 gives 55, and a negative percentage lowers
        /// the price.
        /// </summary>
        public static decimal ApplyMarkup(decimal price, decimal markupPercentage)
        {
            return price + (price / 100.0M) * markupPercentage;
        }
        #endregion
    }

    /// <summary>
    /// The defaults, an empty Type and a Ref of 0, are what make GetBillTo consult the parent task.
    /// </summary>
    public class BillTo
    {
        public string Type { get; set; } = string.Empty;

        public int Ref { get; set; }
    }
}
