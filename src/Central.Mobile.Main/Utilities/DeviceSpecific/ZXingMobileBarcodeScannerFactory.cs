/*
 * Gives a new ZXing.Net.Mobile scanner on each call, prompting the user to scan the asset's code.
 */
using ZXing.Mobile;

namespace Central.Mobile.Main.Utilities.DeviceSpecific
{
    // The scanner of ZXing.Net.Mobile.
    public class ZXingMobileBarcodeScannerFactory : IMobileBarcodeScannerFactory
    {
        public MobileBarcodeScanner GetScanner()
        {
            return new MobileBarcodeScanner { TopText = "Scan the asset's code" };
        }
    }
}
