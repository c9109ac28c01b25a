/*
 * Wraps a DevExpress SimpleButton so that values set through the bindable properties declared here
 * reach the inherited properties adjusted. Sizes, offsets and font size are multiplied by
 * App.TextScalingFactor, and colors pass through theme conversion. Each static field hides the
 * inherited field of the same name, and its change callback writes the converted value into the
 * matching base property. The constructor uses the inherited setters, which skip these callbacks,
 * so it converts its colors itself. Property-change notifications are moved onto the main thread,
 * and failures are logged rather than thrown.
 */
using DalraBex.Mobile.Common.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    using DevExpress.XamarinForms.Editors;

    public class ScalableSimpleButton : SimpleButton
    {
        #region BindableProperty

        /// <summary>
        /// This default is computed once, when the type is initialized, so later changes to either
        /// factor do not alter it. A default raises no change callback, so it is never pushed into
        /// the base FontSize.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(
            nameof(FontSize),
            typeof(double),
            typeof(ScalableSimpleButton),
            defaultValue: 16 * App.TextScalingFactor / App.SystemFontScalingFactor,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnFontSizeChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        /// <summary>
        /// This field only shares its name with VisualElement.HeightRequestProperty. Code that
        /// names ScalableSimpleButton.HeightRequestProperty reaches the scaling callback, but the
        /// inherited HeightRequest setter writes the base value unscaled; the other fields here
        /// behave the same way.
        /// </summary>
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(
            nameof(HeightRequest),
            typeof(double),
            typeof(ScalableSimpleButton),
            defaultValue: -1.0D,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnHeightRequestChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(
            nameof(WidthRequest),
            typeof(double),
            typeof(ScalableSimpleButton),
            defaultValue: -1.0D,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnWidthRequestChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(
            nameof(TranslationX),
            typeof(double),
            typeof(ScalableSimpleButton),
            defaultValue: 0.0D,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnTranslationXChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(
            nameof(TranslationY),
            typeof(double),
            typeof(ScalableSimpleButton),
            defaultValue: 0.0D,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnTranslationYChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        /// <summary>
        /// This palette color is unconverted: the constructor converts it, and OnTextColorChanged
        /// reads this property's raw value rather than the converted base color.
        /// </summary>
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(
            nameof(BackgroundColor),
            typeof(Color),
            typeof(ScalableSimpleButton),
            defaultValue: App.Colors.Button.BackgroundColor,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnBackgroundColorChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
            nameof(TextColor),
            typeof(Color),
            typeof(ScalableSimpleButton),
            defaultValue: App.Colors.Button.TextColorOrange,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnTextColorChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        #endregion

        #region Constructors

        public ScalableSimpleButton()
        {
            // This padding is set before any FontSize change. Each font change scales it from 10.
            Padding = new Thickness(10);
            BorderThickness = 1;

            // The inherited setters write the base properties directly and skip the callbacks
            // below, so each color is converted here. The background is assigned first because the
            // text color is derived from the already converted BackgroundColor.
            BackgroundColor = ((Color) BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            BorderColor = App.Colors.Button.BorderColor.ToThemeBackColor();
            TextColor = ((Color) TextColorProperty.DefaultValue).ToThemeFontColor(BackgroundColor);

            // The pressed and disabled defaults come from the inherited DevExpress properties and
            // are converted the same way. Each state's text color is derived from that state's
            // background, so each background must be set before its text color.
            PressedBackgroundColor = ((Color) PressedBackgroundColorProperty.DefaultValue).ToThemeBackColor();
            PressedBorderColor = App.Colors.Button.BorderColor.ToThemeBackColor();
            PressedTextColor = App.Colors.Button.TextColorOrange.ToThemeFontColor(PressedBackgroundColor);

            DisabledBackgroundColor = ((Color) DisabledBackgroundColorProperty.DefaultValue).ToThemeBackColor();
            DisabledBorderColor = App.Colors.Button.BorderColor.ToThemeBackColor();
            DisabledTextColor = App.Colors.Button.TextColorGray.ToThemeFontColor(DisabledBackgroundColor);
        }

        #endregion

        #region Properties

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color) newValue).ToThemeBackColor());
        }

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The background passed in is this class's unconverted BackgroundColorProperty value,
            // or its default if it was never set. The text color is recomputed only when
            // TextColorProperty changes, so a later background change leaves it as it was.
            bindable.SetValue(SimpleButton.TextColorProperty,
                              ((Color) newValue).ToThemeFontColor(((Color) bindable.GetValue(BackgroundColorProperty))));
        }

        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Multiplies by TextScalingFactor and divides by SystemFontScalingFactor: with 1.5 and
            // 1.2, a FontSize of 16 becomes 16 × 1.5 / 1.2 = 20.
            bindable.SetValue(SimpleButton.FontSizeProperty,
                              (double) newValue * App.TextScalingFactor / App.SystemFontScalingFactor);

            // The constructor's padding of 10 is scaled, so a factor of 1.5 gives 15 however often
            // the font changes.
            bindable.SetValue(PaddingProperty, new Thickness(10 * App.TextScalingFactor));
        }

        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // A request of 40 with a factor of 1.5 becomes 60; sizes use TextScalingFactor alone,
            // without the system factor applied to text.
            bindable.SetValue(VisualElement.HeightRequestProperty, (double) newValue * App.TextScalingFactor);
        }

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, (double) newValue * App.TextScalingFactor);
        }

        private static void OnTranslationXChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // An offset of 10 with a factor of 1.5 moves the button by 15.
            bindable.SetValue(VisualElement.TranslationXProperty, (double) newValue * App.TextScalingFactor);
        }

        private static void OnTranslationYChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.TranslationYProperty, (double) newValue * App.TextScalingFactor);
        }

        #endregion

        /// <summary>
        ///     Raises the property change on the main thread and logs any failure without interrupting the user.
        /// </summary>
        protected override async void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            try
            {
                // On the main thread the base notification runs at once. Elsewhere it is posted to
                // the main thread, and because the method is async void, the caller may continue
                // before handlers run and cannot observe the outcome.
                if (MainThread.IsMainThread)
                    base.OnPropertyChanged(propertyName);
                else
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
            }
            catch (System.Exception ex)
            {
                // Exceptions from either path arrive here, including one rethrown by the awaited
                // main-thread call. A failing log send is swallowed so that nothing escapes the
                // async void method.
                try
                {
                    // Log exception and continue operation
                    await new ErrorLog(ex).SendAsync(true);
                }
                catch
                {
                    // Don't throw exception
                }
            }
        }
    }
}
