/*
 * Shows a form for editing one order and saves the result to the local database. The constructor
 * binds the form's entries to an EditOrderViewModel wrapping the order. OnAppearing fills and
 * selects the status picker and listens for sync completions, so edits from other users can be
 * pulled into the form or the page closed while it is visible. Save pushes the form back into the
 * order, captures details for the chosen status, stores the order and asks for a sync. The
 * _updatingOrder flag keeps sync handling out of a save in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditOrder : ThemedContentPage, IOrderContextSingle
    {
        #region Fields
        /// <summary>
        /// True when the order has a StatusID but OnAppearing could not select it in the picker.
        /// Save then keeps that StatusID instead of clearing it when the picker is on "None" or has
        /// no selection.
        /// </summary>
        private bool _hasArchivedStatus;
        
        /// <summary>
        /// Set for the whole run of Save. SyncManager_SyncComplete ignores sync results while it is
        /// true, so a sync cannot prompt over or close the page in the middle of a save.
        /// </summary>
        private bool _updatingOrder;
        /// <summary>
        /// Id of the iOS "Save" toolbar item. Save looks the item up by this id to change its text
        /// and enabled state. It stays Guid.Empty on other platforms, where no item matches it.
        /// </summary>
        private Guid _toolbarItemSaveId;

        /// <summary>
        /// Statuses loaded for the order's Status value, archived ones included, in the order the
        /// database returned them. A null value means the picker has not been filled yet.
        /// </summary>
        List<PredefinedStatus> _statuses;
        #endregion

        #region Properties
        /// <summary>
        /// Assumes BindingContext is the EditOrderViewModel set in the constructor. The cast throws
        /// if something else replaces it.
        /// </summary>
        protected EditOrderViewModel ViewModel => (EditOrderViewModel)BindingContext;
        
        /// <summary>
        /// Reads and writes pass through to the view model. With no binding context the getter
        /// returns null and the setter does nothing.
        /// </summary>
        public Order Order
        {
            get
            {
                return ViewModel?.Order;
            }
            set
            {
                if (ViewModel != null)
                    ViewModel.Order = value;
            }
        }

        public DataSource.OrderContext DataContext { get; }
        #endregion

        #region Construction
        /// <summary>
        /// The order must not be null, because its TrackingNumber is read directly. The string
        /// bindings below resolve against the view model, so each name must match an
        /// EditOrderViewModel property or that field will not bind.
        /// </summary>
        public EditOrder(DataSource.OrderContext context, Order order)
        {
            InitializeComponent();

            BindingContext = new EditOrderViewModel(order);
            DataContext = context;

            // On iOS the bottom submit button is hidden and a toolbar "Save" item is used instead.
            // Both routes run the same Save method.
            if (Device.RuntimePlatform == Device.iOS)
            {
                SubmitButton.IsEnabled = false;
                SubmitButton.IsVisible = false;

                var toolbarItemSave = new ToolbarItem("Save", null, () => Save());
                ToolbarItems.Add(toolbarItemSave);

                _toolbarItemSaveId = toolbarItemSave.Id;
            }

            TrackingLabel.Text = order.TrackingNumber;            

            // Quantity and Weight are bound through text entries. When a sync is accepted, these
            // view model properties are set from ToString() of the stored numbers.
            RequestedByEntry.SetBinding(Entry.TextProperty, "RequestedBy");
            QuantityEntry.SetBinding(Entry.TextProperty, "Quantity");
            WeightEntry.SetBinding(Entry.TextProperty, "Weight");

            // The user's OrderDimensions setting only changes which model property each of the
            // three dimension entries shows. With "LWH", Dim1 shows Depth labelled "Length" and
            // Dim3 shows Height. Any other value, or no signed-in user, uses Height, Width, Depth
            // from top to bottom.
            if (App.User != null)
            {
                switch (App.User.OrderDimensions)
                {
                    case "LWH":
                        Dim1Entry.SetBinding(Entry.TextProperty, "Depth");
                        Dim2Entry.SetBinding(Entry.TextProperty, "Width");
                        Dim3Entry.SetBinding(Entry.TextProperty, "Height");

                        Dim1Label.Text = "Length";
                        Dim2Label.Text = "Width";
                        Dim3Label.Text = "Height";
                        break;
                    default:
                        Dim1Entry.SetBinding(Entry.TextProperty, "Height");
                        Dim2Entry.SetBinding(Entry.TextProperty, "Width");
                        Dim3Entry.SetBinding(Entry.TextProperty, "Depth");

                        Dim1Label.Text = "Height";
                        Dim2Label.Text = "Width";
                        Dim3Label.Text = "Length";
                        break;
                }                
            }
            else
            {
                Dim1Entry.SetBinding(Entry.TextProperty, "Height");
                Dim2Entry.SetBinding(Entry.TextProperty, "Width");
                Dim3Entry.SetBinding(Entry.TextProperty, "Depth");

                Dim1Label.Text = "Height";
                Dim2Label.Text = "Width";
                Dim3Label.Text = "Length";
            }

            DescriptionEditor.SetBinding(Editor.TextProperty, "Description");
            ReferenceNumberEditor.SetBinding(Entry.TextProperty, "ReferenceNumber");
            PurchaseOrderNumberEditor.SetBinding(Entry.TextProperty, "PurchaseOrderNumber");
            IncomingTrackingNumberEditor.SetBinding(Entry.TextProperty, "IncomingTrackingNumber");
            OutgoingTrackingNumberEditor.SetBinding(Entry.TextProperty, "OutgoingTrackingNumber");
            CommentsEditor.SetBinding(Editor.TextProperty, "Comments");

            // Picking a status can show or hide the free-text StatusEntry; see
            // StatusPicker_SelectedIndexChanged.
            StatusPicker.SelectedIndexChanged += StatusPicker_SelectedIndexChanged;

            // Each scan button opens the scanner only when EventDelay.CanInvoke() returns true.
            // This lets a quick repeat tap be dropped instead of opening the scanner twice.
            ScanButton_Description.Clicked += (sender, e) => { if (EventDelay.CanInvoke()) ScanButton_Description_Clicked(sender, e); };
            ScanButton_ReferenceNumber.Clicked += (sender, e) => { if (EventDelay.CanInvoke()) ScanButton_ReferenceNumber_Clicked(sender, e); };
            ScanButton_PurchaseOrderNumber.Clicked += (sender, e) => { if (EventDelay.CanInvoke()) ScanButton_PurchaseOrderNumber_Clicked(sender, e); };
            ScanButton_IncomingTrackingNumber.Clicked += (sender, e) => { if (EventDelay.CanInvoke()) ScanButton_IncomingTrackingNumber_Clicked(sender, e); };
            ScanButton_OutgoingTrackingNumber.Clicked += (sender, e) => { if (EventDelay.CanInvoke()) ScanButton_OutgoingTrackingNumber_Clicked(sender, e); };
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Runs on every appearance. The picker is filled only the first time, while the selection
        /// and _hasArchivedStatus are recalculated each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Paired with the unsubscribe in OnDisappearing, so another user's changes are handled
            // only while this page is on screen.
            App.SyncManager.SyncCompleted += SyncManager_SyncComplete;

            if (_statuses == null)
            {
                // "None" sits at index 0, so a status is expected at picker index 1 + the number
                // of unarchived statuses before it.
                StatusPicker.Items.Add("None");

                // Statuses are requested for the order's numeric Status value. Archived entries
                // are kept in _statuses but never added to the picker.
                _statuses = await App.Database.GetPredefinedStatusesAsync((int)ViewModel.Order.Status);

                foreach (var status in _statuses)
                {
                    if (!status.Archived)
                        StatusPicker.Items.Add(status.Name);
                }
            }

            if (_statuses != null)
            {
                // Example: _statuses holds A (active), B (archived), C (active), and the order's
                // StatusID is C's ID, found at i = 2. Take(2) has one unarchived entry, so the
                // index is 1 + 1 = 2. That is C in the picker list "None, A, C".
                if (ViewModel.Order.StatusID != Guid.Empty)
                {
                    for (var i = 0; i < _statuses.Count; i++)
                    {
                        if (_statuses[i].ID == ViewModel.Order.StatusID)
                        {
                            if (!_statuses[i].Archived)
                                StatusPicker.SelectedIndex = _statuses.Take(i).Count(s => !s.Archived) + 1;
                            break;
                        }
                    }
                }

                // Example: the order has a StatusID but no loop match set a selection, so
                // SelectedIndex is still 0 or -1 and the flag becomes true.
                _hasArchivedStatus = StatusPicker.SelectedIndex <= 0 && ViewModel.Order.StatusID != Guid.Empty;
            }
        }

        /// <summary>
        /// Removes the handler added in OnAppearing. Each appearance adds it once, and each
        /// disappearance removes it once.
        /// </summary>
        protected override void OnDisappearing()
        {
            App.SyncManager.SyncCompleted -= SyncManager_SyncComplete;
        }

        /// <summary>
        /// Rereads the order from the database after every sync and compares it field by field with
        /// the form's order. It only offers to copy the differing fields in, so local edits to
        /// other fields survive.
        /// </summary>
        private async void SyncManager_SyncComplete(object sender, SyncManager.SyncCompletedEventArgs e)
        {
            if (!_updatingOrder)
            {
                // A null result or an order whose IsStatusValid is false means the order is gone
                // or no longer valid. The else branch then tells the user and returns to the root
                // page.
                var order = await App.Database.GetOrderAsync(ViewModel.Order.ID);

                if (order?.IsStatusValid ?? false)
                {
                    // The comparison and the alert run on the main thread, because DisplayAlert
                    // and the bound view model properties drive the UI.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {                        
                        var fields = "";

                        if (order.RequestedBy != ViewModel.Order.RequestedBy)
                            fields += "Requested By, ";
                        if (order.Quantity != ViewModel.Order.Quantity)
                            fields += "Quantity, ";

                        if (order.Weight != ViewModel.Order.Weight)
                            fields += "Weight, ";
                        if (order.Height != ViewModel.Order.Height)
                            fields += "Height, ";
                        if (order.Width != ViewModel.Order.Width)
                            fields += "Width, ";
                        if (order.Depth != ViewModel.Order.Depth)
                            fields += "Depth, ";

                        if (order.Description != ViewModel.Order.Description)
                            fields += "Description, ";
                        if (order.ReferenceNumber != ViewModel.Order.ReferenceNumber)
                            fields += "Reference Number, ";
                        if (order.PurchaseOrderNumber != ViewModel.Order.PurchaseOrderNumber)
                            fields += "Purchase Order Number, ";
                        if (order.IncomingTrackingNumber != ViewModel.Order.IncomingTrackingNumber)
                            fields += "Incoming Tracking Number, ";
                        if (order.OutgoingTrackingNumber != ViewModel.Order.OutgoingTrackingNumber)
                            fields += "Outgoing Tracking Number, ";
                        if (order.Comments != ViewModel.Order.Comments)
                            fields += "Comments, ";

                        // Each differing field adds "Name, ". Example: Quantity and Weight changed
                        // gives "Quantity, Weight, ", and cutting the last two characters leaves
                        // "Quantity, Weight".
                        if (!String.IsNullOrWhiteSpace(fields))
                        {
                            fields = fields.Substring(0, fields.Length - 2);

                            // On "Yes" the same fields are compared again, and only those that
                            // still differ are written to the view model. Numbers are written as
                            // strings, matching the text bindings set up in the constructor.
                            if (await DisplayAlert("Data Changed", "The following properties of this order have been changed by another user:\n\n " + fields + "\n\nWould you like to update this form with the new values? Doing so will overwrite any changes made to these properties.", "Yes", "No"))
                            {
                                if (order.RequestedBy != ViewModel.Order.RequestedBy)
                                    ViewModel.RequestedBy = order.RequestedBy;

                                if (order.Quantity != ViewModel.Order.Quantity)
                                    ViewModel.Quantity = order.Quantity.ToString();
                                if (order.Weight != ViewModel.Order.Weight)
                                    ViewModel.Weight = order.Weight.ToString();
                                if (order.Height != ViewModel.Order.Height)
                                    ViewModel.Height = order.Height.ToString();
                                if (order.Width != ViewModel.Order.Width)
                                    ViewModel.Width = order.Width.ToString();

                                if (order.Depth != ViewModel.Order.Depth)
                                    ViewModel.Depth = order.Depth.ToString();

                                if (order.Description != ViewModel.Order.Description)
                                    ViewModel.Description = order.Description;
                                if (order.ReferenceNumber != ViewModel.Order.ReferenceNumber)
                                    ViewModel.ReferenceNumber = order.ReferenceNumber;
                                if (order.PurchaseOrderNumber != ViewModel.Order.PurchaseOrderNumber)
                                    ViewModel.PurchaseOrderNumber = order.PurchaseOrderNumber;
                                if (order.IncomingTrackingNumber != ViewModel.Order.IncomingTrackingNumber)
                                    ViewModel.IncomingTrackingNumber = order.IncomingTrackingNumber;
                                if (order.OutgoingTrackingNumber != ViewModel.Order.OutgoingTrackingNumber)
                                    ViewModel.OutgoingTrackingNumber = order.OutgoingTrackingNumber;
                                if (order.Comments != ViewModel.Order.Comments)
                                    ViewModel.Comments = order.Comments;
                            }
                        }
                    });
                }
                else
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await DisplayAlert("DalraBex Mobile", "This order is no longer available. It may have been deleted,  marked as completed, unassigned from you, or assigned to a different driver.", "OK");
                        await Navigation.TryPopToRootAsync();
                    });
                }
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// StatusEntry is shown and editable only while "None" (index 0) is selected. Any real
        /// status, or no selection (-1), hides it.
        /// </summary>
        private void StatusPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            StatusEntry.IsVisible = StatusPicker.SelectedIndex == 0;
            StatusEntry.IsEnabled = StatusPicker.SelectedIndex == 0;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Locks or unlocks every input, scan button and the submit button together. It does not
        /// affect the iOS toolbar item, which Save handles separately.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            RequestedByEntry.IsEnabled = enabled;
            QuantityEntry.IsEnabled = enabled;
            WeightEntry.IsEnabled = enabled;
            Dim1Entry.IsEnabled = enabled;
            Dim2Entry.IsEnabled = enabled;
            Dim3Entry.IsEnabled = enabled;
            DescriptionEditor.IsEnabled = enabled;
            ReferenceNumberEditor.IsEnabled = enabled;
            PurchaseOrderNumberEditor.IsEnabled = enabled;
            IncomingTrackingNumberEditor.IsEnabled = enabled;
            OutgoingTrackingNumberEditor.IsEnabled = enabled;
            CommentsEditor.IsEnabled = enabled;
            StatusPicker.IsEnabled = enabled;
            StatusEntry.IsEnabled = enabled;
            SubmitButton.IsEnabled = enabled;
            ScanButton_Description.IsEnabled = enabled;
            ScanButton_IncomingTrackingNumber.IsEnabled = enabled;
            ScanButton_OutgoingTrackingNumber.IsEnabled = enabled;
            ScanButton_PurchaseOrderNumber.IsEnabled = enabled;
            ScanButton_ReferenceNumber.IsEnabled = enabled;
        }

        /// <summary>
        /// Async void because it is called from a button and a toolbar item. Exceptions from the
        /// save itself are caught and logged, and the outer finally always restores the buttons,
        /// the controls, _updatingOrder and the loading screen.
        /// </summary>
        private async void Save()
        {
            try
            {
                _updatingOrder = true;
                SetControlsEnabled(false);

                // Shows a busy label on whichever save control the platform uses: the submit
                // button on Android, the toolbar item on iOS.
                switch (Device.RuntimePlatform)
                {
                    case Device.Android:
                        SubmitButton.Text = "Updating...";
                        break;
                    case Device.iOS:
                        var tiSave = ToolbarItems.Where(item => item.Id == _toolbarItemSaveId).FirstOrDefault();

                        if (tiSave != null)
                        {
                            tiSave.Text = "Saving...";
                            tiSave.IsEnabled = false;
                        }
                        break;
                }

                // Defaults to true, so with no network the save goes ahead without the server
                // check. Online, the service decides whether this order's driver may be changed.
                bool canAlterOrderDriver = true;

                if (App.IsNetworkAvailable)
                {
                    await this.ShowLoadingScreenAsync("Updating Order...");

                    canAlterOrderDriver = await App.Service.TryGetCanAlterOrderDriverAsync(ViewModel.Order);
                }

                // Either a refused server check or no signed-in user leads to the conflict prompt
                // below, and nothing is saved.
                if (canAlterOrderDriver && App.User != null)
                {
                    var userId = App.User.ID;

                    try
                    {
                        // Copies the form into the order and records a status change; runs before
                        // the status capture below, which keeps the status it sets.
                        await ApplyOrderChangesAsync(userId);

                        // Runs on the main thread because it reads StatusPicker. The order's
                        // status is only changed when it already has a non-empty StatusID.
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {                           
                            if (ViewModel.Order.StatusID != null && ViewModel.Order.StatusID != Guid.Empty)
                            {
                                var statusIndex = StatusPicker.SelectedIndex;

                                // The picker's text is matched to _statuses by name, and the first
                                // entry with that name is used. Index 0 ("None") and -1 fall to
                                // the else branch.
                                if (statusIndex > 0)
                                {
                                    for (var i = 0; i < _statuses.Count; i++)
                                    {
                                        if (_statuses[i].Name == StatusPicker.Items[statusIndex])
                                        {
                                            var status = _statuses[i];

                                            ViewModel.Order.StatusID = status.ID;

                                            // Each status flag copies its captured data only when
                                            // the order also has that data. Otherwise the existing
                                            // order field is left as it was. The exception is
                                            // StatusDescription, which is cleared when it is not
                                            // copied.
                                            if (status.SetDescription && !String.IsNullOrWhiteSpace(ViewModel.Description))
                                                ViewModel.Order.StatusDescription = ViewModel.Description;
                                            else
                                                ViewModel.Order.StatusDescription = "";

                                            if (status.SetPhoto && ViewModel.Order.HasPicture)
                                                ViewModel.Order.StatusPhotoTakenOn = ViewModel.TakenOn;

                                            if (status.SetSignature && ViewModel.Order.HasSignature)
                                                ViewModel.Order.StatusSignedBy = ViewModel.SignedBy;

                                            if (status.SetIDCheck && ViewModel.Order.HasID)
                                                ViewModel.Order.StatusIDCheckedBy = ViewModel.VerifiedBy;

                                            if (status.SetEmpty && ViewModel.Order.HasContainer)
                                            {
                                                ViewModel.Order.StatusEmptyContainerPackages = ViewModel.EmptyContainerPackages;
                                                ViewModel.Order.StatusFullContainerPackages = ViewModel.FullContainerPackages;
                                            }

                                            if (status.SetGPS && ViewModel.Order.HasGPS)
                                            {
                                                ViewModel.Order.StatusGPSLatitude = ViewModel.GPSLatitude;
                                                ViewModel.Order.StatusGPSLongitude = ViewModel.GPSLongitude;
                                            }

                                            // A signature is copied when the status either sets or
                                            // requires one and the order has one.
                                            if (status.RequireSignature && ViewModel.Order.HasSignature)
                                                ViewModel.Order.StatusSignedBy = ViewModel.SignedBy;

                                            // Scanned identity fields are copied only when the
                                            // status requires an ID scan, the order has an ID, and
                                            // a scan was actually captured. A barcode-only
                                            // requirement copies nothing here.
                                            if (status.RequireBarcodeScan || status.RequireIDScan)
                                            {
                                                if (status.RequireIDScan && ViewModel.Order.HasID && ViewModel.HasScannedID)
                                                {
                                                    ViewModel.Order.StatusScannedFirstName = ViewModel.ScannedFirstName;
                                                    ViewModel.Order.StatusScannedLastName = ViewModel.ScannedLastName;
                                                    ViewModel.Order.StatusScannedDateOfBirth = ViewModel.ScannedDateOfBirth;
                                                    ViewModel.Order.StatusScannedAddress = ViewModel.ScannedAddress;
                                                }
                                            }
                                                                               
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // With no status picked, StatusID is cleared, unless
                                    // OnAppearing found a status it could not show. In that case
                                    // the order keeps its stored status.
                                    if (!_hasArchivedStatus)
                                        ViewModel.Order.StatusID = null;
                                }
                            }
                        });

                        // The order is stored locally first and then a sync is requested. The page
                        // closes and the main list is told to refresh after that.
                        await App.Database.InsertOrReplaceAsync(ViewModel.Order);
                        App.RequestSynchronization(true, true, true);

                        await Navigation.TryPopAsync();
                        App.MainViewModel.RequestListDataRefresh(false);
                    }
                    catch (Exception ex)
                    {
                        // Any failure while applying, storing or navigating is sent to the error
                        // log. Nothing is shown to the user, and the page stays open with its
                        // controls re-enabled.
                        await new Logging.ErrorLog(ex).SendAsync(true);
                    }
                    finally
                    {
                        SetControlsEnabled(true);
                    }
                }
                else
                {
                    // Choosing "Yes" leaves the page and starts a full synchronization. The form's
                    // edits are not saved.
                    if (await DisplayAlert("Conflict", "Some of the data stored on your device may be out of date. Would you like to synchronize and update the data now?", "Yes", "No"))
                    {
                        await Navigation.TryPopToRootAsync();
                        SetControlsEnabled(true);
                        await App.SynchronizeAsync(true, true, true);
                    }
                }
            }
            finally
            {
                // Undoes the busy labels set at the start of Save, whether the save succeeded,
                // failed or was refused.
                switch (Device.RuntimePlatform)
                {
                    case Device.Android:
                        SubmitButton.Text = "Update Order";
                        break;
                    case Device.iOS:
                        var tiSave = ToolbarItems.Where(item => item.Id == _toolbarItemSaveId).FirstOrDefault();

                        if (tiSave != null)
                        {
                            tiSave.Text = "Save";
                            tiSave.IsEnabled = true;
                        }
                        break;
                }

                SetControlsEnabled(true);

                // Cleared only after the controls are restored, so sync results are ignored until
                // the save has fully finished.
                _updatingOrder = false;

                await this.HideLoadingScreenAsync();
            }
        }

        /// <summary>
        /// Opens the scanner with a callback that appends the scanned text to the Description
        /// field.
        /// </summary>
        private async void ScanButton_Description_Clicked(object sender, EventArgs e)
        {
            await App.OpenScannerAsync(ScanPage_Description_OnScanResult);
        }

        /// <summary>
        /// Each scan is appended instead of replacing the field. Example: "Box 1" plus a scan of
        /// "ABC" becomes "Box 1 ABC", and an empty field becomes "ABC". The vibration and sound
        /// confirm the scan.
        /// </summary>
        private async void ScanPage_Description_OnScanResult(ZXing.Result result)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (ViewModel.Description.Length > 0)
                    ViewModel.Description += " ";

                ViewModel.Description += result.Text;

                App.Vibrate(500);
                App.PlaySound(App.SoundEffect.ScanPass);
            });
        }

        /// <summary>
        /// Same scan flow as Description, targeting the ReferenceNumber field.
        /// </summary>
        private async void ScanButton_ReferenceNumber_Clicked(object sender, EventArgs e)
        {
            await App.OpenScannerAsync(ScanPage_ReferenceNumber_OnScanResult);
        }

        /// <summary>
        /// Appends the scanned text to ReferenceNumber, adding a space first when the field already
        /// has text.
        /// </summary>
        private async void ScanPage_ReferenceNumber_OnScanResult(ZXing.Result result)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (ViewModel.ReferenceNumber.Length > 0)
                    ViewModel.ReferenceNumber += " ";

                ViewModel.ReferenceNumber += result.Text;

                App.Vibrate(500);
                App.PlaySound(App.SoundEffect.ScanPass);
            });
        }
        
        /// <summary>
        /// Same scan flow as Description, targeting the PurchaseOrderNumber field.
        /// </summary>
        private async void ScanButton_PurchaseOrderNumber_Clicked(object sender, EventArgs e)
        {
            await App.OpenScannerAsync(ScanPage_PurchaseOrderNumber_OnScanResult);
        }

        /// <summary>
        /// Appends the scanned text to PurchaseOrderNumber, adding a space first when the field
        /// already has text.
        /// </summary>
        private async void ScanPage_PurchaseOrderNumber_OnScanResult(ZXing.Result result)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (ViewModel.PurchaseOrderNumber.Length > 0)
                    ViewModel.PurchaseOrderNumber += " ";

                ViewModel.PurchaseOrderNumber += result.Text;

                App.Vibrate(500);
                App.PlaySound(App.SoundEffect.ScanPass);
            });
        }
        
        /// <summary>
        /// Same scan flow as Description, targeting the IncomingTrackingNumber field.
        /// </summary>
        private async void ScanButton_IncomingTrackingNumber_Clicked(object sender, EventArgs e)
        {
            await App.OpenScannerAsync(ScanPage_IncomingTrackingNumber_OnScanResult);
        }

        /// <summary>
        /// Appends the scanned text to IncomingTrackingNumber, adding a space first when the field
        /// already has text.
        /// </summary>
        private async void ScanPage_IncomingTrackingNumber_OnScanResult(ZXing.Result result)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (ViewModel.IncomingTrackingNumber.Length > 0)
                    ViewModel.IncomingTrackingNumber += " ";

                ViewModel.IncomingTrackingNumber += result.Text;

                App.Vibrate(500);
                App.PlaySound(App.SoundEffect.ScanPass);
            });
        }
        #endregion
    }
}
