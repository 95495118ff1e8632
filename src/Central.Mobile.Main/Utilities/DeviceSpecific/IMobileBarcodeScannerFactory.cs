using ZXing.Mobile;

namespace Central.Mobile.Main.Utilities.DeviceSpecific {
    /// <summary>
    /// Provides a platform-specific instance of a mobile barcode scanner.
    /// </summary>
    public interface IMobileBarcodeScannerFactory {
        /// <summary>
        /// Retrieves a platform-specific instance of a mobile barcode scanner.
        /// </summary>
        /// <returns>A mobile barcode scanner object.</returns> 
        MobileBarcodeScanner GetScanner();
    }
}
