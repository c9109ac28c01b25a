using System;
using System.Linq;
using Android;
using DalraBex.Mobile.Common;
using DevExpress.XamarinForms.Editors;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;

namespace DalraBex.Mobile.Tests
{
    public class SettingsTests
    {
        // Settings (flyout): Manage App Permissions opens the app's system settings; the text scale, display stops, keep
        // screen on, navigation app and theme chosen (the theme closes the page) are saved with the app's properties, and
        // a new App, started from the icon after the user exits, reads them back from the device's store.
        [Fact]
        public void OptionsChosenAreKeptAcrossARestart()
        {
            SignIn();
            var page = OpenFromFlyout<Options>("Settings");
            int seen = DeviceState.Records.Count;
            Tap(() => page.FindByName<SimpleButton>("ManageAppPermissionsButton").SendClicked());
            Assert.Contains("settings: app", DeviceState.Records.Skip(seen));
            try
            {
                Tap(() =>
                {
                    page.FindByName<Slider>("TextScalingFactor").Value = 1.13;
                    page.FindByName<Switch>("DisplayStopsSwitch").IsToggled = false;
                    page.FindByName<Switch>("KeepScreenOnSwitch").IsToggled = false;
                    page.FindByName<Picker>("NavigationProviderPicker").SelectedItem = "Waze";
                });
                Tap(() => page.FindByName<Picker>("AppThemePicker").SelectedItem = "Dark Theme");
                WaitFor(() => App.CurrentTheme == App.Theme.Dark);
                Restart();
                Assert.Equal((1.15, false, false, App.NavigationApi.Waze, App.Theme.Dark),
                    OnMain(() => (Math.Round(App.TextScalingFactor, 2), App.DisplayStops, App.KeepScreenOn, App.NavigationProvider, App.CurrentTheme)));
            }
            finally
            {
                OnMain(() =>
                {
                    App.TextScalingFactor = 1.0;
                    App.DisplayStops = true;
                    App.KeepScreenOn = true;
                    App.NavigationProvider = App.NavigationApi.Default;
                    App.CurrentTheme = App.Theme.System;
                    return Shell.Current.Navigation.PopToRootAsync();
                });
                WaitFor(() => CurrentPage?.Parent is ShellContent);
            }
        }

        // Rebuild Data File (confirmed) drops the local data and downloads it again: a local change the server never had is
        // gone, the order is listed again, and the page stays open; once closed, its settings no longer follow each sync.
        [Fact]
        public void RebuildDataFileDownloadsTheDataAgain()
        {
            SignIn();
            var order = AddOrder(new { CurrentAssignedDriverID = Driver1 });
            var id = (Guid)order["ID"];
            Sync();
            WaitFor(() => Listed(id).Any());
            var local = OnMain(() => Listed(id).ToList());
            local.ForEach(o => o.TrackingNumber = "LOCAL-ONLY");
            App.Database.InsertOrReplaceAsync(local[0]).Wait();
            var page = OpenFromFlyout<Options>("Settings");
            DeviceState.Answers.Enqueue("Rebuild");
            Tap(() => page.FindByName<SimpleButton>("RebuildDatabaseButton").SendClicked());
            WaitFor(() => !App.IsRebuilding && Listed(id).Any() && Listed(id).All(o => o.TrackingNumber == (string)order["TrackingNumber"]), 60);
            Assert.Equal((string)order["TrackingNumber"], App.Database.GetOrderAsync(id).Result.TrackingNumber);
            Assert.Same(page, OnMain(() => CurrentPage));
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());
            WaitFor(() => CurrentPage?.Parent is ShellContent);
            int changes = 0;
            ((System.ComponentModel.INotifyPropertyChanged)page.BindingContext).PropertyChanged += (s, e) => changes++;
            Sync();
            Assert.Equal(0, changes);
        }

        // Clock In/Out (flyout), for a driver allowed vehicles: the picker lists the vehicles; a reading below the vehicle's
        // last odometer is refused; clocking in and then out stores the session and the odometer, and both reach the server.
        [Fact]
        public void ClockInAndOutWithAVehicleReachesTheServer()
        {
            SignIn("driver1");
            var page = OpenFromFlyout<TimeSession>("Clock In/Out");
            var picker = OnMain(() => page.FindByName<Picker>("VehiclePicker"));
            WaitFor(() => picker.Items.Contains("V-12") && picker.Items.Contains("V-14"));
            Tap(() => picker.SelectedIndex = picker.Items.IndexOf("V-14"));
            WaitFor(() => ((TimeSessionViewModel)page.BindingContext).Vehicle?.FleetID == "V-14"); // loaded with its odometer
            var entry = OnMain(() => page.FindByName<Entry>("ClockInOdometerEntry"));
            int odometer = OnMain(() => int.Parse(entry.Text));
            int seen = DeviceState.Records.Count;
            Tap(() => { entry.Text = (odometer - 1).ToString(); page.FindByName<SimpleButton>("SubmitButton").SendClicked(); });
            WaitFor(() => DeviceState.Records.Skip(seen).Any(r => r.Contains("cannot be less than the last odometer reading")));
            Assert.True(OnMain(() => CurrentPage == page && !App.Session.IsClockedIn));

            Tap(() => { entry.Text = (odometer + 100).ToString(); page.FindByName<SimpleButton>("SubmitButton").SendClicked(); });
            WaitFor(() => CurrentPage?.Parent is ShellContent);
            var id = OnMain(() => App.Session.ID);
            page = OpenFromFlyout<TimeSession>("Clock In/Out");
            WaitFor(() => ((TimeSessionViewModel)page.BindingContext).ShowVehicle); // the page has loaded the session's vehicle
            Tap(() => { page.FindByName<Entry>("ClockOutOdometerEntry").Text = (odometer + 150).ToString(); page.FindByName<SimpleButton>("SubmitButton").SendClicked(); });
            WaitFor(() => CurrentPage?.Parent is ShellContent && App.Session.ID != id);
            Sync();
            var state = ServerState();
            var session = state["Sessions"].Single(s => (Guid)s["ID"] == id);
            Assert.Equal(("f0000000-0000-0000-0000-000000000002", odometer + 100, odometer + 150, true),
                ((string)session["VehicleID"], (int)session["StartMileage"], (int)session["EndMileage"], session["LogOutTime"].Type == Newtonsoft.Json.Linq.JTokenType.Date));
            Assert.Equal(odometer + 150, (int)state["Vehicles"].Single(v => (string)v["FleetID"] == "V-14")["Odometer"]);
        }

        // Support (flyout): Cancel with a message asks first, and "No" keeps it; during a server outage Submit fails with the
        // status and the page stays; Submit, confirmed, posts the message with the user's name and e-mail, the server stores
        // the request, and the page closes with the thank-you alert.
        [Fact]
        public void SupportRequestIsStoredOnTheServer()
        {
            SignIn();
            var page = OpenFromFlyout<Support>("Support");
            var message = "Scanner fails " + Guid.NewGuid();
            Tap(() => page.FindByName<Editor>("MessageEditor").Text = message);
            int seen = DeviceState.Records.Count;
            DeviceState.Answers.Enqueue("No");
            Tap(() => page.FindByName<SimpleButton>("CancelButton").SendClicked());
            WaitFor(() => DeviceState.Records.Skip(seen).Any(r => r.Contains("Are you sure you want to cancel") && r.EndsWith("-> No")));
            Assert.Same(page, OnMain(() => CurrentPage));

            Outage(503);
            try
            {
                DeviceState.Answers.Enqueue("Yes");
                Tap(() => page.FindByName<SimpleButton>("SubmitButton").SendClicked());
                WaitFor(() => DeviceState.Records.Skip(seen).Any(r => r.StartsWith("alert: Submit Failed") && r.Contains("H-503")));
            }
            finally { Outage(0); }
            Assert.Same(page, OnMain(() => CurrentPage));

            DeviceState.Answers.Enqueue("Yes");
            Tap(() => page.FindByName<SimpleButton>("SubmitButton").SendClicked());
            WaitFor(() => CurrentPage?.Parent is ShellContent && DeviceState.Records.Skip(seen).Any(r => r.StartsWith("alert: Request Successful")));
            var request = ServerState()["SupportRequests"].Single(r => (string)r["Message"] == message);
            Assert.Equal((Driver1, "Alice Archer", "driver1@acme.example"), ((string)request["UserID"], (string)request["Name"], (string)request["Email"]));
        }

        // The order's entries in the driver's list as shown (stops or orders).
        static System.Collections.Generic.IEnumerable<Order> Listed(Guid id)
            => (App.DisplayStops ? App.MainViewModel.UserStops : App.MainViewModel.UserOrders).Where(o => o.ID == id);

        // The user opens the flyout and taps the item with this title.
        static T OpenFromFlyout<T>(string title) where T : Page
        {
            Tap(() => ((IShellController)Shell.Current).OnFlyoutItemSelected(Shell.Current.Items.First(i => i.Title == title)));
            WaitFor(() => CurrentPage is T);
            return OnMain(() => (T)CurrentPage);
        }

        // The user leaves the app (Back on the orders list, Exit) and opens it again from its icon: the activity starts a new
        // App on the same device, which loads its properties from the device's store.
        static void Restart()
        {
            var app = OnMain(() => Application.Current);
            DeviceState.Answers.Enqueue("Exit");
            DeviceState.PressBack();
            WaitFor(() => App.IsInBackground);
            DeviceState.OpenApp();
            WaitFor(() => Application.Current != app && !App.IsInBackground && CurrentPage?.Parent is ShellContent);
        }
    }
}
