using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.Form_Actions
{
    // Asks whether the billing list shows all lines or only those charged to the client.
    public class SheetSetBillingViewAction : SetBillingViewAction
    {
        private static readonly string[] Options = { "All Billing", "Charged Only" };

        protected override async void Execute(IViewElementContext context)
        {
            var answer = await ((Page)context).DisplayActionSheet(GetDisplayText(), "Cancel", null, Options);
            SelectedOption = System.Array.IndexOf(Options, answer);
            if (SelectedOption >= 0)
            {
                context.GetForm().FormActionCompleted(this);
            }
        }
    }
}
