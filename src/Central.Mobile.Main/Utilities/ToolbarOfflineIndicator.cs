/*
 * Keeps a single "Offline" toolbar item on the page shown on top, moving it when that page
 * changes; all work runs on the main thread.
 */
using Xamarin.Forms;

namespace Central.Mobile.Main.Utilities
{
    // Shows "Offline" in the toolbar of the page on top while the server can't be reached.
    public class ToolbarOfflineIndicator : IOfflineIndicator
    {
        private readonly ToolbarItem _item = new ToolbarItem { Text = "Offline" };
        private Page _page;

        public void Show(bool doesFade)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Inside a NavigationPage this is the page on top, otherwise the main page itself.
                var page = (Application.Current.MainPage as NavigationPage)?.CurrentPage ?? Application.Current.MainPage;
                // A repeated Show on the same page adds nothing.
                if (page != _page)
                {
                    _page?.ToolbarItems.Remove(_item);
                    _page = page;
                    _page.ToolbarItems.Add(_item);
                }
            });
        }

        public void Hide()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                _page?.ToolbarItems.Remove(_item);
                _page = null;
            });
        }
    }
}
