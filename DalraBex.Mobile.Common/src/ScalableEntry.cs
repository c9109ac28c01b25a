/*
 * Makes an Entry that keeps its text on a single line, with font size, height and width requests
 * and colors driven by its own bindable properties. Setting one of these properties runs a static
 * callback that scales the number by the app's text scaling factor or converts the color for the
 * theme, then stores the result in the Entry's base property. The text and placeholder callbacks
 * read the custom background value so that their contrast follows it. The constructor applies the
 * themed default colors directly. Each text change is passed to the base handler as a single-line
 * string. Property notifications are sent on the main thread.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalableEntry : Entry
    {
        /// <summary>
        /// The default already includes TextScalingFactor, but it is never passed through
        /// OnFontSizeChanged. Only values that differ from the current one are scaled.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create("FontSizeProperty",
                                    typeof(double),
                                    typeof(ScalableEntry),
                                    12.0 * App.TextScalingFactor,
                                    propertyChanged: OnFontSizeChanged);

        public static readonly BindableProperty HeightRequestProperty =
            BindableProperty.Create("HeightRequestProperty",
                                    typeof(double),
                                    typeof(ScalableEntry),
                                    -1.0,
                                    propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty WidthRequestProperty =
            BindableProperty.Create("WidthRequestProperty",
                                    typeof(double),
                                    typeof(ScalableEntry),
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
                                    typeof(ScalableEntry),
                                    App.Colors.Entry.PlaceholderColor,
                                    propertyChanged: OnPlaceholderColorChanged);

        public ScalableEntry()
        {
            // These use the same App.Colors.Entry values as the property defaults. They are
            // assigned to the base properties, because defaults raise no change callback.
            BackgroundColor = App.Colors.Entry.BackgroundColor.ToThemeBackColor();
            // TextColor and PlaceholderColor are converted against the themed BackgroundColor that
            // was just set, so the background line must stay first.
            TextColor = App.Colors.Entry.TextColor.ToThemeFontColor(BackgroundColor);
            PlaceholderColor = App.Colors.Entry.PlaceholderColor.ToThemeFontColor(BackgroundColor);
        }

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());
        }

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // This uses the unconverted color from the custom BackgroundColorProperty, which can
            // differ from the themed background set in the constructor.
            bindable.SetValue(Entry.TextColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }

        private static void OnPlaceholderColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(Entry.PlaceholderColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }

        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Worked example: 12 with a TextScalingFactor of 1.5 and a SystemFontScalingFactor of
            // 1.2 gives 12 × 1.5 / 1.2 = 15.
            bindable.SetValue(Entry.FontSizeProperty, ((double)newValue) * App.TextScalingFactor / App.SystemFontScalingFactor);
        }

        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Height and width are multiplied only by the app factor. A request of 44 with a
            // factor of 1.5 becomes 66.
            bindable.SetValue(VisualElement.HeightRequestProperty, ((double)newValue * App.TextScalingFactor));
        }

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, ((double)newValue * App.TextScalingFactor));
        }

        /// <summary>
        /// The base handler receives the converted text, not the raw new value. Any handling of the
        /// text change in the base class therefore sees a single-line string.
        /// </summary>
        protected override void OnTextChanged(string oldValue, string newValue) => base.OnTextChanged(oldValue, newValue.ToSingleLineString());

        /// <summary>
        /// async void: when called from a background thread, the base notification is queued to the
        /// main thread and the caller goes on without waiting for it.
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
                // Errors from the base notification are caught here and sent to ErrorLog, so they
                // never reach the code that changed the property.
                await new ErrorLog(ex).SendAsync(true);
            }
        }
    }
}
