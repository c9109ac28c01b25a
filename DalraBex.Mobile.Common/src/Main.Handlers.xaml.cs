/*
 * Handles the main shell page's events: buttons that act on the selected orders, a debounced
 * search bar, the rating banner, the sync tray animations, app setting changes, view model
 * changes, the back-navigation exit prompt and the iOS status bar. Most button handlers first pass
 * EventDelay.CanInvoke(). The order actions share _isPerformingAction, so only one of them runs at
 * a time. The search handlers share _isSearchPending and _isSearchDelayed to debounce typing.
 * _isRatingInquiryPending and _resetMapRegion carry state between the rating and sync handlers.
 * The finalizer unregisters the event handlers.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using dxNavigation = DevExpress.XamarinForms.Navigation;

namespace DalraBex.Mobile.Common
{
    public partial class Main : ThemedShell
    {
        /// <summary>
        /// Opens the flyout, then starts a synchronization through App.SynchronizeAsync. The
        /// meaning of its three flags is defined in App.
        /// </summary>
        private async void OnSynchronizeButtonClicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                FlyoutIsPresented = true;
                await App.SynchronizeAsync(true, true, false);
            }
        }

        /// <summary>
        /// Closes the flyout first, then runs Login.LogOut on the main thread and hands it the page
        /// currently shown.
        /// </summary>
        private async void OnLogOutButtonClicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                FlyoutIsPresented = false;
                await MainThread.InvokeOnMainThreadAsync(() => Login.LogOut(true, CurrentPage, false));
            }
        }

        /// <summary>
        /// Pushes an Availability page, subject to the same EventDelay gate as the other buttons.
        /// </summary>
        private async void OnUserStatusButtonClicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
                await new Availability().TryPushAsync();
        }

        /// <summary>
        /// Runs only when no other order action is in progress and the view model shows
        /// reassignment. Once set, _isPerformingAction is cleared in finally on every path,
        /// including errors.
        /// </summary>
        private async void OnReassignmentButtonClicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke() && !_isPerformingAction && ViewModel.ShowReassignment)
                try
                {
                    _isPerformingAction = true;

                    var allowReassignment = true;
                    // A null SelectedOrders counts as accept with a count of 0. Example: 3
                    // selected orders that allow accept give verb "Accept", noun "assignments",
                    // action Assign and the loading text "Accepting 3 assignments...".
                    var accept = ViewModel.SelectedOrders?.AllowAccept() ?? true;
                    var action = accept ? OrderActionType.Assign : OrderActionType.Unassign;
                    var count = ViewModel.SelectedOrders?.Count() ?? 0;
                    var noun = "assignment" + ((count > 1) ? "s" : string.Empty);
                    var verb = accept ? "Accept" : "Reject";

                    // The server is asked only when online. Offline, allowReassignment stays true,
                    // so the change is applied locally without the check.
                    if (App.IsNetworkAvailable)
                    {
                        await ((ContentPage)CurrentPage).ShowLoadingScreenAsync($"{verb}ing {count} {noun}...");

                        allowReassignment = await App.Service.TryGetCanAlterOrderDriverAsync(ViewModel.SelectedOrders);
                    }

                    // A null App.User also takes the else branch and shows the "assigned to
                    // another driver" message.
                    if (allowReassignment && App.User != null)
                    {
                        if (await DisplayAlert(@"DalraBex Mobile", $"Would you like to {verb.ToLower()} {count} {noun}?", "Yes", "No"))
                        {
                            // For each selected order, sets or clears the assigned driver
                            // (Guid.Empty on reject), marks it viewed and client-changed, saves
                            // it, and adds one OrderAction row recording the action.
                            foreach (var order in ViewModel.SelectedOrders)
                            {
                                var updatedOrder = order;
                                updatedOrder.CurrentAssignedDriverID = accept ? App.User.ID : Guid.Empty;
                                updatedOrder.Viewed = true;
                                updatedOrder.ClientChanged = true;
                                updatedOrder.LastModifiedBy = App.User.ID;

                                await App.Database.InsertOrReplaceAsync(updatedOrder);
                                await App.Database.InsertAsync(new OrderAction(updatedOrder.ID, action));
                            }

                            // Only after every order is saved does it leave selection mode,
                            // request a synchronization and refresh the list.
                            ViewModel.IsSelecting = false;
                            App.RequestSynchronization(true, true, true);
                            ViewModel.RequestListDataRefresh();
                        }
                    }
                    else
                    {
                        // Picks "have" or "has" from the same count that chose the plural noun.
                        if (await DisplayAlert("DalraBex Mobile", $"The selected {noun} {((count > 1) ? "have" : "has")} been assigned to another driver. Some of the data stored on your device may be out of date.{Environment.NewLine}{Environment.NewLine}Would you like to synchronize and update the data now?", "Synchronize", "Cancel"))
                        {
                            ViewModel.IsSelecting = false;
                            App.RequestSynchronization(true, true, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex, $"Failed to handle {nameof(Main)}.{nameof(OnReassignmentButtonClicked)}()").SendAsync(true);
                }
                finally
                {
                    _isPerformingAction = false;

                    // Hides the loading screen on every path that entered the try, including
                    // offline, where it was never shown.
                    await ((ContentPage)CurrentPage).HideLoadingScreenAsync();
                }
        }

        private async void OnMarkAsButtonClicked(object sender, EventArgs e)
        {
            // Continues only when the selected tab's content implements IOrderContextMultiple. Its
            // DataContext is passed to MarkAs with a new List copy of the selected orders, so
            // later changes to the selection do not alter what the page receives.
            if (EventDelay.CanInvoke() && !_isPerformingAction && ViewModel.ShowMarkAs
                && OrderListTabView.SelectedItem is dxNavigation.TabViewItem item 
                && item.Content is IOrderContextMultiple orderContextView)
                try
                {
                    _isPerformingAction = true;

                    await new MarkAs(orderContextView.DataContext, new System.Collections.Generic.List<Order>(ViewModel.SelectedOrders)).TryPushAsync();
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex).SendAsync(true);
                }
                finally
                {
                    _isPerformingAction = false;
                }
        }

        private async void OnTransferButtonClicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke() && !_isPerformingAction && ViewModel.ShowTransfer
                && OrderListTabView.SelectedItem is dxNavigation.TabViewItem item
                && item.Content is IOrderContextMultiple orderContextView)
                try
                {
                    _isPerformingAction = true;

                    // AllowTransfer must be exactly true. A null user or a null or false flag
                    // shows the permission alert.
                    if (App.User?.AllowTransfer == true)
                        await new Transfer(orderContextView.DataContext, new System.Collections.Generic.List<Order>(ViewModel.SelectedOrders)).TryPushAsync();
                    else
                        await DisplayAlert("Error", "You do not have permission to transfer orders.", "OK");
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex).SendAsync(true);
                }
                finally
                {
                    _isPerformingAction = false;
                }
        }

        /// <summary>
        /// Pressing search applies the search at once through the overload that takes no text.
        /// </summary>
        private void OnSearchBarSearchButtonPressed(object sender, EventArgs e) => ApplySearch();

        /// <summary>
        /// Debounces typing. The first change starts a wait of DELAY_SEARCH_INPUT_MS. Changes made
        /// during that wait only set _isSearchDelayed, which forces another full wait. Example:
        /// with a delay D, keystrokes at 0 and at 0.5D apply the search about 2D after the first,
        /// using the text at that moment.
        /// </summary>
        private async void OnSearchBarTextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the text clears the search at once, with no delay.
            if (string.IsNullOrEmpty(SearchBar.Text))
                ClearSearch();
            else if (!_isSearchPending)
                try
                {
                    _isSearchPending = true;

                    do
                    {
                        _isSearchDelayed = false;

                        await Task.Delay(DELAY_SEARCH_INPUT_MS);
                    }
                    while (_isSearchDelayed);

                    ApplySearch(SearchBar.Text);
                }
                finally
                {
                    _isSearchPending = false;
                }
            else
                _isSearchDelayed = true;
        }

        /// <summary>
        /// On Android, pans the window while the search bar has focus, so the keyboard slides the
        /// page instead of resizing it.
        /// </summary>
        private void OnSearchBarFocused(object sender, FocusEventArgs e)
        {
            if (Device.RuntimePlatform == Device.Android)
                App.Current.On<Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Pan);
        }

        /// <summary>
        /// Restores Android's resize mode once the search bar loses focus.
        /// </summary>
        private void OnSearchBarUnfocused(object sender, FocusEventArgs e)
        {
            if (Device.RuntimePlatform == Device.Android)
                App.Current.On<Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
        }

        /// <summary>
        /// A positive answer defers the next prompt by 365 days and then asks for the rating.
        /// </summary>
        private async void OnRatingInquiryPositiveResponseClicked(object sender, EventArgs e)
        {
            App.DeferRatingRequest(365);
            App.RequestRating();

            await MainThread.InvokeOnMainThreadAsync(() => RatingInquiry.IsVisible = false);
        }

        /// <summary>
        /// A negative answer defers by the standard prompt interval and opens the Support page
        /// before hiding the banner.
        /// </summary>
        private async void OnRatingInquiryNegativeResponseClicked(object sender, EventArgs e)
        {
            App.DeferRatingRequest(App.INTERVAL_RATING_PROMPT_DAYS);

            await new Support().TryPushAsync();
            await MainThread.InvokeOnMainThreadAsync(() => RatingInquiry.IsVisible = false);
        }

        /// <summary>
        /// Ignoring defers by the standard interval and only hides the banner.
        /// </summary>
        private async void OnRatingIgnoreButtonClicked(object sender, EventArgs e)
        {
            App.DeferRatingRequest(App.INTERVAL_RATING_PROMPT_DAYS);

            await MainThread.InvokeOnMainThreadAsync(() => RatingInquiry.IsVisible = false);
        }

        /// <summary>
        /// Disables the synchronize button on the main thread, then resets the progress bar to 0,
        /// moves the label back to its origin and fades in the indicator and tray over 300 ms. The
        /// animations inside Task.Run are not awaited, so the task ends once they have started.
        /// </summary>
        private async void OnSyncStarted(object sender, EventArgs e)
        {
            if (App.IsLoggedIn)
            {
                await MainThread.InvokeOnMainThreadAsync(() => SynchronizeButton.IsEnabled = false);

                await Task.Run(() =>
                {
                    UserOrderListSyncTrayProgressBar.ProgressTo(0, 0, App.DefaultAnimationEasing);
                    SyncTrayLabel.TranslateTo(0, 0, 300, App.DefaultAnimationEasing);
                    SyncTrayIndicator.FadeTo(1, 300, App.DefaultAnimationEasing);
                    SyncTray.FadeTo(1, 300);
                });
            }
        }

        /// <summary>
        /// Skipped when logged out or offline.
        /// </summary>
        private async void OnSyncProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (App.IsLoggedIn && App.IsNetworkAvailable)
            {
                await Task.Run(async () =>
                {
                    // Converts the percentage to the progress bar's 0–1 range. Example: 40 becomes
                    // 0.4 and animates over 1200 ms, while 0 and 100 animate over 600 ms. Nothing
                    // is animated when the bar already shows that value.
                    var progress = e.ProgressPercentage / 100.0;

                    if (UserOrderListSyncTrayProgressBar.Progress != progress)
                    {
                        var animationSpeed = (uint)((e.ProgressPercentage != 0 && e.ProgressPercentage != 100) ? 1200 : 600);

                        await UserOrderListSyncTrayProgressBar.ProgressTo(progress, animationSpeed, App.DefaultAnimationEasing);
                    }
                });
            }
        }

        /// <summary>
        /// Re-enables the synchronize button and refreshes the shell items and tab titles. It then
        /// slides the label left and fades out the indicator.
        /// </summary>
        private async void OnSyncCompleted(object sender, SyncManager.SyncCompletedEventArgs e)
        {
            if (App.IsLoggedIn)
                try
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (SynchronizeButton != null)
                            SynchronizeButton.IsEnabled = true;
                    });

                    RefreshShellItemVisibility();
                    RefreshOrderListTabPageTitles();

                    await Task.Run(() =>
                    {
                        // The offset is half of the indicator width plus the column spacing.
                        // Example: a width of 20 and a spacing of 8 move the label 14 units left.
                        SyncTrayLabel?.TranslateTo(-((SyncTrayIndicator.Width + SyncTray.ColumnSpacing) / 2), 0, 300, App.DefaultAnimationEasing);
                        SyncTrayIndicator?.FadeTo(0, 300, App.DefaultAnimationEasing);
                    });

                    // The flag is cleared before the map reset, so the reset runs once per
                    // request, one second after the sync completes.
                    if (_resetMapRegion)
                    {
                        _resetMapRegion = false;

                        await Task.Run(async () =>
                        {
                            await Task.Delay(1000);
                            await ShowAllMapPinsAsync();
                        }).ConfigureAwait(false);
                    }

                    // Keeps the tray visible for 300 ms plus 2.5 s after a successful sync, or 10
                    // s after a failed one. A null ViewModel counts as success.
                    await Task.Delay(300);
                    await Task.Delay(2500 * (((ViewModel?.LastSyncSuccessful ?? true) ? 1 : 4)));

                    // Leaves the tray visible when another synchronization has started in the
                    // meantime.
                    if (!(ViewModel?.IsSynchronizing == true))
                        await Task.Run(() => SyncTray?.FadeTo(0, 300));
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex, $"Failed to handle {nameof(Main)}.{nameof(OnSyncCompleted)}(download=\"{e.Results.HasNewData}\", upload=\"{e.Results.HasUploadedData}\")").SendAsync(true);
                }
        }

        /// <summary>
        /// A data filter change updates the tab titles and the map pins. A change of scale or theme
        /// rebuilds the whole main page.
        /// </summary>
        private async void OnAppSettingChanged(object sender, SettingChangedEventArgs e)
        {
            try
            {
                switch (e.Setting)
                {
                    case App.Setting.DataFilter:
                        RefreshOrderListTabPageTitles();

                        await UserOrderMap.RefreshPinsAsync();
                        break;

                    case App.Setting.UserInterfaceScale:
                    case App.Setting.AppTheme:
                        App.RefreshMainPage();
                        break;
                }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex, $"Failed to handle {nameof(Main)}.AppSettingChanged(setting=\"{e.Setting.ToString()}\")").SendAsync(true);
            }
        }

        /// <summary>
        /// Only one rating check runs at a time. It always waits at least 10 s, then polls every 10
        /// s until no synchronization is running. It shows the banner only if
        /// App.CanRequestRating() allows it.
        /// </summary>
        private async void OnAppRatingRequested(object sender, EventArgs e)
        {
            if (!_isRatingInquiryPending)
                try
                {
                    _isRatingInquiryPending = true;

                    // Awaited, so _isRatingInquiryPending stays set until the prompt is decided and
                    // the catch sees errors raised inside the task.
                    await Task.Run(async () =>
                    {
                        do
                        {
                            await Task.Delay(10000);
                        }
                        while (App.IsSynchronizing);

                        if (App.CanRequestRating())
                            await MainThread.InvokeOnMainThreadAsync(() => RatingInquiry.IsVisible = true);
                    });
                }
                catch (Exception ex)
                {
                    // Logs with the synchronous Send, unlike the other handlers.
                    new ErrorLog(ex, $"Failed to handle {nameof(Main)}.{nameof(OnAppRatingRequested)}()").Send(true);
                }
                finally
                {
                    _isRatingInquiryPending = false;
                }
        }

        private void OnAppNotificationPending(object sender, Notification.NotificationEventArgs e) => ShowNotification(e.Notification, true);

        /// <summary>
        /// Runs the whole reaction on the main thread and only while a user is logged in.
        /// </summary>
        private async void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (App.IsLoggedIn)
                    try
                    {
                        switch (e.PropertyName)
                        {
                            case nameof(ViewModel.IsSelecting):
                                await ShowSelectionTrayAsync(ViewModel.IsSelecting);

                                // Leaving selection mode clears the IsSelected flag on every order
                                // in every order list tab. DataSource is recounted and
                                // re-enumerated on each pass.
                                if (!ViewModel.IsSelecting)
                                    foreach (dxNavigation.TabViewItem item in OrderListTabView.Items)
                                        if (item?.Content is IOrderList list)
                                            for (var i = 0; i < list.DataSource?.Count(); i++)
                                            {
                                                var order = list.DataSource?.ElementAt(i);

                                                if (order.IsSelected)
                                                    ViewModel.UnselectOrder(order);
                                            }
                                break;

                            // Row 1 of OrderListGrid holds the status view. It collapses to 0
                            // height when hidden and takes AvailabilityView.HeightRequest when
                            // shown.
                            case nameof(ViewModel.ShowStatus):
                                if (!ViewModel.ShowStatus)
                                    OrderListGrid.RowDefinitions[1].SetValue(RowDefinition.HeightProperty, 0d);
                                else
                                    OrderListGrid.RowDefinitions[1].SetValue(RowDefinition.HeightProperty, AvailabilityView.HeightRequest);

                                break;

                            case nameof(ViewModel.IsSearching):
                                // Leaving search mode empties the search text, which in turn
                                // triggers OnSearchBarTextChanged and clears the search. Removing
                                // focus restores Android's resize mode through
                                // OnSearchBarUnfocused.
                                if (!ViewModel.IsSearching)
                                {
                                    if (!string.IsNullOrEmpty(SearchBar.Text))
                                        SearchBar.Text = string.Empty;

                                    SearchBar.Unfocus();
                                }
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        await new ErrorLog(ex, $"{nameof(Main)}.{nameof(OnViewModelPropertyChanged)}(PropertyName=\"{e.PropertyName}\") threw an exception.").SendAsync(true);
                    }
            });
        }

        protected override async void OnBindingContextChanged()
        {
            try
            {
                // Exceptions from the base implementation are swallowed, so the header bindings
                // below are still set.
                base.OnBindingContextChanged();
            }
            catch { }

            try
            {
                // Binds these three header elements directly to the view model.
                MapTabGesture.BindingContext = ViewModel;
                UserOrderListTabHeaderLabel.BindingContext = ViewModel;
                UnassignedOrderListTabHeaderLabel.BindingContext = ViewModel;
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex, $"Exception in {nameof(App)}.{nameof(OnBindingContextChanged)}").SendAsync(true);
            }
        }

        protected override async void OnNavigating(ShellNavigatingEventArgs args)
        {
            try
            {
                // Acts only on navigations that can be cancelled.
                if (args.CanCancel)
                {
                    string routeOrderList = $"//{OrderListTabPageFlyoutItem.Route}";

                    // Navigating from the order list route to an empty target is cancelled and
                    // replaced by an exit confirmation. Exit is called only if the user chooses
                    // it.
                    if (args?.Current?.Location?.OriginalString == routeOrderList
                        && string.IsNullOrEmpty(args?.Target?.Location?.OriginalString))
                    {
                        args.Cancel();

                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (await DisplayAlert(@"DalraBex Mobile", "Are you sure you want to exit DalraBex Mobile?", "Exit", "Cancel"))
                                DependencyService.Get<IEnvironmentService>().Exit();
                        });
                    }
                }
            }
            catch (System.Reflection.TargetInvocationException) { }
            catch (Exception ex)
            {
                await new ErrorLog(ex, $"Exception in {nameof(App)}.{nameof(OnNavigating)}").SendAsync(true);
            }
            finally
            {
                // The finally follows the awaited dialog, so the base handler runs after the
                // dialog closes. A TargetInvocationException is ignored without logging.
                base.OnNavigating(args);
            }
        }

        protected override async void OnPropertyChanging([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            try
            {
                // The base implementation runs before the iOS status bar logic.
                base.OnPropertyChanging(propertyName);

                // On iOS the status bar is shown only while the flyout is open. FlyoutIsPresented
                // still holds the value before the change.
                if (Device.RuntimePlatform == Device.iOS
                    && propertyName is not null)
                    switch (propertyName)
                    {
                        case nameof(FlyoutIsPresented):
                            if (!FlyoutIsPresented)
                                App.UserInterfaceService.ShowStatusBar();
                            else
                                App.UserInterfaceService.HideStatusBar();
                            break;
                    }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex, $"{nameof(Main)}.{nameof(OnPropertyChanging)}(propertyName=\"{propertyName}\") threw an exception.").SendAsync(true);
            }
        }

        /// <summary>
        /// Unregisters the page's event handlers when the garbage collector finalizes the page.
        /// </summary>
        ~Main()
        {
            UnregisterEventHandlers();
        }
    }
}
