/*
 * Shows user order pins on a map, feeding it the pin list of the app-wide main view model through
 * the map's items source. The constructor subscribes to sync completion, setting changes and
 * logout: the first two reload pins and logout clears them. UnregisterEventHandlers detaches all
 * three. Reload and clear share one busy flag, so a request that arrives while either is running
 * is dropped, not queued. Two region helpers move the camera, either to one pin or to a padded box
 * around all pins.
 */
using Microsoft.AppCenter.Crashes;
using DalraBex.Mobile.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserOrderMap : ThemedContentView
    {
        /// <summary>
        /// Read and written by both refresh and clear, so while either runs, a second call of
        /// either returns at once and does nothing.
        /// </summary>
        private bool _isRefreshingPins = false;

        protected MainViewModel ViewModel => (MainViewModel)BindingContext;

        protected List<Pin> Pins => ViewModel?.UserOrderMapPins;

        public UserOrderMap()
        {
            InitializeComponent();

            BindingContext = App.MainViewModel;

            // These subscriptions keep this view reachable from App and Login until
            // UnregisterEventHandlers removes them.
            App.SyncManager.SyncCompleted += SyncManager_SyncCompleted;
            App.SettingChanged += App_SettingChanged;
            Login.LoggedOut += OnLoggedOut;
        }

        public async Task MoveToPinAsync(Pin pin)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Shows a fixed span of 0.16 degrees of latitude and longitude centred on the pin.
                Map.MoveToRegion(new MapSpan(pin.Position, 0.16, 0.16));
            });
        }

        public async Task RefreshPinsAsync()
        {
            // Skip if currently refreshing
            if (_isRefreshingPins)
                return;

            // Refresh pins on main thread
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    _isRefreshingPins = true;

                    // Rebinds if App.MainViewModel has been replaced since construction, so Pins
                    // reads the current view model's list.
                    if (BindingContext != App.MainViewModel)
                        BindingContext = App.MainViewModel;

                    // Force an empty list otherwise the rendered map remains
                    Map.SetValue(Xamarin.Forms.Maps.Map.ItemsSourceProperty, new List<Pin>());
                    Map.SetValue(Xamarin.Forms.Maps.Map.ItemsSourceProperty, Pins);
                }
                catch (Exception ex)
                {
                    // Errors are logged instead of rethrown, and the finally block still releases
                    // the busy flag.
                    await new ErrorLog(ex, "UserOrderMap.RefreshPinsAsync failed.").SendAsync(true);
                }
                finally
                {
                    _isRefreshingPins = false;
                }
            });
        }

        public async Task ClearPinsAsync()
        {
            // Skip if currently refreshing
            if (_isRefreshingPins)
                return;

            // Clear pins on main thread
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    _isRefreshingPins = true;

                    // Clear map items and existing pins
                    Map.ClearValue(Xamarin.Forms.Maps.Map.ItemsSourceProperty);
                    // Clears pins added directly to Map.Pins as well as those that came from the
                    // items source.
                    Map.Pins.Clear();
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex, "UserOrderMap.ClearPinsAsync failed.").SendAsync(true);
                }
                finally
                {
                    _isRefreshingPins = false;
                }
            });
        }

        public async Task ResetRegionAsync()
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                var pins = ViewModel?.UserOrderMapPins;
                // A null or empty list leaves the region unchanged. Null entries count as
                // longitude and latitude 0 in the bounds below.
                if (pins?.Count > 0)
                {
                    // Calculate center point
                    var westLong = pins.Min(x => x != null ? x.Position.Longitude : 0);
                    var eastLong = pins.Max(x => x != null ? x.Position.Longitude : 0);
                    var southLat = pins.Min(x => x != null ? x.Position.Latitude : 0);
                    var northLat = pins.Max(x => x != null ? x.Position.Latitude : 0);
                    var midLong = (westLong + eastLong) / 2;
                    var midLat = (southLat + northLat) / 2;
                    // Example: pins at (lat 50.0, long 10.0) and (lat 50.1, long 10.2) give a
                    // centre of (50.05, 10.1).
                    var center = new Xamarin.Forms.Maps.Position(midLat, midLong);

                    // Calculate radius
                    var longRadius = Math.Max(Math.Abs(eastLong - westLong), 0.05);
                    var latRadius = Math.Max(Math.Abs(northLat - southLat), 0.05);

                    // Give it a bit of breathing room
                    var longPadding = longRadius * .33;
                    var latPadding = latRadius * .33;

                    // Set map region
                    Map.MoveToRegion(new MapSpan(center, latRadius + latPadding, longRadius + longPadding));
                }
            });
        }

        private async void App_SettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Only the DataFilter setting triggers a reload. All other settings are ignored.
            switch (e.Setting)
            {
                case App.Setting.DataFilter:
                    await RefreshPinsAsync();
                    break;
            }
        }

        private async void SyncManager_SyncCompleted(object sender, SyncManager.SyncCompletedEventArgs e)
        {
            // Waits two seconds before reloading. If a refresh is already running at that moment,
            // this reload is skipped.
            await Task.Delay(2000);
            await RefreshPinsAsync();
        }

        private async void OnLoggedOut(object sender, EventArgs e)
        {
            await ClearPinsAsync();
        }

        public void UnregisterEventHandlers()
        {
            App.SyncManager.SyncCompleted -= SyncManager_SyncCompleted;
            App.SettingChanged -= App_SettingChanged;
            Login.LoggedOut -= OnLoggedOut;
        }
    }
}
