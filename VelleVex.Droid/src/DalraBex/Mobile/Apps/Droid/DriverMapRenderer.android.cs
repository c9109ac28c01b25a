/*
 * Draws the driver's map on Android with Google Maps. Route stops appear as custom marker images,
 * picked by stop type and scaled to the screen size. The map gets a dark style when the app uses
 * the dark theme. Tapping a marker's info window opens that stop's upcoming order. The click
 * handler is attached once the native map is ready and detached when the element is replaced.
 */
using System;

using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Runtime;
using Android.Views;

using DalraBex.Mobile.Apps;
using DalraBex.Mobile.Apps.Droid;
using DalraBex.Mobile.Common;
using static DalraBex.Mobile.Common.Order;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Platform.Android;

using Bitmap = Android.Graphics.Bitmap;
using Location = DalraBex.Mobile.Common.Location;
using Math = System.Math;
using Position = Xamarin.Forms.Maps.Position;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(DriverMap), typeof(DriverMapRenderer))]

namespace DalraBex.Mobile.Apps.Droid
{
    /// <summary>
    /// The renderer is its own info window adapter, which OnMapReady registers on the map.
    /// </summary>
    public class DriverMapRenderer : MapRenderer, GoogleMap.IInfoWindowAdapter
    {
        private DriverMap Instance
        {
            get;
            set;
        }

        public DriverMapRenderer(Context context) : base(context)
        {
            // Do nothing.
        }

        /// <summary>
        /// The handler is removed here because OnMapReady adds it again for the new map, so a
        /// reused renderer would otherwise react to each click twice.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Maps.Map> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null)
            {
                NativeMap.InfoWindowClick -= OnInfoWindowClick;
            }

            if (e.NewElement is DriverMap map)
            {
                Instance = map;
            }
        }

        protected override void OnMapReady(GoogleMap map)
        {
            base.OnMapReady(map);

            NativeMap.InfoWindowClick += OnInfoWindowClick;

            if (App.IsDarkTheme)
            {
                map.SetMapStyle(MapStyleOptions.LoadRawResourceStyle(Context, Resource.Raw.googlemap_dark));
            }

            // Both adapter methods return null, so Google Maps falls back to its default info
            // window showing the marker's title and snippet.
            map.SetInfoWindowAdapter(this);
        }

        public View GetInfoContents(Marker marker)
        {
            return null;
        }

        public View GetInfoWindow(Marker marker)
        {
            return null;
        }

        /// <summary>
        /// Every pin gets its label as title and its address as snippet. Only pins whose binding
        /// context is a RouteStopPin get a custom icon; other pins keep the default marker.
        /// </summary>
        protected override MarkerOptions CreateMarker(Xamarin.Forms.Maps.Pin pin)
        {
            var marker = new MarkerOptions();
            marker.SetTitle(pin.Label);
            marker.SetSnippet(pin.Address);
            marker.SetPosition(new LatLng(pin.Position.Latitude, pin.Position.Longitude));

            if (pin.BindingContext is RouteStopPin stopPin)
            {
                Location location = stopPin.Location;
                RouteStopType stopType = stopPin.StopType;
                Position position = location?.MapPosition ?? default;

                Bitmap bitmapImage = null;
                Bitmap bitmapAdjusted = null;
                BitmapDescriptor icon = null;

                // The icon size follows the display's shorter side in pixels. A 720x1280 screen
                // gives 720, which is at most 720, so the icon is 58px; a 1080x2340 screen gives
                // 1080, which keeps the 92px size.
                double shortestSizeInPixels = Math.Min(DeviceDisplay.MainDisplayInfo.Height, DeviceDisplay.MainDisplayInfo.Width);
                int imageWidth = 92;
                int imageHeight = 92;

                switch (shortestSizeInPixels)
                {
                    case <= 720d:
                        imageWidth = 58;
                        imageHeight = 58;
                        break;
                    default:
                        // Do nothing. Using 92px dimensions by default.
                        break;
                }

                // The stop's own location replaces the position taken from the pin above.
                marker.SetPosition(new LatLng(position.Latitude, position.Longitude));

                switch (stopType)
                {
                    case RouteStopType.Collection:
                        bitmapImage = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pickup_marker_stop);
                        // With filtering off the scale is nearest-neighbour, so edges stay sharp
                        // and are not smoothed.
                        bitmapAdjusted = Bitmap.CreateScaledBitmap(bitmapImage, imageWidth, imageHeight, false);
                        icon = BitmapDescriptorFactory.FromBitmap(bitmapAdjusted);
                        marker.SetIcon(icon);
                        break;
                    case RouteStopType.Delivery:
                        bitmapImage = BitmapFactory.DecodeResource(Resources, Resource.Drawable.dropoff_marker_stop);
                        bitmapAdjusted = Bitmap.CreateScaledBitmap(bitmapImage, imageWidth, imageHeight, false);
                        icon = BitmapDescriptorFactory.FromBitmap(bitmapAdjusted);
                        marker.SetIcon(icon);
                        break;
                    // Hybrid stops reuse the collection image, so they look the same as collection
                    // stops on the map.
                    case RouteStopType.Hybrid:
                        bitmapImage = BitmapFactory.DecodeResource(Resources, Resource.Drawable.pickup_marker_stop);
                        bitmapAdjusted = Bitmap.CreateScaledBitmap(bitmapImage, imageWidth, imageHeight, false);
                        icon = BitmapDescriptorFactory.FromBitmap(bitmapAdjusted);
                        marker.SetIcon(icon);
                        break;
                    // A stop type of None throws while the marker is being built. Stop type values
                    // not listed in this switch keep the default marker icon.
                    case RouteStopType.None:
                        throw new InvalidOperationException("RouteStopPin cannot initialize stop type of 'None'.");
                }
            }

            return marker;
        }

        /// <summary>
        /// Because the event handler is async void, any exception thrown by ShowUpcomingOrderAsync
        /// is not caught here.
        /// </summary>
        private async void OnInfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            // Maps the native marker back to its Forms pin; only pins bound to a RouteStopPin lead
            // to an action.
            Xamarin.Forms.Maps.Pin markerPin = GetPinForMarker(e.Marker);

            if (markerPin != null)
            {
                if (markerPin.BindingContext is RouteStopPin pin)
                {
                    await pin.ShowUpcomingOrderAsync();
                }
            }
        }
    }
}
