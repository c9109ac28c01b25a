/*
 * Runs the page where a driver marks one or more orders as collected or delivered, picking the
 * wording, location and restrictions from the first order's status. The constructor sets up the
 * pickers, labels and buttons and decides which user restriction behaviors apply. OnAppearing then
 * resumes or refreshes stop-duration timing, checks how close the device is to the stop, and
 * updates the barcode verification tray. The proximity flag and the set of scanned orders both
 * feed AllowSubmit, which enables the submit button. Submitting moves each order to its next
 * status, writes the status change, user location, images and action to the local database, then
 * requests a sync and navigates back.
 */
using DevExpress.XamarinForms.CollectionView;
using DalraBex.Mobile.Common;
using DalraBex.Mobile.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace DalraBex.Mobile.Common
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MarkAs: ThemedContentPage, IOrderContextSingle, IOrderContextMultiple
	{
		#region Fields

		/// <summary>
		/// Predefined status labels for the status that follows the first order's current status.
		/// Picker index 0 is "None", so picker index i maps to _statuses[i - 1].
		/// </summary>
		private List<PredefinedStatus> _statuses = new List<PredefinedStatus>();

		/// <summary>
		/// IDs of orders matched by a barcode scan on this page. An ID is added at most once and is
		/// never removed while the page exists.
		/// </summary>
		private List<Guid> _verifiedOrders = new List<Guid>();

		/// <summary>
		/// True when the user's proximity behavior is DisplayOnly or DisplayAndEnforce; only then
		/// does CalculateProximityAsync do any work.
		/// </summary>
		bool _allowProximityCalculation;

		/// <summary>
		/// True when scan behavior is DisplayOnly or DisplayAndEnforce and the page was not opened
		/// from the Scan context; it also controls whether the scan button shows.
		/// </summary>
		bool _allowScanVerification;

		/// <summary>
		/// Keeps the repeating stop-duration timer alive; RefreshStopDuration returns this value,
		/// so setting it to false ends the timer on its next tick.
		/// </summary>
		bool _allowStopDurationUIRefresh;

		/// <summary>
		/// A new stop duration may start only when none is active and none of these orders is in
		/// the active set.
		/// </summary>
		bool _allowStopDurationNew;

		/// <summary>
		/// An active stop duration may be resumed only when every one of these orders is already in
		/// the active set.
		/// </summary>
		bool _allowStopDurationResume;

		/// <summary>
		/// Result of the last proximity check. Some failure cases set it to true so that
		/// enforcement does not block submitting.
		/// </summary>
		bool _isProximateToLocation;

		/// <summary>
		/// Collection location of the first order when it is Dispatched, otherwise its delivery
		/// location; may be null.
		/// </summary>
		Location _location;

		User.RestrictionBehavior _locationProximityBehavior;

		User.RestrictionBehavior _scanVerificationBehavior;

		/// <summary>
		/// True when every order ID has been scanned. An empty order list counts as verified.
		/// </summary>
		bool IsOrdersVerified => Orders.All(x => _verifiedOrders.Contains(x.ID));

		/// <summary>
		/// Submit is blocked only by restrictions set to DisplayAndEnforce. For example, with scan
		/// enforcement on and 1 of 2 orders scanned this returns false; with DisplayOnly the same
		/// state returns true.
		/// </summary>
		bool AllowSubmit
		{
			get
			{
				if (_allowScanVerification && _scanVerificationBehavior == User.RestrictionBehavior.DisplayAndEnforce)
					if (!IsOrdersVerified)
						return false;

				if (_allowProximityCalculation && _locationProximityBehavior == User.RestrictionBehavior.DisplayAndEnforce)
					if (!_isProximateToLocation)
						return false;

				return true;
			}
		}

		#endregion

		#region Properties

		public DataSource.OrderContext DataContext { get; }

		public Order Order => Orders.FirstOrDefault();

		public IEnumerable<Order> Orders { get; } = new List<Order>();

		public IEnumerable<Guid> OrderIDs => Orders.Select(x => x.ID);

		/// <summary>
		/// Any order that is AssignedInRoute makes the whole stop a Delivery; otherwise it is a
		/// Collection. Stop timing and database lookups use this value.
		/// </summary>
		public Order.RouteStopType StopType => Orders.Any(x => x.Status == Order.StatusBase.AssignedInRoute) ? Order.RouteStopType.Delivery : Order.RouteStopType.Collection;

		/// <summary>
		/// Follows the same rule as StopType and selects which images and signatures are counted in
		/// RefreshOrdersAsync.
		/// </summary>
		public OrderImage.SignatureType SignatureType => Orders.Any(x => x.Status == Order.StatusBase.AssignedInRoute) ? OrderImage.SignatureType.Delivery : OrderImage.SignatureType.Collection;

		protected MainViewModel ViewModel => (MainViewModel)BindingContext;

		#endregion

		#region Constructors

		/// <summary>
		/// Wraps a single order in a one-item list so the list constructor handles both cases.
		/// </summary>
		public MarkAs(DataSource.OrderContext context, Order order) : this(context, new List<Order>() { order })
		{

		}

		public MarkAs(DataSource.OrderContext context, IEnumerable<Order> orders)
		{
			InitializeComponent();

			BindingContext = App.MainViewModel;

			DataContext = context;

			// Copying to a list stops the caller's sequence from being enumerated again or
			// changing under the page.
			Orders = orders != null ? orders.ToList() : null;

			// Looks up the labels for the status after the first order's current one, using the
			// enum's numeric value plus one.
			if (Order != null)
				_statuses = App.Database.GetPredefinedStatuses((int)Order.Status + 1);

			// With at least one label, "None" goes first so that picker index 0 means free text;
			// with no labels the picker is disabled.
			if (_statuses.Count > 0)
			{
				StatusPicker.Items.Add("None");

				foreach (var status in _statuses)
					StatusPicker.Items.Add(status.Name);
			}
			else
			{
				StatusPicker.Title = "No status labels available";

				StatusPicker.IsEnabled = false;
			}

			// The first order's status decides the mode for all orders: Dispatched means
			// collection, anything else means delivery.
			if (Order?.Status == Order.StatusBase.Dispatched)
			{
				Title = "Mark as Collected";

				SubmitButton.Text = "Mark as Collected";

				ContactLabel.Text = "Collected from:";

				StopDurationCaption.Text = "Collection stop duration:";

				_location = Order?.CollectionLocation;

				// The signature label shows if at least one order requires a collection signature.
				SignatureRequiredLabel.IsVisible = Orders.Where(o => o.CollectionSignatureRequired).Count() > 0;

				// The COD button shows if any order has CODOptions equal to 1; the delivery branch
				// checks for 2.
				CODButton.IsVisible = Orders.Where(o => o.CODOptions == 1).Count() > 0;

				// The contact is pre-filled only when every order shares the first order's
				// contact. For example, with three orders where only two share it, the count is 2
				// against 3 and the entry is left empty.
				if (Orders.Where(o => o.CollectionLocation?.Contact == _location?.Contact).Count() == orders.Count())
					ContactEntry.Text = Orders.First()?.CollectionLocation?.Contact;

				// Without a signed-in user the behavior becomes Undefined, which turns off both
				// proximity and scan checks below.
				_locationProximityBehavior = App.User?.CollectionProximityRestriction ?? User.RestrictionBehavior.Undefined;

				_scanVerificationBehavior = App.User?.CollectionVerificationScanRestriction ?? User.RestrictionBehavior.Undefined;
			}
			else
			{
				Title = "Mark as Delivered";

				SubmitButton.Text = "Mark as Delivered";

				ContactLabel.Text = "Delivered to:";

				StopDurationCaption.Text = "Delivery stop duration:";

				_location = Order?.DeliveryLocation;

				SignatureRequiredLabel.IsVisible = Orders.Where(o => o.DeliverySignatureRequired).Count() > 0;

				CODButton.IsVisible = Orders.Where(o => o.CODOptions == 2).Count() > 0;

				if (Orders.Where(o => o.DeliveryLocation?.Contact == _location?.Contact).Count() == orders.Count())
					ContactEntry.Text = Orders.First()?.DeliveryLocation?.Contact;

				_locationProximityBehavior = App.User?.DeliveryProximityRestriction ?? User.RestrictionBehavior.Undefined;

				_scanVerificationBehavior = App.User?.DeliveryVerificationScanRestriction ?? User.RestrictionBehavior.Undefined;
			}

			_allowProximityCalculation = App.User != null && (_locationProximityBehavior == User.RestrictionBehavior.DisplayOnly || _locationProximityBehavior == User.RestrictionBehavior.DisplayAndEnforce);

			// Scan verification is turned off in the Scan context, where the order was opened from
			// a scan.
			_allowScanVerification = App.User != null && DataContext != DataSource.OrderContext.Scan && (_scanVerificationBehavior == User.RestrictionBehavior.DisplayOnly || _scanVerificationBehavior == User.RestrictionBehavior.DisplayAndEnforce);

			ScanButton.IsVisible = _allowScanVerification;

			// AllowSubmit is evaluated here before proximity has been calculated, so
			// _isProximateToLocation is still false.
			SubmitButton.IsEnabled = AllowSubmit;

			TrackingLabel.Text = orders?.Count() == 1 ? Order?.TrackingNumber : "Multiple Orders";

			LocationAddressLabel.Text = _location?.ToAddressStringPrimaryBlock() ?? "Address not available";

			LocationAddressLabel.TextColor = _location != null ? App.Font.Colors.Black.ToThemeFontColor() : App.Font.Colors.LightGray.ToThemeFontColor();

			// This later assignment wins: with proximity set to DisplayAndEnforce, submit stays
			// disabled until CalculateProximityAsync sets the button again.
			SubmitButton.IsEnabled = AllowSubmit && _locationProximityBehavior != User.RestrictionBehavior.DisplayAndEnforce;

			// A photo can only be attached when exactly one order is shown.
			CameraButton.IsVisible = orders?.Count() == 1;

			MainScrollView.Margin = new Thickness(0, 0, 0, ScanButton.Height);

			var orderIDs = Orders.Select(x => x.ID).ToArray();

			// Every order ID must be missing from the active stop-duration orders for a new
			// duration to be allowed.
			_allowStopDurationNew = !ViewModel.IsStopDurationActive && orderIDs.All(x => !ViewModel.ActiveStopDurationOrders.Keys.Contains(x));

			_allowStopDurationResume = ViewModel.IsStopDurationActive && orderIDs.All(x => ViewModel.ActiveStopDurationOrders.Keys.Contains(x));

			// If neither starting nor resuming is allowed (for example, a duration is active for
			// some of these orders but not all), the timing controls are greyed out.
			if (!_allowStopDurationNew && !_allowStopDurationResume)
			{
				// The binding is removed first so that the fixed grey color is not overwritten by
				// the bound color.
				StopDurationLabel.RemoveBinding(Label.TextColorProperty);

				StopDurationLabel.TextColor = App.Colors.LightGray;

				StopDurationButton.IsEnabled = false;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Marks the first order that matches the scanned text and returns true; at most one order
		/// is verified per scan. The tracking number must match exactly, while the reference,
		/// purchase order, incoming and outgoing numbers match when they contain the scanned text.
		/// </summary>
		private bool VerifyScan(string scanResult)
		{
			foreach (var order in Orders)
			{
				if (order != null)
					if (order.TrackingNumber == scanResult || order.ReferenceNumber.Contains(scanResult) || order.PurchaseOrderNumber.Contains(scanResult) || order.IncomingTrackingNumber.Contains(scanResult) || order.OutgoingTrackingNumber.Contains(scanResult))
					{
						if (!_verifiedOrders.Contains(order.ID))
							_verifiedOrders.Add(order.ID);

						return true;
					}
			}

			return false;
		}

		/// <summary>
		/// Turns the editing controls on or off together while a submit is in progress; the submit
		/// button and contact entry are not included.
		/// </summary>
		private void SetControlsEnabled(bool enabled)
		{
			CameraButton.IsEnabled = enabled;
			StatusPicker.IsEnabled = enabled;
			StatusEntry.IsEnabled = enabled;
			SignatureButton.IsEnabled = enabled;
			CODButton.IsEnabled = enabled;
			ScanButton.IsEnabled = enabled;
		}

		/// <summary>
		/// Updates the proximity tray and _isProximateToLocation, then re-evaluates the submit
		/// button. It tries LocationAlways permission first and falls back to LocationWhenInUse.
		/// </summary>
		private async Task CalculateProximityAsync()
		{
			if (_allowProximityCalculation)
				try
				{
					if (Order != null)
					{
						bool hasPermission = await App.HasPermission<Permissions.LocationAlways>();

						if (!hasPermission)
							hasPermission = await App.HasPermission<Permissions.LocationWhenInUse>();

						if (hasPermission)
						{
							// Continues only if the stop location can be turned into valid
							// coordinates; otherwise the "Invalid Location" branch runs.
							if (_location != null && (await _location.ToCoordinatesAsync()).IsValidCoordinates())
							{
								LocationProximityTray.BackgroundColor = App.Colors.Yellow.ToThemeBackColor();

								LocationProximityResultLabel.Text = "Calculating current location...";

								LocationProximityAddressLabel.Text = "";

								LocationProximityTray.IsVisible = true;

								// Reset before the lookup so that a thrown exception cannot leave
								// a stale true.
								_isProximateToLocation = false;

								try
								{
									var origin = await App.GetLastKnownGeolocationAsync();

									if (origin != null)
									{
										// Compares the device's last known position with the stop
										// location, measured in kilometers.
										if (await origin.IsProximateToAsync(_location, DistanceUnits.Kilometers))
										{
											LocationProximityTray.BackgroundColor = App.Colors.LightGreen.ToThemeBackColor();

											LocationProximityResultLabel.Text = "You appear to be at the correct location";

											LocationProximityAddressLabel.Text = $"Near: {_location.Address1}";

											_isProximateToLocation = true;
										}
										else
										{
											LocationProximityTray.BackgroundColor = App.Colors.LightRed.ToThemeBackColor();

											LocationProximityResultLabel.Text = "You appear to be at the wrong location";

											LocationProximityAddressLabel.Text = $"Move closer to: {_location.Address1}";

											_isProximateToLocation = false;
										}
									}
									else
									{
										LocationProximityTray.BackgroundColor = App.Colors.LightYellow.ToThemeBackColor();

										LocationProximityResultLabel.Text = "Location Unavailable";

										LocationProximityAddressLabel.Text = "Unable to determine your current location. Ensure a GPS is available, and location services are enabled for your device.";

										_isProximateToLocation = false;
									}
								}
								catch (FeatureNotSupportedException)
								{
									// Unsupported hardware sets the flag to true so that
									// enforcement does not block submitting; disabled services and
									// missing permission further down set it to false.
									LocationProximityTray.BackgroundColor = App.Colors.LightYellow.ToThemeBackColor();

									LocationProximityResultLabel.Text = "Location Unavailable";

									LocationProximityAddressLabel.Text = "This device does not support any GPS services used to determine your current location.";

									_isProximateToLocation = true;
								}
								catch (FeatureNotEnabledException)
								{
									LocationProximityTray.BackgroundColor = App.Colors.LightYellow.ToThemeBackColor();

									LocationProximityResultLabel.Text = "Location Unavailable";

									LocationProximityAddressLabel.Text = "This device's location services are not currently enabled. Enable location services and try again.";

									_isProximateToLocation = false;
								}
								catch (PermissionException)
								{
									LocationProximityTray.BackgroundColor = App.Colors.LightYellow.ToThemeBackColor();

									LocationProximityResultLabel.Text = "Location Unavailable";

									LocationProximityAddressLabel.Text = "DalraBex Mobile does not have permission to access your device's location. Enable location permissions and try again.";

									_isProximateToLocation = false;
								}
								catch (ArgumentException)
								{
									LocationProximityTray.BackgroundColor = App.Colors.LightYellow.ToThemeBackColor();

									LocationProximityResultLabel.Text = "Location Unavailable";

									LocationProximityAddressLabel.Text = "This device was unable to accurately determine your current location.";

									// When the position cannot be determined accurately, or on any
									// unexpected error below, the flag is set to true so the
									// driver can still submit.
									_isProximateToLocation = true;
								}
								catch (Exception ex)
								{
									await new ErrorLog(ex).SendAsync();

									LocationProximityTray.BackgroundColor = App.Colors.LightYellow.ToThemeBackColor();

									LocationProximityResultLabel.Text = "Location Unavailable";

									LocationProximityAddressLabel.Text = "An unexpected error occurred while trying to determine your current location.";

									_isProximateToLocation = true;
								}
							}
							else
							{
								// The stop has no usable coordinates, so the check cannot be done.
								// The flag is set to true so enforcement does not block
								// submitting.
								LocationProximityTray.BackgroundColor = App.Colors.LightYellow.ToThemeBackColor();

								LocationProximityResultLabel.Text = "Invalid Location";

								if (_location != null)
									LocationProximityAddressLabel.Text = $"The following address was not found on the map:{Environment.NewLine}{_location.ToAddressString()}";
								else if (Order.Status == Order.StatusBase.AssignedInRoute)
									LocationProximityAddressLabel.Text = "The delivery location for this order was not provided with an address.";
								else
									LocationProximityAddressLabel.Text = "The collection location for this order was not provided with an address.";

								LocationProximityTray.IsVisible = true;

								_isProximateToLocation = true;
							}
						}
						else
						{
							LocationProximityTray.BackgroundColor = App.Colors.LightYellow.ToThemeBackColor();

							LocationProximityResultLabel.Text = "Location Unavailable";

							LocationProximityAddressLabel.Text = "DalraBex Mobile does not have permission to access your device's location. Enable location permissions and try again.";

							LocationProximityTray.IsVisible = true;

							_isProximateToLocation = false;
						}
					}
					else
					{
						LocationProximityTray.BackgroundColor = App.Colors.LightYellow.ToThemeBackColor();

						LocationProximityResultLabel.Text = "Invalid Order";

						LocationProximityAddressLabel.Text = "This order is invalid or currently unavailable.";

						LocationProximityTray.IsVisible = true;

						// When there is no first order the check is skipped and treated as passed.
						_isProximateToLocation = true;
					}

					// Text color is chosen against the tray background set in whichever branch
					// ran.
					LocationProximityResultLabel.TextColor = App.Font.Colors.DarkGray.ToThemeFontColor(LocationProximityTray.BackgroundColor);

					LocationProximityAddressLabel.TextColor = App.Font.Colors.DarkGray.ToThemeFontColor(LocationProximityTray.BackgroundColor);

					// Re-evaluated after every branch so the submit button matches the new
					// proximity result.
					SubmitButton.IsEnabled = AllowSubmit;
				}
				catch (Exception ex)
				{
					await new ErrorLog(ex, "CalculateProximityAsync threw an exception.").SendAsync();
				}
		}

		/// <summary>
		/// Shows the verification tray only when scan enforcement is DisplayAndEnforce, then
		/// re-evaluates the submit button on the main thread.
		/// </summary>
		private async Task UpdateScanVerifications()
		{
			try
			{
				if (_allowScanVerification && _scanVerificationBehavior == User.RestrictionBehavior.DisplayAndEnforce)
				{
					if (IsOrdersVerified)
						await MainThread.InvokeOnMainThreadAsync(() =>
						{
							ScanVerificationTray.BackgroundColor = App.Colors.LightGreen;

							ScanVerificationLabel.Text = "Barcode verification complete.";

							ScanVerificationTray.IsVisible = true;
						});
					else
					{
						// Builds the list outside the UI callback. For example, with 3 orders and
						// 1 scanned, the label reads "2 of 3 barcodes unverified."
						var unverifiedOrders = Orders?.Where(x => !_verifiedOrders.Contains(x.ID)).ToList();

						await MainThread.InvokeOnMainThreadAsync(() =>
						{
							ScanVerificationTray.BackgroundColor = App.Colors.LightRed;

							ScanVerificationLabel.Text = $"{unverifiedOrders?.Count} of {Orders?.Count()} {(Orders?.Count() == 1 ? "barcode" : "barcodes")} unverified.";

							ScanVerificationTray.IsVisible = true;
						});
					}
				}
				else
				{
					await MainThread.InvokeOnMainThreadAsync(() =>
					{
						ScanVerificationTray.IsVisible = false;
					});
				}

				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					SubmitButton.IsEnabled = AllowSubmit;
				});
			}
			catch (Exception ex)
			{
				await new ErrorLog(ex, "UpdateScanVerifications threw an exception.").SendAsync();
			}
		}

		/// <summary>
		/// Timer callback for Device.StartTimer: it updates the label only while the flag is set,
		/// and returning false stops the timer.
		/// </summary>
		private bool RefreshStopDuration()
		{
			if (_allowStopDurationUIRefresh)
				MainThread.BeginInvokeOnMainThread(() => StopDurationLabel.Text = Order.StopDurationText);

			return _allowStopDurationUIRefresh;
		}

		/// <summary>
		/// Reloads the start and end of the current stop type's duration from the database for
		/// orders in the active set. It then refreshes the attachment and signature flags that the
		/// submit prompt reads.
		/// </summary>
		private async Task RefreshOrdersAsync()
		{
			try
			{
				foreach (var order in Orders)
					if (ViewModel.ActiveStopDurationOrders.ContainsKey(order.ID))
						switch (StopType)
						{
							case Order.RouteStopType.Collection:
								order.CollectionDurationStart = await App.Database.GetDurationStartAsync(order.ID, StopType);

								order.CollectionDurationEnd = await App.Database.GetDurationEndAsync(order.ID, StopType);

								break;

							case Order.RouteStopType.Delivery:
								order.DeliveryDurationStart = await App.Database.GetDurationStartAsync(order.ID, StopType);

								order.DeliveryDurationEnd = await App.Database.GetDurationEndAsync(order.ID, StopType);

								break;
						}

				// The view model flags are set for this page's orders and signature type;
				// IsSignatureCollected is checked when a single order requiring a signature is
				// submitted.
				ViewModel.IsImageAttached = await App.Database.AnyOrdersHaveAttachmentsAsync(OrderIDs, SignatureType);

				ViewModel.IsSignatureCollected = await App.Database.AllOrdersHaveSignaturesAsync(OrderIDs, SignatureType);

				await MainThread.InvokeOnMainThreadAsync(() => StopDurationLabel.Text = Order.StopDurationText);
			}
			catch (Exception ex)
			{
				await new ErrorLog(ex, "RefreshOrdersAsync threw an exception.").SendAsync();
			}
		}

		/// <summary>
		/// Starts a duration only when none is active; when one is already active it resumes the
		/// display and starts a 300 ms refresh timer.
		/// </summary>
		private async Task BeginStopDurationAsync()
		{
			try
			{
				if (_allowStopDurationNew || _allowStopDurationResume)
				{
					if (!ViewModel.IsStopDurationActive)
						await ViewModel.StartTrackingStopDurationAsync(StopType, OrderIDs.ToArray());

					await RefreshOrdersAsync();

					// Checked after the start call, so the timer only starts if tracking actually
					// became active.
					if (ViewModel.IsStopDurationActive)
					{
						_allowStopDurationUIRefresh = true;

						StopDurationButton.Text = "Stop";

						StopDurationLabel.Text = Order.StopDurationText;

						Device.StartTimer(TimeSpan.FromMilliseconds(300), RefreshStopDuration);
					}
				}
			}
			catch (Exception ex)
			{
				await new ErrorLog(ex, "BeginStopDurationAsync threw an exception.").SendAsync();
			}
		}

		/// <summary>
		/// Stops any active tracking and reloads the stored times so the label shows the final
		/// duration. It returns early when timing is not allowed for this set of orders.
		/// </summary>
		private async Task EndStopDurationAsync()
		{
			if (!_allowStopDurationNew && !_allowStopDurationResume)
				return;

			if (ViewModel.IsStopDurationActive)
				await ViewModel.StopTrackingStopDurationAsync();

			await RefreshOrdersAsync();

			// Clearing the flag makes RefreshStopDuration return false, so the repeating timer
			// ends on its next tick.
			if (!ViewModel.IsStopDurationActive)
			{
				_allowStopDurationUIRefresh = false;

				StopDurationButton.Text = "Start";

				StopDurationLabel.Text = Order.StopDurationText;
			}
		}

		/// <summary>
		/// The order matters: stop timing is resumed or refreshed first, then proximity is
		/// calculated, then scan verification runs. The last two steps each re-evaluate the submit
		/// button.
		/// </summary>
		protected override async void OnAppearing()
		{
			base.OnAppearing();

			try
			{
				if (_allowStopDurationNew || _allowStopDurationResume)
				{
					if (ViewModel.IsStopDurationActive)
						await BeginStopDurationAsync();
					else
						await RefreshOrdersAsync();
				}

				await CalculateProximityAsync();

				await UpdateScanVerifications();
			}
			catch (Exception ex)
			{
				await new ErrorLog(ex, "MarkAs.OnAppearing threw an exception.").SendAsync();
			}
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			// Stops the duration timer while the page is hidden; OnAppearing starts it again if
			// tracking is still active.
			_allowStopDurationUIRefresh = false;

			VerificationResult.IsVisible = false;
		}

		/// <summary>
		/// The same button starts or stops timing depending on whether a stop duration is active.
		/// </summary>
		private async void OnStopDurationButtonClicked(object sender, EventArgs e)
		{
			if (!EventDelay.CanInvoke()) return;

			if (!ViewModel.IsStopDurationActive)
				await BeginStopDurationAsync();
			else
				await EndStopDurationAsync();
		}

		/// <summary>
		/// Opens the COD page only when the orders pass AllowCODCollection; otherwise it shows the
		/// reasons listed in the alert.
		/// </summary>
		private async void OnCODButtonClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke())
			{
				if (Orders.AllowCODCollection())
					await new COD(DataContext, Orders).TryPushAsync();
				else
					await DisplayAlert("Error", "You cannot collect COD for the selected orders. The selected orders are associated with multiple customers, have different required payment options, or have different COD collection locations.", "OK");
			}
		}

		private async void OnCameraButtonClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke())
			{
				// The photo context follows the first order's status, just as the page title does.
				if (Orders.AllowAttachments())
					await new Photo(DataContext, Order?.Status == Order.StatusBase.Dispatched ? Photo.ImageContext.MarkAsCollected : Photo.ImageContext.MarkAsDelivered, Orders).TryPushAsync();
				else
					await DisplayAlert("Error", "Attaching a photo to multiple orders simultaneously is not allowed.", "OK");
			}
		}

		private async void OnSignatureButtonClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke())
			{
				// The signature type follows the first order's status: Dispatched means
				// Collection, otherwise Delivery.
				if (Orders.AllowSignatureCapture())
					await new SignaturePad(DataContext, Orders, Order?.Status == Order.StatusBase.Dispatched ? OrderImage.SignatureType.Collection : OrderImage.SignatureType.Delivery).TryPushAsync();
				else
					await DisplayAlert("Error", $"You cannot collect a signature for the selected orders. The selected orders are associated with multiple customers.", "OK");
			}
		}

		/// <summary>
		/// Highlights an empty contact in red only when a contact is required, meaning there is no
		/// user or CoerceOrderContact is set; the same rule applies on submit.
		/// </summary>
		private void OnContactEntryTextChanged(object sender, TextChangedEventArgs e)
		{
			if (App.User == null || App.User.CoerceOrderContact)
			{
				if (!String.IsNullOrWhiteSpace(e.NewTextValue))
					ContactEntry.BackgroundColor = Color.Transparent;
				else
					ContactEntry.BackgroundColor = App.Colors.LightRed;
			}
		}
		
		private void OnStatusPickerSelectedIndexChanged(object sender, EventArgs e)
		{
			// Index -1 (nothing chosen) or 0 ("None") shows the free-text status entry; a
			// predefined label hides it.
			bool shouldShowEntry = StatusPicker.SelectedIndex <= 0;

			StatusEntry.IsVisible = shouldShowEntry;

			StatusEntry.IsEnabled = shouldShowEntry;
		}

		private async void OnScanButtonClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke())
			{
				await App.OpenScannerAsync(OnScanResult);
			}
		}

		/// <summary>
		/// Handles a scanner result on the main thread. A match shows a green banner, vibrates and
		/// fades a success mark; a mismatch shows red; empty text shows a yellow "Scan failed"
		/// banner without any fade.
		/// </summary>
		private async void OnScanResult(ZXing.Result result)
		{
			if (result != null)
			{
				await MainThread.InvokeOnMainThreadAsync(async () =>
				{
					if (!string.IsNullOrWhiteSpace(result.Text))
					{
						if (VerifyScan(result.Text))
						{
							// The clear icon changes so that it contrasts with the banner's
							// background color.
							ClearVerificationResult.SetValue(ScalableImage.SourceProperty, ImageSource.FromFile("remove"));

							// Resets any offset left by OnVerificationResultTapped so the banner
							// and main layout are back in place before showing a new result.
							MainStackLayout.TranslationX = 0;
							MainStackLayout.TranslationY = 0;

							VerificationResult.TranslationX = 0;
							VerificationResult.TranslationY = 0;

							VerificationResultMessage.Text = "Barcode matches this order: " + result.Text;

							VerificationResult.BackgroundColor = App.Colors.Green;

							VerificationResultMessage.TextColor = App.Font.Colors.Black;

							VerificationResult.IsVisible = true;

							VerificationFailLayout.IsVisible = false;

							VerificationSuccessLayout.IsVisible = true;

							App.Vibrate(500);

							App.PlaySound(App.SoundEffect.ScanPass);

							// Shows the mark at once, holds it for 300 ms, then fades it out over
							// 600 ms.
							await VerificationSuccessLayout.FadeTo(1, 0);

							await Task.Delay(300);

							await VerificationSuccessLayout.FadeTo(0, 600);
						}
						else
						{
							ClearVerificationResult.SetValue(ScalableImage.SourceProperty, ImageSource.FromFile("removewhite"));

							MainStackLayout.TranslationX = 0;
							MainStackLayout.TranslationY = 0;

							VerificationResult.TranslationX = 0;
							VerificationResult.TranslationY = 0;

							VerificationResultMessage.Text = "Barcode mismatch: " + result.Text;

							VerificationResult.BackgroundColor = App.Colors.Red;

							VerificationResultMessage.TextColor = App.Font.Colors.White;

							VerificationResult.IsVisible = true;

							VerificationSuccessLayout.IsVisible = false;

							VerificationFailLayout.IsVisible = true;

							App.PlaySound(App.SoundEffect.ScanFail);

							await VerificationFailLayout.FadeTo(1, 0);

							await Task.Delay(300);

							await VerificationFailLayout.FadeTo(0, 600);
						}

						// Both marks are hidden after the fade, while the banner itself stays
						// visible until tapped or the page disappears.
						VerificationSuccessLayout.IsVisible = false;

						VerificationFailLayout.IsVisible = false;
					}
					else
					{
						ClearVerificationResult.SetValue(ScalableImage.SourceProperty, ImageSource.FromFile("remove"));

						VerificationResult.IsVisible = true;

						MainStackLayout.TranslationX = 0;
						MainStackLayout.TranslationY = 0;

						VerificationResult.TranslationX = 0;
						VerificationResult.TranslationY = 0;

						VerificationResultMessage.Text = "Scan failed";

						VerificationResult.BackgroundColor = App.Colors.Yellow;

						VerificationResultMessage.TextColor = App.Font.Colors.Black;
					}
				});
			}
		}

		/// <summary>
		/// Checks the contact, confirms with the server when online, writes each order's new status
		/// locally, then syncs and navigates away.
		/// </summary>
		private async void OnSubmitButtonClicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke())
			{
				if (App.User == null || App.User.CoerceOrderContact)
				{
					if (String.IsNullOrWhiteSpace(ContactEntry.Text))
					{
						ContactEntry.BackgroundColor = App.Colors.LightRed;

						await Application.Current.MainPage.DisplayAlert("DalraBex Mobile", "The \"" + ContactLabel.Text.Replace(":", "") + "\" field is required. Please enter a name.", "OK");

						return;
					}
					else
						ContactEntry.BackgroundColor = Color.Transparent;
				}

				// An empty order list only shows an alert; nothing is written.
				if (Orders.Count() > 0)
					try
					{
						SetControlsEnabled(false);

						// Defaults to true so that orders can still be submitted offline without
						// the server check.
						bool canAlterOrderDriver = true;

						if (App.IsNetworkAvailable)
						{
							await this.ShowLoadingScreenAsync($"Updating Order{(Orders.Count() > 1 ? "s" : "")}...");

							canAlterOrderDriver = await App.Service.TryGetCanAlterOrderDriverAsync(Orders);
						}

						if (canAlterOrderDriver && App.User != null)
						{
							var userId = App.User.ID;

							// The missing-signature prompt applies only to a single order that
							// requires a signature for its current stage.
							if (Orders.Count() == 1)
								if (Order != null)
									if ((Order.CollectionSignatureRequired && Order?.Status == Order.StatusBase.Dispatched) || (Order.DeliverySignatureRequired && Order.Status == Order.StatusBase.AssignedInRoute))
										if (!App.MainViewModel.IsSignatureCollected)
											if (!await DisplayAlert("Signature", "You have not collected a signature for this order. This order requires a signature. Do you wish to continue?", "Yes", "No"))
											{
												// The finally block still runs after this return,
												// hiding the loading screen and enabling the
												// controls again.
												SetControlsEnabled(true);

												return;
											}

							// Timing is stopped before the orders are saved, so the stored
							// durations end when the stop is submitted.
							await EndStopDurationAsync();

							foreach (var order in Orders)
							{
								var orderImages = new List<OrderImage>();

								var action = new OrderAction() { OrderID = order.ID };

								var driverLocation = await App.Database.GetUserLocation();

								// Every order gets its own status change with a new ID and a UTC
								// timestamp; its target status is set in the switch below.
								var statusChange = new StatusChange() { ID = Guid.NewGuid(), OrderID = order.ID, Timestamp = DateTime.UtcNow, LastModifiedBy = userId, ClientChanged = true };
								
								Xamarin.Essentials.Location driverGeolocation = null;

								// A position is fetched unless both the collection and the
								// delivery coordinate flags are set to ignore.
								if (!App.User.IgnoreCollectionStopCoordinates || !App.User.IgnoreDeliveryStopCoordinates)
									driverGeolocation = await App.TryGetLastKnownGeolocationAsync();

								// Dispatched orders become AssignedInRoute (collected) and
								// AssignedInRoute orders become Delivered. Orders in any other
								// status get no status or timestamp change, but still get the
								// status text, flags and action written below.
								switch (order.Status)
								{
									case Order.StatusBase.Dispatched:
										action.Event = OrderAction.COLLECTED;
										statusChange.Status = Order.StatusBase.AssignedInRoute;

										order.Status = Order.StatusBase.AssignedInRoute;
										order.WhenCollected = DateTime.UtcNow;
										order.CollectedByDriverID = userId;
										order.CollectedFrom = ContactEntry.Text;

										if (!App.User.IgnoreCollectionStopCoordinates && driverGeolocation != null)
											order.DriverCoordinatesOnCollection = FormattableString.Invariant($"{driverGeolocation.Latitude},{driverGeolocation.Longitude}");

										// Reuses the stored user location ID when there is one, so
										// the single record is replaced rather than a new one
										// added.
										await App.Database.InsertOrReplaceAsync(new UserLocation() { ID = driverLocation?.ID ?? Guid.NewGuid(), UserID = userId, LocationID = order.CollectionLocationID, ClientChanged = true, Timestamp = DateTime.UtcNow });

										// Marking the stage's images as ClientChanged includes
										// them in the next synchronization.
										orderImages = await App.Database.GetImagesForTransactionUpdateAsync(order.ID, OrderImage.SignatureType.Collection);

										foreach (OrderImage img in orderImages)
										{
											img.ClientChanged = true;
										}

										await App.Database.InsertOrReplaceAllAsync(orderImages);

										break;

									case Order.StatusBase.AssignedInRoute:
										action.Event = OrderAction.DELIVERED;
										statusChange.Status = Order.StatusBase.Delivered;

										order.Status = Order.StatusBase.Delivered;
										order.WhenDelivered = DateTime.UtcNow;
										order.DeliveredByDriverID = userId;
										order.DeliveredTo = ContactEntry.Text;

										if (!App.User.IgnoreDeliveryStopCoordinates && driverGeolocation != null)
											order.DriverCoordinatesOnDelivery = FormattableString.Invariant($"{driverGeolocation.Latitude},{driverGeolocation.Longitude}");

										// Delivered orders are removed from the current selection.
										ViewModel.UnselectOrder(order);

										await App.Database.InsertOrReplaceAsync(new UserLocation() { ID = driverLocation?.ID ?? Guid.NewGuid(), UserID = userId, LocationID = order.DeliveryLocationID, ClientChanged = true, Timestamp = DateTime.UtcNow });

										orderImages = await App.Database.GetImagesForTransactionUpdateAsync(order.ID, OrderImage.SignatureType.Delivery);

										foreach (OrderImage img in orderImages)
										{
											img.ClientChanged = true;
										}

										await App.Database.InsertOrReplaceAllAsync(orderImages);

										break;
								}

								// Predefined Statuses
								if (StatusPicker.SelectedIndex > 0)
								{
									// Picker index 2 maps to _statuses[1], because index 0 is
									// "None".
									statusChange.StatusText = _statuses[StatusPicker.SelectedIndex - 1].Name;

									statusChange.StatusID = _statuses[StatusPicker.SelectedIndex - 1].ID;

									order.StatusID = _statuses[StatusPicker.SelectedIndex - 1].ID;
								}
								else
								{
									statusChange.StatusText = StatusEntry.Text;

									order.StatusID = Guid.Empty;
								}

								// An order not yet viewed is reported as viewed and the list is
								// refreshed; DisplayStops decides whether the stops list or the
								// orders list is refreshed.
								if (!order.Viewed)
								{
									await App.Service.TryPostOrderViewedAsync(order, true);

									if (App.DisplayStops)
										await App.MainViewModel.RefreshUserStopsList(false);
									else
										await App.MainViewModel.RefreshUserOrdersList(false);
								}

								order.ClientChanged = true;

								order.LastModifiedBy = userId;

								// The status change and order are written before the action row,
								// inside the same loop pass for each order.
								await App.Database.InsertOrReplaceAsync(statusChange);

								await App.Database.InsertOrReplaceAsync(order);

								await App.Database.InsertAsync(action);
							}

							// One sync request after the loop covers all the orders just written.
							App.RequestSynchronization(true, true, true);

							App.MainViewModel.RequestListDataRefresh(false);

							// The Scan context always returns one page. Otherwise a delivered
							// first order ends selection mode and returns to the root, and a
							// collected one returns one page.
							if (DataContext == DataSource.OrderContext.Scan)
								await ViewExtensions.TryPopAsync();
							else
								if (Order?.Status == Order.StatusBase.Delivered)
							{
								App.MainViewModel.IsSelecting = false;

								await ViewExtensions.TryPopToRootAsync();
							}
							else
								await ViewExtensions.TryPopAsync();
						}
						else
						{
							// Reached when the server reports the orders cannot be changed, or
							// when there is no user. Answering "Yes" requests a sync before
							// leaving the page.
							if (await DisplayAlert("Conflict", (Orders.Count() == 1 ? "This order has " : "Some or all of these orders have ") + "been marked as completed, or assigned to another driver. Some of the data stored on your device may be out of date. Would you like to synchronize and update the data now?", "Yes", "No"))
							{
								App.RequestSynchronization(true, true, true);

								App.MainViewModel.RequestListDataRefresh(false);

								if (DataContext == DataSource.OrderContext.Scan)
									await ViewExtensions.TryPopAsync();
								else
									await ViewExtensions.TryPopToRootAsync();
							}
						}
					}
					catch (Exception ex)
					{
						await new ErrorLog(ex).SendAsync();
					}
					finally
					{
						// Runs on every path, including early returns and errors, so the controls
						// are never left disabled.
						await this.HideLoadingScreenAsync();

						SetControlsEnabled(true);
					}
				else
					await DisplayAlert("Error", "There are no orders in the list. Please select at least one order to perform this action.", "OK");
			}
		}

		/// <summary>
		/// Slides the banner off to the left by its own width, then moves the main layout up by the
		/// banner's height; OnScanResult resets both offsets to zero.
		/// </summary>
		private async void OnVerificationResultTapped(object sender, EventArgs e)
		{
			await VerificationResult.TranslateTo(-VerificationResult.Width, 0, 300, App.DefaultAnimationEasing);

			await MainStackLayout.TranslateTo(0, -VerificationResult.Height, 300, App.DefaultAnimationEasing);
		}

		#endregion
	}
}
