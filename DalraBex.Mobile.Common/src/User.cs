/*
 * Holds the signed-in user's account details and the server-driven settings that shape the app,
 * read from and written to JSON by Json.NET and stored with SQLite-net. Each setting setter stores
 * the value and, only when it differs, raises PermissionChanged with a Permission code and the
 * boxed old and new values, so listeners can react to one setting at a time. IsAvailable raises
 * AvailabilityChanged the same way. Several JSON names differ from the property names, and five
 * obsolete inverted flags map older JSON keys onto current settings through those same setters.
 */
using System;

using Newtonsoft.Json;

using SQLite;

namespace DalraBex.Mobile.Common {
	public class User {
		// Backing fields for class permissions
		private bool _AllowClockInOut;
		private bool _AllowMobileAccess;
		private bool _AllowOldSignatures;
		private bool _AllowOrderEdit;
		private bool _AllowOrderPrices;
		private bool _AllowTransfer;
		private bool _AllowUnassignedOrders;
		private bool _AllowVehicle;
		private bool _AutoStartLocationUpdates;
		private bool _IgnoreCollectionStopCoordinates;
		private bool _IgnoreDeliveryStopCoordinates;
		private bool _CoerceOrderContact;
		private int _LocationSyncInterval;
		private int _LocationUpdateInterval;
		private int _SyncIntervalBackground;
		private int _SyncIntervalForeground;
		/// <summary>
		/// Stays null until OrderDimensions is assigned; only the setter substitutes the default.
		/// </summary>
		private string _OrderDimensions;
		private double _LocationProximityRadius;
		private ListDisplayPreference _OrderListType;
		private RestrictionBehavior _CollectionProximityRestriction;
		private RestrictionBehavior _DeliveryProximityRestriction;
		private RestrictionBehavior _CollectionVerificationScanRestriction;
		private RestrictionBehavior _DeliveryVerificationScanRestriction;
		private NavigationLocationPreference _NavigationPreference;
		/// <summary>
		/// Backs IsAvailable, whose changes raise AvailabilityChanged rather than
		/// PermissionChanged.
		/// </summary>
		private bool _IsAvailable;

		/// <summary>
		/// Raised from every setting setter below except OrderDimensions, and only after the new
		/// value is stored, so a handler reading the property sees the new value.
		/// </summary>
		public event PermissionChangedEventHandler PermissionChanged;

		/// <summary>
		/// Undefined is 0, the value a new User holds until this setting is assigned.
		/// </summary>
		public enum NavigationLocationPreference {
			Undefined = 0,
			Address,
			Coordinates
		}

		public enum ListDisplayPreference {
			Any = 0,
			Orders,
			RouteStops
		}

		/// <summary>
		/// Codes are grouped by hundreds: screens 1xx, proximity 2xx, navigation 3xx, sync
		/// intervals 4xx, other 5xx. Each of the 23 codes is raised by exactly one setter. Several
		/// names differ from the property raising them, e.g. ForceStartLocationUpdates comes from
		/// AutoStartLocationUpdates and CoerceOrderContactName from CoerceOrderContact.
		/// </summary>
		public enum Permission {
			// Activities/Screens
			AllowClockInOut = 101,
			AllowTransfer = 102,
			AllowVehicle = 103,
			AllowOrderEdit = 104,

			// Proximity behaviors
			CoerceOrderContactName = 201,
			CollectionProximityRestriction = 202,
			DeliveryProximityRestriction = 203,
			LocationProximityRadius = 204,
			CollectionVerificationScanRestriction = 205,
			DeliveryVerificationScanRestriction = 206,
			IgnoreCollectionStopCoordinates = 207,
			IgnoreDeliveryStopCoordinates = 208,

			// Navigation
			OrderListType = 301,
			NavigationLocationPreference = 302,

			// Sync Intervals
			SyncIntervalForeground = 401,
			SyncIntervalBackground = 402,
			LocationSyncInterval = 403,
			LocationUpdateInterval = 404,
			ForceStartLocationUpdates = 405,

			// Other
			AllowMobileAccess = 501,
			AllowUnassignedOrders = 502,
			AllowOrderOldSignatures = 503,
			AllowOrderPrices = 504
		}
		/// <summary>
		/// Handlers receive the Permission code plus old and new values boxed as object, so they
		/// must cast according to the code. For example, AllowTransfer gives bool,
		/// SyncIntervalForeground gives int, LocationProximityRadius gives double, and
		/// OrderListType gives an enum.
		/// </summary>
		public delegate void PermissionChangedEventHandler(object sender, PermissionChangedEventArgs e);

		/// <summary>
		/// Undefined is 0, so a restriction that was never assigned reads as Undefined rather than
		/// as any enforcing choice.
		/// </summary>
		public enum RestrictionBehavior {
			Undefined = 0,
			DisplayOnly,
			DisplayAndEnforce,
			DoNotEnforce
		}


		/// <summary>
		/// Fires from IsAvailable with only the new value; the previous one is its negation.
		/// </summary>
		public delegate void AvailabilityChangedEventHandler(object sender, AvailabilityChangedEventArgs e);
		public event AvailabilityChangedEventHandler AvailabilityChanged;

		[JsonProperty("ID")]
		public Guid ID { get; set; }

		[JsonProperty("DriverLastVehicle")]
		public Guid? DriverLastVehicle { get; set; }

		[JsonProperty("NextAvailabilityChange")]
		public DateTime? NextAvailabilityChange { get; set; }

		[JsonProperty("IsAvailable")]
		public bool IsAvailable {
			get { return _IsAvailable; }
			set {
				// Raises only on a real change, so assigning the current value again is silent. On
				// a fresh instance, assigning false raises nothing, since the field starts false.
				if(_IsAvailable != value) {
					_IsAvailable = value;
					AvailabilityChanged?.Invoke(this, new AvailabilityChangedEventArgs(value));
				}
			}
		}

		[JsonProperty("LoggedIn")]
		public bool IsLoggedIn { get; set; }

		[JsonProperty("AvailabilityStatus")]
		public string AvailabilityStatus { get; set; }

		[JsonProperty("BaseUrl")]
		public string BaseUrl { get; set; }

		[JsonProperty("Company")]
		public string Company { get; set; }

		[JsonProperty("CompanyID")]
		public string CompanyID { get; set; }

		[JsonProperty("Email")]
		public string Email { get; set; }

		[JsonProperty("FirstName")]
		public string FirstName { get; set; }

		[JsonProperty("LastName")]
		public string LastName { get; set; }

		[JsonProperty("Password")]
		public string Password { get; set; }

		[JsonProperty("Username")]
		public string Username { get; set; }

		// Permissions
		[JsonProperty("DimensionOrder")]
		public string OrderDimensions {
			get { return _OrderDimensions; }
			set {
				// Null, empty or whitespace input becomes "HWL", e.g. " " stores "HWL" while "LWH"
				// is kept as given. No PermissionChanged is raised for this setting.
				_OrderDimensions = String.IsNullOrWhiteSpace(value) ? "HWL" : value;
			}
		}
		[JsonProperty("AllowClockInOut")]
		public bool AllowClockInOut {
			get { return _AllowClockInOut; }
			set {
				// The comparison keeps repeated assignments of an unchanged value silent. The old
				// value is captured before the field is overwritten so the event can report both.
				if(value != _AllowClockInOut) {
					bool oldValue = _AllowClockInOut;
					_AllowClockInOut = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.AllowClockInOut, oldValue, value));
				}
			}
		}

		[JsonProperty("AllowMobileAccess")]
		public bool AllowMobileAccess {
			get { return _AllowMobileAccess; }
			set {
				if(value != _AllowMobileAccess) {
					bool oldValue = _AllowMobileAccess;
					_AllowMobileAccess = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.AllowMobileAccess, oldValue, value));
				}
			}
		}

		/// <summary>
		/// The JSON key is AccessPreviousSignatures, and the event reports
		/// Permission.AllowOrderOldSignatures.
		/// </summary>
		[JsonProperty("AccessPreviousSignatures")]
		public bool AllowOldSignatures {
			get { return _AllowOldSignatures; }
			set {
				if(value != _AllowOldSignatures) {
					bool oldValue = _AllowOldSignatures;
					_AllowOldSignatures = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.AllowOrderOldSignatures, oldValue, value));
				}
			}
		}

		/// <summary>
		/// Read from the JSON key EnableOrderEditing.
		/// </summary>
		[JsonProperty("EnableOrderEditing")]
		public bool AllowOrderEdit {
			get { return _AllowOrderEdit; }
			set {
				if(value != _AllowOrderEdit) {
					bool oldValue = _AllowOrderEdit;
					_AllowOrderEdit = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.AllowOrderEdit, oldValue, value));
				}
			}
		}

		/// <summary>
		/// Read from ShowPrices in JSON; raises Permission.AllowOrderPrices.
		/// </summary>
		[JsonProperty("ShowPrices")]
		public bool AllowOrderPrices {
			get { return _AllowOrderPrices; }
			set {
				if(value != _AllowOrderPrices) {
					bool oldValue = _AllowOrderPrices;
					_AllowOrderPrices = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.AllowOrderPrices, oldValue, value));
				}
			}
		}

		[JsonProperty("AllowTransfer")]
		public bool AllowTransfer {
			get { return _AllowTransfer; }
			set {
				if(value != _AllowTransfer) {
					bool oldValue = _AllowTransfer;
					_AllowTransfer = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.AllowTransfer, oldValue, value));
				}
			}
		}

		/// <summary>
		/// Also set through the obsolete HideUnassignedOrdersList, which writes the inverse value
		/// here.
		/// </summary>
		[JsonProperty("AllowUnassignedOrders")]
		public bool AllowUnassignedOrders {
			get { return _AllowUnassignedOrders; }
			set {
				if(value != _AllowUnassignedOrders) {
					bool oldValue = _AllowUnassignedOrders;
					_AllowUnassignedOrders = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.AllowUnassignedOrders, oldValue, value));
				}
			}
		}

		[JsonProperty("AllowVehicle")]
		public bool AllowVehicle {
			get { return _AllowVehicle; }
			set {
				if(value != _AllowVehicle) {
					bool oldValue = _AllowVehicle;
					_AllowVehicle = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.AllowVehicle, oldValue, value));
				}
			}
		}

		/// <summary>
		/// The JSON key is BeginGpsTrackingAutomatically, and the event code is
		/// ForceStartLocationUpdates rather than a name matching this property.
		/// </summary>
		[JsonProperty("BeginGpsTrackingAutomatically")]
		public bool AutoStartLocationUpdates {
			get { return _AutoStartLocationUpdates; }
			set {
				if(value != _AutoStartLocationUpdates) {
					bool oldValue = _AutoStartLocationUpdates;
					_AutoStartLocationUpdates = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.ForceStartLocationUpdates, oldValue, value));
				}
			}
		}

		[JsonProperty("IgnoreCollectionStopCoordinates")]
		public bool IgnoreCollectionStopCoordinates {
			get { return _IgnoreCollectionStopCoordinates; }
			set {
				if(value != _IgnoreCollectionStopCoordinates) {
					bool oldValue = _IgnoreCollectionStopCoordinates;
					_IgnoreCollectionStopCoordinates = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.IgnoreCollectionStopCoordinates, oldValue, value));
				}
			}
		}

		[JsonProperty("IgnoreDeliveryStopCoordinates")]
		public bool IgnoreDeliveryStopCoordinates {
			get { return _IgnoreDeliveryStopCoordinates; }
			set {
				if(value != _IgnoreDeliveryStopCoordinates) {
					bool oldValue = _IgnoreDeliveryStopCoordinates;
					_IgnoreDeliveryStopCoordinates = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.IgnoreDeliveryStopCoordinates, oldValue, value));
				}
			}
		}

		/// <summary>
		/// Raises CoerceOrderContactName; the obsolete NoContact flag writes the inverse here.
		/// </summary>
		[JsonProperty("CoerceOrderContact")]
		public bool CoerceOrderContact {
			get { return _CoerceOrderContact; }
			set {
				if(value != _CoerceOrderContact) {
					bool oldValue = _CoerceOrderContact;
					_CoerceOrderContact = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.CoerceOrderContactName, oldValue, value));
				}
			}
		}

		/// <summary>
		/// Read from MyOrdersListType; an unassigned value reads as Any, the enum's 0.
		/// </summary>
		[JsonProperty("MyOrdersListType")]
		public ListDisplayPreference OrderListType {
			get { return _OrderListType; }
			set {
				if(value != _OrderListType) {
					var oldValue = _OrderListType;
					_OrderListType = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.OrderListType, oldValue, value));
				}
			}
		}

		/// <summary>
		/// Read from GPSTransmissionInterval; the old and new values reach handlers as boxed int.
		/// </summary>
		[JsonProperty("GPSTransmissionInterval")]
		public int LocationSyncInterval {
			get { return _LocationSyncInterval; }
			set {
				if(value != _LocationSyncInterval) {
					int oldValue = _LocationSyncInterval;
					_LocationSyncInterval = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.LocationSyncInterval, oldValue, value));
				}
			}
		}

		/// <summary>
		/// Maps GPSTrackingInterval, a different key from LocationSyncInterval's
		/// GPSTransmissionInterval, so the two intervals are set independently.
		/// </summary>
		[JsonProperty("GPSTrackingInterval")]
		public int LocationUpdateInterval {
			get { return _LocationUpdateInterval; }
			set {
				if(value != _LocationUpdateInterval) {
					int oldValue = _LocationUpdateInterval;
					_LocationUpdateInterval = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.LocationUpdateInterval, oldValue, value));
				}
			}
		}

		/// <summary>
		/// The background interval comes from the JSON key SyncIntervalSuspended, and the
		/// foreground one below from SyncIntervalActive.
		/// </summary>
		[JsonProperty("SyncIntervalSuspended")]
		public int SyncIntervalBackground {
			get { return _SyncIntervalBackground; }
			set {
				if(value != _SyncIntervalBackground) {
					int oldValue = _SyncIntervalBackground;
					_SyncIntervalBackground = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.SyncIntervalBackground, oldValue, value));
				}
			}
		}

		[JsonProperty("SyncIntervalActive")]
		public int SyncIntervalForeground {
			get { return _SyncIntervalForeground; }
			set {
				if(value != _SyncIntervalForeground) {
					int oldValue = _SyncIntervalForeground;
					_SyncIntervalForeground = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.SyncIntervalForeground, oldValue, value));
				}
			}
		}

		[JsonProperty("DriverProximityRadiusForLocations")]
		public double LocationProximityRadius {
			get { return _LocationProximityRadius; }
			set {
				// Compared with != on doubles, so any differing value, however small, raises the
				// event with boxed double values.
				if(value != _LocationProximityRadius) {
					double oldValue = _LocationProximityRadius;
					_LocationProximityRadius = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.LocationProximityRadius, oldValue, value));
				}
			}
		}

		/// <summary>
		/// Read from ProximityCheckAtCollection; the delivery counterpart below reads
		/// ProximityCheckAtDelivery.
		/// </summary>
		[JsonProperty("ProximityCheckAtCollection")]
		public RestrictionBehavior CollectionProximityRestriction {
			get { return _CollectionProximityRestriction; }
			set {
				if(value != _CollectionProximityRestriction) {
					var oldValue = _CollectionProximityRestriction;
					_CollectionProximityRestriction = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.CollectionProximityRestriction, oldValue, value));
				}
			}
		}

		[JsonProperty("ProximityCheckAtDelivery")]
		public RestrictionBehavior DeliveryProximityRestriction {
			get { return _DeliveryProximityRestriction; }
			set {
				if(value != _DeliveryProximityRestriction) {
					var oldValue = _DeliveryProximityRestriction;
					_DeliveryProximityRestriction = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.DeliveryProximityRestriction, oldValue, value));
				}
			}
		}

		/// <summary>
		/// The barcode verification settings read VerifyBarcodeAtCollection and
		/// VerifyBarcodeAtDelivery, and each reports its own Permission code.
		/// </summary>
		[JsonProperty("VerifyBarcodeAtCollection")]
		public RestrictionBehavior CollectionVerificationScanRestriction {
			get { return _CollectionVerificationScanRestriction; }
			set {
				if(value != _CollectionVerificationScanRestriction) {
					var oldValue = _CollectionVerificationScanRestriction;
					_CollectionVerificationScanRestriction = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.CollectionVerificationScanRestriction, oldValue, value));
				}
			}
		}

		[JsonProperty("VerifyBarcodeAtDelivery")]
		public RestrictionBehavior DeliveryVerificationScanRestriction {
			get { return _DeliveryVerificationScanRestriction; }
			set {
				if(value != _DeliveryVerificationScanRestriction) {
					var oldValue = _DeliveryVerificationScanRestriction;
					_DeliveryVerificationScanRestriction = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.DeliveryVerificationScanRestriction, oldValue, value));
				}
			}
		}
		/// <summary>
		/// Read from NavigationSource and reported as Permission.NavigationLocationPreference.
		/// </summary>
		[JsonProperty("NavigationSource")]
		public NavigationLocationPreference NavigationPreference {
			get { return _NavigationPreference; }
			set {
				if(value != _NavigationPreference) {
					var oldValue = _NavigationPreference;
					_NavigationPreference = value;
					this.PermissionChanged?.Invoke(this, new PermissionChangedEventArgs(Permission.NavigationLocationPreference, oldValue, value));
				}
			}
		}
		// End Permissions

		[Ignore]
		[JsonIgnore]
		public string FullName => string.Join(" ", FirstName, LastName);

		/// <summary>
		/// Each obsolete flag below maps an older, inverted JSON key onto a current setting through
		/// its setter, so it raises PermissionChanged like a direct assignment; Ignore keeps it out
		/// of SQLite. For example, "HideUnassignedOrdersList": true stores AllowUnassignedOrders =
		/// false. If both the old and new keys are present, whichever is assigned last wins.
		/// </summary>
		[Ignore]
		[JsonProperty("HideUnassignedOrdersList")]
		[Obsolete("Used for deserialization compatibility only. Use DalraBex.Mobile.Common.User.AllowUnassignedOrders instead.")]
		public bool HideUnassignedOrdersList {
			get { return !AllowUnassignedOrders; }
			set { AllowUnassignedOrders = !value; }
		}

		/// <summary>
		/// Inverts AllowClockInOut: HideTimeClock true means clock in and out is not allowed.
		/// </summary>
		[Ignore]
		[JsonProperty("HideTimeClock")]
		[Obsolete("Used for deserialization compatibility only. Use DalraBex.Mobile.Common.User.AllowClockInOut instead.")]
		public bool HideTimeClock {
			get { return !AllowClockInOut; }
			set { AllowClockInOut = !value; }
		}

		/// <summary>
		/// NoVehicle true stores AllowVehicle false.
		/// </summary>
		[Ignore]
		[JsonProperty("NoVehicle")]
		[Obsolete("Used for deserialization compatibility only. Use DalraBex.Mobile.Common.User.AllowVehicle instead.")]
		public bool NoVehicle {
			get { return !AllowVehicle; }
			set { AllowVehicle = !value; }
		}

		/// <summary>
		/// NoTransfer true stores AllowTransfer false.
		/// </summary>
		[Ignore]
		[JsonProperty("NoTransfer")]
		[Obsolete("Used for deserialization compatibility only. Use DalraBex.Mobile.Common.User.AllowTransfer instead.")]
		public bool NoTransfer {
			get { return !AllowTransfer; }
			set { AllowTransfer = !value; }
		}

		/// <summary>
		/// NoContact true stores CoerceOrderContact false, raising CoerceOrderContactName if that
		/// changes it.
		/// </summary>
		[Ignore]
		[JsonProperty("NoContact")]
		[Obsolete("Used for deserialization compatibility only. Use DalraBex.Mobile.Common.User.CoerceOrderContact instead.")]
		public bool NoContact {
			get { return !CoerceOrderContact; }
			set { CoerceOrderContact = !value; }
		}

		/// <summary>
		/// String representation of this object.
		/// </summary>
		public override string ToString() {
			// FullName joins first and last names with a space, a null part counting as empty. For
			// example, Username "driver1", FirstName "A" and LastName "B" give "driver1 (A B),
			// IsLoggedIn=True, IsAvailable=False".
			return string.Format("{0} ({1}), {2}={3}, {4}={5}", Username, FullName, nameof(IsLoggedIn), IsLoggedIn, nameof(IsAvailable), IsAvailable);
		}

		/// <summary>
		/// JSON representation of this object.
		/// </summary>
		public String ToJsonString() {
			// Writes every JsonProperty member under its mapped key, including the obsolete
			// inverted flags; JsonIgnore leaves FullName out.
			return JsonConvert.SerializeObject(this);
		}

		/// <summary>
		/// Clears both event fields when the garbage collector finalizes the instance.
		/// </summary>
		~User() {
			this.PermissionChanged = null;
			this.AvailabilityChanged = null;
		}
	}

	/// <summary>
	/// Carries only the new availability value raised by User.IsAvailable.
	/// </summary>
	public class AvailabilityChangedEventArgs {
		public bool IsAvailable { get; private set; }

		public AvailabilityChangedEventArgs(bool isAvailable) => this.IsAvailable = isAvailable;
	}

	/// <summary>
	/// Carries a Permission code with old and new values typed as object. These are boxed copies of
	/// the setting's bool, int, double or enum value.
	/// </summary>
	public class PermissionChangedEventArgs {
		public User.Permission Permission { get; private set; }
		public Object OldValue { get; private set; }
		public Object NewValue { get; private set; }

		public PermissionChangedEventArgs(User.Permission permission, Object oldValue, Object newValue) {
			this.Permission = permission;
			this.OldValue = oldValue;
			this.NewValue = newValue;
		}
	}
}
