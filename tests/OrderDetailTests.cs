using System;
using System.Collections.Generic;
using System.Linq;
using Android;
using DalraBex.Mobile.Common;
using DevExpress.XamarinForms.DataGrid;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;

namespace DalraBex.Mobile.Tests
{
    public class OrderDetailTests
    {
        // List tap -> OrderDetail: the order is marked viewed on the device and posted (orderviewed); the location
        // panels show the addresses, tapping one copies it; the footer toggle marks it unread again.
        [Fact]
        public void OpeningAnOrderMarksItViewedShowsItsLocationsAndCopiesAnAddress()
        {
            SignIn();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, Viewed = false })["ID"];
            Sync();
            var detail = OpenDetail(id);
            Until(() => (bool)ServerOrder(id)["Viewed"] && App.Database.GetOrderAsync(id).Result.Viewed);
            WaitFor(() => Text(detail, "Mark as Unread") != null);
            Assert.NotNull(Text(detail, "100 Bank St"));
            Assert.NotNull(Text(detail, "501 Smyth Rd"));

            int mark = DeviceState.Records.Count;
            Tap(() => Send(OnMain(() => Text(detail, "501 Smyth Rd").Parent as View)));
            WaitFor(() => DeviceState.Records.Skip(mark).Any(r => r.StartsWith("clipboard: ") && r.Contains("501 Smyth Rd")));

            TapOn(detail, "Mark as Unread");
            Until(() => !App.Database.GetOrderAsync(id).Result.Viewed && Text(detail, "Mark as Read") != null);
            Back();
        }

        // A sync that brings the order assigned to another driver closes the page with its alert.
        [Fact]
        public void ReassignedOnTheServerClosesThePageWithItsAlert()
        {
            SignIn();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            var errors = PageTests.ErrorLogs();
            var detail = OpenDetail(id);
            Until(() => (bool)ServerOrder(id)["Viewed"]);
            int mark = DeviceState.Records.Count;
            Dispatch("Orders", new { ID = id, CurrentAssignedDriverID = Driver2 });
            Sync();
            WaitFor(() => CurrentPage?.Parent is ShellContent && Recorded(mark, "alert: DalraBex Mobile | This order has been"));
            // The reload after the viewed post, still under way when the order left, logs no error.
            WaitFor(() => !((OrderDetailViewModel)detail.BindingContext).UpdatingOrderViewed);
            Assert.Empty(PageTests.ErrorLogs().Except(errors));
        }

        // Accept on an unassigned order (canAlterOrderDriver asked, confirmed), then Reject: each reaches the server on sync.
        [Fact]
        public void AcceptThenRejectReachTheServer()
        {
            SignIn();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Guid.Empty })["ID"];
            Sync();
            var detail = OpenDetail(id, unassigned: true);
            DeviceState.Answers.Enqueue("Yes");
            TapOn(detail, "Accept");
            WaitFor(() => Text(detail, "Reject") != null);
            Sync();
            Assert.Equal(Driver1, (string)ServerOrder(id)["CurrentAssignedDriverID"]);

            int mark = DeviceState.Records.Count;
            DeviceState.Answers.Enqueue("Yes");
            TapOn(detail, "Reject");
            Until(() => (Guid)ServerOrder(id)["CurrentAssignedDriverID"] == Guid.Empty);
            WaitFor(() => CurrentPage?.Parent is ShellContent && Recorded(mark, "alert: DalraBex Mobile | This order has been unassigned from you"));
        }

        /// <summary>Waits, checking on the test's thread, for what the app stores (the database, the server).</summary>
        internal static void Until(Func<bool> condition, int seconds = 20)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>Whether the device recorded a line starting so since the mark (the count of records then).</summary>
        internal static bool Recorded(int mark, string start) => DeviceState.Records.Skip(mark).Any(r => r.StartsWith(start));

        internal static IList<Order> Orders(bool unassigned = false) => OnMain(() => unassigned ? (IList<Order>)App.MainViewModel.UnassignedOrders
            : App.DisplayStops ? App.MainViewModel.UserStops : App.MainViewModel.UserOrders);

        /// <summary>The user taps the order's row on the My Orders (or Unassigned) list; returns the detail page.</summary>
        internal static OrderDetail OpenDetail(Guid id, bool unassigned = false)
        {
            Back();
            DataGridView grid = null;
            WaitFor(() => Orders(unassigned).Any(o => o.ID == id)
                && (grid = Tree(CurrentPage).OfType<DataGridView>().FirstOrDefault(g => g.ItemsSource == Orders(unassigned))) != null);
            Tap(() => grid.RaiseTap(Orders(unassigned).First(o => o.ID == id)));
            WaitFor(() => CurrentPage is OrderDetail);
            return OnMain(() => (OrderDetail)CurrentPage);
        }

        /// <summary>The visible label or button showing this text, or null.</summary>
        internal static View Text(Element page, string text) => OnMain(() => Tree(page).OfType<View>().FirstOrDefault(v => Shown(v)
            && ((v as Label)?.Text == text || (v as DevExpress.XamarinForms.Editors.SimpleButton)?.Text == text)));

        static bool Shown(Element e) => e == null || e is Page || (!(e is VisualElement v) || v.IsVisible) && Shown(e.Parent);

        /// <summary>The user taps the visible, enabled button showing this text.</summary>
        internal static void TapOn(Element page, string text) => Tap(() => Send(Tree(page).OfType<View>().First(v => Shown(v) && v.IsEnabled
            && ((v as ScalableActionButton)?.Text ?? (v as ScalableButton)?.Text ?? (v as DevExpress.XamarinForms.Editors.SimpleButton)?.Text) == text)));

        internal static void Send(View view)
        {
            if (view is DevExpress.XamarinForms.Editors.SimpleButton button)
                button.SendClicked();
            else
                foreach (var gesture in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    gesture.SendTapped(view);
        }

        /// <summary>Back to the orders screen, as the app itself pops to it.</summary>
        internal static void Back()
        {
            OnMain(() => Common.ViewExtensions.TryPopToRootAsync());
            WaitFor(() => CurrentPage?.Parent is ShellContent);
        }

        /// <summary>The element and what it holds (a tab view's tabs too).</summary>
        internal static IEnumerable<Element> Tree(Element element) => new[] { element }.Concat(((IElementController)element).LogicalChildren
            .Concat((element as DevExpress.XamarinForms.Navigation.TabView)?.Items.Select(i => i.Content) ?? Enumerable.Empty<Element>()).SelectMany(Tree));
    }
}
