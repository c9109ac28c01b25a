using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using DalraBex.Mobile.Common;
using DevExpress.XamarinForms.Editors;
using Firebase.Messaging;
using SkiaSharp;
using WindowsAzure.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;
using Application = Xamarin.Forms.Application;
using Location = Xamarin.Essentials.Location;

namespace DalraBex.Mobile.Tests
{
    public class DeviceTests
    {
        // J26: in the background the WorkManager job takes the GPS fix and sends it; back in front the timers do, skipping a
        // mock fix; signing out stops them. Short intervals from the server make the timers tick every second.
        [Fact]
        public void PositionsAreTrackedInForegroundAndBackgroundUntilSignOut()
        {
            SignInToOrders();
            Dispatch("Users", new { ID = Driver1, GPSTrackingInterval = 1, GPSTransmissionInterval = 1 });
            Sync();
            try
            {
                int stops = Records("service: GeolocationService stopped");
                DeviceState.Location = new Location(51.5, -0.125);
                DeviceState.PressHome();
                WaitFor(() => HasPosition("51.5,-0.125") && Records("service: GeolocationService stopped") == stops + 1);
                int cancels = Records("work: LocationWorkerRequest cancelled");
                DeviceState.OpenApp();
                WaitFor(() => Records("work: LocationWorkerRequest cancelled") == cancels + 1 && !App.IsInBackground);
                DeviceState.Location = new Location(48.25, 2.5) { IsFromMockProvider = true };
                Thread.Sleep(2500); // the timers tick on
                DeviceState.Location = new Location(52.25, 13.5);
                WaitFor(() => HasPosition("52.25,13.5"));
                Assert.False(HasPosition("48.25,2.5"));
                SignOut();
                WaitFor(() => Records("service: GeolocationService stopped") == stops + 2);
            }
            finally
            {
                DeviceState.Location = null;
                Dispatch("Users", new { ID = Driver1, GPSTrackingInterval = 30, GPSTransmissionInterval = 60 });
            }
        }

        // J27: signed in, the device is registered with the hub under the user's and the company's tags; a push message
        // posts a notification; opened, it shows in the app, where Dismiss closes it and Order Details opens its order;
        // signing out unregisters the device.
        [Fact]
        public void PushMessagesShowInTheAppAndOpenTheirOrder()
        {
            SignInToOrders();
            var tags = new[] { "U:" + Driver1, "C:ACME" };
            WaitFor(() => NotificationHub.Registrations.Any(r => r.PNSHandle == FirebaseMessaging.DeviceToken && r.Tags.SequenceEqual(tags)));
            Assert.Equal(string.Join(", ", tags), OnMain(() => Application.Current.Properties["RegistrationTags"]));
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();

            OpenPush(new Dictionary<string, string> { ["message"] = "Call the office" });
            Tap(() => ((NotificationContent)CurrentPage).FindByName<SimpleButton>("DismissButton").SendClicked());
            WaitFor(() => CurrentPage?.Parent is ShellContent);

            OpenPush(new Dictionary<string, string> { ["orderId"] = id.ToString(), ["message"] = "New order for you" });
            Assert.Equal("New order for you", OnMain(() => ((NotificationContent)CurrentPage).Notification.Message));
            Tap(() => ((NotificationContent)CurrentPage).FindByName<SimpleButton>("OrderDetailsButton").SendClicked());
            WaitFor(() => CurrentPage is OrderDetail detail && detail.Order.ID == id);
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());

            SignOut();
            Assert.DoesNotContain(NotificationHub.Registrations, r => r.PNSHandle == FirebaseMessaging.DeviceToken);
        }

        // J27: with the app closed (Back, Exit), a tapped notification opens it; a second one tapped then is the one shown.
        [Fact]
        public void SecondNotificationTappedIsTheOneShown()
        {
            SignInToOrders();
            DeviceState.Answers.Enqueue("Exit");
            DeviceState.PressBack();
            WaitFor(() => App.IsInBackground);
            OpenPush(new Dictionary<string, string> { ["message"] = "First" });
            OpenPush(new Dictionary<string, string> { ["message"] = "Second" });
            WaitFor(() => CurrentPage is NotificationContent page && page.Notification.Message == "Second" && App.CurrentNotification.Message == "Second");
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());
            WaitFor(() => CurrentPage?.Parent is ShellContent);
        }

        /// <summary>Firebase delivers the message; the user opens the notification it posted.</summary>
        static void OpenPush(Dictionary<string, string> data)
        {
            new VelleVex.Droid.FirebaseService().OnMessageReceived(new RemoteMessage(data));
            var notifications = (NotificationManager)Android.App.Application.Context.GetSystemService(Context.NotificationService);
            var notification = notifications.Notifications.Last();
            Assert.Equal(data["message"], notification.Text);
            OnMain(() => { notifications.Open(notification.Id); return true; });
            WaitFor(() => CurrentPage is NotificationContent);
        }

        // J29: a network change reads location availability again: unavailable without location permission; with it,
        // available while the last fix is under 30 s old.
        [Fact]
        public void NetworkChangeRefreshesLocationAvailability()
        {
            SignInToOrders();
            DeviceState.Location = new Location(40.75, -73.5);
            DeviceState.PressHome(); // back in the app, the location service starts again and takes a fix at once
            DeviceState.OpenApp();
            WaitFor(() => !App.IsInBackground && App.BackgroundService.IsLocationAvailable);
            try
            {
                DeviceState.Deny<Permissions.LocationWhenInUse>();
                DeviceState.Deny<Permissions.LocationAlways>();
                DeviceState.NetworkAccess = NetworkAccess.None;
                WaitFor(() => !App.IsLocationAvailable);
                DeviceState.Grant<Permissions.LocationWhenInUse>();
                DeviceState.Grant<Permissions.LocationAlways>();
                DeviceState.NetworkAccess = NetworkAccess.Internet;
                WaitFor(() => App.IsLocationAvailable);
            }
            finally
            {
                DeviceState.Grant<Permissions.LocationWhenInUse>();
                DeviceState.Grant<Permissions.LocationAlways>();
                DeviceState.NetworkAccess = NetworkAccess.Internet;
                DeviceState.Location = null;
            }
        }

        // J29: on external power the screen stays on whatever the setting; on battery only where Keep Screen On asks.
        [Fact]
        public void ChargingKeepsTheScreenOn()
        {
            SignInToOrders();
            try
            {
                OnMain(() => App.KeepScreenOn = false);
                DeviceState.SetBattery(0.5, BatteryState.Charging, BatteryPowerSource.AC);
                WaitFor(() => DeviceDisplay.KeepScreenOn);
                DeviceState.SetBattery(0.5, BatteryState.Discharging, BatteryPowerSource.Battery);
                WaitFor(() => !DeviceDisplay.KeepScreenOn);
                OnMain(() => App.KeepScreenOn = true);
                DeviceState.SetBattery(0.5, BatteryState.NotCharging, BatteryPowerSource.Battery);
                WaitFor(() => DeviceDisplay.KeepScreenOn);
            }
            finally
            {
                OnMain(() => App.KeepScreenOn = true);
                DeviceState.SetBattery(0.8, BatteryState.Discharging, BatteryPowerSource.Battery);
            }
        }

        // J29: while the app follows the system theme, the device going dark rebuilds the main page in dark colours.
        [Fact]
        public void SystemThemeChangeRethemesTheApp()
        {
            SignInToOrders();
            var main = OnMain(() => Application.Current.MainPage);
            var light = OnMain(() => CurrentPage.BackgroundColor);
            try
            {
                DeviceState.RequestedTheme = AppTheme.Dark;
                WaitFor(() => Application.Current.MainPage != main && CurrentPage?.Parent is ShellContent);
                Assert.Equal(light.ToDarkThemeElementColor(), OnMain(() => CurrentPage.BackgroundColor));
            }
            finally
            {
                main = OnMain(() => Application.Current.MainPage);
                DeviceState.RequestedTheme = AppTheme.Light;
                WaitFor(() => Application.Current.MainPage != main && CurrentPage?.Parent is ShellContent && !App.IsSynchronizing);
            }
        }

        // Signed in, the user is kept on the device (secure storage) with all their settings, contact and list type too.
        [Fact]
        public void SignedInUserIsStoredWithItsSettings()
        {
            Dispatch("Users", new { ID = Driver2, MyOrdersListType = 2 });
            try
            {
                SignIn(); // so that driver2 signs in anew
                SignIn("driver2");
                var stored = App.StorageService.GetUserAsync().Result;
                Assert.Equal((true, User.ListDisplayPreference.RouteStops), (stored.CoerceOrderContact, stored.OrderListType));
            }
            finally
            {
                Dispatch("Users", new { ID = Driver2, MyOrdersListType = 0 });
                SignIn();
            }
        }

        // The photo service brings a detailed photo to 200 KB or less, and reads a photo whose metadata it cannot parse.
        [Fact]
        public void PhotosAreResizedToAtMost200KB()
        {
            var random = new Random(1);
            using var noise = new SKBitmap(800, 800);
            for (int i = 0; i < noise.Width * noise.Height; i++) noise.SetPixel(i % 800, i / 800, new SKColor((uint)random.Next() | 0xFF000000));
            Assert.True(Resize(SKImage.FromBitmap(noise).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray()).Length <= 200 * 1024);
            var jpeg = SKImage.FromBitmap(new SKBitmap(40, 30)).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray().ToList();
            jpeg.InsertRange(4 + (jpeg[4] << 8 | jpeg[5]), new byte[] { 0xFF, 0xEF, 0, 0 }); // an empty APP15 segment
            Assert.NotNull(Resize(jpeg.ToArray()));
        }

        static byte[] Resize(byte[] picture)
        {
            NativeMedia.MediaGallery.NextResult = picture;
            var resize = Task.Run(async () => await new VelleVex.Droid.ImageService().ResizeImageAsync(await NativeMedia.MediaGallery.CapturePhotoAsync(), 800, 800));
            Assert.True(resize.Wait(TimeSpan.FromSeconds(30)), "timed out");
            return resize.Result;
        }

        /// <summary>SignIn, then the orders screen (after a sign-out SignIn can return while Login still shows).</summary>
        static void SignInToOrders()
        {
            SignIn();
            WaitFor(() => CurrentPage?.Parent is ShellContent && !(CurrentPage is Login));
        }

        static bool HasPosition(string coordinates)
            => Task.Run(ServerStateAsync).Result["Positions"].Any(p => (string)p["Coordinates"] == coordinates && (string)p["UserID"] == Driver1);

        static int Records(string line) => DeviceState.Records.Count(r => r == line);
    }
}
