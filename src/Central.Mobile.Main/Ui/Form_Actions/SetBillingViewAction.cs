/*
 * Foreground form action for switching the billing view; SelectedOption stays at -1 until a caller
 * sets it.
 */
namespace Central.Mobile.Main.Ui.Form_Actions
{
    public abstract class SetBillingViewAction : FormAction
    {
        public int SelectedOption { get; set; } = -1;

        public override bool IsBackgroundTask()
        {
            return false;
        }

        public override string GetDisplayText()
        {
            return "Set Billing View";
        }
    }
}
