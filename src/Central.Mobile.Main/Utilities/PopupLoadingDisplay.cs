/*
 * Loading overlay built on Rg.Plugins.Popup; each method hops to the main thread, so it can be
 * called from background work and returns before the change appears.
 */
using System.Linq;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Central.Mobile.Main.Utilities
{
    // The loading overlay: a popup with a spinner and a line of text over the current page.
    public class PopupLoadingDisplay : PopupPage, IModalLoadingDisplay
    {
        private readonly Label _label = new Label();

        public PopupLoadingDisplay()
        {
            Title = "Loading";
            Content = new StackLayout { Children = { new ActivityIndicator { IsRunning = true }, _label } };
        }

        public void Show()
        {
            Device.BeginInvokeOnMainThread(async () => await PopupNavigation.Instance.PushAsync(this));
        }

        public void Hide()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Does nothing for an overlay that is not on the popup stack, such as one already
                // hidden.
                if (PopupNavigation.Instance.PopupStack.Contains(this))
                {
                    await PopupNavigation.Instance.RemovePageAsync(this);
                }
            });
        }

        public void SetText(string text)
        {
            Device.BeginInvokeOnMainThread(() => _label.Text = text);
        }
    }
}
