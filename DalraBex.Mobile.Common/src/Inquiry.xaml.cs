/*
 * Shows a question, an optional image and positive, negative and ignore buttons, and passes the
 * button clicks on through its own public events. Each text or image property is declared twice: a
 * bindable property whose change callback writes the value into the matching named child element,
 * and a CLR property that reads and writes that child element directly instead of calling GetValue
 * or SetValue. Property-change notifications are moved to the main thread when raised from
 * elsewhere, and any exception they throw is sent to the error log.
 */
using System;
using System.Runtime.CompilerServices;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Inquiry : ScalableGrid
    {
        #region BindableProperties

        public event EventHandler PositiveResponseClicked;

        public event EventHandler NegativeResponseClicked;

        public event EventHandler IgnoreButtonClicked;

        /// <summary>
        /// Defaults to an empty string. Setting QuestionText in code writes the label directly, so
        /// it does not change the value stored for this bindable property.
        /// </summary>
        public static readonly BindableProperty
            QuestionTextProperty = BindableProperty.Create("QuestionText", typeof(string), typeof(Inquiry),
            string.Empty, BindingMode.OneTime, propertyChanged: OnQuestionTextChanged);

        public string QuestionText
        {
            get => this.QuestionLabel.Text;

            set
            {
                // Raising PropertyChanged only on a real change keeps repeated assignments of the
                // same text from notifying listeners.
                if (this.QuestionLabel.Text != value)
                {
                    this.QuestionLabel.Text = value;
                    // CallerMemberName fills in "QuestionText" as the property name.
                    this.OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Bindable properties do not run their change callback for the default value, so "Yes"
        /// reaches the button only when it is set explicitly.
        /// </summary>
        public static readonly BindableProperty
            PositiveResponseTextProperty = BindableProperty.Create("PositiveResponseText", typeof(string), typeof(Inquiry),
            "Yes", BindingMode.OneTime, propertyChanged: OnPositiveResponseTextChanged);

        public string PositiveResponseText
        {
            get => this.PositiveResponse.Text;

            set
            {
                if (this.PositiveResponse.Text != value)
                {
                    this.PositiveResponse.Text = value;
                    this.OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// As with the positive response, the default "No" is not pushed to the button by the
        /// callback.
        /// </summary>
        public static readonly BindableProperty
            NegativeResponseTextProperty = BindableProperty.Create("NegativeResponseText", typeof(string), typeof(Inquiry),
            "No", BindingMode.OneTime, propertyChanged: OnNegativeResponseTextChanged);
        public string NegativeResponseText
        {
            get => this.NegativeResponse.Text;

            set
            {
                if (this.NegativeResponse.Text != value)
                {
                    this.NegativeResponse.Text = value;
                    this.OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The default null makes no callback call, so the image keeps whatever visibility it
        /// starts with until a source is set.
        /// </summary>
        public static readonly BindableProperty
            QuestionImageSourceProperty = BindableProperty.Create("QuestionImageSource", typeof(ImageSource), typeof(Inquiry), null, BindingMode.OneTime, propertyChanged: OnQuestionImageSourceChanged);

        public ImageSource QuestionImageSource
        {
            get => this.QuestionImage.Source;

            set
            {
                if (this.QuestionImage.Source != value)
                {
                    this.QuestionImage.Source = value;
                    this.OnPropertyChanged();
                }
            }
        }

        #endregion

        #region Constructors

        public Inquiry()
        {
            InitializeComponent();
        }

        #endregion

        #region Private methods

        private static void OnQuestionTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Values that are not strings, including null, are ignored, so binding null leaves the
            // previous text on screen.
            if (!(bindable is Inquiry view) || !(newValue is string text))
            {
                return;
            }
            view.QuestionLabel.Text = text;
        }

        private static void OnPositiveResponseTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is Inquiry view) || !(newValue is string text))
            {
                return;
            }
            view.PositiveResponse.Text = text;
        }

        private static void OnNegativeResponseTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is Inquiry view) || !(newValue is string text))
            {
                return;
            }
            view.NegativeResponse.Text = text;
        }

        private static void OnQuestionImageSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (!(bindable is Inquiry view))
            {
                return;
            }
            // The `as` cast yields null for any value that is not an ImageSource, which clears the
            // image.
            var image = newValue as ImageSource;
            // A file source with an empty or whitespace file name, for example File = " ", hides
            // the image; any other non-null source shows it, and null hides it.
            if (newValue is FileImageSource fileImageSource)
            {
                view.QuestionImage.IsVisible = !string.IsNullOrWhiteSpace(fileImageSource.File);
            }
            else
            {
                view.QuestionImage.IsVisible = newValue != null;
            }
            view.QuestionImage.Source = image;
        }

        /// <summary>
        /// The button that raised the click is passed on as the sender, not this control.
        /// </summary>
        protected void OnPositiveResponseClicked(object sender, EventArgs e)
        {
            this.PositiveResponseClicked?.Invoke(sender, e);
        }

        protected void OnNegativeResponseClicked(object sender, EventArgs e)
        {
            this.NegativeResponseClicked?.Invoke(sender, e);
        }

        protected void OnIgnoreButtonClicked(object sender, EventArgs e)
        {
            this.IgnoreButtonClicked?.Invoke(sender, e);
        }

        /// <summary>
        /// Being async void, callers do not wait for the dispatch to the main thread to finish, and
        /// exceptions cannot reach them; they are logged here instead.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                // On the main thread the notification is raised at once, with no dispatch.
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
                await new ErrorLog(ex).SendAsync(true);
            }
        }

        #endregion
    }
}
