/*
 * Gives the Xamarin.Forms SearchBar its own bindable font size, size request and color properties.
 * Each change callback converts the set value and writes it to the matching built-in SearchBar or
 * VisualElement property, scaling sizes by App.TextScalingFactor and passing colors through the
 * theme helpers. The constructor applies the defaults directly to the inherited properties. Change
 * notifications are marshalled to the main thread, and failures are logged through ErrorLog.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalableSearchBar : SearchBar
    {
        /// <summary>
        /// Evaluated once, at type initialization, so the 14-point default already includes the
        /// text scaling factor in effect at that moment.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(
            propertyName: "FontSizeProperty",
            returnType: typeof(double),
            declaringType: typeof(ScalableSearchBar),
            defaultValue: 14 * App.TextScalingFactor,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnFontSizeChanged);

        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(
            propertyName: "HeightRequestProperty",
            returnType: typeof(double),
            declaringType: typeof(ScalableSearchBar),
            defaultValue: -1.0,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(
            propertyName: "WidthRequestProperty",
            returnType: typeof(double),
            declaringType: typeof(ScalableSearchBar),
            defaultValue: -1.0,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnWidthRequestChanged);

        /// <summary>
        /// The raw color stored here is what the text and placeholder callbacks read back as the
        /// background to match against.
        /// </summary>
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(
            propertyName: "BackgroundColorProperty",
            returnType: typeof(Color),
            declaringType: typeof(ScalableSearchBar),
            defaultValue: Color.White,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnBackgroundColorChanged);

        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
            propertyName: "TextColorProperty",
            returnType: typeof(Color),
            declaringType: typeof(SearchBar),
            defaultValue: App.Font.Colors.Black,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnTextColorChanged);

        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(
            propertyName: "PlaceholderColorProperty",
            returnType: typeof(Color),
            declaringType: typeof(SearchBar),
            defaultValue: App.Font.Colors.Gray,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnPlaceholderColorChanged);

        public ScalableSearchBar()
        {
            // Background is set first, since TextColor is derived against it on the next line.
            this.BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            this.TextColor = ((Color)TextColorProperty.DefaultValue).ToThemeFontColor(this.BackgroundColor);
            // Unlike the text color, the placeholder default is applied without theme conversion;
            // only values set later through PlaceholderColorProperty pass through
            // ToThemeFontColor.
            this.PlaceholderColor = (Color)PlaceholderColorProperty.DefaultValue;
        }

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());
        }

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(SearchBar.TextColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }

        private static void OnPlaceholderColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(SearchBar.PlaceholderColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }

        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Example: 10 with TextScalingFactor 1.5 and SystemFontScalingFactor 1.25 becomes 10 ×
            // 1.5 / 1.25 = 12.
            bindable.SetValue(SearchBar.FontSizeProperty, ((double)newValue * App.TextScalingFactor) / App.SystemFontScalingFactor);
        }

        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Only a value that is actually set is scaled; with a factor of 1.5, a set 30 becomes
            // 45 and a set -1 becomes -1.5.
            bindable.SetValue(VisualElement.HeightRequestProperty, ((double)newValue) * App.TextScalingFactor);
        }

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, ((double)newValue) * App.TextScalingFactor);
        }

        /// <summary>
        /// Off the main thread, the base notification is queued with
        /// MainThread.InvokeOnMainThreadAsync, and this async void method may return to its caller
        /// before it runs; errors are reported through ErrorLog.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                if (MainThread.IsMainThread)
                {
                    base.OnPropertyChanged(propertyName);
                }
                else
                {
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
                }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync();
            }
        }
    }
}
