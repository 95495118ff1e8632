/*
 * Two buttons record in the behaviour whether the state being left gets a time billing line, then
 * hand the press to its OnButtonPress. Both buttons are disabled while that runs, and any
 * exception it throws is shown as an alert titled with the element's name.
 */
using System;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // Adds the time billing of the state being left, or skips it; either way the form's transition then runs.
    public class AddTimeBillingButtonViewElement : FormsViewElement<AddTimeBillingButtonViewElementBehaviour>
    {
        private readonly Button _add = new Button { Text = "Add Billing", StyleId = "AddTimeBilling" };
        private readonly Button _skip = new Button { Text = "Skip Billing", StyleId = "SkipTimeBilling" };

        protected override View CreateView()
        {
            _add.Clicked += (s, e) => Press(true);
            _skip.Clicked += (s, e) => Press(false);
            return new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _add, _skip } };
        }

        protected override void RefreshViews()
        {
        }

        private async void Press(bool add)
        {
            _add.IsEnabled = _skip.IsEnabled = false;
            try
            {
                Behaviour.AddClicked = add;
                await Behaviour.OnButtonPress();
            }
            catch (Exception e)
            {
                await Controller.DisplayAlert(Descriptor.Name, e.Message, "OK");
            }
            // Reached after success and after a shown failure, so either way the buttons can be
            // pressed again.
            _add.IsEnabled = _skip.IsEnabled = true;
        }
    }
}
