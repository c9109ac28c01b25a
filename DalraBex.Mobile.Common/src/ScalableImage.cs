/*
 * An Image whose source, opacity flag, size, offset and background colour are set through bindable
 * properties declared here; their callbacks forward the values to the inherited Image and
 * VisualElement properties. Size and translation are multiplied by App.TextScalingFactor on the
 * way, the background colour goes through ToThemeBackColor, and source and opacity pass through
 * unchanged. Property-change notifications are moved to the main thread, and failures are reported
 * through ErrorLog.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using System.ComponentModel;
using System;
using System.Runtime.CompilerServices;
using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common
{
    public class ScalableImage : Image
    {
        public ScalableImage()
        {
            // The inherited BackgroundColor starts from this class's transparent default run
            // through ToThemeBackColor, since the callback runs only when the value later changes.
            BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
        }

        /// <summary>
        /// Forwarded unchanged to Image.Source; with a default of null, the callback first runs
        /// when a source is set.
        /// </summary>
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(
                propertyName: "SourceProperty",
                returnType: typeof(ImageSource),
                declaringType: typeof(ScalableImage),
                defaultValue: null,
                propertyChanged: OnSourceChanged);

        /// <summary>
        /// Defaults to true and is copied to the inherited IsOpaque whenever it changes.
        /// </summary>
        public static readonly BindableProperty IsOpaqueProperty =
            BindableProperty.Create(
                propertyName: "IsOpaqueProperty",
                returnType: typeof(bool),
                declaringType: typeof(ScalableImage),
                defaultValue: true,
                propertyChanged: OnIsOpaqueChanged);

        /// <summary>
        /// Holds the unscaled request (default -1) and writes the value times App.TextScalingFactor
        /// into the inherited HeightRequest; for example, 40 with a factor of 1.5 gives 60.
        /// </summary>
        public static readonly BindableProperty HeightRequestProperty =
            BindableProperty.Create(
                propertyName: "HeightRequestProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableImage),
                defaultValue: (double)-1,
                propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty WidthRequestProperty =
            BindableProperty.Create(
                propertyName: "WidthRequestProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableImage),
                defaultValue: (double)-1,
                propertyChanged: OnWidthRequestChanged);

        public static readonly BindableProperty TranslationXProperty =
            BindableProperty.Create(
                propertyName: "TranslationXProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableImage),
                defaultValue: (double)0,
                propertyChanged: OnTranslationXChanged);

        public static readonly BindableProperty TranslationYProperty =
            BindableProperty.Create(
                propertyName: "TranslationYProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableImage),
                defaultValue: (double)0,
                propertyChanged: OnTranslationYChanged);

        public static readonly BindableProperty BackgroundColorProperty =
            BindableProperty.Create(
                propertyName: "BackgroundColorProperty",
                returnType: typeof(Color),
                declaringType: typeof(ScalableImage),
                defaultValue: Color.Transparent,
                propertyChanged: OnBackgroundColorChanged);

        /// <summary>
        /// Sets the inherited BackgroundColor through the Image property rather than SetValue; both
        /// paths reach VisualElement's bindable property.
        /// </summary>
        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((Image)bindable).BackgroundColor = ((Color)newValue).ToThemeBackColor();
        }

        private static void OnIsOpaqueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(Image.IsOpaqueProperty, newValue);
        }
        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.HeightRequestProperty, (double)newValue * App.TextScalingFactor);
        }
        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, (double)newValue * App.TextScalingFactor);
        }

        private static void OnTranslationXChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Translations scale the same way, so an offset of -8 with a factor of 1.5 becomes
            // -12.
            bindable.SetValue(VisualElement.TranslationXProperty, (double)newValue * App.TextScalingFactor);
        }

        private static void OnTranslationYChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.TranslationYProperty, (double)newValue * App.TextScalingFactor);
        }

        private static void OnSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(Image.SourceProperty, newValue);
        }

        /// <summary>
        /// No caller awaits this: off the main thread the base notification is posted there and may
        /// run after this method returns, and exceptions are caught and sent with ErrorLog instead
        /// of escaping the async void.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                // On the main thread the base call runs at once, which keeps the notification
                // order for callers already there.
                if (MainThread.IsMainThread)
                    base.OnPropertyChanged(propertyName);
                else
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
            }
            catch (System.Exception e)
            {
                await new ErrorLog(e).SendAsync(true);
            }
        }
    }
}
