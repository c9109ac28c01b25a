// Stand-in for ZXing.Net.Mobile and ZXing.Net.Mobile.Forms (not served by the package registry): only the
// cross-platform members this app uses. ZXing.Result and BarcodeFormat come from the real ZXing.Net package.
// The Android entry point ZXing.Net.Mobile.Forms.Android.Platform is in stubs/Android.
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool DisableAutofocus { get; set; }
        public bool? TryHarder { get; set; }
        public bool? UseFrontCameraIfAvailable { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingDefaultOverlay : Grid
    {
        public string TopText { get; set; }
        public string BottomText { get; set; }
        public bool ShowFlashButton { get; set; }
    }

    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public ZXingScannerPage(ZXing.Mobile.MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            Options = options;
            Content = customOverlay;
        }

        public ZXing.Mobile.MobileBarcodeScanningOptions Options { get; }

        public event ScanResultDelegate OnScanResult;

        public void AutoFocus() { }

        /// <summary>The device's user scans a barcode: raises OnScanResult with it, on the calling thread.</summary>
        public void Scan(string text, BarcodeFormat format)
            => OnScanResult?.Invoke(new Result(text, null, null, format));
    }
}
