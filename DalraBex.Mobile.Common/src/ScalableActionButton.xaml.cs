/*
 * A StackLayout whose XAML supplies a Label and an Image, exposing their text, font, image and
 * sizing settings as properties that write straight through to those children. Each property
 * setter changes the child and raises a change notification only when the value actually differs.
 * Three bindable properties carry bound values to the same children through static change
 * callbacks. Change notifications are always delivered on the main thread.
 */
using System;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScalableActionButton : StackLayout
    {
        /// <summary>
        /// Raised from OnClicked, which the XAML markup is expected to wire to an inner control's
        /// click or tap.
        /// </summary>
        public event EventHandler Clicked;

        /// <summary>
        /// The equality check keeps an unchanged assignment from raising a redundant
        /// PropertyChanged.
        /// </summary>
        public string Text
        {
            get => Label.Text;
            set
            {
                if (Label.Text != value)
                {
                    Label.Text = value;
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        public FontAttributes FontAttributes
        {
            get => Label.FontAttributes;
            set
            {
                if (Label.FontAttributes != value)
                {
                    Label.FontAttributes = value;
                    OnPropertyChanged(nameof(FontAttributes));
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

        /// <summary>
        /// Sets WidthRequest, which is only a sizing request to the layout, so the rendered width
        /// can still differ.
        /// </summary>
        public double ImageWidth
        {
            get => Image.WidthRequest;
            set
            {
                if (Image.WidthRequest != value)
                {
                    Image.WidthRequest = value;
                    OnPropertyChanged(nameof(ImageWidth));
                }
            }
        }

        public double ImageHeight
        {
            get => Image.HeightRequest;
            set
            {
                if (Image.HeightRequest != value)
                {
                    Image.HeightRequest = value;
                    OnPropertyChanged(nameof(ImageHeight));
                }
            }
        }

        public Thickness LabelMargin
        {
            get => Label.Margin;
            set
            {
                if (Label.Margin != value)
                {
                    Label.Margin = value;
                    OnPropertyChanged(nameof(LabelMargin));
                }
            }
        }

        /// <summary>
        /// The callback copies a bound string into Label.Text; a null value fails the string
        /// pattern test and leaves the label unchanged.
        /// </summary>
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(string), string.Empty, BindingMode.OneWay, null, OnTextChanged);

        public static readonly BindableProperty FontAttributesProperty =
            BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(FontAttributes), FontAttributes.None, BindingMode.OneWay, null, OnFontAttributesChanged);

        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(ImageSource), null, BindingMode.OneWay, null, OnImageSourceChanged);

        /// <summary>
        /// Bindable property callbacks are static, so the instance is recovered by casting the
        /// bindable, and a non-string value is ignored.
        /// </summary>
        private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var self = bindable as ScalableActionButton;
            if (self != null && newValue is string text)
            {
                self.Label.Text = text;
            }
        }

        private static void OnFontAttributesChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var self = bindable as ScalableActionButton;
            if (self != null && newValue is FontAttributes fontAttributes)
            {
                self.Label.FontAttributes = fontAttributes;
            }
        }

        private static void OnImageSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var self = bindable as ScalableActionButton;
            // A null new value fails this test, so clearing the binding leaves the previous image
            // and its visibility in place.
            if (self != null && newValue is ImageSource source)
            {
                // For a file source, visibility follows whether a non-blank file name is present,
                // so an empty file name hides the Image rather than showing a blank area.
                if (newValue is FileImageSource fileSource)
                {
                    self.Image.IsVisible = !string.IsNullOrWhiteSpace(fileSource.File);
                }
                else
                {
                    self.Image.IsVisible = newValue != null;
                }

                self.Image.Source = source;
            }
        }

        public ScalableActionButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Overrides every notification of this control, including those raised by the property
        /// setters above, so bindings are updated on the UI thread even when a property is set from
        /// a background thread.
        /// </summary>
        protected override async void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            try
            {
                if (MainThread.IsMainThread)
                {
                    base.OnPropertyChanged(propertyName);
                }
                else
                {
                    // Awaiting here lets an exception thrown by the dispatched notification reach
                    // the catch block below.
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
                }
            }
            catch (Exception ex)
            {
                // The method is async void, so an exception that escaped it could not be caught by
                // callers; it is logged here instead.
                await new ErrorLog(ex).SendAsync(true);
            }
        }

        /// <summary>
        /// Passes the incoming sender through unchanged, so handlers receive the inner control that
        /// raised the event, not this layout.
        /// </summary>
        protected void OnClicked(object sender, EventArgs e)
        {
            Clicked?.Invoke(sender, e);
        }
    }
}
