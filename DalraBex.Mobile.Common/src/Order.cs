/*
 * Holds one order as both a stored row and a bindable list item. The Json attributes map it to
 * JSON, the SQLite attributes map it to a local table, and properties marked with both Ignore
 * attributes are computed for display only. Related records (price set, customer, locations,
 * items, modifiers) are loaded from App.Database on first read and cached for the life of the
 * instance. Setters for displayed values raise change notifications for each derived display
 * property that reads them, so the two must stay in step. The same order can appear as a
 * collection stop or a delivery stop, and StopType with ID forms its identity.
 */
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
	public class Order : BaseViewModel, IEquatable<Order>, IEqualityComparer<Order>
	{
		/// <summary>
		/// SQLite-net and Json.NET can build instances through this parameterless constructor, so
		/// it has to stay public and parameterless.
		/// </summary>
		public Order() { }

		#region Order Status Enums

		/// <summary>
		/// The values are explicit, so adding or reordering members does not shift the number of an
		/// existing status.
		/// </summary>
		public enum StatusBase
		{
			None = 0,
			Dispatched = 1,
			AssignedInRoute = 2,
			Delivered = 3,
			Cancelled = 4,
			CancelledBillable = 5,
			Assigned = 6,
			Stored = 7,
			UnassignedStored = 8,
			Quoted = 9
		}

		/// <summary>
		/// None rows show the whole order by its status, while Collection and Delivery rows show
		/// one stop with stop-specific text, image, colors and sort order. Hybrid has no case of
		/// its own in the switches below, so it takes their default branches: status text and
		/// image, a black route date color and DriverSortOrder.
		/// </summary>
		public enum RouteStopType
		{
			None,
			Collection,
			Delivery,
			Hybrid
		}
		#endregion
		#region Lazy Initialization

		/// <summary>
		/// Each flag pairs with a lock and a cache field. LazyInitializer sets the flag after the
		/// first load, so a null result from a failed or missing lookup is cached too and is not
		/// retried.
		/// </summary>
		bool _ItemsInitialized;
		bool _ModifiersInitialized;
		bool _PriceSetInitialized;
		bool _CustomerInitialized;
		bool _CollectionLocationInitialized;
		bool _DeliveryLocationInitialized;

		/// <summary>
		/// These locks are passed by ref to LazyInitializer. Creating them here means the loaders
		/// never race to create them.
		/// </summary>
		object _ItemsLock = new object();
		object _ModifiersLock = new object();
		object _PriceSetLock = new object();
		object _CustomerLock = new object();
		object _CollectionLocationLock = new object();
		object _DeliveryLocationLock = new object();

		#endregion

		/// <summary>
		/// These are backing fields for the nullable wrapper properties below. Non-nullable ones
		/// hold Guid.Empty or 0 when null is assigned. Being internal, they can be written by other
		/// code in the assembly without raising change notifications.
		/// </summary>
		Guid _ID;
		internal Guid _CurrentAssignedDriverID;
		internal Guid _CollectionLocationID;
		internal Guid _DeliveryLocationID;
		internal Guid _StatusID;
		internal Guid _CollectedByDriverID;
		internal Guid _DeliveredByDriverID;
		internal Guid _CustomerID;
		internal Guid _PriceSetID;
		internal Guid _LastModifiedBy;
		internal RouteStopType _StopType;
		internal DateTime? _TimeReadyBy;
		internal DateTime? _TimeDueBy;
		internal int _CODOptions;
		internal int? _CODPaymentMethod;
		internal int _DriverSortOrder;
		internal int _DriverSortOrderDelivery;
		internal int _Quantity;
		internal decimal _CODAmount;
		internal decimal _Weight;
		internal decimal _Height;
		internal decimal _Width;
		internal decimal _Depth;
		internal decimal _TotalPrice;
		internal StatusBase _Status;
		internal bool _Viewed;
		bool _IsSelected;

		/// <summary>
		/// These caches are filled by the lazy properties on first read and are null until then.
		/// </summary>
		internal PriceSet _PriceSet = null;
		internal Customer _Customer = null;
		internal Location _CollectionLocation = null;
		internal Location _DeliveryLocation = null;
		internal Modifier[] _Modifiers = null;
		internal Item[] _Items = null;

		#region Auxiliary Methods

		/// <summary>
		/// Labels the value by calendar day against the device's local clock, with the time in the
		/// current culture's short pattern, so callers pass local times. A value on tomorrow at
		/// 14:30 gives "Tomorrow " plus the short time, such as "Tomorrow 2:30 PM" under en-US. A
		/// value two days ahead gives the short date and time instead.
		/// </summary>
		public string FormatDateTime(DateTime date)
		{
			if (date.Date == DateTime.Now.Date)
				return "Today " + date.ToString("t");
			else if (date.Date == DateTime.Now.AddDays(1).Date)
				return "Tomorrow " + date.ToString("t");
			else if (date.Date == DateTime.Now.AddDays(-1).Date)
				return "Yesterday " + date.ToString("t");
			else
				return date.ToString("d") + " " + date.ToString("t");
		}

		/// <summary>
		/// The copy is shallow, so the clone shares the cached related objects, arrays and lock
		/// objects. It also takes the initialized flags as they are, so a cache already filled on
		/// the original is not reloaded on the copy.
		/// </summary>
		public Order Clone() => (Order)MemberwiseClone();

		#endregion

		#region Serialiable Properties

		/// <summary>
		/// Order ID used by SQLite
		/// </summary>
		[PrimaryKey, Unique, NotNull]
		[JsonProperty("ID")]
		public Guid ID
		{
			// ID also keys the Items and Modifiers lookups, so it must be set before either of
			// them is first read.
			get { return _ID; }
			set
			{
				if (_ID != value)
				{
					_ID = value;
				}
			}
		}

		[JsonProperty("CurrentAssignedDriverID")]
		public Guid? CurrentAssignedDriverID
		{
			// The backing field is a plain Guid, so this never returns null, and an unassigned
			// order reads Guid.Empty.
			get { return _CurrentAssignedDriverID; } 
			set
			{
				// Comparing the Guid field with a Guid? is a lifted comparison. Assigning null
				// while the field is already Guid.Empty still counts as a change, so notifications
				// fire and Empty is stored again.
				if (_CurrentAssignedDriverID != value)
				{
					_CurrentAssignedDriverID = value.GetValueOrDefault();

					// These four names cover each display property that reads the assigned driver,
					// so a new one must be added here.
					OnPropertyChanged(nameof(CurrentAssignedDriverID));
					OnPropertyChanged(nameof(DataTemplateBackgroundColor));
					OnPropertyChanged(nameof(DataTemplateImageSource));
					OnPropertyChanged(nameof(DataTemplateHeaderFontAttributes));
				}
			}
		}

		[JsonProperty("CollectionLocationID")]
		public Guid? CollectionLocationID
		{
			get => _CollectionLocationID;
			// Null is stored as Guid.Empty, so reading back gives Guid.Empty rather than null. The
			// same holds for the other Guid? wrappers below.
			set => _CollectionLocationID = value.GetValueOrDefault();
		}

		[JsonProperty("DeliveryLocationID")]
		public Guid? DeliveryLocationID
		{
			get => _DeliveryLocationID;
			set => _DeliveryLocationID = value.GetValueOrDefault();
		}

		[JsonProperty("StatusID")]
		public Guid? StatusID
		{
			get => _StatusID;
			set => _StatusID = value.GetValueOrDefault();
		}

		[JsonProperty("CollectedByDriverID")]
		public Guid? CollectedByDriverID
		{
			get => _CollectedByDriverID;
			set => _CollectedByDriverID = value.GetValueOrDefault();
		}

		[JsonProperty("DeliveredByDriverID")]
		public Guid? DeliveredByDriverID
		{
			get => _DeliveredByDriverID;
			set => _DeliveredByDriverID = value.GetValueOrDefault();
		}

		[JsonProperty("CustomerID")]
		public Guid? CustomerID
		{
			get => _CustomerID;
			set => _CustomerID = value.GetValueOrDefault();
		}

		[JsonProperty("PriceSetID")]
		public Guid? PriceSetID
		{
			get => _PriceSetID;
			set => _PriceSetID = value.GetValueOrDefault();
		}

		[JsonProperty("LastModifiedBy")]
		public Guid? LastModifiedBy
		{
			get => _LastModifiedBy;
			set => _LastModifiedBy = value.GetValueOrDefault();
		}

		[JsonIgnore, Ignore]
		public RouteStopType StopType
		{
			get => _StopType;
			set
			{
				if (_StopType != value)
				{
					_StopType = value;

					OnPropertyChanged(nameof(StopType));
					OnPropertyChanged(nameof(DataTemplateImageText));
					OnPropertyChanged(nameof(DataTemplateImageSource));
					OnPropertyChanged(nameof(DataTemplateImageTextColor));

					// None rows show the separate collection and delivery due-date colors, while
					// stop rows show the single route-stop date, name, address and color. Only the
					// set in use is refreshed.
					switch (value)
					{
						case RouteStopType.None:
							OnPropertyChanged(nameof(DataTemplateCollectionDueDateTextColor));
							OnPropertyChanged(nameof(DataTemplateDeliveryDueDateTextColor));
							break;

						default:
							OnPropertyChanged(nameof(RouteStopDueDate));
							OnPropertyChanged(nameof(RouteStopLocationName));
							OnPropertyChanged(nameof(RouteStopLocationAddress));
							OnPropertyChanged(nameof(DataTemplateRouteStopDueDateTextColor));
							break;
					}
				}
			}
		}

		[JsonIgnore, Ignore]
		public PriceSet PriceSet
		{
			// Loaded once from App.Database by PriceSetID on first read, and any exception becomes
			// null. Because the flag is then set, later reads return the cached value even if
			// PriceSetID changes.
			get => LazyInitializer.EnsureInitialized<PriceSet>(ref _PriceSet, ref _PriceSetInitialized, ref _PriceSetLock, () =>
			{
				try { return App.Database.GetPriceSet(PriceSetID); }
				catch { return null; }
			});
		}

		[JsonIgnore, Ignore]
		public Customer Customer
		{
			get => LazyInitializer.EnsureInitialized<Customer>(ref _Customer, ref _CustomerInitialized, ref _CustomerLock, () =>
			{
				// Uses the same one-time load as PriceSet, keyed by CustomerID.
				try { return App.Database.GetCustomer(CustomerID); }
				catch { return null; }
			});
		}

		[JsonIgnore, Ignore]
		public Location CollectionLocation
		{
			get => LazyInitializer.EnsureInitialized<Location>(ref _CollectionLocation, ref _CollectionLocationInitialized, ref _CollectionLocationLock, () =>
			{
				// Collection and delivery locations share the lookup method but keep separate
				// caches, flags and locks.
				try { return App.Database.GetLocation(CollectionLocationID); }
				catch { return null; }
			});
		}

		[JsonIgnore, Ignore]
		public Location DeliveryLocation
		{
			get => LazyInitializer.EnsureInitialized<Location>(ref _DeliveryLocation, ref _DeliveryLocationInitialized, ref _DeliveryLocationLock, () =>
			{
				try { return App.Database.GetLocation(DeliveryLocationID); }
				catch { return null; }
			});
		}

		[JsonIgnore, Ignore]
		/// <summary>
		/// Store Item Modifers in Database
		/// </summary>
		public Modifier[] Modifiers
		{
			get => LazyInitializer.EnsureInitialized<Modifier[]>(ref _Modifiers, ref _ModifiersInitialized, ref _ModifiersLock, () =>
			{
				// Keyed by the order's own ID rather than a stored foreign key, and loaded once in
				// the same way as the properties above.
				try { return App.Database.GetOrderModifiers(ID); }
				catch { return null; }
			});
		}

		[JsonIgnore, Ignore]
		/// <summary>
		/// Store Order's Items in Database
		/// </summary>
		public Item[] Items
		{
			get => LazyInitializer.EnsureInitialized<Item[]>(ref _Items, ref _ItemsInitialized, ref _ItemsLock, () =>
			{
				try { return App.Database.GetOrderItems(ID); }
				catch { return null; }
			});
		}

		[JsonProperty("TimeReadyBy")]
		public DateTime? TimeReadyBy
		{
			get => _TimeReadyBy;
			set
			{
				if (_TimeReadyBy != value)
				{
					_TimeReadyBy = value;

					// Each listed name reads TimeReadyBy directly or through _TimeReadyBy, so a
					// new derived property that uses it belongs in this list.
					OnPropertyChanged(nameof(TimeReadyBy));
					OnPropertyChanged(nameof(RouteStopDueDate));
					OnPropertyChanged(nameof(CollectionDueDateText));
					OnPropertyChanged(nameof(DataTemplateIndicatorColor));
					OnPropertyChanged(nameof(DataTemplateCollectionDueDateTextColor));
					OnPropertyChanged(nameof(DataTemplateRouteStopDueDateTextColor));
				}
			}
		}

		[JsonProperty("TimeDueBy")]
		public DateTime? TimeDueBy
		{
			get => _TimeDueBy;
			set
			{
				if (_TimeDueBy != value)
				{
					_TimeDueBy = value;

					// These mirror the TimeReadyBy notifications for the delivery side.
					OnPropertyChanged(nameof(TimeDueBy));
					OnPropertyChanged(nameof(RouteStopDueDate));
					OnPropertyChanged(nameof(DeliveryDueDateText));
					OnPropertyChanged(nameof(DataTemplateIndicatorColor));
					OnPropertyChanged(nameof(DataTemplateDeliveryDueDateTextColor));
					OnPropertyChanged(nameof(DataTemplateRouteStopDueDateTextColor));
				}
			}
		}

		/// <summary>
		/// Together with TimeReadyBy this bounds the collection window that IsDueToday tests
		/// against today. EarliestTimeDueBy and TimeDueBy do the same for delivery.
		/// </summary>
		[JsonProperty("EarliestTimeReadyBy")]
		public DateTime? EarliestTimeReadyBy { get; set; }

		[JsonProperty("EarliestTimeDueBy")]
		public DateTime? EarliestTimeDueBy { get; set; }

		[JsonProperty("WhenCollected")]
		public DateTime? WhenCollected { get; set; }

		[JsonProperty("WhenDelivered")]
		public DateTime? WhenDelivered { get; set; }

		/// <summary>
		/// JsonIgnore takes precedence over JsonProperty in Json.NET. These timer values therefore
		/// stay in the SQLite row but are left out of JSON.
		/// </summary>
		[JsonIgnore]
		[JsonProperty("CollectionDurationStart")]
		public DateTime? CollectionDurationStart { get; set; }

		[JsonIgnore]
		[JsonProperty("CollectionDurationEnd")]
		public DateTime? CollectionDurationEnd { get; set; }

		[JsonIgnore]
		[JsonProperty("DeliveryDurationStart")]
		public DateTime? DeliveryDurationStart { get; set; }

		[JsonIgnore]
		[JsonProperty("DeliveryDurationEnd")]
		public DateTime? DeliveryDurationEnd { get; set; }

		[JsonIgnore]
		[JsonProperty("DateViewed")]
		public DateTime? DateViewed { get; set; }

		/// <summary>
		/// Start of the stop timer: the collection stop's while Dispatched, else the delivery
		/// stop's (the same choice as StopDuration), so it is stored in those columns.
		/// </summary>
		[JsonIgnore, Ignore]
		public DateTime? StopTimeStart
		{
			// Status is read on each access. A value set while Dispatched is read back from the
			// delivery column once Status has moved on.
			get => Status == StatusBase.Dispatched ? CollectionDurationStart : DeliveryDurationStart;
			set { if (Status == StatusBase.Dispatched) CollectionDurationStart = value; else DeliveryDurationStart = value; }
		}

		/// <summary>
		/// End of the stop timer, paired with StopTimeStart.
		/// </summary>
		[JsonIgnore, Ignore]
		public DateTime? StopTimeEnd
		{
			get => Status == StatusBase.Dispatched ? CollectionDurationEnd : DeliveryDurationEnd;
			set { if (Status == StatusBase.Dispatched) CollectionDurationEnd = value; else DeliveryDurationEnd = value; }
		}

		/// <summary>
		/// The driver who accepted or rejected the order on this device. Not stored or sent: the
		/// OrderAction written with it carries the change to the server.
		/// </summary>
		[JsonIgnore, Ignore]
		public Guid InternalDriverID { get; set; }

		[JsonProperty("CODOptions")]
		public int? CODOptions
		{
			get => _CODOptions;
			// Null is stored as 0 here and in the numeric wrappers below.
			set => _CODOptions = value.GetValueOrDefault();
		}

		[JsonProperty("CODPaymentMethod")]
		public int? CODPaymentMethod
		{
			get => _CODPaymentMethod;
			// Unlike the other numeric wrappers, this one keeps null.
			set => _CODPaymentMethod = value;
		}

		[JsonProperty("DriverSortOrder")]
		public int? DriverSortOrder
		{
			get => _DriverSortOrder;
			set => _DriverSortOrder = value.GetValueOrDefault();
		}

		[JsonProperty("DriverSortOrderDelivery")]
		public int? DriverSortOrderDelivery
		{
			get => _DriverSortOrderDelivery;
			set => _DriverSortOrderDelivery = value.GetValueOrDefault();
		}

		[JsonProperty("Quantity")]
		public int? Quantity
		{
			get => _Quantity;
			set => _Quantity = value.GetValueOrDefault();
		}

		[JsonProperty("CODAmount")]
		public decimal? CODAmount
		{
			get => _CODAmount;
			set => _CODAmount = value.GetValueOrDefault();
		}

		[JsonProperty("Weight")]
		public decimal? Weight
		{
			get => _Weight;
			set => _Weight = value.GetValueOrDefault();
		}

		[JsonProperty("Height")]
		public decimal? Height
		{
			get => _Height;
			set => _Height = value.GetValueOrDefault();
		}

		[JsonProperty("Width")]
		public decimal? Width
		{
			get => _Width;
			set => _Width = value.GetValueOrDefault();
		}

		[JsonProperty("Depth")]
		public decimal? Depth
		{
			get => _Depth;
			set => _Depth = value.GetValueOrDefault();
		}

		[JsonProperty("TotalPrice")]
		public decimal? TotalPrice
		{
			get => _TotalPrice;
			set => _TotalPrice = value.GetValueOrDefault();
		}

		[JsonProperty("TrackingNumber"), MaxLength(50)]
		public string TrackingNumber { get; set; }

		[JsonProperty("Status"), MaxLength(1)]
		public StatusBase Status
		{
			get => _Status;
			set
			{
				if (_Status != value)
				{
					_Status = value;

					// Only these names are refreshed on a status change. StopDuration,
					// StopTimeStart, StopTimeEnd and IsDueToday also read Status but are not
					// announced here.
					OnPropertyChanged(nameof(Status));
					OnPropertyChanged(nameof(StatusText));
					OnPropertyChanged(nameof(DataTemplateImageText));
					OnPropertyChanged(nameof(DataTemplateImageSource));
					OnPropertyChanged(nameof(DataTemplateImageTextColor));
					OnPropertyChanged(nameof(MarkAsSwipeItemTemplateText));
					OnPropertyChanged(nameof(MarkAsSwipeItemTemplateBackgroundColor));
				}
			}
		}

		[JsonProperty("CollectedFrom"), MaxLength(50)]
		public string CollectedFrom { get; set; }

		[JsonProperty("DeliveredTo"), MaxLength(50)]
		public string DeliveredTo { get; set; }

		[JsonProperty("RequestedBy"), MaxLength(50)]
		public string RequestedBy { get; set; }

		[JsonProperty("ReferenceNumber"), MaxLength(50)]
		public string ReferenceNumber { get; set; }

		[JsonProperty("PurchaseOrderNumber"), MaxLength(50)]
		public string PurchaseOrderNumber { get; set; }

		[JsonProperty("IncomingTrackingNumber"), MaxLength(100)]
		public string IncomingTrackingNumber { get; set; }

		[JsonProperty("OutgoingTrackingNumber"), MaxLength(100)]
		public string OutgoingTrackingNumber { get; set; }

		[JsonProperty("Description"), MaxLength(2000)]
		public string Description { get; set; }

		[JsonProperty("Comments"), MaxLength(2000)]
		public string Comments { get; set; }

		[JsonProperty("VehicleType"), MaxLength(50)]
		public string VehicleType { get; set; }

		[JsonProperty("CollectionSignatureFileName")]
		public string CollectionSignatureFileName { get; set; }

		[JsonProperty("CollectionSignatureRequired")]
		public bool CollectionSignatureRequired { get; set; }

		[JsonProperty("DeliverySignatureFileName")]
		public string DeliverySignatureFileName { get; set; }

		[JsonProperty("DeliverySignatureRequired")]
		public bool DeliverySignatureRequired { get; set; }

		[JsonProperty("DriverCoordinatesOnCollection")]
		public string DriverCoordinatesOnCollection { get; set; }

		[JsonProperty("DriverCoordinatesOnDelivery")]
		public string DriverCoordinatesOnDelivery { get; set; }

		[JsonProperty("Viewed")]
		public bool Viewed
		{
			get => _Viewed;
			set
			{
				if (_Viewed != value)
				{
					_Viewed = value;

					// Viewed drives both the bold header and the unread background.
					OnPropertyChanged(nameof(Viewed));
					OnPropertyChanged(nameof(DataTemplateHeaderFontAttributes));
					OnPropertyChanged(nameof(DataTemplateBackgroundColor));
				}
			}
		}

		[JsonProperty("SyncVersion")]
		public long SyncVersion { get; set; }

		[JsonProperty("ClientChanged")]
		public bool ClientChanged { get; set; }

		[JsonProperty("Archived")]
		public bool Archived { get; set; }

		/// <summary>
		/// Status values captured with the order (EditOrder's Save copies them when the chosen
		/// predefined status asks for them).
		/// </summary>
		[JsonProperty("StatusDescription")]
		public string StatusDescription { get; set; }

		[JsonProperty("HasPicture")]
		public bool HasPicture { get; set; }

		[JsonProperty("HasSignature")]
		public bool HasSignature { get; set; }

		[JsonProperty("HasID")]
		public bool HasID { get; set; }

		[JsonProperty("HasContainer")]
		public bool HasContainer { get; set; }

		[JsonProperty("HasGPS")]
		public bool HasGPS { get; set; }

		[JsonProperty("StatusPhotoTakenOn")]
		public DateTime? StatusPhotoTakenOn { get; set; }

		[JsonProperty("StatusSignedBy")]
		public string StatusSignedBy { get; set; }

		[JsonProperty("StatusIDCheckedBy")]
		public string StatusIDCheckedBy { get; set; }

		[JsonProperty("StatusEmptyContainerPackages")]
		public int? StatusEmptyContainerPackages { get; set; }

		[JsonProperty("StatusFullContainerPackages")]
		public int? StatusFullContainerPackages { get; set; }

		[JsonProperty("StatusGPSLatitude")]
		public double? StatusGPSLatitude { get; set; }

		[JsonProperty("StatusGPSLongitude")]
		public double? StatusGPSLongitude { get; set; }

		[JsonProperty("StatusScannedFirstName")]
		public string StatusScannedFirstName { get; set; }

		[JsonProperty("StatusScannedLastName")]
		public string StatusScannedLastName { get; set; }

		[JsonProperty("StatusScannedDateOfBirth")]
		public DateTime? StatusScannedDateOfBirth { get; set; }

		[JsonProperty("StatusScannedAddress")]
		public string StatusScannedAddress { get; set; }

		#endregion

		#region Derrived Values

		[JsonIgnore, Ignore]
		public TimeSpan StopDuration
		{
			get
			{
				// Dispatched orders time the collection stop, and every other status times the
				// delivery stop. A start of 10:00 with an end of 10:25 gives 00:25:00. A start
				// with no end gives the time elapsed against UTC now, so starts are taken as UTC.
				// An end not after the start, a future open start or no start gives zero.
				switch (Status)
				{
					case StatusBase.Dispatched:

						if (CollectionDurationStart.HasValue && CollectionDurationEnd.HasValue && CollectionDurationStart.GetValueOrDefault() < CollectionDurationEnd.GetValueOrDefault())
							return CollectionDurationEnd.Value - CollectionDurationStart.Value;

						else if (CollectionDurationStart.HasValue && !CollectionDurationEnd.HasValue && CollectionDurationStart.Value < DateTime.UtcNow)
							return DateTime.UtcNow - CollectionDurationStart.Value;

						break;

					default:

						if (DeliveryDurationStart.HasValue && DeliveryDurationEnd.HasValue && DeliveryDurationStart.GetValueOrDefault() < DeliveryDurationEnd.GetValueOrDefault())
							return DeliveryDurationEnd.Value - DeliveryDurationStart.Value;

						else if (DeliveryDurationStart.HasValue && !DeliveryDurationEnd.HasValue && DeliveryDurationStart.Value < DateTime.UtcNow)
							return DateTime.UtcNow - DeliveryDurationStart.Value;

						break;
				}

				return TimeSpan.Zero;
			}
		}

		/// <summary>
		/// hh is the hours component only, so whole days are dropped: 26 hours shows as 02:00:00.
		/// </summary>
		[JsonIgnore, Ignore]
		public string StopDurationText => StopDuration.ToString(@"hh\:mm\:ss");

		/// <summary>
		/// Delivery stops sort by DriverSortOrderDelivery, and every other stop type, including
		/// None, sorts by DriverSortOrder. The wrappers never return null, so GetValueOrDefault
		/// only unwraps the value.
		/// </summary>
		[JsonIgnore, Ignore]
		public int SortIndex => (StopType == RouteStopType.Delivery) ? DriverSortOrderDelivery.GetValueOrDefault() : DriverSortOrder.GetValueOrDefault();

		/// <summary>
		/// Reading this triggers the lazy PriceSet load, and a missing price set gives the
		/// placeholder.
		/// </summary>
		[JsonIgnore, Ignore]
		public string ServiceLevel => (PriceSet != null) ? PriceSet.Urgency : "Not Available";

		[JsonIgnore, Ignore]
		public string StatusText
		{
			get
			{
				// Only Dispatched and AssignedInRoute have text. Any other status gives an empty
				// string, which None rows then show as their image text.
				switch (Status)
				{
					case StatusBase.Dispatched:
						return "Submitted";

					case StatusBase.AssignedInRoute:
						return "In Transit";

					default:
						return string.Empty;
				}
			}
		}

		[JsonIgnore, Ignore]
		public string CustomerName => (Customer != null) ? Customer.Name : "Not Available";

		[JsonIgnore, Ignore]
		public string CollectionName => (CollectionLocation != null) ? CollectionLocation.Company : "Not Available";

		/// <summary>
		/// This is null when the location did not load, whereas CollectionName falls back to a
		/// placeholder.
		/// </summary>
		[JsonIgnore, Ignore]
		public string CollectionAddress1 => CollectionLocation?.Address1;

		[JsonIgnore, Ignore]
		public string CollectionLocalityText => CollectionLocation?.Locality;

		/// <summary>
		/// Reads the field, which holds a UTC time, and converts it to local time before
		/// FormatDateTime labels it.
		/// </summary>
		[JsonIgnore, Ignore]
		public string CollectionDueDateText => (_TimeReadyBy != null) ? FormatDateTime(_TimeReadyBy.Value.ToLocalTime()) : "Not Available";

		[JsonIgnore, Ignore]
		public string DeliveryName => (DeliveryLocation != null) ? DeliveryLocation.Company : "Not Available";

		[JsonIgnore, Ignore]
		public string DeliveryAddress1 => DeliveryLocation?.Address1;

		[JsonIgnore, Ignore]
		public string DeliveryLocalityText => DeliveryLocation?.Locality;

		[JsonIgnore, Ignore]
		public string DeliveryDueDateText => (_TimeDueBy != null) ? FormatDateTime(_TimeDueBy.Value.ToLocalTime()) : "Not Available";

		[JsonIgnore, Ignore]
		public bool IsSelected
		{
			get => _IsSelected;
			set
			{
				if (_IsSelected != value)
				{
					_IsSelected = value;

					OnPropertyChanged(nameof(IsSelected));
					OnPropertyChanged(nameof(DataTemplateBackgroundColor));
				}
			}
		}

		/// <summary>
		/// Indicate if the record is user's or is available to be assigned (unassigned) to any driver
		/// </summary>
		[JsonIgnore, Ignore]
		public bool IsUnassigned => CurrentAssignedDriverID == Guid.Empty;

		/// <summary>
		/// Indicate if the record belong to current user 
		/// </summary>
		[JsonIgnore, Ignore]
		public bool IsAssignedToUser => CurrentAssignedDriverID == App.User?.ID;

		[JsonIgnore, Ignore]
		public bool IsStatusValid => (Status == StatusBase.Dispatched || Status == StatusBase.AssignedInRoute);

		/// <summary>
		/// Both due checks compare the stored times with UTC now.
		/// </summary>
		[JsonIgnore, Ignore]
		public bool IsCollectionOverdue => (_TimeReadyBy != null && _TimeReadyBy.Value < DateTime.UtcNow);

		/// <summary>
		/// "Approaching" means due within 30 minutes and stays true once overdue, so callers test
		/// overdue first. For example, a time 20 minutes ahead is approaching, while one 5 minutes
		/// past is both overdue and approaching.
		/// </summary>
		[JsonIgnore, Ignore]
		public bool IsCollectionDueDateApproaching => (_TimeReadyBy != null && _TimeReadyBy.Value < DateTime.UtcNow.Add(TimeSpan.FromMinutes(30)));

		[JsonIgnore, Ignore]
		public bool IsDeliveryOverdue => (_TimeDueBy != null && _TimeDueBy.Value < DateTime.UtcNow);

		[JsonIgnore, Ignore]
		public bool IsDeliveryDueDateApproaching => (_TimeDueBy != null && _TimeDueBy.Value < DateTime.UtcNow.Add(TimeSpan.FromMinutes(30)));

		[JsonIgnore, Ignore]
		public bool IsDueToday
		{
			get
			{
				/// Display this order since it has same date in both its scheduled collection and delivery range

				if(IsUnassigned && IsStatusValid)
				{
					// An unassigned order still in Dispatched or AssignedInRoute takes this branch
					// whatever its StopType. Both its collection window and its delivery window
					// must overlap today, counted in local time from midnight to one millisecond
					// before the next midnight. Any missing bound counts as due. A ready window
					// from yesterday 16:00 to today 09:00 overlaps, while one ending yesterday
					// does not.
					if ((EarliestTimeReadyBy == null || TimeReadyBy == null || EarliestTimeDueBy == null || TimeDueBy == null))
						return true;
					else
						return
							(DateTime.Today <= TimeReadyBy.Value.ToLocalTime() && EarliestTimeReadyBy.Value.ToLocalTime() <= DateTime.Today.AddDays(1).AddMilliseconds(-1)) &&
							(DateTime.Today <= TimeDueBy.Value.ToLocalTime() && EarliestTimeDueBy.Value.ToLocalTime() <= DateTime.Today.AddDays(1).AddMilliseconds(-1));
				}
				else if((Status == StatusBase.Dispatched && StopType == RouteStopType.None) ^ (App.DisplayStops && StopType == RouteStopType.Collection))
				{
					// This branch is reached by a Dispatched order shown whole, or by a collection
					// stop of any status while App.DisplayStops is on. The two sides need
					// different StopType values, so at most one holds and the XOR acts as an OR.
					// Only the collection window is then tested.
					if (EarliestTimeReadyBy == null || TimeReadyBy == null)
						return true;
					else
						return DateTime.Today <= TimeReadyBy.Value.ToLocalTime() && EarliestTimeReadyBy.Value.ToLocalTime() <= DateTime.Today.AddDays(1).AddMilliseconds(-1);
				}
				else if ((Status == StatusBase.AssignedInRoute && StopType == RouteStopType.None) ^ (App.DisplayStops && StopType == RouteStopType.Delivery))
				{
					// This is the delivery counterpart: an AssignedInRoute order shown whole, or a
					// delivery stop while App.DisplayStops is on. Only the delivery window is
					// tested, and every other case falls through to false.
					if (EarliestTimeDueBy == null || TimeDueBy == null)
						return true;
					else
						return DateTime.Today <= TimeDueBy.Value.ToLocalTime() && EarliestTimeDueBy.Value.ToLocalTime() <= DateTime.Today.AddDays(1).AddMilliseconds(-1);
				}
				else
					return false;
			}
		}

		[JsonIgnore, Ignore]
		public string RouteStopDueDate
		{
			get
			{
				switch (StopType)
				{
					case RouteStopType.Collection:
						return CollectionDueDateText;

					case RouteStopType.Delivery:
						return DeliveryDueDateText;

					default:
						return string.Empty;
				}
			}
		}

		[JsonIgnore, Ignore]
		public string RouteStopLocationName
		{
			get
			{
				switch (StopType)
				{
					case RouteStopType.Collection:
						return CollectionName;

					case RouteStopType.Delivery:
						return DeliveryName;

					default:
						return string.Empty;
				}
			}
		}

		[JsonIgnore, Ignore]
		public string RouteStopLocationAddress
		{
			get
			{
				switch (StopType)
				{
					case RouteStopType.Collection:
						// Gives null when the location did not load, rather than the placeholder
						// that the name uses.
						return CollectionLocation?.ToShortAddressString();

					case RouteStopType.Delivery:
						return DeliveryLocation?.ToShortAddressString();

					default:
						return string.Empty;
				}
			}
		}

		#region Data Template

		[JsonIgnore, Ignore]
		public string DataTemplateImageText
		{
			get
			{
				switch (StopType)
				{
					case RouteStopType.Collection:
						return "Collect";

					case RouteStopType.Delivery:
						return "Deliver";

					default:
						return StatusText;
				}
			}
		}

		[JsonIgnore, Ignore]
		public string MarkAsSwipeItemTemplateText
		{
			get
			{
				switch (Status)
				{
					case StatusBase.Dispatched:
						return "Collect";

					case StatusBase.AssignedInRoute:
						return "Deliver";

					default:
						return "Unknown";
				}
			}
		}

		[JsonIgnore, Ignore]
		public ImageSource DataTemplateImageSource
		{
			get
			{
				switch (StopType)
				{
					case RouteStopType.Collection:
						return App.MainViewModel.CollectionImageSource;

					case RouteStopType.Delivery:
						return App.MainViewModel.DeliveryImageSource;

					default:

						// Stop rows get a fixed collection or delivery image. Other rows pick an
						// image by whether the current user holds the order. AssignedInRoute gets
						// the in-transit image, and every other status gets the submitted image.
						if (IsAssignedToUser)

							return (Status == StatusBase.AssignedInRoute) ?
									App.MainViewModel.InTransitUserImageSource :
									App.MainViewModel.SubmittedUserImageSource;
						else

							return (Status == StatusBase.AssignedInRoute) ?
									App.MainViewModel.InTransitUnassignedImageSource :
									App.MainViewModel.SubmittedUnassignedImageSource;
				}
			}
		}

		[JsonIgnore, Ignore]
		public ImageSource NavigationSwipeItemTemplateImage => App.MainViewModel.OrderListSwipeNavigationIcon;

		[JsonIgnore, Ignore]
		public Color DataTemplateImageTextColor
		{
			get
			{
				switch (StopType)
				{
					case RouteStopType.Collection:
						return App.Colors.CollectionBlue;

					case RouteStopType.Delivery:
						return App.Colors.DeliveryOrange;

					default:
						return App.Font.Colors.Gray;
				}
			}
		}

		[JsonIgnore, Ignore]
		public Color DataTemplateCollectionDueDateTextColor
		{
			get
			{
				// The collection date is colored only while Dispatched and is gray afterwards.
				// With TimeReadyBy 5 minutes past the color is red, 20 minutes ahead orange, 45
				// minutes ahead black, and with no time light gray.
				if (Status == StatusBase.Dispatched)
				{
					if (IsCollectionOverdue)
						return App.Font.Colors.VibrantRed;
					else if (IsCollectionDueDateApproaching)
						return App.Font.Colors.VibrantOrange;
					else if (_TimeReadyBy != null)
						return App.Font.Colors.Black;
					else
						return App.Font.Colors.LightGray;
				}
				else
					return App.Font.Colors.Gray;
			}
		}

		[JsonIgnore, Ignore]
		public Color DataTemplateDeliveryDueDateTextColor
		{
			get
			{
				// Uses the same thresholds as the collection color, but without any status check.
				if (IsDeliveryOverdue)
					return App.Font.Colors.VibrantRed;
				else if (IsDeliveryDueDateApproaching)
					return App.Font.Colors.VibrantOrange;
				else if (_TimeDueBy != null)
					return App.Font.Colors.Black;
				else
					return App.Font.Colors.LightGray;
			}
		}

		[JsonIgnore, Ignore]
		public Color DataTemplateRouteStopDueDateTextColor
		{
			get
			{
				switch (StopType)
				{
					case RouteStopType.Collection:
						return DataTemplateCollectionDueDateTextColor;

					case RouteStopType.Delivery:
						return DataTemplateDeliveryDueDateTextColor;

					default:
						return App.Font.Colors.Black;
				}
			}
		}

		[JsonIgnore, Ignore]
		public FontAttributes DataTemplateHeaderFontAttributes
		{
			get
			{
				// The header is bold only for unread orders that belong to the current user. When
				// App.User is null, IsAssignedToUser is false.
				if (!Viewed && IsAssignedToUser)
					return FontAttributes.Bold;
				else
					return FontAttributes.None;
			}
		}

		[JsonIgnore, Ignore]
		public Color DataTemplateIndicatorColor
		{
			get
			{
				// The checks run in priority order: delivery overdue gives red, delivery within 30
				// minutes orange, collection overdue yellow, otherwise light gray. A collection
				// that is only approaching gives no color. The order matters because "approaching"
				// also holds once overdue.
				if (IsDeliveryOverdue)
					return App.Colors.Red;
				else if (IsDeliveryDueDateApproaching)
					return App.Colors.Orange;
				else if (IsCollectionOverdue)
					return App.Colors.Yellow;
				else
					return App.Colors.LightGray;
			}
		}

		[JsonIgnore, Ignore]
		public Color DataTemplateBackgroundColor
		{
			get
			{
				// Selection takes precedence over the unread background.
				if (_IsSelected)
					return App.Colors.List.ItemSelectedColor;
				else if (!_IsSelected && !_Viewed && IsAssignedToUser)
					return App.Colors.List.ItemUnreadColor;
				else
					return App.Colors.List.ItemColor;
			}
		}

		[JsonIgnore, Ignore]
		public Color MarkAsSwipeItemTemplateBackgroundColor
		{
			get
			{
				switch (Status)
				{
					case StatusBase.Dispatched:
						return App.Colors.CollectionBlue;

					case StatusBase.AssignedInRoute:
						return App.Colors.DeliveryOrange;

					default:
						// Any other status shares the Dispatched blue.
						return App.Colors.CollectionBlue;
				}
			}
		}

		#endregion

		#endregion

		/// <summary>
		/// Pairs the same two values that Equals compares, so each row gets a distinct key.
		/// </summary>
		public KeyValuePair<Guid, RouteStopType> ToKeyValuePair() => new KeyValuePair<Guid, RouteStopType>(ID, StopType);

		/// <summary>
		/// The collection stop and delivery stop of one order compare unequal, and a null argument
		/// gives false.
		/// </summary>
		public bool Equals(Order other) => this != null && other != null && ID == other.ID && StopType == other.StopType;

		public bool Equals(Order x, Order y) => (x != null && y != null) && x.ID == y.ID && x.StopType == y.StopType;

		public int GetHashCode(Order obj) => GetHashCode();

		public static string GetSQLSearchClause(string searchQuery)
		{
			if (searchQuery != null)
			{
				// Each single quote is doubled so SQL reads it as a literal quote inside the
				// string: O'Neil becomes O''Neil.
				searchQuery = searchQuery.Replace("'", "''");
				var SQLSearchClause = " LIKE '%" + searchQuery + "%'";

				// For "AB" the result is " TrackingNumber LIKE '%AB%' OR PurchaseOrderNumber LIKE
				// '%AB%' OR OutgoingTrackingNumber LIKE '%AB%' OR IncomingTrackingNumber LIKE
				// '%AB%' OR ReferenceNumber LIKE '%AB%' ". The spaces at both ends let callers
				// join it to other SQL. Column names come from nameof, so they follow the property
				// names. An empty query gives LIKE '%%', which matches any non-null value, and a
				// null query returns an empty string.
				var builder = new StringBuilder(" ");
				builder.Append(nameof(TrackingNumber)).Append(SQLSearchClause).Append(" OR ");
				builder.Append(nameof(PurchaseOrderNumber)).Append(SQLSearchClause).Append(" OR ");
				builder.Append(nameof(OutgoingTrackingNumber)).Append(SQLSearchClause).Append(" OR ");
				builder.Append(nameof(IncomingTrackingNumber)).Append(SQLSearchClause).Append(" OR ");
				builder.Append(nameof(ReferenceNumber)).Append(SQLSearchClause);
				builder.Append(' ');

				return builder.ToString();
			}
			else
				return string.Empty;
		}

		/// <summary>
		/// SortIndex 7, tracking ABC123, a Delivery stop and SyncVersion 42 give "[0007] 'ABC123'
		/// (Delivery) &lt;42&gt;".
		/// </summary>
		public override string ToString() => $"[{SortIndex.ToString().PadLeft(4, '0')}] '{TrackingNumber}' ({StopType}) <{SyncVersion}>";

		#region Subclasses

		public enum PaymentMethod
		{
			Cash,
			Check,
			Card
		}

		#endregion
	}
}
