/*
 * Shows a grid of orders gathered by barcode scans and runs bulk actions on them. The scan button
 * opens the scanner with OnScanResult as its callback; orders found by App.Database.SearchOrders
 * are added to ViewModel.Orders, skipping IDs already listed, and a miss shows a banner that a tap
 * slides away. Accept and reject first ask the service, when the network is up, whether the driver
 * may be changed, then save each order with an OrderAction row to the local database and request a
 * synchronization. Mark As, Transfer and row taps push other pages, and OnAppearing reloads the
 * list from the database when the page shows again. Each handler first asks EventDelay.CanInvoke
 * and does nothing when it returns false.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XamarinForms.DataGrid;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanList : ThemedContentPage, IOrderContextMultiple
    {
        /// <summary>
        /// Valid only after the constructor sets BindingContext; a BindingContext of another type
        /// makes this cast throw.
        /// </summary>
        protected ScanListViewModel ViewModel => (ScanListViewModel)BindingContext;
        /// <summary>
        /// Orders and DataContext serve IOrderContextMultiple and are handed to the MarkAs and
        /// Transfer pages.
        /// </summary>
        public IEnumerable<Order> Orders => ViewModel.Orders;
        public DataSource.OrderContext DataContext => DataSource.OrderContext.Scan;

        /// <summary>
        /// A non-blank scanResult opens the page with the not-found banner showing that text; null
        /// or whitespace leaves the banner hidden.
        /// </summary>
        public ScanList(IList<Order> orders, string scanResult = null)
        {
            InitializeComponent();

            BindingContext = new ScanListViewModel(orders);

            // Each cell of the scan column is drawn from ScanDataTemplate.
            ScanTemplateColumn.DisplayTemplate = new DataTemplate(typeof(ScanDataTemplate));

            var tapGesture = new TapGestureRecognizer();
            // Tapping the banner slides it left by its own width, then slides the grid up by the
            // banner's height, each over 300 ms; the awaits run the two one after the other.
            tapGesture.Tapped += async (sender, e) =>
            {
                if (EventDelay.CanInvoke())
                {
                    await Result.TranslateTo(-Result.Width, 0, 300, easing: App.DefaultAnimationEasing);
                    await ScanListView.TranslateTo(0, -Result.Height, 300, easing: App.DefaultAnimationEasing);

                    //Hide
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        // The banner is hidden and the grid's upward shift cleared in one
                        // main-thread step, so the grid keeps its place as the banner leaves the
                        // layout.
                        Result.IsVisible = false;
                        ScanListView.TranslationY = 0;
                    });
                }
            };
            // Only taps on the banner itself dismiss it.
            Result.GestureRecognizers.Add(tapGesture);

            if(!string.IsNullOrWhiteSpace(scanResult))
            {
                ViewModel.ResultVisible = true;
                ViewModel.ResultMessage = "Match not found: " + scanResult;
            }
        }

        /// <summary>
        /// Runs on first show and again when the page returns from the scanner or a pushed page, so
        /// edits made elsewhere reach this list.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // RefreshList is async void, so this does not wait for its query; the Refresh below
            // runs at once and RefreshList refreshes again when it ends.
            RefreshList();
            ViewModel.Refresh();
        }

        private async void RefreshList()
        {
            // The IDs are taken before the await so rows added during the query can be told apart.
            // Example: the list holds A and B, a scan adds C meanwhile, the database returns only
            // A; the new source holds A and C.
            List<Guid> ids = Orders?.Select(x => x.ID).ToList();
            if (ids.Count > 0)
            {
                List<Order> orders = await App.Database.GetOrdersAsync(ids);
                // Orders not returned by the database drop out of the list, because the data
                // source is rebuilt from the query result, plus the rows a scan added while the
                // query ran (the scanner closing brings this page back as its result comes in).
                orders.AddRange(ViewModel.Orders.Where(x => !ids.Contains(x.ID)));
                // The whole data source is replaced, not edited in place.
                ViewModel.Orders = new DataSource(DataSource.OrderContext.Scan, orders);
            }
            // Runs whether or not any orders were listed.
            ViewModel.Refresh();
        }

        //Scan
        private async void OnScanButtonTapped(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                // Without camera permission the scanner is never opened and the alert below is
                // shown.
                bool permission = await App.GetPermission<Permissions.Camera>();
                if (permission)
                {
                    try
                    {
                        // Failures while opening the scanner are logged and swallowed, so the page
                        // stays as it was.
                        await App.OpenScannerAsync(OnScanResult);
                    }
                    catch (Exception err)
                    {
                        //Report the error
                        await new ErrorLog(err).SendAsync(true);
                    }
                }
                else
                {
                    await DisplayAlert("DalraBex Mobile", "You have not allowed DalraBex Mobile to access your camera.", "OK");
                }
            }
        }

        /// <summary>
        /// The whole body runs on the main thread, so UI and list changes happen there whatever
        /// thread the scanner calls back on. A null result changes nothing but still refreshes the
        /// view model.
        /// </summary>
        private async void OnScanResult(Result result)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (result != null)
                {
                    // The scanned text may match several orders; each is added.
                    List<Order> orders = await App.Database.SearchOrders(result.Text);
                    if (orders?.Count > 0)
                    {
                        ViewModel.ResultVisible = false;
                        // Clearing the translations left by the banner's dismiss animation puts
                        // both views back in place before the banner is next shown.
                        ScanListView.TranslationX = 0;
                        ScanListView.TranslationY = 0;
                        Result.IsVisible = false;
                        Result.TranslationX = 0;
                        Result.TranslationY = 0;
                        foreach (Order order in orders)
                        {
                            // Orders are matched by ID. Example: scanning the same code twice adds
                            // nothing the second time, yet still vibrates and plays the pass
                            // sound.
                            if (ViewModel.Orders.FirstOrDefault(x => x.ID == order.ID) == null)
                            {
                                ViewModel.Orders?.Add(order);
                            }
                        }
                        App.Vibrate(500);
                        App.PlaySound(App.SoundEffect.ScanPass);                        
                    }
                    else
                    {
                        // A miss shows the banner at its resting position with the scanned text.
                        ViewModel.ResultVisible = true;
                        ScanListView.TranslationX = 0;
                        ScanListView.TranslationY = 0;
                        Result.IsVisible = true;
                        Result.TranslationX = 0;
                        Result.TranslationY = 0;
                        ViewModel.ResultMessage = "Match not found: " + result.Text;
                        App.PlaySound(App.SoundEffect.ScanFail);
                    }
                }
                ViewModel.Refresh();
            });
        }

        //Unaccept
        private async void OnUnacceptButtonTapped(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                if (!ViewModel.ListEmpty)
                {
                    try
                    {
                        // Starts true, so when offline the server check is skipped and the change
                        // is made locally only.
                        bool canAlterOrderDriver = true;
                        if (App.IsNetworkAvailable)
                        {
                            // The loading screen is shown only when online; HideLoadingScreenAsync
                            // in the finally block runs on every path, including the early
                            // returns.
                            await this.ShowLoadingScreenAsync($"Rejecting {ViewModel.Orders.Count()} Assignment{(ViewModel.Orders.Count() > 1 ? "s" : "")}...");
                            canAlterOrderDriver = await App.Service.TryGetCanAlterOrderDriverAsync(ViewModel.Orders);
                        }

                        // A null App.User falls to the else branch and gets the same out-of-date
                        // message as a refused change.
                        if (canAlterOrderDriver && App.User != null)
                        {
                            Guid userId = App.User.ID;
                            bool result = await DisplayAlert("Reject Assignments", $"Would you like to reject {ViewModel.Orders.Count()} assignment{(ViewModel.Orders.Count() == 1 ? "" : "s")}?", "Yes", "No");
                            if (result == false) return;
                            foreach (Order order in ViewModel.Orders)
                            {
                                // A collected order stops the loop at that point: orders earlier
                                // in the list have already been unassigned and saved, and are
                                // synchronized below.
                                if (order.Status == Order.StatusBase.AssignedInRoute)
                                {
                                    await DisplayAlert("Error", "You cannot reject an order that you have already collected. Transfer to another user or contact dispatch.", "OK");
                                    break;
                                }
                                // Each order is awaited in turn, so the database writes happen one
                                // order at a time.
                                await MainThread.InvokeOnMainThreadAsync(async () =>
                                {
                                    //Make unassigned
                                    // Guid.Empty is stored as the driver ID to mark the order
                                    // unassigned; ClientChanged flags it for the next sync.
                                    order.CurrentAssignedDriverID = Guid.Empty;
                                    order.Viewed = false;
                                    order.ClientChanged = true;
                                    order.LastModifiedBy = userId;

                                    //Insert/replace order (db)
                                    await App.Database.InsertOrReplaceAsync(order);

                                    //Insert order action
                                    await App.Database.InsertAsync(new OrderAction(order.ID, OrderAction.UNASSIGN));
                                });
                            }
                            // The main order list is told to reload as well, since these orders
                            // changed under it.
                            App.RequestSynchronization(true, true, true);
                            App.MainViewModel.RequestListDataRefresh();
                        }
                        else
                        {
                            bool result = await DisplayAlert("Error", $"{(ViewModel.Orders.Count == 1 ? "This order has " : "Some or all of these orders have ")}been marked as completed, or assigned to another driver. Some of the data stored on your device may be out of date. Would you like to synchronize and update the data now?", "Yes", "No");
                            if (result == true)
                            {
                                // The user is taken back to the root page before the
                                // synchronization starts.
                                await ViewExtensions.TryPopToRootAsync();
                                App.RequestSynchronization(true, true, true);
                            }
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and not rethrown; the finally block still refreshes
                        // and hides the loading screen.
                        await new ErrorLog(ex).SendAsync(true);
                    }
                    finally
                    {
                        ViewModel.Refresh();
                        await this.HideLoadingScreenAsync();
                    }
                }
                else
                {
                    await DisplayAlert("Error", "There are no orders in the list. Please scan at least one order to perform this action.", "OK");
                }
            }
        }

        //Accept
        private async void OnAcceptButtonTapped(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                if (!ViewModel.ListEmpty)
                {
                    try
                    {
                        bool canAlterOrderDriver = true;
                        if (App.IsNetworkAvailable)
                        {
                            await this.ShowLoadingScreenAsync($"Accepting {ViewModel.Orders.Count()} Assignment{(ViewModel.Orders.Count() > 1 ? "s" : "")}...");
                            canAlterOrderDriver = await App.Service.TryGetCanAlterOrderDriverAsync(ViewModel.Orders);
                        }

                        if (canAlterOrderDriver && App.User != null)
                        {
                            Guid userId = App.User.ID;
                            bool result = await DisplayAlert("Accept Assignments", $"Would you like to accept {ViewModel.Orders.Count()} assignment{(ViewModel.Orders.Count() == 1 ? "" : "s")}?", "Yes", "No");
                            if (result == false) return;
                            // Null entries are skipped; every other order is set to the current
                            // user, marked viewed and recorded with an ASSIGN action.
                            foreach (Order order in ViewModel.Orders)
                            {
                                if (order != null)
                                {
                                    await MainThread.InvokeOnMainThreadAsync(async () =>
                                    {
                                        //Set to self
                                        order.CurrentAssignedDriverID = userId;
                                        order.Viewed = true;
                                        order.ClientChanged = true;
                                        order.LastModifiedBy = userId;

                                        //Insert/replace order (db)
                                        await App.Database.InsertOrReplaceAsync(order);

                                        //Insert order action
                                        await App.Database.InsertAsync(new OrderAction(order.ID, OrderAction.ASSIGN));
                                    });
                                }
                            }
                            App.RequestSynchronization(true, true, true);
                            App.MainViewModel.RequestListDataRefresh();
                        }
                        else
                        {
                            bool result = await DisplayAlert("Error", $"{(ViewModel.Orders.Count == 1 ? "This order has " : "Some or all of these orders have ")}been marked as completed, or assigned to another driver. Some of the data stored on your device may be out of date. Would you like to synchronize and update the data now?", "Yes", "No");
                            if (result == true)
                            {
                                await ViewExtensions.TryPopToRootAsync();
                                App.RequestSynchronization(true, true, true);
                            }
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        await new ErrorLog(ex).SendAsync(true);
                    }
                    finally
                    {
                        ViewModel.Refresh();
                        await this.HideLoadingScreenAsync();
                    }
                }
                else
                {
                    await DisplayAlert("Error", "There are no orders in the list. Please scan at least one order to perform this action.", "OK");
                }
            }
        }

        //Mark As
        private async void OnMarkAsButtonTapped(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                if (!ViewModel.ListEmpty)
                {
                    // MarkAs receives the same orders; when it is popped, OnAppearing reloads them
                    // here.
                    await ViewExtensions.TryPushAsync(new MarkAs(DataContext, Orders));
                }
                else
                {
                    await DisplayAlert("Error", "There are no orders in the list. Please scan at least one order to perform this action.", "OK");
                }
            }
        }

        //Transfer
        private async void OnTransferButtonTapped(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                if (!ViewModel.ListEmpty)
                {
                    // A null App.User passes this check and goes on to the Transfer page.
                    if (App.User != null && !App.User.AllowTransfer)
                    {
                        await DisplayAlert("Error", "You do not have permission to transfer orders.", "OK");
                        return;
                    }
                    await ViewExtensions.TryPushAsync(new Transfer(DataContext, Orders));
                }
                else
                {
                    await DisplayAlert("Error", "There are no orders in the list. Please scan at least one order to perform this action.", "OK");
                }
            }
        }

        //OnTap
        private async void OnScanListViewTap(object sender, DataGridGestureEventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                try
                {
                    //Get order
                    // Taps on anything other than an order row do nothing.
                    if (e.Item is Order order)
                    {
                        // Only a tap on an Order item opens its detail page, in the Scan context;
                        // errors while pushing are logged and not rethrown.
                        await ViewExtensions.TryPushAsync(new OrderDetail(DataSource.OrderContext.Scan, order));
                    }
                }
                catch (Exception ex)
                {
                    //Log
                    await new ErrorLog(ex).SendAsync(true);
                }
            }
        }
    }
}
