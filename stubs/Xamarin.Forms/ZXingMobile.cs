// Stand-in for ZXing.Net.Mobile (ZXing.Mobile): the scanner asks the host for the code (Host question "barcode").
using System.Threading.Tasks;
using ZXing;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanner
    {
        public string TopText { get; set; }
        public string BottomText { get; set; }

        public async Task<Result> Scan()
        {
            var code = await Xamarin.Forms.Host.Ask("barcode", TopText ?? "Scan", BottomText);
            return string.IsNullOrEmpty(code) ? null : new Result(code, null, null, BarcodeFormat.QR_CODE);
        }

        public void Cancel()
        {
        }
    }
}
