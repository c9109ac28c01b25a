/*
 * Lets the signed-in user view and change their work availability, status text and next
 * availability change time, and shows their location on a map. The constructor fills the date and
 * time pickers, status entry and map from App.User. OnAppearing sets the switch and, through
 * RefreshMapAsync, checks location permission, shows a pin at the user's position, or puts a
 * message in place of the map. Save posts a UserAvailability record, then updates and stores
 * App.User, starts or stops background services and navigates back. The map refresh runs on a
 * worker thread and sends each view change back to the main thread.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Availability : ThemedContentPage
    {
        /// <summary>
        /// Stops a second RefreshMapAsync from running while one is in progress, for example when a
        /// resume arrives during the refresh started by OnAppearing.
        /// </summary>
        private bool _isMapRefreshing;
        /// <summary>
        /// Set only when a fresh fix arrives from App.GetGeolocationAsync, not from the cached
        /// last-known location. Save copies it into App.IsLocationAvailable.
        /// </summary>
        private bool _isLocationAvailable;
        /// <summary>
        /// Region the map is centred on. It starts as the whole globe (180 by 360 degrees) and
        /// narrows to about 0.01 degrees around the user once a position is found.
        /// </summary>
        private MapSpan _lastKnownRegion;
        /// <summary>
        /// A single pin that is moved and relabelled on each refresh. It is added to the map only
        /// when the map has no pins.
        /// </summary>
        private Pin _userPin;
        /// <summary>
        /// Stays at the default Position until a location is found. Save treats that default as no
        /// position and sends null.
        /// </summary>
        private Xamarin.Forms.Maps.Position _currentPosition;
        /// <summary>
        /// Built once and kept, so it can be put back into MapContainer after DisplayMapMessage has
        /// replaced it with a message grid.
        /// </summary>
        private DriverMap _userMap;

        /// <summary>
        /// Relies on the constructor setting BindingContext to an AvailabilityViewModel. Any other
        /// binding context would make this cast throw.
        /// </summary>
        protected AvailabilityViewModel ViewModel => (AvailabilityViewModel)BindingContext;

        public Availability()
        {
            InitializeComponent();

            BindingContext = new AvailabilityViewModel();

            // Latitude and longitude spans of 180 and 360 degrees cover the whole world, so the
            // map starts fully zoomed out before any position is known.
            _lastKnownRegion = new MapSpan(new Xamarin.Forms.Maps.Position(0.0, 0.0), 180.0, 360.0);
            _userMap = new DriverMap(_lastKnownRegion)
            {
                MapType = MapType.Street,
                IsShowingUser = false
            };
            _userPin = new Pin()
            {
                Type = PinType.Generic,
                Label = "Last Known Location"
            };

            DateTime currentDateTime = DateTime.Now;
            // The stored change time is converted to local time for the pickers. A null user or
            // null change time falls back to now.
            DateTime availabilityChangeDateTime = App.User?.NextAvailabilityChange?.ToLocalTime() ?? currentDateTime;
            // A past change time is raised to now. For example, a stored 09:00 seen at 11:30
            // counts as 11:30, so the pickers never start in the past.
            DateTime nextAvailableDateTime = availabilityChangeDateTime < currentDateTime ? currentDateTime : availabilityChangeDateTime;
            // The next full hour as a time of day: at 14:20 this gives 15:00. At hour 23 it wraps
            // to 00:00 instead of producing a 24-hour span.
            TimeSpan nextWholeHour = (currentDateTime.Hour < 23) ? TimeSpan.FromHours(currentDateTime.Hour + 1) : TimeSpan.FromHours(0);
            NextAvailableDatePicker.MinimumDate = currentDateTime.Date;
            // When the current hour is 23 and no future change is stored, the date moves forward
            // one day so that it pairs with the 00:00 time. For example, at 23:10 the pickers show
            // tomorrow at 00:00.
            NextAvailableDatePicker.Date = (nextWholeHour.Hours == 0 && nextAvailableDateTime <= currentDateTime) ? nextAvailableDateTime.AddDays(1) : nextAvailableDateTime;
            // A stored future change keeps its own time of day. Otherwise the picker shows the
            // next whole hour, so at 14:20 with no future change it shows 15:00.
            NextAvailableTimePicker.Time = (nextAvailableDateTime > currentDateTime) ? nextAvailableDateTime.TimeOfDay : nextWholeHour;
            StatusEntry.Text = App.User?.AvailabilityStatus;

            // Only iOS subscribes to resume so the map refreshes after returning from Settings,
            // where the warning taps lead. Leaving the page removes the subscription.
            if (Device.RuntimePlatform == Device.iOS)
            {
                App.Resume += OnAppResume;
            }

            // One recognizer is shared by both warning containers, so tapping either warning opens
            // the app's system settings page.
            TapGestureRecognizer warningTapGesture = new TapGestureRecognizer();
            warningTapGesture.Tapped += new EventHandler((s, e) => AppInfo.ShowSettingsUI());
            WarningWhenInUseContainer.GestureRecognizers.Add(warningTapGesture);
            WarningRestrictedContainer.GestureRecognizers.Add(warningTapGesture);
            MapContainer.Children.Add(_userMap);
        }

        /// <summary>
        /// The switch is loaded from App.User before the explanatory message is built, because the
        /// message compares the switch with the stored availability. The map refresh is awaited
        /// before the base method runs.
        /// </summary>
        protected override async void OnAppearing()
        {
            if (App.User != null)
            {
                AvailableSwitch.IsToggled = App.User.IsAvailable;
                if (!AvailableSwitch.IsToggled)
                {
                    // The explanatory message is only built here while the user is unavailable.
                    // After that, OnAvailableSwitchToggled keeps it up to date.
                    SetExplanatoryMessage();
                }

                await RefreshMapAsync();
            }
            base.OnAppearing();
        }

        /// <summary>
        /// Removes the resume handler so a page that has been left no longer refreshes its map. It
        /// also restarts background services if either one is stopped, whatever the user's
        /// availability.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            App.Resume -= OnAppResume;
            if (!App.IsSyncServiceRunning || !App.IsLocationServiceRunning)
            {
                App.StartBackgroundServices();
            }
        }

        /// <summary>
        /// Runs the whole location flow on a worker thread. Each view change is sent to the main
        /// thread, and the flag is cleared in finally so a failed refresh does not block later
        /// ones.
        /// </summary>
        private async Task RefreshMapAsync()
        {
            if (_isMapRefreshing == false)
            {
                try
                {
                    _isMapRefreshing = true;
                    _isLocationAvailable = false;
                    await Task.Run(async() =>
                    {
                        try
                        {
                            await MainThread.InvokeOnMainThreadAsync(() =>
                            {
                                // An earlier DisplayMapMessage may have replaced the map with a
                                // message grid. In that case the old settings tap and pins are
                                // removed and the map is put back before a new location is shown.
                                if (!MapContainer.Children.Contains(_userMap))
                                {
                                    MapContainer.GestureRecognizers.Clear();
                                    _userMap.Pins.Clear();
                                    MapContainer.Children.Clear();
                                    MapContainer.Children.Add(_userMap);
                                }
                            });
                            // On iOS the permission state is read from the IBackgroundService
                            // implementation. On other platforms it comes from App.HasPermission
                            // checks.
                            if (Device.RuntimePlatform == Device.iOS)
                            {
                                IBackgroundService service = DependencyService.Get<IBackgroundService>();
                                ViewModel.ShowMap = (service.IsLocationAuthorizedWhenInUse || service.IsLocationAuthorizedAlways);
                                ViewModel.ShowWarningWhenInUse = (service.IsLocationAuthorizedWhenInUse && !service.IsLocationAuthorizedAlways);
                                ViewModel.ShowWarningRestricted = (!service.IsLocationAuthorizedWhenInUse && !service.IsLocationAuthorizedAlways);
                            }
                            else
                            {
                                ViewModel.ShowWarningWhenInUse = (await App.HasPermission<Permissions.LocationWhenInUse>() && !await App.HasPermission<Permissions.LocationAlways>());
                                ViewModel.ShowWarningRestricted = (!await App.HasPermission<Permissions.LocationWhenInUse>() && !await App.HasPermission<Permissions.LocationAlways>());
                            }
                            // The map stays visible unless neither when-in-use nor always
                            // permission is granted.
                            ViewModel.ShowMap = !ViewModel.ShowWarningRestricted;

                            // Evaluation stops at the first true result. If when-in-use is already
                            // granted, no GetPermission call is made; otherwise Always is tried
                            // before WhenInUse.
                            if (await App.HasPermission<Permissions.LocationWhenInUse>() || await App.GetPermission<Permissions.LocationAlways>() || await App.GetPermission<Permissions.LocationWhenInUse>())
                            {
                                //Attempt to account for scenario in which device GPS has not warmed up yet. Try to supply
                                //last known location without waiting when GPS has not already performed warmup.
                                bool hasLastKnownLocation = false;
                                bool needLastKnownLocation = true;

                                // The cached location is used to place a pin at once, before a
                                // fresh fix from App.GetGeolocationAsync is available.
                                Xamarin.Essentials.Location lastKnownLocation = await Geolocation.GetLastKnownLocationAsync();
                                if (lastKnownLocation != null && needLastKnownLocation)
                                {
                                    needLastKnownLocation = false;
                                    hasLastKnownLocation = true;
                                    _currentPosition = new Xamarin.Forms.Maps.Position(lastKnownLocation.Latitude, lastKnownLocation.Longitude);
                                    await MainThread.InvokeOnMainThreadAsync(() =>
                                    {
                                        _userPin.Label = "Last Known Location";
                                        _userPin.Position = _currentPosition;
                                        // Pins is cleared only when the map is put back, so this
                                        // check keeps the single reused pin from being added
                                        // twice.
                                        if (_userMap.Pins?.Count == 0)
                                        {
                                            _userMap.Pins.Add(_userPin);
                                        }
                                        // A span of 0.01 degrees is about 1.1 km of latitude,
                                        // which gives a close street-level view around the
                                        // position.
                                        _lastKnownRegion = new MapSpan(_currentPosition, 0.01, 0.01);
                                        _userMap.MoveToRegion(_lastKnownRegion);
                                    });
                                    // The last-known pin stays on screen for two seconds before a
                                    // fresh fix is requested.
                                    await Task.Delay(2000);
                                }

                                // When this fix arrives, it relabels and moves the same pin,
                                // replacing the last-known position.
                                Xamarin.Essentials.Location location = await App.GetGeolocationAsync();
                                if (location != null)
                                {
                                    _isLocationAvailable = true;
                                    needLastKnownLocation = false;
                                    _currentPosition = new Xamarin.Forms.Maps.Position(location.Latitude, location.Longitude);
                                    await MainThread.InvokeOnMainThreadAsync(() =>
                                    {
                                        _userPin.Label = "Current Location";
                                        _userPin.Position = _currentPosition;
                                        if (_userMap.Pins?.Count == 0)
                                        {
                                            _userMap.Pins.Add(_userPin);
                                        }
                                        _lastKnownRegion = new MapSpan(_currentPosition, 0.01, 0.01);
                                        _userMap.MoveToRegion(_lastKnownRegion);
                                    });
                                    await Task.Delay(500);
                                }
                                else if (!hasLastKnownLocation)
                                {
                                    DisplayMapMessage("Location unavailable",
                                        "Unable to determine your current location. Ensure GPS is available, and location services are enabled for your device.");
                                }
                            }
                            else
                            {
                                DisplayMapMessage("Location unavailable",
                                    "DalraBex Mobile does not have permission to access your device's location. Tap here to enable location permissions and try again.");
                                // The tap is added after DisplayMapMessage has run, because that
                                // method clears MapContainer's recognizers before its first await.
                                await MainThread.InvokeOnMainThreadAsync(() =>
                                {
                                    TapGestureRecognizer tapGesture = new TapGestureRecognizer();
                                    tapGesture.Tapped += (s, e) => AppInfo.ShowSettingsUI();
                                    MapContainer.GestureRecognizers.Add(tapGesture);
                                });
                            }
                        }
                        catch (FeatureNotSupportedException)
                        {
                            // Each of these handlers replaces the map with a message. The next
                            // refresh puts the map back.
                            DisplayMapMessage("Location unavailable",
                                "This device does not support any GPS services used to determine your current location.");
                        }
                        catch (FeatureNotEnabledException)
                        {
                            DisplayMapMessage("Location unavailable",
                                "This device's location services are not currently enabled. Enable location services and try again.");
                        }
                        catch (PermissionException)
                        {
                            DisplayMapMessage("Location unavailable",
                                "DalraBex Mobile does not have permission to access your device's location. Tap here to enable location permissions and try again.");
                            TapGestureRecognizer tapGesture = new TapGestureRecognizer();
                            tapGesture.Tapped += (s, e) => AppInfo.ShowSettingsUI();
                            MapContainer.GestureRecognizers.Add(tapGesture);
                        }
                        catch (Exception ex)
                        {
                            // Only unexpected exceptions are sent to ErrorLog. The known location
                            // exceptions above only show a message.
                            await new ErrorLog(ex).SendAsync();
                            DisplayMapMessage("Location unavailable",
                                    "An unexpected error occurred while trying to determine your current location.");
                        }
                    });
                }
                finally
                {
                    // Runs even when the worker task throws, so a later OnAppearing or resume can
                    // refresh the map again.
                    _isMapRefreshing = false;
                }
            }
        }

        /// <summary>
        /// The recognizers are cleared at once, before any await, so a caller can safely add a
        /// settings tap right after this call returns.
        /// </summary>
        private async void DisplayMapMessage(string header, string message)
        {
            MapContainer.GestureRecognizers.Clear();
            ScalableLabel headerLabel = new ScalableLabel()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.StartAndExpand,
                FontAttributes = FontAttributes.Bold,
                Text = header
            };
            ScalableLabel label = new ScalableLabel()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Text = message
            };
            // Three columns and four rows, with 10-unit fixed edges around them. The header goes
            // in middle column row 1 and the message in row 2, giving the text padding on all
            // sides.
            Grid grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(10, GridUnitType.Absolute) },
                    new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) },
                    new ColumnDefinition { Width = new GridLength(10, GridUnitType.Absolute) },
                },
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(10, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(0, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength(10, GridUnitType.Absolute) },
                }
            };
            // Callers run on the worker thread inside RefreshMapAsync, so the grid is only
            // attached to MapContainer on the main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                grid.Children.Add(headerLabel, 1, 1);
                grid.Children.Add(label, 1, 2);
                MapContainer.Children.Clear();
                MapContainer.Children.Add(grid);
            });
        }

        /// <summary>
        /// Builds a four-part message. The first part comes from the stored availability; the
        /// others compare the switch with it. For example, stored unavailable with the switch on
        /// reads: "OFFLINE and NOT available for work. Automatic location tracking and data sync
        /// will be turned ON after tapping ‘Update My Availability’ below."
        /// </summary>
        private void SetExplanatoryMessage()
        {
            if (App.User != null)
            {
                FormattedString message = new FormattedString();
                // Base size 14 is multiplied by the app's text scaling, so a factor of 1.5 gives
                // 21.
                double messageFontSize = 14 * App.TextScalingFactor;

                // iOS uses named Helvetica faces to weight the ON/OFF word, and Android uses the
                // bold attribute. On any other platform no spans are added and an empty message is
                // assigned.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        message.Spans.Add(new Span()
                        {
                            Text = "You currently appear as" + ((App.User?.IsAvailable ?? false) ? " ONLINE and " : " OFFLINE and NOT ") + "available for work. ",
                            FontSize = messageFontSize,
                            FontFamily = "HelveticaNeue-Light"
                        });
                        message.Spans.Add(new Span()
                        {
                            Text = $"Automatic location tracking and data sync {((AvailableSwitch.IsToggled == (App.User?.IsAvailable ?? false)) ? "are currently" : "will be turned")} ",
                            FontSize = messageFontSize,
                            FontFamily = "HelveticaNeue-Light"
                        });
                        message.Spans.Add(new Span()
                        {
                            Text = (AvailableSwitch.IsToggled ? "ON" : "OFF"),
                            FontSize = messageFontSize,
                            FontFamily = "HelveticaNeue-Medium",
                            TextColor = (AvailableSwitch.IsToggled ? Color.Green : Color.Red)
                        });
                        // When the switch matches the stored value, only a full stop is added.
                        // Otherwise the sentence points the user to the update button.
                        message.Spans.Add(new Span()
                        {
                            Text = $"{((AvailableSwitch.IsToggled == (App.User?.IsAvailable ?? false)) ? "" : " after tapping \"Update My Availability\" below")}.",
                            FontSize = messageFontSize,
                            FontFamily = "HelveticaNeue-Light"
                        });
                        break;
                    case Device.Android:
                        message.Spans.Add(new Span()
                        {
                            Text = "You currently appear as" + ((App.User?.IsAvailable ?? false) ? " ONLINE and " : " OFFLINE and NOT ") + "available for work. ",
                            FontSize = messageFontSize
                        });
                        message.Spans.Add(new Span()
                        {
                            Text = $"Automatic location tracking and data sync {((AvailableSwitch.IsToggled == (App.User?.IsAvailable ?? false)) ? "are currently" : "will be turned")} ",
                            FontSize = messageFontSize
                        });
                        message.Spans.Add(new Span()
                        {
                            Text = AvailableSwitch.IsToggled ? "ON" : "OFF",
                            FontSize = messageFontSize,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = AvailableSwitch.IsToggled ? Color.Green : Color.Red,
                        });
                        message.Spans.Add(new Span()
                        {
                            Text = $"{((AvailableSwitch.IsToggled == (App.User?.IsAvailable ?? false)) ? "" : " after tapping \"Update My Availability\" below")}.",
                            FontSize = messageFontSize
                        });
                        break;
                }

                ViewModel.ExplanatoryMessage = message;
            }
        }

        /// <summary>
        /// App.User is changed only after the post succeeds. Every failure handler returns first,
        /// so a failed post leaves the local user and services unchanged. The finally block still
        /// clears Busy and hides the loading screen on those early returns.
        /// </summary>
        private async void Save()
        {
            if (App.User != null)
            {
                try
                {
                    ViewModel.Busy = true;
                    await ViewExtensions.ShowLoadingScreenAsync(this, "Updating Availability...");
                    // Each save gets a new Guid, so every change is posted as a separate record.
                    UserAvailability availability = new UserAvailability()
                    {
                        ID = Guid.NewGuid()
                    };
                    availability.UserID = App.User.ID;
                    availability.CurrentStatus = StatusEntry.Text;
                    availability.IsAvailable = AvailableSwitch.IsToggled;
                    if (_currentPosition != default(Xamarin.Forms.Maps.Position))
                    {
                        // Invariant formatting keeps a decimal point in "lat,lon" on any device
                        // culture, so the comma only separates the two numbers.
                        availability.LastStatusChangePosition = FormattableString.Invariant($"{_currentPosition.Latitude},{_currentPosition.Longitude}");
                    }
                    else
                    {
                        availability.LastStatusChangePosition = null;
                    }
                    if (NextAvailableDatePicker != null && NextAvailableTimePicker != null)
                    {
                        // Picker date plus time is local wall-clock time. It is converted to UTC
                        // for the server, and the constructor converts it back with ToLocalTime.
                        availability.NextAvailabilityChange = (NextAvailableDatePicker.Date + NextAvailableTimePicker.Time).ToUniversalTime();
                    }
                    else
                    {
                        availability.NextAvailabilityChange = DateTime.UtcNow;
                    }

                    try
                    {
                        await App.Service.TryPostObject<UserAvailability>("availability", availability, true);
                    }
                    catch (InvalidOperationException ioe)
                    {
                        // WebException derives from InvalidOperationException, so it is caught
                        // here. Its Status enum value becomes the number after "W-".
                        if (ioe is System.Net.WebException we)
                        {
                            await DisplayAlert("Save Failed", string.Format("Connection to server failed. Please check your connection and try again. (Error Code W-{0})", (int)we.Status), "OK");
                        }
                        else
                        {
                            await DisplayAlert("Save Failed", "Connection to server failed. Please check your connection and try again. (Error Code OT-10006)", "OK");
                        }
                        return;
                    }
                    catch (System.IO.IOException)
                    {
                        await DisplayAlert("Save Failed", "Connection to server failed. Please check your connection and try again. (Error Code OT-10002)", "OK");
                        return;
                    }
                    catch (RestException re)
                    {
                        // The HTTP status code of the failed response becomes the number after
                        // "H-".
                        await DisplayAlert("Save Failed", string.Format("Connection to server failed. Please check your connection and try again. (Error Code H-{0})", (int)re.Response.StatusCode), "OK");
                        return;
                    }
                    catch (System.Net.Sockets.SocketException se)
                    {
                        await DisplayAlert("Save Failed", string.Format("Connection to server failed. Please check your connection and try again. (Error Code S-{0})", se.ErrorCode), "OK");
                        return;
                    }
                    catch (System.Security.Authentication.AuthenticationException)
                    {
                        await DisplayAlert("Save Failed", "Connection to server failed. Please check your connection and try again. (Error Code OT-10003)", "OK");
                        return;
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                        await DisplayAlert("Save Failed", "Connection to server failed. Please check your connection and try again. (Error Code OT-10005)", "OK");
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        await DisplayAlert("Save Failed", "Connection to server timed out. Please check your connection and try again (Error Code OT-10007)", "OK");
                        return;
                    }
                    catch (NullReferenceException)
                    {
                        await DisplayAlert("Save Failed", "Connection to server failed. Please check your connection and try again. (Error Code OT-10008)", "OK");
                        return;
                    }
                    catch (Exception e)
                    {
                        await new ErrorLog(e, "Failed to update user availability").SendAsync();
                        await DisplayAlert("Save Failed", "Connection to server failed. Please check your connection and try again. (Error Code OT-10001)", "OK");
                        return;
                    }
                    App.User.IsAvailable = AvailableSwitch.IsToggled;
                    App.User.AvailabilityStatus = StatusEntry.Text;
                    if (NextAvailableDatePicker != null && NextAvailableTimePicker != null)
                    {
                        // Stored with the same UTC value that was just posted, so the local user
                        // matches the server record.
                        App.User.NextAvailabilityChange = (NextAvailableDatePicker.Date + NextAvailableTimePicker.Time).ToUniversalTime();
                    }
                    else
                    {
                        App.User.NextAvailabilityChange = DateTime.UtcNow;
                    }
                    await App.StorageService.UpdateUserAsync(App.User);
                    // Services are started when the user is available and either service is
                    // stopped, and stopped when the user is unavailable.
                    if ((App.User?.IsAvailable ?? false) &&
                        (!App.IsSyncServiceRunning || !App.IsLocationServiceRunning))
                    {
                        App.StartBackgroundServices();
                    }
                    else if (!(App.User?.IsAvailable ?? false) && (App.IsSyncServiceRunning || App.IsLocationServiceRunning))
                    {
                        App.StopBackgroundServices();
                    }
                    // True only when the last map refresh got a fresh fix and the user is now
                    // available.
                    App.IsLocationAvailable = (_isLocationAvailable && (App.User?.IsAvailable ?? false));
                    // The ".." route goes back to the previous page once the save has finished.
                    await Shell.Current.GoToAsync("..");
                }
                catch(Exception e)
                {
                    await new ErrorLog(e).SendAsync();
                }
                finally
                {
                    ViewModel.Busy = false;
                    await ViewExtensions.HideLoadingScreenAsync(this);
                }
            }
        }

        private async void OnAppResume(object sender, EventArgs e)
        {
            await RefreshMapAsync();
        }

        /// <summary>
        /// Rebuilds the message on each toggle, so the text shows whether the new switch position
        /// differs from the stored availability.
        /// </summary>
        private void OnAvailableSwitchToggled(object sender, EventArgs e)
        {
            SetExplanatoryMessage();
        }

        private void OnSubmitButtonClicked(object sender, EventArgs e)
        {
            // Save runs only when EventDelay.CanInvoke returns true. Save is async void and is not
            // awaited, so the click handler returns at once.
            if (EventDelay.CanInvoke())
            {
                Save();
            }
        }

        /// <summary>
        /// Removes the resume handler from App.Resume again when the page is finalized.
        /// </summary>
        ~Availability()
        {
            App.Resume -= OnAppResume;
        }
    }
}
