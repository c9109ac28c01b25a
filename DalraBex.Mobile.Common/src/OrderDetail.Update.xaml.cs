/*
 * Reloads the order shown on this detail page from the local database and decides whether the page
 * may stay open. The assigned driver is read before and after the reload and compared with the
 * signed-in user. If the order is gone, is no longer Dispatched or AssignedInRoute, or has moved
 * away from the user, _allowUpdate is cleared and, when the app is in the foreground, the page
 * navigates back and shows an alert. Otherwise the action area and transfer button are refreshed,
 * and any exception is sent as an error log instead of being rethrown.
 */
using Microsoft.AppCenter.Crashes;
using DalraBex.Mobile.Common.Logging;
using System;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    public partial class OrderDetail : ThemedContentPage, IOrderContextSingle
    {
        private async Task Update(bool forceRefresh = false)
        {
            try
            {
                // Every closing branch sets _allowUpdate to false, so after the page has been told
                // to close, later calls return without reloading or touching the UI.
                if (_allowUpdate && App.User != null)
                {
                    var currentUserId = App.User.ID;
                    // Guid.Empty stands for no driver; it is kept when Order or its driver id is
                    // null, so an unassigned order compares as assigned to nobody.
                    var driverIdBeforeReload = Guid.Empty;
                    var driverIdAfterReload = Guid.Empty;

                    if (Order != null)
                    {
                        driverIdBeforeReload = Order?.CurrentAssignedDriverID ?? Guid.Empty;

                        // The database may return null here when the order no longer exists; that
                        // case is caught by the null check after this block.
                        Order = await App.Database.GetOrderAsync(Order.ID);

                        driverIdAfterReload = Order?.CurrentAssignedDriverID ?? Guid.Empty;
                    }
                    else
                    {
                        // No order was loaded to begin with, so there is nothing to reload and the
                        // page closes straight away.
                        _allowUpdate = false;

                        if (!App.IsInBackground)
                        {
                            await Shell.Current.DisplayAlert("DalraBex Mobile", $"This order has been marked as completed, or has been deleted, and is no longer available.", "OK");

                            // From the Scan context only one page is popped; every other context
                            // returns to the root page.
                            if (DataContext == DataSource.OrderContext.Scan) await ViewExtensions.TryPopAsync();
                            else await ViewExtensions.TryPopToRootAsync();
                        }

                        return;
                    }

                    if (Order == null)
                    {
                        _allowUpdate = false;

                        if (!App.IsInBackground)
                        {
                            if (DataContext == DataSource.OrderContext.Scan) await ViewExtensions.TryPopAsync();
                            else await ViewExtensions.TryPopToRootAsync();

                            await Shell.Current.DisplayAlert("DalraBex Mobile", $"This order has been marked as completed, or has been deleted, and is no longer available.", "OK");
                        }
                    }
                    else if (Order?.Status != Order.StatusBase.Dispatched &&
                             Order?.Status != Order.StatusBase.AssignedInRoute)
                    {
                        _allowUpdate = false;

                        if (!App.IsInBackground)
                        {
                            if (DataContext == DataSource.OrderContext.Scan) await ViewExtensions.TryPopAsync();
                            else await ViewExtensions.TryPopToRootAsync();

                            await Shell.Current.DisplayAlert("DalraBex Mobile", $"This order has been marked as completed, and is no longer available.", "OK");
                        }
                    }
                    else if (driverIdBeforeReload == currentUserId &&
                             driverIdAfterReload != currentUserId)
                    {
                        // Reached when the order was the user's before the reload and is not now;
                        // for example, before = user's ID and after = Guid.Empty counts as
                        // unassigned.
                        _allowUpdate = false;

                        if (!App.IsInBackground)
                        {
                            await ViewExtensions.TryPopToRootAsync();
                            await Shell.Current.DisplayAlert("DalraBex Mobile", $"This order has been unassigned from you, and is no longer available.", "OK");
                        }
                    }
                    else if (driverIdAfterReload != Guid.Empty && driverIdAfterReload != currentUserId)
                    {
                        // Reached when another driver now holds the order; an order with no driver
                        // (Guid.Empty) does not match and stays open.
                        _allowUpdate = false;

                        if (!App.IsInBackground)
                        {
                            await ViewExtensions.TryPopToRootAsync();
                            await Shell.Current.DisplayAlert("DalraBex Mobile", $"This order has been assigned to a new driver, and is no longer available.", "OK");
                        }
                    }
                    else
                    {
                        // A null order or an invalid status hides the action area.
                        ActionsOuterGrid.IsVisible = Order?.IsStatusValid ?? false;

                        // Used to update the Transfer button
                        ViewModel?.OnPropertyChanged(nameof(ViewModel.AllowTransfer));
                    }
                }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex, "Failed to update OrderDetail information").SendAsync();
            }
        }
    }
}
