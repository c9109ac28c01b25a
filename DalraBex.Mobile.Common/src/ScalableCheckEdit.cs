/*
 * Wraps a checkbox editor so that sizes, offsets and label font size given in layout units are
 * scaled by the app's text scaling factor, and colours are mapped through the theme helpers before
 * they reach the underlying control. Each field below shadows a base bindable property and stores
 * only the raw value. Its static change callback converts that value and writes the result into
 * the matching base property. Property change notifications are forced onto the main thread, and
 * an exception raised while sending them goes to the error log instead of the caller.
 */
using DevExpress.XamarinForms.CollectionView;
using DevExpress.XamarinForms.Editors;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalableCheckEdit : CheckEdit
    {
        public ScalableCheckEdit()
        {
            this.CheckedCheckBoxColor = App.Colors.Button.TextColorOrange;
            // The background is themed before the label colour because the label colour is
            // contrasted against this already themed background. Swapping the two lines would
            // derive the label from the untouched default.
            this.BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            this.LabelColor = ((Color)LabelColorProperty.DefaultValue).ToThemeFontColor(this.BackgroundColor);
        }

        /// <summary>
        /// Each assigned value is multiplied by the text factor and divided by the system font
        /// factor. With a text factor of 1.5 and a system factor of 1.25, an assigned 12 reaches
        /// the base label as 14.4.
        /// </summary>
        public static readonly BindableProperty LabelFontSizeProperty = BindableProperty.Create(nameof(LabelFontSizeProperty), typeof(double), typeof(ScalableCheckEdit), (12 * App.TextScalingFactor) / App.SystemFontScalingFactor, propertyChanged: OnLabelFontSizeChanged);
        /// <summary>
        /// These geometry values are multiplied only by the text factor. A HeightRequest of 40 with
        /// a factor of 1.5 is written to the base property as 60.
        /// </summary>
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(ScalableCheckEdit), -1d, propertyChanged: OnHeightRequestChanged);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(ScalableCheckEdit), -1d, propertyChanged: OnWidthRequestChanged);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(ScalableCheckEdit), 0d, propertyChanged: OnTranslationXChanged);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(ScalableCheckEdit), 0d, propertyChanged: OnTranslationYChanged);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(ScalableCheckEdit), Color.Transparent, propertyChanged: OnBackgroundColorChanged);
        public static readonly BindableProperty LabelColorProperty = BindableProperty.Create(nameof(LabelColor), typeof(Color), typeof(ScalableCheckEdit), App.Font.Colors.Black, propertyChanged: OnLabelColorChanged);

        static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());

        /// <summary>
        /// The label colour is themed against the raw value held in this class's
        /// BackgroundColorProperty. A later background change does not recompute the label colour,
        /// so set the background before the label colour.
        /// </summary>
        static void OnLabelColorChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(CheckEdit.LabelColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(ScalableCheckEdit.BackgroundColorProperty)));

        static void OnLabelFontSizeChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(CheckEdit.LabelFontSizeProperty, (double)newValue * App.TextScalingFactor / App.SystemFontScalingFactor);

        static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.HeightRequestProperty, (double)newValue * App.TextScalingFactor);

        static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.WidthRequestProperty, (double)newValue * App.TextScalingFactor);

        static void OnTranslationXChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.TranslationXProperty, (double)newValue * App.TextScalingFactor);

        static void OnTranslationYChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.TranslationYProperty, (double)newValue * App.TextScalingFactor);

        /// <summary>
        /// On the main thread the base notification runs synchronously. Elsewhere this async void
        /// method returns to its caller at the await, and the notification runs later on the main
        /// thread.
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
                // An exception from the base notification on either path is caught and reported
                // here, not rethrown.
                await new ErrorLog(ex).SendAsync();
            }
        }
    }
}
