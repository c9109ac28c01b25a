/*
 * Opens each page and popup the app can show on the main thread, checking that it becomes the
 * current page, that popping returns to the shell root, and that no crash is recorded. One
 * assigned order is created on the server and synced down so order pages get a stored order. The
 * server's error logs are read before and after, and only new entries fail the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalraBex.Mobile.Common;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;
using Context = DalraBex.Mobile.Common.DataSource.OrderContext;

namespace DalraBex.Mobile.Tests
{
    public class PageTests
    {
        // Each page the app opens, built and pushed as the app does, becomes the current page with nothing thrown or logged.
        // (Login and Main: AppStartTests and SignIn.)
        [Fact]
        public void EachPageOpensWithoutAThrow()
        {
            SignIn();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            var order = App.Database.GetOrderAsync(id).Result;
            var orders = new List<Order> { order };
            // This is a baseline of existing server error logs, so that only logs written during
            // these openings count.
            var errors = ErrorLogs();
            // Each name must equal the page's runtime type name, because the wait compares it.
            // ScanList appears twice: once with the order, once empty with unmatched text.
            var opens = new (string name, Func<Task> open)[]
            {
                ("OrderDetail", () => new OrderDetail(Context.Assigned, order).TryPushAsync()),
                ("MarkAs", () => new MarkAs(Context.Assigned, order).TryPushAsync()),
                ("EditOrder", () => new EditOrder(Context.Assigned, order).TryPushAsync()),
                ("Options", () => App.Main.DisplayOptionsAsync()),
                ("Availability", () => new Availability().TryPushAsync()),
                ("TimeSession", () => App.Main.DisplaySessionAsync()),
                ("Support", () => App.Main.DisplaySupportAsync()),
                ("Transfer", () => new Transfer(Context.Assigned, orders).TryPushAsync()),
                ("ScanList", () => new ScanList(orders).TryPushAsync()),
                ("ScanList", () => new ScanList(new List<Order>(), "NOT-FOUND").TryPushAsync()),
                ("Photo", () => new Photo(Context.Assigned, Photo.ImageContext.OrderDetail, order).TryPushAsync()),
                ("SignaturePad", () => new Common.SignaturePad(Context.Assigned, orders, OrderImage.SignatureType.Delivery).TryPushAsync()),
                ("LocationDetail", () => new LocationDetail(Context.Assigned, order, order.DeliveryLocation).TryPushAsync()),
                ("COD", () => new COD(Context.Assigned, orders).TryPushAsync()),
                ("StatusUpdate", () => new StatusUpdate(Context.Assigned, order).TryPushAsync()),
                ("NotificationContent", () => { new Notification(Notification.NotificationType.Push, Notification.EventType.Unknown, "Hello", "New order", true, id).Show(false); return Task.CompletedTask; }),
            };
            foreach (var (name, open) in opens)
            {
                OnMain(open);
                WaitFor(() => CurrentPage?.GetType().Name == name);
                // Popping to root and waiting for a ShellContent child means each opening starts
                // from the orders list.
                OnMain(() => Shell.Current.Navigation.PopToRootAsync());
                WaitFor(() => CurrentPage?.Parent is ShellContent);
                // This is checked inside the loop so a crash points at the page just opened.
                Assert.Empty(Android.DeviceState.Crashes);
            }
            // Inquiry is a view on the orders page (the rating prompt), not a page.
            Assert.True(OnMain(() => OrderDetailTests.Tree(CurrentPage).OfType<Inquiry>().Any()));
            var logged = ErrorLogs().Except(errors).ToList();
            Assert.True(logged.Count == 0, string.Join("\n", logged));
        }

        /// <summary>
        /// This syncs first so logs written by the app reach the server before its state is read.
        /// Each entry becomes its message and stack trace joined by a space.
        /// </summary>
        internal static List<string> ErrorLogs()
        {
            Sync();
            return ServerState()["ErrorLogs"].Select(e => $"{e["Message"]} {e["StackTrace"]}").ToList();
        }
    }
}
