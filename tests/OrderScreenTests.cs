using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android;
using DalraBex.Mobile.Common;
using DevExpress.XamarinForms.DataGrid;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;
using static DalraBex.Mobile.Tests.OrderDetailTests;

namespace DalraBex.Mobile.Tests
{
    public class OrderScreenTests
    {
        // My Orders grid: rows in the order its sort columns give; a row's tap opens the order, its swipes open
        // navigation and Mark As; pulling the list down brings in an order the dispatcher just assigned.
        [Fact]
        public void MyOrdersAreSortedAndTheirGesturesWork()
        {
            SignIn();
            var low = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, DriverSortOrder = 50, DriverSortOrderDelivery = 50 })["ID"];
            var high = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, DriverSortOrder = 60, DriverSortOrderDelivery = 60 })["ID"];
            Sync();
            var grid = Grid<UserOrderList>("UserOrderListView");
            WaitFor(() => Rows(grid).Any(o => o.ID == low) && Rows(grid).Any(o => o.ID == high));
            var rows = OnMain(() => Rows(grid));
            Assert.True(rows.FindIndex(o => o.ID == high) < rows.FindIndex(o => o.ID == low));
            Assert.Equal(rows.OrderByDescending(o => o.SortIndex).Select(o => o.SortIndex), rows.Select(o => o.SortIndex));

            var order = rows.First(o => o.ID == low);
            Tap(() => grid.RaiseTap(order));
            WaitFor(() => CurrentPage is OrderDetail);
            Back();

            var launches = DeviceState.Records.Count(r => r.StartsWith("map:"));
            Tap(() => grid.StartSwipeItems[0].RaiseTap(order));
            WaitFor(() => DeviceState.Records.Count(r => r.StartsWith("map:")) > launches);

            Tap(() => grid.EndSwipeItems[0].RaiseTap(order));
            WaitFor(() => CurrentPage is MarkAs);
            Back();

            var added = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Tap(() => grid.RaisePullToRefresh());
            WaitFor(() => Rows(grid).Any(o => o.ID == added) && !grid.IsRefreshing);

            // Display Stops (Settings) on: a row per stop, collection and delivery; off: a row per order.
            Assert.True(OnMain(() => App.DisplayStops));
            Assert.Equal(2, rows.Count(o => o.ID == low));
            OnMain(() => App.DisplayStops = false);
            WaitFor(() => Rows(grid).Count(o => o.ID == low) == 1 && Rows(grid).Any(o => o.ID == added));
            OnMain(() => App.DisplayStops = true);
            WaitFor(() => Rows(grid).Count(o => o.ID == low) == 2);
        }

        // The Unassigned tab: driver1 (allowed) sees it with the orders no driver holds; driver2 (not allowed) has no such tab.
        [Fact]
        public void UnassignedTabShowsTheFreeOrdersOnlyToADriverAllowedThem()
        {
            SignIn("driver1");
            var free = (Guid)AddOrder(new { CurrentAssignedDriverID = Guid.Empty })["ID"];
            Sync();
            var grid = Grid<UnassignedOrderList>("UnassignedOrderListView");
            WaitFor(() => Rows(grid).Any(o => o.ID == free));
            Assert.All(OnMain(() => Rows(grid)), o => Assert.Equal(Guid.Empty, o.CurrentAssignedDriverID));
            Assert.Contains(OnMain(() => Tab("UnassignedOrderListTab")), OnMain(() => Tabs().Items));
            Tap(() => grid.RaiseTap(Rows(grid).First(o => o.ID == free)));
            WaitFor(() => CurrentPage is OrderDetail);
            Back();

            SignIn("driver2");
            WaitFor(() => App.Username == "driver2" && CurrentPage == Field<Page>("OrderListTabPage") && !App.IsSynchronizing);
            Assert.DoesNotContain(OnMain(() => Tab("UnassignedOrderListTab")), OnMain(() => Tabs().Items));
        }

        // The map tab (its header tapped): a pin per stop of my orders; its info window opens the next order there, or
        // tells that none is left there.
        [Fact]
        public void MapPinOpensTheNextOrderAtItsStop()
        {
            SignIn();
            var (place, location) = NewLocation();
            var (gone, goneLocation) = NewLocation();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, CollectionLocationID = location })["ID"];
            var moved = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, CollectionLocationID = goneLocation })["ID"];
            Sync();
            Tap(() => Tab("UserOrderMapTab").HeaderContent.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(null));
            WaitFor(() => Tabs().SelectedItem == Tab("UserOrderMapTab"));
            var map = OnMain(() => View<UserOrderMap>().FindByName<DriverMap>("Map"));
            var markers = OnMain(() =>
            {
                var renderer = Xamarin.Forms.Internals.Registrar.Registered.GetHandlerForObject<Xamarin.Forms.Maps.Android.MapRenderer>(map, Android.App.Application.Context);
                renderer.SetElement(map);
                return renderer.Control.Map;
            });
            WaitFor(() => markers.Markers.Any(m => m.Title == place) && markers.Markers.Any(m => m.Title == gone));

            // The second order leaves its stop (as a sync stores it) before the pins are drawn again.
            var order = App.Database.GetOrderAsync(moved).Result;
            order.CollectionLocationID = Guid.NewGuid();
            App.Database.InsertOrReplaceAsync(order).Wait();
            Tap(() => markers.ClickInfoWindow(markers.Markers.First(m => m.Title == gone)));
            WaitFor(() => DeviceState.Records.Contains("toast: No upcoming orders found for this location."));

            Tap(() => markers.ClickInfoWindow(markers.Markers.First(m => m.Title == place)));
            WaitFor(() => (CurrentPage?.BindingContext as OrderDetailViewModel)?.Order?.ID == id);
            Back();
            OnMain(() => Tabs().SelectedItem = Tab("UserOrderListTab"));
        }

        // Search (toolbar): the list keeps the orders whose tracking, PO, reference, incoming or outgoing tracking number
        // holds the text; clearing it brings every order back.
        [Fact]
        public void SearchNarrowsTheListByEachNumber()
        {
            SignIn();
            var key = Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            var numbers = new[] { "PurchaseOrderNumber", "ReferenceNumber", "IncomingTrackingNumber", "OutgoingTrackingNumber" };
            var ids = numbers.Select(n => (Guid)AddOrder(new Dictionary<string, object> { ["CurrentAssignedDriverID"] = Driver1, [n] = n + key })["ID"]).ToList();
            var tracked = AddOrder(new { CurrentAssignedDriverID = Driver1 });
            Sync();
            var grid = Grid<UserOrderList>("UserOrderListView");
            WaitFor(() => Rows(grid).Any(o => o.ID == (Guid)tracked["ID"]));
            Tap(() => Toolbar(App.MainViewModel.ToolbarSearchCommand));
            var bar = OnMain(() => Field<SearchBar>("SearchBar"));
            WaitFor(() => bar.IsVisible);

            for (int i = 0; i < numbers.Length; i++)
            {
                OnMain(() => bar.Text = (numbers[i] + key).Substring(2));
                WaitFor(() => Rows(grid).Count > 0 && Rows(grid).All(o => o.ID == ids[i]));
            }
            OnMain(() => bar.Text = ((string)tracked["TrackingNumber"]).Substring(2));
            WaitFor(() => Rows(grid).Count > 0 && Rows(grid).All(o => o.ID == (Guid)tracked["ID"]));

            Tap(() => Toolbar(App.MainViewModel.ToolbarSearchCommand));
            WaitFor(() => Rows(grid).Select(o => o.ID).Distinct().Count() > ids.Count + 1);
        }

        // Filter (toolbar action sheet): Unread and Today's narrow the list, its title and the pins; All shows everything.
        [Fact]
        public void FilterNarrowsTheListTitleAndPins()
        {
            SignIn();
            var noon = DateTime.Today.AddHours(12).ToUniversalTime();
            var (place, location) = NewLocation();
            var unread = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, Viewed = false, EarliestTimeReadyBy = noon, TimeReadyBy = noon, EarliestTimeDueBy = noon, TimeDueBy = noon })["ID"];
            var later = noon.AddDays(3);
            var read = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, Viewed = true, CollectionLocationID = location, EarliestTimeReadyBy = later, TimeReadyBy = later, EarliestTimeDueBy = later, TimeDueBy = later })["ID"];
            Sync();
            var grid = Grid<UserOrderList>("UserOrderListView");
            WaitFor(() => Rows(grid).Any(o => o.ID == unread) && Rows(grid).Any(o => o.ID == read) && Pins().Any(p => p.Label == place));
            var page = OnMain(() => CurrentPage);

            FilterBy("Unread Orders");
            WaitFor(() => page.Title == "Unread" && Rows(grid).All(o => !o.Viewed) && Rows(grid).Any(o => o.ID == unread) && Pins().All(p => p.Label != place));

            FilterBy("Today's Orders");
            WaitFor(() => page.Title == "Today" && Rows(grid).All(o => o.IsDueToday) && Rows(grid).Any(o => o.ID == unread) && Rows(grid).All(o => o.ID != read)
                && Rows(grid).All(o => o.TrackingNumber != "ACME-1003") && Pins().All(p => p.Label != place));

            // Seeded ACME-1003 is due tomorrow.
            FilterBy("All Orders");
            WaitFor(() => page.Title == "Orders" && Rows(grid).Any(o => o.ID == read) && Rows(grid).Any(o => o.TrackingNumber == "ACME-1003")
                && Pins().Any(p => p.Label == place));
        }

        static void FilterBy(string answer)
        {
            DeviceState.Answers.Enqueue(answer);
            Tap(() => Toolbar(App.MainViewModel.ToolbarFilterCommand));
        }

        // The server's canAlterOrderDriver refuses an order another driver took meanwhile: nothing changes, and the
        // sync offered brings the change in.
        [Fact]
        public void AcceptRefusedByTheServerOffersASync()
        {
            SignIn();
            var free = (Guid)AddOrder(new { CurrentAssignedDriverID = Guid.Empty })["ID"];
            Sync();
            var unassigned = Grid<UnassignedOrderList>("UnassignedOrderListView");
            WaitFor(() => Rows(unassigned).Any(o => o.ID == free));
            Dispatch("Orders", new { ID = free, CurrentAssignedDriverID = Driver2 });
            OnMain(() => Tabs().SelectedItem = Tab("UnassignedOrderListTab"));
            Select(unassigned, free);
            DeviceState.Answers.Enqueue("Synchronize");
            Tap(() => Send(Field<ScalableActionButton>("ReassignmentButton")));
            WaitFor(() => Rows(unassigned).All(o => o.ID != free));
            Assert.Contains(DeviceState.Records, r => r.StartsWith("alert:") && r.Contains("assigned to another driver"));
            Assert.Equal(Driver2, (string)ServerOrder(free)["CurrentAssignedDriverID"]);
            OnMain(() => Tabs().SelectedItem = Tab("UserOrderListTab"));
        }

        // Multi-select (toolbar) on My Orders: two orders rejected at once reach the server unassigned; one accepted
        // from Unassigned (selecting it tells the view Accept now shows) is mine again; Transfer and Mark As open for the whole selection, and selection mode ends.
        [Fact]
        public void MultiSelectRejectsAcceptsAndOpensActionsForTheSelection()
        {
            SignIn();
            var a = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            var b = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            var mine = Grid<UserOrderList>("UserOrderListView");
            Select(mine, a, b);
            Assert.Equal("Reject Assignments", OnMain(() => App.MainViewModel.ReassignmentActionText));
            DeviceState.Answers.Enqueue("Yes");
            Tap(() => Send(Field<ScalableActionButton>("ReassignmentButton")));
            WaitFor(() => !App.MainViewModel.IsSelecting && Rows(mine).All(o => o.ID != a && o.ID != b));
            Until(() => ServerState()["Orders"].Count(o => ((string)o["ID"] == a.ToString() || (string)o["ID"] == b.ToString())
                && (Guid)o["CurrentAssignedDriverID"] == Guid.Empty) == 2);

            OnMain(() => Tabs().SelectedItem = Tab("UnassignedOrderListTab"));
            var notified = new System.Collections.Concurrent.ConcurrentQueue<string>();
            System.ComponentModel.PropertyChangedEventHandler handler = (s, e) => notified.Enqueue(e.PropertyName);
            App.MainViewModel.PropertyChanged += handler;
            Select(Grid<UnassignedOrderList>("UnassignedOrderListView"), a);
            App.MainViewModel.PropertyChanged -= handler;
            Assert.Contains("ShowAccept", notified);
            DeviceState.Answers.Enqueue("Yes");
            Tap(() => Send(Field<ScalableActionButton>("ReassignmentButton")));
            Until(() => (string)ServerOrder(a)["CurrentAssignedDriverID"] == Driver1);
            OnMain(() => Tabs().SelectedItem = Tab("UserOrderListTab"));

            var c = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            foreach (var (button, page) in new[] { ("TransferButton", typeof(Transfer)), ("MarkAsButton", typeof(MarkAs)) })
            {
                Select(mine, a, c);
                Tap(() => Send(Field<ScalableActionButton>(button)));
                WaitFor(() => page.IsInstanceOfType(CurrentPage) && !App.MainViewModel.IsSelecting);
                var orders = OnMain(() => (IEnumerable<Order>)page.GetProperty("Orders").GetValue(CurrentPage));
                Assert.Equal(new[] { a, c }, orders.Select(o => o.ID).Distinct());
                Back();
            }
        }

        // Synchronize (flyout), the WorkManager job while the app is in the background, and the foreground sync timer each
        // bring the dispatcher's changes in: an order assigned appears, one taken away leaves.
        [Fact]
        public void SyncBringsTheServersChangesIn()
        {
            SignIn();
            var grid = Grid<UserOrderList>("UserOrderListView");
            var taken = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            WaitFor(() => Rows(grid).Any(o => o.ID == taken));

            // Synchronize in the flyout, a few seconds after the last sync, with the seeded sync interval.
            Dispatch("Orders", new { ID = taken, CurrentAssignedDriverID = Driver2 });
            var added = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            System.Threading.Thread.Sleep(3000);
            Tap(() => Send(Field<ScalableActionButton>("SynchronizeButton")));
            WaitFor(() => Rows(grid).Any(o => o.ID == added) && Rows(grid).All(o => o.ID != taken));
            OnMain(() => Shell.Current.FlyoutIsPresented = false);
            Dispatch("Users", new { ID = Driver1, SyncIntervalActive = 2 });
            Sync();
            WaitFor(() => App.SyncIntervalForeground == 2000);

            // In the background the WorkManager job syncs; back in front, the list shows what it brought.
            var background = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            var runs = DeviceState.Records.Count(r => r == "work: SyncWorker Success");
            DeviceState.PressHome();
            WaitFor(() => DeviceState.Records.Count(r => r == "work: SyncWorker Success") > runs);
            Assert.NotNull(App.Database.GetOrderAsync(background).Result);
            DeviceState.OpenApp();
            WaitFor(() => Rows(grid).Any(o => o.ID == background) && !App.IsSynchronizing);

            // In front, the sync service's timer syncs every 2 s.
            var timed = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            WaitFor(() => Rows(grid).Any(o => o.ID == timed));

            Dispatch("Users", new { ID = Driver1, SyncIntervalActive = 60 });
            WaitFor(() => App.SyncIntervalForeground == 60000);
            DeviceState.PressHome();
            DeviceState.OpenApp();
            WaitFor(() => !App.IsInBackground && !App.IsSynchronizing);
        }

        // A failed sync shows: the header's data sync reads OFF while the network is off and ON after the next good sync;
        // an error answer to the upload reads "Update failed (Error Code 503)" in the sync tray.
        [Fact]
        public void FailedSyncShowsInTheHeaderAndTheTray()
        {
            SignIn();
            string DataSync() => OnMain(() => App.MainViewModel.BackgroundServiceStatusText.Spans.Last().Text);
            DeviceState.NetworkAccess = Xamarin.Essentials.NetworkAccess.None;
            try
            {
                Sync();
                Assert.Equal("OFF", DataSync());
            }
            finally { DeviceState.NetworkAccess = Xamarin.Essentials.NetworkAccess.Internet; }
            Sync();
            Assert.Equal("ON", DataSync());

            var order = App.Database.GetOrderAsync(Orders()[0].ID).Result;
            order.ClientChanged = true;
            App.Database.InsertOrReplaceAsync(order).Wait();
            Outage(503);
            try
            {
                Sync();
                WaitFor(() => Field<Label>("SyncTrayLabel").Text == "Update failed (Error Code 503)");
            }
            finally { Outage(0); }
            Sync();
            WaitFor(() => Field<Label>("SyncTrayLabel").Text == "Update complete");
        }

        // After a sync, once NextRatingPromptDate has passed, "Enjoying DalraBex Mobile?" shows: Yes asks the store for a
        // review (and waits a year), No opens Support, Ignore waits 14 days.
        [Fact]
        public void RatingPromptYesNoAndIgnore()
        {
            SignIn();
            var inquiry = OnMain(() => Field<Inquiry>("RatingInquiry"));
            var requests = Plugin.StoreReview.CrossStoreReview.Requests.Count;
            AwaitPrompt(inquiry);
            Tap(() => Send(inquiry.FindByName<View>("PositiveResponse")));
            WaitFor(() => !inquiry.IsVisible && Plugin.StoreReview.CrossStoreReview.Requests.Count == requests + 1);
            Assert.True(OnMain(() => App.NextRatingPromptDate) > DateTime.UtcNow.AddDays(364));

            AwaitPrompt(inquiry);
            Tap(() => Send(inquiry.FindByName<View>("NegativeResponse")));
            WaitFor(() => CurrentPage is Support && !inquiry.IsVisible);
            Assert.True(OnMain(() => App.NextRatingPromptDate) > DateTime.UtcNow.AddDays(13));
            Back();

            AwaitPrompt(inquiry);
            Tap(() => Send(inquiry.FindByName<View>("IgnoreButton")));
            WaitFor(() => !inquiry.IsVisible);
            Assert.InRange(OnMain(() => App.NextRatingPromptDate).Value, DateTime.UtcNow.AddDays(13), DateTime.UtcNow.AddDays(15));
            Assert.Equal(requests + 1, Plugin.StoreReview.CrossStoreReview.Requests.Count);
        }

        static void AwaitPrompt(Inquiry inquiry)
        {
            OnMain(() => App.NextRatingPromptDate = DateTime.UtcNow.AddMinutes(-1));
            Sync();
            WaitFor(() => inquiry.IsVisible, 30);
        }

        /// <summary>The user turns on multi-select (toolbar; an action or a page opened for the selection ended it) and taps
        /// each order's row.</summary>
        static void Select(DataGridView grid, params Guid[] ids)
        {
            // The rows show unselected once the tray of an earlier selection has faded out.
            WaitFor(() => ids.All(id => Rows(grid).Any(o => o.ID == id && !o.IsSelected)));
            Tap(() => Toolbar(App.MainViewModel.ToolbarMultiSelectCommand));
            foreach (var id in ids)
            {
                Tap(() => grid.RaiseTap(Rows(grid).First(o => o.ID == id)));
                WaitFor(() => App.MainViewModel.SelectedOrders.Any(o => o.ID == id));
            }
        }

        static (string, Guid) NewLocation()
        {
            var place = "Depot " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var id = Guid.NewGuid();
            Dispatch("Locations", new { ID = id, Company = place, Address1 = "1 Test Rd", City = "Ottawa", LatitudeLongitude = "45.43,-75.68", Archived = false });
            return (place, id);
        }

        /// <summary>The pins on the map tab.</summary>
        static IList<Xamarin.Forms.Maps.Pin> Pins() => View<UserOrderMap>().FindByName<DriverMap>("Map").Pins;

        static List<Order> Rows(DataGridView grid) => grid.VisibleItems.Cast<Order>().ToList();

        /// <summary>The user taps the orders page's toolbar item bound to this command.</summary>
        static void Toolbar(Command command)
            => ((IMenuItemController)CurrentPage.ToolbarItems.First(t => t.Command == command)).Activate();

        /// <summary>A named grid of one of the order screen's tab views.</summary>
        static DataGridView Grid<TView>(string name) where TView : View
            => OnMain(() => View<TView>().FindByName<DataGridView>(name));

        static TView View<TView>() where TView : View => Field<TView>(typeof(TView).Name);

        static DevExpress.XamarinForms.Navigation.TabView Tabs() => Field<DevExpress.XamarinForms.Navigation.TabView>("OrderListTabView");

        static DevExpress.XamarinForms.Navigation.TabViewItem Tab(string name) => Field<DevExpress.XamarinForms.Navigation.TabViewItem>(name);

        /// <summary>Main builds the order screen in code and keeps its parts in private fields.</summary>
        static T Field<T>(string name) => (T)typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App.Main);
    }
}
