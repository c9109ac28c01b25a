/*
 * Hosts the app's shell page. It switches between a login route and an orders route depending on
 * App.IsLoggedIn, and drives a tab view whose tabs hold a map and two order lists. Search and
 * filter calls are fanned out to every tab whose content implements IOrderList. Login and logout
 * events attach and detach the shared MainViewModel as BindingContext, and the other methods read
 * it through ViewModel, which is null while logged out. Almost every UI change is marshalled
 * through MainThread.InvokeOnMainThreadAsync, so callers may arrive from background threads.
 */
using Log = DalraBex.Mobile.Common.Logging;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using DevExpress.XamarinForms.Navigation;

namespace DalraBex.Mobile.Common
{
    public partial class Main : ThemedShell
    {
        #region --- constants ---

        private const int DELAY_SEARCH_INPUT_MS = 200;

        #endregion

        #region --- variables ---

        private bool _isRatingInquiryPending = false;
        private bool _isSearchPending = false;
        private bool _isSearchDelayed = false;
        private bool _isPerformingAction = false;
        /// <summary>
        /// Records whether the tray is shown, so ShowSelectionTrayAsync changes margins and fades
        /// only when the requested state differs from this value.
        /// </summary>
        private bool _isSelectionTrayVisible = false;

        #endregion

        #region --- initialization ---

        /// <summary>
        /// Casting a null BindingContext yields null rather than throwing, so this is null between
        /// OnLoggedOut and the next OnLoggedIn; that is why callers check it before use.
        /// </summary>
        protected MainViewModel ViewModel => (MainViewModel)BindingContext;

        private bool _resetMapRegion = true;

        public Main()
        {
            InitializeComponent();

            // Must be set before RegisterEventHandlers below, which subscribes to the view model's
            // PropertyChanged only when ViewModel is non-null.
            BindingContext = App.MainViewModel;

            // The title follows the signed-in company.
            SetBinding(TitleProperty, new Binding(nameof(MainViewModel.CompanyID)));

            On<iOS>().SetPreferredStatusBarUpdateAnimation(UIStatusBarAnimation.Slide);

            // Header height grows with the user's text scaling, for example a factor of 1.2 gives
            // 55 * 1.2 = 66.
            OrderListTabView.HeaderPanelHeight = new TabHeaderLength(55d * App.TextScalingFactor);
            // The tab header reuses the shell's own background colour so the header and shell bar
            // read as one surface.
            OrderListTabView.HeaderPanelBackgroundColor = Shell.GetBackgroundColor(this);

            // On iOS in dark theme the tab header images and labels are dimmed to half opacity and
            // the map tab uses the plain image, while Android always uses the white map image.
            if (Device.RuntimePlatform == Device.iOS)
            {
                if (App.IsDarkTheme)
                {
                    UserOrderMapTabHeaderImage.Source = "mapwithpin";
                    UserOrderMapTabHeaderImage.Opacity = 0.5;
                    UserOrderMapTabHeaderLabel.Opacity = 0.5;

                    UserOrderListTabHeaderImage.Opacity = 0.5;
                    UserOrderListTabHeaderLabel.Opacity = 0.5;

                    UnassignedOrderListTabHeaderImage.Opacity = 0.5;
                    UnassignedOrderListTabHeaderLabel.Opacity = 0.5;
                }
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                UserOrderMapTabHeaderImage.Source = "mapwithpinwhite";
            }

            // Safe to call more than once, because RegisterEventHandlers removes every handler
            // before adding it again.
            RegisterEventHandlers();

            // Relative routes that DisplayOptionsAsync, DisplaySupportAsync and
            // DisplaySessionAsync push on top of the current page.
            Routing.RegisterRoute("options", typeof(Options));
            Routing.RegisterRoute("support", typeof(Support));
            Routing.RegisterRoute("session", typeof(TimeSession));

            // AvailabilityView is given a one-item list that holds the same shared view model the
            // page binds to.
            AvailabilityView.ItemsSource = new BindingList<MainViewModel>()
            {
                App.MainViewModel
            };

            // A constructor cannot await, so navigation starts fire-and-forget and any exception
            // it throws is not observed here.
            GoToLoginAsync().ConfigureAwait(false);
        }

        #endregion

        #region --- methods ---

        /// <summary>
        /// Logged out: shows only the login flyout item and jumps to the absolute login route
        /// without animation. Logged in: delegates to GoToOrderListsAsync and, on iOS, brings the
        /// status bar back.
        /// </summary>
        public async Task GoToLoginAsync()
        {
            if (App.IsLoggedIn == false)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    LoginFlyoutItem.IsVisible = true;
                    OrderListTabPageFlyoutItem.IsVisible = false;
                    await GoToAsync("///login", false);
                    // Preselects a tab while the login route is showing. GoToOrderListsAsync later
                    // selects UserOrderListTab explicitly anyway.
                    OrderListTabView.SelectedItemIndex = 1;
                });
            }
            else
            {
                await GoToOrderListsAsync();

                if (Device.RuntimePlatform == Device.iOS)
                    App.UserInterfaceService.ShowStatusBar();
            }
        }

        /// <summary>
        /// Does nothing unless logged in. It closes the flyout first, then swaps the flyout items,
        /// selects the user order list tab and navigates to the absolute orders route.
        /// </summary>
        public async Task GoToOrderListsAsync()
        {
            if (App.IsLoggedIn)
            {
                await MainThread.InvokeOnMainThreadAsync(() => FlyoutIsPresented = false);
                RefreshShellItemVisibility();
                // Declared async void, so it is started here but not awaited.
                RefreshOrderListTabPageTitles();

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    LoginFlyoutItem.IsVisible = false;
                    OrderListTabPageFlyoutItem.IsVisible = true;
                    OrderListTabView.SelectedItem = UserOrderListTab;
                    // Right after selecting the list tab this comparison is false, so the
                    // map-viewing flag is cleared whenever the orders route is entered.
                    ViewModel.IsViewingDriverMap = OrderListTabView.SelectedItem == UserOrderMapTab;

                    await GoToAsync("///orders", false);
                });
            }
        }

        /// <summary>
        /// Same pattern in the three Display methods: only when logged in, close the flyout and
        /// then push a relative route registered in the constructor, with animation.
        /// </summary>
        public async Task DisplayOptionsAsync()
        {
            if (App.IsLoggedIn)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    FlyoutIsPresented = false;
                    await GoToAsync("options");
                });
            }
        }

        public async Task DisplaySupportAsync()
        {
            if (App.IsLoggedIn)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    FlyoutIsPresented = false;
                    await GoToAsync("support");
                });
            }
        }

        public async Task DisplaySessionAsync()
        {
            if (App.IsLoggedIn)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    FlyoutIsPresented = false;
                    await GoToAsync("session");
                });
            }
        }

        /// <summary>
        /// Runs on the thread pool; a null pin makes the call a no-op.
        /// </summary>
        public async Task ShowMapPinAsync(Pin pin)
        {
            await Task.Run(async () =>
            {
                if (pin != null)
                {
                    await UserOrderMap.MoveToPinAsync(pin);
                }
            });
        }

        /// <summary>
        /// Like ShowMapPinAsync, the region reset runs on the thread pool.
        /// </summary>
        public async Task ShowAllMapPinsAsync()
        {
            await Task.Run(async () =>
            {
                await UserOrderMap.ResetRegionAsync();
            });
        }

        public async Task ShowUserOrderMapAsync()
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                OrderListTabView.SelectedItemIndex = 0;
            });
        }

        /// <summary>
        /// Unlike ShowAllMapPinsAsync, this awaits the reset directly on the caller's context.
        /// </summary>
        public async Task ResetUserOrderMapAsync()
        {
            await UserOrderMap.ResetRegionAsync();
        }

        /// <summary>
        /// Shows or hides the bottom tray over the selected tab. It acts only when the flag differs
        /// from the requested state, and does nothing when no tab or tab content is selected.
        /// Failures are logged rather than thrown.
        /// </summary>
        private async Task ShowSelectionTrayAsync(bool visible)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    if (OrderListTabView?.SelectedItem is TabViewItem selectedTab)
                    {
                        var view = selectedTab?.Content;
                        
                        if (view != null)
                        {
                            if (visible)
                            {
                                if (_isSelectionTrayVisible == false)
                                {
                                    // The flag is set before the 300 ms fade is awaited, so a
                                    // second show request during the animation is ignored.
                                    _isSelectionTrayVisible = true;
                                    // Pads the selected tab's content by the tray height so the
                                    // tray does not cover the last rows. For example, a tray 80
                                    // high gives a bottom margin of 80.
                                    view.Margin = new Thickness(0, 0, 0, SelectionTrayBackground.Height);
                                    // Tray touches are enabled only while shown; when hidden it is
                                    // made input-transparent so the invisible tray does not
                                    // swallow taps.
                                    SelectionTray.InputTransparent = false;

                                    await SelectionTray.FadeTo(1, 300, App.DefaultAnimationEasing);
                                }
                            }
                            else
                            {
                                if (_isSelectionTrayVisible == true)
                                {
                                    _isSelectionTrayVisible = false;
                                    view.Margin = new Thickness(0);
                                    SelectionTray.InputTransparent = true;

                                    await SelectionTray.FadeTo(0, 300, App.DefaultAnimationEasing);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    await new Log.ErrorLog(e, "Failed to show order list selection tray").SendAsync(true);
                }
            });
        }

        /// <summary>
        /// Searches with the current search bar text.
        /// </summary>
        public void ApplySearch() => ApplySearch(SearchBar.Text);

        /// <summary>
        /// Passes the query to every tab whose content is an IOrderList, skipping other tabs such
        /// as the map. The finally block refreshes map pins even when a list throws, so pins follow
        /// whatever lists were updated.
        /// </summary>
        public async void ApplySearch(string query)
        {
            try
            {
                foreach (var item in OrderListTabView.Items)
                {
                    if (item?.Content is IOrderList list)
                    {
                        list.ApplySearch(query);
                    }
                }
            }
            catch (Exception e)
            {
                await new Log.ErrorLog(e, "Failed to apply search to order lists").SendAsync(true);
            }
            finally
            {
                await UserOrderMap.RefreshPinsAsync();
            }
        }

        /// <summary>
        /// Clearing is a search with a null query; each list decides what null means.
        /// </summary>
        public void ClearSearch() => ApplySearch(null);

        /// <summary>
        /// Same fan-out as ApplySearch, but map pins are not refreshed afterwards.
        /// </summary>
        public async void ApplyFilter(DataSource.OrderFilter filter)
        {
            try
            {
                foreach (var item in OrderListTabView.Items)
                {
                    if (item?.Content is IOrderList list)
                    {
                        list.ApplyFilter(filter);
                    }
                }
            }
            catch (Exception e)
            {
                await new Log.ErrorLog(e, "Failed to apply filter to order lists").SendAsync(true);
            }
        }

        /// <summary>
        /// The shell title depends on both the current order filter and the selected tab. The map
        /// tab is always "Map". Under TimeWindowInterceptToday both list tabs read "Today". Under
        /// UserAssignedNotViewed the user list reads "Unread". Otherwise they read "Orders" and
        /// "Unassigned". With no matching tab the title is left unchanged.
        /// </summary>
        private async void RefreshOrderListTabPageTitles()
        {
            try
            {
                switch (App.CurrentOrderFilter)
                {
                    case DataSource.OrderFilter.TimeWindowInterceptToday:
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            if (OrderListTabView.SelectedItem == UserOrderMapTab)
                            {
                                OrderListTabPage.SetValue(TitleProperty, "Map");
                            }
                            else if (OrderListTabView.SelectedItem == UserOrderListTab || OrderListTabView.SelectedItem == UnassignedOrderListTab)
                            {
                                OrderListTabPage.SetValue(TitleProperty, "Today");
                            }
                        });
                        break;
                    case DataSource.OrderFilter.UserAssignedNotViewed:
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            if (OrderListTabView.SelectedItem == UserOrderMapTab)
                            {
                                OrderListTabPage.SetValue(TitleProperty, "Map");
                            }
                            else if (OrderListTabView.SelectedItem == UserOrderListTab)
                            {
                                OrderListTabPage.SetValue(TitleProperty, "Unread");
                            }
                            else if (OrderListTabView.SelectedItem == UnassignedOrderListTab)
                            {
                                OrderListTabPage.SetValue(TitleProperty, "Unassigned");
                            }
                        });
                        break;
                    default:
                        await MainThread.InvokeOnMainThreadAsync(() =>
                        {
                            if (OrderListTabView.SelectedItem == UserOrderMapTab)
                            {
                                OrderListTabPage.SetValue(TitleProperty, "Map");
                            }
                            else if (OrderListTabView.SelectedItem == UserOrderListTab)
                            {
                                OrderListTabPage.SetValue(TitleProperty, "Orders");
                            }
                            else if (OrderListTabView.SelectedItem == UnassignedOrderListTab)
                            {
                                OrderListTabPage.SetValue(TitleProperty, "Unassigned");
                            }
                        });
                        break;
                }
            }
            catch (Exception e)
            {
                await new Log.ErrorLog(e, "Failed to refresh " + nameof(OrderListTabPage) + " title").SendAsync(true);
            }
        }

        /// <summary>
        /// Removing the handlers first keeps this idempotent, since removing a delegate that was
        /// never added has no effect. While ViewModel is null the PropertyChanged hookup is
        /// skipped; OnLoggedIn attaches it later.
        /// </summary>
        public void RegisterEventHandlers()
        {
            UnregisterEventHandlers();

            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            }

            App.NotificationPending += OnAppNotificationPending;
            App.RatingRequested += OnAppRatingRequested;

            App.Resume += OnAppResume;
            App.SettingChanged += OnAppSettingChanged;
            App.Start += OnAppStart;

            App.SyncManager.SyncStarted += OnSyncStarted;
            App.SyncManager.SyncProgressChanged += OnSyncProgressChanged;
            App.SyncManager.SyncCompleted += OnSyncCompleted;

            Login.LoggedIn += OnLoggedIn;
            Login.LoggedOut += OnLoggedOut;
        }

        public void UnregisterEventHandlers()
        {
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            App.NotificationPending -= OnAppNotificationPending;
            App.RatingRequested -= OnAppRatingRequested;

            App.Resume -= OnAppResume;
            App.SettingChanged -= OnAppSettingChanged;
            App.Start -= OnAppStart;

            App.SyncManager.SyncStarted -= OnSyncStarted;
            App.SyncManager.SyncProgressChanged -= OnSyncProgressChanged;
            App.SyncManager.SyncCompleted -= OnSyncCompleted;

            Login.LoggedIn -= OnLoggedIn;
            Login.LoggedOut -= OnLoggedOut;
        }

        /// <summary>
        /// Called when App replaces this page: the map and the order lists hold static handlers too.
        /// </summary>
        public void UnregisterViewEventHandlers()
        {
            // Null-conditional calls in case any of these views have not been created.
            UserOrderMap?.UnregisterEventHandlers();
            UserOrderList?.UnregisterEventHandlers();
            UnassignedOrderList?.UnregisterEventHandlers();
        }

        private void ShowNotification(Notification notification, bool requestSync)
        {
            // Notifications are shown only to a logged-in user while the app is in the foreground,
            // and only once: Show clears Pending.
            if (App.IsLoggedIn == true && App.IsInBackground == false && notification?.Pending == true)
            {
                notification?.Show(requestSync);
            }
        }

        /// <summary>
        /// Overwrites the stored attachment info only when that key already exists. It skips the
        /// overwrite when the last session crashed and App.CrashReportSent is not true, so the
        /// stored info from that session is not replaced before the crash report goes out.
        /// </summary>
        private async void UpdateErrorAttachmentLog()
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    if (App.Current.Properties.ContainsKey("ErrorAttachmentLog"))
                    {
                        bool hasCrashed = await Crashes.HasCrashedInLastSessionAsync();

                        // Equivalent to: no crash last session, or a crash whose report was
                        // already sent.
                        if (hasCrashed == false || (hasCrashed == true && App.CrashReportSent == true))
                        {
                            if (ViewModel != null)
                            {
                                App.Current.Properties["ErrorAttachmentLog"] = Log.ErrorLog.GetAttachmentInfo();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    await new Log.ErrorLog(e, nameof(App) + "." + nameof(UpdateErrorAttachmentLog) + " threw an exception.").SendAsync(true);
                }
            });
        }

        #endregion

        #region --- event handlers ---

        /// <summary>
        /// Tears the session down in order: detach PropertyChanged, go to login, hide the tray,
        /// refresh shell items, then clear BindingContext and the search text. Any exception is
        /// logged, and the steps after it are skipped.
        /// </summary>
        private async void OnLoggedOut(object sender, EventArgs e)
        {
            try
            {
                if (ViewModel != null)
                {
                    // Detached before BindingContext is cleared, because ViewModel returns null
                    // afterwards and the handler could no longer be removed.
                    ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                }

                await GoToLoginAsync();
                await ShowSelectionTrayAsync(false);
                RefreshShellItemVisibility();

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    BindingContext = null;

                    if (SearchBar != null)
                    {
                        SearchBar.Text = string.Empty;
                    }
                });
            }
            catch (Exception ex)
            {
                await new Log.ErrorLog(ex, "Exception within " + nameof(Main) + "." + nameof(OnLoggedOut)).SendAsync(true);
            }
           
        }

        /// <summary>
        /// Rebinds only when BindingContext was cleared by a logout; on the first login the
        /// constructor's binding is kept. Then list data, map pins, navigation and a sync request
        /// follow in every case.
        /// </summary>
        private async void OnLoggedIn(object sender, EventArgs e)
        {
            if (BindingContext == null)
            {
                _resetMapRegion = true;

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    BindingContext = App.MainViewModel;

                    if (ViewModel != null)
                    {
                        // Removing before adding prevents a second subscription if one is still
                        // attached.
                        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;

                        RefreshShellItemVisibility();
                        RefreshOrderListTabPageTitles();
                        // The map tab gesture is bound to the view model's reset command here,
                        // since the view model is only known once bound.
                        MapTabGesture.Command = ViewModel.ResetUserOrderMapCommand;

                        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
                    }
                });
            }

            // Data and pins are refreshed before navigating, so the orders route opens on current
            // lists.
            await ViewModel.RefreshListDataAsync(false);
            await UserOrderMap.RefreshPinsAsync();
            await GoToOrderListsAsync();
            App.RequestSynchronization(true, true, true);
        }

        /// <summary>
        /// The options, support and session menu handlers all share the EventDelay.CanInvoke gate
        /// before navigating.
        /// </summary>
        private async void OnOptionsMenuItemClicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                await DisplayOptionsAsync();
            }
        }

        private void OnAppResume(object sender, EventArgs e)
        {
            // A pending notification is shown on return to the foreground without requesting a
            // sync.
            ShowNotification(App.CurrentNotification, false);

            // Orders a background sync stored (its completion skips the list refresh) are listed on return.
            if (App.IsLoggedIn)
                ViewModel?.RequestListDataRefresh(false);
        }

        /// <summary>
        /// A user still logged in from an earlier session gets a list refresh at start.
        /// </summary>
        private void OnAppStart(object sender, EventArgs e)
        {
            if (App.IsLoggedIn)
            {
                ViewModel?.RequestListDataRefresh(false);
            }
        }

        private async void OnSupportMenuItemClicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                await DisplaySupportAsync();
            }
        }

        private async void OnTimeSessionMenuItemClicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                await DisplaySessionAsync();
            }
        }

        #endregion
    }
}
