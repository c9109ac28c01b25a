/*
 * Extension methods that tally what a sync payload carries, merge the server's copy of the
 * signed-in user into the local one and save it, decide whether an order passes the current list
 * filter and search text, turn SQLite result rows into objects or Order instances, and re-mark
 * selected orders. Several of them read app-wide state on App at call time: the current filter,
 * the main view model, DisplayStops and InitialSyncCompleted. So the same order can pass or fail
 * depending on what the UI is showing. ObjectCounts and Sum work as a pair: ObjectCounts gives the
 * named per-payload tallies, and Sum adds one such list into a running total built from the same
 * key set.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Xamarin.Essentials;
using Xamarin.Forms;
using DalraBex.Mobile.Common.Logging;
using System.Diagnostics;
using Debug = System.Diagnostics.Debug;
using static DalraBex.Mobile.Common.Order;
using System.Collections;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Holds no state of its own; anything shared comes from App or from the arguments.
    /// </summary>
    public static class DalraBexFrameworkExtensions
    {
        /// <summary>
        /// Adds the element counts of all the payload's collections, with a null collection
        /// counting as zero. Then it adds one each for a non-null User and a non-null UserLocation.
        /// Example: 3 Orders, 2 Customers and a User, with everything else null, gives 3 + 2 + 1 =
        /// 6. A null payload throws NullReferenceException at the first property access, because
        /// the method dereferences it directly.
        /// </summary>
        public static int Count(this Payload payload)
        {
            int count = 0;
            count += payload.ActivityLogs?.Count() ?? 0;
            count += payload.Customers?.Count() ?? 0;
            count += payload.Drivers?.Count() ?? 0;
            count += payload.ErrorLogs?.Count() ?? 0;
            count += payload.Images?.Count() ?? 0;
            count += payload.Items?.Count() ?? 0;
            count += payload.Locations?.Count() ?? 0;
            count += payload.Modifiers?.Count() ?? 0;
            count += payload.OrderActions?.Count() ?? 0;
            count += payload.Orders?.Count() ?? 0;
            count += payload.OrdersToDelete?.Count() ?? 0;
            count += payload.PredefinedStatuses?.Count() ?? 0;
            count += payload.PriceSets?.Count() ?? 0;
            count += payload.Sessions?.Count() ?? 0;
            count += payload.StatusChanges?.Count() ?? 0;
            count += payload.Transfers?.Count() ?? 0;
            count += payload.Vehicles?.Count() ?? 0;
            // User and UserLocation are single objects, so each adds at most one, matching the 0/1
            // entries in ObjectCounts.
            if (payload.User != null) count++;
            if (payload.UserLocation != null) count++;
            return count;

        }

        /// <summary>
        /// Gives the same tallies as Count, broken out by name, so the values always add up to
        /// Count's result. Every name gets an entry even when its value is zero. Sum relies on
        /// that, because it only adds keys already present in the target. SortedList.Add throws on
        /// a duplicate key, so each name may appear once only.
        /// </summary>
        public static SortedList<string, int> ObjectCounts(this Payload payload)
        {
            SortedList<string, int> counts = new SortedList<string, int>();
            counts.Add("ActivityLogs", payload.ActivityLogs?.Count() ?? 0);
            counts.Add("Customers", payload.Customers?.Count() ?? 0);
            counts.Add("Drivers", payload.Drivers?.Count() ?? 0);
            counts.Add("ErrorLogs", payload.ErrorLogs?.Count() ?? 0);
            counts.Add("Images", payload.Images?.Count() ?? 0);
            counts.Add("Items", payload.Items?.Count() ?? 0);
            counts.Add("Locations", payload.Locations?.Count() ?? 0);
            counts.Add("Modifiers", payload.Modifiers?.Count() ?? 0);
            counts.Add("OrderActions", payload.OrderActions?.Count() ?? 0);
            counts.Add("Orders", payload.Orders?.Count() ?? 0);
            counts.Add("OrdersToDelete", payload.OrdersToDelete?.Count() ?? 0);
            counts.Add("PredefinedStatuses", payload.PredefinedStatuses?.Count() ?? 0);
            counts.Add("PriceSets", payload.PriceSets?.Count() ?? 0);
            counts.Add("Sessions", payload.Sessions?.Count() ?? 0);
            counts.Add("StatusChanges", payload.StatusChanges?.Count() ?? 0);
            counts.Add("Transfers", payload.Transfers?.Count() ?? 0);
            counts.Add("User", payload.User == null ? 0 : 1);
            counts.Add("UserLocation", payload.UserLocation == null ? 0 : 1);
            counts.Add("Vehicles", payload.Vehicles?.Count() ?? 0);
            return counts;
        }

        /// <summary>
        /// Adds each value in from into the entry with the same key in to, changing to in place.
        /// Keys found only in from are dropped. Keys found only in to are left alone. Example: to
        /// {Orders: 3, Users: 1} and from {Orders: 2, Extra: 5} leave to as {Orders: 5, Users: 1}.
        /// If either list is null, nothing changes.
        /// </summary>
        public static void Sum(this SortedList<string, int> to, SortedList<string, int> from)
        {
            if (to != null & from != null)
            {
                foreach (string key in from.Keys)
                {
                    if (to.ContainsKey(key))
                    {
                        to[key] += from[key];
                    }
                }
            }
        }

        /// <summary>
        /// Copies the server's settings from payload.User onto the local user field by field, works
        /// out IsAvailable, then saves the user. Members not listed here, such as ID, keep their
        /// local values. Because the method is async void, callers can't await it and get control
        /// back at the first await, so the save may finish after the caller moves on. Exceptions
        /// raised inside the try are reported through ErrorLog rather than thrown to the caller.
        /// </summary>
        public static async void UpdateFrom(this User user, Payload payload)
        {
            try
            {
                // A null user or payload makes the whole call a no-op.
                if (user != null && payload != null)
                {
                    // A payload with no User, given a non-null user and payload, is read as the
                    // account having been removed and goes to the logout branch below.
                    User newUser = payload.User;
                    if (newUser != null)
                    {
                        user.AllowClockInOut = newUser.AllowClockInOut;
                        user.AllowMobileAccess = newUser.AllowMobileAccess;
                        user.AllowOldSignatures = newUser.AllowOldSignatures;
                        user.AllowOrderEdit = newUser.AllowOrderEdit;
                        user.AllowOrderPrices = newUser.AllowOrderPrices;
                        user.AllowTransfer = newUser.AllowTransfer;
                        user.AllowUnassignedOrders = newUser.AllowUnassignedOrders;
                        user.AllowVehicle = newUser.AllowVehicle;
                        user.AutoStartLocationUpdates = newUser.AutoStartLocationUpdates;
                        user.CoerceOrderContact = newUser.CoerceOrderContact;
                        user.CollectionProximityRestriction = newUser.CollectionProximityRestriction;
                        user.CollectionVerificationScanRestriction = newUser.CollectionVerificationScanRestriction;
                        user.DeliveryProximityRestriction = newUser.DeliveryProximityRestriction;
                        user.DeliveryVerificationScanRestriction = newUser.DeliveryVerificationScanRestriction;
                        user.DriverLastVehicle = newUser.DriverLastVehicle;
                        user.Email = newUser.Email;
                        user.FirstName = newUser.FirstName;
                        user.LastName = newUser.LastName;
                        user.LocationProximityRadius = newUser.LocationProximityRadius;
                        user.LocationSyncInterval = newUser.LocationSyncInterval;
                        user.LocationUpdateInterval = newUser.LocationUpdateInterval;
                        user.NavigationPreference = newUser.NavigationPreference;
                        user.OrderDimensions = newUser.OrderDimensions;
                        user.OrderListType = newUser.OrderListType;
                        user.SyncIntervalBackground = newUser.SyncIntervalBackground;
                        user.SyncIntervalForeground = newUser.SyncIntervalForeground;
                        // Availability rule. When the payload says false, the user is forced
                        // unavailable. When it says true after the first sync has completed, the
                        // in-memory value is kept. When it says true before the first sync, the
                        // stored copy decides. Trace: stored user has the same ID with IsAvailable
                        // false, so the user stays unavailable. Stored user is null or has another
                        // ID, so the user becomes available (true).
                        if (payload.Available)
                        {
                            // Keep availability state if we're not connecting the first time (mostly relevant for drivers)
                            if (!App.InitialSyncCompleted)
                            {
                                // savedUser may be null; the ?. makes the ID comparison false,
                                // which leads to the account-switch branch.
                                User savedUser = await DependencyService.Get<IStorageService>().GetUserAsync();
                                if (savedUser?.ID == user.ID)
                                {
                                    // If we're restarting, user hasn't deliberately changed their availability state.
                                    user.IsAvailable = savedUser.IsAvailable;
                                }
                                else
                                {
                                    // If we're switching accounts, adopt default availability
                                    user.IsAvailable = payload.Available;
                                }
                            }
                            else { /* Keep current state */ }

                        }
                        else
                        {
                            user.IsAvailable = payload.Available;
                        }
                        // Saved only after IsAvailable is resolved, so the stored copy matches the
                        // in-memory user that the availability rule above reads on the next start.
                        await App.StorageService.UpdateUserAsync(user);
                    }
                    else
                    {
                        // User got deleted on server side: log out.
                        await Login.LogOut(false);
                    }
                }
            }
            catch (Exception x)
            {
                // NOK: Storage failed.
                await new ErrorLog(x).SendAsync();
            }
        }

        /// <summary>
        /// Same logic as the overload below, but takes the filter from App.CurrentOrderFilter; keep
        /// the two switch statements in step.
        /// </summary>
        public static bool FitsFilter(this Order order)
        {
            switch (App.CurrentOrderFilter)
            {
                case DataSource.OrderFilter.TimeWindowInterceptToday:
                    return order.IsDueToday;
                case DataSource.OrderFilter.UserAssignedNotViewed:
                    // True unless the order is both assigned to the user and already viewed.
                    // Example: assigned and viewed gives false; assigned and not viewed gives
                    // true; not assigned gives true whatever Viewed is.
                    return order.IsAssignedToUser == false || (order.IsAssignedToUser && !order.Viewed);
                // Any other filter value lets every order through.
                default:
                    return true;
            }
        }

        public static bool FitsFilter(this Order order, DataSource.OrderFilter filter)
        {
            switch (filter)
            {
                case DataSource.OrderFilter.TimeWindowInterceptToday:
                    return order.IsDueToday;
                case DataSource.OrderFilter.UserAssignedNotViewed:
                    return order.IsAssignedToUser == false || (order.IsAssignedToUser && !order.Viewed);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Takes the search text from the stops list when App.DisplayStops is set, otherwise from
        /// the orders list, so the result follows whichever list is on screen.
        /// </summary>
        public static bool FitsSearch(this Order order)
        {
            MainViewModel viewModel = App.MainViewModel;
            DataSource source = App.DisplayStops ? viewModel.UserStops : viewModel.UserOrders;
            string query = source.SearchQuery;
            return FitsSearch(order, query);
        }

        /// <summary>
        /// A null, empty or whitespace-only query matches every order. Otherwise the query is
        /// trimmed and lowercased, so " AB12 " becomes "ab12" before comparison. One matching field
        /// among the five is enough, and the || stops at the first match.
        /// </summary>
        public static bool FitsSearch(this Order order, string query)
        {
            if (!String.IsNullOrWhiteSpace(query))
            {
                query = query.Trim().ToLower();
                return order.TrackingNumber.ContainsCaseInsensitive(query) ||
                    order.PurchaseOrderNumber.ContainsCaseInsensitive(query) ||
                    order.OutgoingTrackingNumber.ContainsCaseInsensitive(query) ||
                    order.IncomingTrackingNumber.ContainsCaseInsensitive(query) ||
                    order.ReferenceNumber.ContainsCaseInsensitive(query);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Builds a T for each row by setting every property returned by GetProperties from the
        /// column of the same name. Each of those properties therefore needs a matching column, and
        /// the column's value must fit the property's type, because SetValue doesn't parse or
        /// convert the value. The reader is read to its end. With no rows the result is an empty
        /// list, never null.
        /// </summary>
        public static List<T> GetObjects<T>(this SqliteDataReader reader) where T : new()
        {
            List<T> objects = new List<T>();
            // The property list is fetched once, not once per row.
            PropertyInfo[] properties = typeof(T).GetProperties();
            // Without rows the loop is skipped and an empty list is returned.
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    T _object = new T();
                    foreach (PropertyInfo property in properties)
                    {
                        property.SetValue(_object, reader[property.Name]);
                    }
                    objects.Add(_object);
                }
            }
            return objects;
        }

        /// <summary>
        /// Builds Order objects from rows by fixed column names. All these columns must be in the
        /// query, even ones that are often null. The ordinals are looked up once, after the HasRows
        /// check, so an empty result returns an empty list before any column name is checked. Rows
        /// are added in the order the reader returns them.
        /// </summary>
        public static List<Order> ToOrderList(this SqliteDataReader reader)
        {
            List<Order> orders = new List<Order>();
            if (reader.HasRows)
            {
                int idOrdinal = reader.GetOrdinal("ID");
                int assignedDriverOrdinal = reader.GetOrdinal("CurrentAssignedDriverID");
                int collectionLocationOrdinal = reader.GetOrdinal("CollectionLocationID");
                int deliveryLocationOrdinal = reader.GetOrdinal("DeliveryLocationID");
                int statusIDOrdinal = reader.GetOrdinal("StatusID");
                int collectedByDriverIDOrdinal = reader.GetOrdinal("CollectedByDriverID");
                int deliveredByDriverIDOrdinal = reader.GetOrdinal("DeliveredByDriverID");
                int customerIDOrdinal = reader.GetOrdinal("CustomerID");
                int priceSetIDOrdinal = reader.GetOrdinal("PriceSetID");
                int lastModifiedByIDOrdinal = reader.GetOrdinal("LastModifiedBy");
                int timeReadyByOrdinal = reader.GetOrdinal("TimeReadyBy");
                int timeDueByOrdinal = reader.GetOrdinal("TimeDueBy");
                int earliestTimeReadyByOrdinal = reader.GetOrdinal("EarliestTimeReadyBy");
                int earliestTimeDueByOrdinal = reader.GetOrdinal("EarliestTimeDueBy");
                int whenCollectedOrdinal = reader.GetOrdinal("WhenCollected");
                int whenDeliveredOrdinal = reader.GetOrdinal("WhenDelivered");
                int collectionDurationStartOrdinal = reader.GetOrdinal("CollectionDurationStart");
                int collectionDurationEndOrdinal = reader.GetOrdinal("CollectionDurationEnd");
                int deliveryDurationStartOrdinal = reader.GetOrdinal("DeliveryDurationStart");
                int deliveryDurationEndOrdinal = reader.GetOrdinal("DeliveryDurationEnd");
                int CODOptionsOrdinal = reader.GetOrdinal("CODOptions");
                int CODPaymentMethodOrdinal = reader.GetOrdinal("CODPaymentMethod");
                int driverSortOrderOrdinal = reader.GetOrdinal("DriverSortOrder");
                int driverSortOrderDeliveryOrdinal = reader.GetOrdinal("DriverSortOrderDelivery");
                int quantityOrdinal = reader.GetOrdinal("Quantity");
                int CODAmountOrdinal = reader.GetOrdinal("CODAmount");
                int weightOrdinal = reader.GetOrdinal("Weight");
                int heightOrdinal = reader.GetOrdinal("Height");
                int widthOrdinal = reader.GetOrdinal("Width");
                int depthOrdinal = reader.GetOrdinal("Depth");
                int totalPriceOrdinal = reader.GetOrdinal("TotalPrice");
                int trackingNumberOrdinal = reader.GetOrdinal("TrackingNumber");
                int statusOrdinal = reader.GetOrdinal("Status");
                int collectedFromOrdinal = reader.GetOrdinal("CollectedFrom");
                int deliveredToOrdinal = reader.GetOrdinal("DeliveredTo");
                int requestedByOrdinal = reader.GetOrdinal("RequestedBy");
                int referenceNumberOrdinal = reader.GetOrdinal("ReferenceNumber");
                int purchaseOrderNumberOrdinal = reader.GetOrdinal("PurchaseOrderNumber");
                int incomingTrackingNumberOrdinal = reader.GetOrdinal("IncomingTrackingNumber");
                int outgoingTrackingNumberOrdinal = reader.GetOrdinal("OutgoingTrackingNumber");
                int descriptionOrdinal = reader.GetOrdinal("Description");
                int commentsOrdinal = reader.GetOrdinal("Comments");
                int vehicleTypeOrdinal = reader.GetOrdinal("VehicleType");
                int collectionSignatureFileNameOrdinal = reader.GetOrdinal("CollectionSignatureFileName");
                int collectionSignatureRequiredOrdinal = reader.GetOrdinal("CollectionSignatureRequired");
                int deliverySignatureFileNameOrdinal = reader.GetOrdinal("DeliverySignatureFileName");
                int deliverySignatureRequiredOrdinal = reader.GetOrdinal("DeliverySignatureRequired");
                int viewedOrdinal = reader.GetOrdinal("Viewed");
                int dateViewedOrdinal = reader.GetOrdinal("DateViewed");
                int coordinatesOnCollectionOrdinal = reader.GetOrdinal("DriverCoordinatesOnCollection");
                int coordinatesOnDeliveryOrdinal = reader.GetOrdinal("DriverCoordinatesOnDelivery");
                int syncVersionOrdinal = reader.GetOrdinal("SyncVersion");
                int clientChangedOrdinal = reader.GetOrdinal("ClientChanged");
                int archivedOrdinal = reader.GetOrdinal("Archived");
                // Each call to Read moves to the next row; the ordinals found above stay valid for
                // every row of this result set.
                while (reader.Read())
                {
                    // ID is read without a null check, so the ID column must hold a value in every
                    // row.
                    Order order = new Order()
                    {
                        ID = reader.GetGuid(idOrdinal)
                    };
                    // Each column is read only when it isn't null; a null column leaves the Order
                    // member at the value the Order constructor gives it.
                    if (!reader.IsDBNull(assignedDriverOrdinal)) order._CurrentAssignedDriverID = reader.GetGuid(assignedDriverOrdinal);
                    if (!reader.IsDBNull(collectionLocationOrdinal)) order._CollectionLocationID = reader.GetGuid(collectionLocationOrdinal);
                    if (!reader.IsDBNull(deliveryLocationOrdinal)) order._DeliveryLocationID = reader.GetGuid(deliveryLocationOrdinal);
                    if (!reader.IsDBNull(statusIDOrdinal)) order._StatusID = reader.GetGuid(statusIDOrdinal);
                    if (!reader.IsDBNull(collectedByDriverIDOrdinal)) order._CollectedByDriverID = reader.GetGuid(collectedByDriverIDOrdinal);
                    if (!reader.IsDBNull(deliveredByDriverIDOrdinal)) order._DeliveredByDriverID = reader.GetGuid(deliveredByDriverIDOrdinal);
                    if (!reader.IsDBNull(customerIDOrdinal)) order._CustomerID = reader.GetGuid(customerIDOrdinal);
                    if (!reader.IsDBNull(priceSetIDOrdinal)) order._PriceSetID = reader.GetGuid(priceSetIDOrdinal);
                    if (!reader.IsDBNull(lastModifiedByIDOrdinal)) order._LastModifiedBy = reader.GetGuid(lastModifiedByIDOrdinal);
                    if (!reader.IsDBNull(timeReadyByOrdinal)) order._TimeReadyBy = reader.GetDateTime(timeReadyByOrdinal);
                    if (!reader.IsDBNull(timeDueByOrdinal)) order._TimeDueBy = reader.GetDateTime(timeDueByOrdinal);
                    if (!reader.IsDBNull(earliestTimeReadyByOrdinal)) order.EarliestTimeReadyBy = reader.GetDateTime(earliestTimeReadyByOrdinal);
                    if (!reader.IsDBNull(earliestTimeDueByOrdinal)) order.EarliestTimeDueBy = reader.GetDateTime(earliestTimeDueByOrdinal);
                    if (!reader.IsDBNull(whenCollectedOrdinal)) order.WhenCollected = reader.GetDateTime(whenCollectedOrdinal);
                    if (!reader.IsDBNull(whenDeliveredOrdinal)) order.WhenDelivered = reader.GetDateTime(whenDeliveredOrdinal);
                    if (!reader.IsDBNull(collectionDurationStartOrdinal)) order.CollectionDurationStart = reader.GetDateTime(collectionDurationStartOrdinal);
                    if (!reader.IsDBNull(collectionDurationEndOrdinal)) order.CollectionDurationEnd = reader.GetDateTime(collectionDurationEndOrdinal);
                    if (!reader.IsDBNull(deliveryDurationStartOrdinal)) order.DeliveryDurationStart = reader.GetDateTime(deliveryDurationStartOrdinal);
                    if (!reader.IsDBNull(deliveryDurationEndOrdinal)) order.DeliveryDurationEnd = reader.GetDateTime(deliveryDurationEndOrdinal);
                    if (!reader.IsDBNull(CODOptionsOrdinal)) order._CODOptions = reader.GetInt32(CODOptionsOrdinal);
                    if (!reader.IsDBNull(CODPaymentMethodOrdinal)) order._CODPaymentMethod = reader.GetInt32(CODPaymentMethodOrdinal);
                    if (!reader.IsDBNull(driverSortOrderOrdinal)) order._DriverSortOrder = reader.GetInt32(driverSortOrderOrdinal);
                    if (!reader.IsDBNull(driverSortOrderDeliveryOrdinal)) order._DriverSortOrderDelivery = reader.GetInt32(driverSortOrderDeliveryOrdinal);
                    if (!reader.IsDBNull(quantityOrdinal)) order._Quantity = reader.GetInt32(quantityOrdinal);
                    if (!reader.IsDBNull(CODAmountOrdinal)) order._CODAmount = reader.GetDecimal(CODAmountOrdinal);
                    if (!reader.IsDBNull(weightOrdinal)) order._Weight = reader.GetDecimal(weightOrdinal);
                    if (!reader.IsDBNull(heightOrdinal)) order._Height= reader.GetDecimal(heightOrdinal);
                    if (!reader.IsDBNull(widthOrdinal)) order._Width = reader.GetDecimal(widthOrdinal);
                    if (!reader.IsDBNull(depthOrdinal)) order._Depth = reader.GetDecimal(depthOrdinal);
                    if (!reader.IsDBNull(totalPriceOrdinal)) order._TotalPrice = reader.GetDecimal(totalPriceOrdinal);
                    // The stored integer is cast straight to StatusBase. There's no range check,
                    // so a number with no named StatusBase value still produces a value of that
                    // type.
                    if (!reader.IsDBNull(statusOrdinal)) order._Status = (StatusBase)reader.GetInt32(statusOrdinal);
                    // The explicit string cast needs the column to hold text; any other stored
                    // type throws InvalidCastException.
                    if (!reader.IsDBNull(trackingNumberOrdinal)) order.TrackingNumber = (string)reader[trackingNumberOrdinal];
                    if (!reader.IsDBNull(collectedFromOrdinal)) order.CollectedFrom = (string)reader[collectedFromOrdinal];
                    if (!reader.IsDBNull(deliveredToOrdinal)) order.DeliveredTo = (string)reader[deliveredToOrdinal];
                    if (!reader.IsDBNull(requestedByOrdinal)) order.RequestedBy = (string)reader[requestedByOrdinal];
                    if (!reader.IsDBNull(referenceNumberOrdinal)) order.ReferenceNumber = (string)reader[referenceNumberOrdinal];
                    if (!reader.IsDBNull(purchaseOrderNumberOrdinal)) order.PurchaseOrderNumber = (string)reader[purchaseOrderNumberOrdinal];
                    if (!reader.IsDBNull(incomingTrackingNumberOrdinal)) order.IncomingTrackingNumber = (string)reader[incomingTrackingNumberOrdinal];
                    if (!reader.IsDBNull(outgoingTrackingNumberOrdinal)) order.OutgoingTrackingNumber = (string)reader[outgoingTrackingNumberOrdinal];
                    if (!reader.IsDBNull(descriptionOrdinal)) order.Description = (string)reader[descriptionOrdinal];
                    if (!reader.IsDBNull(commentsOrdinal)) order.Comments = (string)reader[commentsOrdinal];
                    if (!reader.IsDBNull(vehicleTypeOrdinal)) order.VehicleType = (string)reader[vehicleTypeOrdinal];
                    if (!reader.IsDBNull(collectionSignatureFileNameOrdinal)) order.CollectionSignatureFileName = (string)reader[collectionSignatureFileNameOrdinal];
                    if (!reader.IsDBNull(deliverySignatureFileNameOrdinal)) order.DeliverySignatureFileName = (string)reader[deliverySignatureFileNameOrdinal];
                    if (!reader.IsDBNull(coordinatesOnCollectionOrdinal)) order.DriverCoordinatesOnCollection = (string)reader[coordinatesOnCollectionOrdinal];
                    if (!reader.IsDBNull(coordinatesOnDeliveryOrdinal)) order.DriverCoordinatesOnDelivery = (string)reader[coordinatesOnDeliveryOrdinal];
                    if (!reader.IsDBNull(dateViewedOrdinal)) order.DateViewed = reader.GetDateTime(dateViewedOrdinal);
                    if (!reader.IsDBNull(collectionSignatureRequiredOrdinal)) order.CollectionSignatureRequired = reader.GetBoolean(collectionSignatureRequiredOrdinal);
                    if (!reader.IsDBNull(deliverySignatureRequiredOrdinal)) order.DeliverySignatureRequired = reader.GetBoolean(deliverySignatureRequiredOrdinal);
                    if (!reader.IsDBNull(viewedOrdinal)) order._Viewed = reader.GetBoolean(viewedOrdinal);
                    if (!reader.IsDBNull(clientChangedOrdinal)) order.ClientChanged = reader.GetBoolean(clientChangedOrdinal);
                    if (!reader.IsDBNull(archivedOrdinal)) order.Archived = reader.GetBoolean(archivedOrdinal);
                    // SyncVersion is read as a 64-bit integer.
                    if (!reader.IsDBNull(syncVersionOrdinal)) order.SyncVersion = reader.GetInt64(syncVersionOrdinal);

                    orders.Add(order);
                }
            }
            return orders;
        }

        /// <summary>
        /// Only does anything while the main view model is in selection mode. It sets IsSelected on
        /// each order whose ID appears in SelectedOrders and never clears it on any other order.
        /// </summary>
        public static void RestoreSelections(this IEnumerable<Order> orders)
        {
            // Handle restoration of order selections if still applicable
            if (App.MainViewModel.IsSelecting)
            {
                // This Select is lazy, so each Contains call below walks SelectedOrders again. For
                // n orders and m selections that makes up to n·m comparisons.
                IEnumerable<Guid> selectedIds = App.MainViewModel.SelectedOrders.Select(x => x.ID);
                foreach (Order order in orders)
                {
                    if (selectedIds.Contains(order.ID))
                    {
                        order.IsSelected = true;
                    }
                }
            }
        }
    }
}
