using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using DevExpress.XamarinForms.Core.Filtering;
using DevExpress.XamarinForms.DataGrid;

using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class UserOrderList : ThemedContentView, IOrderList, IOrderContextMultiple
	{
		protected MainViewModel ViewModel => (MainViewModel)BindingContext;
		public DataSource DataSource => (DataSource)UserOrderListView?.ItemsSource;
		public IEnumerable<Order> Orders
        {
			get
            {
                if (UserOrderListView?.ItemsSource is DataSource ds)
                {
					return ds.ToList<Order>();
				}

				return new List<Order>();
            }
        }
		public DataSource.OrderContext DataContext { get; private set; }
		public int Count => DataSource?.CountDistinct ?? 0;

		public string SearchQuery
		{
			get => DataSource?.SearchQuery;
			set
			{
				if (DataSource?.SearchQuery != value)
				{
					DataSource.SearchQuery = value;
				}
			}
		}

		public DataSource.OrderFilter Filter
        {
			get => DataSource?.Filter ?? DataSource.OrderFilter.None;
            set
			{
				if (DataSource?.Filter != value)
				{
					DataSource.Filter = value;
				}
			}
		}

		private CriteriaOperator _filterCriteria;
		private CriteriaOperator _searchCriteria;
		private OrderDetail _preloadedPage = new OrderDetail(DataSource.OrderContext.Assigned, null);

		public UserOrderList()
		{
			InitializeComponent();

			// assign the view-model as the binding context
			BindingContext = App.MainViewModel;

			App.SettingChanged += OnAppSettingChanged;
			Login.LoggedIn += OnLoggedIn;

			DataContext = App.DisplayStops ? DataSource.OrderContext.AssignedStop : DataSource.OrderContext.Assigned;

			LoadBindings();
		}

		public async void LoadBindings()
		{
			// set the data context
			DataContext = App.DisplayStops ? DataSource.OrderContext.AssignedStop : DataSource.OrderContext.Assigned;

			// Binding and column changes touch the grid, so they run on the main thread between
			// BeginUpdate and EndUpdate to apply as one layout pass.
			await MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    UserOrderListView.BeginUpdate();

                    // remove the template column
                    UserOrderListView.Columns.Remove(OrderListTemplateColumn);

                    // clear the binding
                    UserOrderListView.RemoveBinding(DataGridView.ItemsSourceProperty);

                    // clear the binding
                    OrderListTemplateColumn.RemoveBinding(DevExpress.XamarinForms.DataGrid.TemplateColumn.DisplayTemplateProperty);

                    switch (DataContext)
                    {
                        case DataSource.OrderContext.AssignedStop:
                            {
                                // clear the collection it no longer belongs to
                                ViewModel?.UserOrders.Clear();

                                // assign the itemsource binding
                                UserOrderListView.SetBinding(DataGridView.ItemsSourceProperty, "UserStops");

                                // assign the display template binding
                                OrderListTemplateColumn.SetBinding(DevExpress.XamarinForms.DataGrid.TemplateColumn.DisplayTemplateProperty, "UserStopDataTemplate");

                                break;
                            }
                        default:
                            {
                                // clear the collection it no longer belongs to
                                ViewModel?.UserStops.Clear();

                                // assign the itemsource binding
                                UserOrderListView.SetBinding(DataGridView.ItemsSourceProperty, "UserOrders");

                                // assign the display template binding
                                OrderListTemplateColumn.SetBinding(DevExpress.XamarinForms.DataGrid.TemplateColumn.DisplayTemplateProperty, "UserOrderListDataTemplate");

                                break;
                            }
                    }

                    // add the template column back
                    UserOrderListView.Columns.Add(OrderListTemplateColumn);
                }
                finally
                {
                    UserOrderListView.EndUpdate();

                    // assign the view-model as the binding context
                    BindingContext = App.MainViewModel;

                    ApplyFilter(App.CurrentOrderFilter);
                }
            });
		}
		/// <summary>
		/// Callable from any thread: the filter expression is only set on the main thread, and
		/// errors are logged instead of thrown because the method is async void.
		/// </summary>
		public async void ApplyFilter(DataSource.OrderFilter filter)
        {
            try
            {
				Filter = filter;

				// Each filter value maps to one criteria on a hidden column; any other value, None
				// included, removes the filter part and keeps only the search.
				switch (filter)
				{
					case DataSource.OrderFilter.TimeWindowInterceptToday:
						_filterCriteria = CriteriaOperator.TryParse("[IsDueToday] == TRUE");
						break;
					case DataSource.OrderFilter.UserAssignedNotViewed:
						_filterCriteria = CriteriaOperator.TryParse("[Viewed] == FALSE");
						break;
					default:
						_filterCriteria = null;
						break;
				}

				// if we're calling this from a background thread...
				if (!MainThread.IsMainThread)
				{
					// ...call it again but with the main thread assignment
					await MainThread.InvokeOnMainThreadAsync(() => UserOrderListView.FilterExpression = CriteriaOperator.And(_filterCriteria, _searchCriteria));
                }
				else
					// otherwise call directly setting the filter
					UserOrderListView.FilterExpression = CriteriaOperator.And(_filterCriteria, _searchCriteria);
            }
			catch (Exception ex)
			{
				// log error handling
				await new ErrorLog(ex).SendAsync(true);
			}
		}

		public void ApplySearch(string query)
		{
			ApplySearch(query, false);
		}

        public async void ApplySearch(string query, bool hideKeyboard)
		{
			try
			{
				//This will prevent any filters when query is not defined
				if (!string.IsNullOrWhiteSpace(query))
				{
					// Doubling the single quote keeps the query inside the quoted literal of the
					// criteria string; e.g. O'Neil becomes O''Neil, which the parser reads back as
					// O'Neil.
					query = query.Replace("'", "''"); //Excape single quote to make query uniform

					string tnFilter = $"Contains([TrackingNumber], \'{query}\')";
					string ponFilter = $"Contains([PurchaseOrderNumber], \'{query}\')";
					string itnFilter = $"Contains([IncomingTrackingNumber], \'{query}\')";
					string otnFilter = $"Contains([OutgoingTrackingNumber], \'{query}\')";
					string rnFilter = $"Contains([ReferenceNumber], \'{query}\')";

					// One term matches if any of the five fields contains the query; the field
					// names must match the hidden columns declared in the XAML.
					string filterText = string.Join(" OR ", new List<string> { tnFilter, ponFilter, itnFilter, otnFilter, rnFilter });

					// TryParse is used instead of Parse so unparseable text gives no criteria
					// rather than an exception; SearchQuery is kept only when parsing produced a
					// non-empty expression.
					_searchCriteria = CriteriaOperator.TryParse(filterText);

					if (!string.IsNullOrEmpty(CriteriaOperator.ToString(_searchCriteria))) SearchQuery = query; else SearchQuery = null;
				}
                else
				{
					SearchQuery = null;

					_searchCriteria = null;
				}

				// apply the filter
				UserOrderListView.FilterExpression = CriteriaOperator.And(_filterCriteria, _searchCriteria);
			}
			catch (Exception ex)
			{
				await new ErrorLog(ex).SendAsync(true);

				// When building or applying the search fails, the whole grid filter is cleared, so
				// the active data filter is dropped as well as the search.
				UserOrderListView.ClearFilter();
			}
			finally
			{
				// hide the keyboard
				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					if (hideKeyboard)
					{
						DependencyService.Get<IUserInterfaceService>().HideKeyboard();
					}
				});
			}
		}

		private async void OnAppSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Setting changes are ignored while logged out; LoadBindings runs again on login and
            // picks up the current settings then.
            if (App.IsLoggedIn)
			{	
				switch (e.Setting)
				{
					case App.Setting.DataFilter:
						{
							ApplyFilter((DataSource.OrderFilter)e.NewValue);
							break;
						}
					case App.Setting.ShowRouteStops:
						{
							// load the binding and template for route stops or route orders
							LoadBindings();

							// now do a sync
							if (DataContext == DataSource.OrderContext.Assigned)
							{
								await ViewModel.RefreshUserOrdersList();
							}
							else
							{
								await ViewModel.RefreshUserStopsList();
							}

							// pause a wee bit
							await Task.Delay(500);

							// add rows to the UI
							await MainThread.InvokeOnMainThreadAsync(() =>
							{
								try
								{
									UserOrderListView.BeginUpdate();

									// Removing and adding the template column again makes the grid
									// redraw its rows with the refreshed data after the short
									// wait.
									UserOrderListView.Columns.Remove(OrderListTemplateColumn);
									UserOrderListView.Columns.Add(OrderListTemplateColumn);
								}
								finally
								{
									UserOrderListView.EndUpdate();
								}
							});

							break;
						}
				}		
			}
		}

		private async void OnMarkAsSwipeItemInvoked(object sender, DevExpress.XamarinForms.DataGrid.SwipeItemTapEventArgs e)
		{
			// debounce to prevent double gestures & navigations
			if (EventDelay.CanInvoke())
			{
				try
				{
					if (e.Item is Order order)
                    {
						// open the status editor
						if (order != null) await new MarkAs(DataContext, order).TryPushAsync();
					}
				}
				catch (Exception ex)
				{
					await new ErrorLog(ex).SendAsync(true);

					// on UI thread
					await MainThread.InvokeOnMainThreadAsync(async () =>
					{
						await Shell.Current.DisplayAlert("Error", $"Unable to update the status of this order." + System.Environment.NewLine + System.Environment.NewLine + $"Details: {ex.Message}", "OK");
					});
				}
			}
		}
		private async void OnNavigationSwipeItemInvoked(object sender, DevExpress.XamarinForms.DataGrid.SwipeItemTapEventArgs e)
		{
			// debounce to prevent double gestures & navigations
			if (EventDelay.CanInvoke())
			{
				try
				{
					if (e.Item is Order order)
					{
						// open the map directions
						if (order != null)
						{
							if (GeolocationExtensions.AllowLocationMapping)
							{
								await GeolocationExtensions.TryOpenMapAsync(order);
							}
						}
                    }
				}
				catch (GeolocationExtensions.InvalidLocationException ilex)
				{
					// on UI thread
					await MainThread.InvokeOnMainThreadAsync(async () =>
					{
						await Shell.Current.DisplayAlert("Navigation Error", $"Unable to display directions for this order." + System.Environment.NewLine + System.Environment.NewLine + $"Details: {ilex.Message}", "OK");
					});
				}
				catch (Exception ex)
				{
					await new ErrorLog(ex).SendAsync(true);

					// on UI thread
					await MainThread.InvokeOnMainThreadAsync(async () =>
					{
						await Shell.Current.DisplayAlert("Navigation Error", $"Unable to display directions for this order." + System.Environment.NewLine + System.Environment.NewLine + $"Details: {ex.Message}", "OK");
					});
				}
			}
		}

		private async void OnOrderListViewTap(object sender, DevExpress.XamarinForms.DataGrid.DataGridGestureEventArgs e)
		{
			// debounce to prevent double gestures & navigations
			if (EventDelay.CanInvoke())
			{
				try
				{
					// If tap and selecting - select row. Else tap should be treated as a view item click
					if (e.Item is Order order)
					{
						// open the order viewer
						if (order != null)
						{
							// if multi-selection is active...
							//
							// expl: we should not really need to check for some active thing here, because there is nothing else on the page that should be interactive at the same time
							if (ViewModel.IsSelecting)
							{
								// While selecting, a tap toggles selection and never opens the
								// detail page.
								if (!order.IsSelected) ViewModel.SelectOrder(order);
								else ViewModel.UnselectOrder(order);
							}
							else
							{
								// handle navigation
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

		/// <summary>
		/// Pull to refresh asks for both a view-model reload and a full app synchronization.
		/// </summary>
		private void OnOrderListViewPullToRefresh(object sender, EventArgs e)
		{
			// reload the resource lists
			ViewModel?.RequestUserListDataRefresh();

			// tell MainPage to refresh now
			App.RequestSynchronization(true, true);
		}

		// subscribe to login event in order to update stops/orders on user login
		private async void OnLoggedIn(object sender, EventArgs e)
        {
			await MainThread.InvokeOnMainThreadAsync(() =>
			{
				LoadBindings();

				// After login the previous user's rows are cleared before the grid refreshes.
				DataSource?.Clear();

				// refresh the grid
				UserOrderListView.RefreshData();
			});
		}

		/// <summary>
		/// Static events would keep this view alive while subscribed, so Main removes the handlers
		/// when it is replaced.
		/// </summary>
		public void UnregisterEventHandlers()
		{
			App.SettingChanged -= OnAppSettingChanged;
			Login.LoggedIn -= OnLoggedIn;
		}
	}
}
