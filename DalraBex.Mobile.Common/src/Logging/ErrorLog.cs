/*
 * Captures an exception as a Log record whose string fields hold its type, source, message, stack
 * trace and first inner exception. Placeholder text is put in when no exception is given. Both
 * constructors also build CurrentPage, which joins the exception's target method with the current
 * page, foreground or background state, program version and the DeviceName that Log's initializer
 * already set. GetAttachmentInfo is static and unrelated to any instance: it builds a plain-text
 * crash report from a header and six sections. Each section comes from a local function that reads
 * App, App.User, App.MainViewModel and Xamarin.Essentials device, display and version-tracking
 * APIs at the moment of the call.
 */
using System;
using System.Text;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common.Logging
{
    public class ErrorLog : Log
    {
        /// <summary>
        /// The exception's stack trace, or "Not available" without an exception. It can still be
        /// null for an exception that was created but never thrown, and it is null after the
        /// parameterless constructor.
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// Namespace-qualified type name from GetType().ToString(), for example
        /// "System.InvalidOperationException".
        /// </summary>
        public string ExceptionType { get; set; }

        /// <summary>
        /// Exception.Source, normally the name of the assembly that threw it. It may be null even
        /// when an exception is supplied.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// The exception message. The two-argument constructor prefixes it with the caller's
        /// supplemental text.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Only the first level of InnerException is recorded; deeper nested exceptions are
        /// dropped. "None" means there was no inner exception, and "Not available" means there was
        /// no exception at all.
        /// </summary>
        public string InnerExceptionMessage { get; set; }

        public string InnerExceptionStackTrace { get; set; }

        /// <summary>
        /// Holds a composite context string rather than just a page name, for example "Target:
        /// &lt;method&gt;, Current Page: &lt;page&gt; (In foreground), Version: &lt;version&gt;,
        /// Device: &lt;device&gt;".
        /// </summary>
        public string CurrentPage { get; set; }

        /// <summary>
        /// Create new instance of error log.
        /// </summary>
        public ErrorLog()
        {
        }

        /// <summary>
        /// Create new instance of error log containing exception details.
        /// </summary>
        /// <param name="ex">The exception to be logged.</param>
        public ErrorLog(Exception ex)
        {
            // DeviceName is already filled here because Log's property initializers run before
            // this constructor body. A null TargetSite leaves the Target slot empty, not "Not
            // available".
            CurrentPage = $"Target: {(ex != null ? ex.TargetSite?.ToString() : "Not available")}, " +
                $"Current Page: {App.CurrentPage} {(App.IsInBackground ? "(In background)" : "(In foreground)")}, Version: {Globals.Version}, Device: {DeviceName}";
            StackTrace = ex != null ? ex.StackTrace : "Not available";
            ExceptionType = ex != null ? ex.GetType().ToString() : "Not available";
            Source = ex != null ? ex.Source : "Not available";
            Message = ex != null ? ex.Message : "An exception was not attached to this error log. Some information may be unavailable.";
            // The nested conditional separates three cases: no exception gives "Not available", an
            // exception with no inner exception gives "None", otherwise the inner message.
            InnerExceptionMessage = ex != null ? (ex.InnerException != null ? ex.InnerException.Message : "None") : "Not available";
            InnerExceptionStackTrace = ex != null ? (ex.InnerException != null ? ex.InnerException.StackTrace : "None") : "Not available";
        }

        /// <summary>
        /// Create a new instance of error log containing exception details and supplemental information.
        /// </summary>
        /// <param name="ex">The exception to be logged.</param>
        /// <param name="message">Supplemental information related to the exception.</param>
        public ErrorLog(Exception ex, string message)
        {
            // Built the same way as in the single-argument constructor; only Message is composed
            // differently.
            CurrentPage = $"Target: {(ex != null ? ex.TargetSite?.ToString() : "Not available")}, " +
                $"Current Page: {App.CurrentPage} {(App.IsInBackground ? "(In background)" : "(In foreground)")}, Version: {Globals.Version}, Device: {DeviceName}"; 
            StackTrace = ex != null ? ex.StackTrace : "Not available";
            ExceptionType = ex != null ? ex.GetType().ToString() : "Not available";
            Source = ex != null ? ex.Source : "Not available";
            // With an exception, message "Saving order" and ex.Message "Timeout" give "Saving
            // order : Timeout", and a null message gives " : Timeout". Without an exception, a
            // non-empty message is appended right after the placeholder sentence as "Details:
            // ...". A null or empty message appends nothing, because null?.Length > 0 is false.
            Message = ex != null
                ? $"{message} : {ex.Message}"
                : "An exception was not attached to this error log. Some information may be unavailable." + (message?.Length > 0 ? $"Details: {message}" : string.Empty);
            InnerExceptionMessage = ex != null ? (ex.InnerException != null ? ex.InnerException.Message : "None") : "Not available";
            InnerExceptionStackTrace = ex != null ? (ex.InnerException != null ? ex.InnerException.StackTrace : "None") : "Not available";
        }

        /// <summary>
        /// Reads only static and session state at call time, so it can run without an ErrorLog
        /// instance. The section order is fixed: header, session, permissions, application, device,
        /// display, version. Each block except the last is followed by a blank line.
        /// </summary>
        public static string GetAttachmentInfo()
        {
            var sb = new StringBuilder();

            sb.AppendLine($"// Title:   {AppInfo.Name} - Crash Report");
            // The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss timestamp with no offset, so the
            // literal "UTC" is added to mark it as DateTime.UtcNow.
            sb.AppendLine($"// Date:    {DateTime.UtcNow:s} UTC");
            sb.AppendLine($"// Version: {AppInfo.VersionString}");
            sb.AppendLine($"// Package: {AppInfo.PackageName}");
            sb.AppendLine();

            sb.AppendLine(WriteSessionInfo());
            sb.AppendLine();

            sb.AppendLine(WritePermissionInfo());
            sb.AppendLine();

            sb.AppendLine(WriteApplicationInfo());
            sb.AppendLine();

            sb.AppendLine(WriteDeviceInfo());
            sb.AppendLine();

            sb.AppendLine(WriteDisplayInfo());
            sb.AppendLine();

            sb.AppendLine(WriteVersionInfo());

            // The local functions below are declared after the return but are still callable from
            // the lines above. None of them captures locals; each builds and returns its own
            // StringBuilder text.
            return sb.ToString();

            // App.MainViewModel and App.PendingNotifications are dereferenced with no null checks,
            // so this section requires both to exist when the report is built.
            string WriteApplicationInfo()
            {
                var sbAppState = new StringBuilder();

                sbAppState.AppendLine("----------------------------------------------------------------");
                sbAppState.AppendLine("\tAPPLICATION STATE INFO");
                sbAppState.AppendLine("----------------------------------------------------------------");
                sbAppState.AppendLine($"CurrentPage: {App.CurrentPage}");
                sbAppState.AppendLine($"{nameof(App.DisplayStops)}: {App.DisplayStops}");
                sbAppState.AppendLine($"{nameof(App.InitialSyncCompleted)}: {App.InitialSyncCompleted}");
                sbAppState.AppendLine($"{nameof(App.IsInBackground)}: {App.IsInBackground}");
                sbAppState.AppendLine($"{nameof(App.IsSynchronizing)}: {App.IsSynchronizing}");
                sbAppState.AppendLine($"{nameof(App.LastSyncDate)}: {App.LastSyncDate}");
                sbAppState.AppendLine($"{nameof(App.LastSyncOrderCount)}: {App.LastSyncOrderCount}");
                sbAppState.AppendLine($"{nameof(App.IsRebuilding)}: {App.IsRebuilding}");
                sbAppState.AppendLine($"{nameof(App.CurrentOrderFilter)}: {App.CurrentOrderFilter}");
                sbAppState.AppendLine($"{nameof(App.KeepScreenOn)}: {App.KeepScreenOn}");
                sbAppState.AppendLine($"{nameof(App.NextRatingPromptDate)}: {App.NextRatingPromptDate}");
                // nameof on a member access yields only the last identifier, so this line is
                // labelled "LastSyncSuccessful" without the MainViewModel prefix. The same applies
                // to the other MainViewModel lines.
                sbAppState.AppendLine($"{nameof(App.MainViewModel.LastSyncSuccessful)}: {App.MainViewModel.LastSyncSuccessful}");
                sbAppState.AppendLine($"{nameof(App.LocationDriverProximity)}: {App.LocationDriverProximity}");
                sbAppState.AppendLine($"{nameof(App.LocationInterval)}: {App.LocationInterval}");
                sbAppState.AppendLine($"{nameof(App.LocationSyncInterval)}: {App.LocationSyncInterval}");
                sbAppState.AppendLine($"{nameof(App.IsNetworkAvailable)}: {App.IsNetworkAvailable}");
                sbAppState.AppendLine($"{nameof(App.SyncIntervalBackground)}: {App.SyncIntervalBackground}");
                sbAppState.AppendLine($"{nameof(App.SyncIntervalForeground)}: {App.SyncIntervalForeground}");
                sbAppState.AppendLine($"{nameof(App.TextScalingFactor)}: {App.TextScalingFactor}");
                sbAppState.AppendLine($"{nameof(App.LastLoginDate)}: {App.LastLoginDate}");
                sbAppState.AppendLine($"{nameof(App.MainViewModel.UnassignedOrderListCount)}: {App.MainViewModel.UnassignedOrderListCount}");
                sbAppState.AppendLine($"{nameof(App.MainViewModel.UserOrderListCount)}: {App.MainViewModel.UserOrderListCount}");
                sbAppState.AppendLine($"{nameof(App.MainViewModel.UnassignedOrderListSyncVersion)}: {App.MainViewModel.UnassignedOrderListSyncVersion}");
                sbAppState.AppendLine($"{nameof(App.MainViewModel.UserOrderListSyncVersion)}: {App.MainViewModel.UserOrderListSyncVersion}");
                sbAppState.AppendLine($"{nameof(App.CurrentNotification)}: {App.CurrentNotification}");
                // Built by concatenation so the literal braces need no escaping. An empty
                // dictionary prints as "{}", and each value shows through its ToString.
                sbAppState.AppendLine("PendingNotifications: {" + string.Join(", ", App.PendingNotifications.Values) + "}");

                return sbAppState.ToString();
            }

            // Snapshot of device identity, network access and battery state, all read from
            // Xamarin.Essentials at the moment of the call.
            string WriteDeviceInfo()
            {
                var sbDevState = new StringBuilder();

                sbDevState.AppendLine("----------------------------------------------------------------");
                sbDevState.AppendLine("\tDEVICE INFO");
                sbDevState.AppendLine("----------------------------------------------------------------");
                sbDevState.AppendLine($"{nameof(DeviceInfo.DeviceType)}: {DeviceInfo.DeviceType}");
                sbDevState.AppendLine($"{nameof(DeviceInfo.Idiom)}: {DeviceInfo.Idiom}");
                sbDevState.AppendLine($"Manufacturer: {DeviceInfo.Manufacturer}");
                sbDevState.AppendLine($"Model: {DeviceInfo.Model}");
                sbDevState.AppendLine($"Name: {DeviceInfo.Name}");
                sbDevState.AppendLine($"{nameof(DeviceInfo.Platform)}: {DeviceInfo.Platform}");
                sbDevState.AppendLine($"Version: {DeviceInfo.VersionString}");
                sbDevState.AppendLine($"{nameof(Connectivity.NetworkAccess)}: {Connectivity.NetworkAccess}");
                // The connection profile enum values are joined with ", ", so with no active
                // profile the line reads "ConnectionProfiles: {}".
                sbDevState.AppendLine("ConnectionProfiles: {" + string.Join(", ", Connectivity.ConnectionProfiles) + "}");
                sbDevState.AppendLine($"BatteryState: {Battery.State}");
                sbDevState.AppendLine($"{nameof(Battery.ChargeLevel)}: {Battery.ChargeLevel}");
                sbDevState.AppendLine($"{nameof(Battery.EnergySaverStatus)}: {Battery.EnergySaverStatus}");
                sbDevState.AppendLine($"{nameof(Battery.PowerSource)}: {Battery.PowerSource}");

                return sbDevState.ToString();
            }

            // Xamarin.Essentials reports MainDisplayInfo Height and Width in physical pixels;
            // Density is the scale factor between pixels and device-independent units.
            string WriteDisplayInfo()
            {
                var sbDispState = new StringBuilder();

                sbDispState.AppendLine("----------------------------------------------------------------");
                sbDispState.AppendLine("\tDEVICE DISPLAY INFO");
                sbDispState.AppendLine("----------------------------------------------------------------");
                // nameof keeps only "Height", so the label carries no DeviceDisplay or
                // MainDisplayInfo prefix.
                sbDispState.AppendLine($"{nameof(DeviceDisplay.MainDisplayInfo.Height)}: {DeviceDisplay.MainDisplayInfo.Height}");
                sbDispState.AppendLine($"{nameof(DeviceDisplay.MainDisplayInfo.Width)}: {DeviceDisplay.MainDisplayInfo.Width}");
                sbDispState.AppendLine($"{nameof(DeviceDisplay.MainDisplayInfo.Density)}: {DeviceDisplay.MainDisplayInfo.Density}");
                sbDispState.AppendLine($"{nameof(DeviceDisplay.MainDisplayInfo.Orientation)}: {DeviceDisplay.MainDisplayInfo.Orientation}");
                sbDispState.AppendLine($"{nameof(DeviceDisplay.MainDisplayInfo.Rotation)}: {DeviceDisplay.MainDisplayInfo.Rotation}");
                sbDispState.AppendLine($"{nameof(AppInfo.RequestedTheme)}: {AppInfo.RequestedTheme}");

                return sbDispState.ToString();
            }

            // Labels come from nameof on the User type, so every line prints even with no
            // signed-in user. In that case App.User?. yields null and the value after each colon
            // is empty.
            string WritePermissionInfo()
            {
                var sbPermissions = new StringBuilder();

                sbPermissions.AppendLine("----------------------------------------------------------------");
                sbPermissions.AppendLine("\tUSER PERMISSIONS");
                sbPermissions.AppendLine("----------------------------------------------------------------");
                sbPermissions.AppendLine($"{nameof(User.AllowClockInOut)}: {App.User?.AllowClockInOut}");
                sbPermissions.AppendLine($"{nameof(User.AllowMobileAccess)}: {App.User?.AllowMobileAccess}");
                sbPermissions.AppendLine($"{nameof(User.AllowOldSignatures)}: {App.User?.AllowOldSignatures}");
                sbPermissions.AppendLine($"{nameof(User.AllowOrderEdit)}: {App.User?.AllowOrderEdit}");
                sbPermissions.AppendLine($"{nameof(User.AllowOrderPrices)}: {App.User?.AllowOrderPrices}");
                sbPermissions.AppendLine($"{nameof(User.AllowTransfer)}: {App.User?.AllowTransfer}");
                sbPermissions.AppendLine($"{nameof(User.AllowUnassignedOrders)}: {App.User?.AllowUnassignedOrders}");
                sbPermissions.AppendLine($"{nameof(User.AllowVehicle)}: {App.User?.AllowVehicle}");
                sbPermissions.AppendLine($"{nameof(User.CoerceOrderContact)}: {App.User?.CoerceOrderContact}");
                sbPermissions.AppendLine($"{nameof(User.CollectionProximityRestriction)}: {App.User?.CollectionProximityRestriction}");
                sbPermissions.AppendLine($"{nameof(User.CollectionVerificationScanRestriction)}: {App.User?.CollectionVerificationScanRestriction}");
                sbPermissions.AppendLine($"{nameof(User.DeliveryProximityRestriction)}: {App.User?.DeliveryProximityRestriction}");
                sbPermissions.AppendLine($"{nameof(User.DeliveryVerificationScanRestriction)}: {App.User?.DeliveryVerificationScanRestriction}");
                sbPermissions.AppendLine($"{nameof(User.NavigationPreference)}: {App.User?.NavigationPreference}");
                sbPermissions.AppendLine($"{nameof(User.OrderListType)}: {App.User?.OrderListType}");

                return sbPermissions.ToString();
            }

            // Requires Application.Current to be set. Values come from App.User through
            // null-conditional access, so a missing user leaves them blank rather than throwing.
            string WriteSessionInfo()
            {
                var sbSession = new StringBuilder();

                sbSession.AppendLine("----------------------------------------------------------------");
                sbSession.AppendLine("\tCURRENT SESSION INFO");
                sbSession.AppendLine("----------------------------------------------------------------");
                // nameof(App.User.AvailabilityStatus) is resolved at compile time and does not
                // touch App.User, so only the value side needs the null-conditional operator.
                sbSession.AppendLine($"{nameof(App.User.AvailabilityStatus)}: {App.User?.AvailabilityStatus}");
                sbSession.AppendLine($"{nameof(App.User.BaseUrl)}: {App.User?.BaseUrl}");
                sbSession.AppendLine($"{nameof(App.ClientID)}: {App.ClientID}");
                sbSession.AppendLine($"{nameof(App.User.Company)}: {App.User?.Company}");
                sbSession.AppendLine($"{nameof(App.User.CompanyID)}: {App.User?.CompanyID}");
                sbSession.AppendLine($"{nameof(App.User.Email)}: {App.User?.Email}");
                // A missing "Expiration" key leaves expiration at null, which prints as an empty
                // value after the label.
                sbSession.AppendLine($"Expiration: {(Application.Current.Properties.TryGetValue("Expiration", out var expiration) ? expiration : null)}");
                sbSession.AppendLine($"{nameof(App.User.FirstName)}: {App.User?.FirstName}");
                sbSession.AppendLine($"{nameof(App.User.IsAvailable)}: {App.User?.IsAvailable}");
                sbSession.AppendLine($"{nameof(App.User.LastName)}: {App.User?.LastName}");
                sbSession.AppendLine($"{nameof(App.User.IsLoggedIn)}: {App.User?.IsLoggedIn}");
                sbSession.AppendLine($"{nameof(App.User.NextAvailabilityChange)}: {App.User?.NextAvailabilityChange}");
                sbSession.AppendLine($"{nameof(App.User.Username)}: {App.User?.Username}");

                return sbSession.ToString();
            }

            // Reports the current, previous and first-installed versions, the first-launch flags
            // and the full version history from Xamarin.Essentials VersionTracking.
            string WriteVersionInfo()
            {
                var sbVersionInfo = new StringBuilder();

                sbVersionInfo.AppendLine("----------------------------------------------------------------");
                sbVersionInfo.AppendLine("\tVERSION INFO");
                sbVersionInfo.AppendLine("----------------------------------------------------------------");
                sbVersionInfo.AppendLine($"{nameof(VersionTracking.CurrentVersion)}: {VersionTracking.CurrentVersion}");
                sbVersionInfo.AppendLine($"{nameof(VersionTracking.PreviousVersion)}: {VersionTracking.PreviousVersion}");
                sbVersionInfo.AppendLine($"{nameof(VersionTracking.FirstInstalledVersion)}: {VersionTracking.FirstInstalledVersion}");
                sbVersionInfo.AppendLine($"{nameof(VersionTracking.IsFirstLaunchEver)}: {VersionTracking.IsFirstLaunchEver}");
                sbVersionInfo.AppendLine($"{nameof(VersionTracking.IsFirstLaunchForCurrentVersion)}: {VersionTracking.IsFirstLaunchForCurrentVersion}");
                // The version strings are joined with ", " inside braces; an empty history prints
                // as "{}".
                sbVersionInfo.AppendLine("VersionHistory: {" + string.Join(", ", VersionTracking.VersionHistory) + "}");

                return sbVersionInfo.ToString();
            }
        }
    }
}
