using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using DalraBex.Mobile.Common.Logging;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static DalraBex.Mobile.Common.DataSource;

namespace DalraBex.Mobile.Common
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OrderDetail : ThemedContentPage, IOrderContextSingle
	{
		private bool _initialAppearance = true;
		private bool _allowUpdate = true;

		protected OrderDetailViewModel ViewModel => (OrderDetailViewModel)BindingContext;

		public Order Order
		{
			get => ViewModel?.Order;
			set
			{
				if (ViewModel != null)
				{
					ViewModel.Order = value;
				}
			}
		}

		public OrderContext DataContext { get; }

		public OrderDetail(OrderContext context, Order order)
		{
			InitializeComponent();

			BindingContext = new OrderDetailViewModel(order);
			DataContext = context;

			// Enable/disable the actions grid based on the status of the order
			ActionsOuterGrid.IsVisible = Order?.IsStatusValid ?? false;
		}

		private async Task UpdateOrderAsync()
		{
			// The underlying view model has updated. Refresh the UI
			await MainThread.InvokeOnMainThreadAsync(async delegate
			{
				// Gives the view model time to finish its own update before the order is read back
				// from the local database.
				await Task.Delay(100);
				
				// No order: a sync removed it meanwhile and Update has already left the page.
				if (Order != null)
				{
					// Reloads by ID so edits saved by other pages or by a sync appear here. If the
					// database has no row for this ID, the current order object is kept.
					ViewModel.Order = App.Database.GetOrder(Order.ID) ?? Order;

					// Enable/disable the actions grid based on the status of the order
					ActionsOuterGrid.IsVisible = Order?.IsStatusValid ?? false;
				}
			});
		}

		/// <summary>
		/// Runs off the UI thread. It posts only for orders assigned to the user whose viewed flag
		/// differs from the requested value, so repeat calls do nothing.
		/// </summary>
		private async Task MarkOrderAsViewedAsync(bool markAsViewed)
		{
			// Mark the order as viewed
			await Task.Run(async delegate
			{
				try
				{
					if (Order?.IsAssignedToUser ?? false)
					{
						if (Order.Viewed != markAsViewed)
						{
							ViewModel.UpdatingOrderViewed = true;

							await App.Service.TryPostOrderViewedAsync(Order, markAsViewed);

							// The list that is refreshed follows App.DisplayStops, so the main
							// screen shows the new viewed state.
							if (App.DisplayStops)
								await App.MainViewModel.RefreshUserStopsList();
							else
								await App.MainViewModel.RefreshUserOrdersList();

							await UpdateOrderAsync();
						}
					}
				}
				catch (Exception ex)
				{
					await new ErrorLog(ex, "Failed to update OrderDetail viewed status").SendAsync(true);
				}
				finally
				{
					// Always cleared, even when the post throws, so the viewed indicator cannot
					// stay on.
					ViewModel.UpdatingOrderViewed = false;
				}
			});
		}

		/// <summary>
		/// The sync handlers are attached on every appearance and detached in OnDisappearing. The
		/// two must stay paired, or the handlers are added more than once.
		/// </summary>
		protected override async void OnAppearing()
		{
			base.OnAppearing();

			// Listen for synchronization events
			App.SyncManager.SyncStarted += OnSyncStarted;
			App.SyncManager.SyncCompleted += OnSyncCompleted;

			await MainThread.InvokeOnMainThreadAsync(async delegate
			{
				// Force the 'saving' indicator to spin up for a fraction of a second if data is being saved.
				// This is necessary because the event does not fire until the underlying task has been created.
				await Task.Delay(100);

				// Update the 'saving' indicator
				if (DetailHeaderSyncIndicator != null)
					DetailHeaderSyncIndicator.IsRunning = App.IsSynchronizing;

				// If this is the inital appearance, jump to the mark as button at the end of the horizontal scroll view
				if (_initialAppearance && MarkAsButton.IsVisible)
				{
					await ActionsScrollView?.ScrollToAsync(MarkAsButton, ScrollToPosition.MakeVisible, false);
					// Nudges the scroll view half of the first action column's width past the
					// position reached above. With a 120-unit first column it moves ScrollX 60
					// units further right, starting from where the first scroll left it.
					await ActionsScrollView?.ScrollToAsync(ActionsScrollView.ScrollX + ActionsInnerGrid.ColumnDefinitions[0].Width.Value / 2, ActionsScrollView.ScrollY, false);
				}
			});

			// Update this order if this isn't the initial appearance
			if (!_initialAppearance)
			{
				await UpdateOrderAsync();
			}
			// Mark the order as viewed if this is the initial appearance
			else
			{
				// On first appearance the order is marked as viewed instead of being reloaded.
				// MarkOrderAsViewedAsync itself reloads once the post succeeds.
				await MarkOrderAsViewedAsync(true);
			}

			// No longer the initial appearance of this page
			_initialAppearance = false;
		}

		protected override void OnDisappearing()
		{
			App.SyncManager.SyncStarted -= OnSyncStarted;
			App.SyncManager.SyncCompleted -= OnSyncCompleted;

			base.OnDisappearing();
		}

		private async void OnSyncStarted(object sender, EventArgs e)
		{
			await MainThread.InvokeOnMainThreadAsync(() => DetailHeaderSyncIndicator.IsRunning = true);
		}

		private async void OnSyncCompleted(object sender, SyncManager.SyncCompletedEventArgs e)
		{
			await MainThread.InvokeOnMainThreadAsync(() => DetailHeaderSyncIndicator.IsRunning = false);

			// The order is reloaded only while the page is visible and the sync brought new data.
			// This avoids needless database reads.
			if (IsVisible && e.Results.HasNewData)
			{
				// Update re-reads the order and leaves the page, with its alert, when the sync
				// removed, completed or reassigned it.
				await MainThread.InvokeOnMainThreadAsync(() => Update());
			}
		}

		private async void OnMarkAsViewedButtonClicked(object sender, EventArgs e)
		{
			// Toggles the flag: an unviewed order is marked viewed and a viewed one unviewed. A
			// null order passes false, and nothing is posted because it is not assigned.
			await MarkOrderAsViewedAsync(Order?.Viewed == false);
		}

		private async void OnEditOrderButtonClicked(object sender, EventArgs e)
		{
			// EventDelay and PerformingAction together stop double taps from pushing the same page
			// twice. PerformingAction is reset in finally so later taps are accepted again.
			if (EventDelay.CanInvoke() && !ViewModel.PerformingAction)
			{
				try
				{
					ViewModel.PerformingAction = true;

					// The order object is passed as is. Edits made on the pushed page show here
					// after UpdateOrderAsync reloads it from the database.
					await ViewExtensions.TryPushAsync(new EditOrder(DataContext, ViewModel.Order));
				}
				finally
				{
					if (ViewModel != null)
					{
						ViewModel.PerformingAction = false;
					}
				}
			}
		}

		private async void OnUpdateStatusButtonClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke() && !ViewModel.PerformingAction)
			{
				try
				{
					ViewModel.PerformingAction = true;

					await ViewExtensions.TryPushAsync(new StatusUpdate(DataContext, ViewModel.Order));
				}
				finally
				{
					if (ViewModel != null)
					{
						ViewModel.PerformingAction = false;
					}
				}
			}
		}

		private async void OnCameraButtonClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke() && !ViewModel.PerformingAction)
			{
				try
				{
					ViewModel.PerformingAction = true;

					await ViewExtensions.TryPushAsync(new Photo(DataContext, Photo.ImageContext.OrderDetail, ViewModel.Order));
				}
				finally
				{
					if (ViewModel != null)
					{
						ViewModel.PerformingAction = false;
					}
				}
			}
		}

		private async void OnReassignmentButtonClicked(object sender, EventArgs e)
		{
			// A null view model is treated as busy, so the handler does nothing.
			if (EventDelay.CanInvoke() && !(ViewModel?.PerformingAction ?? true))
			{
				try
				{
					ViewModel.PerformingAction = true;

					var canAlterOrderDriver = true;
					// The toggle is driven by the current state: an order that is not accepted is
					// accepted, and an accepted one is rejected. A null view model counts as not
					// accepted.
					var accept = ViewModel?.IsAccepted != true;
					var action = accept ? OrderActionType.Accepted : OrderActionType.Rejected;
					var verb = accept ? "Accept" : "Reject";

					// Check to see if it's okay to accept this order
					if (App.IsNetworkAvailable)
					{
						await this.ShowLoadingScreenAsync(verb + "ing Assignment...");
						// The server is asked only when a network is available. Offline,
						// canAlterOrderDriver stays true and the change is queued locally for the
						// next sync.
						canAlterOrderDriver = await App.Service.TryGetCanAlterOrderDriverAsync(ViewModel.Order);
					}

					if (canAlterOrderDriver && App.User != null)
					{
						// Prompt the user first
						if (await DisplayAlert(verb + " Assignment", "Would you like to " + verb.ToLower() + " this assignment?", "Yes", "No"))
						{
							if (ViewModel == null || App.User == null)
							{
								// Handle null which should not happen
								await ViewExtensions.TryPopToRootAsync();

								await Shell.Current.DisplayAlert("DalraBex Mobile", "An error occured while attempting to accept the order.", "OK");

								// Force a synchronization immediately
								App.RequestSynchronization(true, true, true);
							}
							else if (ViewModel.Order != null && App.User != null)
							{
								var userId = App.User.ID;

								// Update the status
								await MainThread.InvokeOnMainThreadAsync(() => ViewModel.Order.InternalDriverID = userId);

								// Update the local db
								await App.Database.InsertOrReplaceAsync(ViewModel.Order);

								// Add an 'Accepted' or 'Rejected' action so that the server will update the order status
								await App.Database.InsertAsync(new OrderAction(ViewModel.Order.ID, action));

								// Reload the order detail view
								await UpdateOrderAsync();

								await this.HideLoadingScreenAsync();

								// Force a synchronization immediately
								App.RequestSynchronization(true, true, true);

								// Refresh the list the next time it's viewed
								App.MainViewModel.RequestListDataRefresh();
							}
							else
							{
								// Display error message
								await DisplayAlert("Error", "This order was unable to be updated at this time. Please try again later.", "OK");

								await this.HideLoadingScreenAsync();
							}
						}
						else
						{
							await this.HideLoadingScreenAsync();
						}
					}
					else
					{
						// Nope, not our job -- get back to the root page and alert the user
						if (await DisplayAlert("Error", "This order has been assigned to another driver. Some of the data stored on your device may be out of date. Would you like to synchronize and update the data now?", "Yes", "No"))
						{
							await ViewExtensions.TryPopToRootAsync();

							// Force a synchronization immediately
							App.RequestSynchronization(true, true, true);
							// Returning here skips HideLoadingScreenAsync, because the page stack
							// has already been popped to the root.
							return;
						}

						await this.HideLoadingScreenAsync();
					}
				}
				catch (Exception ex)
				{
					await new ErrorLog(ex, "Failed to reassign OrderDetail order").SendAsync(true);

					await DisplayAlert("DalraBex Mobile Error", "This order was unable to be updated at this time. Please try again later.", "Yes", "No");

					await this.HideLoadingScreenAsync();
				}
				finally
				{
					if (ViewModel != null)
					{
						ViewModel.PerformingAction = false;
					}
				}
			}
		}

		private async void OnMarkAsButtonClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke() && !ViewModel.PerformingAction)
			{
				try
				{
					ViewModel.PerformingAction = true;

					if (ViewModel.Order != null)
					{
						await ViewExtensions.TryPushAsync(new MarkAs(DataContext, ViewModel.Order));
					}
				}
				catch (Exception ex)
				{
					await new ErrorLog(ex, "Failed to update OrderDetail order status").SendAsync(true);

					// Display error message
					await DisplayAlert("Error", "This order was unable to be updated at this time. Please try again later.", "Yes", "No");
				}
				finally
				{
					if (ViewModel != null)
					{
						ViewModel.PerformingAction = false;
					}
				}
			}
		}

		private async void OnTransferButtonClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke() && !ViewModel.PerformingAction)
			{
				try
				{
					ViewModel.PerformingAction = true;

					if (ViewModel.Order != null)
					{
						// Users with no AllowTransfer flag, or no signed-in user, are refused
						// before any page is pushed.
						var canTransfer = App.User?.AllowTransfer ?? false;

						if (!canTransfer)
						{
							await DisplayAlert("Error", "You do not have permission to transfer orders.", "OK");
							return;
						}

						// The single order is wrapped in a list for the transfer page.
						// PerformingAction is still reset by finally after the early return above.
						await ViewExtensions.TryPushAsync(new Transfer(DataContext, new List<Order> { ViewModel.Order }));
					}
				}
				catch (Exception ex)
				{
					await new ErrorLog(ex, "Failed to transfer OrderDetail order").SendAsync(true);

					// Display error message
					await DisplayAlert("Error", "This order was unable to be transfered at this time. Please try again later.", "Yes", "No");
				}
				finally
				{
					if (ViewModel != null)
					{
						ViewModel.PerformingAction = false;
					}
				}
			}
		}

		private async void OnCollectionMapClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke() && !ViewModel.PerformingAction)
			{
				try
				{
					ViewModel.PerformingAction = true;

					if (ViewModel?.Order != null)
					{
						// Reads Order, which is ViewModel.Order, checked for null just above.
						await ViewExtensions.TryPushAsync(new LocationDetail(DataContext, Order, Order.CollectionLocation));
					}
				}
				catch (Exception ex)
				{
					await new ErrorLog(ex, "Failed to view OrderDetail collection location details").SendAsync(true);

					// Display error message
					await DisplayAlert("Error", "The collection location was unable to be viewed at this time. Please try again later.", "Yes", "No");
				}
				finally
				{
					if (ViewModel != null)
					{
						ViewModel.PerformingAction = false;
					}
				}
			}
		}

		private async void OnDeliveryMapClicked(object sender, EventArgs e)
		{
			// Same guard as the other actions, written as an early return.
			if (!EventDelay.CanInvoke() || ViewModel.PerformingAction)
				return;

			ViewModel.PerformingAction = true;

			try
			{
				if (ViewModel?.Order != null)
				{
					await ViewExtensions.TryPushAsync(new LocationDetail(DataContext, Order, Order.DeliveryLocation));
				}
			}
			catch (Exception ex)
			{
				await new ErrorLog(ex, "Failed to view OrderDetail delivery location details").SendAsync(true);

				// Display error message
				await DisplayAlert("Error", "The delivery location was unable to be viewed at this time. Please try again later.", "Yes", "No");
			}
			finally
			{
				if (ViewModel != null)
				{
					ViewModel.PerformingAction = false;
				}
			}
		}
	}
}
