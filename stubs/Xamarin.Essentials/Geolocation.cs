// Stand-in for Xamarin.Essentials' location APIs, the device build (the served package is only the reference build,
// which throws here): Location, Geolocation, Geocoding, Placemark and Map. Only the members this app uses. The GPS fix
// is Android.DeviceState.Location; there is no geocoder (no matches); map launches are recorded, not performed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android;

namespace Xamarin.Essentials
{
	public class Location
	{
		public Location() { }

		public Location(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
			Timestamp = DateTimeOffset.UtcNow;
		}

		public Location(Location point)
		{
			Latitude = point.Latitude;
			Longitude = point.Longitude;
			Timestamp = point.Timestamp;
			IsFromMockProvider = point.IsFromMockProvider;
		}

		public DateTimeOffset Timestamp { get; set; }

		public double Latitude { get; set; }

		public double Longitude { get; set; }

		public bool IsFromMockProvider { get; set; }

		/// <summary>Great-circle distance (haversine formula, mean Earth radius 6371 km; 1 mile = 1.609344 km).</summary>
		public static double CalculateDistance(Location locationStart, Location locationEnd, DistanceUnits units)
		{
			double Radians(double degrees) => degrees * Math.PI / 180;
			double dLat = Radians(locationEnd.Latitude - locationStart.Latitude);
			double dLon = Radians(locationEnd.Longitude - locationStart.Longitude);
			double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Radians(locationStart.Latitude)) * Math.Cos(Radians(locationEnd.Latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
			double kilometers = 6371 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
			return units == DistanceUnits.Miles ? kilometers / 1.609344 : kilometers;
		}
	}

	public enum DistanceUnits { Kilometers = 0, Miles = 1 }

	public enum GeolocationAccuracy { Default = 0, Lowest = 1, Low = 2, Medium = 3, High = 4, Best = 5 }

	public class GeolocationRequest
	{
		public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
		{
			DesiredAccuracy = accuracy;
			Timeout = timeout;
		}

		public TimeSpan Timeout { get; set; }

		public GeolocationAccuracy DesiredAccuracy { get; set; }
	}

	public static class Geolocation
	{
		/// <summary>The device's fix now; null when it has none. Throws PermissionException when LocationWhenInUse is denied.</summary>
		public static Task<Location> GetLocationAsync(GeolocationRequest request)
		{
			Permissions.EnsureGranted<Permissions.LocationWhenInUse>();
			var fix = DeviceState.Location;
			return Task.FromResult(fix == null ? null : new Location(fix) { Timestamp = DateTimeOffset.UtcNow });
		}

		public static Task<Location> GetLastKnownLocationAsync()
		{
			Permissions.EnsureGranted<Permissions.LocationWhenInUse>();
			var fix = DeviceState.Location;
			return Task.FromResult(fix == null ? null : new Location(fix));
		}
	}

	public static class Geocoding
	{
		/// <summary>The device has no geocoder: no matches.</summary>
		public static Task<IEnumerable<Location>> GetLocationsAsync(string address) => Task.FromResult<IEnumerable<Location>>(new Location[0]);
	}

	public class Placemark
	{
		public string CountryName { get; set; }

		public string PostalCode { get; set; }

		public string Thoroughfare { get; set; }

		public string Locality { get; set; }

		public string AdminArea { get; set; }
	}

	public enum NavigationMode { None = 0, Default = 1, Bicycling = 2, Driving = 3, Transit = 4, Walking = 5 }

	public class MapLaunchOptions
	{
		public string Name { get; set; }

		public NavigationMode NavigationMode { get; set; }
	}

	/// <summary>Map launches are recorded ("map: ..."), not performed.</summary>
	public static class Map
	{
		public static Task OpenAsync(double latitude, double longitude, MapLaunchOptions options)
		{
			DeviceState.Record("map", $"{latitude},{longitude} {options?.Name} ({options?.NavigationMode})");
			return Task.CompletedTask;
		}

		public static Task OpenAsync(Placemark placemark, MapLaunchOptions options)
		{
			DeviceState.Record("map", $"{placemark.Thoroughfare}, {placemark.Locality}, {placemark.AdminArea} {placemark.PostalCode}, {placemark.CountryName} {options?.Name} ({options?.NavigationMode})");
			return Task.CompletedTask;
		}
	}
}
