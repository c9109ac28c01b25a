/*
 * Android implementation of INotificationService, exposed to Xamarin.Forms DependencyService by
 * the assembly attribute. To register, it first runs Unregister and awaits the
 * TaskCompletionSource that Unregister creates. It then gets an FCM token, registers it through
 * FirebaseService and stores the returned tags in Application.Current.Properties. IsRegistered
 * checks that those tags contain the current user and company ids. Failures set Error and Retry
 * for callers instead of throwing. The class also builds local notifications: an ongoing
 * chronometer notification for stop-duration tracking under a fixed id, and a plain push
 * notification for every other event.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Gms.Extensions;
using Android.Graphics;
using Android.OS;
using Android.Util;

using Firebase.Messaging;

using Microsoft.AppCenter.Analytics;

using AndroidX.Core.App;

using DalraBex.Mobile.Common;
using DalraBex.Mobile.Common.Logging;
using static DalraBex.Mobile.Common.Order;
using static DalraBex.Mobile.Common.Notification;

using Xamarin.Essentials;

using Application = Xamarin.Forms.Application;

[assembly: Xamarin.Forms.Dependency(typeof(VelleVex.Droid.NotificationService))]

namespace VelleVex.Droid
{
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// Replaced by each Unregister call before its first await and completed in its finally.
        /// Register calls Unregister and then awaits this, so it always waits on the current call's
        /// task.
        /// </summary>
        private TaskCompletionSource<bool> _unregisterTask;

        #region Properties

        /// <summary>
        /// Lowercases the stored tags and requires them to contain both ids. With a signed-in user
        /// that has an ID and CompanyID, these come from App.User. Otherwise they come from the
        /// Username and CompanyID saved in Application properties. Empty tags give false, and tags
        /// that hold the user's Guid but not the company id also give false.
        /// </summary>
        public bool IsRegistered
        {
            get
            {
                var tags = RegistrationTags.ToLower();
                string CompanyId;

                // This passes when tags are non-empty and either the user has both ids or an
                // Application exists; the inner branch picks which id source to use.
                if (!string.IsNullOrEmpty(tags) && ((App.User?.ID is not null && (CompanyId = App.User?.CompanyID) is not null) || Application.Current is not null))
                {
                    if (App.User?.ID is Guid UserId && (CompanyId = App.User?.CompanyID) is not null)
                    {
                        return tags.Contains(UserId.ToString().ToLower()) && tags.Contains(CompanyId.ToLower());
                    }
                    else
                    {
                        var userName = Application.Current.Properties["Username"].ToString().ToLower();
                        var companyId = Application.Current.Properties["CompanyID"].ToString().ToLower();

                        return tags.Contains(userName) && tags.Contains(companyId);
                    }
                }

                return false;
            }
        }

        public bool Retry { get; private set; }

        /// <summary>
        /// Reads FirebaseService, which exists only after Register or Unregister has run.
        /// </summary>
        public int CurrentNotificationId => FirebaseService.CurrentNotificationId;

        /// <summary>
        /// Returns an empty string when there is no Application or the key is missing.
        /// </summary>
        public string RegistrationTags
        {
            get
            {
                if (Application.Current is not null)
                {
                    if (Application.Current.Properties.ContainsKey("RegistrationTags"))
                    {
                        return Application.Current?.Properties["RegistrationTags"]?.ToString();
                    }

                    // Seeds the key with an empty value so later reads find it; this is not saved
                    // to disk until the setter runs.
                    Application.Current.Properties.Add("RegistrationTags", string.Empty);
                }

                return string.Empty;
            }
            private set
            {
                if (Application.Current is not null)
                {
                    if (Application.Current.Properties.ContainsKey("RegistrationTags"))
                    {
                        Application.Current.Properties["RegistrationTags"] = value;
                    }
                    else
                    {
                        Application.Current.Properties.Add("RegistrationTags", value);
                    }

                    // Not awaited, so the properties are written to storage in the background
                    // after the setter returns.
                    Application.Current.SavePropertiesAsync();
                }
            }
        }

        public Exception Error { get; private set; }

        public FirebaseService FirebaseService { get; private set; }

        public Intent FirebaseIntent { get; private set; }

        #endregion
        #region Methods
        public NotificationService()
        {
        }

        /// <summary>
        /// Cancels the stop-duration notification by the fixed id -8 that PostNotification uses for
        /// it; other types besides MapIt do nothing.
        /// </summary>
        public void HideNotification(NotificationType notifType, params Guid[] orderIDs)
        {
            var notificationManager = (NotificationManager)MainActivity.Instance.GetSystemService(Context.NotificationService);

            switch (notifType)
            {
                case NotificationType.MapIt:
                    throw new NotImplementedException();
                case NotificationType.StopDuration:
                    notificationManager.Cancel(-8);
                    break;
            }
        }

        /// <summary>
        /// StopDuration events use id -8 on the sticky channel, so re-posting replaces the ongoing
        /// notification. Every other event is posted as MapIt with CurrentNotificationId on the
        /// push channel. The bundle travels both as intent extras and as notification extras, so
        /// MainActivity can read them when the user taps the notification.
        /// </summary>
        public async void PostNotification(EventType eventType, params Guid[] orderIds)
        {
            // Define our Notification Type
            var notificationType = eventType == EventType.StopDuration ? NotificationType.StopDuration : NotificationType.MapIt;
            // Define our Notification ID
            var notificationID = notificationType == NotificationType.StopDuration ? -8 : CurrentNotificationId;
            // Define our Notification Channel
            var notificationChannel = notificationType == NotificationType.StopDuration ? "dalrabex.mobile.sticky" : "dalrabex.mobile.push";
            // Define our Notification Bundle
            var notificationBundle = new Bundle();
            notificationBundle.PutInt("id", -1);
            notificationBundle.PutString("orderId", DalraBex.Mobile.Common.Notification.GetOrderIdString(orderIds));
            notificationBundle.PutString("title", "DalraBex Mobile");
            notificationBundle.PutString("message", string.Empty);
            notificationBundle.PutInt("type", (int)notificationType);
            notificationBundle.PutInt("event", (int)eventType);
            notificationBundle.PutBoolean("pending", true);
            // Define our Notification Intent
            var notificationIntent = new Intent(MainActivity.Instance, typeof(MainActivity)).AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop).PutExtras(notificationBundle);
            // The request code is the notification id, so pending intents of different
            // notifications do not replace each other. OneShot lets the intent fire once, and
            // Android 12 and later require Immutable or Mutable to be set.
            var notificationPendingIntent = PendingIntent.GetActivity(MainActivity.Instance, notificationID, notificationIntent, PendingIntentFlags.Immutable | PendingIntentFlags.OneShot);

            try
            {
                // Create our Notification for Android 8.0+ (Oreo / SDK 26 / Android.OS.Build.VERSION_CODES.O)
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    // Notification.Builder with a channel id exists only from API 26, which is why
                    // this path is gated on the SDK version.
                    var notificationIcon = Resource.Drawable.dalrabex_icon_message_push;
                    var notificationBuilder = new Android.App.Notification.Builder(MainActivity.Instance, notificationChannel);
                    
                    notificationBuilder.SetContentIntent(notificationPendingIntent);
                    notificationBuilder.SetExtras(notificationBundle);
                    notificationBuilder.SetSmallIcon(notificationIcon);
                    notificationBuilder.SetVisibility(NotificationVisibility.Public);

                    switch (eventType)
                    {
                        case EventType.StopDuration:
                            // Takes the first entry of ActiveStopDurationOrders as the order the
                            // chronometer follows. On an empty dictionary First throws
                            // InvalidOperationException, which the catch below logs, so no
                            // notification is posted.
                            var trackingId = App.MainViewModel?.ActiveStopDurationOrders.Keys.First() ?? Guid.Empty;
                            var trackingType = App.MainViewModel?.ActiveStopDurationOrders.Values.First() ?? RouteStopType.None;
                            var trackingCount = App.MainViewModel?.ActiveStopDurationOrders.Count ?? 0;
                            // With no stored start time, the current time is used, so the
                            // chronometer starts at zero.
                            var trackingStart = await App.Database.GetDurationStartAsync(trackingId, trackingType) ?? DateTime.UtcNow;
                            // Converts to milliseconds since the Unix epoch, as SetWhen expects;
                            // for example 1970-01-01 00:00:01 gives 1000.
                            var trackingStartMS = Convert.ToInt64((trackingStart - new DateTime(1970, 1, 1)).TotalMilliseconds);

                            notificationBuilder.SetAutoCancel(false);
                            notificationBuilder.SetChronometerCountDown(false);
                            notificationBuilder.SetColorized(true);
                            notificationBuilder.SetContentTitle($"Stop Duration - {trackingType}");
                            notificationBuilder.SetLocalOnly(true);
                            notificationBuilder.SetNumber(trackingCount);
                            notificationBuilder.SetOngoing(true);
                            notificationBuilder.SetShowWhen(true);
                            notificationBuilder.SetWhen(trackingStartMS);
                            // Together with SetWhen and SetChronometerCountDown(false), this shows
                            // the elapsed time since the start and keeps counting up.
                            notificationBuilder.SetUsesChronometer(true);

                            // A single order shows its tracking number; several show a count
                            // formatted with N0, such as 1200 as "1,200" in an English culture.
                            if (trackingCount == 1)
                            {
                                var trackingNumber = await App.Database.GetTrackingNumberAsync(trackingId);

                                notificationBuilder.SetContentText($"🔴 In-progress for Order #{trackingNumber}");
                            }
                            else
                            {
                                notificationBuilder.SetContentText($"🔴 In-progress for {trackingCount:N0} orders");
                            }

                            break;

                        default:
                            notificationBuilder.SetAutoCancel(true);
                            notificationBuilder.SetContentText(string.Empty);
                            notificationBuilder.SetContentTitle("DalraBex Mobile");
                            notificationBuilder.SetShowWhen(true);
                            notificationBuilder.SetVisibility(NotificationVisibility.Public);

                            break;
                    }

                    // Apply the Notification to the Notification Service
                    var notificationManager = (NotificationManager)MainActivity.Instance.GetSystemService(Context.NotificationService);

                    // Notify with an id already showing replaces that notification instead of
                    // adding a new one.
                    notificationManager.Notify(notificationID, notificationBuilder.Build());
                }
                // Create our Notification for pre Android 8.0 (Oreo / SDK 26 / Android.OS.Build.VERSION_CODES.O)
                else
                {
                    // Below API 26 every event gets the same plain auto-cancel notification,
                    // including StopDuration, and the channel id is ignored.
                    var notificationBuilder = new NotificationCompat.Builder(MainActivity.Instance, notificationChannel)
                    .SetAutoCancel(true)
                    .SetContentIntent(notificationPendingIntent)
                    .SetContentTitle("DalraBex Mobile")
                    .SetContentText(string.Empty)
                    .SetPriority(NotificationCompat.PriorityHigh)
                    .SetVisibility(NotificationCompat.VisibilityPublic)
                    .SetSmallIcon(Resource.Drawable.dalrabex_icon_message_push);
                    var notificationManager = NotificationManagerCompat.From(MainActivity.Instance);

                    notificationManager.Notify(notificationID, notificationBuilder.Build());
                }
            }
            catch (System.Exception ex)
            {
                // Failures are only logged; since the method is async void, callers cannot observe
                // them.
                new ErrorLog(ex, "PostStickyNotification failed").Send(true);
            }
        }

        /// <summary>
        /// This overload hands the message straight to FirebaseService, so Register or Unregister
        /// must have created it first.
        /// </summary>
        public void PostNotification(EventType eventType, string message = null, params Guid[] orderIds) => FirebaseService.PostNotification(eventType, message, orderIds);

        /// <summary>
        /// Needs a network connection; without one, only Error and Retry are set and the stored
        /// tags stay as they were. Only physical devices register; on an emulator nothing changes
        /// apart from the analytics event.
        /// </summary>
        public async void Register()
        {
            if (App.IsNetworkAvailable)
            {
                try
                {
                    if (DeviceInfo.DeviceType == DeviceType.Physical)
                    {
                        // Unregister
                        Unregister();

                        // Need to wait for unregistration to Complete before moving forward, we want to Un-Register before continuing
                        // (awaited: a blocking wait on the main thread would hold up Unregister's own continuation there;
                        // awaited to the end, so a late Unregister cannot clear the tags stored below)
                        await _unregisterTask.Task;

                        // Init FireBaseService
                        if (FirebaseService == null) FirebaseService = new FirebaseService();
                        if (FirebaseIntent == null) FirebaseIntent = new Intent(MainActivity.Instance, typeof(FirebaseService));

                        // Get Device Token from FireBase
                        var regToken = await FirebaseMessaging.Instance.GetToken().AsAsync<Java.Lang.Object>();
                        
                        // A missing token raises ArgumentNullException, which the first catch
                        // turns into Retry = true with the tags cleared.
                        if (regToken is not null)
                        {
                            // Register with NotificationHub
                            var result = await FirebaseService.RegisterAsync(regToken.ToString());

                            if (result is not null)
                            {
                                // Set current tags 
                                RegistrationTags = string.Join(", ", result.Tags);
                                // Clear Error and Retry
                                Error = null;
                                Retry = false;
                            }
                            else
                            {
                                // This reaches the general catch below, so it is logged and Retry
                                // is set to true.
                                throw new Exception($"FirebaseService.Register returned a null registration object while trying to register for push notifications via NotificationHubs");
                            }
                        }
                        else
                        {
                            throw new ArgumentNullException(nameof(regToken));
                        }
                    }
                    else
                    {
                        // Emulator support is unavailable at this time.
                    }
                }
                
                // Handle a missing device token
                catch (ArgumentNullException anex)
                {
                    // Register Exception Details
                    RegistrationTags = string.Empty;
                    // Every failure path clears the tags, so IsRegistered reports false
                    // afterwards.
                    Error = anex;
                    Retry = true;
                }
                // Handle Firebase service errors
                catch (FirebaseServiceException fex)
                {
                    // Register Exception Details
                    RegistrationTags = string.Empty;
                    Error = fex;
                    // FirebaseServiceException carries its own decision on whether a retry makes
                    // sense.
                    Retry = fex.Retry;
                }
                // Handle our common Java IO errors
                catch (Java.IO.IOException jioex)
                {
                    // Register Exception Details
                    RegistrationTags = string.Empty;
                    Error = jioex;
                    // Retry stays true unless the message marks too many registrations or a
                    // missing instance-id service. Service-not-available keeps retrying without
                    // logging, and only unrecognised IO messages are logged.
                    Retry = true;
                    // Service not available, retry
                    if (jioex.Message.Contains(FirebaseService.GCM_ERROR_SERVICE_NOT_AVAILABLE))
                    {
                    }
                    // Too many registrations
                    else if (jioex.Message.Contains(FirebaseService.GCM_ERROR_TOO_MANY_REGISTRATIONS))
                    {
                        // Do not retry for this type of error
                        Retry = false;
                    }
                    // Phone configuration issue, do not retry
                    else if (jioex.Message.Contains(FirebaseService.GCM_ERROR_MISSING_INSTANCEID_SERVICE))
                    {
                        // Do not retry for this type of error
                        Retry = false;
                    }
                    // Handle any other type of Java.IO.JIOException
                    else
                    {
                        await new ErrorLog(jioex, $"Failed to register for Android push notifications: {jioex.Message}").SendAsync(true);
                    }
                }
                // Anything else
                catch (Exception ex)
                {
                    // Clear tags on failed registration
                    RegistrationTags = string.Empty;
                    // Set exception details
                    Error = ex;
                    Retry = true;

                    await new ErrorLog(ex, "Failed to register for Android push notifications").SendAsync(true);
                }
                finally
                {
                    // Send our Analytics Event
                    Analytics.TrackEvent("Push Notifications Registered", new System.Collections.Generic.Dictionary<string, string> { { "success", IsRegistered.ToString() } });
                }
            }
            else
            {
                // No network leaves the registration untouched but asks the caller to retry later.
                Error = new InvalidOperationException($"Registration for push notifications requires a network connection.");
                Retry = true;
            }
        }

        /// <summary>
        /// Async void, so callers can only synchronise through _unregisterTask. Success and failure
        /// both end with Retry false and empty tags; Error keeps the failure, and the analytics
        /// event records whether it succeeded.
        /// </summary>
        public async void Unregister()
        {
            try
            {
                // Define our TaskCompletionSource to handle our ASync Task completion
                _unregisterTask = new TaskCompletionSource<bool>();

                // Init Firebase Service
                if (FirebaseService == null) FirebaseService = new FirebaseService();
                if (FirebaseIntent == null) FirebaseIntent = new Intent(MainActivity.Instance, typeof(FirebaseService));

                // UnRegister with NotificationHub for FCM
                await FirebaseService.UnregisterAsync();

                // Clear Error after unregistration
                Error = null;

                // Send our Analytics Event
                Analytics.TrackEvent("Push Notifications Unregistered", new System.Collections.Generic.Dictionary<string, string> { { "success", true.ToString() } });
            }
            // handle known reasons for NoRetry
            catch (FirebaseServiceException fex)
            {
                Error = fex;

                // Send our Analytics Event
                Analytics.TrackEvent("Push Notifications Unregistered", new System.Collections.Generic.Dictionary<string, string> { { "success", false.ToString() } });
            }
            // handle all other exceptions
            catch (Exception ex)
            {
                Error = ex;

                // Send our Analytics Event
                Analytics.TrackEvent("Push Notifications Unregistered", new System.Collections.Generic.Dictionary<string, string> { { "success", false.ToString() } });
            }
            finally
            {
                // Clear our Retry and Tags
                Retry = false;
                // Tags are cleared before the task is completed, so Register resumes only
                // afterwards and the tags it writes next are not wiped by this call.
                RegistrationTags = string.Empty;

                // Set our result to true to allow Register function to complete
                _unregisterTask.TrySetResult(true);
            }
        }

        /// <summary>
        /// Always throws, because Android offers no direct way to set a badge number.
        /// </summary>
        public void SetBadgeNumber(int number) => throw new PlatformNotSupportedException($"Android does not support direct modification of badge numbers.");
        #endregion
    }
}
