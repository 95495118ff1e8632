/*
 * Each method builds a mailto, tel or geo URI and asks the device to open it.
 */
using System;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui
{
    // Hands email, phone numbers and addresses to the phone's own apps.
    public class DeviceBehaviourServices : IViewElementBehaviourServices
    {
        public void InvokeEmail(string[] addresses, string subject, string body)
        {
            // Subject and body are escaped, and null becomes empty; the addresses are joined with
            // commas and not escaped.
            Device.OpenUri(new Uri("mailto:" + string.Join(",", addresses) + "?subject=" + Uri.EscapeDataString(subject ?? "") + "&body=" + Uri.EscapeDataString(body ?? "")));
        }

        public void InvokePhone(string number)
        {
            // Spaces are removed, so "01 23 45" becomes "tel:012345".
            Device.OpenUri(new Uri("tel:" + number.Replace(" ", "")));
        }

        public void InvokeMap(string address)
        {
            Device.OpenUri(new Uri("geo:0,0?q=" + Uri.EscapeDataString(address)));
        }
    }
}
