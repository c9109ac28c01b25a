// Stand-in for Google Play Services: Android.Gms.Common, .Tasks, .Extensions and .Maps (Xamarin.GooglePlayServices.*;
// there is no Android device or Google service here): only the members this app uses. Play Services are available; the
// map keeps its markers and lets a test tap an info window.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.OS;
using View = Android.Views.View;

namespace Android.Gms.Common
{
	public static class ConnectionResult
	{
		public const int Success = 0;
	}

	public class GoogleApiAvailability : Java.Lang.Object
	{
		GoogleApiAvailability() { }

		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

		public int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;

		public bool IsUserResolvableError(int errorCode) => false;
	}
}

namespace Android.Gms.Tasks
{
	/// <summary>A Play Services task, already complete with its result.</summary>
	public class Task : Java.Lang.Object
	{
		internal Task(Java.Lang.Object result) => Result = result;

		internal Java.Lang.Object Result { get; }
	}
}

namespace Android.Gms.Extensions
{
	public static class TasksExtensions
	{
		public static System.Threading.Tasks.Task<TResult> AsAsync<TResult>(this Android.Gms.Tasks.Task task) where TResult : Java.Lang.Object
			=> System.Threading.Tasks.Task.FromResult((TResult)task.Result);
	}
}

namespace Android.Gms.Maps
{
	/// <summary>Holds the map (Map) that the renderer's OnMapReady gets.</summary>
	public class MapView : Android.Views.ViewGroup
	{
		public MapView(Context context) : base(context) { }

		/// <summary>Stand-in only: the map this view shows, where a test reads the markers and taps info windows.</summary>
		public GoogleMap Map { get; } = new GoogleMap();
	}

	public sealed class GoogleMap : Java.Lang.Object
	{
		readonly List<Marker> _markers = new List<Marker>();

		internal GoogleMap() { }

		/// <summary>The markers on the map, in the order added.</summary>
		public IReadOnlyList<Marker> Markers
		{
			get { lock (_markers) return _markers.ToArray(); }
		}

		public MapStyleOptions MapStyle { get; private set; }

		public IInfoWindowAdapter InfoWindowAdapter { get; private set; }

		public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;

		public bool SetMapStyle(MapStyleOptions style)
		{
			MapStyle = style;
			return true;
		}

		public void SetInfoWindowAdapter(IInfoWindowAdapter adapter) => InfoWindowAdapter = adapter;

		public Marker AddMarker(MarkerOptions options)
		{
			var marker = new Marker(options);
			lock (_markers) _markers.Add(marker);
			return marker;
		}

		public void Clear()
		{
			lock (_markers) _markers.Clear();
		}

		/// <summary>The device's user taps the marker's info window: InfoWindowClick is raised on the main thread, after the current message.</summary>
		public void ClickInfoWindow(Marker marker)
			=> new Handler(Looper.MainLooper).Post(() => InfoWindowClick?.Invoke(this, new InfoWindowClickEventArgs(marker)));

		public interface IInfoWindowAdapter
		{
			View GetInfoContents(Marker marker);
			View GetInfoWindow(Marker marker);
		}

		public class InfoWindowClickEventArgs : EventArgs
		{
			public InfoWindowClickEventArgs(Marker marker) => Marker = marker;

			public Marker Marker { get; }
		}
	}
}

namespace Android.Gms.Maps.Model
{
	public sealed class LatLng : Java.Lang.Object
	{
		public LatLng(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		public double Latitude { get; }
		public double Longitude { get; }
	}

	public sealed class BitmapDescriptor : Java.Lang.Object
	{
		internal BitmapDescriptor(Android.Graphics.Bitmap bitmap) => Bitmap = bitmap;

		public Android.Graphics.Bitmap Bitmap { get; }
	}

	public static class BitmapDescriptorFactory
	{
		public static BitmapDescriptor FromBitmap(Android.Graphics.Bitmap image) => new BitmapDescriptor(image);
	}

	public sealed class MapStyleOptions : Java.Lang.Object
	{
		MapStyleOptions(int resourceId) => ResourceId = resourceId;

		/// <summary>The raw resource the style was loaded from.</summary>
		public int ResourceId { get; }

		public static MapStyleOptions LoadRawResourceStyle(Context context, int resourceId) => new MapStyleOptions(resourceId);
	}

	public class MarkerOptions : Java.Lang.Object
	{
		public string Title { get; private set; }
		public string Snippet { get; private set; }
		public LatLng Position { get; private set; }
		public BitmapDescriptor Icon { get; private set; }

		public MarkerOptions SetTitle(string title)
		{
			Title = title;
			return this;
		}

		public MarkerOptions SetSnippet(string snippet)
		{
			Snippet = snippet;
			return this;
		}

		public MarkerOptions SetPosition(LatLng position)
		{
			Position = position;
			return this;
		}

		public MarkerOptions SetIcon(BitmapDescriptor icon)
		{
			Icon = icon;
			return this;
		}
	}

	public sealed class Marker : Java.Lang.Object
	{
		internal Marker(MarkerOptions options)
		{
			Title = options.Title;
			Snippet = options.Snippet;
			Position = options.Position;
			Icon = options.Icon;
		}

		public string Title { get; }
		public string Snippet { get; }
		public LatLng Position { get; }
		public BitmapDescriptor Icon { get; }
	}
}
