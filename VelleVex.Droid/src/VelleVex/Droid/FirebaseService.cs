/*
 * Receives Firebase Cloud Messaging events as an Android service and turns each data message into
 * an event type, a text and order ids. It shows them as a system notification whose tap intent
 * carries the same values into MainActivity. Each non-empty device token is stored in the static
 * Token and registered with an Azure Notification Hub under user and company tags. The hub is
 * created lazily and shared in the static Hub by registration and unregistration. Registration
 * needs App.User with an ID and a company ID. Failures are wrapped in FirebaseServiceException,
 * which decides whether to report them and whether a retry makes sense.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using AndroidX.Core.App;

using WindowsAzure.Messaging;

using Xamarin.Essentials;
using Xamarin.Forms;

using Firebase.Messaging;

using DalraBex.Mobile.Common;
using DalraBex.Mobile.Common.Logging;
using Log = Android.Util.Log;

using Exception = System.Exception;
using Notification = DalraBex.Mobile.Common.Notification;

namespace VelleVex.Droid
{
    /// <summary>
    /// Exported = false keeps other apps from starting the service, while the MESSAGING_EVENT
    /// filter lets the Firebase messaging library in the app deliver messages and token changes to
    /// it.
    /// </summary>
    [Service(Exported = false)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseService : FirebaseMessagingService
    {
        public const string GCM_ERROR_MISSING_INSTANCEID_SERVICE = "MISSING_INSTANCEID_SERVICE";
        public const string GCM_ERROR_SERVICE_NOT_AVAILABLE = "SERVICE_NOT_AVAILABLE";
        public const string GCM_ERROR_TOO_MANY_REGISTRATIONS = "TOO_MANY_REGISTRATIONS";

        // Hub name and connection string; registration and unregistration both build the shared
        // hub from these same two values.
        private const string AZURE_NOTIFICATION_HUB = "DalraBex360";
        private const string AZURE_NOTIFICATION_HUB_CONNECTION_STRING = "Endpoint=sb://notification-hub.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=YOUR_SHARED_ACCESS_KEY";

        // Incremented before each posted notification, so the first id in a process is 1. It is
        // both the notification id and the PendingIntent request code, so each notification keeps
        // its own intent and extras. Being static, it starts again from 0 in a new process.
        public static int CurrentNotificationId { get; private set; }
        // Last non-empty token given to RegisterAsync. It is set before the user check, so it is
        // kept even when registration then fails, and UnregisterAsync reads it.
        public static string Token { get; private set; }

        // Built on first use by either RegisterAsync or UnregisterAsync, with
        // MainActivity.Instance (set in MainActivity.OnCreate) as its context.
        public static NotificationHub Hub { get; private set; }

        // Every data key is optional: a missing orderId, message, type or event leaves no orders,
        // an empty text or 0. A non-numeric type or event also gives 0, because TryParse writes 0
        // when it fails.
        public override void OnMessageReceived(RemoteMessage remoteMessage)
        {
            try
            {
                Log.Info("dalrabex.mobile", "OnMessageReceived: " + remoteMessage.From);

                    List<Guid> orderIds = new List<Guid>();
                    string message = string.Empty;
                    int type = 0;
                    int ev = 0;

                    // Notification.GetOrderIds parses the orderId string into Guids;
                    // PostNotification turns them back into a string with GetOrderIdString for the
                    // intent.
                    if (remoteMessage.Data.ContainsKey("orderId")) orderIds.AddRange(Notification.GetOrderIds(remoteMessage.Data["orderId"]?.ToString()));
                    if (remoteMessage.Data.ContainsKey("message")) message = remoteMessage.Data["message"]?.ToString();
                    if (remoteMessage.Data.ContainsKey("type")) int.TryParse(remoteMessage.Data["type"]?.ToString(), out type);
                    if (remoteMessage.Data.ContainsKey("event")) int.TryParse(remoteMessage.Data["event"]?.ToString(), out ev);

                    // ev is cast without a range check, so a number with no EventType member is
                    // passed on as an undefined enum value.
                    PostNotification((Notification.EventType)ev, message, orderIds.ToArray());
            }
            catch (Exception ex)
            {
                // Any failure is reported through ErrorLog and swallowed, so the message is
                // dropped without a notification.
                new ErrorLog(ex, "FirebaseService OnMessageReceived failed").Send();
            }
        }

        // The bundle keys here must stay in step with MainActivity.ProcessNotification, which
        // reads every key set below except id. Errors are logged and swallowed, so callers never
        // see a failed post.
        public void PostNotification(Notification.EventType eventType, string message, params Guid[] orderIds)
        {
            try
            {
                ++CurrentNotificationId;

                Intent intent = new Intent(this, typeof(MainActivity));
                // Together with MainActivity's SingleTop launch mode, these flags bring a running
                // instance forward and deliver the intent to its OnNewIntent instead of stacking a
                // new activity.
                intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop);
                Bundle bundle = new Bundle();
                bundle.PutInt("id", CurrentNotificationId);
                bundle.PutString("orderId", Notification.GetOrderIdString(orderIds));
                bundle.PutString("title", "DalraBex Mobile");
                bundle.PutString("message", message);
                // The type put into the intent is always ApplicationNotification, whatever type
                // the incoming message carried.
                bundle.PutInt("type", (int)Notification.NotificationType.ApplicationNotification);
                bundle.PutInt("event", (int)eventType);
                // pending true is passed by ProcessNotification into the Notification it builds;
                // an intent without this key reads as false there.
                bundle.PutBoolean("pending", true);

                intent.PutExtras(bundle);

                // OneShot lets the tap intent fire once, and Immutable keeps the extras from being
                // changed by whoever fires it.
                PendingIntent pendingIntent = PendingIntent.GetActivity(this, CurrentNotificationId, intent, PendingIntentFlags.OneShot | PendingIntentFlags.Immutable);

                // On O and later the channel decides sound, vibration and importance, which is why
                // only the older branch sets priority, sound and vibration on the builder.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    // The channel id must match the "dalrabex.mobile.push" channel, or the
                    // notification is not shown on O and later.
                    var builder = new Android.App.Notification.Builder(this, "dalrabex.mobile.push")
                        .SetAutoCancel(true)
                        .SetContentIntent(pendingIntent)
                        .SetContentTitle("DalraBex Mobile")
                        .SetContentText(message)
                        .SetExtras(bundle)
    #pragma warning disable CS0618 // Type or member is obsolete
                        .SetSmallIcon(Resource.Drawable.icon);
    #pragma warning restore CS0618 // Type or member is obsolete

                    NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);
                    // Because the id is new each time, every message adds its own notification
                    // instead of replacing the previous one.
                    notificationManager.Notify(CurrentNotificationId, builder.Build());
                }
                else
                {
                    // Before O there are no channels; the compat builder ignores the channel id
                    // and uses the priority, default sound and vibration pattern set here.
                    var builder = new AndroidX.Core.App.NotificationCompat.Builder(this, "dalrabex.mobile.push")
                        .SetAutoCancel(true)
                        .SetContentIntent(pendingIntent)
                        .SetContentTitle("DalraBex Mobile")
                        .SetContentText(message)
                        .SetPriority(NotificationCompat.PriorityHigh)
                        .SetSmallIcon(Resource.Drawable.icon)
                        .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification))
                        .SetVibrate(new long[] { 0, 250, 100, 250 });

                    NotificationManagerCompat nm = NotificationManagerCompat.From(this);
                    nm.Notify(CurrentNotificationId, builder.Build());
                }
            }
            catch (Exception ex)
            {
                new ErrorLog(ex, "FirebaseService PostNotification failed").Send();
            }
        }

        // As an async void override, it hands control back to Firebase at the await, so exceptions
        // can only be handled inside this method.
        public override async void OnNewToken(string token)
        {
            try
            {
                Log.Info("dalrabex.mobile", "New token generated: " + token);
                // Failures from RegisterAsync arrive wrapped in FirebaseServiceException, whose
                // constructor has already decided whether to log them; only other exception types
                // are logged below.
                await RegisterAsync(token);
            }
            catch (FirebaseServiceException)
            {
                // already processed and sent
            }
            catch (Exception ex)
            {
                new ErrorLog(ex, "FirebaseService.OnNewToken failed").Send();
            }
        }

        // Runs the blocking Hub.Register on a thread-pool thread. It returns the registration, or
        // null without the success log, or throws FirebaseServiceException for an empty token, a
        // user without ID or company ID, or a failed Register call.
        public async Task<Registration> RegisterAsync(string token)
        {
            return await Task.Run(() =>
            {
                if (!string.IsNullOrEmpty(token))
                {
                    Token = token;

                    // ID must be a non-null Guid and CompanyID non-null. Otherwise the inner
                    // ArgumentNullException makes FirebaseServiceException skip reporting, since a
                    // signed-out user is an expected state.
                    if (App.User?.ID is Guid id && App.User?.CompanyID != null)
                    {
                        // Gives tags of the form U:<user guid> and C:<company id>, so a push can
                        // be addressed to one user or to a whole company.
                        string[] tags = { "U:" + id, "C:" + App.User?.CompanyID };

                        // Hub is a reference, so default here means null; once built it is kept
                        // even if Register later fails.
                        if (Hub == default) Hub = new NotificationHub(AZURE_NOTIFICATION_HUB, AZURE_NOTIFICATION_HUB_CONNECTION_STRING, MainActivity.Instance);

                        try
                        {
                            Log.Info("dalrabex.mobile", $"Registering with NotificationHubs: UserTag=\"{ tags[0] }\", CompanyTag=\"{ tags[1] }\", Token=\"{ token }\"");

                            var registration = Hub.Register(token, tags);

                            if (registration != default)
                            {
                                Log.Info("dalrabex.mobile", "Successfully registered with NotificationHubs: ID=\"" + registration.RegistrationId + "\" UserTag=\"" + tags[0] + "\", CompanyTag=\"" + tags[1] + "\", Token=\"" + token + "\"");
                            }

                            return registration;
                        }
                        catch (Exception ex)
                        {
                            // The tags are carried along so the report names the user and company;
                            // the constructor then classifies the inner exception.
                            throw new FirebaseServiceException("NotificationHub.Register failed.", ex, Token, tags);
                        }
                    }
                    else throw new FirebaseServiceException("NotificationHub.Register failed.", new ArgumentNullException(nameof(App.User)), Token);
                }

                // Reached only for a null or empty token. Token is not overwritten in that case,
                // so the message shows the previously stored token.
                throw new FirebaseServiceException("NotificationHub.Register failed.", new ArgumentNullException(nameof(Token)), Token);
            });
        }

        // Removes all hub registrations for the stored Token. With no stored token it does nothing
        // and still returns true, and a failure is rethrown wrapped, so it never returns false.
        public async Task<bool> UnregisterAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(Token))
                    {
                        Log.Info("dalrabex.mobile", $"Unregistering from NotificationHubs: Token=\"{ Token }\"");

                        if (Hub == default) Hub = new NotificationHub(AZURE_NOTIFICATION_HUB, AZURE_NOTIFICATION_HUB_CONNECTION_STRING, MainActivity.Instance);
                        Hub.UnregisterAll(Token);

                        Log.Info("dalrabex.mobile", $"Successfully unregistered from NotificationHubs: Token=\"{ Token }\"");

                    }
                    return true;
                }
                catch (Exception ex)
                {
                    throw new FirebaseServiceException("NotificationHub.UnregisterAll failed.", ex, Token);
                }
            });
        }
    }

    /// <summary>
    /// Its constructors classify the inner exception. Expected or connectivity causes are not
    /// reported, an unauthorized hub response also clears Retry, and anything else is sent to
    /// ErrorLog.
    /// </summary>
    class FirebaseServiceException : Exception
    {
        /// <summary>
        /// True unless the inner exception is NotificationHubUnauthorizedException.
        /// </summary>
        public bool Retry { get; private set; }

        public readonly string Token;
        public readonly string[] Tags;

        /// <summary>
        /// With no tags the message ends in Tags=[]; a null inner exception leaves an empty type
        /// name in the quotes.
        /// </summary>
        public FirebaseServiceException(Exception innerException, string token, params string[] tags)
            : base($"'{ innerException?.GetType().FullName }' was thrown. See inner exception. Token=\"{ token }\", Tags=[{ string.Join(", ", tags) }]", innerException)
        {
            Retry = true;
            Token = token;
            Tags = tags;
            ProcessInnerException();
        }


        public FirebaseServiceException(string message, Exception innerException, string token, params string[] tags) : base($"{ message } '{ innerException?.GetType().FullName }' was thrown. See inner exception. Token=\"{ token }\", Tags=[{ string.Join(", ", tags) }]", innerException)
        {
            Retry = true;
            Token = token;
            Tags = tags;
            ProcessInnerException();
        }

        /// <summary>
        /// Every check runs before the only await, so Retry is final by the time the constructor
        /// returns. The ErrorLog send is not awaited by the constructor.
        /// </summary>
        private async void ProcessInnerException()
        {
            // A null inner exception is never reported.
            if (InnerException is not null)
            {
                if (InnerException is ArgumentNullException) return;

                // Socket, connect and the matching IO failures below return early without a report
                // and leave Retry true.
                if (InnerException is Java.Net.SocketException)
                {
                    return;
                }

                if (InnerException is NotificationHubResourceNotFoundException)
                {
                    return;
                }

                // The only case that clears Retry; it is not reported either.
                if (InnerException is NotificationHubUnauthorizedException)
                {
                    Retry = false;
                    return;
                }

                if (InnerException is Java.Net.ConnectException)
                {
                    return;
                }

                // Only IOExceptions whose message names a certificate path failure or an
                // unresolved host are skipped; any other IOException falls through to the report.
                if (InnerException is Java.IO.IOException jioex)
                {
                    if (jioex.Message.Contains("java.security.cert.CertPathValidatorException") || jioex.Message.Contains("Trust anchor for certification path not found"))
                    {
                        return;
                    }

                    if (jioex.Message.Contains("java.net.UnknownHostException") || jioex.Message.Contains("Unable to resolve host"))
                    {
                        return;
                    }
                }

                // Sends this wrapper, whose message already holds the inner exception type, token
                // and tags.
                await new ErrorLog(this).SendAsync();
            }
        }
    }
}
