/*
 * Extends a Xamarin.Forms Button so that values set through its own bindable properties reach the
 * inherited ones adjusted. Sizes, offsets and font size are multiplied by App.TextScalingFactor,
 * with font size also divided by SystemFontScalingFactor. Each font change resets padding from a
 * base of 15, and colors pass through theme conversion. Each static field hides the inherited
 * field of the same name, and its callback writes the converted value to the base property. The
 * constructor uses the inherited setters, which skip these callbacks, and notifications are raised
 * on the main thread with failures logged.
 */
using DalraBex.Mobile.Common.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalableStandardButton : Button
    {
        #region BindableProperty

        /// <summary>
        /// Defaults raise no callback, so this -1 never reaches the base. The base keeps the 14 set
        /// in the constructor until this property is given a value.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(
            nameof(FontSize),
            typeof(double),
            typeof(ScalableStandardButton),
            defaultValue: -1.0D,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnFontSizeChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(
            nameof(HeightRequest),
            typeof(double),
            typeof(ScalableStandardButton),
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
            typeof(ScalableStandardButton),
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
            typeof(ScalableStandardButton),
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
            typeof(ScalableStandardButton),
            defaultValue: 0.0D,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnTranslationYChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        /// <summary>
        /// White and black are unconverted here: the constructor converts them, and
        /// OnTextColorChanged later reads this raw value or whatever was last set here, not the
        /// converted base color.
        /// </summary>
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(
            nameof(BackgroundColor),
            typeof(Color),
            typeof(ScalableStandardButton),
            defaultValue: Color.White,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnBackgroundColorChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
            nameof(TextColor),
            typeof(Color),
            typeof(ScalableStandardButton),
            defaultValue: App.Font.Colors.Black,
            defaultBindingMode: BindingMode.OneWay,
            validateValue: null,
            propertyChanged: OnTextColorChanged,
            propertyChanging: null,
            coerceValue: null,
            defaultValueCreator: null);

        #endregion

        #region Constructors

        public ScalableStandardButton()
        {
            // No FontSize callback has run yet, so this padding stays unscaled until this class's
            // FontSizeProperty is set; each change then scales it from 15.
            Padding = new Thickness(15);
            // The inherited setter writes Button.FontSizeProperty directly, so 14 is applied as
            // is.
            FontSize = 14;

            // The background is set first because the text color is derived from the converted
            // BackgroundColor read back through the inherited getter.
            BackgroundColor = ((Color) BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            TextColor = ((Color) TextColorProperty.DefaultValue).ToThemeFontColor(BackgroundColor);
        }

        #endregion

        #region Properties

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color) newValue).ToThemeBackColor());
        }

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The background passed in is this class's unconverted value, or its default. Text
            // color is recomputed only when TextColorProperty changes, so a later background
            // change leaves it unchanged.
            bindable.SetValue(
                Button.TextColorProperty,
                ((Color) newValue).ToThemeFontColor(((Color) bindable.GetValue(BackgroundColorProperty))));
        }

        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // With a factor of 1.5, a request of 40 becomes 60; unlike font size, no system factor
            // is involved.
            bindable.SetValue(VisualElement.HeightRequestProperty, (double) newValue * App.TextScalingFactor);
        }

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, (double) newValue * App.TextScalingFactor);
        }

        private static void OnTranslationXChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // An offset of 10 becomes 15 with a factor of 1.5.
            bindable.SetValue(VisualElement.TranslationXProperty, (double) newValue * App.TextScalingFactor);
        }

        private static void OnTranslationYChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.TranslationYProperty, (double) newValue * App.TextScalingFactor);
        }

        /// <summary>
        /// Each call scales the constructor's padding of 15, e.g. to 22.5 with a factor of 1.5,
        /// however often the font changes.
        /// </summary>
        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // With TextScalingFactor 1.5 and SystemFontScalingFactor 1.2, a FontSize of 14 gives
            // 14 × 1.5 / 1.2 = 17.5.
            bindable.SetValue(Button.FontSizeProperty,
                              (double) newValue * App.TextScalingFactor / App.SystemFontScalingFactor);

            bindable.SetValue(PaddingProperty, new Thickness(15 * App.TextScalingFactor));
        }

        #endregion

        /// <summary>
        ///     Raises the property change on the main thread and logs any failure without interrupting the user.
        /// </summary>
        protected override async void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            try
            {
                // On the main thread the base notification runs at once. Elsewhere it is posted
                // there, and because the method is async void, the caller may go on before
                // handlers run.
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
