/*
 * Opens device map or navigation apps on a delivery stop's location, and converts between
 * coordinate strings, address records, Xamarin.Essentials locations and map URLs. A call for an
 * order picks the collection or delivery location from the stop type or order status. The location
 * overload then chooses an address or coordinate launch based on the user's navigation preference
 * and which of the two is usable. Both launch overloads run on the main thread and branch on
 * App.NavigationProvider and the platform: iOS tests a URL scheme and opens a built URL, Android
 * hands the URL to IUserInterfaceService, and other cases use Map.OpenAsync. Two static flags are
 * raised during these calls, and AllowLocationMapping reads them. The remaining helpers parse and
 * validate "lat,long" strings, geocode addresses and test whether two points fall within
 * App.LocationDriverProximity.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public static class GeolocationExtensions
    {
        /// <summary>
        /// Characters removed from each placemark part in ToGoogleMapsUrl(Placemark) before the
        /// address is joined, so none of them reaches the destination parameter. A part made only
        /// of these characters ends up empty and is skipped.
        /// </summary>
        private static readonly char[] CHARS_GOOGLE_MAPS_API_RESERVED = new char[] { ':', '/', '?', '#', '[', ']', '@', '!', '$',
                                                                                     '&', '\'', '(', ')', '*', '+', ',', ';', '=', '.', '~'  };

        /// <summary>
        /// On iOS this scheme is passed to Launcher.CanOpenAsync to test whether Google Maps can be
        /// launched, and it prefixes the iOS URLs. Both ToGoogleMapsUrl overloads also return it on
        /// their error path.
        /// </summary>
        public const string QUERY_SCHEME_GOOGLE = "comgooglemaps://";
        /// <summary>
        /// Tested with Launcher.CanOpenAsync on iOS before a Waze URL is opened; if it cannot be
        /// opened, the launch falls back to Map.OpenAsync.
        /// </summary>
        public const string QUERY_SCHEME_WAZE = "waze://";
        /// <summary>
        /// Base for the non-iOS Google Maps directions links. It already carries "?api=1", so the
        /// builders add parameters with "&amp;".
        /// </summary>
        public const string URL_GOOGLE_MAPS_DIR = "https://www.google.com/maps/dir/?api=1";
        public const string URL_GOOGLE_MAPS_MAP = "https://www.google.com/maps/@?api=1&map_action=map";
        public const string URL_GOOGLE_MAPS_PANO = "https://www.google.com/maps/@?api=1&map_action=pano";
        public const string URL_GOOGLE_MAPS_SEARCH = "https://www.google.com/maps/search/?api=1";
        /// <summary>
        /// Base for both Waze links, which add "?ll=" or "?q=". Both ToWazeUrl overloads return
        /// this bare value when building fails.
        /// </summary>
        public const string URL_WAZE = "https://waze.com/ul";

        /// <summary>
        /// Latitude and longitude pair with an optional name. Both constructors reject out-of-range
        /// values and (0,0). The parameterless default, returned by the parse and convert helpers
        /// on failure, skips that check and yields (0,0) with a null Name.
        /// </summary>
        public struct Coordinates
        {
            public string Name { get; set; }
            public double Latitude { get; private set; }
            public double Longitude { get; private set; }
            /// <summary>
            /// Checks only that the pair is not the default (0,0); it does no range test. A value
            /// built by a constructor is always valid, so this is false only for the default
            /// struct.
            /// </summary>
            public bool IsValid { get => Latitude != default || Longitude != default; }

            /// <summary>
            /// Throws ArgumentException on failure before any field is set. For example, (95, 10)
            /// fails because |95| &gt; 90, and (0, 0) fails as the all-zero pair.
            /// </summary>
            public Coordinates(double latitude, double longitude)
            {
                if (!IsValidCoordinates(latitude, longitude)) throw new ArgumentException($"The provided latitude and longitude were not a valid representation of coordinates on a map: {latitude},{longitude}");

                Name = string.Empty;
                Latitude = latitude;
                Longitude = longitude;
            }

            public Coordinates(double latitude, double longitude, string name)
            {
                if (!IsValidCoordinates(latitude, longitude)) throw new ArgumentException($"The provided latitude and longitude were not a valid representation of coordinates on a map: {latitude},{longitude}");

                Name = name;
                Latitude = latitude;
                Longitude = longitude;
            }

            /// <summary>
            /// Braced, comma-joined text such as "{51.5,-0.12}". Interpolation formats with the
            /// current culture and adds braces, so this is not the "lat,long" form that
            /// ParseCoordinates reads.
            /// </summary>
            public override string ToString()
            {
                return $"{{{Latitude},{Longitude}}}";
            }
        }

        /// <summary>
        /// Raised for a missing or unusable location. The launch overloads rethrow it unchanged,
        /// unlike other exceptions, which may be turned into an alert.
        /// </summary>
        public class InvalidLocationException : Exception
        {
            public Order Order;
            public string Coordinates;
            /// <summary>
            /// Hides Exception.Message. The prefixed text is reachable only through a reference
            /// typed as InvalidLocationException; through an Exception reference, callers get the
            /// base message, which this constructor does not pass on.
            /// </summary>
            public new string Message;

            /// <summary>
            /// The coordinates text and order are optional context. The coordinate launch fills
            /// coordinates as "lat,long", and the order path fills order.
            /// </summary>
            public InvalidLocationException(string message, string coordinates = "", Order order = null)
            {
                this.Order = order;
                this.Coordinates = coordinates;
                this.Message = $"Invalid location: {message}";
            }
        }

        /// <summary>
        /// Raised for the whole TryOpenMapAsync(Order) call, including the launch it awaits, and
        /// cleared in its finally block.
        /// </summary>
        private static bool _IsValidatingOrder;

        /// <summary>
        /// Raised inside each main-thread launch body and cleared in that body's finally block,
        /// whether the launch succeeds, shows an alert or throws.
        /// </summary>
        private static bool _IsRequestingLaunch;

        /// <summary>
        /// False while an order is being resolved or a launch is in progress, so callers can check
        /// it before starting another map request.
        /// </summary>
        public static bool AllowLocationMapping { get => !_IsValidatingOrder && !_IsRequestingLaunch; }

        /// <summary>
        /// Resolves the location for an order's current stop and forwards it to the Location
        /// overload. Any InvalidLocationException or other exception propagates to the caller after
        /// the flag is reset.
        /// </summary>
        public static async Task TryOpenMapAsync(Order order)
        {
            try
            {
                // Set before the null check so that the finally block clears it on every path,
                // including a null order.
                _IsValidatingOrder = true;

                if (order == null)
                {
                    throw new Exception("Order is null");
                }

                Location location = null;

                // A Collection or Delivery stop type picks that location directly. Any other stop
                // type falls through to the status rules below.
                switch (order.StopType)
                {
                    case Order.RouteStopType.Collection:
                        {
                            location = order.CollectionLocation;

                            if (location == null)
                            {
                                throw new GeolocationExtensions.InvalidLocationException("This collection stop was not assigned with a valid location.", order: order);
                            }

                            break;
                        }
                    case Order.RouteStopType.Delivery:
                        {
                            location = order.DeliveryLocation;

                            if (location == null)
                            {
                                throw new GeolocationExtensions.InvalidLocationException("This delivery stop was not assigned with a valid location.", order: order);
                            }

                            break;
                        }
                    // Dispatched maps to the collection location and AssignedInRoute to the
                    // delivery location. Any other status throws, because no next location exists
                    // to show.
                    default:
                        {
                            if (order.Status == Order.StatusBase.Dispatched)
                            {
                                location = order.CollectionLocation;

                                if (location == null)
                                {
                                    throw new GeolocationExtensions.InvalidLocationException("This assignment was not assigned with a collection location.", order: order);
                                }
                            }
                            else if (order.Status == Order.StatusBase.AssignedInRoute)
                            {
                                location = order.DeliveryLocation;

                                if (location == null)
                                {
                                    throw new GeolocationExtensions.InvalidLocationException("This assignment was not assigned with a delivery location.", order: order);
                                }
                            }
                            else
                            {
                                throw new GeolocationExtensions.InvalidLocationException("This assignment does not have a sequent location to view.", order: order);
                            }
                            break;
                        }
                }

                if (location != null)
                {
                    await TryOpenMapAsync(location);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs after the awaited launch finishes or throws, so AllowLocationMapping stays
                // false for the full duration of the launch.
                _IsValidatingOrder = false;
            }
        }

        /// <summary>
        /// Chooses between launching by coordinates and launching by address, then awaits the
        /// chosen launch. A null location does nothing and completes.
        /// </summary>
        public static async Task TryOpenMapAsync(this Location location)
        {
            if (location != null)
            {
                try
                {
                    // A missing, malformed or out-of-range LatitudeLongitude yields the default
                    // (0,0), which fails IsValidCoordinates below.
                    var coordinates = ParseCoordinates(location.LatitudeLongitude);

                    // A null App.User makes this null, which takes the default branch: the address
                    // is preferred.
                    switch (Common.App.User?.NavigationPreference)
                    {
                        case User.NavigationLocationPreference.Coordinates:
                            {
                                if (IsValidCoordinates(coordinates))
                                {
                                    // Goes through the Coordinates overload, whose mode defaults
                                    // to Driving.
                                    await TryOpenMapAsync(coordinates, location.DisplayName);
                                }
                                else
                                {
                                    // The coordinates are unusable, so the address is tried
                                    // instead. The private overload uses NavigationMode.Default.
                                    await TryOpenMapAsync(location, location.DisplayName);
                                }
                                break;
                            }
                        // Address first when Address1 plus City or PostalCode is present.
                        // Otherwise coordinates are used, and (0,0) there ends in
                        // InvalidLocationException from the coordinate launch.
                        default:
                            {
                                if (IsValidAddress(location))
                                {
                                    await TryOpenMapAsync(location, location.DisplayName);
                                }
                                else
                                {
                                    await TryOpenMapAsync(coordinates, location.DisplayName);
                                }
                                break;
                            }
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Launches navigation to an address. Everything runs inside one main-thread delegate,
        /// whose exceptions surface through the awaited task.
        /// </summary>
        private static async Task TryOpenMapAsync(Location location, string placeName, NavigationMode mode = NavigationMode.Default)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // Raised before the null check so the finally block below always lowers it.
                    _IsRequestingLaunch = true;

                    if (location == null)
                    {
                        throw new InvalidLocationException("This location is not valid.");
                    }

                    // PostalCode goes into the placemark for Map.OpenAsync, but neither URL
                    // builder reads it; they use only street, city, state and country.
                    var placemark = new Placemark()
                    {
                        CountryName = location.Country,
                        AdminArea = location.State,
                        Thoroughfare = location.Address1,
                        Locality = location.City,
                        PostalCode = location.PostalCode,
                    };

                    // For GoogleMaps and Waze, only iOS and Android have branches, so on any other
                    // platform those providers open nothing and return normally.
                    switch (App.NavigationProvider)
                    {
                        case App.NavigationApi.GoogleMaps:
                            {
                                // The app's scheme is tested first. A false result from
                                // TryOpenAsync becomes an InvalidLocationException, while an
                                // unavailable scheme falls back to the platform map.
                                if (Device.RuntimePlatform == Device.iOS)
                                {
                                    bool isLaunchable = await Launcher.CanOpenAsync(QUERY_SCHEME_GOOGLE);

                                    if (isLaunchable)
                                    {
                                        bool isOpenable = await Launcher.TryOpenAsync(placemark.ToGoogleMapsUrl(mode));

                                        if (!isOpenable)
                                        {
                                            throw new InvalidLocationException("Unable to navigate to this location via Google Maps. Ensure the location address is correctly formatted and try again");
                                        }
                                    }
                                    else
                                    {
                                        await Map.OpenAsync(placemark, new MapLaunchOptions { Name = placeName, NavigationMode = mode });
                                    }
                                }
                                else if (Device.RuntimePlatform == Device.Android)
                                {
                                    // On Android the built URL is handed to the platform service
                                    // without an availability check; failures from it reach the
                                    // general catch below.
                                    DependencyService.Get<IUserInterfaceService>().LaunchNavigation(App.NavigationApi.GoogleMaps, placemark.ToGoogleMapsUrl(mode));
                                }
                                break;
                            }
                        case App.NavigationApi.Waze:
                            {
                                if (Device.RuntimePlatform == Device.iOS)
                                {
                                    bool isLaunchable = await Launcher.CanOpenAsync(QUERY_SCHEME_WAZE);

                                    if (isLaunchable)
                                    {
                                        bool isOpenable = await Launcher.TryOpenAsync(placemark.ToWazeUrl());

                                        if (!isOpenable)
                                        {
                                            throw new InvalidLocationException("Unable to navigate to this location via Waze. Ensure the location address is correctly formatted and try again");
                                        }
                                    }
                                    else
                                    {
                                        await Map.OpenAsync(placemark, new MapLaunchOptions { Name = placeName, NavigationMode = mode });
                                    }
                                }
                                else if (Device.RuntimePlatform == Device.Android)
                                {
                                    DependencyService.Get<IUserInterfaceService>().LaunchNavigation(App.NavigationApi.Waze, placemark.ToWazeUrl());
                                }
                                break;
                            }
                        case App.NavigationApi.AppleMaps:
                            {
                                await Map.OpenAsync(placemark, new MapLaunchOptions { Name = placeName, NavigationMode = mode });
                                break;
                            }
                        default:
                            {
                                // For an unrecognised provider, the map opens without a place name
                                // and with NavigationMode.None, so it shows the place rather than
                                // directions.
                                await Map.OpenAsync(placemark, new MapLaunchOptions { NavigationMode = NavigationMode.None });
                                break;
                            }
                    }
                }
                catch (InvalidLocationException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The Android exception type is recognised by its full name string, so this
                    // shared code needs no Android type reference.
                    var exceptionTypeName = ex.GetType().FullName;

                    // on android, Xamarin.Essentials Map module is throwing an ActivityNotFoundException
                    //  when there is no supported application to launch the map to show an Order location to the user while on their route.
                    // when this scenario occurs, an alert will be shown explaining the situation and options the user can do to proceed with starting their day.
                    if (exceptionTypeName == "Android.Content.ActivityNotFoundException")
                    {
                        // The alert replaces the exception, so the caller's await completes
                        // normally after the user dismisses it.
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Xamarin.Forms.Shell.Current.DisplayAlert("Navigation Error", "Unable to navigate to this location. Ensure this device has a valid navigation app installed and try again.", "OK");
                        });
                    }
                    else
                    {
                        // Any other failure propagates to the caller unchanged.
                        throw;
                    }
                }
                finally
                {
                    _IsRequestingLaunch = false;
                }
            });
        }

        /// <summary>
        /// Launches navigation to a latitude and longitude. The Coordinates value is built only
        /// after validation, because its constructor would otherwise throw ArgumentException
        /// instead of InvalidLocationException.
        /// </summary>
        public static async Task TryOpenMapAsync(double latitude, double longitude, string placeName, NavigationMode mode = NavigationMode.Default)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    _IsRequestingLaunch = true;

                    // Range and (0,0) checks from IsValidCoordinates(double, double); failure goes
                    // to the else branch and throws with "lat,long" as context.
                    if (IsValidCoordinates(latitude, longitude))
                    {
                        var coordinates = new GeolocationExtensions.Coordinates(latitude, longitude, placeName);

                        switch (App.NavigationProvider)
                        {
                            case App.NavigationApi.GoogleMaps:
                                {
                                    if (Device.RuntimePlatform == Device.iOS)
                                    {
                                        bool isLaunchable = await Launcher.CanOpenAsync(QUERY_SCHEME_GOOGLE);

                                        if (isLaunchable)
                                        {
                                            // On iOS this is a comgooglemaps link with daddr and
                                            // directionsmode; the URL builder reads the platform
                                            // itself.
                                            bool isOpenable = await Launcher.TryOpenAsync(coordinates.ToGoogleMapsUrl(mode));

                                            if (!isOpenable)
                                            {
                                                throw new InvalidLocationException("Unable to navigate to this location via Google Maps. Ensure the location address is correctly formatted and try again");
                                            }
                                        }
                                        else
                                        {
                                            await Map.OpenAsync(latitude, longitude, new MapLaunchOptions { Name = placeName, NavigationMode = mode });
                                        }
                                    }
                                    else if (Device.RuntimePlatform == Device.Android)
                                    {
                                        DependencyService.Get<IUserInterfaceService>().LaunchNavigation(App.NavigationApi.GoogleMaps, coordinates.ToGoogleMapsUrl(mode));
                                    }
                                    break;
                                }
                            case App.NavigationApi.Waze:
                                {
                                    if (Device.RuntimePlatform == Device.iOS)
                                    {
                                        bool isLaunchable = await Launcher.CanOpenAsync(QUERY_SCHEME_WAZE);

                                        if (isLaunchable)
                                        {
                                            bool isOpenable = await Launcher.TryOpenAsync(coordinates.ToWazeUrl());

                                            if (!isOpenable)
                                            {
                                                throw new InvalidLocationException("Unable to navigate to this location via Waze. Ensure the location address is correctly formatted and try again");
                                            }
                                        }
                                        else
                                        {
                                            await Map.OpenAsync(latitude, longitude, new MapLaunchOptions { Name = placeName, NavigationMode = mode });
                                        }
                                    }
                                    else if (Device.RuntimePlatform == Device.Android)
                                    {
                                        DependencyService.Get<IUserInterfaceService>().LaunchNavigation(App.NavigationApi.Waze, coordinates.ToWazeUrl());
                                    }
                                    break;
                                }
                            case App.NavigationApi.AppleMaps:
                                {
                                    await Map.OpenAsync(latitude, longitude, new MapLaunchOptions { Name = placeName, NavigationMode = mode });
                                    break;
                                }
                            default:
                                {
                                    // Unlike the address overload, the default branch still passes
                                    // the place name, with NavigationMode.None.
                                    await Map.OpenAsync(latitude, longitude, new MapLaunchOptions { Name = placeName, NavigationMode = NavigationMode.None });
                                    break;
                                }
                        }
                    }
                    else
                    {
                        // The raw pair, such as "0,0", is attached in the exception's Coordinates
                        // field.
                        throw new InvalidLocationException("The coordinates for this location were not valid.", $"{latitude},{longitude}");
                    }
                }
                catch (InvalidLocationException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    var exceptionTypeName = ex.GetType().FullName;

                    // on android, Xamarin.Essentials Map module is throwing an ActivityNotFoundException
                    //  when there is no supported application to launch the map to show an Order location to the user while on their route.
                    // when this scenario occurs, an alert will be shown explaining the situation and options the user can do to proceed with starting their day.
                    if (exceptionTypeName == "Android.Content.ActivityNotFoundException")
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Xamarin.Forms.Shell.Current.DisplayAlert("Navigation Error", "Unable to navigate to this location. Ensure this device has a valid navigation app installed and try again.", "OK");
                        });
                    }
                    else
                    {
                        throw;
                    }
                }
                finally
                {
                    _IsRequestingLaunch = false;
                }
            });
        }

        /// <summary>
        /// Unpacks the struct into the double overload. Its mode defaults to Driving, while the
        /// double overload defaults to Default.
        /// </summary>
        public static async Task TryOpenMapAsync(Coordinates coordinates, string placeName, NavigationMode mode = NavigationMode.Driving)
        {
            await TryOpenMapAsync(coordinates.Latitude, coordinates.Longitude, placeName, mode);
        }

        /// <summary>
        /// Parse failure yields (0,0), so any malformed or out-of-range string returns false here.
        /// </summary>
        public static bool IsValidCoordinates(string latLong) => IsValidCoordinates(ParseCoordinates(latLong));

        public static bool IsValidCoordinates(this Coordinates coordinates) => IsValidCoordinates(coordinates.Latitude, coordinates.Longitude);

        /// <summary>
        /// Longitude must be within ±180 and latitude within ±90, and the pair must not be exactly
        /// (0,0). For example, (0, 10) passes, (91, 0) fails and (0, 0) fails. NaN fails because
        /// comparisons with NaN are false.
        /// </summary>
        public static bool IsValidCoordinates(double latitude, double longitude) => Math.Abs(longitude) <= 180 && Math.Abs(latitude) <= 90 && !(latitude == default && longitude == default);

        /// <summary>
        /// Address1 is required, plus a City or a PostalCode. A null location returns false through
        /// the null-conditional reads.
        /// </summary>
        public static bool IsValidAddress(Location location) => !string.IsNullOrWhiteSpace(location?.Address1) && (!string.IsNullOrWhiteSpace(location?.City) || !string.IsNullOrWhiteSpace(location?.PostalCode));

        /// <summary>
        /// Copies only the two numbers; Name is dropped.
        /// </summary>
        public static Xamarin.Essentials.Location ToLocation(this Coordinates coordinates) => new Xamarin.Essentials.Location(coordinates.Latitude, coordinates.Longitude);

        /// <summary>
        /// Builds a new client-changed position record for the current user. It returns null when
        /// either the location or App.User is null.
        /// </summary>
        public static Position ToPosition(this Xamarin.Essentials.Location location)
        {
            if (location != null && App.User != null)
            {
                // Coordinates are written in invariant culture as "lat,long", for example
                // "51.5,-0.12", the form ParseCoordinates reads back.
                return new Position
                {
                    ID = Guid.NewGuid(),
                    UserID = App.User.ID,
                    Timestamp = DateTime.UtcNow,
                    Coordinates = $"{location.Latitude.ToString(CultureInfo.InvariantCulture)},{location.Longitude.ToString(CultureInfo.InvariantCulture)}",
                    ClientChanged = true
                };
            }
            return null;
        }

        /// <summary>
        /// Parses "lat,long" text into validated Coordinates. It returns the default (0,0) for
        /// null, blank or comma-free input, for unparsable numbers and for out-of-range pairs.
        /// </summary>
        public static Coordinates ParseCoordinates(this string latLong)
        {
            if (!string.IsNullOrWhiteSpace(latLong) && latLong.Contains(","))
            {
                try
                {
                    // Only the first two comma-separated parts are read, so "1,2,3" parses as (1,
                    // 2). NumberStyles.Float accepts surrounding spaces, signs and exponents, so
                    // "51.5, -0.12" parses.
                    var lat = latLong.Split(',')[0];
                    var lon = latLong.Split(',')[1];

                    // Did the client give us valid numbers?
                    if (double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) && double.TryParse(lon, NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
                    {
                        if (IsValidCoordinates(latitude, longitude))
                        {
                            return new Coordinates(latitude, longitude);
                        }
                    }
                }
                catch (System.IndexOutOfRangeException)
                {
                    throw new ArgumentException($"The value '{latLong}' is not formatted correctly for parsing. Expected format -> '{{lat}},{{long}}'");
                }
            }
            // Reached on every failed check; callers detect failure through IsValid or
            // IsValidCoordinates.
            return new Coordinates();
        }

        /// <summary>
        /// Unlike the parse helpers, this runs the validating constructor, so an Essentials
        /// location at (0,0) or out of range throws ArgumentException. Only null gives the default.
        /// </summary>
        public static Coordinates ToCoordinates(this Xamarin.Essentials.Location location)
        {
            if (location != null)
            {
                return new Coordinates(location.Latitude, location.Longitude);
            }

            return new Coordinates();
        }

        /// <summary>
        /// Reads only LatitudeLongitude; address fields are not geocoded here, unlike
        /// ToCoordinatesAsync.
        /// </summary>
        public static Coordinates ToCoordinates(this Location location)
        {
            if (location != null)
            {
                if (!string.IsNullOrWhiteSpace(location.LatitudeLongitude))
                {
                    return location.LatitudeLongitude.ParseCoordinates();
                }
            }

            return new Coordinates();
        }

        /// <summary>
        /// Uses the stored LatitudeLongitude when present; otherwise it geocodes the location's
        /// string form. The work runs on the thread pool through Task.Run.
        /// </summary>
        public static async Task<Coordinates> ToCoordinatesAsync(this Location location)
        {
            return await Task.Run(async () =>
            {
                if (location != null)
                {
                    // The null test is already covered by IsNullOrWhiteSpace; both lead to
                    // geocoding.
                    if (location.LatitudeLongitude == null || String.IsNullOrWhiteSpace(location.LatitudeLongitude))
                    {
                        return await ToCoordinatesAsync(location.ToString());
                    }
                    else
                    {
                        return location.LatitudeLongitude.ParseCoordinates();
                    }
                }

                return new Coordinates();
            });
        }

        /// <summary>
        /// Geocodes an address string and takes the first result. Any exception, including the
        /// constructor's ArgumentException for a (0,0) result, is swallowed, and the default (0,0)
        /// is returned instead.
        /// </summary>
        public static async Task<Coordinates> ToCoordinatesAsync(this string address)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    // A null or empty result list gives a null location through FirstOrDefault and
                    // falls to the default return.
                    var locations = await Geocoding.GetLocationsAsync(address);
                    var location = locations?.FirstOrDefault();

                    if (location != null)
                    {
                        return new GeolocationExtensions.Coordinates(location.Latitude, location.Longitude);
                    }
                }
                catch { }

                return new Coordinates();
            });
        }

        /// <summary>
        /// Delegates to the Essentials distance calculation. Default (0,0) coordinates are measured
        /// as real points, not rejected.
        /// </summary>
        public static double DistanceTo(this Coordinates origin, Coordinates destination, DistanceUnits units = DistanceUnits.Kilometers) => Xamarin.Essentials.Location.CalculateDistance(origin.ToLocation(), destination.ToLocation(), units);

        /// <summary>
        /// Compares the distance, scaled by a unit factor, against App.LocationDriverProximity.
        /// Both branches give the same figure for the same ground distance: 1.609 km / 0.001 ≈
        /// 1609, and 1 mile / 0.00062137 ≈ 1609, so the threshold does not depend on units.
        /// </summary>
        public static bool IsProximateTo(this Coordinates origin, Coordinates destination, DistanceUnits units = DistanceUnits.Kilometers)
        {
            switch (units)
            {
                case DistanceUnits.Miles:
                    {
                        // For example, 0.5 miles / 0.00062137 ≈ 805, which is then compared with
                        // the proximity setting.
                        return origin.DistanceTo(destination, units) / 0.00062137 <= App.LocationDriverProximity;
                    }
                default:
                    {
                        // The default branch covers kilometres. For example, 0.25 km / 0.001 =
                        // 250.
                        return origin.DistanceTo(destination, units) / 0.001 <= App.LocationDriverProximity;
                    }
            }
        }

        /// <summary>
        /// ToCoordinates runs the validating constructor, so an origin at (0,0) makes the returned
        /// task fault with ArgumentException. A destination that cannot be resolved becomes (0,0)
        /// and is measured as such.
        /// </summary>
        public static async Task<bool> IsProximateToAsync(this Xamarin.Essentials.Location origin, Location destination, DistanceUnits units = DistanceUnits.Kilometers)
        {
            return await Task.Run(async () =>
            {
                var originCoordinates = origin.ToCoordinates();
                var destinationCoordinates = await destination.ToCoordinatesAsync();

                return originCoordinates.IsProximateTo(destinationCoordinates, units);
            });
        }

        /// <summary>
        /// Same as the overload above, but the origin is already a Coordinates value, so no
        /// conversion or validation happens for it.
        /// </summary>
        public static async Task<bool> IsProximateToAsync(this Coordinates origin, Location destination, DistanceUnits units = DistanceUnits.Kilometers)
        {
            return await Task.Run(async () =>
            {
                var destinationCoordinates = await destination.ToCoordinatesAsync();

                return origin.IsProximateTo(destinationCoordinates, units);
            });
        }

        /// <summary>
        /// Returns true on every platform except iOS. On iOS it waits synchronously for the scheme
        /// check. Any exception is logged and reported as false.
        /// </summary>
        public static bool GoogleMapsAvailable()
        {
            try
            {
                return Device.RuntimePlatform == Device.iOS ? Xamarin.Essentials.Launcher.CanOpenAsync(GeolocationExtensions.QUERY_SCHEME_GOOGLE).Result : true;
            }
            catch (Exception ex)
            {
                new ErrorLog(ex).Send(true);
            }
            return false;
        }

        /// <summary>
        /// Builds a Google Maps directions link to a coordinate pair. The mode maps to bicycling,
        /// transit or walking, and anything else, including Default and None, maps to driving.
        /// </summary>
        public static string ToGoogleMapsUrl(this Coordinates coordinates, NavigationMode mode = NavigationMode.Driving)
        {
            try
            {
                var url = new StringBuilder();

                if (Device.RuntimePlatform == Device.iOS)
                {
                    url.Append(QUERY_SCHEME_GOOGLE);
                    url.Append("?daddr=");
                    url.Append(coordinates.Latitude.ToString(CultureInfo.InvariantCulture));
                    url.Append(",");
                    url.Append(coordinates.Longitude.ToString(CultureInfo.InvariantCulture));
                    url.Append("&directionsmode=");
                    switch (mode)
                    {
                        case NavigationMode.Bicycling:
                            {
                                url.Append(NavigationMode.Bicycling.ToString().ToLower());
                                break;
                            }
                        case NavigationMode.Transit:
                            {
                                url.Append(NavigationMode.Transit.ToString().ToLower());
                                break;
                            }
                        case NavigationMode.Walking:
                            {
                                url.Append(NavigationMode.Walking.ToString().ToLower());
                                break;
                            }
                        default:
                            {
                                url.Append(NavigationMode.Driving.ToString().ToLower());
                                break;
                            }
                    }
                }
                else
                {
                    url.Append(URL_GOOGLE_MAPS_DIR);
                    url.Append("&destination=");
                    url.Append(coordinates.Latitude.ToString(CultureInfo.InvariantCulture));
                    url.Append(",");
                    url.Append(coordinates.Longitude.ToString(CultureInfo.InvariantCulture));
                    url.Append("&travelmode=");
                    switch (mode)
                    {
                        case NavigationMode.Bicycling:
                            {
                                url.Append(NavigationMode.Bicycling.ToString().ToLower());
                                break;
                            }
                        case NavigationMode.Transit:
                            {
                                url.Append(NavigationMode.Transit.ToString().ToLower());
                                break;
                            }
                        case NavigationMode.Walking:
                            {
                                url.Append(NavigationMode.Walking.ToString().ToLower());
                                break;
                            }
                        default:
                            {
                                url.Append(NavigationMode.Driving.ToString().ToLower());
                                break;
                            }
                    }
                }

                return url.ToString();
            }
            catch (Exception ex)
            {
                new ErrorLog(ex).Send(true);
            }
            
            // The bare scheme is returned after the error is logged, so callers always receive a
            // string.
            return QUERY_SCHEME_GOOGLE;
        }

        /// <summary>
        /// Builds a Google Maps directions link from the placemark's address parts. The parts are
        /// lowercased, stripped of reserved characters, joined with ",+" separators, and placed in
        /// the same platform-specific form as the coordinate overload.
        /// </summary>
        public static string ToGoogleMapsUrl(this Placemark placemark, NavigationMode mode = NavigationMode.Driving)
        {
            try
            {
                var url = new StringBuilder();
                // A missing address part counts as empty.
                var state = placemark.AdminArea?.ToLower() ?? string.Empty;
                var country = placemark.CountryName?.ToLower() ?? string.Empty;
                var city = placemark.Locality?.ToLower() ?? string.Empty;
                var street = placemark.Thoroughfare?.ToLower() ?? string.Empty;

                // Trim and removal run for every reserved character, so the result is the same as
                // one trim followed by removing all of them. Inner spaces survive until they are
                // replaced with '+' below.
                foreach(var c in CHARS_GOOGLE_MAPS_API_RESERVED)
                {
                    state = state.Trim().Replace(c.ToString(), "");
                    country = country.Trim().Replace(c.ToString(), "");
                    city = city.Trim().Replace(c.ToString(), "");
                    street = street.Trim().Replace(c.ToString(), "");
                }

                // Stays empty when every part is blank, which gives a URL with an empty
                // destination.
                var address = string.Empty;

                // Parts are joined as street, city, state, country. A ",+" goes before a part only
                // when a part before it is present, so "12 Main St." in "Springfield" gives
                // "12+main+st,+springfield".
                if (!string.IsNullOrWhiteSpace(street))
                {
                    // Each space and each underscore becomes one '+', so runs of spaces give runs
                    // of '+'.
                    address += street.Replace(' ','+').Replace('_', '+');
                }
                if (!string.IsNullOrWhiteSpace(city))
                {
                    if (address.Length > 0) address += ",+";
                    address += city.Replace(' ', '+').Replace('_', '+');
                }
                if (!string.IsNullOrWhiteSpace(state))
                {
                    if (address.Length > 0) address += ",+";
                    address += state.Replace(' ', '+').Replace('_', '+');
                }
                if (!string.IsNullOrWhiteSpace(country))
                {
                    if (address.Length > 0) address += ",+";
                    address += country.Replace(' ', '+').Replace('_', '+');
                }

                // The platform branch matches ToGoogleMapsUrl(Coordinates), with the joined
                // address in place of the lat,long pair.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    url.Append(QUERY_SCHEME_GOOGLE);
                    url.Append("?daddr=");
                    url.Append(address);
                    url.Append("&directionsmode=");
                    switch (mode)
                    {
                        case NavigationMode.Bicycling:
                            {
                                url.Append(NavigationMode.Bicycling.ToString().ToLower());
                                break;
                            }
                        case NavigationMode.Transit:
                            {
                                url.Append(NavigationMode.Transit.ToString().ToLower());
                                break;
                            }
                        case NavigationMode.Walking:
                            {
                                url.Append(NavigationMode.Walking.ToString().ToLower());
                                break;
                            }
                        default:
                            {
                                url.Append(NavigationMode.Driving.ToString().ToLower());
                                break;
                            }
                    }
                }
                else
                {
                    url.Append(URL_GOOGLE_MAPS_DIR);
                    url.Append("&destination=");
                    url.Append(address);
                    url.Append("&travelmode=");
                    switch (mode)
                    {
                        case NavigationMode.Bicycling:
                            {
                                url.Append(NavigationMode.Bicycling.ToString().ToLower());
                                break;
                            }
                        case NavigationMode.Transit:
                            {
                                url.Append(NavigationMode.Transit.ToString().ToLower());
                                break;
                            }
                        case NavigationMode.Walking:
                            {
                                url.Append(NavigationMode.Walking.ToString().ToLower());
                                break;
                            }
                        default:
                            {
                                url.Append(NavigationMode.Driving.ToString().ToLower());
                                break;
                            }
                    }
                }

                return url.ToString();
            }
            catch (Exception ex)
            {
                new ErrorLog(ex).Send(true);
            }

            // Also returned when placemark is null, because the first property read throws inside
            // the try block and is logged.
            return QUERY_SCHEME_GOOGLE;
        }

        public static string ToWazeUrl(this Coordinates coordinates)
        {
            try
            {
                var url = new StringBuilder();
                url.Append(URL_WAZE);
                url.Append("?ll=");
                url.Append(coordinates.Latitude.ToString(CultureInfo.InvariantCulture));
                url.Append(",");
                url.Append(coordinates.Longitude.ToString(CultureInfo.InvariantCulture));
                url.Append("&navigate=yes");

                return url.ToString();
            }
            catch (Exception ex)
            {
                new ErrorLog(ex).Send(true);
            }

            // Fallback after a logged error, so callers always receive a string.
            return URL_WAZE;
        }

        /// <summary>
        /// Builds a Waze search link from the address parts, joined by single spaces. A space goes
        /// before a part only when a part before it is present.
        /// </summary>
        public static string ToWazeUrl(this Placemark placemark)
        {
            try
            {
                var url = new StringBuilder();
                // A missing address part counts as empty.
                var state = placemark.AdminArea?.ToLower() ?? string.Empty;
                var country = placemark.CountryName?.ToLower() ?? string.Empty;
                var city = placemark.Locality?.ToLower() ?? string.Empty;
                var street = placemark.Thoroughfare?.ToLower() ?? string.Empty;

                url.Append(URL_WAZE);
                url.Append("?q=");
                // Length right after "?q=", so a longer builder means at least one part is already
                // written and the next part needs a separator.
                int start = url.Length;

                if (!string.IsNullOrWhiteSpace(street))
                {
                    // Each part is escaped on its own; the reserved-character list is not applied
                    // here.
                    url.Append(Uri.EscapeDataString(street));
                }
                if (!string.IsNullOrWhiteSpace(city))
                {
                    if (url.Length > start) url.Append(" ");
                    url.Append(Uri.EscapeDataString(city));
                }
                if (!string.IsNullOrWhiteSpace(state))
                {
                    if (url.Length > start) url.Append(" ");
                    url.Append(Uri.EscapeDataString(state));
                }
                if (!string.IsNullOrWhiteSpace(country))
                {
                    if (url.Length > start) url.Append(" ");
                    url.Append(Uri.EscapeDataString(country));
                }

                url.Append("&navigate=yes");

                // Parsing and re-serialising the URI escapes the literal joining spaces as well,
                // so "12 main st" then "springfield" comes out as
                // "q=12%20main%20st%20springfield".
                return new Uri(url.ToString()).AbsoluteUri;
            }
            catch (Exception ex)
            {
                new ErrorLog(ex).Send(true);
            }

            // Returned when building or URI parsing throws, including for a null placemark, after
            // the error is logged.
            return URL_WAZE;
        }
    }
}
