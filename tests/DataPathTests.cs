using System;
using System.Linq;
using DalraBex.Mobile.Common;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;

namespace DalraBex.Mobile.Tests
{
    public class DataPathTests
    {
        // Sync -> Database -> the list context the main screen asks for; the toolbar scan searches the same store.
        [Fact]
        public void DownloadedOrderIsStoredListedAndFoundByTrackingNumber()
        {
            SignIn();
            var order = AddOrder(new { CurrentAssignedDriverID = Driver1 });
            Sync();
            var id = (Guid)order["ID"];
            Assert.Contains(App.Database.GetOrdersAsync(DataSource.OrderContext.Assigned).Result, o => o.ID == id);
            Assert.Contains(App.Database.SearchOrders((string)order["TrackingNumber"]).Result, o => o.ID == id);
            Assert.DoesNotContain(App.Database.GetOrdersAsync(DataSource.OrderContext.Unassigned).Result, o => o.ID == id);
        }

        // A change on the device (viewed) reaches the server with the next sync.
        [Fact]
        public void OrderMarkedViewedReachesTheServer()
        {
            SignIn();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            var order = App.Database.GetOrderAsync(id).Result;
            order.Viewed = true;
            order.ClientChanged = true;
            App.Database.InsertOrReplaceAsync(order).Wait();
            Sync();
            Assert.True((bool)ServerOrder(id)["Viewed"]);
        }
    }
}
