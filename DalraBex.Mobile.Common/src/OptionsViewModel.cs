using System;
using System.Collections.Generic;


using DalraBex.Mobile.Common;

using Xamarin.Essentials;

using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Settings screen state, recomputed through Refresh whenever a sync starts or completes so the
    /// rebuild button tracks sync progress.
    /// </summary>
    internal class OptionsViewModel : BaseViewModel
    {
        #region Properties..

        /// <summary>
        /// With no signed-in user the toggle stays enabled; otherwise only the Any list preference
        /// lets the driver choose, and any other preference means the admin setting applies.
        /// </summary>
        public bool AllowDisplayStopsToggle => App.User == null || (App.User != null && App.User.OrderListType == Common.User.ListDisplayPreference.Any);

        public bool AllowRebuild => !App.MainViewModel.IsSynchronizing && !App.MainViewModel.IsRebuilding;

        public bool DisplayStops => App.DisplayStops;

        public bool KeepScreenOn => App.KeepScreenOn;

        /// <summary>
        /// Starts at the saved factor and takes the slider's value back (two-way), so a Refresh
        /// keeps the value not yet saved; OnDisappearing saves it.
        /// </summary>
        public double TextScalingFactor { get; set; } = App.TextScalingFactor;

        /// <summary>
        /// When the toggle is locked the label shows the admin's effective value, for example
        /// "(Enabled by admin)" when App.DisplayStops is true.
        /// </summary>
        public string DisplayStopsMessage => AllowDisplayStopsToggle ? "Display my orders as individual stops" : $"Display my orders as individual stops ({(App.DisplayStops ? "Enabled" : "Disabled")} by admin)";
        public string DisplayStopsMessageColor => AllowDisplayStopsToggle ? App.Font.Colors.Black.ToHex() : App.Font.Colors.LightGray.ToHex();

        public string DisplayTodaysOrdersMessage => "Display today's orders and stops only";

        public string KeepScreenOnMessage => "Keep screen on when viewing orders";

        /// <summary>
        /// Text and AllowRebuild read the same flags, so the button shows "Synchronizing..."
        /// exactly while it is disabled.
        /// </summary>
        public string RebuildButtonText => !AllowRebuild ? "Synchronizing..." : "Rebuild Data File";

        public string NotificationStatusText => App.NotificationService.IsRegistered ? "Successful" : "Failed";

        /// <summary>
        /// A new Command is built on every read of the property.
        /// </summary>
        public System.Windows.Input.ICommand TapCommand => new Command<string>(async (url) => await Launcher.OpenAsync(url));


        /// <summary>
        /// Taken once when the view model is created; null if MainViewModel does not exist yet.
        /// </summary>
        private Xamarin.Forms.ImageSource _NavigationProviderImageSource = App.MainViewModel?.NavigationProviderIcon;
        public Color NotificationStatusColor => App.NotificationService.IsRegistered ? App.Font.Colors.Green : App.Font.Colors.VibrantRed;

        public Xamarin.Forms.ImageSource NavigationProviderImageSource
        {
            get => this._NavigationProviderImageSource;
            set
            {
                if (this._NavigationProviderImageSource != value)
                {
                    this._NavigationProviderImageSource = value;
                    this.OnPropertyChanged(nameof(NavigationProviderImageSource));
                }
            }
        }

        /// <summary>
        /// The picker lists are built once: Refresh re-reads every binding, and a new list would
        /// reset the pickers' selection (and raise their SelectedIndexChanged).
        /// </summary>
        public List<string> AppThemes { get; } = new List<string>
        {
            "System Theme",
            "Light Theme",
            "Dark Theme"
        };

        /// <summary>
        /// Android and iOS each offer three choices, and any other platform offers only "Default".
        /// </summary>
        public List<string> NavigationProviders { get; } = Xamarin.Forms.Device.RuntimePlatform switch
        {
            Xamarin.Forms.Device.Android => new List<string> { "Default", "Google Maps", "Waze" },
            Xamarin.Forms.Device.iOS => new List<string> { "Apple Maps", "Google Maps", "Waze" },
            _ => new List<string> { "Default" }
        };

        #endregion

        #region Initializers..

        public OptionsViewModel() : base()
        {
            // App.SyncManager keeps a reference to this instance through these handlers until
            // UnregisterEventHandlers detaches them when the page closes.
            App.SyncManager.SyncStarted += new EventHandler(OnSyncStarted);
            App.SyncManager.SyncCompleted += new SyncManager.SyncCompletedEventHandler(OnSyncCompleted);
        }

        #endregion

        #region Handlers..

        private void OnSyncStarted(object sender, EventArgs e) => this.Refresh();
        private void OnSyncCompleted(object sender, SyncManager.SyncCompletedEventArgs e) => this.Refresh();

        #endregion

        #region Cleanup..

        /// <summary>
        /// Called when the Options page closes; until then App.SyncManager keeps this instance.
        /// </summary>
        public void UnregisterEventHandlers()
        {
            App.SyncManager.SyncStarted -= new EventHandler(OnSyncStarted);
            App.SyncManager.SyncCompleted -= new SyncManager.SyncCompletedEventHandler(OnSyncCompleted);
        }

        #endregion
    }
}
