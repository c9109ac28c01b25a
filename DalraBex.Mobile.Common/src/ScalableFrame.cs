/*
 * A Frame whose size, offset and colours are adjusted as they are set: size and translation values
 * are multiplied by App.TextScalingFactor, and colours, including gradient stops, go through
 * ToThemeBackColor before they reach the base Frame properties. Each adjustment happens in the
 * propertyChanged callback of a same-named bindable property declared here, which writes the
 * result into the inherited VisualElement or Frame property. Property-change notifications are
 * moved to the main thread, and failures there are reported through ErrorLog.
 */
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;
using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common
{
    public class ScalableFrame : Frame
    {
        public ScalableFrame()
        {
            // The shadow is on only when running on Android.
            HasShadow = Device.RuntimePlatform == "Android";
            // Starting colours come from this class's own defaults (transparent, transparent,
            // Brush.Default) and are assigned straight to the inherited properties, since the
            // callbacks below run only when a value later changes.
            BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            BorderColor = ((Color)BorderColorProperty.DefaultValue).ToThemeBackColor();
            Background = (Brush)BackgroundProperty.DefaultValue;
        }

        /// <summary>
        /// Stores the unscaled request (default -1) and, on change, writes it times
        /// App.TextScalingFactor into the inherited HeightRequest; for example, 200 with a factor
        /// of 1.25 gives 250. Width and the two translations below follow the same pattern.
        /// </summary>
        public static readonly BindableProperty HeightRequestProperty =
            BindableProperty.Create(
                propertyName: "HeightRequestProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableFrame),
                defaultValue: (double)-1,
                propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty WidthRequestProperty =
            BindableProperty.Create(
                propertyName: "WidthRequestProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableFrame),
                defaultValue: (double)-1,
                propertyChanged: OnWidthRequestChanged);

        public static readonly BindableProperty TranslationXProperty =
            BindableProperty.Create(
                propertyName: "TranslationXProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableFrame),
                defaultValue: (double)0,
                propertyChanged: OnTranslationXChanged);

        public static readonly BindableProperty TranslationYProperty =
            BindableProperty.Create(
                propertyName: "TranslationYProperty",
                returnType: typeof(double),
                declaringType: typeof(ScalableFrame),
                defaultValue: (double)0,
                propertyChanged: OnTranslationYChanged);

        public static readonly BindableProperty BackgroundColorProperty =
            BindableProperty.Create(
                propertyName: "BackgroundColorProperty",
                returnType: typeof(Color),
                declaringType: typeof(ScalableFrame),
                defaultValue: Color.Transparent,
                propertyChanged: OnBackgroundColorChanged);

        public static readonly BindableProperty BackgroundProperty =
            BindableProperty.Create(
                propertyName: "BackgroundProperty",
                returnType: typeof(Brush),
                declaringType: typeof(ScalableFrame),
                defaultValue: Brush.Default,
                propertyChanged: OnBackgroundChanged);

        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(
                propertyName: "BorderColorProperty",
                returnType: typeof(Color),
                declaringType: typeof(ScalableFrame),
                defaultValue: Color.Transparent,
                propertyChanged: OnBorderColorChanged);

        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The theme-adjusted colour goes to the inherited BackgroundColor, so this property
            // still holds the colour as it was set.
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());
        }

        private static void OnBackgroundChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Stops are recoloured on a copy, so a brush shared by several elements, or set twice,
            // keeps its own colours.
            if (newValue is GradientBrush gradientBrush)
            {
                var stops = new GradientStopCollection();
                foreach (var stop in gradientBrush.GradientStops)
                    stops.Add(new GradientStop(stop.Color.ToThemeBackColor(), stop.Offset));
                // A radial brush keeps its centre and radius; any other gradient is cast to linear
                // and keeps its start and end points.
                newValue = gradientBrush is RadialGradientBrush radial ? new RadialGradientBrush(stops, radial.Center, radial.Radius)
                    : (Brush)new LinearGradientBrush(stops, ((LinearGradientBrush)gradientBrush).StartPoint, ((LinearGradientBrush)gradientBrush).EndPoint);
            }

            // Non-gradient values pass through unchanged.
            bindable.SetValue(VisualElement.BackgroundProperty, newValue);
        }

        private static void OnBorderColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(Frame.BorderColorProperty, ((Color)newValue).ToThemeBackColor());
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
            // Translations are scaled too, so an offset of 10 with a factor of 2 moves the frame
            // 20 units.
            bindable.SetValue(VisualElement.TranslationXProperty, (double)newValue * App.TextScalingFactor);
        }

        private static void OnTranslationYChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.TranslationYProperty, (double)newValue * App.TextScalingFactor);
        }

        /// <summary>
        /// This is async void, so nothing awaits it: off the main thread the base notification is
        /// queued there and may run after this method has returned to its caller.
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
            catch (System.Exception e)
            {
                // Exceptions from the notification are caught here, since they cannot reach the
                // caller of an async void method, and are sent as an ErrorLog with true passed to
                // SendAsync.
                await new ErrorLog(e).SendAsync(true);
            }
        }
    }
}
