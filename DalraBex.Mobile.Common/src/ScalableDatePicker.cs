/*
 * Wraps DatePicker so that its font size, size requests and colors are set through its own
 * bindable properties. Each property's change callback turns the new value into the one the
 * control should use, either by multiplying it by the app's text scaling factor or by passing the
 * color through the theme conversion, and writes the result into the matching underlying property.
 * The constructor applies the themed default colors itself, because a property's default value
 * never raises its change callback. Property change notifications are moved onto the main thread.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalableDatePicker : DatePicker
    {
        /// <summary>
        /// The default of 14 times TextScalingFactor is only what this property reports. The drawn
        /// font size changes only when a different value is set and OnFontSizeChanged runs.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create("FontSizeProperty",
                                    typeof(double),
                                    typeof(ScalablePicker),
                                    14.0 * App.TextScalingFactor,
                                    propertyChanged: OnFontSizeChanged);

        public static readonly BindableProperty HeightRequestProperty =
            BindableProperty.Create("HeightRequestProperty",
                                    typeof(double),
                                    typeof(ScalablePicker),
                                    -1.0,
                                    propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty WidthRequestProperty =
            BindableProperty.Create("WidthRequestProperty",
                                    typeof(double),
                                    typeof(ScalablePicker),
                                    -1.0,
                                    propertyChanged: OnWidthRequestChanged);

        public static readonly BindableProperty BackgroundColorProperty =
            BindableProperty.Create("BackgroundColorProperty",
                                    typeof(Xamarin.Forms.Color),
                                    typeof(ScalablePicker),
                                    App.Colors.White,
                                    propertyChanged: OnBackgroundColorChanged);

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create("TextColorProperty",
                                    typeof(Xamarin.Forms.Color),
                                    typeof(ScalablePicker),
                                    App.Font.Colors.Black,
                                    propertyChanged: OnTextColorChanged);

        public ScalableDatePicker()
        {
            // This assigns the base BackgroundColor, so the custom BackgroundColorProperty keeps
            // its unconverted default. OnTextColorChanged later reads that default.
            BackgroundColor = ((Xamarin.Forms.Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            TextColor = ((Xamarin.Forms.Color)TextColorProperty.DefaultValue).ToThemeFontColor();
        }

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());
        }

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Contrast is worked out against the color held in the custom BackgroundColorProperty,
            // which is the requested color before ToThemeBackColor, not the themed color the
            // control shows.
            bindable.SetValue(Picker.TextColorProperty, ((Xamarin.Forms.Color)newValue).ToThemeFontColor((Xamarin.Forms.Color)bindable.GetValue(BackgroundColorProperty)));
        }

        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Divides by the system factor as well as multiplying by the app factor. For example,
            // 14 with a TextScalingFactor of 1.5 and a SystemFontScalingFactor of 1.25 gives 16.8.
            bindable.SetValue(Picker.FontSizeProperty, ((double)newValue) * App.TextScalingFactor / App.SystemFontScalingFactor);
        }

        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Sizes use TextScalingFactor only and not the system font factor. A request of 40
            // with a factor of 1.5 becomes 60.
            bindable.SetValue(VisualElement.HeightRequestProperty, ((double)newValue * App.TextScalingFactor));
        }

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, ((double)newValue * App.TextScalingFactor));
        }

        /// <summary>
        /// The method is async void, so the caller never waits. On the main thread the base
        /// notification runs before the method returns. From another thread it runs later, and any
        /// exception is sent to ErrorLog instead of reaching the caller.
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
