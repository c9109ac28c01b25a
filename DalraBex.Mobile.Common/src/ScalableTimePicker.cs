/*
 * Wraps the Xamarin.Forms time picker so that its size and colours are set through parallel
 * bindable properties that rescale or theme-convert the value before writing the inherited base
 * property. Each property here has the same name as a base property and hides it; its change
 * callback writes the adjusted value to the real base property. Property-change notifications are
 * pushed onto the main thread, and failures are logged.
 */
using System;
using System.Runtime.CompilerServices;
using DevExpress.XamarinForms.Core;
using DevExpress.XamarinForms.Editors;
using Xamarin.Essentials;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Forms;
using static DalraBex.Mobile.Common.Logging.ErrorLog;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// A Xamarin.Forms TimePicker object that applies scaling to certain properties.
    /// <br></br><br></br>
    /// This class is used to consolidate properties that control the apperance of 
    /// TimePickers across the app and to allow designers and developers to apply 
    /// changes that are immediately visible across the user interface.
    /// </summary>
    public class ScalableTimePicker : Xamarin.Forms.TimePicker
    {
        /// <summary>
        /// Initializes the ScalableTimePicker class, with the initial property values set by the user's operating system <br></br>
        /// settings (mainly the font scaling factor), and the app's scaling factor setting.
        /// </summary>
        public ScalableTimePicker()
        {
            //Sets the initial values for the Text and Background colors.
            BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            // The constructor writes the inherited BackgroundColor and TextColor directly, so the
            // defaults pass through the theme helpers without going through the change callbacks
            // below.
            TextColor = ((Color)TextColorProperty.DefaultValue).ToThemeFontColor();
        }

        #region BINDABLE PROPERTIES
        #region FontSizeProperty
        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create("FontSizeProperty", typeof(double), typeof(ScalablePicker), (14 * App.TextScalingFactor), BindingMode.OneWay, null, OnFontSizeChanged, null);

        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Multiplies by the app factor and divides by the system font factor; for example, 14
            // with an app factor of 1.5 and a system factor of 1.2 gives 17.5.
            bindable.SetValue(Picker.FontSizeProperty, ((double)newValue) * App.TextScalingFactor / App.SystemFontScalingFactor);
        }
        #endregion

        #region HeightRequestProperty
        public static readonly BindableProperty HeightRequestProperty =
            BindableProperty.Create("HeightRequestProperty", typeof(double), typeof(ScalablePicker), -1d, BindingMode.OneWay, null, OnHeightRequestChanged, null);

        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Only the app factor applies to sizes, so a request of 40 with an app factor of 1.5
            // gives 60.
            bindable.SetValue(VisualElement.HeightRequestProperty, ((double)newValue) * App.TextScalingFactor);
        }
        #endregion

        #region WidthRequestProperty
        public static readonly BindableProperty WidthRequestProperty =
            BindableProperty.Create("WidthRequestProperty", typeof(double), typeof(ScalablePicker), -1d, BindingMode.OneWay, null, OnWidthRequestChanged, null);

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, ((double)newValue) * App.TextScalingFactor);
        }
        #endregion

        #region BackgroundColorProperty
        public static readonly BindableProperty BackgroundColorProperty =
            BindableProperty.Create("BackgroundColorProperty", typeof(Color), typeof(ScalablePicker), App.Colors.White, BindingMode.OneWay, propertyChanged: OnBackgroundColorChanged);

        /// <summary>
        /// Only the stored base background is theme-converted; the value kept in this class's own
        /// property stays unconverted.
        /// </summary>
        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());
        }
        #endregion

        #region TextColorProperty
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create("TextColorProperty", typeof(Color), typeof(ScalablePicker),
                App.Font.Colors.Black, BindingMode.OneWay, propertyChanged: OnTextColorChanged);

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The text colour is matched against this class's unconverted background value, read
            // at this moment. Changing the background later does not recompute the text colour.
            bindable.SetValue(Picker.TextColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }
        #endregion
        #endregion

        #region
        /// <summary>
        /// Every notification is raised on the main thread. Off-thread callers are marshalled, and
        /// because the method is async void they do not wait for the base call.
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
                // A failure from the base call or from marshalling is caught here and reported
                // through ErrorLog rather than thrown back to the caller.
                await new ErrorLog(ex).SendAsync(true);
            }
        }
        #endregion
    }
}
