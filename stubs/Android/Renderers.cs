// Stand-in for the renderers and effects of Xamarin.Forms.Platform.Android and Xamarin.Forms.Maps.Android, and for the
// Android entry points of Xamarin.FormsMaps, NativeMedia (Xamarin.MediaGallery) and ZXing.Net.Mobile.Forms (there is no
// Android device here): only the members this app uses. Pages get no native views, so a renderer runs only when made
// and given its element, e.g. Registrar.Registered.GetHandlerForObject<MapRenderer>(map, context).SetElement(map).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Xamarin.Forms.Platform.Android;
using Context = Android.Content.Context;

namespace Xamarin.Forms.Platform.Android
{
	public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, global::Android.Views.View> { }

	public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement)
		{
			OldElement = oldElement;
			NewElement = newElement;
		}

		public TElement OldElement { get; }
		public TElement NewElement { get; }
	}

	public class ViewRenderer<TView, TNativeView> : global::Android.Views.ViewGroup, IRegisterable
		where TView : View where TNativeView : global::Android.Views.View
	{
		public ViewRenderer(Context context) : base(context) { }

		public TView Element { get; private set; }

		public TNativeView Control { get; private set; }

		/// <summary>Gives the renderer its element: OnElementChanged runs with the old and the new one.</summary>
		public void SetElement(VisualElement element)
		{
			var old = Element;
			Element = (TView)element;
			OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e) { }

		protected void SetNativeControl(TNativeView control) => Control = control;

		/// <summary>The native view takes or leaves the focus as asked.</summary>
		protected virtual void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e) => e.Result = true;
	}

	public class SearchBarAppCompatRenderer : ViewRenderer<SearchBar, global::Android.Views.View>
	{
		public SearchBarAppCompatRenderer(Context context) : base(context) { }
	}
}

namespace Xamarin.Forms.Maps.Android
{
	/// <summary>
	/// Shows the map's pins as markers: when it gets a map it makes its MapView, calls OnMapReady with the view's map,
	/// and from then on adds a marker made by CreateMarker for each pin, anew whenever Pins changes.
	/// </summary>
	public class MapRenderer : ViewRenderer<Map, MapView>
	{
		readonly Dictionary<Marker, Pin> _pins = new Dictionary<Marker, Pin>();

		protected GoogleMap NativeMap;

		public MapRenderer(Context context) : base(context) { }

		protected override void OnElementChanged(ElementChangedEventArgs<Map> e)
		{
			base.OnElementChanged(e);
			if (e.OldElement != null) ((INotifyCollectionChanged)e.OldElement.Pins).CollectionChanged -= OnPinsChanged;
			if (e.NewElement == null) return;
			((INotifyCollectionChanged)e.NewElement.Pins).CollectionChanged += OnPinsChanged;
			if (Control == null)
			{
				SetNativeControl(new MapView(Context));
				OnMapReady(Control.Map);
			}
			else AddMarkers();
		}

		protected virtual void OnMapReady(GoogleMap map)
		{
			NativeMap = map;
			AddMarkers();
		}

		protected virtual MarkerOptions CreateMarker(Pin pin)
			=> new MarkerOptions().SetTitle(pin.Label).SetSnippet(pin.Address).SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude));

		protected Pin GetPinForMarker(Marker marker) => marker != null && _pins.TryGetValue(marker, out var pin) ? pin : null;

		void OnPinsChanged(object sender, NotifyCollectionChangedEventArgs e) => AddMarkers();

		void AddMarkers()
		{
			if (NativeMap == null || Element == null) return;
			NativeMap.Clear();
			_pins.Clear();
			foreach (var pin in Element.Pins) _pins[NativeMap.AddMarker(CreateMarker(pin))] = pin;
		}
	}
}

namespace Xamarin
{
	public static class FormsMaps
	{
		public static bool IsInitialized { get; private set; }

		public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle) => IsInitialized = true;
	}
}

namespace NativeMedia
{
	/// <summary>The Android entry points; the gallery and camera results come from MediaGallery.NextResult, not from activity results.</summary>
	public static class Platform
	{
		public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle) { }

		public static bool CheckCanProcessResult(int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent intent) => false;

		public static void OnActivityResult(int requestCode, global::Android.App.Result resultCode, global::Android.Content.Intent intent) { }
	}
}

namespace ZXing.Net.Mobile.Forms.Android
{
	public static class Platform
	{
		public static void Init() { }
	}
}
