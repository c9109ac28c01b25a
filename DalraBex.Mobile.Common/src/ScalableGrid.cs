/*
 * A Grid that hides the inherited bindable properties for background color, height, width,
 * translation and row and column definitions with its own properties of the same names. Each
 * change callback rewrites the incoming value and stores it in the matching base VisualElement or
 * Grid property, so layout reads the rewritten value while bindings set the raw one. Sizes and
 * translations are multiplied by App.TextScalingFactor, and colors pass through ToThemeBackColor.
 * Property-change notifications are moved onto the main thread, and their failures go to the error
 * log.
 */
using DalraBex.Mobile.Common.Effects;
using DalraBex.Mobile.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// General purpose grid view. Supports height/width scaling
    /// </summary>
    public class ScalableGrid : Grid
    {
        /// <summary>
        /// A BindableProperty raises propertyChanged only on a real change, so the default value
        /// never reaches OnBackgroundColorChanged; the constructor therefore writes the themed
        /// default straight into the inherited BackgroundColor.
        /// </summary>
        public ScalableGrid()
        {
            //Instance variable initializers(when empty) are moved to the base constructor so BackgroundColor change of the
            //parent are called after BackgroundColorProperty.DefaultValue is set.Do not initialize variables that can be
            //initialize in the attached source.

            //https://github.com/xamarin/Xamarin.Forms/issues/2470
            //https://github.com/xamarin/Xamarin.Forms/issues/6870
            BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
        }

        public static readonly BindableProperty BackgroundColorProperty
            = BindableProperty.Create(
                propertyName: "BackgroundColorProperty",
                returnType: typeof(Color),
                declaringType: typeof(ScalableGrid),
                defaultValue: Color.Transparent,
                defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnBackgroundColorChanged);

        /// <summary>
        /// Writes to VisualElement.BackgroundColorProperty rather than this class's property, so
        /// the callback does not trigger itself again.
        /// </summary>
        static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());

        /// <summary>
        /// The -1.0 default mirrors the base "no request" value and is never scaled, because
        /// defaults do not raise the callback.
        /// </summary>
        public static readonly BindableProperty HeightRequestProperty
            = BindableProperty.Create(
                propertyName: "HeightRequestProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableGrid),
                defaultValue: -1.0,
                defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnHeightRequestChanged);

        /// <summary>
        /// Translations are scaled like sizes so that offsets grow with the same factor as the
        /// element, e.g. 10 with a factor of 1.5 becomes 15.
        /// </summary>
        public static readonly BindableProperty TranslationXProperty
             = BindableProperty.Create(
                 propertyName: "TranslationXProperty",
                 returnType: typeof(double),
                 declaringType: typeof(ScalableGrid),
                 defaultValue: default(double),
                 defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnTranslationXChanged);

        public static readonly BindableProperty TranslationYProperty
            = BindableProperty.Create(
                propertyName: "TranslationYProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableGrid),
                defaultValue: default(double),
                defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnTranslationYChanged);

        public static readonly BindableProperty WidthRequestProperty
            = BindableProperty.Create(
                propertyName: "WidthRequestProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableGrid),
                defaultValue: -1.0,
                defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnWidthRequestChanged);

        public static readonly BindableProperty ColumnDefinitionsProperty
            = BindableProperty.Create(
                propertyName: "ColumnDefinitionsProperty",
                returnType: typeof(ColumnDefinitionCollection),
                declaringType: typeof(ScalableGrid),
                defaultValue: new ColumnDefinitionCollection(),
                defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnColumnDefinitionsChanged);

        public static readonly BindableProperty RowDefinitionsProperty
            = BindableProperty.Create(
                propertyName: "RowDefinitionsProperty",
                returnType: typeof(RowDefinitionCollection),
                declaringType: typeof(ScalableGrid),
                defaultValue: new RowDefinitionCollection(),
                defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnRowDefinitionsChanged);

        /// <summary>
        /// Stores the unscaled request multiplied by the scaling factor, e.g. 40 with a factor of
        /// 1.5 gives a base HeightRequest of 60.
        /// </summary>
        static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.HeightRequestProperty, (double)newValue * App.TextScalingFactor);

        static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.WidthRequestProperty, (double)newValue * App.TextScalingFactor);

        static void OnTranslationXChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.TranslationXProperty, (double)newValue * App.TextScalingFactor);

        static void OnTranslationYChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.TranslationYProperty, (double)newValue * App.TextScalingFactor);

        /// <summary>
        /// Scales the definitions in place and then hands the same collection to the base Grid, so
        /// the caller's RowDefinition objects end up holding the scaled heights.
        /// </summary>
        static void OnRowDefinitionsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            foreach (var def in (RowDefinitionCollection)newValue)
            {
                var height = (GridLength)def.GetValue(RowDefinition.HeightProperty);
                // Only absolute heights are scaled; star and auto rows keep their proportional or
                // content-driven sizing.
                if (height.IsAbsolute)
                {
                    // Clamps the result to at least 1, e.g. 0.4 with a factor of 1.5 gives 0.6,
                    // which is stored as 1.
                    def.SetValue(RowDefinition.HeightProperty, Math.Max(height.Value * App.TextScalingFactor, 1));
                }
            }
            // The base property is set only after every absolute row has been scaled, so the Grid
            // never lays out with unscaled heights.
            bindable.SetValue(Grid.RowDefinitionsProperty, newValue);
        }

        /// <summary>
        /// Same scheme as the row handler: absolute widths are scaled and clamped to at least 1,
        /// star and auto columns are left alone, and then the collection is passed to the base
        /// Grid.
        /// </summary>
        static void OnColumnDefinitionsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            foreach (var def in (ColumnDefinitionCollection)newValue)
            {
                var width = (GridLength)def.GetValue(ColumnDefinition.WidthProperty);
                if (width.IsAbsolute)
                {
                    def.SetValue(ColumnDefinition.WidthProperty, Math.Max(width.Value * App.TextScalingFactor, 1));
                }
            }
            bindable.SetValue(Grid.ColumnDefinitionsProperty, newValue);
        }

        /// <summary>
        /// The method is async void, so any exception it lets out could not be observed by callers;
        /// the try block keeps failures inside.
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
                    // Off the main thread, the base notification is sent to the main thread and
                    // awaited there, so handlers that touch the UI run on the UI thread.
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
                }
            }
            catch (Exception ex)
            {
                // The check is case-insensitive: exceptions whose message contains "objective-c"
                // are dropped silently, and all other exceptions are sent to ErrorLog.
                if (!ex.Message.ToLower().Contains("objective-c"))
                {
                    await new ErrorLog(ex).SendAsync(true);
                }
            }
        }
    }
}
