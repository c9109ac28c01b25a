using DalraBex.Mobile.Common.Logging;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// A page for viewing and changing the local application options.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Options : ThemedContentPage
    {
        /// <summary>
        /// The route to this page.
        /// </summary>
        public const string Route = "options";

        /// <summary>
        /// Initializes a new instance of the <see cref="Options"/> class.
        /// </summary>
        public Options()
        {
            // initialize the component for the current page object
            InitializeComponent();

            // declare and set the current binding context to this view model
            this.BindingContext = new OptionsViewModel();
            ApplyBindings();

            // load any local user options
            LoadSettings();

            // initialize control events
            RebuildDatabaseButton.Clicked += RebuildDatabaseButton_Clicked;
            // These handlers are attached after LoadSettings has started.
            ManageAppPermissionsButton.Clicked += ManageAppPermissionsButton_Clicked;
            TextScalingFactor.ValueChanged += OnScalingFactorChanged;
            AppThemePicker.SelectedIndexChanged += OnAppThemePickerSelectedIndexChanged;
            NavigationProviderPicker.SelectedIndexChanged += OnNavigationProviderPickerSelectedIndexChanged;
        }

        /// <summary>
        /// Runs from the constructor without being awaited, so the controls fill in after the page
        /// is built. Each region has its own try block, so a failure in the display options still
        /// lets the sync and tracking labels load.
        /// </summary>
        private async void LoadSettings()
        {
            // use the device UI thread for processing
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // display form controls
                #region Application Controls
                try
                {
                    // display the application version
                    VersionLabel.Text = "Version: " + Globals.Version;

                    // display the text scaling level
                    TextScalingLabel.Text = string.Format(format: "Text Scaling: {0}%", arg0: (App.TextScalingFactor * 100));
                    // The label's font size follows the stored scale, so it previews the current
                    // setting when the page opens.
                    TextScalingLabel.FontSize = App.Font.Sizes.Standard * App.TextScalingFactor;

                    // show stops on map
                    DisplayStopsSwitch.IsToggled = App.DisplayStops;

                    // keep tablet awake when app is running
                    KeepScreenOnSwitch.IsToggled = App.KeepScreenOn;

                    // application theme
                    switch (App.CurrentTheme)
                    {
                        // SelectedItem only takes effect if this exact string is one of the
                        // picker's items. System and any unknown theme fall back to the first
                        // item.
                        case App.Theme.Light:
                            AppThemePicker.SelectedItem = "Light Theme";
                            break;
                        case App.Theme.Dark:
                            AppThemePicker.SelectedItem = "Dark Theme";
                            break;
                        case App.Theme.System:
                        default:
                            AppThemePicker.SelectedIndex = 0;
                            break;
                    }

                    // navigation provider
                    switch (App.NavigationProvider)
                    {
                        // Default and any provider not listed here select the first picker item.
                        case App.NavigationApi.AppleMaps:
                            NavigationProviderPicker.SelectedItem = "Apple Maps";
                            break;
                        case App.NavigationApi.GoogleMaps:
                            NavigationProviderPicker.SelectedItem = "Google Maps";
                            break;
                        case App.NavigationApi.Waze:
                            NavigationProviderPicker.SelectedItem = "Waze";
                            break;
                        case App.NavigationApi.Default:
                        default:
                            NavigationProviderPicker.SelectedIndex = 0;
                            break;
                    }

                    // user options
                    if (App.User != null)
                    {
                        // navigation preference
                        switch (App.User.NavigationPreference)
                        {
                            case User.NavigationLocationPreference.Address:
                                NavigationPreferenceLabel.Text = "Try street address first, then geographic coordinates";
                                break;
                            case User.NavigationLocationPreference.Coordinates:
                                NavigationPreferenceLabel.Text = "Try geographic coordinates first, then street address";
                                break;
                            default:
                                // With no known preference, the label describes the same order as
                                // Address.
                                NavigationPreferenceLabel.Text = "Try street address first, then geographic coordinates";
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // send this error to the telemetry service for resolution
                    new ErrorLog(ex).Send();
                }
                #endregion Application Controls

                // hide / show form controls
                #region Organization Controls
                try
                {
                    // Interval labels are filled only when a user is present. Otherwise they keep
                    // their initial text.
                    if (App.User != null)
                    {
                        // synchronization active / suspended duration
                        ActiveSyncIntervalLabel.Text = (App.SyncIntervalForeground / 1000 / 60).ToString();
                        SuspendedSyncIntervalLabel.Text = (App.SyncIntervalBackground / 1000 / 60).ToString();

                        // location tracking options
                        GPSTrackingIntervalLabel.Text = (App.LocationInterval / 1000).ToString();
                        // 5000 milliseconds is shown as 5 seconds.
                        GPSTransmissionIntervalLabel.Text = (App.LocationSyncInterval / 1000).ToString();

                        #region Singular Frequency Time Units
                        // handle singular frequency times
                        if ((App.SyncIntervalForeground / 1000 / 60) == 1)
                            ActiveSyncMinutesLabel.Text = "minute";
                        // The unit label changes to the singular only when the value shown is
                        // exactly 1. Every other value keeps the unit text it already has.
                        if ((App.SyncIntervalBackground / 1000 / 60) == 1)
                            InactiveSyncMinutesLabel.Text = "minute";
                        if ((App.LocationInterval / 1000) == 1)
                            TrackingSecondsLabel.Text = "second";
                        if ((App.LocationSyncInterval / 1000) == 1)
                            TransmissionSecondsLabel.Text = "second";
                        #endregion Singular Frequency Time Units
                    }
                }
                catch (Exception ex)
                {
                    // send this error to the telemetry service for resolution
                    new ErrorLog(ex).Send();
                }
                #endregion Organization Controls
            });
        }

        /// <summary>
        /// Override base OnAppearing event
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Permissions are read each time the page appears. Returning from the system settings
            // screen therefore shows any changes made there.
            var permissions = await App.GetCurrentPermissions();
            this.PermissionsLabel.Text = permissions.ToDisplayText();
        }

        /// <summary>
        /// Override base OnDisappearing event
        /// </summary>
        protected override async void OnDisappearing()
        {
            (BindingContext as OptionsViewModel)?.UnregisterEventHandlers();
            try
            {
                // The controls are read only after this pause. The saved values are whatever the
                // switches, slider and pickers hold once it ends.
                await System.Threading.Tasks.Task.Delay(300);

                #region Persist changes
                // save how user wants to see stops picklist
                App.DisplayStops = DisplayStopsSwitch.IsToggled;

                // save how user wants to keep tablet awake
                App.KeepScreenOn = KeepScreenOnSwitch.IsToggled;

                // save font text scaling factor
                App.TextScalingFactor = TextScalingFactor.Value;

                // save navigation provider option
                switch (NavigationProviderPicker.SelectedItem as string)
                {
                    // These strings must match the picker items, the ones set in LoadSettings and
                    // the ones in the image switch. Any other text, or no selection, saves the
                    // Default provider.
                    case "Apple Maps":
                        App.NavigationProvider = App.NavigationApi.AppleMaps;
                        break;
                    case "Google Maps":
                        App.NavigationProvider = App.NavigationApi.GoogleMaps;
                        break;
                    case "Waze":
                        App.NavigationProvider = App.NavigationApi.Waze;
                        break;
                    default:
                        App.NavigationProvider = App.NavigationApi.Default;
                        break;
                }

                // save user's theme selection
                switch (AppThemePicker.SelectedItem as string)
                {
                    // Any other text, or no selection, saves the System theme. This matches index
                    // 0 being chosen for System when the page loads.
                    case "Light Theme":
                        App.CurrentTheme = App.Theme.Light;
                        break;
                    case "Dark Theme":
                        App.CurrentTheme = App.Theme.Dark;
                        break;
                    default:
                        App.CurrentTheme = App.Theme.System;
                        break;
                }
                #endregion Persist changes
            }
            catch (Exception ex)
            {
                // send this error to the telemetry service for resolution
                await new ErrorLog(ex).SendAsync();
            }
        }

        #region Form Updates
        /// <summary>
        /// Setting TextScalingFactor.Value here raises ValueChanged again. That nested call stops
        /// changing anything because a snapped value falls in its own band. For example, 0.83 snaps
        /// to 0.85 and shows "Text Scaling: 85%". Values below 0.75 or above 1.25 match no band and
        /// are left as they are.
        /// </summary>
        private async void OnScalingFactorChanged(object sender, ValueChangedEventArgs e)
        {
            try
            {
                // Adjust slider to closest snap point
                if (e.NewValue >= 0.75 && e.NewValue < 0.775)
                    TextScalingFactor.Value = 0.75;
                else if (e.NewValue >= 0.775 && e.NewValue < 0.825)
                    TextScalingFactor.Value = 0.80;
                else if (e.NewValue >= 0.825 && e.NewValue < 0.875)
                    TextScalingFactor.Value = 0.85;
                else if (e.NewValue >= 0.875 && e.NewValue < 0.925)
                    TextScalingFactor.Value = 0.90;
                else if (e.NewValue >= 0.925 && e.NewValue < 0.975)
                    TextScalingFactor.Value = 0.95;
                else if (e.NewValue >= 0.975 && e.NewValue < 1.025)
                    TextScalingFactor.Value = 1.00;
                else if (e.NewValue >= 1.025 && e.NewValue < 1.075)
                    TextScalingFactor.Value = 1.05;
                else if (e.NewValue >= 1.075 && e.NewValue < 1.125)
                    TextScalingFactor.Value = 1.10;
                else if (e.NewValue >= 1.125 && e.NewValue < 1.175)
                    TextScalingFactor.Value = 1.15;
                else if (e.NewValue >= 1.175 && e.NewValue < 1.225)
                    TextScalingFactor.Value = 1.20;
                else if (e.NewValue >= 1.225 && e.NewValue <= 1.250)
                    TextScalingFactor.Value = 1.25;

                // display updated font scaling value
                TextScalingLabel.Text = string.Format(format: "Text Scaling: {0}%", arg0: (TextScalingFactor.Value * 100));
                // The label previews the chosen scale. A standard size of 14 at 0.85 shows at
                // 11.9.
                TextScalingLabel.FontSize = App.Font.Sizes.Standard * TextScalingFactor.Value;
            }
            catch (Exception ex)
            {
                // send this error to the telemetry service for resolution
                await new ErrorLog(ex).SendAsync();
            }
        }

        /// <summary>
        /// This does nothing until the binding context is an OptionsViewModel. Popping the page
        /// raises OnDisappearing, which is where the chosen theme is saved.
        /// </summary>
        private async void OnAppThemePickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // The constructor assigns the binding context only after InitializeComponent, so
            // selection changes raised before that point are skipped.
            if (this.BindingContext is OptionsViewModel)
            {
                // close the form to allow the changes to take effect
                await ViewExtensions.TryPopAsync();
            }
        }

        private void OnNavigationProviderPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // cast the binding context to a usable object
            if (this.BindingContext is OptionsViewModel model)
            {
                // update navigation provider image
                model.NavigationProviderImageSource = (NavigationProviderPicker.SelectedItem as string) switch
                {
                    "Apple Maps" => "mapapple",
                    "Google Maps" => "mapgoogle",
                    "Waze" => "mapwaze",
                    _ => "map",
                };
            }
        }
        #endregion Form Updates

        #region Form Events
        private async void ManageAppPermissionsButton_Clicked(object sender, EventArgs e)
        {
            // ignore repeated taps in quick succession
            if (EventDelay.CanInvoke())
            {
                try
                {
                    // launch system configuration listing this app's permissions
                    AppInfo.ShowSettingsUI();
                }
                catch (Exception ex)
                {
                    // send this error to the telemetry service for resolution
                    await new ErrorLog(ex).SendAsync();

                    // The alert is shown only after the error has been sent.
                    await DisplayAlert(title: "App Permissions", message: "App settings could not be opened from DalraBex Mobile.", cancel: "OK");
                }
            }
        }

        private async void RebuildDatabaseButton_Clicked(object sender, EventArgs e)
        {
            // ignore repeated taps in quick succession
            if (EventDelay.CanInvoke())
            {
                // This cast assumes the binding context is still the OptionsViewModel set in the
                // constructor. Rebuilding is offered only when AllowRebuild is true.
                if (((OptionsViewModel)BindingContext).AllowRebuild)
                {
                    // verify user intentions
                    bool result = await this.DisplayAlert(
                        title: "Rebuild Data File",
                        message: $"This action will rebuild your local data file and re-synchronize all records.\n\nThis may take several minutes to complete.",
                        accept: "Rebuild",
                        cancel: "Cancel"
                    );

                    // Cancelling the dialog leaves the data file and cache untouched.
                    if (result)
                    {
                        // IsRebuilding is set before anything is cleared. Import stays blocked
                        // while the lists are emptied and the file is rebuilt.
                        try
                        {
                            // prevent the import process by setting this flag
                            App.IsRebuilding = true;

                            // update user on progress
                            await this.ShowLoadingScreenAsync(caption: "Rebuilding Data File...");

                            #region Reset Cache
                            // reset cache
                            App.MainViewModel.UnassignedOrders.Clear();
                            // The cached lists are emptied before the file is rebuilt, so no
                            // records from the old file stay on screen.
                            App.MainViewModel.UserOrders.Clear();
                            App.MainViewModel.UserStops.Clear();

                            // clean up images to free up some space
                            DependencyService.Get<IFileService>().CleanTempImages();
                            #endregion Reset Cache

                            // rebuild data file
                            await App.Database.RebuildAsync();

                            // re-synchronize local data file
                            await App.SynchronizeAsync(true, false, true);
                        }
                        catch (Exception ex)
                        {
                            // send this error to the telemetry service for resolution
                            await new ErrorLog(ex).SendAsync();

                            // The exception message is shown to the user after it has been sent to
                            // telemetry.
                            await this.DisplayAlert(
                                title: "Rebuild Failed",
                                message: "The local data file was not successfully rebuilt. Details: " + ex.Message,
                                cancel: "OK");
                        }
                        finally
                        {
                            // hide progress indicator
                            await this.HideLoadingScreenAsync();

                            // refresh page
                            LoadSettings();

                            // allow import process to resume
                            App.IsRebuilding = false;

                            // reload menu options
                            ((OptionsViewModel)BindingContext).Refresh();
                        }
                    }
                }
            }
        }
        #endregion Form Events
    }
}
