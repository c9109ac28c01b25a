/*
 * Handles the order edit page's scan and submit buttons: scanning opens the app's scanner, and
 * each result is appended to the outgoing tracking number with feedback, while submitting calls
 * Save.
 */
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace DalraBex.Mobile.Common
{
    public partial class EditOrder : ThemedContentPage, IOrderContextSingle
    {
        private async void ScanButton_OutgoingTrackingNumber_Clicked(object sender, System.EventArgs e)
        {
            await App.OpenScannerAsync(ScanPage_OutgoingTrackingNumber_OnScanResult);
        }

        private async void ScanPage_OutgoingTrackingNumber_OnScanResult(ZXing.Result result)
        {
            // The view model change and feedback run on the main thread.
            await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Separates scans with a space, so "ABC" plus scan "123" becomes "ABC 123", and an
                // empty field gets no leading space.
                if (ViewModel.OutgoingTrackingNumber.Length > 0)
                    ViewModel.OutgoingTrackingNumber += " ";

                ViewModel.OutgoingTrackingNumber += result.Text;

                App.Vibrate(500);
                App.PlaySound(App.SoundEffect.ScanPass);
            });
        }

        private void SubmitButton_Clicked(object sender, System.EventArgs e)
            => Save();
    }
}
