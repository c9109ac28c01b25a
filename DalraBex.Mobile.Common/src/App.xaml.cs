/*
 * Serves as the app's static hub. Settings live in Application.Properties and are mirrored into
 * static fields. SyncManager, Database, RestService, Main and MainViewModel are created lazily as
 * shared instances. The class also covers sign-in and sign-out, starting and stopping the
 * background sync and location services, runtime permissions, the barcode scanner, rating prompts,
 * push registration, alerts, toasts and vibration, plus fixed colour and font-size tables. The
 * constructor seeds missing property keys, subscribes to device and sync events and builds the
 * main page. Every setting setter persists its value and raises SettingChanged with the old and
 * new values. Many getters cast Properties entries directly, so they depend on LoadPropertiesAsync
 * having seeded those keys first.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using DalraBex.Mobile.Common.Logging;
using Plugin.StoreReview;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using static DalraBex.Mobile.Common.DataSource;
using static DalraBex.Mobile.Common.Notification;
using static DalraBex.Mobile.Common.User;
using DisplayInfo = Xamarin.Essentials.DisplayInfo;

namespace DalraBex.Mobile.Common
{
    public partial class App : Application
    {
        ///<summary>Represents a specialized navigation API.</summary>
        public enum NavigationApi
        {
            /// <summary>
            /// These numbers are persisted as ints under the NavigationProvider key and cast back
            /// in LoadPropertiesAsync, so renumbering a member changes what an already stored
            /// setting means.
            /// </summary>
            Default = 0,
            GoogleMaps = 1,
            AppleMaps = 2,
            Waze = 3,
        }

        ///<summary>Represents the current authorization status of a user account.</summary>
        public enum AuthorizationStatus
        {
            /// <summary>
            /// AuthenticateUser returns one of these. The returned member's name, via ToString, is
            /// also sent as the "result" property of the "Authenticated User" analytics event, so
            /// renaming a member changes the reported values.
            /// </summary>
            Granted,
            Denied,
            NoPermission,
            InvalidCredentials,
            Expired,
            NoConnection,
        }

        ///<summary>Represents an application sound effect.</summary>
        public enum SoundEffect
        {
            /// <summary>
            /// None is zero, so a default-initialised SoundEffect is None. PlaySound passes any
            /// value straight to UserInterfaceService.PlaySound.
            /// </summary>
            None = 0,

            ScanPass = 1001,
            ScanFail = 1002,
        }

        ///<summary>Represents an application theme preference.</summary>
        public enum Theme
        {
            /// <summary>
            /// Stored as an int under the CurrentTheme key. System means follow the operating
            /// system, and it is resolved to Light or Dark through SystemTheme and IsDarkTheme.
            /// </summary>
            System = 0,
            Light = 1,
            Dark = 2,
        }

        ///<summary>Represents an application setting value.</summary>
        public enum Setting
        {
            /// <summary>
            /// Travels in SettingChangedEventArgs so subscribers can tell which setting changed.
            /// The values are grouped by hundreds: the 100s are interface options, the 200s are
            /// service options and 400 is the data filter.
            /// </summary>
            UserInterfaceScale = 100,
            ShowRouteStops = 101,
            ShowUnassignedOrders = 102,
            ShowClockInOut = 103,
            ShowEditOrder = 104,
            ShowOrderPricing = 105,
            ShowTransfer = 106,
            AppTheme = 107,

            AutoStartLocationUpdates = 200,
            SyncIntervalForeground = 201,
            SyncIntervalBackground = 202,
            LocationSyncInterval = 203,
            LocationUpdateInterval = 204,
            KeepScreenOn = 205,
            NavigationProvider = 206,
            LocationDriverProximity = 207,

            DataFilter = 400
        }

        /// <summary>The default animation speed, in milliseconds, of animations the app plays.</summary>
        public const int DEFAULT_ANIMATION_SPEED_MS = 300;
        /// <summary>The default interval to wait before updating location (units: milliseconds).</summary>
        public const int DEFAULT_INTERVAL_LOCATION = 60000;
        /// <summary>The default interval to wait before syncing queued location updates (units: milliseconds).</summary>
        public const int DEFAULT_INTERVAL_LOCATION_SYNC = 60000;
        /// <summary>The default interval to wait before synchronizing background data requests (units: milliseconds).</summary>
        public const int DEFAULT_INTERVAL_SYNC_BACKGROUND = 60000;
        /// <summary>The default interval to wait before synchronizing foreground data requests (units: milliseconds).</summary>
        public const int DEFAULT_INTERVAL_SYNC_FOREGROUND = 60000;
        /// <summary>The default duration to display a toast.</summary>
        public const int DEFAULT_DURATION_DISPLAY_TOAST = 4000;
        /// <summary>The default delay allowed by the app to wait for UI rendering before running various platform and interface-related tasks.</summary>
        public const int DEFAULT_UI_RENDER_DELAY = 300;
        /// <summary>Interval before prompting user for a rating. (units: days)</summary>
        public const int INTERVAL_RATING_PROMPT_DAYS = 14;
        /// <summary>Interval to request device to refocus on camera device for clear focus for barcode scanner. (units: milliseconds)</summary>
        public const int INTERVAL_SCANNER_AUTO_FOCUS = 1000;
        /// <summary>The maximum attachment file size (units: Bytes). </summary>
        public const int MAX_ORDER_ATTACHMENT_SIZE_BYTES = 200 * 1024;
        public const int MAX_ORDERS_DATA_SOURCE_MERGE = 100;
        /// <summary>The maximum number of records to request from server when syncing downloads.</summary>
        public const int MAX_RECORDS_DOWNLOAD_ORDERS = 1000;
        /// <summary>The minimum time to wait, in milliseconds, to re-register app for remote notifications.</summary>
        public const int PUSH_NOTIFICATION_REGISTRATION_COOLDOWN = 120000; // every 2 minutes
        /// <summary>The default driver proximity radius, used to determine how far away the driver needs to be to confirm an order is stopped at a location.</summary>
        public const double DEFAULT_LOCATION_DRIVER_PROXIMITY = 400;
        /// <summary>The minimum factor to scale UI size on modern devices.</summary>
        public const double DEFAULT_UI_SCALING_FACTOR = 1.0;
        /// <summary>Primary value to display for any field with an empty state.</summary>
        public const string DISPLAY_TEXT_EMPTY_FIELD = "";
        /// <summary>Value to display for any field with an invalid state.</summary>
        public const string DISPLAY_TEXT_INVALID_STATE = "Unknown";
        /// <summary>Value to display for any field with a null reference.</summary>
        public const string DISPLAY_TEXT_NULL_REFERENCE = "Not Available";
        /// <summary>Display text for system theme option.</summary>
        public const string DISPLAY_TEXT_APP_THEME_SYSTEM = "System Theme";
        /// <summary>Display text for light theme option.</summary>
        public const string DISPLAY_TEXT_APP_THEME_LIGHT = "Light Theme";
        /// <summary>Display text for dark theme option.</summary>
        public const string DISPLAY_TEXT_APP_THEME_DARK = "Dark Theme";
        /// <summary>Display text for Apple Maps navigation application option.</summary>
        public const string DISPLAY_TEXT_MAP_API_APPLEMAPS = "Apple Maps";
        /// <summary>Display text for Default operating system navigation application default system option.</summary>
        public const string DISPLAY_TEXT_MAP_API_DEFAULT = "Default";
        /// <summary>Display text for Google Maps navigation application option.</summary>
        public const string DISPLAY_TEXT_MAP_API_GOOGLEMAPS = "Google Maps";
        /// <summary>Display text for Waze navigation application option.</summary>
        public const string DISPLAY_TEXT_MAP_API_WAZE = "Waze";
        /// <summary>The unique project number for cloud messaging API. Do not change!</summary>
        public const string ID_GOOGLE_API_PROJECT_NUMBER = "<GOOGLE_API_PROJECT_NUMBER>";
        /// <summary>The suffix qualifier to append to dark theme images.</summary>
        public const string SUFFIX_APP_THEME_DARK = "_dark";
        public const string NOTIFICATION_CONNECTION_STRING = "Endpoint=sb://notifications-hub.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<SHARED_ACCESS_KEY>";
        public const string NOTIFICATION_HUB_PATH = "DalraBex360";
        /// <summary>
        /// OnBatteryStateChanged compares CurrentPage with these names. "Main" is the name
        /// CurrentPage reports for the orders page, so a page listed here only keeps the screen on
        /// when the KeepScreenOn setting is also true.
        /// </summary>
        public static string[] KeepScreenOnPages { get; } = { "Main", "LocationDetail", "MarkAs", "OrderDetail", "ScanList", "SignaturePad", "UnassignedOrderList", "UserOrderList" };

        private static DateTime _lastMainPageRefresh = DateTime.UtcNow;
        /// <summary>
        /// These three snapshots are read from the device during type initialisation. The display
        /// and battery handlers compare against them and overwrite them, so an analytics event is
        /// sent only when orientation, rotation, power source or battery state really differs from
        /// the last reported value.
        /// </summary>
        private static DisplayInfo _lastDisplayInfo = DeviceDisplay.MainDisplayInfo;
        private static BatteryPowerSource _lastPowerSource = Battery.PowerSource;
        private static BatteryState _lastBatteryState = Battery.State;
        /// <summary>The easing effect to use everywhere in the app when animating a user interface.</summary>
        public static Easing DefaultAnimationEasing { get; } = Easing.CubicOut;
        /// <summary>The Geolocation Request used by the app to get the user's current location.</summary>
        public static GeolocationRequest DefaultGeolocationRequest { get; } = new GeolocationRequest(GeolocationAccuracy.Best, RestService.TimeoutMinimum);

        public static event EventHandler LocationAvailabilityChanged;
        public static event EventHandler LocationServiceStarted;
        public static event EventHandler LocationServiceStopped;
        public static event EventHandler RatingRequested;
        public static event EventHandler Resume;
        public static event EventHandler Sleep;
        public static event EventHandler Start;
        public static event EventHandler SyncServiceStarted;
        public static event EventHandler SyncServiceStopped;
        /// <summary>
        /// CurrentNotification's setter raises this only when a different, non-null notification
        /// whose Pending flag is set is assigned.
        /// </summary>
        public static event EventHandler<NotificationEventArgs> NotificationPending;
        /// <summary>
        /// The sender varies by source: null for a setting assigned on App, the User for
        /// LoadUserPermissions, the permission event's sender for OnUserPermissionChanged, and the
        /// theme event's sender for OnSystemThemeChanged. Handlers should not depend on it.
        /// </summary>
        public static event SettingChangedEventHandler SettingChanged;
        public delegate void SettingChangedEventHandler(object sender, SettingChangedEventArgs e);

        private static ZXingScannerPage ScanPage;
        private static Notification _currentNotification;
        private static DataSource.OrderFilter _CurrentOrderFilter;
        private static Main _Main;
        private static MainViewModel _MainViewModel;
        private static SyncManager _SyncManager;
        private static Database _Database;
        private static RestService _Service;
        private static Dictionary<int, string> _PendingNotifications;
        /// <summary>
        /// This cache is compared by the CurrentTheme setter and by OnSystemThemeChanged. The
        /// CurrentTheme getter reads the persisted property instead, so the two are kept equal only
        /// because every writer updates both.
        /// </summary>
        private static Theme _CurrentTheme = Theme.System;
        private static User _User;
        private static bool _IsLocationAvailable = false;
        private static bool _IsSyncServiceRunning = false;
        private static bool _IsLocationServiceRunning = false;
        private static NavigationApi _NavigationProvider = NavigationApi.Default;
        private static bool _KeepScreenOn = true;
        /// <summary>
        /// Feeds every Font.Sizes value. It is loaded from Properties in LoadPropertiesAsync and
        /// again in InitializeMainPage, with zero or an unparsable value replaced by
        /// DEFAULT_UI_SCALING_FACTOR.
        /// </summary>
        private static double _TextScalingFactor = DEFAULT_UI_SCALING_FACTOR;

        public static bool CrashReportSent { get; private set; }
        public static bool InitialRefreshCompleted { get; set; }
        public static bool InitialSyncCompleted { get; set; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when the chosen theme is Dark, or when
        /// it is System and the OS requests Dark. Example: CurrentTheme System with the OS in dark
        /// mode gives true; CurrentTheme Light gives false whatever the OS says.
        /// </summary>
        public static bool IsDarkTheme => (App.CurrentTheme == Theme.Dark || App.CurrentTheme == Theme.System && App.SystemTheme == Theme.Dark);
        public static bool IsInBackground { get; set; } = false;
        /// <summary>
        /// Needs both a loaded User and that user's own IsLoggedIn flag. AuthenticateUser sets the
        /// flag, and InitializeMainPage can restore it with the stored user.
        /// </summary>
        public static bool IsLoggedIn { get => (User != null && User.IsLoggedIn); }
        public static bool IsNetworkAvailable { get => (Connectivity.NetworkAccess == NetworkAccess.Internet || Connectivity.NetworkAccess == NetworkAccess.ConstrainedInternet); }
        public static bool IsScanning { get; set; } = false;
        /// <summary>
        /// Reading this creates the SyncManager if none exists yet, because the SyncManager
        /// property builds it lazily. The ?? false only matters if that property ever yields null.
        /// </summary>
        public static bool IsSynchronizing { get => SyncManager?.IsSynchronizing ?? false; }
        public static bool IsRebuilding { get; set; } = false;
        public static int LastSyncOrderCount { get; set; } = 0;
        /// <summary>
        /// Reports "None" when there is no Shell. The orders page, which is exactly a
        /// ThemedContentPage, is reported as "Main", and other pages by their type name. Analytics
        /// and the keep-screen-on rule both use these strings.
        /// </summary>
        public static string CurrentPage { get { return ((Shell.Current != null) ? (Shell.Current.CurrentPage?.GetType() == typeof(ThemedContentPage) ? "Main" : Shell.Current.CurrentPage?.GetType()?.Name) : "None"); } }

        public static Notification CurrentNotification
        {
            get
            {
                return _currentNotification;
            }
            set
            {
                // Reassigning the same notification does nothing, and assigning null clears it
                // without raising an event. NotificationPending is raised only when the new
                // notification's Pending flag is set.
                if (_currentNotification != value)
                {
                    _currentNotification = value;
                    if (_currentNotification != null)
                    {
                        if (_currentNotification.Pending)
                        {
                            NotificationPending?.Invoke(Current, new NotificationEventArgs(_currentNotification));
                        }
                    }
                }
            }
        }

        public static DateTime? NextRatingPromptDate
        {
            get
            {
                // The value may be stored as a DateTime (DeferRatingRequest,
                // DisableRatingRequests, LoadPropertiesAsync) or as a string (CanRequestRating).
                // Going through ToString and then TryParse accepts both, and anything unparsable
                // yields null. The indexer requires the key to have been seeded by
                // LoadPropertiesAsync.
                if (DateTime.TryParse(Current.Properties["NextRatingPromptDate"].ToString(), out var nextRequest))
                    return nextRequest;
                else return null;
            }
            set
            {
                Current.Properties["NextRatingPromptDate"] = value;
                // The save is started but not awaited, so the setter returns before the value
                // reaches storage. The other setting setters below behave the same way.
                Current.SavePropertiesAsync();
            }
        }

        public static bool IsLocationAvailable
        {
            get
            {
                return _IsLocationAvailable;
            }
            set
            {
                // The event fires only on a real transition. RefreshLocationAvailability can
                // therefore assign this repeatedly without flooding LocationAvailabilityChanged
                // subscribers.
                if (_IsLocationAvailable != value)
                {
                    _IsLocationAvailable = value;
                    LocationAvailabilityChanged?.Invoke(null, new EventArgs());
                }
            }
        }

        public static bool IsSyncServiceRunning
        {
            get
            {
                return _IsSyncServiceRunning;
            }
            private set
            {
                // This flag records what StartBackgroundServices and StopBackgroundServices last
                // did. It is not a query of the platform service, so it can differ from the
                // service's state if the service is started or stopped some other way.
                if (_IsSyncServiceRunning != value)
                {
                    _IsSyncServiceRunning = value;
                }
            }
        }

        public static bool IsLocationServiceRunning
        {
            get
            {
                return _IsLocationServiceRunning;
            }
            private set
            {
                if (_IsLocationServiceRunning != value)
                {
                    _IsLocationServiceRunning = value;
                }
            }
        }

        public static NavigationApi NavigationProvider
        {
            get
            {
                return _NavigationProvider;
            }
            set
            {
                if (_NavigationProvider != value)
                {
                    // The previous value is captured before the field is overwritten so that
                    // SettingChanged can report both values. KeepScreenOn, CurrentOrderFilter and
                    // TextScalingFactor use the same capture, store, save and notify order.
                    NavigationApi oldValue = _NavigationProvider;
                    _NavigationProvider = value;
                    Current.Properties["NavigationProvider"] = (int)value;
                    Current.SavePropertiesAsync();
                    SettingChanged?.Invoke(null, new SettingChangedEventArgs(Setting.NavigationProvider, oldValue, value));
                }
            }
        }

        public static bool KeepScreenOn
        {
            get
            {
                return _KeepScreenOn;
            }
            set
            {
                if (_KeepScreenOn != value)
                {
                    bool oldValue = _KeepScreenOn;
                    _KeepScreenOn = value;
                    Current.Properties["KeepScreenOn"] = value;
                    Current.SavePropertiesAsync();
                    SettingChanged?.Invoke(null, new SettingChangedEventArgs(Setting.KeepScreenOn, oldValue, value));
                }
            }
        }

        /// <summary>Gets or sets the current application theme.</summary>
        public static Theme CurrentTheme
        {
            get
            {
                // Reads the persisted value instead of _CurrentTheme and falls back to System when
                // Current or the key is missing. Unboxing to Theme works because both the setter
                // and LoadPropertiesAsync store the value as an int.
                if (Current != null)
                {
                    if (Current.Properties.ContainsKey("CurrentTheme"))
                    {
                        return (Theme)Current.Properties["CurrentTheme"];
                    }
                }
                return Theme.System; // otherwise, default to system
            }
            set
            {
                // Compared against the cached field, not the getter, so assigning the value
                // already cached is a no-op. Otherwise the value is stored as an int, saved
                // without waiting, and AppTheme is reported with old and new values.
                if (value != _CurrentTheme)
                {
                    var old = _CurrentTheme;
                    _CurrentTheme = value;

                    Current.Properties["CurrentTheme"] = (int)value;
                    Current.SavePropertiesAsync();

                    SettingChanged?.Invoke(null, new SettingChangedEventArgs(Setting.AppTheme, old, value));
                }
            }
        }

        /// <summary>Gets the theme currently requested by the operating system.</summary>
        public static Theme SystemTheme
        {
            get
            {
                // Only an explicit Dark request maps to Dark. Light and Unspecified both map to
                // Light.
                return Current.RequestedTheme switch
                {
                    OSAppTheme.Dark => Theme.Dark,
                    _ => Theme.Light
                };
            }
        }

        /// <summary>
        /// The flag is the presence of the key; the stored 1 is never read. Setting true adds the
        /// key and setting false removes it. Nothing is saved here, so the change is persisted by
        /// the next SavePropertiesAsync call, such as the one in LoadPropertiesAsync's finally
        /// block.
        /// </summary>
        private static bool AlwaysLocationPermissionInitialPromptAppeared
        {
            get
            {
                if (Current.Properties.ContainsKey("AlwaysLocationPermissionInitialPromptAppeared"))
                    return true;
                else
                    return false;
            }
            set
            {
                if (Current.Properties.ContainsKey("AlwaysLocationPermissionInitialPromptAppeared"))
                {
                    if (!value)
                        Current.Properties.Remove("AlwaysLocationPermissionInitialPromptAppeared");
                }
                else
                {
                    if (value)
                        Current.Properties.Add("AlwaysLocationPermissionInitialPromptAppeared", 1);
                }
            }
        }

        /// <summary>
        /// Uses the signed-in user's radius, and falls back to DEFAULT_LOCATION_DRIVER_PROXIMITY
        /// (400) when no user is loaded.
        /// </summary>
        public static double LocationDriverProximity => User?.LocationProximityRadius ?? DEFAULT_LOCATION_DRIVER_PROXIMITY;

        /// <summary>
        /// Used as the divisor in Font.Sizes. When no IUserInterfaceService is resolved it is 1.0,
        /// which leaves sizes unchanged.
        /// </summary>
        public static double SystemFontScalingFactor => UserInterfaceService?.GetFontScalingFactor() ?? DEFAULT_UI_SCALING_FACTOR;

        ///<summary>The unique application client ID associated with the current device.</summary>
        public static Guid ClientID
        {
            get
            {
                // LoadPropertiesAsync seeds a new Guid the first time it runs. The stored object
                // is turned back into a Guid through ToString and TryParse, and if parsing fails
                // TryParse leaves output as Guid.Empty. Guid.Empty is also returned when there is
                // no app, no property bag or no key.
                if (Current != null)
                {
                    if (Current.Properties != null)
                    {
                        if (Current.Properties.ContainsKey("ClientID"))
                        {
                            string clientId = (Current.Properties["ClientID"])?.ToString();
                            Guid.TryParse(clientId, out Guid output);
                            return output;
                        }
                    }
                }
                return Guid.Empty;
            }
        }

        ///<summary>Gets the current location service update interval, in milliseconds.</summary>
        public static int LocationInterval
        {
            // The user's interval is in seconds and is converted to milliseconds. When User is
            // null, null * 1000 stays null and the default is used. Example: an interval of 30
            // gives 30000; with no user the result is 60000.
            get { return User?.LocationUpdateInterval * 1000 ?? DEFAULT_INTERVAL_LOCATION; }
        }

        ///<summary>Gets the current location service sync interval, in milliseconds.</summary>
        public static int LocationSyncInterval
        {
            // Same conversion as LocationInterval: the user's seconds times 1000, or
            // DEFAULT_INTERVAL_LOCATION_SYNC (60000 ms) when no user is loaded.
            get { return User?.LocationSyncInterval * 1000 ?? DEFAULT_INTERVAL_LOCATION_SYNC; }
        }

        /// <summary>Gets the last time data was synchronized.</summary>
        public static DateTime LastSyncDate
        {
            get
            {
                // A stored DateTime.MinValue is replaced in memory with the current UTC time, but
                // it is not saved. The SyncManager's own date wins whenever it has recorded a
                // sync. Reading this creates the SyncManager if needed, and the cast throws if the
                // key was never seeded.
                if (((DateTime)Current.Properties["LastSyncDate"]) == DateTime.MinValue)
                {
                    Current.Properties["LastSyncDate"] = DateTime.UtcNow;
                }
                return (SyncManager != null && SyncManager.LastSyncDate != DateTime.MinValue ? SyncManager.LastSyncDate : (DateTime)Current.Properties["LastSyncDate"]);
            }
        }

        /// <summary>Gets or sets the last date time of a successful login.</summary>
        public static DateTime LastLoginDate
        {
            // The cast expects the DateTime seeded by LoadPropertiesAsync or written by
            // AuthenticateUser. The setter does not save, so the value is persisted by the later
            // SavePropertiesAsync in AuthenticateUser.
            get { return (DateTime)Current.Properties["LastLoginDate"]; }
            set { Current.Properties["LastLoginDate"] = value; }
        }

        /// <summary>Gets or sets the last date time of a registration attempt.</summary>
        public static DateTime LastRegistrationAttempt
        {
            // DateTime.MinValue means no registration attempt since the last unregister.
            // OnSyncCompleted relies on this, and UnregisterFromPushNotifications resets it.
            // Without an app or property bag the getter returns default(DateTime), which is also
            // MinValue.
            get { return (Current != null && Current.Properties != null) ? (DateTime)Current.Properties["LastRegistrationAttempt"] : default(DateTime); }
            set { Current.Properties["LastRegistrationAttempt"] = value; }
        }

        ///<summary>The current application user.</summary>
        public static User User
        {
            get
            {
                return _User;
            }
            private set
            {
                // Moves the PermissionChanged subscription from the old user to the new one, so
                // only the current user's permission changes reach OnUserPermissionChanged.
                // Assigning the same instance again does nothing, which avoids subscribing twice.
                if (_User != value)
                {
                    if (_User != null)
                        _User.PermissionChanged -= new PermissionChangedEventHandler(OnUserPermissionChanged);

                    _User = value;

                    if (_User != null)
                        _User.PermissionChanged += new PermissionChangedEventHandler(OnUserPermissionChanged);
                }
            }
        }

        public static Session Session { get; set; }

        public static string CompanyID { get => User?.CompanyID ?? string.Empty; }

        public static string Username { get => User?.Username ?? string.Empty; }

        public static Main Main
        {
            get
            {
                // Created on first access, so alerts and toasts routed through Main always have a
                // page to use. InitializeMainPage and RefreshMainPage replace _Main directly and
                // do not go through this setter.
                if (_Main == null)
                {
                    _Main = new Main();
                }
                return _Main;
            }
            set
            {
                if (_Main != value)
                {
                    _Main = value;
                }
            }
        }

        public static MainViewModel MainViewModel
        {
            get
            {
                // Built on first access. RevokeUserAsync clears the field on the main thread, so
                // the next reader gets a fresh view model instead of the signed-out user's state.
                if (_MainViewModel == null)
                {
                    _MainViewModel = new MainViewModel();
                }
                return _MainViewModel;
            }
            set
            {
                _MainViewModel = value;
            }
        }

        public static SyncManager SyncManager
        {
            get
            {
                // Created on first access with no setter, so one instance lasts for the process.
                // The constructor subscribes OnSyncCompleted to this instance's SyncCompleted
                // event.
                if (_SyncManager == null)
                {
                    _SyncManager = new SyncManager();
                }
                return _SyncManager;
            }
        }

        public static Database Database
        {
            get
            {
                // Created on first access and never replaced. AuthenticateUser rebuilds or repairs
                // its contents and InitializeMainPage repairs it, but the object stays the same.
                if (_Database == null)
                {
                    _Database = new Database();
                }
                return _Database;
            }
        }

        public static RestService Service
        {
            get
            {
                if (_Service == null)
                {
                    // Created on first access and never replaced. AuthenticateUser and
                    // TryUpdateAvailabilityAsync both call it.
                    _Service = new RestService();
                }
                return _Service;
            }
        }

        public static int SyncIntervalForeground
        {
            // The user's value is in seconds. Example: 120 gives 120000 ms; with no user the
            // result is DEFAULT_INTERVAL_SYNC_FOREGROUND (60000). SyncIntervalBackground below
            // works the same way.
            get { return User?.SyncIntervalForeground * 1000 ?? DEFAULT_INTERVAL_SYNC_FOREGROUND; }
        }

        public static int SyncIntervalBackground
        {
            get { return User?.SyncIntervalBackground * 1000 ?? DEFAULT_INTERVAL_SYNC_BACKGROUND; }
        }

        public static bool DisplayStops
        {
            get
            {
                // A missing key gives false. With no user, the stored choice is returned. With a
                // user, the stored choice counts only when OrderListType is Any; otherwise the
                // result is true only for RouteStops. Example: stored true with OrderListType set
                // to neither Any nor RouteStops gives false. If the stored value is not a bool,
                // the cast fails and only the user's RouteStops preference decides.
                try
                {
                    if (Current != null && Current.Properties != null && Current.Properties.ContainsKey("DisplayStops"))
                    {
                        if (User != null)
                        {
                            return User.OrderListType == ListDisplayPreference.Any ? (bool)Current.Properties["DisplayStops"] : User.OrderListType == ListDisplayPreference.RouteStops;
                        }
                        else
                        {
                            return (bool)Current.Properties["DisplayStops"];
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (InvalidCastException)
                {
                    return (User != null && User.OrderListType == ListDisplayPreference.RouteStops);
                }
            }
            set
            {
                // The old value comes from the stored entry, and an unparsable entry counts as
                // false. After saving, the effective value is read back through the getter because
                // the user's OrderListType may override the stored choice. Example: stored true
                // with OrderListType RouteStops, then set false: the entry becomes false, the
                // getter still returns true, and no event is raised.
                bool.TryParse(Current.Properties["DisplayStops"]?.ToString(), out var oldValue);
                if (oldValue != value)
                {
                    Current.Properties["DisplayStops"] = value;
                    Current.SavePropertiesAsync();

                    var newValue = DisplayStops;
                    if (oldValue != newValue)
                        SettingChanged?.Invoke(null, new SettingChangedEventArgs(Setting.ShowRouteStops, oldValue, newValue));
                }
            }
        }

        public static OrderFilter CurrentOrderFilter
        {
            get
            {
                return _CurrentOrderFilter;
            }
            set
            {
                // Persisted as its int value. LoadPropertiesAsync casts that int back, with 0 as
                // the seeded default, so the enum's numbering must stay stable.
                if (_CurrentOrderFilter != value)
                {
                    OrderFilter oldValue = _CurrentOrderFilter;
                    _CurrentOrderFilter = value;
                    Current.Properties["CurrentOrderFilter"] = ((int)value);
                    Current.SavePropertiesAsync();
                    SettingChanged?.Invoke(null, new SettingChangedEventArgs(Setting.DataFilter, oldValue, value));
                }
            }
        }

        public static double TextScalingFactor
        {
            get
            {
                return _TextScalingFactor;
            }
            set
            {
                // Persisted as a double and read back with the invariant culture. Font.Sizes
                // re-reads it on every access, so subscribers to UserInterfaceScale only need to
                // re-apply sizes.
                if (_TextScalingFactor != value)
                {
                    double oldValue = _TextScalingFactor;
                    _TextScalingFactor = value;
                    Current.Properties["TextScalingFactor"] = value;
                    Current.SavePropertiesAsync();
                    SettingChanged?.Invoke(null, new SettingChangedEventArgs(Setting.UserInterfaceScale, oldValue, value));
                }
            }
        }

        public static IBackgroundService BackgroundService
        {
            // Resolved through DependencyService on every access instead of being cached here. The
            // same applies to NotificationService, StorageService and UserInterfaceService below.
            get => DependencyService.Get<IBackgroundService>();
        }

        public static INotificationService NotificationService
        {
            get => DependencyService.Get<INotificationService>();
        }

        public static IStorageService StorageService
        {
            get => DependencyService.Get<IStorageService>();
        }

        public static IUserInterfaceService UserInterfaceService
        {
            get => DependencyService.Get<IUserInterfaceService>();
        }

        public static Dictionary<int, string> PendingNotifications
        {
            get
            {
                // Created empty on first access. Nothing in this class adds entries, so its
                // contents come from other callers.
                if (_PendingNotifications == null)
                {
                    _PendingNotifications = new Dictionary<int, string>();
                }
                return _PendingNotifications;
            }
        }

        public App()
        {
            // Not awaited. LoadPropertiesAsync has no await before its finally block, so every
            // default key is seeded and the static caches are filled before InitializeComponent
            // runs. Only the final save can finish later.
            LoadPropertiesAsync();
            InitializeComponent();
            DevExpress.XamarinForms.DataGrid.Initializer.Init();
            DevExpress.XamarinForms.Editors.Initializer.Init();

            VersionTracking.Track();

            // These handlers are subscribed once, here. Reading SyncManager creates it at this
            // point so that OnSyncCompleted is attached before any sync can run.
            Connectivity.ConnectivityChanged += OnConnectivityChanged;
            Battery.BatteryInfoChanged += OnBatteryStateChanged;
            DeviceDisplay.MainDisplayInfoChanged += OnDeviceDisplayInfoChanged;
            SyncManager.SyncCompleted += OnSyncCompleted;

            Application.Current.RequestedThemeChanged += OnSystemThemeChanged;

            // InitializeMainPage is async void, so the constructor returns before the user is
            // restored, the page is attached and the database is repaired.
            InitializeMainPage();
        }

        public static void InitAppCenter()
        {
            // Starts App Center with the Analytics and Crashes modules. The three Crashes hooks
            // then keep CrashReportSent current and attach the stored ErrorAttachmentLog text to
            // crash reports.
            AppCenter.Start("android=<APPCENTER_ANDROID_APP_SECRET>;ios=<APPCENTER_IOS_APP_SECRET>",
                 typeof(Analytics), typeof(Crashes));

            Crashes.GetErrorAttachments += OnGetErrorAttachments;
            Crashes.SendingErrorReport += OnSendingErrorReport;
            Crashes.SentErrorReport += OnSentErrorReport;
        }

        public static void InitCalendars()
        {
            GregorianCalendar gregorianCalendar = new GregorianCalendar();
            PersianCalendar persianCalendar = new PersianCalendar();
            UmAlQuraCalendar umAlQuraCalendar = new UmAlQuraCalendar();
            ThaiBuddhistCalendar thaiBuddhistCalendar = new ThaiBuddhistCalendar();
        }

        public static async void StartBackgroundServices()
        {
            // Nothing starts unless a user is loaded and marked available. If either service is
            // already running, both are stopped first, so this call acts as a restart; that is why
            // OnSleep and OnResume can call it every time.
            if (User != null && User.IsAvailable)
            {
                if (IsSyncServiceRunning || IsLocationServiceRunning)
                    StopBackgroundServices();

                if (!IsSyncServiceRunning)
                {
                    BackgroundService.StartSynchronizing();
                    IsSyncServiceRunning = true;
                    SyncServiceStarted?.Invoke(BackgroundService, new EventArgs());
                }

                if (!IsLocationServiceRunning)
                {
                    // Only checks the current status and never prompts. When-in-use is tried first
                    // and Always only as a fallback, so either grant is enough to start location
                    // updates. Without either, only syncing runs.
                    bool hasLocationPermission = await HasPermission<Permissions.LocationWhenInUse>();

                    if (!hasLocationPermission)
                        hasLocationPermission = await HasPermission<Permissions.LocationAlways>();

                    if (hasLocationPermission)
                    {
                        BackgroundService.StartLocationUpdates();
                        IsLocationServiceRunning = true;
                        LocationServiceStarted?.Invoke(BackgroundService, new EventArgs());
                    }
                }
            }
        }

        public static void StopBackgroundServices()
        {
            // Each service is stopped only if its own flag says it is running. The flag is cleared
            // before the Stopped event fires, so handlers see the service as no longer running.
            if (IsSyncServiceRunning)
            {
                BackgroundService.StopSynchronizing();
                IsSyncServiceRunning = false;
                SyncServiceStopped?.Invoke(BackgroundService, new EventArgs());
            }

            if (IsLocationServiceRunning)
            {
                BackgroundService.StopLocationUpdates();
                IsLocationServiceRunning = false;
                LocationServiceStopped?.Invoke(BackgroundService, new EventArgs());
            }
        }

        public static async Task RevokeUserAsync()
        {
            // The order matters. Stored credentials go first. Unregistering resets
            // LastRegistrationAttempt to MinValue. Services stop, and clearing User through its
            // setter detaches the permission handler. BaseUrl is removed and the removal is saved
            // before the view model is discarded.
            StorageService.DeleteCredentials();
            UnregisterFromPushNotifications();
            StopBackgroundServices();
            User = null;
            Current?.Properties?.Remove("BaseUrl");

            await Current.SavePropertiesAsync();
            // The view model is cleared on the main thread. The generic overload needs a return
            // value, so default is returned only to satisfy the signature.
            await MainThread.InvokeOnMainThreadAsync<MainViewModel>(() =>
            {
                _MainViewModel = null;
                return default(MainViewModel);
            });
        }

        public static async Task RestoreUserAsync(User user)
        {
            try
            {
                // Assigning through the property, not the field, moves the PermissionChanged
                // subscription onto the restored user.
                User = user;
            }
            catch (Exception e)
            {
                await new ErrorLog(e, "Failed to restore user from bundle").SendAsync(true);
            }
        }

        public static async Task RestoreSessionAsync(Session session)
        {
            try
            {
                // A null session is ignored, so the current Session is kept instead of being
                // cleared.
                if (session != null)
                {
                    Session = session;
                }
            }
            catch (Exception e)
            {
                await new ErrorLog(e, "Failed to restore user from bundle").SendAsync(true);
            }
        }

        public static async Task<AuthorizationStatus> ReauthenticateUser()
        {
            // Re-runs the full AuthenticateUser flow with the company, username and stored
            // password of the locally saved user, and returns whatever status that flow produces.
            var user = await StorageService.GetUserAsync();
            return await AuthenticateUser(user.CompanyID, user.Username, user.Password);
        }

        /// <summary>Requests user authentication using the given company ID, username and password.</summary>
        /// <param name="companyId">The company ID associated with the Username.</param>
        /// <param name="username">The current Username.</param>
        /// <param name="encryptedPassword">The Hash256 password for the given Username</param>
        /// <returns>
        /// Returns the resulting authorization status of the user.
        /// </returns>
        public static async Task<AuthorizationStatus> AuthenticateUser(string companyId, string username, string encryptedPassword)
        {
            // new Guid() is Guid.Empty. It stays empty if the service returns no user, and then it
            // cannot match a saved user's ID.
            Guid userId = new Guid();
            // Blank or whitespace input skips everything and returns InvalidCredentials. With no
            // network the result is NoConnection. A null user from the service falls through to
            // Denied. A user without mobile access gives NoPermission, and only the full
            // successful path gives Granted.
            if (!string.IsNullOrWhiteSpace(companyId) && !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(encryptedPassword))
            {
                if (IsNetworkAvailable)
                {
                    try
                    {
                        // User is assigned from the service before the mobile-access check. On the
                        // NoPermission path this user therefore stays loaded, and its
                        // PermissionChanged handler stays attached.
                        User = await Service.AuthenticateAsync(companyId, username, encryptedPassword, Globals.Version);

                        if (User != null)
                        {
                            userId = User.ID;
                        }

                        if (User != null)
                        {
                            if (User.AllowMobileAccess)
                            {
                                // If the locally stored user has the same ID, that instance
                                // replaces the one from the service, so locally kept state
                                // survives. The block below then overwrites its credentials and
                                // login flag.
                                var savedUser = await StorageService.GetUserAsync();
                                if (savedUser != null && savedUser.ID == userId)
                                    User = savedUser;

                                try
                                {
                                    // The last persisted company and username are compared with
                                    // the new ones using exact string equality. A different
                                    // account rebuilds the local database; the same account only
                                    // repairs it. Example: on a first sign-in the seeded CompanyID
                                    // is empty, so the database is rebuilt.
                                    string lastCompanyId = Current.Properties.ContainsKey("CompanyID") ? Current.Properties["CompanyID"]?.ToString() : string.Empty;
                                    string lastUsername = Current.Properties.ContainsKey("Username") ? Current.Properties["Username"]?.ToString() : string.Empty;

                                    if (lastCompanyId != companyId || lastUsername != username)
                                        await Database.RebuildAsync(); // reset database
                                    else
                                        await Database.RepairAsync(); // otherwise attempt to repair
                                }
                                catch (Exception e)
                                {
                                    // Each stage wraps its failure in an exception with a
                                    // stage-specific message and the original as the inner
                                    // exception. The outer bare catch rethrows these unchanged to
                                    // the caller.
                                    throw new Exception($"Failed to load properties and subscribe to availability changes: See inner exception", e);
                                }

                                try
                                {
                                    if (User != null)
                                    {
                                        // The login date and the other property writes are saved
                                        // by the awaited SavePropertiesAsync at the end of this
                                        // block. The expiration is written as a string 30 days
                                        // from now.
                                        LastLoginDate = DateTime.UtcNow;
                                        User.CompanyID = companyId.Trim();
                                        User.Username = username;
                                        User.Password = encryptedPassword;
                                        User.IsLoggedIn = true;
                                        // Credentials are saved together with the updated User, so
                                        // ReauthenticateUser and InitializeMainPage can rebuild
                                        // the session later from storage.
                                        await StorageService.SaveCredentialsAsync(username, encryptedPassword, User);
                                        Current.Properties["CompanyID"] = CompanyID;
                                        Current.Properties["Username"] = Username;
                                        Current.Properties["BaseUrl"] = User.BaseUrl;
                                        Current.Properties["Expiration"] = DateTime.UtcNow.AddDays(30).ToString();

                                        await Current.SavePropertiesAsync();
                                    }
                                    else
                                    {
                                        Analytics.TrackEvent("Authenticated User", new Dictionary<string, string>() { { "result", AuthorizationStatus.Denied.ToString() } });
                                        return AuthorizationStatus.Denied;
                                    }
                                }
                                catch (Exception e)
                                {
                                    throw new Exception($"Failed to update session properties: See inner exception", e);
                                }

                                try
                                {
                                    // The session is loaded from the database after the rebuild or
                                    // repair above, so it reflects the database's state after
                                    // sign-in.
                                    Session = await Database.GetCurrentSessionAsync();
                                }
                                catch (Exception e)
                                {
                                    throw new Exception($"Failed to get current session: See inner exception", e);
                                }

                                try
                                {
                                    // Defer rating requests if the app recently crashed...
                                    if (await Crashes.HasCrashedInLastSessionAsync())
                                    {
                                        // After a crash in the previous run, the rating prompt is
                                        // pushed back INTERVAL_RATING_PROMPT_DAYS (14) days from
                                        // now.
                                        DeferRatingRequest(INTERVAL_RATING_PROMPT_DAYS);
                                    }
                                }
                                catch (Exception e)
                                {
                                    throw new Exception($"Failed to reset rating request: See inner exception", e);
                                }

                                try
                                {
                                    // Register for push notifications...
                                    if (!NotificationService.IsRegistered)
                                    {
                                        // Registration is attempted only when the service reports
                                        // it is not registered. RegisterForPushNotifications then
                                        // applies its own retry cooldown.
                                        RegisterForPushNotifications();
                                    }
                                }
                                catch (Exception e)
                                {
                                    throw new Exception($"Failed to subscribe for notifications: See inner exception", e);
                                }

                                try
                                {
                                    // Tells every subscriber about the user's values through
                                    // SettingChanged. The remove-then-add pair makes sure
                                    // OnUserAvailabilityChanged is attached exactly once, even
                                    // when the same User object signs in again.
                                    LoadUserPermissions();

                                    if (User != null)
                                    {
                                        User.AvailabilityChanged -= OnUserAvailabilityChanged;
                                        User.AvailabilityChanged += OnUserAvailabilityChanged;
                                    }
                                }
                                catch (Exception e)
                                {
                                    throw new Exception($"Failed to load properties and subscribe to availability changes: See inner exception", e);
                                }

                                try
                                {
                                    // Start or restart background services...
                                    StartBackgroundServices();
                                }
                                catch (Exception e)
                                {
                                    throw new Exception($"Failed to start background services and request initial sync: See inner exception", e);
                                }
                            }
                            else
                            {
                                Analytics.TrackEvent("Authenticated User", new Dictionary<string, string>() { { "result", AuthorizationStatus.NoPermission.ToString() } });
                                return AuthorizationStatus.NoPermission;
                            }

                            Analytics.TrackEvent("Authenticated User", new Dictionary<string, string>() { { "result", AuthorizationStatus.Granted.ToString() } });
                            return AuthorizationStatus.Granted;
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
                else
                {
                    Analytics.TrackEvent("Authenticated User", new Dictionary<string, string>() { { "result", AuthorizationStatus.NoConnection.ToString() } });
                    return AuthorizationStatus.NoConnection;
                }

                // Reached only when the service returned no user.
                Analytics.TrackEvent("Authenticated User", new Dictionary<string, string>() { { "result", AuthorizationStatus.Denied.ToString() } });
                return AuthorizationStatus.Denied;
            }

            Analytics.TrackEvent("Authenticated User", new Dictionary<string, string>() { { "result", AuthorizationStatus.InvalidCredentials.ToString() } });
            return AuthorizationStatus.InvalidCredentials;
        }

        /// <summary>
        /// Fire-and-forget on the thread pool: the caller gets no result and does not observe
        /// exceptions. Use SynchronizeAsync to await the SyncResult. By default both directions run
        /// and the cooldown is ignored.
        /// </summary>
        public static void RequestSynchronization(bool download = true, bool upload = true, bool ignoreCooldown = true) => Task.Run(async () => await SyncManager.TrySynchronize(download, upload, ignoreCooldown));

        public static async Task<SyncManager.SyncResult> SynchronizeAsync(bool download = true, bool upload = true, bool ignoreCooldown = true)
        {
            return await SyncManager.TrySynchronize(download, upload, ignoreCooldown);
        }

        /// <summary>Gets a value indicating whether the app has a particular permission.</summary>
        /// <typeparam name="T">The type of permission.</typeparam>
        /// <returns>Returns true if the permission currently has permission.</returns>
        public static async Task<bool> HasPermission<T>() where T : Permissions.BasePermission, new()
        {
            // Only Granted counts. Denied, Restricted, Limited and Unknown all return false.
            return (await Permissions.CheckStatusAsync<T>() == PermissionStatus.Granted);
        }

        /// <summary>Gets a value indicating whether the app has a particular permission, otherwise it attempts to request permission if necessary.</summary>
        /// <typeparam name="T">The type of permission.</typeparam>
        /// <returns>Returns true if the app has the permission or if it attempts to request it and is granted.</returns>
        public static async Task<bool> GetPermission<T>() where T : Permissions.BasePermission, new()
        {
            bool result = false;

            try
            {
                // While the app is in the background nothing is checked or requested, so the
                // method returns false without prompting. Any exception is logged and also gives
                // false.
                if (!IsInBackground)
                {
                    result = await HasPermission<T>();

                    if (!result)
                    {
                        Analytics.TrackEvent("Permission Requested", new Dictionary<string, string>() { { "type", typeof(T).Name } });

                        if (Device.RuntimePlatform == Device.Android)
                        {
                            if (typeof(T) == typeof(Permissions.LocationAlways))
                            {
                                // On Android, before the first Always-location request, a one-time
                                // explanatory alert is shown. The flag is set only after the user
                                // dismisses it, so an interrupted alert will be shown again.
                                if (!AlwaysLocationPermissionInitialPromptAppeared)
                                {
                                    await MainThread.InvokeOnMainThreadAsync(async () =>
                                    {
                                        await Main.DisplayAlert("DalraBex Mobile", $"DalraBex needs permission to access your location.\n\nThis app collects location data to enable dispatchers to stay informed of your location and availability, even when the app is closed or not in use.", "OK");
                                        AlwaysLocationPermissionInitialPromptAppeared = true;
                                    });
                                }
                            }
                        }

                        // The system permission request runs on the main thread, and only a
                        // Granted answer counts as success.
                        result = await MainThread.InvokeOnMainThreadAsync(async () => await Permissions.RequestAsync<T>() == PermissionStatus.Granted);
                    }
                }
            }
            catch (Exception e)
            {
                await new ErrorLog(e).SendAsync(true);
            }
            return result;
        }

        public static async Task<Permissions.BasePermission[]> GetCurrentPermissions()
        {
            // Collects instances of the permissions currently granted: location and camera on
            // every platform, storage on Android and photos on iOS. The result is sorted by type
            // name so the order is stable. Example: Android with Camera and LocationWhenInUse
            // granted returns [Camera, LocationWhenInUse].
            List<Permissions.BasePermission> result = new List<Permissions.BasePermission>();

            if (await HasPermission<Permissions.LocationAlways>())
                result.Add(new Permissions.LocationAlways());

            if (await HasPermission<Permissions.LocationWhenInUse>())
                result.Add(new Permissions.LocationWhenInUse());

            if (await HasPermission<Permissions.Camera>())
                result.Add(new Permissions.Camera());

            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    {
                        if (await HasPermission<Permissions.StorageRead>())
                            result.Add(new Permissions.StorageRead());

                        if (await HasPermission<Permissions.StorageWrite>())
                            result.Add(new Permissions.StorageWrite());
                        break;
                    }
                case Device.iOS:
                    {
                        if (await HasPermission<Permissions.Photos>())
                            result.Add(new Permissions.Photos());
                        break;
                    }
            }

            return result.OrderBy(x => x.GetType().Name).ToArray();
        }

        ///<summary>Reinitializes the app's main page and refreshes the application properties.</summary>
        public static async void InitializeMainPage()
        {
            // On the main thread this restores the text scale, marks the app as foreground,
            // reloads the stored user through the User setter, and builds a new view model and
            // page. A stored scale of zero or an unparsable value falls back to 1.0. The awaited
            // task completes once this main-thread work is done.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                #region session load
                if (!Current.Properties.ContainsKey("TextScalingFactor"))
                    Current.Properties.Add("TextScalingFactor", DEFAULT_UI_SCALING_FACTOR);

                double.TryParse(Current.Properties["TextScalingFactor"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double scalingFactor);

                // Try to read from session and correct if necessary...
                _TextScalingFactor = (scalingFactor != default(double)) ? scalingFactor : DEFAULT_UI_SCALING_FACTOR;
                IsInBackground = false;
                User = await StorageService.GetUserAsync();
                _MainViewModel = new MainViewModel();

                // The old page's handlers are detached before it is replaced, so the discarded
                // page stops reacting to app and view events.
                if (_Main != null)
                {
                    // Remove resume/pause handlers in case this is being called while the app is running...
                    _Main.UnregisterEventHandlers();
                    _Main.UnregisterViewEventHandlers();
                }

                _Main = new Main();
                Current.MainPage = _Main;
                #endregion
            })
            ?.ContinueWith(async x =>
            {
                // This continuation runs after the main-thread work whether or not that work
                // faulted. Because the lambda is async, the outer await only waits until the
                // repair starts, so the database repair and session load can finish after
                // InitializeMainPage returns.
                await Database.RepairAsync();
                Session = await Database.GetCurrentSessionAsync();
            });
        }

        ///<summary>Reinitializes the app's main page while retaining the status of the app's foreground/background cycle and location updates.</summary>
        public static async void RefreshMainPage()
        {
            // Rebuilds only the page and keeps User, MainViewModel and IsInBackground. A new page
            // starts unfiltered, so the stored filter is applied again, and a sync is requested so
            // the list is filled. OnSystemThemeChanged relies on this to re-read theme-dependent
            // colours.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (_Main != null)
                {
                    // Remove resume/pause handlers in case this is being called while the app is running...
                    _Main.UnregisterEventHandlers();
                    _Main.UnregisterViewEventHandlers();
                }

                _Main = new Main();
                Current.MainPage = _Main;

                // reapply base filter as new list will have reset
                _Main.ApplyFilter(CurrentOrderFilter);

                RequestSynchronization();
            });
        }

        ///<summary>Loads the current user's properties.</summary>
        private static async Task LoadPropertiesAsync()
        {
            // Works in two phases. The first seeds a default only for keys that are missing and
            // never overwrites a stored value. The second copies stored values into the static
            // caches. The finally block saves in every case, so seeded defaults and the
            // MapProvider conversion are kept even if a step throws.
            try
            {
                #region save
                if (!Current.Properties.ContainsKey("Expiration"))
                    Current.Properties.Add("Expiration", DateTime.UtcNow.AddDays(30));

                if (!Current.Properties.ContainsKey("FixVersion"))
                    Current.Properties.Add("FixVersion", Globals.Version);

                if (!Current.Properties.ContainsKey("ClientID"))
                    Current.Properties.Add("ClientID", Guid.NewGuid());

                if (!Current.Properties.ContainsKey("CompanyID"))
                    Current.Properties.Add("CompanyID", string.Empty);

                if (!Current.Properties.ContainsKey("CurrentTheme"))
                    Current.Properties.Add("CurrentTheme", (int)Theme.System);

                if (!Current.Properties.ContainsKey("DisplayStops"))
                    Current.Properties.Add("DisplayStops", true);

                if (!Current.Properties.ContainsKey("KeepScreenOn"))
                    Current.Properties.Add("KeepScreenOn", true);

                if (!Current.Properties.ContainsKey("LastLoginDate"))
                    Current.Properties.Add("LastLoginDate", DateTime.MinValue);

                if (!Current.Properties.ContainsKey("LastRegistrationAttempt"))
                    Current.Properties.Add("LastRegistrationAttempt", DateTime.MinValue);

                if (!Current.Properties.ContainsKey("LastSyncDate"))
                    Current.Properties.Add("LastSyncDate", DateTime.UtcNow);

                if (!Current.Properties.ContainsKey("CurrentOrderFilter"))
                    Current.Properties.Add("CurrentOrderFilter", 0);

                if (!Current.Properties.ContainsKey("NextRatingPromptDate"))
                    Current.Properties.Add("NextRatingPromptDate", DateTime.UtcNow.AddDays(INTERVAL_RATING_PROMPT_DAYS));

                if (!Current.Properties.ContainsKey("TextScalingFactor"))
                    Current.Properties.Add("TextScalingFactor", DEFAULT_UI_SCALING_FACTOR);

                // Username is an empty string when no user is loaded, which is always the case
                // during the constructor's call.
                if (!Current.Properties.ContainsKey("Username"))
                    Current.Properties.Add("Username", Username);

                if (!Current.Properties.ContainsKey("NavigationProvider"))
                    Current.Properties.Add("NavigationProvider", (int)NavigationApi.Default);

                if (!Current.Properties.ContainsKey("ErrorAttachmentLog"))
                    Current.Properties.Add("ErrorAttachmentLog", string.Empty);

                if (!Current.Properties.ContainsKey("BaseUrl"))
                    Current.Properties.Add("BaseUrl", string.Empty);

                if (!Current.Properties.ContainsKey(ActivityLog.KEY_LOG_LAST_COMPANY_ID))
                    Current.Properties.Add(ActivityLog.KEY_LOG_LAST_COMPANY_ID, string.Empty);

                if (!Current.Properties.ContainsKey(ActivityLog.KEY_LOG_LAST_USER_FULL_NAME))
                    Current.Properties.Add(ActivityLog.KEY_LOG_LAST_USER_FULL_NAME, string.Empty);

                if (!Current.Properties.ContainsKey(ActivityLog.KEY_LOG_LAST_USER_ID))
                    Current.Properties.Add(ActivityLog.KEY_LOG_LAST_USER_ID, Guid.Empty);

                if (!Current.Properties.ContainsKey(ActivityLog.KEY_LOG_LAST_USER_NAME))
                    Current.Properties.Add(ActivityLog.KEY_LOG_LAST_USER_NAME, string.Empty);

                if (!Current.Properties.ContainsKey(ActivityLog.KEY_LOG_SENT_LOGOUT))
                    Current.Properties.Add(ActivityLog.KEY_LOG_SENT_LOGOUT, false);

                // Defers the rating prompt on the first launch after an update but not on a fresh
                // install. Example: first launch ever gives no deferral; the first launch of a
                // newer version defers it 14 days.
                if (!VersionTracking.IsFirstLaunchEver && VersionTracking.IsFirstLaunchForCurrentVersion)
                    DeferRatingRequest();
                #endregion

                #region refresh
                // An unparsable value leaves currentTheme at 0, which is Theme.System.
                int.TryParse(Current.Properties["CurrentTheme"].ToString(), out int currentTheme);
                _CurrentTheme = (Theme)currentTheme;

                double.TryParse(Current.Properties["TextScalingFactor"].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double scalingFactor);
                _TextScalingFactor = scalingFactor != default(double) ? scalingFactor : DEFAULT_UI_SCALING_FACTOR;

                // A MapProvider entry is converted into NavigationProvider and then removed, so
                // the conversion happens only once per stored entry. Numeric text is cast
                // directly; otherwise "apple" and "google" (in any case) choose those providers
                // and any other text chooses Default. Example: "Google" becomes GoogleMaps, stored
                // as 1.
                if (Current.Properties.ContainsKey("MapProvider"))
                {
                    var mapProviderString = Current.Properties["MapProvider"].ToString();
                    if (!int.TryParse(mapProviderString, out var mapProvider))
                    {
                        switch (mapProviderString.ToLower())
                        {
                            case "apple":
                                {
                                    _NavigationProvider = NavigationApi.AppleMaps;
                                    Current.Properties["NavigationProvider"] = (int)NavigationApi.AppleMaps;
                                    break;
                                }
                            case "google":
                                {
                                    _NavigationProvider = NavigationApi.GoogleMaps;
                                    Current.Properties["NavigationProvider"] = (int)NavigationApi.GoogleMaps;
                                    break;
                                }
                            default:
                                {
                                    _NavigationProvider = NavigationApi.Default;
                                    Current.Properties["NavigationProvider"] = (int)NavigationApi.Default;
                                    break;
                                }
                        }
                    }
                    else
                    {
                        _NavigationProvider = (NavigationApi)mapProvider;
                        Current.Properties["NavigationProvider"] = mapProvider;
                    }

                    Current.Properties.Remove("MapProvider");
                }
                else
                {
                    // Convert.ToInt32 accepts an int, another numeric type or a numeric string, so
                    // the value reads correctly however the property bag returns it.
                    _NavigationProvider = (NavigationApi)Convert.ToInt32(Current.Properties["NavigationProvider"]);
                }

                if (Device.RuntimePlatform == Device.Android)
                {
                    // On Android a stored AppleMaps choice is replaced by Default in memory only.
                    // The stored value is left unchanged.
                    if (_NavigationProvider == NavigationApi.AppleMaps)
                    {
                        _NavigationProvider = NavigationApi.Default;
                    }
                }

                // An unparsable value gives false, which turns the KeepScreenOn setting off.
                bool.TryParse(Current.Properties["KeepScreenOn"].ToString(), out bool keepScreenOn);
                _KeepScreenOn = keepScreenOn;

                // An unparsable value gives 0, the same filter as the seeded default.
                int.TryParse(Current.Properties["CurrentOrderFilter"].ToString(), out int dataFilter);
                _CurrentOrderFilter = (DataSource.OrderFilter)dataFilter;
                #endregion
            }
            catch (System.IO.IOException ioex)
            {
                // The check looks for "disk full" in the exception message text. When it matches,
                // the user is told storage is full; any other IOException is logged instead.
                if (ioex.Message.ToLower().Contains("disk full"))
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Main?.DisplayAlert("Storage Error", "Storage is full. Some settings will fail to save on this device. Free up storage and try again.", "OK");
                    });
                }
                else
                    await new ErrorLog(ioex, "An unexpected IO exception occurred while loading app properties. ").SendAsync(true);
            }
            catch (Exception e)
            {
                await new ErrorLog(e, "An exception occurred while loading app properties. ").SendAsync(true);
            }
            finally
            {
                if (Current != null)
                {
                    await Current.SavePropertiesAsync();
                }
            }
        }

        private static void LoadUserPermissions()
        {
            // Raises SettingChanged once per user-controlled setting so that subscribers apply the
            // new user's values. The old value in each event is a fixed default, not the previous
            // user's value, so handlers see every setting as changing from that default.
            if (User != null)
            {
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.AutoStartLocationUpdates, true, User?.AutoStartLocationUpdates));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.LocationDriverProximity, DEFAULT_LOCATION_DRIVER_PROXIMITY, User?.LocationProximityRadius));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.LocationSyncInterval, DEFAULT_INTERVAL_LOCATION_SYNC, User?.LocationSyncInterval));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.LocationUpdateInterval, DEFAULT_INTERVAL_LOCATION, User?.LocationUpdateInterval));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.ShowClockInOut, true, User?.AllowClockInOut));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.ShowEditOrder, true, User?.AllowOrderEdit));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.ShowOrderPricing, true, User?.AllowOrderPrices));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.ShowRouteStops, false, DisplayStops));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.ShowTransfer, true, User?.AllowTransfer));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.ShowUnassignedOrders, true, User?.AllowUnassignedOrders));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.SyncIntervalBackground, DEFAULT_INTERVAL_SYNC_BACKGROUND, User?.SyncIntervalBackground));
                SettingChanged?.Invoke(User, new SettingChangedEventArgs(Setting.SyncIntervalForeground, DEFAULT_INTERVAL_SYNC_FOREGROUND, User?.SyncIntervalForeground));
            }
        }

        public static async void RefreshLocationAvailability()
        {
            // Skipped while the app is in the background. Either location grant lets the
            // background service's report decide. No grant, no registered service or any exception
            // gives false, and the setter raises LocationAvailabilityChanged only when the value
            // actually changes.
            if (!IsInBackground)
            {
                try
                {
                    bool hasLocationPermission = await HasPermission<Permissions.LocationWhenInUse>();

                    if (!hasLocationPermission)
                        hasLocationPermission = await HasPermission<Permissions.LocationAlways>();

                    if (hasLocationPermission)
                    {
                        IsLocationAvailable = DependencyService.Get<IBackgroundService>()?.IsLocationAvailable ?? false;
                    }
                    else
                    {
                        IsLocationAvailable = false;
                    }
                }
                catch (Exception)
                {
                    IsLocationAvailable = false;
                }
            }
        }

        /// <summary>
        /// This overload is async void, so callers cannot wait for the alert to close. Use the
        /// four-argument overload or DisplayAlert when the answer or completion matters.
        /// </summary>
        public static async void ShowDialog(string title, string message, string cancel)
        {
            await Main.DisplayAlert(title, message, cancel);
        }

        public static async Task<bool> ShowDialog(string title, string message, string accept, string cancel)
        {
            return await Main.DisplayAlert(title, message, accept, cancel);
        }

        public static async Task OpenScannerAsync(ZXingScannerPage.ScanResultDelegate callback)
        {
            // The IsScanning guard means a second call while a scanner is open does nothing.
            // GetPermission may prompt for the camera, and in the background it returns false,
            // which leads to the "not allowed" alert.
            if (!IsScanning)
            {
                try
                {
                    var allowCamera = await GetPermission<Permissions.Camera>();
                    if (allowCamera)
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            // IsScanning is set on the main thread before the page is pushed, so a
                            // second OpenScannerAsync that arrives in the meantime is ignored.
                            IsScanning = true;

                            Analytics.TrackEvent("Scanner Started", new Dictionary<string, string>() { { "page", CurrentPage } });

                            var scannerOptions = new ZXing.Mobile.MobileBarcodeScanningOptions
                            {
                                DisableAutofocus = false,
                                TryHarder = true,
                                UseFrontCameraIfAvailable = false,
                            };

                            var scannerOverlay = new ZXingDefaultOverlay
                            {
                                TopText = string.Empty,
                                BottomText = string.Empty,
                                ShowFlashButton = false,
                            };

                            ScanPage = new ZXingScannerPage(scannerOptions, scannerOverlay)
                            {
                                Title = "Scan Barcode",
                            };

                            // Both closing handlers are subscribed before the caller's callback,
                            // so on a result the scanner closes first and then the callback runs.
                            // The callback still runs because unsubscribing during an event does
                            // not change the invocation list that is already being called.
                            ScanPage.Disappearing += OnScanCancelled;
                            ScanPage.OnScanResult += OnScanCompleted;
                            ScanPage.OnScanResult += callback;

                            Shell.SetTabBarIsVisible(ScanPage, false);
                            Shell.SetFlyoutBehavior(ScanPage, FlyoutBehavior.Disabled);

                            await ScanPage.TryPushAsync();

                            if (Device.RuntimePlatform == Device.Android)
                            {
                                // On Android the timer ticks every INTERVAL_SCANNER_AUTO_FOCUS
                                // (1000 ms) and keeps running for as long as
                                // RequestScanPageAutoFocus returns true.
                                Device.StartTimer(TimeSpan.FromMilliseconds(INTERVAL_SCANNER_AUTO_FOCUS), RequestScanPageAutoFocus);
                            }
                        });
                    }
                    else
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Main.DisplayAlert("Permissions", "You have not allowed DalraBex Mobile to access your camera.", "OK");
                        });
                    }
                }
                catch (Exception e)
                {
                    await new ErrorLog(e, "An exception occurred while opening the scanner. ").SendAsync(true);
                }
            }
        }

        public static async void CloseScanner()
        {
            if (IsScanning)
            {
                // IsScanning is cleared first. Removing the page raises Disappearing, which calls
                // OnScanCancelled and this method again, and that second call then returns at the
                // guard. The two handlers are also detached before the page is removed.
                IsScanning = false;

                if (ScanPage != null)
                {
                    try
                    {
                        ScanPage.Disappearing -= OnScanCancelled;
                        ScanPage.OnScanResult -= OnScanCompleted;

                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            // The scanner page is removed from the navigation stack of Main's
                            // current page, and the static reference is cleared on the main
                            // thread.
                            Main?.CurrentPage?.Navigation?.RemovePage(ScanPage);
                            ScanPage = null;
                        });
                    }
                    catch (Exception e)
                    {
                        await new ErrorLog(e, "An exception occurred while closing the scanner. ").SendAsync(true);
                    }
                }
            }
        }

        private static bool RequestScanPageAutoFocus()
        {
            try
            {
                // Returning false stops the timer. That happens once scanning ends, when the app
                // goes to the background or when an exception occurs. Example: a scanner open for
                // 3.5 s is refocused at 1, 2 and 3 s, and the next tick after closing returns
                // false.
                if (IsScanning && !IsInBackground)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        ScanPage?.AutoFocus();
                    });
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static bool CanRequestRating()
        {
            bool canRateApp = false;

            // Returns false with no network. A missing key is seeded as a string 14 days ahead, so
            // a fresh key never passes today. Otherwise the stored date is parsed and the prompt
            // is allowed only once the current UTC time is past it. An unparsable value blocks the
            // prompt.
            if (!IsNetworkAvailable)
                return false;

            if (!Current.Properties.ContainsKey("NextRatingPromptDate"))
                Current.Properties.Add("NextRatingPromptDate", DateTime.UtcNow.AddDays(INTERVAL_RATING_PROMPT_DAYS).ToString());

            if (Current.Properties.ContainsKey("NextRatingPromptDate"))
            {
                if (DateTime.TryParse(Current.Properties["NextRatingPromptDate"].ToString(), out var nextRequest))
                    canRateApp = DateTime.UtcNow > nextRequest;
                else
                    canRateApp = false;
            }

            return canRateApp;
        }

        public static async void RequestRating()
        {
            try
            {
                // A cancelled review request is ignored. Other exceptions are not caught here.
                await CrossStoreReview.Current.RequestReview(false);
            }
            catch (TaskCanceledException)
            {
            }
        }

        public static async void DeferRatingRequest(int intervalDays = INTERVAL_RATING_PROMPT_DAYS)
        {
            // Stored as a DateTime 14 days ahead by default. CanRequestRating and
            // NextRatingPromptDate read it back through ToString and TryParse.
            Current.Properties["NextRatingPromptDate"] = DateTime.UtcNow.AddDays(intervalDays);
            await Current.SavePropertiesAsync();
        }

        public static async void DisableRatingRequests()
        {
            // The current time never passes DateTime.MaxValue, so after this call CanRequestRating
            // stays false until another call such as DeferRatingRequest replaces the date.
            Current.Properties["NextRatingPromptDate"] = DateTime.MaxValue;
            await Current.SavePropertiesAsync();
        }

        ///<summary>Handles availability changes for the current user.</summary>
        private static void OnUserAvailabilityChanged(object sender, AvailabilityChangedEventArgs e)
        {
            // Becoming unavailable stops both background services. Becoming available does not
            // start them here; TryUpdateAvailabilityAsync and the lifecycle overrides start them.
            Analytics.TrackEvent("Availability Changed", new Dictionary<string, string>() { { "isAvailable", e.IsAvailable.ToString() } });

            // Let the view model know we changed...
            _MainViewModel?.RefreshAvailabilityState();

            if (!e.IsAvailable)
            {
                StopBackgroundServices();
            }
        }

        ///<summary>Handler for when the app's network connectivity changes.</summary>
        private static void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            Analytics.TrackEvent("Network Changed", new Dictionary<string, string>() { { "networkAccess", e.NetworkAccess.ToString() } });
            // A network change also re-checks location availability, which is skipped while the
            // app is in the background.
            RefreshLocationAvailability();
        }

        ///<summary>Handler for when device battery state changes.</summary>
        private void OnBatteryStateChanged(object sender, BatteryInfoChangedEventArgs e)
        {
            // Re-evaluated only when the power source or battery state changes. The screen stays
            // on while the device is on any power source other than Battery or Unknown, or when
            // the KeepScreenOn setting is on and CurrentPage is in KeepScreenOnPages. Example: on
            // battery while on OrderDetail with the setting on gives true; on a page not in the
            // list gives false.
            if (e.PowerSource != _lastPowerSource || e.State != _lastBatteryState)
            {
                Analytics.TrackEvent("Battery State", new Dictionary<string, string>() { { "source", e.PowerSource.ToString() }, { "state", e.State.ToString() } });
                _lastPowerSource = e.PowerSource;
                _lastBatteryState = e.State;

                DeviceDisplay.KeepScreenOn = (e.PowerSource != BatteryPowerSource.Battery && e.PowerSource != BatteryPowerSource.Unknown) || (KeepScreenOn && KeepScreenOnPages.Contains(CurrentPage));
            }
        }

        ///<summary>Handler for when device changes orientation.</summary>
        private void OnDeviceDisplayInfoChanged(object sender, DisplayInfoChangedEventArgs e)
        {
            // Reports the change as before-to-after pairs and then stores the new info, so
            // repeated events with the same orientation and rotation are not reported.
            if (_lastDisplayInfo.Orientation != e.DisplayInfo.Orientation || _lastDisplayInfo.Rotation != e.DisplayInfo.Rotation)
            {
                Analytics.TrackEvent("Device Rotated", new Dictionary<string, string>() { { "Orientation", _lastDisplayInfo.Orientation.ToString() + " -> " + e.DisplayInfo.Orientation.ToString() }, { "Rotation", _lastDisplayInfo.Rotation.ToString() + " -> " + e.DisplayInfo.Rotation.ToString() } });
                _lastDisplayInfo = e.DisplayInfo;
            }
        }

        private void OnSystemThemeChanged(object sender, AppThemeChangedEventArgs e)
        {
            // Reacts only when the app follows the system theme. The event carries System as the
            // old value and the resolved Light or Dark as the new one. The page is then rebuilt so
            // colours that depend on IsDarkTheme are read again.
            if (_CurrentTheme == Theme.System)
            {
                SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.AppTheme, _CurrentTheme, SystemTheme));
                RefreshMainPage();
            }
        }

        public static void OnSendingErrorReport(object sender, SendingErrorReportEventArgs e)
        {
            // CrashReportSent is false while a report is being sent and becomes true once the
            // Crashes module reports it sent.
            CrashReportSent = false;
        }

        public static void OnSentErrorReport(object sender, SentErrorReportEventArgs e)
        {
            CrashReportSent = true;
        }

        public static ErrorAttachmentLog[] OnGetErrorAttachments(ErrorReport report)
        {
            try
            {
                // Attaches the stored ErrorAttachmentLog text as AdditionalInfo.txt. When there is
                // no app or no key, or an error is logged, an empty array is returned so the
                // report is sent without an attachment.
                if (Current != null && Current.Properties.ContainsKey("ErrorAttachmentLog"))
                {
                    return new[]
                    {
                        ErrorAttachmentLog.AttachmentWithText(Current.Properties["ErrorAttachmentLog"].ToString(), "AdditionalInfo.txt"),
                    };
                }
            }
            catch (Exception cex)
            {
                new ErrorLog(cex).Send(true);
            }
            return new ErrorAttachmentLog[0];
        }

        private static void OnScanCancelled(object sender, EventArgs e)
        {
            CloseScanner();
        }

        private static void OnScanCompleted(ZXing.Result result)
        {
            CloseScanner();
        }

        ///<summary>Handler for when a data synchronization completes.</summary>
        private static async void OnSyncCompleted(object sender, SyncManager.SyncCompletedEventArgs e)
        {
            if (Current != null && Current.Properties != null)
            {
                try
                {
                    // Records the sync time. It falls back to the current UTC time only when no
                    // SyncManager exists, because _SyncManager is read directly here and not
                    // through the lazy property.
                    Current.Properties["LastSyncDate"] = _SyncManager?.LastSyncDate ?? DateTime.UtcNow;

                    if (!IsInBackground)
                    {
                        // Unknown results (null) count as new data, so the list refresh errs
                        // toward refreshing. The rating event is considered only in the
                        // foreground.
                        if (e.Results?.HasNewData ?? true)
                        {
                            _MainViewModel?.RequestListDataRefresh(false);
                        }

                        if (CanRequestRating())
                        {
                            RatingRequested?.Invoke(null, new EventArgs());
                        }
                    }

                    if (NotificationService != null)
                    {
                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            // On iOS the app badge is set to the number of unread orders after
                            // every sync.
                            int numUnread = await Database.GetUnreadOrdersCountAsync();
                            NotificationService.SetBadgeNumber(numUnread);
                        }

                        if (IsNetworkAvailable)
                        {
                            // Registration is retried after a sync when it has never been
                            // attempted, or when the service asks for a retry. Example: not
                            // registered and LastRegistrationAttempt at MinValue counts as never
                            // attempted, so it registers; the retry case is further limited by
                            // RegisterForPushNotifications' cooldown.
                            bool registrationAttempted = NotificationService.IsRegistered || LastRegistrationAttempt != DateTime.MinValue;
                            if (!registrationAttempted || NotificationService.Retry)
                            {
                                RegisterForPushNotifications();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex, "Failed to complete App.OnSyncCompleted handler").SendAsync(true);
                }
            }
        }

        ///<summary>Handler for when a permission of the current user changes.</summary>
        private static async void OnUserPermissionChanged(object sender, PermissionChangedEventArgs e)
        {
            // Converts each user permission change into the matching SettingChanged event, passing
            // on the old and new values. Permissions not listed are ignored.
            switch (e.Permission)
            {
                case Permission.AllowClockInOut:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.ShowClockInOut, e.OldValue, e.NewValue));
                    break;
                case Permission.AllowMobileAccess:
                    // bool.Parse expects NewValue to render as "True" or "False". When access is
                    // revoked, the alert appears only in the foreground, and sign-out happens
                    // either way.
                    if (!bool.Parse(e.NewValue?.ToString()))
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (!IsInBackground)
                                await Shell.Current.DisplayAlert("DalraBex Mobile", "You no longer have permission to access DalraBex Mobile." + Environment.NewLine + Environment.NewLine + "If this is in error, contact your company administrator for further assistance.", "Sign Out");

                            await Login.LogOut(false, null, false);
                        });
                    }
                    break;
                case Permission.AllowOrderEdit:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.ShowEditOrder, e.OldValue, e.NewValue));
                    break;
                case Permission.AllowOrderPrices:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.ShowOrderPricing, e.OldValue, e.NewValue));
                    break;
                case Permission.AllowTransfer:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.ShowTransfer, e.OldValue, e.NewValue));
                    break;
                case Permission.AllowUnassignedOrders:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.ShowUnassignedOrders, e.OldValue, e.NewValue));
                    break;
                case Permission.ForceStartLocationUpdates:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.AutoStartLocationUpdates, e.OldValue, e.NewValue));
                    break;
                case Permission.LocationProximityRadius:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.LocationDriverProximity, e.OldValue, e.NewValue));
                    break;
                case Permission.LocationSyncInterval:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.LocationSyncInterval, e.OldValue, e.NewValue));
                    break;
                case Permission.LocationUpdateInterval:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.LocationUpdateInterval, e.OldValue, e.NewValue));
                    break;
                case Permission.OrderListType:
                    // OrderListType has no setting of its own. What changes is the effective
                    // DisplayStops value, so that value is reported with a null old value.
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.ShowRouteStops, null, DisplayStops));
                    break;
                case Permission.SyncIntervalBackground:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.SyncIntervalBackground, e.OldValue, e.NewValue));
                    break;
                case Permission.SyncIntervalForeground:
                    SettingChanged?.Invoke(sender, new SettingChangedEventArgs(Setting.SyncIntervalForeground, e.OldValue, e.NewValue));
                    break;
            }
        }

        protected override void OnStart()
        {
            Analytics.TrackEvent("App Start");
            base.OnStart();
            // IsInBackground is updated before the Start, Sleep and Resume events fire, so
            // handlers see the new state. A logged-in user gets services restarted and a sync
            // requested.
            IsInBackground = false;
            Start?.Invoke(this, new EventArgs());

            if (IsLoggedIn)
            {
                StartBackgroundServices();
                RequestSynchronization();
            }
        }

        protected override void OnSleep()
        {
            Analytics.TrackEvent("App Sleep");
            base.OnSleep();
            // The scanner is closed on sleep. Background services are restarted instead of stopped
            // so that syncing and location updates continue while the app is in the background.
            IsInBackground = true;
            Sleep?.Invoke(this, new EventArgs());
            CloseScanner();

            if (IsLoggedIn)
            {
                StartBackgroundServices();
            }
        }

        protected override void OnResume()
        {
            Analytics.TrackEvent("App Resume");
            base.OnResume();
            IsInBackground = false;
            Resume?.Invoke(this, new EventArgs());

            if (IsLoggedIn)
            {
                StartBackgroundServices();
                RequestSynchronization();
            }
        }

        ///<summary>Registers the current device for push notifications.</summary>
        public static void RegisterForPushNotifications()
        {
            // When the service is not in retry mode, registration happens immediately. In retry
            // mode it waits PUSH_NOTIFICATION_REGISTRATION_COOLDOWN (120000 ms) after the last
            // attempt. Example: a retry 90 s after the last attempt is skipped; one 121 s after
            // registers and resets the timer.
            if (!NotificationService.Retry || DateTime.UtcNow > (LastRegistrationAttempt.AddMilliseconds(PUSH_NOTIFICATION_REGISTRATION_COOLDOWN)))
            {
                NotificationService.Register();
                LastRegistrationAttempt = DateTime.UtcNow;
            }
        }

        ///<summary>Unregisters the current device from push notifications.</summary>
        public static void UnregisterFromPushNotifications()
        {
            // Resetting to MinValue makes OnSyncCompleted treat the device as never having
            // attempted registration, so a later sign-in registers again at once.
            LastRegistrationAttempt = DateTime.MinValue;
            NotificationService.Unregister();
        }

        public static async Task<bool> TryUpdateAvailabilityAsync(UserAvailability availability)
        {
            try
            {
                // Success is judged from the shared RestService.LastPostResponse, so this depends
                // on no other post overwriting it in between. A non-success status becomes a
                // RestException and is reported as H- followed by the HTTP status code.
                await Service.TryPostObject<UserAvailability>("availability", availability, true);

                if (!RestService.LastPostResponse.IsSuccessStatusCode)
                    throw new RestException(RestService.LastPostResponse);

                // Only after a successful post are the local user and its stored copy updated. The
                // background services are then started or stopped to match the new availability.
                User.IsAvailable = availability.IsAvailable;
                User.AvailabilityStatus = availability.CurrentStatus;
                User.NextAvailabilityChange = availability.NextAvailabilityChange;

                await StorageService.UpdateUserAsync(User);

                if (availability.IsAvailable && (!IsSyncServiceRunning || !IsLocationServiceRunning))
                    StartBackgroundServices();
                else if (!availability.IsAvailable && (IsSyncServiceRunning || IsLocationServiceRunning))
                    StopBackgroundServices();

                return true;
            }
            catch (InvalidOperationException ioex)
            {
                // WebException derives from InvalidOperationException, so it is caught here and
                // reported as W- followed by its status number. Any other
                // InvalidOperationException gives OT-10006.
                if (ioex is System.Net.WebException)
                {
                    var wex = (System.Net.WebException)ioex;
                    await DisplayAlert("Availability Error", $"Connection to server failed. Please check your connection and try again. (Error Code W-{(int)wex.Status})", "OK");
                }
                else
                    await DisplayAlert("Availability Error", "Connection to server failed. Please check your connection and try again. (Error Code OT-10006)", "OK");
            }
            catch (System.IO.IOException)
            {
                await DisplayAlert("Availability Error", "Connection to server failed. Please check your connection and try again. (Error Code OT-10002)", "OK");
            }
            catch (RestException rex)
            {
                await DisplayAlert("Availability Error", $"Connection to server failed. Please check your connection and try again. (Error Code H-{(int)rex.Response.StatusCode})", "OK");
            }
            catch (System.Net.Sockets.SocketException stex)
            {
                await DisplayAlert("Availability Error", $"Connection to server failed. Please check your connection and try again. (Error Code S-{stex.ErrorCode})", "OK");
            }
            catch (AuthenticationException)
            {
                await DisplayAlert("Availability Error", "Connection to server failed. Please check your connection and try again. (Error Code OT-10003)", "OK");
            }
            catch (Newtonsoft.Json.JsonException)
            {
                await DisplayAlert("Availability Error", "Connection to server failed. Please check your connection and try again. (Error Code OT-10005)", "OK");
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException also covers TaskCanceledException, so cancellations,
                // including timeouts that surface as cancellations, get the timeout message. Each
                // failure path shows one alert and returns false.
                await DisplayAlert("Availability Error", "Connection to server timed out. Please check your connection and try again (Error Code OT-10007)", "OK");
            }
            catch (NullReferenceException)
            {
                await DisplayAlert("Availability Error", "Connection to server failed. Please check your connection and try again. (Error Code OT-10008)", "OK");
            }
            catch (Exception e)
            {
                // Only failures with no specific catch are logged before the alert.
                await new ErrorLog(e, "Failed to update user availability").SendAsync(true);
                await DisplayAlert("Availability Error", "Connection to server failed. Please check your connection and try again. (Error Code OT-10001)", "OK");
            }

            return false;
        }

        /// <summary>
        /// Attempts to get the user's current device location.
        /// </summary>
        /// <remarks>
        /// Safely returns null if the location could not be determined instead of throwing an exception.
        /// </remarks>
        public static async Task<Xamarin.Essentials.Location> TryGetGeolocationAsync()
        {
            try
            {
                // Any exception, whether permission, disabled location or timeout, is swallowed
                // and becomes null.
                return await GetGeolocationAsync();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attempts to get the last known device location.
        /// </summary>
        /// <remarks>
        /// Safely returns null if the location could not be determined instead of throwing an exception.
        /// </remarks>
        public static async Task<Xamarin.Essentials.Location> TryGetLastKnownGeolocationAsync()
        {
            try
            {
                return await GetLastKnownGeolocationAsync();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the user's current device location.
        /// </summary>
        /// <remarks>
        /// Throws the appropriate exceptions (if any) related to Permissions, Connection State, or Location Availability.
        /// </remarks>
        public static async Task<Xamarin.Essentials.Location> GetGeolocationAsync()
        {
            // Uses DefaultGeolocationRequest: best accuracy, with RestService.TimeoutMinimum as
            // the timeout.
            return await Geolocation.GetLocationAsync(DefaultGeolocationRequest);
        }

        /// <summary>
        /// Gets the last known device location, otherwise fetches a new location. Useful when hibernating during location updates.
        /// </summary>
        /// <remarks>
        /// Throws the appropriate exceptions (if any) related to Permissions, Connection State, or Location Availability.
        /// </remarks>
        public static async Task<Xamarin.Essentials.Location> GetLastKnownGeolocationAsync()
        {
            // The cached fix is returned when there is one; otherwise a fresh fix is requested
            // with the default request.
            return await Geolocation.GetLastKnownLocationAsync() ?? await Geolocation.GetLocationAsync(DefaultGeolocationRequest);
        }

        public static async Task<string> GetGeocoordinatesAsync()
        {
            Xamarin.Essentials.Location location = await TryGetLastKnownGeolocationAsync();
            // Longitude comes first, and the invariant culture keeps '.' as the decimal separator.
            // Example: longitude -73.5, latitude 45.5 gives "-73.5,45.5". The result is null when
            // no location could be found.
            return location != null ? FormattableString.Invariant($"{location.Longitude},{location.Latitude}") : null;
        }

        public static async Task DisplayAlert(string title, string message, string accept)
        {
            // Routed through the Main property, which creates a page if none exists yet.
            await Main.DisplayAlert(title, message, accept);
        }

        public static async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return await Main.DisplayAlert(title, message, accept, cancel);
        }

        public static void DisplayToast(string message)
        {
            DisplayToast(message, DEFAULT_DURATION_DISPLAY_TOAST);
        }

        public static void DisplayToast(string message, int durationMilliseconds)
        {
            // Returns at once. The toast is queued on the thread pool and then shown on the main
            // thread, and its outcome is not observed.
            Task.Run(async () =>
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Main.DisplayToastAsync(message, durationMilliseconds);
                });
            });
        }

        // audio handler...
        public static void PlaySound(SoundEffect soundEffect) => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // The call is handed to the main thread and not awaited. Failures are logged with
                // the effect's name.
                UserInterfaceService.PlaySound(soundEffect);
            }
            catch (Exception e)
            {
                await new ErrorLog(e, $"Failed to play sound for {nameof(SoundEffect)}.{soundEffect}.").SendAsync(true);
            }
        });

        public static void Vibrate(int pulseDuration)
        {
            // One pulse with no pause.
            Vibrate(pulseDuration, 1, 0);
        }

        public static void Vibrate(int pulseDuration, int pulseCount, int waitDuration)
        {
            // Nothing happens when the count or duration is zero or negative. On platforms other
            // than iOS any current vibration is cancelled first. Each pulse vibrates for at most
            // 5000 ms, but the loop waits the full pulse duration plus the gap. Example: 200 ms ×
            // 3 with a 100 ms gap takes about 900 ms. Errors are swallowed and the caller does not
            // wait.
            if (pulseCount > 0 && pulseDuration > 0)
            {
                if (Device.RuntimePlatform != Device.iOS)
                    Vibration.Cancel();

                _ = MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        for (int i = 0; i < pulseCount; i++)
                        {
                            Vibration.Vibrate(Math.Min(pulseDuration, 5000));
                            await Task.Delay(pulseDuration);
                            await Task.Delay(waitDuration);
                        }
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// The plain colours are fixed hex values. The nested Entry, List and Shell members are
        /// computed on each read, so they reflect the platform and IsDarkTheme at the moment they
        /// are read.
        /// </summary>
        public static class Colors
        {
            public static Color BaseBlack { get; } = Color.FromHex("#1F1F1F");
            public static Color BaseDarkGray { get; } = Color.FromHex("#3F3F3F");
            public static Color BaseGray { get; } = Color.FromHex("#C0C0C0");
            public static Color BaseLightGray { get; } = Color.FromHex("#E1E1E1");
            public static Color BaseOrange { get; } = Color.FromHex("#FFA042");
            public static Color BaseRed { get; } = Color.FromHex("#FF2020");
            public static Color BaseYellow { get; } = Color.FromHex("#FFC220");
            public static Color BaseWhite { get; } = Color.FromHex("#F5F5F5");
            public static Color Black { get; } = Color.FromHex("#171717");
            public static Color Blue { get; } = Color.FromHex("#0880F7");
            public static Color Green { get; } = Color.FromHex("#99FF99");
            public static Color Orange { get; } = Color.FromHex("#FFA042");
            public static Color Red { get; } = Color.FromHex("#FF4242");
            public static Color Yellow { get; } = Color.FromHex("#FFF05E");
            public static Color White { get; } = Color.FromHex("#FFFFFF");
            public static Color LightGray { get; } = Color.FromHex("#B0B0B0");
            public static Color LightGreen { get; } = Color.FromHex("#B8E1B8");
            public static Color LightRed { get; } = Color.FromHex("#EDCFCF");
            public static Color LightYellow { get; } = Color.FromHex("#F3EFC3");
            public static Color CollectionBlue { get; } = Color.FromHex("#2980B9");
            public static Color DeliveryOrange { get; } = Color.FromHex("#E67E22");
            public static Color DalraBexBlue { get; } = Color.FromHex("#2980B9");
            public static Color DalraBexOrange { get; } = Color.FromHex("#FFA042");

            public static class Button
            {
                public static Color BackgroundColor { get; } = Color.FromHex("#E7E7E7");
                public static Color BorderColor { get; } = Color.FromHex("#D3D3D3");
                public static Color TextColorGray { get; } = Color.FromHex("#959595");
                public static Color TextColorBlue { get; } = Color.FromHex("#0880F7");
                public static Color TextColorOrange { get; } = Color.FromHex("#FF5000");
            }

            public static class Entry
            {
                /// <summary>
                /// iOS entries get a white background and other platforms a transparent one.
                /// Placeholder and text colours come from Font.Colors.
                /// </summary>
                public static Color BackgroundColor => Device.RuntimePlatform == Device.iOS ? App.Colors.White : Color.Transparent;
                public static Color PlaceholderColor => App.Font.Colors.Gray.WithAlpha(0.5);
                public static Color TextColor => App.Font.Colors.Black;
            }

            public static class List
            {
                public static Color BackgroundColor => Color.Transparent;
                public static Color ItemColor => Color.White;
                public static Color ItemSelectedColor => Color.FromHex("#F6F0AF").WithAlpha(0.52);
                /// <summary>
                /// On iOS this is the iOS blue at 10% alpha. Elsewhere it is Shell.BackgroundColor
                /// (the Android primary colour) at 27% alpha.
                /// </summary>
                public static Color ItemUnreadColor => Device.RuntimePlatform == Device.iOS ? App.Colors.iOS.Blue.WithAlpha(0.1) : App.Colors.Shell.BackgroundColor.WithAlpha(0.27);
            }

            public static class Shell
            {
                /// <summary>
                /// iOS switches between dark and light values through IsDarkTheme. Other platforms
                /// use fixed colours, so only iOS changes after RefreshMainPage rebuilds the page.
                /// </summary>
                public static Color BackgroundColor => Device.RuntimePlatform == Device.iOS ? (App.IsDarkTheme ? App.Colors.Black : App.Colors.White) : App.Colors.Android.Primary;
                public static Color FlyoutBackgroundColor => Device.RuntimePlatform == Device.iOS ? (App.IsDarkTheme ? App.Colors.BaseBlack : App.Colors.BaseWhite) : App.Colors.BaseWhite;
                public static Color TitleColor => Device.RuntimePlatform == Device.iOS ? (App.IsDarkTheme ? App.Font.Colors.White : App.Font.Colors.Black) : App.Font.Colors.White;
                public static Color ToolbarItemColor => Device.RuntimePlatform == Device.iOS ? (App.IsDarkTheme ? App.Colors.iOS.WhiteSmoke : App.Colors.iOS.Blue) : App.Colors.White;
            }

            public static class Android
            {
                /// <summary>
                /// Fixed colours for Android. Shell.BackgroundColor uses Primary on every platform
                /// other than iOS.
                /// </summary>
                public static Color Primary { get; } = Color.FromHex("#596B79");
                public static Color PrimaryDark { get; } = Color.FromHex("#596B79");
                public static Color Accent { get; } = Color.FromHex("#F26522");
            }

            public static class iOS
            {
                /// <summary>
                /// Fixed iOS-style colours used by List.ItemUnreadColor and Shell.ToolbarItemColor.
                /// </summary>
                public static Color Black { get; } = Color.FromHex("#000000");
                public static Color DarkGray { get; } = Color.FromHex("#8E8E93");
                public static Color Gray { get; } = Color.FromHex("#C7C7CC");
                public static Color LightGray { get; } = Color.FromHex("#D1D1D6");
                public static Color MediumGray { get; } = Color.FromHex("#AEAEB2");
                public static Color OffWhite { get; } = Color.FromHex("#F2F2F7");
                public static Color White { get; } = Color.FromHex("#FFFFFF");
                public static Color WhiteSmoke { get; } = Color.FromHex("#E5E5EA");
                public static Color Blue { get; } = Color.FromHex("#007AFF");
                public static Color Green { get; } = Color.FromHex("#30D158");
                public static Color Indigo { get; } = Color.FromHex("#5E5CE6");
                public static Color Orange { get; } = Color.FromHex("#FF9F0A");
                public static Color Pink { get; } = Color.FromHex("#FF375F");
                public static Color Purple { get; } = Color.FromHex("#BF5AF2");
                public static Color Red { get; } = Color.FromHex("#FF453A");
                public static Color Teal { get; } = Color.FromHex("#5AC8FA");
                public static Color Yellow { get; } = Color.FromHex("#FFD60A");
            }
        }

        public static class Font
        {
            public static class Colors
            {
                /// <summary>
                /// Text colours. Entry and Shell members above refer to these instead of repeating
                /// the hex values.
                /// </summary>
                public static Color Black { get; } = Color.FromHex("#1D1D1D");
                public static Color DarkGray { get; } = Color.FromHex("#404040");
                public static Color Gray { get; } = Color.FromHex("#808080");
                public static Color LightGray { get; } = Color.FromHex("#C0C0C0");
                public static Color White { get; } = Color.FromHex("#EAEAEA");
                public static Color Green { get; } = Color.FromHex("#229922");
                public static Color Orange { get; } = Color.FromHex("#EE830A");
                public static Color OrangeRed { get; } = Color.FromHex("#FF5000");
                public static Color VibrantBlue { get; } = Color.FromHex("#0880F7");
                public static Color VibrantOrange { get; } = Color.FromHex("#FF9900");
                public static Color VibrantRed { get; } = Color.FromHex("#EE0000");
                public static Color DalraBexBlue { get; } = Color.FromHex("#3980C6");
                public static Color DalraBexOrange { get; } = Color.FromHex("#E4801A");
            }

            public static class Sizes
            {
                /// <summary>
                /// Each size is a base value multiplied by TextScalingFactor and divided by the OS
                /// font scale, recomputed on every read. Example: Standard 14 with
                /// TextScalingFactor 1.2 and a system factor of 1.4 gives 12; with both factors at
                /// 1.0 it stays 14.
                /// </summary>
                public static double Colossal => 24 * App.TextScalingFactor / App.SystemFontScalingFactor;
                public static double Giant => 20 * App.TextScalingFactor / App.SystemFontScalingFactor;
                public static double Huge => 18 * App.TextScalingFactor / App.SystemFontScalingFactor;
                public static double Large => 16 * App.TextScalingFactor / App.SystemFontScalingFactor;
                public static double Standard => 14 * App.TextScalingFactor / App.SystemFontScalingFactor;
                public static double Small => 13 * App.TextScalingFactor / App.SystemFontScalingFactor;
                public static double Tiny => 12 * App.TextScalingFactor / App.SystemFontScalingFactor;
                public static double Micro => 11 * App.TextScalingFactor / App.SystemFontScalingFactor;
                public static double Nano => 10 * App.TextScalingFactor / App.SystemFontScalingFactor;
            }
        }
    }
}
