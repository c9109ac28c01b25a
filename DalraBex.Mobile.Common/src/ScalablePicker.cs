/*
 * Wraps the Xamarin.Forms Picker with its own bindable font size, size request and color
 * properties. Each of their change callbacks rewrites the matching built-in property, multiplying
 * sizes by App.TextScalingFactor and passing colors through the theme helpers. The constructor
 * seeds the inherited colors from these properties' defaults. On Android it also hooks the
 * element's own change events to recolor the text and title as focus moves. Change notifications
 * are forced onto the main thread, and failures there are reported through ErrorLog rather than
 * rethrown.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalablePicker : Picker
    {
        /// <summary>
        /// The default is computed once, when the type is initialized, so a later change to
        /// App.TextScalingFactor does not move it; a set value goes through OnFontSizeChanged.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(
            propertyName: "FontSizeProperty",
            returnType: typeof(double),
            declaringType: typeof(ScalablePicker),
            defaultValue: 12 * App.TextScalingFactor,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnFontSizeChanged);

        /// <summary>
        /// -1.0 matches the built-in "no request" value; a set value is scaled in
        /// OnHeightRequestChanged and written to VisualElement.HeightRequestProperty.
        /// </summary>
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(
            propertyName: "HeightRequestProperty",
            returnType: typeof(double),
            declaringType: typeof(ScalablePicker),
            defaultValue: -1.0,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(
            propertyName: "WidthRequestProperty",
            returnType: typeof(double),
            declaringType: typeof(ScalablePicker),
            defaultValue: -1.0,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnWidthRequestChanged);

        /// <summary>
        /// Holds the unthemed color; the themed result goes to
        /// VisualElement.BackgroundColorProperty, while the text and title callbacks read this raw
        /// value back.
        /// </summary>
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(
            propertyName: "BackgroundColorProperty",
            returnType: typeof(Color),
            declaringType: typeof(ScalableEntry),
            defaultValue: App.Colors.Entry.BackgroundColor,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnBackgroundColorChanged);

        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
            propertyName: "TextColorProperty",
            returnType: typeof(Color),
            declaringType: typeof(ScalableEntry),
            defaultValue: App.Colors.Entry.TextColor,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnTextColorChanged);

        public static readonly BindableProperty TitleColorProperty = BindableProperty.Create(
            propertyName: "TitleColorProperty",
            returnType: typeof(Color),
            declaringType: typeof(ScalablePasswordEdit),
            defaultValue: App.Colors.Entry.TextColor,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnTitleColorChanged);

        public ScalablePicker()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                this.PropertyChanging += this.OnPropertyChanging;
                this.PropertyChanged += this.OnPropertyChanged;
            }

            // Must run first, because the next two lines pass the themed background set here into
            // ToThemeFontColor.
            this.BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            this.TextColor = ((Color)TextColorProperty.DefaultValue).ToThemeFontColor(this.BackgroundColor);
            this.TitleColor = ((Color)TitleColorProperty.DefaultValue).ToThemeFontColor(this.BackgroundColor);
        }

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());
        }

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Reads this class's BackgroundColorProperty, the unthemed value, rather than the
            // themed VisualElement background, so the font color is matched against whatever was
            // last set on the custom property, or its default.
            bindable.SetValue(Picker.TextColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }

        private static void OnTitleColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(Picker.TitleColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }

        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Example: a set size of 14 with TextScalingFactor 1.2 and SystemFontScalingFactor 1.4
            // gives 14 × 1.2 / 1.4 = 12.
            bindable.SetValue(Picker.FontSizeProperty, ((double)newValue * App.TextScalingFactor) / App.SystemFontScalingFactor);
        }

        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // With a factor of 1.25, a request of 40 becomes 50; width is scaled the same way
            // below.
            bindable.SetValue(VisualElement.HeightRequestProperty, ((double)newValue) * App.TextScalingFactor);
        }

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, ((double)newValue) * App.TextScalingFactor);
        }

        /// <summary>
        /// PropertyChanging fires before IsFocused takes its new value, so IsFocused here still
        /// holds the old state: gaining focus sets TitleColor, and losing focus sets TextColor.
        /// </summary>
        private void OnPropertyChanging(object sender, Xamarin.Forms.PropertyChangingEventArgs e)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                if (e.PropertyName == "IsFocused")
                {
                    if (IsFocused)
                    {
                        TextColor = App.Colors.Black.ToThemeFontColor();
                    }
                    else
                    {
                        TitleColor = App.Colors.Black;
                    }
                }
            }
        }

        /// <summary>
        /// Runs after IsFocused has changed, so its branches mirror OnPropertyChanging and both
        /// handlers set the same property for each transition: TitleColor on gaining focus and
        /// TextColor on losing it. These are the inherited Picker properties, so this class's theme
        /// callbacks are not involved.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                if (e.PropertyName == "IsFocused")
                {
                    if (IsFocused)
                    {
                        TitleColor = App.Colors.Black;
                    }
                    else
                    {
                        TextColor = App.Colors.Black.ToThemeFontColor();
                    }
                }
            }
        }

        /// <summary>
        /// Being async void, a call from a background thread can return before the notification is
        /// raised on the main thread; an exception from the base call is sent through ErrorLog and
        /// not rethrown.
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

        ~ScalablePicker()
        {
            // Detaches the handlers added in the constructor; on other platforms nothing was
            // attached, and the removals have no effect.
            this.PropertyChanging -= this.OnPropertyChanging;
            this.PropertyChanged -= this.OnPropertyChanged;
        }
    }
}
