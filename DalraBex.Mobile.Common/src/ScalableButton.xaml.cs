/*
 * A tappable frame showing a label and an optional image, which raises Clicked when OnClicked
 * runs. Text and ImageSource live directly in the child Label and Image, so both the CLR setters
 * and the bindable-property callbacks write to the same controls. Colours come from the app theme,
 * and the text colour is worked out against the current background. Property-change notifications
 * are moved onto the main thread.
 */
using Microsoft.AppCenter.Crashes;
using DalraBex.Mobile.Common.Logging;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScalableButton : ScalableFrame
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(string), string.Empty, BindingMode.OneTime, null, OnTextChanged);
        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create("ImageSource", typeof(ImageSource), typeof(ImageSource), null, BindingMode.OneTime, null, OnImageSourceChanged);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create("TextColorProperty", typeof(Color), typeof(ScalableSimpleButton), App.Colors.Button.TextColorOrange, BindingMode.OneWay, null, OnTextColorChanged);

        public event EventHandler Clicked;

        public string Text
        {
            // Reads the label itself, so the value reflects whatever last wrote Label.Text.
            get => Label.Text;
            set
            {
                // Notifies only on a real change, so assigning the current text raises nothing.
                if (Label.Text != value)
                {
                    Label.Text = value;
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        public ImageSource ImageSource
        {
            get => Image.Source;
            set
            {
                if (Image.Source != value)
                {
                    Image.Source = value;
                    OnPropertyChanged(nameof(ImageSource));
                }
            }
        }

        public ScalableButton()
        {
            InitializeComponent();
            // Background is set before the label colour because the font colour is derived from
            // it.
            BackgroundColor = App.Colors.Button.BackgroundColor.ToThemeBackColor();
            BorderColor = App.Colors.Button.BorderColor.ToThemeBackColor();
            Label.TextColor = App.Colors.Button.TextColorBlue.ToThemeFontColor(BackgroundColor);
        }

        protected void OnClicked(object sender, EventArgs e)
        {
            // Forwards the caller's sender and args unchanged; with no subscribers nothing
            // happens.
            Clicked?.Invoke(sender, e);
        }

        private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is ScalableButton button)
            {
                button.Label.Text = (string)newValue;
                button.SetValue(TextProperty, newValue);
                // Empty or null text gives a zero margin, any other text a margin of 4.
                button.SetValue(MarginProperty, string.IsNullOrEmpty((string)newValue) ? new Thickness(0) : new Thickness(4));
            }
        }

        private static void OnImageSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // A null new value fails this pattern, so clearing the source leaves the image as it
            // was.
            if (bindable is ScalableButton button && newValue is ImageSource imageSource)
            {
                // A file source is shown only when its file name is not blank, so File "" hides
                // the image.
                if (newValue is FileImageSource fileImageSource)
                    button.Image.IsVisible = !string.IsNullOrWhiteSpace(fileImageSource.File);
                else
                    button.Image.IsVisible = newValue != null;
                button.Image.Source = imageSource;
                button.SetValue(ImageSourceProperty, imageSource);
            }
        }

        private static void OnTextColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is ScalableButton button)
            {
                // Uses the background at the time of the change, so a later background change does
                // not recompute this colour.
                var backgroundColor = (Color)button.GetValue(ScalableFrame.BackgroundColorProperty);
                button.Label.TextColor = ((Color)newValue).ToThemeFontColor(backgroundColor);
            }
        }

        protected override async void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            try
            {
                // Off the main thread the notification is marshalled over and awaited; any
                // exception is sent through ErrorLog.
                if (MainThread.IsMainThread)
                    base.OnPropertyChanged(propertyName);
                else
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
            }
            catch (Exception ex) { await new ErrorLog(ex).SendAsync(true); }
        }
    }
}
