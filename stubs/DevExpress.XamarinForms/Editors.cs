// Stand-in for DevExpress.XamarinForms.Editors (not served by the package registry): only the members this app uses.
// SimpleButton.SendClicked() is the device user's tap: it raises Clicked unless the button is disabled.
using System;
using Xamarin.Forms;

namespace DevExpress.XamarinForms.Editors
{
    public static class Initializer
    {
        /// <summary>
        /// Init does nothing in this stub, unlike DevExpress, where the editors' Initializer.Init
        /// sets up the editors for the platform.
        /// </summary>
        public static void Init() { }
    }

    public abstract class EditBase : View
    {
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(EditBase), Color.Default);
        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(EditBase), Color.Default);
        public static readonly BindableProperty TextFontSizeProperty = BindableProperty.Create("TextFontSize", typeof(double), typeof(EditBase), 16d);
        public static readonly BindableProperty LabelFontSizeProperty = BindableProperty.Create(nameof(LabelFontSize), typeof(double), typeof(EditBase), 12d);
        public static readonly BindableProperty BottomTextFontSizeProperty = BindableProperty.Create(nameof(BottomTextFontSize), typeof(double), typeof(EditBase), 12d);

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public Color PlaceholderColor
        {
            get => (Color)GetValue(PlaceholderColorProperty);
            set => SetValue(PlaceholderColorProperty, value);
        }

        public double LabelFontSize
        {
            get => (double)GetValue(LabelFontSizeProperty);
            set => SetValue(LabelFontSizeProperty, value);
        }

        public double BottomTextFontSize
        {
            get => (double)GetValue(BottomTextFontSizeProperty);
            set => SetValue(BottomTextFontSizeProperty, value);
        }

        public Thickness BoxPadding { get; set; }
    }

    public class TextEdit : EditBase
    {
        /// <summary>
        /// Text is a plain property here, so a XAML Binding on it cannot be applied and no change
        /// is signalled when it is set, unlike DevExpress TextEdit, whose Text is a bindable
        /// property.
        /// </summary>
        public string Text { get; set; }
    }

    public class PasswordEdit : EditBase { }

    public class CheckEdit : View
    {
        public static readonly BindableProperty LabelColorProperty = BindableProperty.Create(nameof(LabelColor), typeof(Color), typeof(CheckEdit), Color.Default);
        public static readonly BindableProperty LabelFontSizeProperty = BindableProperty.Create("LabelFontSize", typeof(double), typeof(CheckEdit), 12d);

        public Color LabelColor
        {
            get => (Color)GetValue(LabelColorProperty);
            set => SetValue(LabelColorProperty, value);
        }

        public Color CheckedCheckBoxColor { get; set; }
    }

    public class SimpleButton : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SimpleButton), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(SimpleButton), Color.Default);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(SimpleButton), 14d);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(SimpleButton), default(Thickness));
        public static readonly BindableProperty PressedBackgroundColorProperty = BindableProperty.Create(nameof(PressedBackgroundColor), typeof(Color), typeof(SimpleButton), Color.Default);
        public static readonly BindableProperty DisabledBackgroundColorProperty = BindableProperty.Create(nameof(DisabledBackgroundColor), typeof(Color), typeof(SimpleButton), Color.Default);

        public event EventHandler Clicked;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public Thickness Padding
        {
            get => (Thickness)GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        public Color PressedBackgroundColor
        {
            get => (Color)GetValue(PressedBackgroundColorProperty);
            set => SetValue(PressedBackgroundColorProperty, value);
        }

        public Color DisabledBackgroundColor
        {
            get => (Color)GetValue(DisabledBackgroundColorProperty);
            set => SetValue(DisabledBackgroundColorProperty, value);
        }

        public double BorderThickness { get; set; }
        public Color BorderColor { get; set; }
        public Color PressedBorderColor { get; set; }
        public Color PressedTextColor { get; set; }
        public Color DisabledBorderColor { get; set; }
        public Color DisabledTextColor { get; set; }

        /// <summary>The user taps the button: raises Clicked unless the button is disabled.</summary>
        public void SendClicked()
        {
            if (IsEnabled)
                Clicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
