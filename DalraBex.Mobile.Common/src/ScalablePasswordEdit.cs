/*
 * A DevExpress PasswordEdit whose font sizes, size requests and colors are routed through shadow
 * BindableProperty fields. Each callback writes a transformed value into the matching EditBase or
 * VisualElement property. Font sizes are multiplied by App.TextScalingFactor and divided by
 * App.SystemFontScalingFactor, while size requests are only multiplied. Text and placeholder
 * colors are chosen to contrast with the unthemed background held in this class's
 * BackgroundColorProperty. The constructor themes the defaults directly, and property-change
 * notifications are marshalled to the main thread, with any failure sent to ErrorLog.
 */
using DevExpress.XamarinForms.Editors;
using DalraBex.Mobile.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalablePasswordEdit : PasswordEdit
    {

        #region Bindable Properties

        /// <summary>
        /// The default 12.0 * App.TextScalingFactor is computed once, when the type's static fields
        /// initialize. It is the raw value held here, not what EditBase receives.
        /// </summary>
        public static readonly BindableProperty TextFontSizeProperty = BindableProperty.Create(
            nameof(TextFontSizeProperty),
            typeof(double),
            typeof(ScalablePasswordEdit),
            12.0 * App.TextScalingFactor,
            BindingMode.TwoWay,
            propertyChanged: OnTextFontSizeChanged);

        public static readonly BindableProperty LabelFontSizeProperty = BindableProperty.Create(
            nameof(LabelFontSize),
            typeof(double),
            typeof(ScalablePasswordEdit),
            12.0 * App.TextScalingFactor,
            BindingMode.TwoWay,
            propertyChanged: OnLabelFontSizeChanged);

        public static readonly BindableProperty BottomTextFontSizeProperty = BindableProperty.Create(
            nameof(BottomTextFontSize),
            typeof(double),
            typeof(ScalablePasswordEdit),
            12.0 * App.TextScalingFactor,
            BindingMode.TwoWay,
            propertyChanged: OnBottomTextFontSizeChanged);

        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(
            nameof(HeightRequest),
            typeof(double),
            typeof(ScalablePasswordEdit),
            -1.0,
            BindingMode.TwoWay,
            propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(
            nameof(WidthRequest),
            typeof(double),
            typeof(ScalablePasswordEdit),
            -1.0,
            BindingMode.TwoWay,
            propertyChanged: OnWidthRequestChanged);

        /// <summary>
        /// The default is White, unlike ScalableLabel's transparent one; the text and placeholder
        /// callbacks read this raw value.
        /// </summary>
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(
            nameof(BackgroundColor),
            typeof(Color),
            typeof(ScalablePasswordEdit),
            Color.White,
            BindingMode.TwoWay,
            propertyChanged: OnBackgroundColorChanged);

        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
            nameof(TextColor),
            typeof(Color),
            typeof(ScalablePasswordEdit),
            App.Font.Colors.Black,
            BindingMode.TwoWay,
            propertyChanged: OnTextColorChanged);

        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(
            nameof(PlaceholderColor),
            typeof(Color),
            typeof(ScalablePasswordEdit),
            App.Font.Colors.Gray,
            BindingMode.TwoWay,
            propertyChanged: OnPlaceholderColorChanged);

        #endregion Bindable Properties

        #region Static Methods

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(EditBase.TextColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));

        /// <summary>
        /// Follows the same contrast rule as text color: computed against the raw background, and
        /// only when the placeholder color changes.
        /// </summary>
        private static void OnPlaceholderColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(EditBase.PlaceholderColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));

        /// <summary>
        /// Example: 13 with factors 1.2 and 1.5 gives 13 * 1.2 / 1.5 = 10.4 on EditBase.
        /// </summary>
        private static void OnTextFontSizeChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(EditBase.TextFontSizeProperty, (double)newValue * App.TextScalingFactor / App.SystemFontScalingFactor);

        private static void OnLabelFontSizeChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(EditBase.LabelFontSizeProperty, (double)newValue * App.TextScalingFactor / App.SystemFontScalingFactor);

        private static void OnBottomTextFontSizeChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(EditBase.BottomTextFontSizeProperty, (double)newValue * App.TextScalingFactor / App.SystemFontScalingFactor);

        /// <summary>
        /// Size requests skip the system-font division: 50 with factor 1.2 becomes 60.
        /// </summary>
        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.HeightRequestProperty, (double)newValue * App.TextScalingFactor);

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.WidthRequestProperty, (double)newValue * App.TextScalingFactor);

        #endregion Static Methods

        #region Methods

        public ScalablePasswordEdit()
        {
            // These CLR assignments write EditBase's own properties directly, so 13.0 reaches the
            // editor unscaled and no callback runs.
            LabelFontSize = 13.0;
            BottomTextFontSize = 13.0;
            // A padding of 10 horizontally and 12 vertically, which is not scaled.
            BoxPadding = new Thickness(10, 12);

            BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            // Text and placeholder colors contrast with the already themed BackgroundColor set
            // just above, so this order must be kept.
            TextColor = ((Color)TextColorProperty.DefaultValue).ToThemeFontColor(BackgroundColor);
            PlaceholderColor = ((Color)PlaceholderColorProperty.DefaultValue).ToThemeFontColor(BackgroundColor);
        }

        /// <summary>
        /// Because this is async void, a caller off the main thread continues before the base
        /// notification has run.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                if (MainThread.IsMainThread)
                    base.OnPropertyChanged(propertyName);
                else
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
            }
            catch (Exception ex)
            {
                // Unlike ScalableLabel, every caught exception is logged, but without a message
                // naming the property.
                await new ErrorLog(ex).SendAsync(true);
            }
        }

        #endregion Methods
    }
}
