using System;
using System.Runtime.CompilerServices;
using DevExpress.XamarinForms.Core;
using DevExpress.XamarinForms.Editors;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;
using static DalraBex.Mobile.Common.Logging.ErrorLog;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// A DevExpress Text Editor object that applies scaling to certain properties.
    /// <br></br><br></br>
    /// This class is used to consolidate properties that control the apperance of 
    /// Text Editors across the app and to allow designers and developers to apply 
    /// changes that are immediately visible across the user interface.
    /// </summary>
    public class ScalableTextEdit : TextEdit
    {
        /// <summary>
        /// Initializes the ScalableTextEdit class, with the initial property values set by the user's operating system <br></br>
        /// settings (mainly the font scaling factor), and the app's scaling factor setting.
        /// </summary>
        public ScalableTextEdit()
        {
            //Sets the initial values for the FontSize properties on Labels and Comboboxes.
            LabelFontSize = 13;  //Labels.
            // Only the initial values are set here; each assignment goes through its changed
            // callback, so the editor receives the value already scaled, not the raw 13.
            BottomTextFontSize = 13;    //Comboboxes.  The label is rendered below the Text in the Entry object, so the "LabelFontSizeProperty" does not apply. 

            // Padding is fixed and, unlike the font sizes and requests, is not multiplied by any
            // scaling factor.
            BoxPadding = new Thickness(10,12);

            //Sets the initial values for the Text and Background colors.
            BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
            // Background is assigned first because the text colour is picked against the already
            // themed background.
            TextColor = ((Color)TextColorProperty.DefaultValue).ToThemeFontColor(BackgroundColor);
        }

        #region BINDABLE PROPERTIES

        #region TextFontSizeProperty
        /// <summary>
        /// The default is scaled once here, and the callback scales again on change. A value of 12
        /// with a text factor of 1.5 and a system factor of 1.2 reaches the editor as 12 * 1.5 /
        /// 1.2 = 15.
        /// </summary>
        public static readonly BindableProperty TextFontSizeProperty =
           BindableProperty.Create("TextFontSizeProperty", typeof(double), typeof(double), (12 * App.TextScalingFactor), BindingMode.OneWay, null, OnTextFontSizeChanged, null);

        private static void OnTextFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Dividing by the system font factor offsets the operating system's own enlargement,
            // so only the app's factor changes the final size. A system factor of zero would make
            // the result infinite.
            bindable.SetValue(EditBase.TextFontSizeProperty, ((double)newValue) * App.TextScalingFactor / App.SystemFontScalingFactor);
        }
        #endregion

        #region LabelFontSizeProperty
        public static readonly BindableProperty LabelFontSizeProperty =
            BindableProperty.Create("LabelFontSizeProperty", typeof(double), typeof(double), (12 * App.TextScalingFactor), BindingMode.OneWay, null, OnLabelFontSizeChanged, null);

        private static void OnLabelFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Same scaling as the text font: 13 with a text factor of 1 and a system factor of 1.3
            // gives 10.
            bindable.SetValue(EditBase.LabelFontSizeProperty, ((double)newValue) * App.TextScalingFactor / App.SystemFontScalingFactor);
        }
        #endregion

        #region BottomTextFontSizeProperty
        public static readonly BindableProperty BottomTextFontSizeProperty =
            BindableProperty.Create("BottomTextFontSizeProperty", typeof(double), typeof(double), (12 * App.TextScalingFactor), BindingMode.OneWay, null, OnBottomTextFontSizeChanged, null);

        private static void OnBottomTextFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Bottom text gets the same scaling so it keeps its size relative to the main text and
            // label.
            bindable.SetValue(EditBase.BottomTextFontSizeProperty, ((double)newValue) * App.TextScalingFactor / App.SystemFontScalingFactor);
        }
        #endregion

        #region HeightRequestProperty
        public static readonly BindableProperty HeightRequestProperty =
            BindableProperty.Create("HeightRequestProperty", typeof(double), typeof(double), -1d, BindingMode.OneWay, null, OnHeightRequestChanged, null);

        private static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The system font factor is not applied here, only the app's factor. The default of -1
            // is passed straight through unscaled, because the callback runs only when the value
            // changes.
            bindable.SetValue(VisualElement.HeightRequestProperty, ((double)newValue) * App.TextScalingFactor);
        }
        #endregion

        #region WidthRequestProperty
        public static readonly BindableProperty WidthRequestProperty =
            BindableProperty.Create("WidthRequestProperty", typeof(double), typeof(double), -1d, BindingMode.OneWay, null, OnWidthRequestChanged, null);

        private static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue)
        {
            bindable.SetValue(VisualElement.WidthRequestProperty, ((double)newValue) * App.TextScalingFactor);
        }
        #endregion

       /// <summary>
       /// The result is at most maximumCharacters long, and an empty string is returned when Text
       /// is null. A negative maximumCharacters makes Substring throw.
       /// </summary>
       public string TextTruncated(int maximumCharacters)
        {
            if (!String.IsNullOrEmpty(Text))
            {
                if(Text.Length > maximumCharacters)
                {
                    return Text.Substring(0, maximumCharacters);
                }
                else
                {
                    return Text;
                }
            }
            else return  "";
        }


        #region BackgroundColorProperty
        public static readonly BindableProperty BackgroundColorProperty =
        BindableProperty.Create("BackgroundColorProperty", typeof(Color), typeof(ScalableEntry), Color.Transparent, BindingMode.OneWay, propertyChanged: OnBackgroundColorChanged);

        /// <summary>
        /// Allows ScalableTextEdit objects to be created with a completely transparent background color, but to have the object's default setting vary based on what theme the app is currently in.
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        private static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The stored value is converted to the theme colour before it reaches the base
            // property, so callers can set a neutral colour and still follow the theme.
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());
        }
        #endregion

        #region TextColorProperty
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create("TextColorProperty", typeof(Color), typeof(ScalableEntry), Color.Default, BindingMode.OneWay, propertyChanged: OnTextColorChanged);

        /// <summary>
        /// Allows ScalableTextEdit objects to be created with a default Text color of Color.Default, but to have the object's text color will automatically be set to
        /// the appropriate theme color
        /// </summary>
        /// <param name="bindable"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // The text colour is chosen against this class's own stored background value, not the
            // themed base value. Setting the background later does not recompute the text colour.
            bindable.SetValue(EditBase.TextColorProperty, ((Color)newValue).ToThemeFontColor((Color)bindable.GetValue(BackgroundColorProperty)));
        }
        #endregion
        #endregion

        #region
        /// <summary>
        /// async void: an exception thrown after an await cannot reach the caller, which is why
        /// everything is wrapped in try/catch and logged.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                // Handlers and bindings run on the main thread. Raising the event directly when
                // already on it avoids a dispatch and keeps the notification synchronous there.
                if (MainThread.IsMainThread)
                {
                    base.OnPropertyChanged(propertyName);
                }
                else
                {
                    // Off the main thread the notification is marshalled over and awaited, so it
                    // is raised after the setter has already returned.
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
                }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync(true);
            }
        }
        #endregion
    }
}
