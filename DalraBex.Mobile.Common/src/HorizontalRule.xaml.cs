/*
 * A horizontal rule control, built on ScalableGrid, that raises property-change notifications on
 * the main thread and passes any resulting exception to ErrorLog.
 */
using DalraBex.Mobile.Common.Logging;

using System;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HorizontalRule : ScalableGrid
    {
        #region <| Constructor |>

        public HorizontalRule()
        {
            InitializeComponent();
        }

        #endregion <| Constructor |>

        #region

        protected override async void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The override is async void, so an exception here would have no caller to catch it;
            // the catch below reports it instead.
            try
            {
                if (MainThread.IsMainThread)
                {
                    base.OnPropertyChanged(propertyName);
                }
                else
                {
                    // When the change comes from a background thread, the base notification is
                    // queued onto the main thread and awaited.
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
                }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync(true);
            }
        }

        #endregion
    }
}
