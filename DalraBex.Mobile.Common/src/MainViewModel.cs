/*
 * Backs the main order screens of a Xamarin.Forms app. It holds three order lists (assigned stops,
 * assigned orders and unassigned orders), plus the multi-select state, availability and sync
 * status text, map pins and toolbar commands, and it raises property-change notifications so bound
 * views redraw. The Refresh methods load the lists from App.Database, either in full or
 * incrementally by sync version, and the Request methods start those loads on thread-pool tasks,
 * with _allowRefresh and _refreshPending serialising full refreshes. The handlers for the app,
 * sync, connectivity and login events subscribed in the constructor only re-raise notifications.
 * Commands are built in property initializers and reach the view model through App.MainViewModel;
 * selection and stop-duration changes are applied on the main thread.
 */
using DevExpress.XamarinForms.CollectionView;
using DevExpress.XamarinForms.Editors;
using DevExpress.XamarinForms.Navigation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using DalraBex.Mobile.Common.Logging;
using Plugin.StoreReview;
using SignaturePad.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;
using static DalraBex.Mobile.Common.DataSource;
using static DalraBex.Mobile.Common.SyncManager;

namespace DalraBex.Mobile.Common
{
   /// <summary>
   /// The view model behind the main order screens. The commands below act on App.MainViewModel, so
   /// they affect this instance only when it is the one App holds.
   /// </summary>
   [XamlCompilation(XamlCompilationOptions.Compile)]
   public class MainViewModel : BaseViewModel
   {
      #region Private Members

      /// <summary>
      /// One busy flag per list. Each Refresh method sets its own flag, and IsRefreshingOrders ORs
      /// all three to drive the "Loading orders..." empty texts.
      /// </summary>
      private bool _IsRefreshingUserOrders = false;
      private bool _IsRefreshingUserStops = false;
      private bool _IsRefreshingUnassignedOrders = false;
      /// <summary>
      /// _allowRefresh is false for the whole of a RefreshListDataAsync run. _refreshPending
      /// records that a full-refresh request arrived during that time, so exactly one more run
      /// follows it.
      /// </summary>
      private bool _allowRefresh = true;
      private bool _refreshPending = false;
      private bool _IsRefreshing = false;
      private bool _IsImageAttached = false;
      private bool _IsSignatureCollected = false;
      private bool _IsSelecting = false;
      private bool _IsSearching = false;
      private bool _IsStopDurationActive = false;
      private bool _IsUpdatingAvailability = false;
      /// <summary>
      /// The driver map is the starting view, so multi-select and search start out unavailable
      /// until the list view is shown.
      /// </summary>
      private bool _IsViewingDriverMap = true;
      private bool _LastSyncSuccessful = true;

      /// <summary>
      /// Each list starts empty with the filter that is current at construction. The Refresh
      /// methods later replace these with loaded DataSource instances through the property setters.
      /// </summary>
      private DataSource _UserStops = new DataSource(OrderContext.AssignedStop, App.CurrentOrderFilter);
      private DataSource _UserOrders = new DataSource(OrderContext.Assigned, App.CurrentOrderFilter);
      private DataSource _UnassignedOrders = new DataSource(OrderContext.Unassigned, App.CurrentOrderFilter);
      /// <summary>
      /// Holds the orders picked in multi-select mode. SelectOrder keeps at most one entry per
      /// order ID.
      /// </summary>
      private List<Order> _SelectedOrders = new List<Order>();

      #endregion Private Members

      #region Constructors

      /// <summary>
      /// Hooks the app, sync, connectivity and login events. Each handler only re-raises property
      /// notifications, and the finalizer detaches the same handlers.
      /// </summary>
      public MainViewModel()
      {
         // Subscribe to events:
         App.LocationAvailabilityChanged += OnLocationAvailabilityChanged;
         App.LocationServiceStarted += OnServiceStateChanged;
         App.LocationServiceStopped += OnServiceStateChanged;
         App.SettingChanged += OnAppSettingChanged;
         App.SyncServiceStarted += OnServiceStateChanged;
         App.SyncServiceStopped += OnServiceStateChanged;
         App.SyncManager.SyncStarted += OnSyncStarted;
         App.SyncManager.SyncCompleted += OnSyncCompleted;
         Connectivity.ConnectivityChanged += OnConnectivityChanged;
         Login.LoggedIn += OnLoggedIn;
         Login.LoggedOut += OnLoggedOut;
      }

      #endregion Constructors

      #region Public Properties

      /// <summary>
      /// Filter and scan stay available on both the map and the list view, while multi-select and
      /// search are offered only on the list.
      /// </summary>
      public bool AllowToolbarFilter => true;

      public bool AllowToolbarMultiSelect => !IsViewingDriverMap;

      public bool AllowToolbarScan => true;

      public bool AllowToolbarSearch => !IsViewingDriverMap;

      /// <summary>
      /// Maps an order ID to the stop type whose on-site time is being measured.
      /// StartTrackingStopDurationAsync adds entries and StopTrackingStopDurationAsync drains them.
      /// </summary>
      public Dictionary<Guid, Order.RouteStopType> ActiveStopDurationOrders { get; } = new Dictionary<Guid, Order.RouteStopType>();

      public DataTemplate UnassignedOrderDataTemplate { get; } = new DataTemplate(typeof(OrderDataTemplate));

      public DataTemplate UserOrderListDataTemplate { get; } = new DataTemplate(typeof(OrderDataTemplate));

      public DataTemplate UserStopDataTemplate { get; } = new DataTemplate(typeof(RouteStopDataTemplate));

      /// <summary>
      /// These image sources are built from file names through ImageSource's implicit string
      /// conversion, and several statuses share the same "collect" or "deliver" image.
      /// </summary>
      public ImageSource CollectionImageSource { get; } = "collect";

      public ImageSource DeliveryImageSource { get; } = "deliver";

      public ImageSource InTransitUnassignedImageSource { get; } = "deliver";

      public ImageSource InTransitUserImageSource { get; } = "deliver";

      public ImageSource ScanToolbarIconImageSource { get; } = "barcode";

      public ImageSource SubmittedUnassignedImageSource { get; } = "collect";

      public ImageSource SubmittedUserImageSource { get; } = "collect";

      /// <summary>
      /// True while any of the three lists is loading.
      /// </summary>
      public bool IsRefreshingOrders => _IsRefreshingUserOrders || _IsRefreshingUserStops || _IsRefreshingUnassignedOrders;

      /// <summary>
      /// Every Show* action flag is false outside multi-select mode. Inside it, the selection's own
      /// Allow* checks decide each action, and a null selection counts as not allowed.
      /// </summary>
      public bool ShowAccept => IsSelecting && SelectedOrders?.AllowAccept() == true;

      public bool ShowActions => ShowReassignment || ShowTransfer || ShowMarkAs;

      public bool ShowMarkAs => IsSelecting && (SelectedOrders?.AllowMarkAsCollected() == true || SelectedOrders?.AllowMarkAsDelivered() == true);

      /// <summary>
      /// ShowNoAction is the exact complement of ShowActions, so the action bar shows either some
      /// actions or NoActionText.
      /// </summary>
      public bool ShowNoAction => !ShowReassignment && !ShowTransfer && !ShowMarkAs;

      public bool ShowReassignment => IsSelecting && SelectedOrders?.AllowReassignment() == true;

      public bool ShowReject => IsSelecting && SelectedOrders?.AllowReject() == true;

      public bool ShowStatus => !IsSelecting;

      public bool ShowSearchBar => IsSearching && !IsViewingDriverMap;

      public bool ShowTransfer => IsSelecting && SelectedOrders?.AllowTransfer() == true;

      /// <summary>
      /// The displayed emptiness and counts use CountDistinct, while the Refresh methods use Count
      /// to choose between a full and an incremental load.
      /// </summary>
      public bool UnassignedOrderListEmpty => _UnassignedOrders == null || (_UnassignedOrders?.CountDistinct ?? 0) == 0;

      /// <summary>
      /// Stops mode and orders mode share one "My Orders" tab, so App.DisplayStops picks which list
      /// feeds its count and empty state.
      /// </summary>
      public bool UserOrderListEmpty =>
         App.DisplayStops
         ? (_UserStops == null || (_UserStops?.CountDistinct ?? 0) == 0)
         : (_UserOrders == null || (_UserOrders?.CountDistinct ?? 0) == 0);

      public int UnassignedOrderListCount => (_UnassignedOrders?.CountDistinct ?? 0);

      public int UserOrderListCount =>
         App.DisplayStops
         ? (_UserStops?.CountDistinct ?? 0)
         : (_UserOrders?.CountDistinct ?? 0);

      /// <summary>
      /// The highest SyncVersion in the list is handed to App.Database.GetOrdersAsync on an
      /// incremental refresh, with null orders counted as 0. For versions 12 and 15 plus a null
      /// entry it gives 15, and an empty list gives 0.
      /// </summary>
      public long UnassignedOrderListSyncVersion => (UnassignedOrders?.Count ?? 0) > 0 ? UnassignedOrders.Max(x => x?.SyncVersion ?? 0) : 0;

      /// <summary>
      /// In stops mode this reads UserStops. RefreshUserOrdersList takes its incremental path only
      /// when DisplayStops is false, so there it always reads UserOrders.
      /// </summary>
      public long UserOrderListSyncVersion =>
         App.DisplayStops
         ? (UserStops?.Count ?? 0) > 0 ? UserStops.Max(x => x?.SyncVersion ?? 0) : 0
         : (UserOrders?.Count ?? 0) > 0 ? UserOrders.Max(x => x?.SyncVersion ?? 0) : 0;

      /// <summary>
      /// Picks the icon for the chosen navigation app. With none of the three chosen, iOS shows the
      /// Apple Maps icon and other platforms a generic map icon.
      /// </summary>
      public ImageSource NavigationProviderIcon
      {
         get
         {
            switch (App.NavigationProvider)
            {
               case App.NavigationApi.AppleMaps:
                  return "mapapple";

               case App.NavigationApi.GoogleMaps:
                  return "mapgoogle";

               case App.NavigationApi.Waze:
                  return "mapwaze";

               default:
                  return Device.RuntimePlatform == Device.iOS ? "mapapple" : "map";
            }
         }
      }

      /// <summary>
      /// Same choice as NavigationProviderIcon but with white variants for the swipe action; the
      /// non-iOS fallback is a map-with-pin image.
      /// </summary>
      public ImageSource OrderListSwipeNavigationIcon
      {
         get
         {
            switch (App.NavigationProvider)
            {
               case App.NavigationApi.AppleMaps:
                  return "mapapplewhite";

               case App.NavigationApi.GoogleMaps:
                  return "mapgooglewhite";

               case App.NavigationApi.Waze:
                  return "mapwazewhite";

               default:
                  return Device.RuntimePlatform == Device.iOS ? "mapapplewhite" : "mapwithpinwhite";
            }
         }
      }

      /// <summary>
      /// Reads "Updating..." while an availability update is in flight. With no user loaded it
      /// reads OFFLINE.
      /// </summary>
      public string AvailabilityStatusText => IsUpdatingAvailability
         ? "Updating..."
         : App.User?.IsAvailable ?? false
            ? "Status: ONLINE"
            : "Status: OFFLINE";

      public string AvailabilityToggleText => App.User?.IsAvailable ?? false
         ? "Go Offline"
         : "Go Online";

      /// <summary>
      /// Built fresh on every read as five spans: two bold labels, each followed by an italic ON,
      /// OFF or "-" value, with a bold separator between the pairs. The font size is 11 scaled by
      /// App.TextScalingFactor, so a factor of 1.5 gives 16.5.
      /// </summary>
      public FormattedString BackgroundServiceStatusText
      {
         get
         {
            var fontSize = 11.0 * App.TextScalingFactor;
            var fs = new FormattedString();
            fs.Spans.Add(new Span() { Text = $"Location tracking ", FontSize = fontSize, FontAttributes = FontAttributes.Bold });
            // Location shows ON only when the user is available and either the always or the
            // when-in-use location permission is held. Both permission checks are read
            // synchronously through Result.
            fs.Spans.Add(new Span() { Text = IsUpdatingAvailability ? "-" : (App.User?.IsAvailable ?? false) && (App.HasPermission<Permissions.LocationAlways>().Result || App.HasPermission<Permissions.LocationWhenInUse>().Result) ? "ON" : "OFF", FontSize = fontSize, FontAttributes = FontAttributes.Italic });
            fs.Spans.Add(new Span() { Text = $" / ", FontSize = fontSize, FontAttributes = FontAttributes.Bold });
            fs.Spans.Add(new Span() { Text = $"Data sync ", FontSize = fontSize, FontAttributes = FontAttributes.Bold });
            // Data sync shows ON only when the user is available and the last sync succeeded.
            fs.Spans.Add(new Span() { Text = IsUpdatingAvailability ? "-" : (App.User?.IsAvailable ?? false) && LastSyncSuccessful ? "ON" : "OFF", FontSize = fontSize, FontAttributes = FontAttributes.Italic });

            return fs;
         }
      }

      /// <summary>
      /// When the selection allows both actions, "Mark as Delivered" wins over "Mark as Collected".
      /// </summary>
      public string MarkAsActionText => IsSelecting
         ? SelectedOrders?.AllowMarkAsDelivered() == true ? "Mark as Delivered" : "Mark as Collected"
         : string.Empty;

      /// <summary>
      /// Any selection that does not allow accepting gets the reject label.
      /// </summary>
      public string ReassignmentActionText => IsSelecting
         ? SelectedOrders?.AllowAccept() == true ? "Accept Assignments" : "Reject Assignments"
         : string.Empty;

      /// <summary>
      /// A null selection falls back to the accept image.
      /// </summary>
      public ImageSource ReassignmentActionImageSource => SelectedOrders?.AllowAccept() ?? true ? "accept" : "unaccept";

      /// <summary>
      /// Uses the singular form only for a count of exactly one: 1 gives "1 order selected", while
      /// 0 and 3 give "0 orders selected" and "3 orders selected".
      /// </summary>
      public string SelectedOrdersCountText => _SelectedOrders?.Count == 1 ? $"{_SelectedOrders.Count} order selected" : $"{_SelectedOrders.Count} orders selected";

      public ImageSource SearchToolbarIconImageSource => IsSearching ? "searchactive" : "search";

      public ImageSource SelectToolbarIconImageSource => IsSelecting ? "multiselectactive" : "multiselect";

      public string NoActionText
      {
         get
         {
            if (SelectedOrders.Count == 0)
            {
               return $"No orders selected.";
            }
            else
            {
               return $"No actions can be performed on the selected orders.";
            }
         }
      }

      public string SignatureRequirementText => _IsSignatureCollected
                     ? "Signature captured!"
                     : $"A signature is requested at this location.";

      /// <summary>
      /// While syncing, this reads "Reconnecting..." when offline and "Synchronizing..." otherwise.
      /// When idle and online, it reports a failure only if the last sync failed and the last POST
      /// response was unsuccessful; for example, a 500 response gives "Update failed (Error Code
      /// 500)".
      /// </summary>
      public string SynchronizingText
      {
         get
         {
            if (IsSynchronizing)
            {
               if (!App.IsNetworkAvailable)
               {
                  return "Reconnecting...";
               }
               else
               {
                  return "Synchronizing...";
               }
            }
            else
            {
               if (!App.IsNetworkAvailable)
               {
                  return "No internet connection";
               }
               else
               {
                  // A failed sync with no unsuccessful LastPostResponse on record still reads
                  // "Update complete".
                  if (!LastSyncSuccessful && RestService.LastPostResponse?.IsSuccessStatusCode == false)
                  {
                     return $"Update failed (Error Code {(int)RestService.LastPostResponse.StatusCode})";
                  }
                  else
                  {
                     return "Update complete";
                  }
               }
            }
         }
      }

      /// <summary>
      /// Tab titles add the count only when it is above zero, as in "Unassigned: 4"; otherwise they
      /// show the bare label.
      /// </summary>
      public string UnassignedOrderListTabTitleCount => UnassignedOrderListCount > 0
         ? $"Unassigned: {UnassignedOrderListCount}"
         : "Unassigned";

      public string UserOrderListTabTitleCount => UserOrderListCount > 0
         ? $"My Orders: {UserOrderListCount}"
         : "My Orders";

      /// <summary>
      /// A loading list, a sync or a rebuild shows the loading text. Otherwise the wording depends
      /// on the active filter.
      /// </summary>
      public string UnassignedOrderListEmptyText
      {
         get
         {
            if (IsRefreshingOrders || IsSynchronizing || IsRebuilding)
            {
               return "Loading orders...";
            }
            else
            {
               switch (App.CurrentOrderFilter)
               {
                  case OrderFilter.TimeWindowInterceptToday:
                     return "No orders found for today";

                  default:
                     return "No orders found";
               }
            }
         }
      }

      public string UserOrderListEmptyText
      {
         get
         {
            if (IsRefreshingOrders || IsSynchronizing || IsRebuilding)
            {
               return "Loading orders...";
            }
            else
            {
               switch (App.CurrentOrderFilter)
               {
                  case OrderFilter.TimeWindowInterceptToday:
                     return "No orders found for today";

                  case OrderFilter.UserAssignedNotViewed:
                     return "No unread orders found";

                  default:
                     return "No orders found";
               }
            }
         }
      }

      /// <summary>
      /// Yellow goes with "Go Offline" when the user is available and green with "Go Online"
      /// otherwise, both mapped through the theme.
      /// </summary>
      public Color AvailabilityToggleColor => App.User?.IsAvailable ?? false
         ? App.Colors.Yellow.ToThemeBackColor()
         : App.Colors.Green.ToThemeBackColor();

      public Color AvailabilityToggleTextColor => App.Font.Colors.Black.ToThemeFontColor();

      /// <summary>
      /// The status colour is gray while an update runs, then green for available and yellow
      /// otherwise.
      /// </summary>
      public Color AvailabilityColor => IsUpdatingAvailability
         ? App.Colors.BaseLightGray
         : App.User?.IsAvailable ?? false
            ? App.Colors.Green
            : App.Colors.Yellow;

      public Color SignatureRequirementColor => _IsSignatureCollected
                     ? App.Font.Colors.Green
                     : App.Font.Colors.VibrantRed;

      public Color StopDurationTextColor => IsStopDurationActive
         ? App.Font.Colors.Black
         : App.Font.Colors.Gray;

      /// <summary>
      /// The banner image follows the app's dark or light theme.
      /// </summary>
      public ImageSource BannerImageSource => App.IsDarkTheme ? ImageSource.FromFile("banner_dark") : ImageSource.FromFile("banner");

      /// <summary>
      /// Any filter other than OrderFilter.None shows the active filter icon.
      /// </summary>
      public ImageSource FilterToolbarIconImageSource => App.CurrentOrderFilter == OrderFilter.None ? "filter" : "filteractive";

      /// <summary>
      /// Collects the distinct collection locations of whichever user list is visible, for the map
      /// pins. The list is locked while it is enumerated, and an empty list is returned when no one
      /// is logged in.
      /// </summary>
      public List<Location> UserOrderCollectionLocations
      {
         get
         {
            var locations = new List<Location>();
            var ids = new HashSet<Guid>();
            var orderCollection = App.DisplayStops
                              ? UserStops
                              : UserOrders;

            if (App.IsLoggedIn)
            {
               lock (orderCollection)
               {
                  foreach (var order in orderCollection)
                  {
                     if (order != null)
                     {
                        // Orders already in route are left out of the collection points only; the
                        // delivery walk keeps them.
                        if (order.Status == Order.StatusBase.AssignedInRoute)
                        {
                           continue;
                        }

                        // The order's own filter check runs only when the list has a filter, and
                        // the search match runs only while search mode is on, using the list's
                        // SearchQuery.
                        if (orderCollection.Filter != OrderFilter.None)
                        {
                           if (order.FitsFilter() == false)
                           {
                              continue;
                           }
                        }

                        if (IsSearching)
                        {
                           if (order.FitsSearch(orderCollection.SearchQuery) == false)
                           {
                              continue;
                           }
                        }

                        // Locations are deduplicated by ID, so several orders collected at one
                        // site give a single entry.
                        if (order.CollectionLocation != null && !ids.Contains(order.CollectionLocation.ID))
                        {
                           locations.Add(order.CollectionLocation);
                           ids.Add(order.CollectionLocation.ID);
                        }
                     }
                  }
               }
            }

            return locations;
         }
      }

      /// <summary>
      /// Same walk as UserOrderCollectionLocations but for delivery points, without skipping orders
      /// that are in route.
      /// </summary>
      public List<Location> UserOrderDeliveryLocations
      {
         get
         {
            var locations = new List<Location>();
            var ids = new HashSet<Guid>();
            var orderCollection = App.DisplayStops
                              ? UserStops
                              : UserOrders;

            if (App.IsLoggedIn)
            {
               lock (orderCollection)
               {
                  foreach (var order in orderCollection)
                  {
                     if (order != null)
                     {
                        if (orderCollection.Filter != OrderFilter.None)
                        {
                           if (order.FitsFilter() == false)
                           {
                              continue;
                           }
                        }

                        if (IsSearching)
                        {
                           if (order.FitsSearch(orderCollection.SearchQuery) == false)
                           {
                              continue;
                           }
                        }

                        if (order.DeliveryLocation != null && !ids.Contains(order.DeliveryLocation.ID))
                        {
                           locations.Add(order.DeliveryLocation);
                           ids.Add(order.DeliveryLocation.ID);
                        }
                     }
                  }
               }
            }

            return locations;
         }
      }

      /// <summary>
      /// Pins come from set differences of the two location lists. A location that is only
      /// collected from gets a Collection pin, one that is only delivered to gets a Delivery pin,
      /// and one in both gets a single Hybrid pin. Locations whose coordinates are not valid get no
      /// pin.
      /// </summary>
      public List<Pin> UserOrderMapPins
      {
         get
         {
            var pins = new List<Pin>();

            if (App.IsLoggedIn)
            {
               // Each read of the two location properties rebuilds its list and takes the lock
               // again, so these three lines walk the orders six times. Matching here uses
               // Location equality rather than the ID check used inside each list.
               var collectionLocations = UserOrderCollectionLocations.Except(UserOrderDeliveryLocations);
               var deliveryLocations = UserOrderDeliveryLocations.Except(UserOrderCollectionLocations);
               var hybridLocations = UserOrderCollectionLocations.Intersect(UserOrderDeliveryLocations);

               foreach (var collection in collectionLocations)
               {
                  if (collection?.ToCoordinates().IsValid ?? false)
                     pins.Add(new RouteStopPin(collection, Order.RouteStopType.Collection));
               }
               foreach (var delivery in deliveryLocations)
               {
                  if (delivery?.ToCoordinates().IsValid ?? false)
                     pins.Add(new RouteStopPin(delivery, Order.RouteStopType.Delivery));
               }
               foreach (var hybrid in hybridLocations)
               {
                  if (hybrid?.ToCoordinates().IsValid ?? false)
                     pins.Add(new RouteStopPin(hybrid, Order.RouteStopType.Hybrid));
               }
            }

            return pins;
         }
      }

      /// <summary>
      /// Each of the three busy setters raises both lists' empty texts, because IsRefreshingOrders,
      /// which those texts read, combines all three flags.
      /// </summary>
      public bool IsRefreshingUserOrders
      {
         get => _IsRefreshingUserOrders;
         set
         {
            if (_IsRefreshingUserOrders != value)
            {
               _IsRefreshingUserOrders = value;
               OnPropertyChanged(nameof(IsRefreshingUserOrders));
               OnPropertyChanged(nameof(IsRefreshingOrders));
               OnPropertyChanged(nameof(UnassignedOrderListEmpty));
               OnPropertyChanged(nameof(UnassignedOrderListEmptyText));
               OnPropertyChanged(nameof(UserOrderListEmpty));
               OnPropertyChanged(nameof(UserOrderListEmptyText));
            }
         }
      }

      public bool IsRefreshingUserStops
      {
         get => _IsRefreshingUserStops;
         set
         {
            if (_IsRefreshingUserStops != value)
            {
               _IsRefreshingUserStops = value;
               OnPropertyChanged(nameof(IsRefreshingUserStops));
               OnPropertyChanged(nameof(IsRefreshingOrders));
               OnPropertyChanged(nameof(UnassignedOrderListEmpty));
               OnPropertyChanged(nameof(UnassignedOrderListEmptyText));
               OnPropertyChanged(nameof(UserOrderListEmpty));
               OnPropertyChanged(nameof(UserOrderListEmptyText));
            }
         }
      }

      public bool IsRefreshingUnassignedOrders
      {
         get => _IsRefreshingUnassignedOrders;
         set
         {
            if (_IsRefreshingUnassignedOrders != value)
            {
               _IsRefreshingUnassignedOrders = value;
               OnPropertyChanged(nameof(IsRefreshingUnassignedOrders));
               OnPropertyChanged(nameof(IsRefreshingOrders));
               OnPropertyChanged(nameof(UnassignedOrderListEmpty));
               OnPropertyChanged(nameof(UnassignedOrderListEmptyText));
               OnPropertyChanged(nameof(UserOrderListEmpty));
               OnPropertyChanged(nameof(UserOrderListEmptyText));
            }
         }
      }

      /// <summary>
      /// Gets or sets a flag that determines whether the list view is in a 'refreshing' state displaying a
      /// pull-to-refresh spinner.
      /// </summary>
      public bool IsRefreshing
      {
         get => _IsRefreshing;
         set
         {
            if (_IsRefreshing != value)
            {
               _IsRefreshing = value;
               OnPropertyChanged(nameof(IsRefreshing));
            }
         }
      }

      public bool IsImageAttached
      {
         get => _IsImageAttached;
         set
         {
            if (_IsImageAttached != value)
            {
               _IsImageAttached = value;
               OnPropertyChanged(nameof(IsImageAttached));
            }
         }
      }

      public bool IsSignatureCollected
      {
         get => _IsSignatureCollected;
         set
         {
            if (_IsSignatureCollected != value)
            {
               _IsSignatureCollected = value;
               OnPropertyChanged(nameof(IsSignatureCollected));
               OnPropertyChanged(nameof(SignatureRequirementText));
               OnPropertyChanged(nameof(SignatureRequirementColor));
            }
         }
      }

      /// <summary>
      /// Turning multi-select on or off empties the selection and re-raises every selection-derived
      /// property.
      /// </summary>
      public bool IsSelecting
      {
         get => _IsSelecting;
         set
         {
            if (_IsSelecting != value)
            {
               _IsSelecting = value;
               OnPropertyChanged(nameof(IsSelecting));
               SelectedOrders?.Clear();
               RefreshSelectedState();
            }
         }
      }

      public bool IsSearching
      {
         get => _IsSearching;
         set
         {
            if (_IsSearching != value)
            {
               _IsSearching = value;
               OnPropertyChanged(nameof(IsSearching));
               OnPropertyChanged(nameof(ShowSearchBar));
               OnPropertyChanged(nameof(SearchToolbarIconImageSource));
            }
         }
      }

      public bool IsStopDurationActive
      {
         get => _IsStopDurationActive;
         set
         {
            if (_IsStopDurationActive != value)
            {
               _IsStopDurationActive = value;
               OnPropertyChanged(nameof(IsStopDurationActive));
               OnPropertyChanged(nameof(StopDurationTextColor));
               OnPropertyChanged(nameof(ActiveStopDurationOrders));
            }
         }
      }

      /// <summary>
      /// Also re-evaluates AvailabilityToggleCommand, so the toggle button is disabled while an
      /// update runs.
      /// </summary>
      public bool IsUpdatingAvailability
      {
         get => _IsUpdatingAvailability;
         set
         {
            if (_IsUpdatingAvailability != value)
            {
               _IsUpdatingAvailability = value;
               OnPropertyChanged(nameof(IsUpdatingAvailability));
               OnPropertyChanged(nameof(AvailabilityColor));
               OnPropertyChanged(nameof(AvailabilityStatusText));
               OnPropertyChanged(nameof(BackgroundServiceStatusText));
               OnPropertyChanged(nameof(AvailabilityToggleColor));
               OnPropertyChanged(nameof(AvailabilityToggleText));
               AvailabilityToggleCommand.ChangeCanExecute();
            }
         }
      }

      /// <summary>
      /// Switching between map and list re-raises each toolbar Allow flag and re-evaluates the
      /// matching command, so the toolbar buttons enable or disable with the view.
      /// </summary>
      public bool IsViewingDriverMap
      {
         get => _IsViewingDriverMap;
         set
         {
            if (_IsViewingDriverMap != value)
            {
               _IsViewingDriverMap = value;
               OnPropertyChanged(nameof(IsViewingDriverMap));
               ResetUserOrderMapCommand.ChangeCanExecute();
               OnPropertyChanged(nameof(ShowSearchBar));
               OnPropertyChanged(nameof(AllowToolbarFilter));
               ToolbarFilterCommand.ChangeCanExecute();
               OnPropertyChanged(nameof(AllowToolbarMultiSelect));
               ToolbarMultiSelectCommand.ChangeCanExecute();
               OnPropertyChanged(nameof(AllowToolbarScan));
               ToolbarScanCommand.ChangeCanExecute();
               OnPropertyChanged(nameof(AllowToolbarSearch));
               ToolbarSearchCommand.ChangeCanExecute();
            }
         }
      }

      /// <summary>
      /// Changing this value re-raises the two status texts that read it.
      /// </summary>
      public bool LastSyncSuccessful
      {
         get => _LastSyncSuccessful;
         set
         {
            if (_LastSyncSuccessful != value)
            {
               _LastSyncSuccessful = value;
               OnPropertyChanged(nameof(BackgroundServiceStatusText));
               OnPropertyChanged(nameof(SynchronizingText));
            }
         }
      }

      /// <summary>
      /// Swapping in a new DataSource moves the CountDistinctChanged handler from the old instance
      /// to the new one, so count updates keep arriving. The value must not be null, because the
      /// handler is attached to it.
      /// </summary>
      public DataSource UserStops
      {
         get => _UserStops;
         set
         {
            if (_UserStops != value)
            {
               _UserStops.CountDistinctChanged -= OnUserStopsCountDistinctChanged;
               _UserStops = value;
               _UserStops.CountDistinctChanged += OnUserStopsCountDistinctChanged;
               OnPropertyChanged(nameof(UserStops));
               OnPropertyChanged(nameof(UserOrderListCount));
               OnPropertyChanged(nameof(UserOrderListEmpty));
               OnPropertyChanged(nameof(UserOrderListTabTitleCount));
               OnPropertyChanged(nameof(UserOrderMapPins));
            }
         }
      }

      /// <summary>
      /// Same handler hand-over as UserStops, applied to the plain orders list.
      /// </summary>
      public DataSource UserOrders
      {
         get => _UserOrders;
         set
         {
            if (_UserOrders != value)
            {
               _UserOrders.CountDistinctChanged -= OnUserOrdersCountDistinctChanged;
               _UserOrders = value;
               _UserOrders.CountDistinctChanged += OnUserOrdersCountDistinctChanged;
               OnPropertyChanged(nameof(UserOrders));
               OnPropertyChanged(nameof(UserOrderListCount));
               OnPropertyChanged(nameof(UserOrderListEmpty));
               OnPropertyChanged(nameof(UserOrderListTabTitleCount));
               OnPropertyChanged(nameof(UserOrderMapPins));
            }
         }
      }

      /// <summary>
      /// Same handler hand-over for the unassigned list. It raises no map-pin change, because pins
      /// are built only from the user lists.
      /// </summary>
      public DataSource UnassignedOrders
      {
         get => _UnassignedOrders;
         set
         {
            if (_UnassignedOrders != value)
            {
               _UnassignedOrders.CountDistinctChanged -= OnUnassignedOrdersCountDistinctChanged;
               _UnassignedOrders = value;
               _UnassignedOrders.CountDistinctChanged += OnUnassignedOrdersCountDistinctChanged;
               OnPropertyChanged(nameof(UnassignedOrders));
               OnPropertyChanged(nameof(UnassignedOrderListCount));
               OnPropertyChanged(nameof(UnassignedOrderListEmpty));
               OnPropertyChanged(nameof(UnassignedOrderListTabTitleCount));
            }
         }
      }

      /// <summary>
      /// The setter replaces the list but raises only SelectedOrders; RefreshSelectedState
      /// re-raises the dependent texts and flags.
      /// </summary>
      public List<Order> SelectedOrders
      {
         get => _SelectedOrders;
         set
         {
            if (_SelectedOrders != value)
            {
               _SelectedOrders = value;
               OnPropertyChanged(nameof(SelectedOrders));
            }
         }
      }

      #endregion Public Properties

      #region Commands

      /// <summary>
      /// Property initializers cannot refer to this, so each command reaches the view model through
      /// App.MainViewModel.
      /// </summary>
      public Command AvailabilityToggleCommand { get; } = new Command(async () =>
      {
         // Runs only with a loaded user and no update in flight; the can-execute check at the end
         // mirrors the in-flight condition.
         if (EventDelay.CanInvoke() && App.User != null && App.MainViewModel.IsUpdatingAvailability == false)
         {
            try
            {
               App.MainViewModel.IsUpdatingAvailability = true;

               // Requests the opposite of the current availability, stamped with the current
               // position. A missing next-change time defaults to the current UTC time.
               var availability = new UserAvailability
               {
                  ID = Guid.NewGuid(),
                  CurrentStatus = App.User.AvailabilityStatus,
                  IsAvailable = !App.User.IsAvailable,
                  LastStatusChangePosition = await App.GetGeocoordinatesAsync(),
                  UserID = App.User.ID,
                  NextAvailabilityChange = App.User.NextAvailabilityChange ?? DateTime.UtcNow
               };

               await App.TryUpdateAvailabilityAsync(availability);
            }
            catch (Exception ex)
            {
               await new ErrorLog(ex, "AvailabilityToggleCommand failed unexpectedly.").SendAsync(true);
            }
            finally
            {
               // Clearing the flag in finally re-enables the button even when the update or the
               // error logging throws.
               App.MainViewModel.IsUpdatingAvailability = false;
            }
         }
      }, () => App.MainViewModel.IsUpdatingAvailability == false);

      public Command ToolbarFilterCommand { get; } = new Command(async () =>
      {
         if (EventDelay.CanInvoke())
         {
            // Opens the filter prompt on whatever page is current.
            await App.Main.CurrentPage.ShowFilterPrompt();
         }
      }, () => App.MainViewModel.AllowToolbarFilter);

      public Command ToolbarMultiSelectCommand { get; } = new Command(() =>
      {
         if (EventDelay.CanInvoke())
         {
            App.MainViewModel.IsSelecting = !App.MainViewModel.IsSelecting;
         }
      }, () => App.MainViewModel.AllowToolbarMultiSelect);

      public Command ToolbarScanCommand { get; } = new Command(async () =>
      {
         if (EventDelay.CanInvoke())
         {
            // The scanner hands its result to OnScanPageResult.
            await App.OpenScannerAsync(App.MainViewModel.OnScanPageResult);
         }
      }, () => App.MainViewModel.AllowToolbarScan);

      public Command ToolbarSearchCommand { get; } = new Command(() =>
      {
         if (EventDelay.CanInvoke())
         {
            // Toggles search mode and hides the keyboard whichever way it switches.
            App.MainViewModel.IsSearching = !App.MainViewModel.IsSearching;
            App.UserInterfaceService.HideKeyboard();
         }
      }, () => App.MainViewModel.AllowToolbarSearch);

      /// <summary>
      /// Has no can-execute check. On the map it resets the map; on the list view it opens the map.
      /// </summary>
      public Command ResetUserOrderMapCommand { get; } = new Command(async () =>
      {
         if (EventDelay.CanInvoke())
         {
            if (App.MainViewModel.IsViewingDriverMap)
               await App.Main.ResetUserOrderMapAsync();
            else
               await App.Main.ShowUserOrderMapAsync();
         }
      });

      #endregion Commands

      #region Lifecycle

      /// <summary>
      /// Detaches the handlers the constructor attached.
      /// </summary>
      ~MainViewModel()
      {
         // Unsubscribe from events:
         App.LocationAvailabilityChanged -= OnLocationAvailabilityChanged;
         App.LocationServiceStarted -= OnServiceStateChanged;
         App.LocationServiceStopped -= OnServiceStateChanged;
         App.SettingChanged -= OnAppSettingChanged;
         App.SyncServiceStarted -= OnServiceStateChanged;
         App.SyncServiceStopped -= OnServiceStateChanged;
         App.SyncManager.SyncStarted -= OnSyncStarted;
         App.SyncManager.SyncCompleted -= OnSyncCompleted;
         Connectivity.ConnectivityChanged -= OnConnectivityChanged;
         Login.LoggedIn -= OnLoggedIn;
         Login.LoggedOut -= OnLoggedOut;
      }

      #endregion Lifecycle

      #region Public Methods

      /// <summary>
      /// Runs on a thread-pool task and returns at once. A request made while a full refresh is
      /// under way runs once that refresh ends.
      /// </summary>
      public void RequestListDataRefresh(bool forceFullRefresh = false)
      {
         if (_allowRefresh)
         {
            Task.Run(async () =>
            {
               await RefreshListDataAsync(forceFullRefresh);
            });
         }
         else
            _refreshPending = true;
      }

      /// <summary>
      /// Unlike RequestListDataRefresh, a request made while a full refresh runs is dropped rather
      /// than left pending. Orders are refreshed before stops here, and only the list matching
      /// App.DisplayStops loads, while the other is cleared.
      /// </summary>
      public void RequestUserListDataRefresh(bool forceFullRefresh = false)
      {
         if (_allowRefresh)
         {
            Task.Run(async () =>
            {
               await RefreshUserOrdersList(forceFullRefresh);
               await RefreshUserStopsList(forceFullRefresh);
            });
         }
      }

      /// <summary>
      /// Also dropped, not queued, while a full refresh runs.
      /// </summary>
      public void RequestUnassignedListDataRefresh(bool forceFullRefresh = false)
      {
         if (_allowRefresh)
         {
            Task.Run(async () =>
            {
               await RefreshUnassignedOrdersList(forceFullRefresh);
            });
         }
      }

      /// <summary>
      /// Refreshes all three lists in sequence. Nothing happens while the app is in the background,
      /// and a call made during another full refresh only marks one more run as pending.
      /// </summary>
      public async Task RefreshListDataAsync(bool forceFullRefresh = false)
      {
         if (App.IsInBackground == false && _allowRefresh == true)
         {
            try
            {
               // While this flag is false, RequestListDataRefresh leaves one more refresh pending
               // and the other Request methods drop their calls. The finally block restores it
               // even when a refresh throws, and it marks the initial refresh as done whether or
               // not it succeeded.
               _allowRefresh = false;

               // These awaits use ConfigureAwait(false), so the rest of the method may continue on
               // a pool thread.
               await RefreshUserStopsList(forceFullRefresh).ConfigureAwait(false);
               await RefreshUserOrdersList(forceFullRefresh).ConfigureAwait(false);
               await RefreshUnassignedOrdersList(forceFullRefresh).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
               await new ErrorLog(ex).SendAsync(true);
            }
            finally
            {
               // Refresh() runs whether or not the list refreshes succeeded.
               Refresh();

               _allowRefresh = true;
               App.InitialRefreshCompleted = true;

               // Orders a sync stored while this refresh was reading are listed by one more run.
               if (_refreshPending)
               {
                  _refreshPending = false;
                  RequestListDataRefresh(false);
               }
            }
         }
         else if (App.IsInBackground == false)
            _refreshPending = true;
      }

      /// <summary>
      /// Loads the stops list when App.DisplayStops is on and clears it otherwise. The busy flag
      /// prevents a second refresh of this list from starting while one runs, and a call that finds
      /// it busy does nothing.
      /// </summary>
      public async Task RefreshUserStopsList(bool forceFullRefresh = false)
      {
         if (App.IsInBackground == false && IsRefreshingUserStops == false)
         {
            try
            {
               if (App.DisplayStops)
               {
                  IsRefreshingUserStops = true;

                  // An empty list or a forced refresh reloads everything into a new DataSource
                  // with the current filter. Otherwise the list's highest SyncVersion is used to
                  // fetch updates, which are merged in after the orders GetInvalidOrdersAsync
                  // reports for the current list are deleted.
                  if (UserStops.Count == 0 || forceFullRefresh)
                  {
                     List<Order> updatedOrders = await App.Database.GetOrdersAsync(DataSource.OrderContext.AssignedStop);

                     // Assigning through the property moves the count handler onto the new
                     // instance and raises its notifications.
                     UserStops = new DataSource(DataSource.OrderContext.AssignedStop, App.CurrentOrderFilter, updatedOrders);
                  }
                  else
                  {
                     List<Order> updatedOrders = await App.Database.GetOrdersAsync(
                        DataSource.OrderContext.AssignedStop,
                        UserOrderListSyncVersion);

                     List<Order> invalidOrders = await App.Database.GetInvalidOrdersAsync(
                        DataSource.OrderContext.AssignedStop,
                        UserStops);

                     if (invalidOrders?.Count > 0)
                     {
                        UserStops.Delete(invalidOrders);
                     }

                     if (updatedOrders?.Count > 0)
                     {
                        UserStops.Merge(updatedOrders);
                     }
                  }
               }
               else
               {
                  if (UserStops.Count > 0)
                  {
                     // Clearing is marshalled to the main thread, since this method runs on a
                     // thread-pool task when the Request methods start it.
                     await MainThread.InvokeOnMainThreadAsync(() => UserStops.Clear());
                  }
               }
            }
            catch (Exception ex)
            {
               await new ErrorLog(ex).SendAsync(true);
            }
            finally
            {
               // After every run that passed the guard, the flag is cleared and the notifications
               // are raised, even on failure or when this list was not loaded, so the empty state
               // and tab count catch up.
               IsRefreshingUserStops = false;
               OnPropertyChanged(nameof(UserStops));
               OnPropertyChanged(nameof(UserOrderListCount));
               OnPropertyChanged(nameof(UserOrderListEmpty));
               OnPropertyChanged(nameof(UserOrderListEmptyText));
               OnPropertyChanged(nameof(UserOrderListTabTitleCount));
               OnPropertyChanged(nameof(UserOrderMapPins));
            }
         }
      }

      /// <summary>
      /// Mirrors RefreshUserStopsList for the plain orders list, loading only when App.DisplayStops
      /// is off.
      /// </summary>
      public async Task RefreshUserOrdersList(bool forceFullRefresh = false)
      {
         if (App.IsInBackground == false && IsRefreshingUserOrders == false)
         {
            try
            {
               if (App.DisplayStops == false)
               {
                  IsRefreshingUserOrders = true;

                  if (UserOrders.Count == 0 || forceFullRefresh)
                  {
                     List<Order> updatedOrders = await App.Database.GetOrdersAsync(DataSource.OrderContext.Assigned);

                     UserOrders = new DataSource(DataSource.OrderContext.Assigned, App.CurrentOrderFilter, updatedOrders);
                  }
                  else
                  {
                     List<Order> updatedOrders = await App.Database.GetOrdersAsync(
                        DataSource.OrderContext.Assigned,
                        UserOrderListSyncVersion);

                     List<Order> invalidOrders = await App.Database.GetInvalidOrdersAsync(
                        DataSource.OrderContext.Assigned,
                        UserOrders);

                     if (invalidOrders?.Count > 0)
                     {
                        UserOrders.Delete(invalidOrders);
                     }

                     if (updatedOrders?.Count > 0)
                     {
                        UserOrders.Merge(updatedOrders);
                     }
                  }
               }
               else
               {
                  if (UserOrders.Count > 0)
                  {
                     await MainThread.InvokeOnMainThreadAsync(() => UserOrders.Clear());
                  }
               }
            }
            catch (Exception ex)
            {
               await new ErrorLog(ex).SendAsync(true);
            }
            finally
            {
               IsRefreshingUserOrders = false;
               OnPropertyChanged(nameof(UserOrders));
               OnPropertyChanged(nameof(UserOrderListCount));
               OnPropertyChanged(nameof(UserOrderListEmpty));
               OnPropertyChanged(nameof(UserOrderListEmptyText));
               OnPropertyChanged(nameof(UserOrderListTabTitleCount));
               OnPropertyChanged(nameof(UserOrderMapPins));
            }
         }
      }

      /// <summary>
      /// Loads unassigned orders when the user may see them; with no user loaded the check defaults
      /// to allowed. Without that permission, a non-empty list is cleared on the main thread.
      /// </summary>
      public async Task RefreshUnassignedOrdersList(bool forceFullRefresh = false)
      {
         if (App.IsInBackground == false && IsRefreshingUnassignedOrders == false)
         {
            try
            {
               if (App.User?.AllowUnassignedOrders ?? true)
               {
                  IsRefreshingUnassignedOrders = true;

                  if (UnassignedOrders.Count == 0 || forceFullRefresh)
                  {
                     List<Order> updatedOrders = await App.Database.GetOrdersAsync(DataSource.OrderContext.Unassigned);

                     UnassignedOrders = new DataSource(DataSource.OrderContext.Unassigned, App.CurrentOrderFilter, updatedOrders);
                  }
                  else
                  {
                     List<Order> updatedOrders = await App.Database.GetOrdersAsync(
                        DataSource.OrderContext.Unassigned,
                        UnassignedOrderListSyncVersion);

                     List<Order> invalidOrders = await App.Database.GetInvalidOrdersAsync(
                        DataSource.OrderContext.Unassigned,
                        UnassignedOrders);

                     if (invalidOrders?.Count > 0)
                     {
                        UnassignedOrders.Delete(invalidOrders);
                     }

                     if (updatedOrders?.Count > 0)
                     {
                        UnassignedOrders.Merge(updatedOrders);
                     }
                  }
               }
               else
               {
                  if (UnassignedOrders.Count > 0)
                  {
                     await MainThread.InvokeOnMainThreadAsync(() => UnassignedOrders.Clear());
                  }
               }
            }
            catch (Exception ex)
            {
               await new ErrorLog(ex).SendAsync(true);
            }
            finally
            {
               // No map-pin notification is raised here, because pins come only from the user
               // lists.
               IsRefreshingUnassignedOrders = false;
               OnPropertyChanged(nameof(UnassignedOrders));
               OnPropertyChanged(nameof(UnassignedOrderListCount));
               OnPropertyChanged(nameof(UnassignedOrderListEmpty));
               OnPropertyChanged(nameof(UnassignedOrderListEmptyText));
               OnPropertyChanged(nameof(UnassignedOrderListTabTitleCount));
            }
         }
      }

      /// <summary>
      /// Returns before the selection is applied, since the work is queued to the main thread. A
      /// null order or an ID that is already selected is ignored.
      /// </summary>
      public async void SelectOrder(Order order)
      {
         await MainThread.InvokeOnMainThreadAsync(() =>
         {
            if (order == null)
               return;

            if (SelectedOrders.Where(x => x.ID == order.ID).Count() > 0)
               return;

            bool isSelected = false;

            order.IsSelected = true;

            // The stops list can hold more than one entry with the same order ID, so every match
            // is flagged; the two order lists flag only their first match.
            if (UserStops.Where(x => x.ID == order.ID).Count() > 0)
            {
               foreach (var orderInList in UserStops.Where(x => x.ID == order.ID))
               {
                  orderInList.IsSelected = true;
               }

               isSelected = true;
            }

            if (UserOrders.Where(x => x.ID == order.ID).Count() > 0)
            {
               var orderInList = UserOrders.Where(x => x.ID == order.ID).FirstOrDefault();
               orderInList.IsSelected = true;

               isSelected = true;
            }

            if (UnassignedOrders.Where(x => x.ID == order.ID).Count() > 0)
            {
               var orderInList = UnassignedOrders.Where(x => x.ID == order.ID).FirstOrDefault();
               orderInList.IsSelected = true;

               isSelected = true;
            }

            // The order joins the selection only if some list holds its ID, and then all
            // selection-driven properties are re-raised.
            if (isSelected)
            {
               SelectedOrders.Add(order);
               RefreshSelectedState();
            }
         });
      }

      /// <summary>
      /// Matches by ID, removes the selection's own instance, clears IsSelected on every copy in
      /// the three lists and re-raises the selection state. Nothing is re-raised when the ID was
      /// not selected.
      /// </summary>
      public async void UnselectOrder(Order order)
      {
         if (order != null)
         {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
               order.IsSelected = false;

               if (SelectedOrders.Count > 0)
               {
                  var orderInList = SelectedOrders.Where(x => x.ID == order.ID).FirstOrDefault();

                  if (orderInList != null)
                  {
                     SelectedOrders.Remove(orderInList);

                     foreach (var stopInList in UserStops.Where(x => x.ID == order.ID))
                     {
                        stopInList.IsSelected = false;
                     }

                     var userOrderInList = UserOrders.Where(x => x.ID == order.ID).FirstOrDefault();
                     if (userOrderInList != null)
                        userOrderInList.IsSelected = false;

                     var unassignedOrderInList = UnassignedOrders.Where(x => x.ID == order.ID).FirstOrDefault();
                     if (unassignedOrderInList != null)
                        unassignedOrderInList.IsSelected = false;

                     RefreshSelectedState();
                  }
               }
            });
         }
      }

      /// <summary>
      /// Re-raises the three availability displays; it is called on service state changes and after
      /// a sync.
      /// </summary>
      public void RefreshAvailabilityState()
      {
         OnPropertyChanged(nameof(AvailabilityColor));
         OnPropertyChanged(nameof(AvailabilityStatusText));
         OnPropertyChanged(nameof(BackgroundServiceStatusText));
      }

      /// <summary>
      /// Call this after any change to the contents of SelectedOrders, because a plain List raises
      /// no notifications of its own.
      /// </summary>
      public void RefreshSelectedState()
      {
         OnPropertyChanged(nameof(SelectedOrders));
         OnPropertyChanged(nameof(SelectedOrdersCountText));
         OnPropertyChanged(nameof(NoActionText));
         OnPropertyChanged(nameof(MarkAsActionText));
         OnPropertyChanged(nameof(ReassignmentActionText));
         OnPropertyChanged(nameof(ReassignmentActionImageSource));
         OnPropertyChanged(nameof(SelectToolbarIconImageSource));
         OnPropertyChanged(nameof(ShowNoAction));
         OnPropertyChanged(nameof(ShowActions));
         OnPropertyChanged(nameof(ShowReassignment));
         OnPropertyChanged(nameof(ShowMarkAs));
         OnPropertyChanged(nameof(ShowStatus));
         OnPropertyChanged(nameof(ShowTransfer));
         OnPropertyChanged(nameof(ShowAccept));
         OnPropertyChanged(nameof(ShowReject));
      }

      /// <summary>
      /// Records each ID with its stop type on the main thread and stamps the start time on
      /// matching in-memory orders, then writes StopTimeStart and a cleared StopTimeEnd to the
      /// database. orderCount counts only IDs not already tracked: for IDs A and B with A already
      /// tracked, it is 1, so tracking becomes active.
      /// </summary>
      public async Task<bool> StartTrackingStopDurationAsync(Order.RouteStopType stopType, params Guid[] orderIds)
      {
         try
         {
            var orderCount = 0;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
               foreach (var orderId in orderIds)
               {
                  if (ActiveStopDurationOrders.ContainsKey(orderId) == false)
                  {
                     ActiveStopDurationOrders.Add(orderId, stopType);
                     orderCount++;
                  }

                  if (UserOrders?.Where(o => o.ID == orderId).FirstOrDefault() is Order userOrder)
                  {
                     userOrder.StopTimeStart = DateTime.UtcNow;
                  }
               }
            });

            // Set after the main-thread block, so it reflects how many IDs were newly added.
            IsStopDurationActive = orderCount > 0;

            // The catch below absorbs any database failure.
            var orders = await App.Database.GetOrdersAsync(App.CompanyID, orderIds);
            foreach (var order in orders)
            {
               // The database copy gets its own timestamp, taken after the in-memory one, and any
               // earlier end time is cleared.
               order.StopTimeStart = DateTime.UtcNow;
               order.StopTimeEnd = null;
               await App.Database.UpdateOrderAsync(order);
            }
         }
         catch (Exception)
         {
         }

         // Returns the in-memory flag, whether or not the database writes went through.
         return IsStopDurationActive;
      }

      /// <summary>
      /// Ends timing for every tracked ID with one shared timestamp. On the main thread it sets
      /// StopTimeEnd on the matching UserOrders entry and removes the ID; it then writes the end
      /// time to the database copies that have a start but no end. It returns IsStopDurationActive,
      /// which is false once the main-thread block has run.
      /// </summary>
      public async Task<bool> StopTrackingStopDurationAsync()
      {
         // The keys are copied first because the loop removes entries from the dictionary, which
         // would break enumeration over the live key collection.
         var ordersWithActiveStopDuration = ActiveStopDurationOrders.Keys.ToArray();
         var now = DateTime.UtcNow;

         await MainThread.InvokeOnMainThreadAsync(() =>
         {
            foreach (var orderId in ordersWithActiveStopDuration)
            {
               if (ActiveStopDurationOrders.ContainsKey(orderId))
               {
                  var stopType = ActiveStopDurationOrders[orderId];

                  switch (stopType)
                  {
                     // The matching order is removed from UserOrders and added back with
                     // StopTimeEnd set, so the list sees a remove and an add for it. Collection
                     // and Delivery are handled the same way, and other stop types only drop their
                     // dictionary entry.
                     case Order.RouteStopType.Collection:
                        var collectionOrder = App.MainViewModel.UserOrders?.Where(o => o.ID == orderId).FirstOrDefault();
                        if (collectionOrder != null)
                        {
                           if (App.MainViewModel.UserOrders.Contains(collectionOrder))
                           {
                              App.MainViewModel.UserOrders.Remove(collectionOrder);
                           }
                           collectionOrder.StopTimeEnd = now;
                           App.MainViewModel.UserOrders.Add(collectionOrder);
                        }
                        break;
                     case Order.RouteStopType.Delivery:
                        var deliveryOrder = App.MainViewModel.UserOrders?.Where(o => o.ID == orderId).FirstOrDefault();
                        if (deliveryOrder != null)
                        {
                           if (App.MainViewModel.UserOrders.Contains(deliveryOrder))
                           {
                              App.MainViewModel.UserOrders.Remove(deliveryOrder);
                           }
                           deliveryOrder.StopTimeEnd = now;
                           App.MainViewModel.UserOrders.Add(deliveryOrder);
                        }
                        break;
                  }

                  ActiveStopDurationOrders.Remove(orderId);
               }
            }
            IsStopDurationActive = false;
         });

         try
         {
            var orders = await App.Database.GetOrdersAsync(App.CompanyID, ordersWithActiveStopDuration);
            foreach (var order in orders)
            {
               // Only copies that are still open get the shared end time, but every fetched copy
               // is written back; failures are swallowed by the empty catch.
               if (order.StopTimeStart.HasValue && !order.StopTimeEnd.HasValue) order.StopTimeEnd = now;
               await App.Database.UpdateOrderAsync(order);
            }
         }
         catch (Exception)
         {
         }

         return IsStopDurationActive;
      }

      #endregion Public Methods

      #region Private Methods

      /// <summary>
      /// Only a filter change is handled: the filter icon, both empty texts and the map pins are
      /// re-raised.
      /// </summary>
      private void OnAppSettingChanged(object sender, SettingChangedEventArgs e)
      {

         switch (e.Setting)
         {
            case App.Setting.DataFilter:

               // Ensure the filter icon is displayed correctly.
               OnPropertyChanged(nameof(FilterToolbarIconImageSource));
               OnPropertyChanged(nameof(UnassignedOrderListEmptyText));
               OnPropertyChanged(nameof(UserOrderListEmptyText));
               OnPropertyChanged(nameof(UserOrderMapPins));
               break;
         }
      }

      /// <summary>
      /// Refreshes the two availability flags and the combined service status line.
      /// </summary>
      private void OnLocationAvailabilityChanged(object sender, EventArgs e)
      {
         // Ensure the location tracking status is up-to-date.
         OnPropertyChanged(nameof(IsLocationAvailable));
         OnPropertyChanged(nameof(IsNetworkAccessAvailable));
         OnPropertyChanged(nameof(BackgroundServiceStatusText));
      }

      /// <summary>
      /// Login and logout re-raise the same three user properties, so bound labels show the new
      /// user or none.
      /// </summary>
      private void OnLoggedIn(object sender, EventArgs e)
      {
         // Ensure the user properties are updated.
         OnPropertyChanged(nameof(CompanyID));
         OnPropertyChanged(nameof(Username));
         OnPropertyChanged(nameof(UserFullName));
      }

      private void OnLoggedOut(object sender, EventArgs e)
      {
         // Ensure the user properties are cleared.
         OnPropertyChanged(nameof(CompanyID));
         OnPropertyChanged(nameof(Username));
         OnPropertyChanged(nameof(UserFullName));
      }

      /// <summary>
      /// A location or sync service starting or stopping re-raises the availability displays along
      /// with the two availability flags.
      /// </summary>
      private void OnServiceStateChanged(object sender, EventArgs e)
      {
         OnPropertyChanged(nameof(IsLocationAvailable));
         OnPropertyChanged(nameof(IsNetworkAccessAvailable));
         RefreshAvailabilityState();
      }

      /// <summary>
      /// A connectivity change also re-raises the sync text, which reads App.IsNetworkAvailable.
      /// </summary>
      private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
      {
         OnPropertyChanged(nameof(IsNetworkAccessAvailable));
         OnPropertyChanged(nameof(IsLocationAvailable));
         OnPropertyChanged(nameof(SynchronizingText));
         OnPropertyChanged(nameof(BackgroundServiceStatusText));
      }

      /// <summary>
      /// Re-raises everything that reads sync state, so empty lists switch to "Loading orders..."
      /// as a sync starts.
      /// </summary>
      private void OnSyncStarted(object sender, EventArgs e)
      {
         OnPropertyChanged(nameof(IsSynchronizing));
         OnPropertyChanged(nameof(IsRebuilding));
         OnPropertyChanged(nameof(IsLocationAvailable));
         OnPropertyChanged(nameof(IsNetworkAccessAvailable));
         OnPropertyChanged(nameof(UserOrderListEmptyText));
         OnPropertyChanged(nameof(UnassignedOrderListEmptyText));
         OnPropertyChanged(nameof(SynchronizingText));
      }

      /// <summary>
      /// After a sync, the same displays are re-raised along with the map pins and the availability
      /// state, and IsRefreshing is cleared to stop any pull-to-refresh spinner. This handler
      /// reloads no list data itself.
      /// </summary>
      private void OnSyncCompleted(object sender, SyncManager.SyncCompletedEventArgs e)
      {
         OnPropertyChanged(nameof(IsSynchronizing));
         OnPropertyChanged(nameof(IsRebuilding));
         OnPropertyChanged(nameof(IsLocationAvailable));
         OnPropertyChanged(nameof(IsNetworkAccessAvailable));
         OnPropertyChanged(nameof(LastSyncSuccessful));
         OnPropertyChanged(nameof(UnassignedOrderListEmptyText));
         OnPropertyChanged(nameof(UserOrderListEmptyText));
         OnPropertyChanged(nameof(SynchronizingText));
         OnPropertyChanged(nameof(UserOrderMapPins));
         RefreshAvailabilityState();
         IsRefreshing = false;
      }

      /// <summary>
      /// Raised by the current DataSource when its CountDistinct changes; it keeps the count, the
      /// empty flag and the tab title in step.
      /// </summary>
      private void OnUnassignedOrdersCountDistinctChanged(object sender, CountDistinctChangedEventArgs e)
      {
         OnPropertyChanged(nameof(UnassignedOrderListCount));
         OnPropertyChanged(nameof(UnassignedOrderListEmpty));
         OnPropertyChanged(nameof(UnassignedOrderListTabTitleCount));
      }

      /// <summary>
      /// The stops and orders handlers raise the same three properties, because both lists feed the
      /// one "My Orders" tab.
      /// </summary>
      private void OnUserOrdersCountDistinctChanged(object sender, CountDistinctChangedEventArgs e)
      {
         OnPropertyChanged(nameof(UserOrderListCount));
         OnPropertyChanged(nameof(UserOrderListEmpty));
         OnPropertyChanged(nameof(UserOrderListTabTitleCount));
      }

      private void OnUserStopsCountDistinctChanged(object sender, CountDistinctChangedEventArgs e)
      {
         OnPropertyChanged(nameof(UserOrderListCount));
         OnPropertyChanged(nameof(UserOrderListEmpty));
         OnPropertyChanged(nameof(UserOrderListTabTitleCount));
      }

      /// <summary>
      /// Called by the scanner with its result; a null result or blank text does nothing. A match
      /// vibrates, plays the pass sound and opens ScanList with the matches, while no match plays
      /// the fail sound and opens an empty ScanList carrying the scanned text.
      /// </summary>
      public async void OnScanPageResult(Result result)
      {
         if (result != null)
         {
            try
            {
               if (string.IsNullOrWhiteSpace(result.Text) == false)
               {
                  var orders = await App.Database.SearchOrders(result.Text);

                  if (orders.Count > 0)
                  {
                     App.Vibrate(500);
                     App.PlaySound(App.SoundEffect.ScanPass);
                     await ViewExtensions.TryPushAsync(new ScanList(orders));
                  }
                  else
                  {
                     App.PlaySound(App.SoundEffect.ScanFail);
                     await ViewExtensions.TryPushAsync(new ScanList(new List<Order>(), result.Text));
                  }
               }
            }
            catch (Exception ex)
            {
               // The scanned text is included in the error message.
               await new ErrorLog(ex, "Failed to handle Main.OnScanPageResult(result=\"" + result.Text + "\")").SendAsync(true);
            }
         }
      }

      #endregion Private Methods
   }
}
