/*
 * Rebuilds one tappable label per visible billing item on every refresh, followed by the
 * behaviour's total and GST strings. Each label gives the category or purchase name, the quantity
 * and unit, and, when prices are shown, the unit price and line total, tax-inclusive as the
 * behaviour says. Tapping an editable line, while the form can run a PageAddBillingAction, offers
 * Edit or Remove. Remove deletes the line from the behaviour. Edit opens the add-billing form
 * preloaded with the item and writes back what it returns.
 */
using System.Linq;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Ui.Form_Actions;
using Central.Mobile.Main.Ui.Forms;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Central.Mobile.Main.Utilities;
using Xamarin.Forms;
using static Central.Mobile.Main.Utilities.CentralMath;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // The work log's billing lines (all, or only those charged to the client) and their totals; a line is tapped to edit or remove it.
    public class BillingListViewElement : FormsViewElement<BillingListViewElementBehaviour>
    {
        private readonly Label _title = new Label { FontAttributes = FontAttributes.Bold };
        private readonly StackLayout _lines = new StackLayout();
        private readonly Label _total = new Label();
        private readonly Label _gst = new Label();

        protected override View CreateView()
        {
            // the form fills the list once the element is shown
            Device.BeginInvokeOnMainThread(Context.InvalidateAndRefresh);
            return new StackLayout { Children = { _title, _lines, _total, _gst } };
        }

        protected override void RefreshViews()
        {
            _title.Text = Descriptor.Name + (Behaviour.ShowNonChargedItems ? "" : " (charged only)");
            _lines.Children.Clear();
            // The foreach variable is fresh on each pass, so each tap command holds its own item.
            foreach (var item in Behaviour.VisibleBillingItems.ToList())
            {
                var line = new Label { Text = Describe(item) };
                line.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Tapped(item)) });
                _lines.Children.Add(line);
            }
            var totals = Behaviour.GetTotalStrings();
            _total.Text = totals.TotalPrice;
            _gst.Text = totals.TotalGST;
        }

        // e.g. "Labour: 1.25 h x $95.00 = $118.75", "Air filter F7: 2 each x $54.00 = $108.00 (not charged)"
        private string Describe(Billing item)
        {
            // Purchases use their purchase unit. Other lines take the unit of a quantity-type
            // category with the same id, or else "h". When the unit is empty, TrimEnd drops the
            // trailing space.
            var unit = item.Category == "Purchase" ? item.PurchaseUOM
                : Services.BillingCategories.FirstOrDefault(c => c.Id == item.BillingCategoryId && c.IsQuantity)?.Unit ?? "h";
            var text = $"{(item.Category == "Purchase" ? item.PurchaseName : item.Category)}: {item.GetQuantityOrBillableHrs().ToString(RoundingFor.Quantity)} {unit}".TrimEnd();
            if (Behaviour.ShowPrices)
            {
                var price = item.GetSalePriceOrChargeRate(Behaviour.TaxInclusive, Behaviour.TaxInclusive, 0);
                text += $" x {price.ToString(RoundingFor.Price)} = {item.GetLineTotal(Behaviour.TaxInclusive).ToString(RoundingFor.Total)}";
            }
            // Uncharged lines read "(no charge)" if they still display on the bill, otherwise
            // "(not charged)".
            return text + (item.ChargeClient ? "" : item.DisplayOnBill ? " (no charge)" : " (not charged)");
        }

        private async void Tapped(Billing item)
        {
            var action = new PageAddBillingAction();
            var form = Context.GetForm();
            // Checked before asking, so a locked line, or a form that can't run the billing
            // action, only gets an alert.
            if (!item.Editable || !form.CanExecuteAction(action))
            {
                await Controller.DisplayAlert("Billing", "This line can't be changed.", "OK");
                return;
            }
            var answer = await Controller.DisplayActionSheet(Describe(item), "Cancel", null, "Edit", "Remove");
            if (answer == "Remove")
            {
                Behaviour.RemoveBillingItem(item.Id);
            }
            else if (answer == "Edit")
            {
                form.PreExecuteAction(action);
                // The item type comes from the line: a non-purchase is Time, a purchase with a
                // positive PurchaseId is Inventory, and any other purchase is NonInventory.
                var billingForm = action.NewForm(item.Category != "Purchase" ? Billing.ItemType.Time
                    : item.PurchaseId > 0 ? Billing.ItemType.Inventory : Billing.ItemType.NonInventory, item.DateOccured, item.BillableTime);
                billingForm.EditItem = item;
                billingForm.ItemId = item.Id;
                var edited = await PageAddBillingAction.Open(Controller, Context.GetWorkflowObject(), billingForm, "Save");
                // A null result returns with nothing updated, reported or refreshed.
                if (edited == null)
                {
                    return;
                }
                Behaviour.UpdateBillingItem(edited);
            }
            else
            {
                return;
            }
            // Reached only after Remove or a returned edit: the form is told of the change first,
            // then the context is invalidated and refreshed.
            OnValueChanged();
            Context.InvalidateAndRefresh();
        }
    }
}
