/*
 * Map pin that holds a Location as its binding context, plus a stop type, and opens the first
 * matching upcoming order for that location. The constructor sets a default label, address and
 * position, then replaces each with the location's value when it is not blank.
 * ShowUpcomingOrderAsync chooses a lookup by stop type, filters with the search text of the
 * displayed list, and pushes a detail page for the first order that passes, or shows a toast.
 */
using System;
using System.Threading.Tasks;
using Plugin.StoreReview;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using ZXing.Client.Result;

namespace DalraBex.Mobile.Common
{
    public class RouteStopPin : Pin
    {
        #region Public Properties

        public Location? Location
        {
            get => (Location?)BindingContext;
        }

        public Order.RouteStopType StopType { get; set; }

        /// <summary>
        /// Each instance gets a new Guid, so two pins for the same location still have distinct
        /// IDs.
        /// </summary>
        public readonly Guid ID = Guid.NewGuid();
        #endregion

        #region Lifecycle

        public RouteStopPin(Location? location, Order.RouteStopType stopType)
        {
            // With a null location every default stays, including an empty Position.
            BindingContext = location;
            Label = "Unknown Location";
            Address = "Address Not Available";
            Position = new Xamarin.Forms.Maps.Position();
            StopType = stopType;

            if (location != null)
            {
                string name = location.DisplayName;
                if (!String.IsNullOrWhiteSpace(name)) Label = name;

                string address = location.ToShortAddressString();
                if (!String.IsNullOrWhiteSpace(address)) Address = address;

                Position = location.MapPosition;
            }
        }
        #endregion

        #region Commands
        public async Task ShowUpcomingOrderAsync()
        {
            var sw = DebugExtensions.BeginTiming();
            try
            {
                var location = Location;
                if (location != null)
                {
                    // App.DisplayStops decides which list's search query is used, so one pin can
                    // match different orders.
                    var dataSource = App.DisplayStops ? App.MainViewModel.UserStops : App.MainViewModel.UserOrders;

                    string searchQuery = dataSource.SearchQuery;

                    // Any stop type other than Collection or Delivery falls back to all upcoming
                    // orders.
                    var orderIds = StopType switch 
                    {
                        Order.RouteStopType.Collection => await App.Database.GetUpcomingCollectionsAsync(location.ID, searchQuery),
                        Order.RouteStopType.Delivery   => await App.Database.GetUpcomingDeliveriesAsync(location.ID, searchQuery),
                        _                              => await App.Database.GetUpcomingOrdersAsync(location.ID, searchQuery)
                    };

                    // Orders load one at a time in the returned order; the first non-null one that
                    // fits the filter ends the method.
                    foreach (var orderId in orderIds)
                    {
                        var order = await App.Database.GetOrderAsync(orderId);
                        if (order != null && order.FitsFilter())
                        {
                            await new OrderDetail(DataSource.OrderContext.Assigned, order).TryPushAsync();
                            return;
                        }
                    }
                    // Also reached when the id list is empty.
                    App.DisplayToast("No upcoming orders found for this location.");
                }
            }
            finally
            {
                // Timing is recorded even if a lookup or the push throws.
                DebugExtensions.EndTiming(sw, "ShowUpcomingOrderAsync");
            }
        }
        #endregion
    }
}
