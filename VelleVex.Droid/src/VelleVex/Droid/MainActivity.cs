/*
 * Hosts the Xamarin.Forms app on Android. On creation it records itself in the static Instance,
 * creates the notification channels, initializes the media, Essentials, Forms, maps and barcode
 * libraries, restores the saved user and session, and loads the shared App. Notification extras
 * arriving in the starting intent or through OnNewIntent become App.CurrentNotification and are
 * then removed from the intent. User and Session are saved as JSON in OnSaveInstanceState and read
 * back by Restore in the next OnCreate.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;

using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Gms.Extensions;
using Android.Icu.Number;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using NativeMedia.Logging;

using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using DalraBex.Mobile.Common;
using DalraBex.Mobile.Common.Logging;
using Log = Android.Util.Log;

using Notification = DalraBex.Mobile.Common.Notification;

namespace VelleVex.Droid
{
    /// <summary>
    /// SingleTop makes a notification tap reuse an instance already on top and arrive through
    /// OnNewIntent. Declaring screen size and orientation changes keeps rotation from recreating
    /// the activity.
    /// </summary>
    [Activity(Name = "com.dratelor.dalrabex.mobile.MainActivity", Label = "DalraBex Mobile", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = false, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, WindowSoftInputMode = SoftInput.AdjustResize, Exported = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Set in OnCreate; FirebaseService passes it as the context when it builds its
        /// notification hub.
        /// </summary>
        public static MainActivity Instance { get; private set; }
        /// <summary>
        /// Assigned only on Android O and later, in CreateNotificationChannels; on older versions
        /// it stays null.
        /// </summary>
        public NotificationManager NotificationManager { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            App.InitAppCenter();
            App.InitCalendars();

            Instance = this;

            // Both layouts must be set before base.OnCreate, which is where FormsAppCompatActivity
            // reads them.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(bundle);

            // The result is ignored. An error the user cannot resolve has already finished the
            // activity inside the call, while a resolvable one lets startup continue.
            IsPlayServicesAvailable();

            // Channels are created before anything can be posted to them; creating an existing
            // channel again keeps the settings the user changed.
            CreateNotificationChannels();

            NativeMedia.Platform.Init(this, bundle);

            Xamarin.Essentials.Platform.Init(this, bundle);

            // Guarded so a recreated activity in the same process does not initialize Forms or
            // maps twice.
            if (!Forms.IsInitialized) Forms.Init(this, bundle);
            if (!Xamarin.FormsMaps.IsInitialized) Xamarin.FormsMaps.Init(this, bundle);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();

            // Restore is async void and returns at its first await, so LoadApplication may run
            // before the user and session are fully restored.
            Restore(bundle);
            LoadApplication(new DalraBex.Mobile.Common.App());

            // Handles the intent that launched the activity, such as a tapped notification built
            // by FirebaseService.PostNotification.
            ProcessNotification(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // The new intent is handled directly; the activity's Intent property is not replaced
            // by it, so OnResume still reads the starting intent.
            ProcessNotification(intent);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Reads the intent that started the activity again on each resume; its notification
            // was taken by OnCreate, so nothing is applied again.
            ProcessNotification(Intent);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            try
            {
                // Essentials needs the result to complete its own permission requests;
                // UnauthorizedAccessException from either call is swallowed.
                Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
            catch (UnauthorizedAccessException) { }
        }

        protected override void OnSaveInstanceState(Bundle bundle)
        {
            // Saved as JSON so Restore can rebuild both when the activity is recreated with this
            // bundle.
            if (App.User != default) bundle.PutString("User", App.User?.ToJsonString());
            if (App.Session != default) bundle.PutString("Session", App.Session?.ToJsonString());

            base.OnSaveInstanceState(bundle);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent intent)
        {
            // NativeMedia only gets results it recognizes, while the base call runs for every
            // result.
            if (NativeMedia.Platform.CheckCanProcessResult(requestCode, resultCode, intent)) NativeMedia.Platform.OnActivityResult(requestCode, resultCode, intent);
            base.OnActivityResult(requestCode, resultCode, intent);
        }

        /// <summary>
        /// Does nothing for a null bundle, as on a fresh start. A missing, blank or
        /// null-deserialized entry is skipped, and any exception ends the restore and is logged, so
        /// a bad User entry also skips Session.
        /// </summary>
        private async void Restore(Bundle bundle)
        {
            try
            {
                if (bundle != default)
                {
                    Log.Debug("dalrabex.mobile", "Restoring from bundle");

                    if (bundle.ContainsKey("User"))
                    {
                        string userJson = bundle.GetString("User");
                        if (!string.IsNullOrEmpty(userJson) && !string.IsNullOrWhiteSpace(userJson)) 
                        {
                            User user = JsonConvert.DeserializeObject<User>(userJson);
                            if (user != default) await App.RestoreUserAsync(user);
                        }
                    }

                    if (bundle.ContainsKey("Session"))
                    {
                        string sessionJson = bundle.GetString("Session");
                        if (!string.IsNullOrEmpty(sessionJson) && !string.IsNullOrWhiteSpace(sessionJson)) 
                        {
                            Session session = JsonConvert.DeserializeObject<Session>(sessionJson);
                            if (session != default) await App.RestoreSessionAsync(session);
                        }
                    }

                    Log.Debug("dalrabex.mobile", "Bundle restored successfully");
                }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex, "Failed to restore Android bundle").SendAsync();
            }
        }

        private void CreateNotificationChannels()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                // High importance with vibration, lights and the default notification sound;
                // FirebaseService posts to this id.
                NotificationChannel pushChannel = new NotificationChannel("dalrabex.mobile.push", "DalraBex Mobile Push Notifications", NotificationImportance.High)
                {
                    Description = string.Empty
                };
                pushChannel.EnableVibration(true);
                pushChannel.EnableLights(true);
                pushChannel.SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification), new AudioAttributes.Builder().SetUsage(AudioUsageKind.Notification).Build());

                // Default importance, silent and without lights, and allowed to bypass Do Not
                // Disturb.
                NotificationChannel statusChannel = new NotificationChannel("dalrabex.mobile.sticky", "DalraBex Mobile Status Notifications", NotificationImportance.Default)
                {
                    Description = string.Empty
                };
                statusChannel.EnableVibration(false);
                statusChannel.EnableLights(false);
                statusChannel.SetBypassDnd(true);

                NotificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
                NotificationManager.CreateNotificationChannel(pushChannel);
                NotificationManager.CreateNotificationChannel(statusChannel);
            }
        }

        /// <summary>
        /// Returns true only on success; an error the user cannot resolve also finishes the
        /// activity.
        /// </summary>
        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);

            if (resultCode != ConnectionResult.Success)
            {
                if (!GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                {
                    Finish();
                }

                return false;
            }
            else return true;
        }

        /// <summary>
        /// Any intent with extras is treated as a notification, with defaults for missing keys:
        /// Unknown event, NotApplicable type, empty title and message, and pending false. An intent
        /// without extras leaves App.CurrentNotification unchanged.
        /// </summary>
        private void ProcessNotification(Intent intent)
        {
            if (intent?.Extras != default)
            {
                bool pending = intent.Extras.GetBoolean("pending", false);

                string title = intent.Extras.GetString("title", string.Empty);
                string message = intent.Extras.GetString("message", string.Empty);
                Notification.EventType eventType = (Notification.EventType)intent.Extras.GetInt("event", (int)Notification.EventType.Unknown);
                Notification.NotificationType type = (Notification.NotificationType)intent.Extras.GetInt("type", (int)Notification.NotificationType.NotApplicable);
                Guid[] orderIds = Notification.GetOrderIds(intent.Extras.GetString("orderId", string.Empty));

                App.CurrentNotification = new Notification(type, eventType, title, message, pending, orderIds);
                // Taken once: OnResume then finds no extras to apply again.
                intent.ReplaceExtras((Bundle)null);
            }
        }
    }
}
