/*
 * Lays out a Grid with one full-width column above a star-sized row and an auto-sized row, and
 * exposes bindable Content and ToolBar views whose change callbacks write the new value back
 * through the setter.
 */
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class KeyboardAdaptiveLayout : Grid
    {
        /// <summary>
        /// The default Grid is created once at registration, so every layout that never sets
        /// Content reads that same instance; ToolBar behaves alike.
        /// </summary>
        public static readonly BindableProperty ContentProperty = BindableProperty.Create("Content", typeof(View), typeof(KeyboardAdaptiveLayout), new Grid(), BindingMode.TwoWay, propertyChanged: OnContentChanged);

        public static readonly BindableProperty ToolBarProperty = BindableProperty.Create("ToolBar", typeof(View), typeof(KeyboardAdaptiveLayout), new Grid(), BindingMode.TwoWay, propertyChanged: OnToolBarChanged);

        public View? Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public View? ToolBar
        {
            get => (View)GetValue(ToolBarProperty);
            set => SetValue(ToolBarProperty, value);
        }

        /// <summary>
        /// Hides the base collections; the constructor hands these instances to the base Grid so
        /// its layout uses them.
        /// </summary>
        public new ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection() {
            new ColumnDefinition() { Width = GridLength.Star },
        };

        /// <summary>
        /// The auto row fits its content and the star row takes the rest, e.g. 600 high with a
        /// 50-high auto row leaves 550.
        /// </summary>
        public new RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection() { 
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                };

        public KeyboardAdaptiveLayout()
        {
            base.ColumnDefinitions = ColumnDefinitions;
            base.RowDefinitions = RowDefinitions;
        }

        public void InitializeLayout()
        {

        }

        static void OnContentChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (KeyboardAdaptiveLayout)bindable;

            control.Content = newValue as View;
        }
        static void OnToolBarChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (KeyboardAdaptiveLayout)bindable;

            control.ToolBar = newValue as View;
        }
    }
}
