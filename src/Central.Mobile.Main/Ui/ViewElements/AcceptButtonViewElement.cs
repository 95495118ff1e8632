/*
 * Wraps a Button whose text comes from the behaviour on each refresh and whose clicks run the
 * behaviour's accept.
 */
using System;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // The form's accept button: the behaviour confirms through the context and dismisses the form when that succeeds.
    public class AcceptButtonViewElement : FormsViewElement<AcceptButtonViewElementBehaviour>
    {
        private readonly Button _button = new Button();

        protected override View CreateView()
        {
            _button.Clicked += async (s, e) =>
            {
                // The button is disabled during the await so a second tap cannot start another
                // accept; it is re-enabled after success or after a shown error.
                _button.IsEnabled = false;
                try
                {
                    await Behaviour.OnAcceptButtonPress();
                }
                catch (Exception ex)
                {
                    // The failure is shown with the button's text as its title.
                    await Controller.DisplayAlert(_button.Text, ex.Message, "OK");
                }
                _button.IsEnabled = true;
            };
            return _button;
        }

        protected override void RefreshViews()
        {
            _button.Text = Behaviour.GetText();
        }
    }
}
