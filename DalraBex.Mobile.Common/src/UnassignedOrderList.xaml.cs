/*
 * Shows the unassigned orders in a DevExpress data grid and narrows them with one combined filter
 * expression. LoadBindings binds the grid's items source and display template to MainViewModel
 * properties, runs at construction and after each login, and ends by reapplying the app's current
 * order filter. ApplyFilter and ApplySearch each rebuild one of two cached criteria and set the
 * grid's FilterExpression to their And, so either can change without dropping the other. A tap
 * either toggles an order's selection or opens its detail page, a swipe opens a map, and
 * pull-to-refresh asks the view model and app for fresh data. The constructor subscribes to static
 * App and Login events, which UnregisterEventHandlers detaches.
 */
using DevExpress.Data;
using DevExpress.XamarinForms.Core.Filtering;
using DevExpress.XamarinForms.DataGrid;
using DalraBex.Mobile.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UnassignedOrderList : ThemedContentView, IOrderList, IOrderContextMultiple
    {
        /// <summary>
        /// Criteria from the current order filter, null when the filter adds no condition. It is
        /// kept apart from _searchCriteria so each can be rebuilt while the other stays in the
        /// grid's expression.
        /// </summary>
        private CriteriaOperator _filterCriteria;
        private CriteriaOperator _searchCriteria;

        protected MainViewModel ViewModel => (MainViewModel)BindingContext;

        public DataSource DataSource => (DataSource)UnassignedOrderListView?.ItemsSource;
        /// <summary>
        /// ToList copies the bound DataSource into a new list, so callers get a snapshot; with no
        /// DataSource bound an empty list is returned.
        /// </summary>
        public IEnumerable<Order> Orders => UnassignedOrderListView?.ItemsSource is DataSource unassignedOrders ? unassignedOrders.ToList() : new List<Order>();
        /// <summary>
        /// Counts with the source's CountDistinct, and is 0 before any source is bound.
        /// </summary>
        public int Count => DataSource?.CountDistinct ?? 0;

        public string SearchQuery
        {
            get => DataSource?.SearchQuery;
            set
            {
                // Writes only when the value differs, so repeating the same query leaves the
                // source untouched.
                if (DataSource?.SearchQuery != value)
                {
                    DataSource.SearchQuery = value;
                }
            }
        }

        public DataSource.OrderFilter Filter
        {
            // Falls back to OrderFilter.None while no DataSource is bound.
            get => DataSource?.Filter ?? DataSource.OrderFilter.None;
            set
            {
                if (DataSource?.Filter != value)
                {
                    DataSource.Filter = value;
                }
            }
        }

        public DataSource.OrderContext DataContext { get; } = DataSource.OrderContext.Unassigned;

        private OrderDetail _preloadedPage = new OrderDetail(DataSource.OrderContext.Unassigned, null);

        public UnassignedOrderList()
        {
            InitializeComponent();

            // The context is set before LoadBindings so the path-based bindings resolve against
            // the shared MainViewModel.
            BindingContext = App.MainViewModel;

            App.SettingChanged += OnAppSettingChanged;
            Login.LoggedIn += OnLoggedIn;

            LoadBindings();
        }

        public async void LoadBindings()
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    // BeginUpdate and EndUpdate batch the rebinding so the grid updates once;
                    // EndUpdate sits in finally so the grid is not left in update mode if a
                    // binding call throws.
                    UnassignedOrderListView.BeginUpdate();

                    // Remove bindings
                    UnassignedOrderListView.RemoveBinding(DataGridView.ItemsSourceProperty);
                    // Removing each binding before setting it makes both be created again and
                    // re-read from the view model, as happens after a login.
                    OrderListTemplateColumn.RemoveBinding(TemplateColumn.DisplayTemplateProperty);

                    // Apply bindings
                    UnassignedOrderListView.SetBinding(DataGridView.ItemsSourceProperty, nameof(ViewModel.UnassignedOrders));
                    OrderListTemplateColumn.SetBinding(TemplateColumn.DisplayTemplateProperty, nameof(ViewModel.UnassignedOrderDataTemplate));
                }
                finally
                {
                    UnassignedOrderListView.EndUpdate();

                    BindingContext = App.MainViewModel;

                    // A newly bound items source has no filter applied, so the app-wide filter is
                    // reapplied here, and ApplyFilter also combines the cached search criteria
                    // again.
                    ApplyFilter(App.CurrentOrderFilter);
                }
            });
        }

        public async void ApplyFilter(DataSource.OrderFilter filter)
        {
            try
            {
                // The filter value is stored on the DataSource before its criteria are built.
                Filter = filter;

                // Create filter criteria based on the filter argument
                switch (filter)
                {
                    case DataSource.OrderFilter.TimeWindowInterceptToday:
                        // Only this filter narrows rows here, to those whose IsDueToday is true;
                        // every other value leaves _filterCriteria null.
                        _filterCriteria = CriteriaOperator.TryParse("[IsDueToday] == TRUE");
                        break;

                    case DataSource.OrderFilter.UserAssignedNotViewed:
                        _filterCriteria = null;
                        break;

                    default:
                        _filterCriteria = null;
                        break;
                }

                // Callers such as the setting-change handler may be on any thread, so the grid is
                // only touched on the main thread.
                if (!MainThread.IsMainThread)
                {
                    // A null operand drops out of the And, so with neither criterion set the
                    // expression is null and every row shows.
                    await MainThread.InvokeOnMainThreadAsync(() => UnassignedOrderListView.FilterExpression = CriteriaOperator.And(_filterCriteria, _searchCriteria));
                }
                else
                {
                    UnassignedOrderListView.FilterExpression = CriteriaOperator.And(_filterCriteria, _searchCriteria);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, since an async void method has no caller
                // to observe them.
                await new ErrorLog(ex).SendAsync(true);
            }
        }

        public void ApplySearch(string query)
        {
            ApplySearch(query, false);
        }

        /// <summary>
        /// Builds an OR of Contains checks over five order number fields, stores it in
        /// _searchCriteria, records the query and sets the grid's filter to it combined with the
        /// filter criteria.
        /// </summary>
        public async void ApplySearch(string query, bool hideKeyboard)
        {
            try
            {
                // Create search criteria based on the search query
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // Clean up query
                    query = query.Replace("'", "''");

                    // Build the filter text
                    string tnFilter = $@"Contains([TrackingNumber], '{query}')";
                    string ponFilter = $@"Contains([PurchaseOrderNumber], '{query}')";
                    string itnFilter = $@"Contains([IncomingTrackingNumber], '{query}')";
                    string otnFilter = $@"Contains([OutgoingTrackingNumber], '{query}')";
                    string rnFilter = $@"Contains([ReferenceNumber], '{query}')";

                    // For the query O'Neil the doubled quote gives Contains([TrackingNumber],
                    // 'O''Neil') OR Contains([PurchaseOrderNumber], 'O''Neil') and so on over all
                    // five fields, so a row matches when any one field contains the text.
                    string filterText = string.Join(" OR ", new[] { tnFilter, ponFilter, itnFilter, otnFilter, rnFilter });

                    // Parse filter text
                    _searchCriteria = CriteriaOperator.TryParse(filterText);

                    // Test the search for results
                    if (!string.IsNullOrEmpty(CriteriaOperator.ToString(_searchCriteria)))
                        SearchQuery = query;
                    else
                        SearchQuery = null;
                }
                else
                {
                    // A null, empty or whitespace-only query clears both the stored query and the
                    // search criteria, leaving only the filter criteria in effect.
                    SearchQuery = null;

                    _searchCriteria = null;
                }

                // The filter criteria from the last ApplyFilter stay in place alongside the new
                // search criteria.
                UnassignedOrderListView.FilterExpression = CriteriaOperator.And(_filterCriteria, _searchCriteria);
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync(true);

                // Clear filter to show all records
                UnassignedOrderListView.ClearFilter();
            }
            finally
            {
                // Runs even when the search fails, so a requested keyboard dismissal still
                // happens; the one-argument overload passes false and leaves the keyboard shown.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Hide keyboard (required after search complete due to TextChanged event)
                    if (hideKeyboard)
                    {
                        DependencyService.Get<IUserInterfaceService>().HideKeyboard();
                    }
                });
            }
        }

        private void OnAppSettingChanged(object sender, SettingChangedEventArgs e)
        {
            switch (e.Setting)
            {
                // Only the DataFilter setting is handled; its NewValue is cast to OrderFilter and
                // other settings are ignored.
                case App.Setting.DataFilter:
                    ApplyFilter((DataSource.OrderFilter)e.NewValue);
                    break;
            }
        }

        private async void OnNavigationSwipeItemInvoked(object sender, SwipeItemTapEventArgs e)
        {
            // The handler does nothing unless EventDelay.CanInvoke returns true.
            if (EventDelay.CanInvoke())
            {
                try
                {
                    if (e.Item is Order order)
                    {
                        if (order != null)
                        {
                            // Opening the map is skipped with no message when location mapping is
                            // not allowed.
                            if (GeolocationExtensions.AllowLocationMapping)
                            {
                                await GeolocationExtensions.TryOpenMapAsync(order);
                            }
                        }
                    }
                }
                catch (GeolocationExtensions.InvalidLocationException ilex)
                {
                    // An invalid location is only shown to the user, while any other failure is
                    // both logged and shown.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Shell.Current.DisplayAlert("Navigation Error", $"Unable to display directions for this order.{Environment.NewLine}{Environment.NewLine}Details: {ilex.Message}", "OK");
                    });
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex).SendAsync(true);

                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Shell.Current.DisplayAlert("Navigation Error", $"Unable to display directions for this order.{Environment.NewLine}{Environment.NewLine}Details: {ex.Message}", "OK");
                    });
                }
            }
        }

        private async void OnOrderListViewTap(object sender, DataGridGestureEventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                try
                {
                    if (e.Item is Order order)
                    {
                        if (order != null)
                        {
                            // In selection mode a tap toggles the order's selection through the
                            // view model; otherwise it pushes a detail page for the order in the
                            // unassigned context.
                            if (ViewModel.IsSelecting)
                            {
                                if (!order.IsSelected)
                                    ViewModel.SelectOrder(order);
                                else
                                    ViewModel.UnselectOrder(order);
                            }
                            else
                            {
                                await new OrderDetail(DataContext, order).TryPushAsync();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex).SendAsync(true);
                }
            }
        }

        private void OnOrderListViewPullToRefresh(object sender, EventArgs e)
        {
            // Both refresh requests are started here and neither is awaited.
            ViewModel.RequestUnassignedListDataRefresh(false);
            App.RequestSynchronization(true, true, false);
        }

        private async void OnLoggedIn(object sender, EventArgs e)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                LoadBindings();

                // After rebinding, the data source is emptied and the grid refreshed, so rows
                // loaded before this login are not left on screen.
                DataSource?.Clear();

                UnassignedOrderListView.RefreshData();
            });
        }

        /// <summary>
        /// The static App and Login events hold this view, so Main removes the handlers when it
        /// is replaced.
        /// </summary>
        public void UnregisterEventHandlers()
        {
            // Must remove the same two handlers the constructor added.
            App.SettingChanged -= OnAppSettingChanged;
            Login.LoggedIn -= OnLoggedIn;
        }
    }
}
