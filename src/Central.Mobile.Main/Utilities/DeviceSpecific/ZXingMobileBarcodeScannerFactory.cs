using ZXing.Mobile;

namespace Central.Mobile.Main.Utilities.DeviceSpecific
{
    // The scanner of ZXing.Net.Mobile, as on the phone.
    public class ZXingMobileBarcodeScannerFactory : IMobileBarcodeScannerFactory
    {
        public MobileBarcodeScanner GetScanner()
        {
            return new MobileBarcodeScanner { TopText = "Scan the asset's code" };
        }
    }
}
