namespace DalraBex.Mobile.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Logging;

    /// <summary>
    /// Provides extension methods for collections.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Determines if all the <see cref="Api.Entities.Order"/> inside a given collection allow to accept.
        /// </summary>
        /// <param name="orders">The <see cref="Api.Entities.Order"/> collection to check.</param>
        /// <returns>If all the <see cref="Api.Entities.Order"/> inside a given collection allow to accept, returns true; otherwise, false.</returns>
        public static bool AllowAccept(this IEnumerable<Order> orders)
        {
            try
            {
                // A null or empty selection, or no signed-in user, always yields false; any
                // exception is logged and also yields false.
                return (orders != null && orders.Count() != default) && App.User != null
                    && orders.All(o => o.Status == Order.StatusBase.Dispatched && o.IsUnassigned);
            }
            catch (Exception e)
            {
                new ErrorLog(e).Send(true);
            }

            return default;
        }

        /// <summary>
        /// Determines if all the <see cref="Api.Entities.Order"/> inside a given collection allow to reject.
        /// </summary>
        /// <param name="orders">The <see cref="Api.Entities.Order"/> collection to check.</param>
        /// <returns>If all the <see cref="Api.Entities.Order"/> inside a given collection allow to reject, returns true; otherwise, false.</returns>
        public static bool AllowReject(this IEnumerable<Order> orders)
        {
            try
            {
                return (orders != null && orders.Count() != default) && App.User != null
                    && orders.All(o => o.Status == Order.StatusBase.Dispatched && o.IsAssignedToUser);
            }
            catch (Exception e)
            {
                new ErrorLog(e).Send(true);
            }

            return default;
        }

        /// <summary>
        /// Determines if all the <see cref="Api.Entities.Order"/> inside a given collection allow to be reassigned.
        /// </summary>
        /// <param name="orders">The <see cref="Api.Entities.Order"/> collection to check.</param>
        /// <returns>If all the <see cref="Api.Entities.Order"/> inside a given collection allow to be reassigned, returns true; otherwise, false.</returns>
        public static bool AllowReassignment(this IEnumerable<Order> orders) => AllowAccept(orders) ^ AllowReject(orders);

        /// <summary>
        /// Determines if all the <see cref="Api.Entities.Order"/> inside a given collection allow to transfer.
        /// </summary>
        /// <param name="orders">The <see cref="Api.Entities.Order"/> collection to check.</param>
        /// <returns>If all the <see cref="Api.Entities.Order"/> inside a given collection allow to transfer, returns true; otherwise, false.</returns>
        public static bool AllowTransfer(this IEnumerable<Order> orders)
        {
            try
            {
                // Only the user's transfer permission is checked here; the status of the orders is
                // not considered.
                return (orders != null && orders.Count() != default) && App.User != null && App.User.AllowTransfer;
            }
            catch (Exception e)
            {
                new ErrorLog(e).Send(true);
            }

            return default;
        }

        /// <summary>
        /// Determines if all the <see cref="Api.Entities.Order"/> inside a given collection allow to be marked as collected.
        /// </summary>
        /// <param name="orders">The <see cref="Api.Entities.Order"/> collection to check.</param>
        /// <returns>If all the <see cref="Api.Entities.Order"/> inside a given collection allow to be marked as collected, returns true; otherwise, false.</returns>
        public static bool AllowMarkAsCollected(this IEnumerable<Order> orders)
        {
            try
            {
                return (orders != null && orders.Count() != default) && App.User != null
                    && orders.All(o => o.Status == Order.StatusBase.Dispatched && o.IsAssignedToUser);
            }
            catch (Exception e)
            {
                new ErrorLog(e).Send(true);
            }

            return default;
        }

        /// <summary>
        /// Determines if all the <see cref="Api.Entities.Order"/> inside a given collection allow to be marked as delivered.
        /// </summary>
        /// <param name="orders">The <see cref="Api.Entities.Order"/> collection to check.</param>
        /// <returns>If all the <see cref="Api.Entities.Order"/> inside a given collection allow to be marked as delivered, returns true; otherwise, false.</returns>
        public static bool AllowMarkAsDelivered(this IEnumerable<Order> orders)
        {
            try
            {
                return (orders != null && orders.Count() != default) && App.User != null
                    && orders.All(o => o.Status == Order.StatusBase.AssignedInRoute && o.IsAssignedToUser);
            }
            catch (Exception e)
            {
                new ErrorLog(e).Send(true);
            }

            return default;
        }

        /// <summary>
        /// Determines if there is only one <see cref="Api.Entities.Order"/> in the collection.
        /// </summary>
        /// <param name="orders">The <see cref="Api.Entities.Order"/> collection to check.</param>
        /// <returns>If there is only one <see cref="Api.Entities.Order"/> in the collection, returns true; otherwise, false.</returns>
        public static bool AllowAttachments(this IEnumerable<Order> orders) => orders.Count() == 1;

        /// <summary>
        /// Determines if the selected <see cref="Api.Entities.Order"/> allow the signature capture.
        /// </summary>
        /// <param name="orders">The <see cref="Api.Entities.Order"/> collection to check.</param>
        /// <returns>If the selected <see cref="Api.Entities.Order"/> allow the signature capture, returns true; otherwise, false.</returns>
        public static bool AllowSignatureCapture(this IEnumerable<Order> orders)
        {
            var enable = false;

            try
            {
                if (orders != null && App.User != null)
                {
                    // With several orders, all must share the first order's customer and be
                    // assigned to the user. Orders that are null or have no customer are skipped
                    // rather than rejected.
                    if (orders.Count() > 1)
                    {
                        // FirstOrDefault is evaluated more than once, so a lazily built sequence
                        // may be enumerated several times; callers should pass a materialized
                        // collection.
                        if (orders.FirstOrDefault() != null)
                        {
                            if (orders.FirstOrDefault()?.Customer != null)
                            {
                                enable = true;

                                foreach (var order in orders)
                                {
                                    if (order != null && order.Customer != null)
                                    {
                                        if (order.Customer.ID != orders.First().Customer.ID || !order.IsAssignedToUser)
                                        {
                                            enable = false;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            enable = false;
                        }
                    }
                    else if (orders.Count() == 1)
                    {
                        enable = true;
                    }
                }
            }
            catch (Exception e)
            {
                new ErrorLog(e).Send(true);
            }

            return enable;
        }

        /// <summary>
        /// Determines if the selected <see cref="Api.Entities.Order"/> allow the COD.
        /// </summary>
        /// <param name="orders">The <see cref="Api.Entities.Order"/> collection to check.</param>
        /// <returns>If the selected <see cref="Api.Entities.Order"/> allow the COD, returns true; otherwise, false.</returns>
        public static bool AllowCODCollection(this IEnumerable<Order> orders)
        {
            var enable = false;

            try
            {
                if (orders != null && App.User != null)
                {
                    if (orders.Count() > 1)
                    {
                        if (orders.FirstOrDefault() != null)
                        {
                            if (orders.First().Customer != null)
                            {
                                enable = true;

                                foreach (var order in orders)
                                {
                                    if (order != null)
                                    {
                                        // A null Customer on a later order throws here, is caught
                                        // and logged, and the result is false. A COD method or
                                        // option differs only when the value is set, so unset
                                        // values match anything.
                                        if (order.Customer.ID != orders.First().Customer.ID
                                            || (order.CODPaymentMethod.HasValue && order.CODPaymentMethod != orders.First().CODPaymentMethod)
                                            || (order.CODOptions.HasValue && order.CODOptions != orders.First().CODOptions)
                                            || !order.IsAssignedToUser)
                                        {
                                            enable = false;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            enable = false;
                        }
                    }
                    else if (orders.Count() == 1)
                    {
                        enable = true;
                    }
                }
            }
            catch (Exception e)
            {
                new ErrorLog(e).Send(true);
            }

            return enable;
        }

        /// <summary>
        /// Mutates the collection. Each unsplit Dispatched order becomes the collection stop and
        /// gains a cloned delivery stop appended to the end; AssignedInRoute orders become delivery
        /// stops only.
        /// </summary>
        public static void SplitOrdersIntoStops(this ICollection<Order> orders)
        {
            // Iterates over a snapshot because Add during enumeration of the live collection would
            // throw. Appended clones have a StopType set, so a second run does not split them
            // again.
            foreach (var order in new List<Order>(orders))
            {
                if (order.StopType == Order.RouteStopType.None)
                {
                    if (order.Status == Order.StatusBase.Dispatched)
                    {
                        order.StopType = Order.RouteStopType.Collection;

                        var deliveryOrder = order.Clone();

                        deliveryOrder.StopType = Order.RouteStopType.Delivery;

                        orders.Add(deliveryOrder);
                    }
                    else if (order.Status == Order.StatusBase.AssignedInRoute)
                    {
                        order.StopType = Order.RouteStopType.Delivery;
                    }
                }
            }
        }
    }
}
