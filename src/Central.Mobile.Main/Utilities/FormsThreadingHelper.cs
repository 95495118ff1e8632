/*
 * Queues actions onto the Xamarin.Forms main thread and returns without waiting for them.
 */
using System;
using Xamarin.Forms;

namespace Central.Mobile.Main.Utilities
{
    public class FormsThreadingHelper : ThreadingHelper
    {
        public override void InvokeOnUiThread(Action command)
        {
            Device.BeginInvokeOnMainThread(command);
        }
    }
}
