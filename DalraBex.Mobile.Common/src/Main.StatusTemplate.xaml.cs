/*
 * Builds, in code, the view for a user status row: a grid showing availability and background
 * service status, wrapped in a DevExpress SwipeContainer whose end swipe item toggles
 * availability. All displayed text, colors and the toggle command come from bindings against the
 * inherited binding context, so the view keeps no state of its own. Tapping the row goes to
 * OnUserStatusButtonClicked, while swiping reveals the toggle.
 */
using DevExpress.XamarinForms.CollectionView;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public partial class Main : ThemedShell
    {
        /// <summary>
        /// Returns the SwipeContainer typed as object; a new view tree is built on each call, so
        /// callers get separate instances.
        /// </summary>
        private object LoadStatusTemplate()
        {
            var StatusGrid = new ScalableGrid
            {
                RowSpacing = 0,
                ColumnSpacing = 0
            };
            // Rows are 4 top padding, 26 for the availability text, 16 for the background service
            // text, 4 bottom padding and 1 for the bottom rule, 51 units in all; the columns give
            // content the remaining width and reserve 1 unit for the side rule.
            StatusGrid.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollectionTypeConverter().ConvertFromInvariantString("4,26,16,4,1"));
            StatusGrid.SetValue(ScalableGrid.ColumnDefinitionsProperty, new ColumnDefinitionCollectionTypeConverter().ConvertFromInvariantString("*,1"));
            // The row background follows AvailabilityColor, so the status color fills behind both
            // labels.
            StatusGrid.SetBinding(ScalableGrid.BackgroundColorProperty, new Binding("AvailabilityColor", BindingMode.OneWay));

            var statusTap = new TapGestureRecognizer();
            // The recognizer sits on the grid, so a tap anywhere in the row, including on the
            // labels, raises the handler.
            statusTap.Tapped += OnUserStatusButtonClicked;
            StatusGrid.GestureRecognizers.Add(statusTap);

            var AvailabilityStatusLabel = new ScalableLabel
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Start
            };
            Grid.SetRow(AvailabilityStatusLabel, 1);
            Grid.SetColumn(AvailabilityStatusLabel, 0);
            AvailabilityStatusLabel.SetValue(ScalableLabel.FontSizeProperty, 20d);
            AvailabilityStatusLabel.SetValue(ScalableLabel.TextColorProperty, Color.FromHex("#1D1D1D"));
            AvailabilityStatusLabel.SetBinding(Label.TextProperty, new Binding("AvailabilityStatusText", BindingMode.OneWay));
            StatusGrid.Children.Add(AvailabilityStatusLabel);

            var BackgroundServiceStatusLabel = new ScalableLabel
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.End
            };
            Grid.SetRow(BackgroundServiceStatusLabel, 2);
            Grid.SetColumn(BackgroundServiceStatusLabel, 0);
            BackgroundServiceStatusLabel.SetValue(ScalableLabel.FontSizeProperty, 12d);
            // Bound to FormattedText rather than Text, so the source property must supply
            // formatted text.
            BackgroundServiceStatusLabel.SetBinding(ScalableLabel.FormattedTextProperty, new Binding("BackgroundServiceStatusText", BindingMode.OneWay));
            StatusGrid.Children.Add(BackgroundServiceStatusLabel);

            var bottomRule = new HorizontalRule();
            Grid.SetRow(bottomRule, 4);
            Grid.SetColumn(bottomRule, 0);
            Grid.SetColumnSpan(bottomRule, 2);
            StatusGrid.Children.Add(bottomRule);

            // A HorizontalRule serves here as a vertical divider: width 1 in the 1-unit column,
            // spanning all five rows.
            var sideRule = new HorizontalRule();
            Grid.SetRow(sideRule, 0);
            Grid.SetColumn(sideRule, 1);
            Grid.SetRowSpan(sideRule, 5);
            sideRule.SetValue(ScalableGrid.WidthRequestProperty, 1d);
            StatusGrid.Children.Add(sideRule);

            var AvailabilitySwipeItem = new CustomSwipeItem();
            // These bindings give no mode, so each uses its property's default mode.
            AvailabilitySwipeItem.SetBinding(SwipeItemBase.BackgroundColorProperty, new Binding("AvailabilityToggleColor"));
            AvailabilitySwipeItem.SetBinding(SwipeItemBase.CommandProperty, new Binding("AvailabilityToggleCommand"));

            var toggleGrid = new ScalableGrid
            {
                RowSpacing = 0,
                ColumnSpacing = 0
            };
            // The Auto middle row sized to the label, between two star rows, centers the toggle
            // text vertically in the swipe item.
            toggleGrid.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollectionTypeConverter().ConvertFromInvariantString("*,Auto,*"));
            toggleGrid.SetValue(ScalableGrid.ColumnDefinitionsProperty, new ColumnDefinitionCollectionTypeConverter().ConvertFromInvariantString("*"));

            var toggleLabel = new ScalableLabel
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.NoWrap
            };
            Grid.SetRow(toggleLabel, 1);
            Grid.SetColumn(toggleLabel, 0);
            toggleLabel.SetValue(ScalableLabel.FontSizeProperty, 16d);
            toggleLabel.SetBinding(ScalableLabel.TextColorProperty, new Binding("AvailabilityToggleTextColor"));
            toggleLabel.SetBinding(Label.TextProperty, new Binding("AvailabilityToggleText"));
            toggleGrid.Children.Add(toggleLabel);

            AvailabilitySwipeItem.View = toggleGrid;

            var swipeContainer = new SwipeContainer
            {
                ItemView = StatusGrid
            };
            // Added to EndSwipeItems, the toggle is revealed by swiping from the row's end side.
            swipeContainer.EndSwipeItems.Add(AvailabilitySwipeItem);

            return swipeContainer;
        }
    }
}
