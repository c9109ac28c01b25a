/*
 * A Label whose size, position, color and formatted-text properties are caught and rewritten
 * before they reach the stock Label. Each shadow BindableProperty declared here keeps the value as
 * given, and its changed callback writes a transformed copy into the matching base property. Sizes
 * and offsets are multiplied by App.TextScalingFactor, and font sizes are also divided by
 * App.SystemFontScalingFactor. Colors pass through ToThemeBackColor and ToThemeFontColor. Text
 * color is derived from the background stored in the shadow property, so set the background first.
 * Property-change notifications are forced onto the main thread.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalableLabel : Label
    {
        #region Bindable Properties

        /// <summary>
        /// Shadows Label.FontSizeProperty by name: the value here stays raw while OnFontSizeChanged
        /// pushes the scaled size into the base property.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(
            nameof(FontSize),
            typeof(double),
            typeof(ScalableLabel),
            -1.0,
            BindingMode.TwoWay,
            propertyChanged: OnFontSizeChanged);

        /// <summary>
        /// HeightRequest, WidthRequest and the translation fields below follow the same pattern,
        /// but without the system-font division.
        /// </summary>
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(
            nameof(HeightRequest),
            typeof(double),
            typeof(ScalableLabel),
            -1.0,
            BindingMode.TwoWay,
            propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(
            nameof(WidthRequest),
            typeof(double),
            typeof(ScalableLabel),
            -1.0,
            BindingMode.TwoWay,
            propertyChanged: OnWidthRequestChanged);

        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(
            nameof(TranslationX),
            typeof(double),
            typeof(ScalableLabel),
            0.0,
            BindingMode.TwoWay,
            propertyChanged: OnTranslationXChanged);

        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(
            nameof(TranslationY),
            typeof(double),
            typeof(ScalableLabel),
            0.0,
            BindingMode.TwoWay,
            propertyChanged: OnTranslationYChanged);

        public static readonly BindableProperty FormattedTextProperty = BindableProperty.Create(
            nameof(FormattedText),
            typeof(FormattedString),
            typeof(ScalableLabel),
            null,
            BindingMode.TwoWay,
            propertyChanged: OnFormattedTextChanged);

        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(
            nameof(BackgroundColor),
            typeof(Color),
            typeof(ScalableLabel),
            Color.Transparent,
            BindingMode.TwoWay,
            propertyChanged: OnBackgroundColorChanged);

        /// <summary>
        /// The default comes from App.Font.Colors.Black and is themed only in the constructor or
        /// when a new value arrives.
        /// </summary>
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
            nameof(TextColor),
            typeof(Color),
            typeof(ScalableLabel),
            App.Font.Colors.Black,
            BindingMode.TwoWay,
            propertyChanged: OnTextColorChanged);

        #endregion Bindable Properties

        #region Static Methods

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());

        /// <summary>
        /// Contrast is computed against the unthemed color held in this class's
        /// BackgroundColorProperty, and only when the text color changes; a later background change
        /// does not recompute it.
        /// </summary>
        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(Label.TextColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));

        /// <summary>
        /// Example: 14 with TextScalingFactor 1.2 and SystemFontScalingFactor 1.5 gives 14 * 1.2 /
        /// 1.5 = 11.2 on the base Label.
        /// </summary>
        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(Label.FontSizeProperty, (double)newValue * App.TextScalingFactor / App.SystemFontScalingFactor);

        /// <summary>
        /// Example: a height of 40 with TextScalingFactor 1.2 reaches the base property as 48.
        /// </summary>
        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.HeightRequestProperty, (double)newValue * App.TextScalingFactor);

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.WidthRequestProperty, (double)newValue * App.TextScalingFactor);

        private static void OnTranslationXChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.TranslationXProperty, (double)newValue * App.TextScalingFactor);

        private static void OnTranslationYChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.TranslationYProperty, (double)newValue * App.TextScalingFactor);

        private static void OnFormattedTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // A null value falls through and leaves the base FormattedText unchanged.
            if (newValue is FormattedString text)
            {
                // Spans are changed in place, so the caller's FormattedString itself ends up
                // themed and scaled; passing the same span objects through here again compounds
                // the scaling.
                foreach (var span in text.Spans)
                {
                    span.BackgroundColor = span.BackgroundColor.ToThemeBackColor();
                    // Unlike OnTextColorChanged, contrast here uses the span background already
                    // themed on the line above.
                    span.TextColor = span.TextColor.ToThemeFontColor(span.BackgroundColor);
                    span.FontSize *= App.TextScalingFactor;
                    span.FontSize /= App.SystemFontScalingFactor;
                }
                bindable.SetValue(Label.FormattedTextProperty, text);
            }
        }

        #endregion Static Methods

        #region Methods

        public ScalableLabel()
        {
            // Direct CLR assignments write the base properties and bypass the callbacks, so the
            // defaults are themed by hand; the text color then reads the freshly themed
            // BackgroundColor.
            BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            TextColor = ((Color)TextColorProperty.DefaultValue).ToThemeFontColor(BackgroundColor);
        }

        /// <summary>
        /// Because this is async void, a call made off the main thread returns before the base
        /// notification has run there.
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
                // Only exceptions whose type name is Java.Lang.RuntimeException are logged; every
                // other exception is caught and discarded.
                if (ex.GetType().FullName == "Java.Lang.RuntimeException")
                    await new ErrorLog(ex, $"{nameof(ScalableLabel)}.{nameof(OnPropertyChanged)}('{propertyName}') threw an exception.").SendAsync(true);
            }
        }

        #endregion Methods
    }
}
