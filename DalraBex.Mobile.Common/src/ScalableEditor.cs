/*
 * Makes an Editor whose font size, height and width requests and background, text and placeholder
 * colors come from its own bindable properties. Each change callback scales the number or converts
 * the color for the current theme, then writes the result into the Editor's real property. Text
 * and placeholder colors are converted against a background color, so that contrast follows the
 * background. Defaults never raise change callbacks, so the constructor sets the themed starting
 * colors itself. Property change notifications are sent on the main thread, and failures are
 * logged.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalableEditor : Editor
    {
        /// <summary>
        /// Only a value set after construction is scaled. Setting a value equal to the current one
        /// raises no callback, so assigning this default changes nothing on screen.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create("FontSizeProperty",
                                    typeof(double),
                                    typeof(ScalableEditor),
                                    12.0 * App.TextScalingFactor,
                                    propertyChanged: OnFontSizeChanged);

        public static readonly BindableProperty HeightRequestProperty =
            BindableProperty.Create("HeightRequestProperty",
                                    typeof(double),
                                    typeof(ScalableEditor),
                                    -1.0,
                                    propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty WidthRequestProperty =
            BindableProperty.Create("WidthRequestProperty",
                                    typeof(double),
                                    typeof(ScalableEditor),
                                    -1.0,
                                    propertyChanged: OnWidthRequestChanged);

        public static readonly BindableProperty BackgroundColorProperty =
            BindableProperty.Create("BackgroundColorProperty",
                                    typeof(Color),
                                    typeof(ScalableEntry),
                                    App.Colors.Entry.BackgroundColor,
                                    propertyChanged: OnBackgroundColorChanged);

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create("TextColorProperty",
                                    typeof(Color),
                                    typeof(ScalableEntry),
                                    App.Colors.Entry.TextColor,
                                    propertyChanged: OnTextColorChanged);

        public static readonly BindableProperty PlaceholderColorProperty =
            BindableProperty.Create("PlaceholderColorProperty",
                                    typeof(Color),
                                    typeof(ScalablePasswordEdit),
                                    App.Colors.Entry.PlaceholderColor,
                                    propertyChanged: OnPlaceholderColorChanged);

        public ScalableEditor()
        {
            // The background has to be set first, because the next two lines pass the already
            // themed BackgroundColor to ToThemeFontColor.
            BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            TextColor = ((Color)TextColorProperty.DefaultValue).ToThemeFontColor(BackgroundColor);
            // The placeholder color uses the same conversion against the background as the text
            // color, so both match the theme.
            PlaceholderColor = ((Color)PlaceholderColorProperty.DefaultValue).ToThemeFontColor(BackgroundColor);
        }

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());
        }

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // This reads the custom BackgroundColorProperty and not the themed base color. A text
            // color set later is therefore matched to the background as it was requested.
            bindable.SetValue(Editor.TextColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }

        private static void OnPlaceholderColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(Entry.PlaceholderColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }

        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The app factor is applied and the system factor is taken out. For example, 12 with
            // factors 2 and 1.5 gives 16.
            bindable.SetValue(Editor.FontSizeProperty, ((double)newValue) * App.TextScalingFactor / App.SystemFontScalingFactor);
        }

        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Multiplies only by TextScalingFactor. A height of 100 with a factor of 1.2 requests
            // 120.
            bindable.SetValue(VisualElement.HeightRequestProperty, ((double)newValue * App.TextScalingFactor));
        }
        
        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, ((double)newValue * App.TextScalingFactor));
        }

        /// <summary>
        /// Notifications raised off the main thread are sent to it and are not awaited by the
        /// caller. An exception from the base handler is logged through ErrorLog rather than passed
        /// on.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                if (MainThread.IsMainThread) base.OnPropertyChanged(propertyName);
                else await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync(true);
            }
        }
    }
}
