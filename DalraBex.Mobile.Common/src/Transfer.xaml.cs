/*
 * Lets the current user hand one or more orders to another active driver. The constructor stores
 * the orders and the navigation context and sets the intro text. OnAppearing loads the active
 * drivers once into the picker. Submitting checks the user's transfer permission and, when online,
 * asks the service whether the orders' driver may be changed. It then writes one transfer record
 * per order, reassigns each order locally, navigates back and requests synchronization. A busy
 * flag plus disabled controls stop a second tap from starting another run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using DalraBex.Mobile.Common.Logging;
using static DalraBex.Mobile.Common.DataSource;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Transfer : ThemedContentPage, IOrderContextSingle, IOrderContextMultiple
    {
        #region Private Fields

        /// <summary>
        /// Null until the first appearance, so drivers are fetched only once per page instance; the
        /// picker's selected index is used to index into this list.
        /// </summary>
        private List<Driver> _drivers;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Wraps the single order in a one-element list so both constructors share the same setup.
        /// </summary>
        public Transfer(OrderContext context, Order order) : this(context, new List<Order>() { order })
        {
        }

        /// <summary>
        /// Set while a submission runs and cleared in the finally block; the click handler returns
        /// at once while it is true.
        /// </summary>
        bool _PerformingAction = false;

        public Transfer(OrderContext context, IEnumerable<Order> orders)
        {
            InitializeComponent();
            BindingContext = App.MainViewModel;

            DataContext = context;
            Orders = orders;
            // Exactly one order shows its tracking number and singular wording; any other count,
            // including zero, shows "Multiple Orders" with plural wording.
            if (Orders.Count() == 1)
            {
                TrackingLabel.Text = Orders.FirstOrDefault()?.TrackingNumber;
                IntroLabel.Text = "You may transfer this order to another user. Doing so will remove this order from your \"My Orders\" list and place it in the other user's \"My Orders\" list.";
            }
            else
            {
                TrackingLabel.Text = $"Multiple Orders";
                IntroLabel.Text = "You may transfer these orders to another user. Doing so will remove these orders from your \"My Orders\" list and place them in the other user's \"My Orders\" list.";
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// First order of the list, or null when the list is empty.
        /// </summary>
        public Order Order => Orders?.FirstOrDefault();

        public IEnumerable<Order> Orders { get; }

        public OrderContext DataContext { get; }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Being async void, failures are caught here and sent to the error log instead of reaching
        /// the caller.
        /// </summary>
        protected override async void OnAppearing()
        {
            try
            {
                base.OnAppearing();
                // Keeps later appearances, such as returning from another page, from adding the
                // drivers to the picker again.
                if (_drivers == null)
                {
                    _drivers = await App.Database.GetActiveDriversAsync();

                    foreach (var driver in _drivers)
                    {
                        if (driver != null)
                        {
                            DriverPicker.Items.Add(driver.LastName + ", " + driver.FirstName);
                        }
                    }
                    DriverPicker.SelectedIndex = 0;
                }

                // For example, three orders give "Transfer Orders" and one gives "Transfer Order".
                SubmitButton.Text = "Transfer Order" + (Orders.Count() > 1 ? "s" : string.Empty);
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync(true);
            }
        }

        #endregion

        private void SetControlsEnabled(bool enabled)
        {
            DriverPicker.IsEnabled = enabled;
            LocationEditor.IsEnabled = enabled;
            NotesEditor.IsEnabled = enabled;
            SubmitButton.IsEnabled = enabled;
        }

        #region Private Methods

        private async void SubmitButton_Clicked(object sender, EventArgs e)
        {
            // Ignores the tap when EventDelay.CanInvoke returns false or a submission is already
            // in progress.
            if (!EventDelay.CanInvoke() || _PerformingAction) return;
            try
            {
                // With no user the permission check is skipped, but the transfer block below also
                // requires a user, so the conflict prompt is shown instead.
                if (App.User != null)
                {
                    if (!App.User.AllowTransfer)
                    {
                        // Navigates to the root page before showing the permission error.
                        await ViewExtensions.TryPopToRootAsync();
                        await DisplayAlert("Error", "You do not have permission to transfer orders.", "OK");
                        return;
                    }
                }

                if (Orders.Count() > 0)
                {
                    try
                    {
                        _PerformingAction = true;
                        SetControlsEnabled(false);

                        var canAlterOrderDriver = true;

                        // Offline, canAlterOrderDriver stays true and no loading screen is shown,
                        // so the transfer is recorded locally without a server check.
                        if (App.IsNetworkAvailable)
                        {
                            await this.ShowLoadingScreenAsync($"Transferring {Orders.Count()} Assignment{(Orders.Count() > 1 ? "s" : "")}...");
                            canAlterOrderDriver = await App.Service.TryGetCanAlterOrderDriverAsync(Orders);
                        }

                        if (canAlterOrderDriver && App.User != null)
                        {
                            var userId = App.User.ID;
                            foreach (var order in Orders)
                            {
                                // Each order gets its own record with a new Guid and timestamp;
                                // all records share the same from and to drivers, location and
                                // notes.
                                var transfer = new OrderTransfer();
                                transfer.ID = Guid.NewGuid();
                                transfer.FromDriverID = userId;
                                transfer.ToDriverID = _drivers[DriverPicker.SelectedIndex].ID;
                                transfer.OrderID = order.ID;
                                transfer.Timestamp = DateTime.UtcNow;
                                transfer.Location = LocationEditor.Text;
                                transfer.Notes = NotesEditor.Text;
                                transfer.LastModifiedBy = userId;
                                transfer.ClientChanged = true;

                                await App.Database.InsertOrReplaceAsync(transfer);

                                // The order's driver and flags are changed on the main thread
                                // before the order is saved.
                                await MainThread.InvokeOnMainThreadAsync(() =>
                                {
                                    order.CurrentAssignedDriverID = _drivers[DriverPicker.SelectedIndex].ID;
                                    order.Viewed = false;
                                    order.ClientChanged = true;
                                });
                                await App.Database.InsertOrReplaceAsync(order);
                            }

                            // Selection mode is reset only while the app is in the foreground.
                            if (!App.IsInBackground)
                            {
                                App.MainViewModel.IsSelecting = false;
                            }

                            // A Scan context pops a single page; any other context pops back to
                            // the root.
                            if (DataContext == OrderContext.Scan)
                            {
                                await ViewExtensions.TryPopAsync();
                            }
                            else
                            {
                                await ViewExtensions.TryPopToRootAsync();
                            }

                            App.RequestSynchronization(true, true, true);
                            App.MainViewModel.RequestListDataRefresh(false);
                        }
                        else
                        {
                            // Reached when the service refuses the change or there is no user;
                            // only a Yes answer navigates away and requests synchronization.
                            if (await DisplayAlert("Conflict", $"{(Orders.Count() == 1 ? "This order has " : "Some or all of these orders have ")}been marked as completed, or assigned to another driver. Some of the data stored on your device may be out of date. Would you like to synchronize and update the data now?", "Yes", "No"))
                            {
                                if (DataContext == OrderContext.Scan)
                                {
                                    await ViewExtensions.TryPopAsync();
                                }
                                else
                                {
                                    await ViewExtensions.TryPopToRootAsync();
                                }
                                SetControlsEnabled(true);
                                App.RequestSynchronization(true, true, true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the failure, hides the loading screen and re-enables the controls
                        // so the user can retry; the finally block clears the busy flag in every
                        // outcome.
                        await new ErrorLog(ex).SendAsync(true);
                        await this.HideLoadingScreenAsync();
                        SetControlsEnabled(true);
                    }
                    finally
                    {
                        _PerformingAction = false;
                    }
                }
                else
                {
                    // An empty order list writes nothing and only shows this alert.
                    await DisplayAlert("Error", "There are no orders in the list. Please select at least one order to perform this action.", "OK");
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the transfer block, such as in the permission check,
                // navigation or alerts.
                await new ErrorLog(ex).SendAsync(true);
            }
        }

        #endregion
    }
}
