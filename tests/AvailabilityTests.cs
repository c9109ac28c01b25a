using System;
using System.Linq;
using Android;
using DalraBex.Mobile.Common;
using DevExpress.XamarinForms.CollectionView;
using DevExpress.XamarinForms.Editors;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Location = Xamarin.Essentials.Location;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;

namespace DalraBex.Mobile.Tests
{
    public class AvailabilityTests
    {
        // The header's swipe toggle posts the flipped availability with the GPS position ("lon,lat"); the server holds it,
        // and the background services stop with it and start again when toggled back.
        [Fact]
        public void HeaderToggleGoesOfflineAndBackWithThePosition()
        {
            SignIn();
            DeviceState.Location = new Location(45.1, -75.2);
            Toggle(true);
            int seen = DeviceState.Records.Count;
            Toggle(false);
            Assert.Equal("-75.2,45.1", (string)LastPosted()["LastStatusChangePosition"]);
            Assert.False((bool)ServerUser()["IsAvailable"]);
            WaitFor(() => DeviceState.Records.Skip(seen).Contains("service: SyncService stopped") && DeviceState.Records.Skip(seen).Contains("service: GeolocationService stopped"));
            seen = DeviceState.Records.Count;
            Toggle(true);
            Assert.True((bool)ServerUser()["IsAvailable"]);
            WaitFor(() => DeviceState.Records.Skip(seen).Contains("service: SyncService started") && DeviceState.Records.Skip(seen).Contains("service: GeolocationService started"));
        }

        // A tap on the header opens My Availability; Update My Availability posts the switch, the status, the next-available
        // time and the map's position ("lat,lon"), stops the services and closes the page.
        [Fact]
        public void AvailabilityPageUpdatesStatusAndNextAvailableTime()
        {
            SignIn();
            DeviceState.Location = new Location(45.1, -75.2);
            Toggle(true);
            var page = OpenAvailabilityPage();
            WaitFor(() => MapContainer(page).Children.OfType<Xamarin.Forms.Maps.Map>().Any(m => m.Pins.Count > 0));
            var next = DateTime.Today.AddDays(1).AddHours(9.5);
            Tap(() =>
            {
                page.FindByName<Switch>("AvailableSwitch").IsToggled = false;
                page.FindByName<Entry>("StatusEntry").Text = "Back tomorrow";
                page.FindByName<DatePicker>("NextAvailableDatePicker").Date = next.Date;
                page.FindByName<TimePicker>("NextAvailableTimePicker").Time = next.TimeOfDay;
                page.FindByName<SimpleButton>("SubmitButton").SendClicked();
            });
            WaitFor(() => CurrentPage?.Parent is ShellContent);
            var posted = LastPosted();
            Assert.Equal(("Back tomorrow", "45.1,-75.2", next.ToUniversalTime()),
                ((string)posted["CurrentStatus"], (string)posted["LastStatusChangePosition"], ((DateTime)posted["NextAvailabilityChange"]).ToUniversalTime()));
            Assert.Equal((false, "Back tomorrow"), ((bool)ServerUser()["IsAvailable"], (string)ServerUser()["AvailabilityStatus"]));
            Assert.False(App.IsSyncServiceRunning || App.IsLocationServiceRunning);
            Toggle(true);
        }

        // Saving as available (the page, or the availability call the header makes) while both services run leaves them running.
        [Fact]
        public void StayingAvailableKeepsTheServicesRunning()
        {
            SignIn();
            Toggle(true);
            WaitFor(() => App.IsSyncServiceRunning && App.IsLocationServiceRunning);
            int seen = DeviceState.Records.Count;
            var page = OpenAvailabilityPage();
            Tap(() => page.FindByName<SimpleButton>("SubmitButton").SendClicked());
            WaitFor(() => CurrentPage?.Parent is ShellContent);
            OnMain(() => App.TryUpdateAvailabilityAsync(new UserAvailability { ID = Guid.NewGuid(), UserID = App.User.ID, IsAvailable = true }));
            Assert.DoesNotContain("service: SyncService stopped", DeviceState.Records.Skip(seen));
            Assert.True(App.IsSyncServiceRunning && App.IsLocationServiceRunning);
        }

        // Without "Always" location the page shows the when-in-use banner; without any location permission the restricted
        // banner and the permission message in place of the map. A tap on a banner opens the app's system settings.
        [Fact]
        public void AvailabilityPageWarnsWhenLocationPermissionIsMissing()
        {
            SignIn();
            try
            {
                DeviceState.Deny<Permissions.LocationAlways>();
                var page = OpenAvailabilityPage();
                var model = (AvailabilityViewModel)page.BindingContext;
                WaitFor(() => model.ShowWarningWhenInUse && !model.ShowWarningRestricted && model.ShowMap);
                OnMain(() => Shell.Current.Navigation.PopToRootAsync());

                DeviceState.Deny<Permissions.LocationWhenInUse>();
                page = OpenAvailabilityPage();
                model = (AvailabilityViewModel)page.BindingContext;
                WaitFor(() => model.ShowWarningRestricted && !model.ShowWarningWhenInUse && !model.ShowMap
                    && MapContainer(page).Children.OfType<Grid>().SelectMany(g => g.Children.OfType<Label>()).Any(l => l.Text.Contains("does not have permission")));
                var banner = OnMain(() => page.FindByName<View>("WarningRestrictedContainer"));
                int seen = DeviceState.Records.Count;
                Tap(() => ((TapGestureRecognizer)banner.GestureRecognizers[0]).SendTapped(banner));
                Assert.Contains("settings: app", DeviceState.Records.Skip(seen));
            }
            finally
            {
                DeviceState.Grant<Permissions.LocationAlways>();
                DeviceState.Grant<Permissions.LocationWhenInUse>();
                OnMain(() => Shell.Current.Navigation.PopToRootAsync());
                WaitFor(() => CurrentPage?.Parent is ShellContent);
            }
        }

        // The header's swipe item runs this command; it flips the availability.
        static void Toggle(bool available)
        {
            if (OnMain(() => App.User.IsAvailable) != available)
                Tap(() => App.MainViewModel.AvailabilityToggleCommand.Execute(null));
            WaitFor(() => App.User.IsAvailable == available && !App.MainViewModel.IsUpdatingAvailability);
        }

        // The user taps the availability header on the orders screen (the collection view's one item, made from its template).
        static Availability OpenAvailabilityPage()
        {
            var header = OnMain(() =>
            {
                var view = OrderDetailTests.Tree(CurrentPage).OfType<DXCollectionView>().First(v => v.ItemsSource is System.Collections.IList list && list.Count == 1 && list[0] is MainViewModel);
                var item = (SwipeContainer)((DataTemplate)view.GetValue(DXCollectionView.ItemTemplateProperty)).CreateContent();
                item.BindingContext = ((System.Collections.IList)view.ItemsSource)[0];
                return item.ItemView;
            });
            Tap(() => ((TapGestureRecognizer)header.GestureRecognizers[0]).SendTapped(header));
            WaitFor(() => CurrentPage is Availability);
            return OnMain(() => (Availability)CurrentPage);
        }

        static Layout<View> MapContainer(Page page) => page.FindByName<Layout<View>>("MapContainer");

        static JToken LastPosted() => ServerState()["Availability"].Last(a => (string)a["UserID"] == Driver1);

        static JToken ServerUser() => ServerState()["Users"].First(u => (string)u["ID"] == Driver1);
    }
}
