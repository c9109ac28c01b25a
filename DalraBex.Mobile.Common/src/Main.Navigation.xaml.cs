/*
 * Part of the Main shell that handles each completed navigation: it logs the page to analytics,
 * sets whether the screen stays on, shows a pending push notification, ends multi-selection or
 * refreshes map pins, then updates the error attachment log. It also adds the unassigned order tab
 * and later removes it, moving the selection away first.
 */
using DalraBex.Mobile.Common.Logging;
using Microsoft.AppCenter.Analytics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace DalraBex.Mobile.Common
{
    public partial class Main : ThemedShell
    {
        private bool wasCharging;

        async Task ResetOrderListTabSelectedItemAsync()
        {
            try
            {
                // Selection moves to the user's tab before the unassigned tab is removed, so the
                // tab being removed is no longer the selected one.
                if (OrderListTabView.SelectedItem == UnassignedOrderListTab)
                    OrderListTabView.SelectedItem = UserOrderListTab;

                await Task.Delay(300);

                OrderListTabView?.Items?.Remove(UnassignedOrderListTab);
            }
            catch (NullReferenceException) { }
        }

        void UpdateUnassignedOrderListTabVisibility() => OrderListTabView.Items.Add(UnassignedOrderListTab);

        protected override async void OnNavigated(ShellNavigatedEventArgs args)
        {
            try
            {
                Analytics.TrackEvent("Page Navigated", new Dictionary<string, string> { { "name", App.CurrentPage } });

                // Unknown power source counts as not charging.
                wasCharging = Battery.PowerSource != BatteryPowerSource.Battery && Battery.PowerSource != BatteryPowerSource.Unknown;
                // && binds tighter than ||, so charging keeps the screen on for any page;
                // otherwise App.KeepScreenOn must be set and the current page must be listed.
                DeviceDisplay.KeepScreenOn = wasCharging || App.KeepScreenOn && App.KeepScreenOnPages.Contains(App.CurrentPage);

                if (App.CurrentNotification?.Type == Notification.NotificationType.Push)
                    ShowNotification(App.CurrentNotification, requestSync: true);

                if (ViewModel != null)
                {
                    if (App.CurrentPage != "Main")
                    {
                        // Selection mode is turned off only when the current page implements
                        // IOrderContextMultiple.
                        if (CurrentPage?.GetType().GetInterfaces().Contains(typeof(IOrderContextMultiple)) == true)
                            ViewModel.IsSelecting = false;
                    }
                    else
                    {
                        await UserOrderMap.RefreshPinsAsync();
                    }
                }

                UpdateErrorAttachmentLog();
            }
            catch (Exception exception)
            {
                await new ErrorLog(exception, "Exception in App.OnNavigated").SendAsync();
            }
            finally
            {
                // Runs in finally so the base handler still runs when any step above throws or
                // error logging fails.
                base.OnNavigated(args);
            }
        }
    }
}
