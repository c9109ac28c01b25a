/*
 * Android implementation of UI helpers: hiding the keyboard, showing, hiding and colouring the
 * status bar, measuring text, opening a navigation app and playing sound effects. Most methods act
 * on MainActivity.Instance and do nothing when it is null. HideStatusBar and ShowStatusBar share
 * _originalFlags, so ShowStatusBar restores whatever flags the last HideStatusBar saved.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Views.InputMethods;
using Android.Graphics;
using DalraBex.Mobile.Common;
using Android.Widget;
using Xamarin.Essentials;
using Platform = Xamarin.Essentials.Platform;
using static DalraBex.Mobile.Common.App;
using Android.Net;
using Android.Media;
using Color = Xamarin.Forms.Color;
using Uri = Android.Net.Uri;
using Xamarin.CommunityToolkit.Extensions;

[assembly: Xamarin.Forms.Dependency(typeof(VelleVex.Droid.UserInterfaceService))]

namespace VelleVex.Droid
{
    public class UserInterfaceService : IUserInterfaceService
    {
        #region Fields

        /// <summary>
        /// Zero until HideStatusBar runs, so calling ShowStatusBar first clears every window flag.
        /// </summary>
        private WindowManagerFlags _originalFlags { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// The user's system font scale, for example 1.0 at normal size and 1.3 when text is
        /// enlarged.
        /// </summary>
        public double GetFontScalingFactor() => Resources.System.Configuration.FontScale;

        public void HideKeyboard()
        {
            var context = Platform.CurrentActivity ?? Application.Context;
            var inputMethodManager = context.GetSystemService(Context.InputMethodService) as InputMethodManager;
            // Only an activity has a focused view; without a current activity the application
            // context is used and nothing is hidden.
            if (inputMethodManager != null && context is Activity)
            {
                var activity = context as Activity;
                // Null when no view has focus.
                var token = activity.CurrentFocus?.WindowToken;
                inputMethodManager.HideSoftInputFromWindow(token, HideSoftInputFlags.None);

                activity.Window.DecorView.ClearFocus();
            }
        }

        public void HideStatusBar()
        {
            if (MainActivity.Instance != null)
            {
                var attributes = MainActivity.Instance.Window.Attributes;
                // A second HideStatusBar call without ShowStatusBar in between overwrites the
                // saved flags with Fullscreen.
                _originalFlags = attributes.Flags;
                // Replaces all window flags with Fullscreen alone instead of adding it to the
                // existing flags.
                attributes.Flags = WindowManagerFlags.Fullscreen;
                // The attributes must be assigned back to the window for the change to take
                // effect.
                MainActivity.Instance.Window.Attributes = attributes;
            }
        }

        public void ShowStatusBar()
        {
            if (MainActivity.Instance != null)
            {
                var attributes = MainActivity.Instance.Window.Attributes;
                attributes.Flags = _originalFlags;
                MainActivity.Instance.Window.Attributes = attributes;
            }
        }

        public void SetStatusBarColor(Color color)
        {
            if (MainActivity.Instance != null)
            {
                // Xamarin.Forms colour channels range from 0 to 1 and are converted to 0–255
                // bytes; for example, opaque red becomes Argb(255, 255, 0, 0).
                var convertedColor = Android.Graphics.Color.Argb(color.GetByteAlpha(), color.GetByteRed(), color.GetByteGreen(), color.GetByteBlue());
                var dividerColor = Android.Graphics.Color.Argb(App.Colors.BaseDarkGray.GetByteAlpha(), App.Colors.BaseDarkGray.GetByteRed(), App.Colors.BaseDarkGray.GetByteGreen(), App.Colors.BaseDarkGray.GetByteBlue());
                MainActivity.Instance.Window.SetStatusBarColor(convertedColor);
                MainActivity.Instance.Window.SetNavigationBarColor(convertedColor);
                MainActivity.Instance.Window.NavigationBarDividerColor = dividerColor;
            }
        }

        /// <summary>
        /// Always throws, so callers must not use this on Android.
        /// </summary>
        public void SetToolBarItemColor(Color color) => throw new NotSupportedException("Dynamic setting of toolbar item colors is not supported on Android.");

        public double MeasureString(string text)
        {
            Rect bounds = new Rect();
            var textView = new TextView(Platform.AppContext);
            // Measures the whole string with a default TextView's paint, not the app's styled
            // font. A null text throws.
            textView.Paint.GetTextBounds(text, 0, text.Length, bounds);

            // Converts pixels to scale-independent units; for example, 300 px at a ScaledDensity
            // of 3.0 gives 100.
            return bounds.Width() / Resources.System.DisplayMetrics.ScaledDensity;
        }

        public void LaunchNavigation(App.NavigationApi provider, string url)
        {
            var activity = MainActivity.Instance;

            if (activity != null)
            {
                switch (provider)
                {
                    case NavigationApi.GoogleMaps:
                        try
                        {
                            var googleMapsIntent = new Intent(Intent.ActionView, Uri.Parse(url));
                            // Restricts the intent to the maps package. ResolveActivity returns
                            // null when that package is not installed, which leads to the store
                            // listing instead.
                            googleMapsIntent.SetPackage("com.google.android.apps.maps");
                            if (googleMapsIntent.ResolveActivity(activity.PackageManager) != null)
                            {
                                activity.StartActivity(googleMapsIntent);
                            }
                            else
                            {
                                var intent = new Intent(Intent.ActionView, Uri.Parse("market://details?id=com.google.android.apps.maps"));
                                activity.StartActivity(intent);
                            }
                        }
                        catch (ActivityNotFoundException)
                        {
                            var intent = new Intent(Intent.ActionView, Uri.Parse("market://details?id=com.google.android.apps.maps"));
                            activity.StartActivity(intent);
                        }

                        break;

                    case NavigationApi.Waze:
                        try
                        {
                            var wazeIntent = new Intent(Intent.ActionView, Uri.Parse(url));
                            // No package is set, so any app that handles the URL may open it; the
                            // store fallback runs only on ActivityNotFoundException.
                            activity.StartActivity(wazeIntent);
                        }
                        catch (ActivityNotFoundException)
                        {
                            var intent = new Intent(Intent.ActionView, Uri.Parse("market://details?id=com.waze"));
                            activity.StartActivity(intent);
                        }

                        break;
                }
            }
        }

        public void PlaySound(SoundEffect soundEffect)
        {
            // SoundEffect values other than the two cases leave the id at 0.
            int soundFileId = 0;

            switch (soundEffect)
            {
                case SoundEffect.ScanFail:
                    soundFileId = 2131689475;
                    break;
                case SoundEffect.ScanPass:
                    soundFileId = 2131689474;
                    break;
            }
            using (var player = MediaPlayer.Create(Application.Context, soundFileId))
            {
                player.SetVolume(100, 100);
                player.Start();
            }
        }

        #endregion
    }
}
