/*
 * Builds the two data templates for the shell's flyout rows. Both share one row factory that puts
 * a bound icon beside a bound label, and they differ only in which property path supplies the
 * label text.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common {
	public partial class Main : ThemedShell {
		static DataTemplate CreateFlyoutItemTemplate ()
		{
			// Each time the template is used it builds a new row, with the label bound to "Title".
			return new DataTemplate (() => CreateMenuRow ("Title"));
		}

		static DataTemplate CreateMenuItemTemplate ()
		{
			return new DataTemplate (() => CreateMenuRow ("Text"));
		}

		static View CreateMenuRow (string textPath)
		{
			// The row height request is 60 on iOS, 45 on Android and 0 on any other platform.
			var row = new ScalableGrid {
				Padding = new Thickness (15, 20, 0, 0),
				RowDefinitions = new RowDefinitionCollection {
					new RowDefinition { Height = GridLength.Auto }
				},
				ColumnDefinitions = new ColumnDefinitionCollection {
					new ColumnDefinition { Width = GridLength.Auto },
					new ColumnDefinition { Width = GridLength.Star }
				},
				HeightRequest = Device.RuntimePlatform == Device.iOS ? 60
					: Device.RuntimePlatform == Device.Android ? 45
					: 0
			};

			var icon = new ScalableImage {
				VerticalOptions = LayoutOptions.Center,
				WidthRequest = 35
			};
			// The icon binds to the item's "Icon" and stays in column 0 by default.
			icon.SetBinding (Image.SourceProperty, "Icon");
			row.Children.Add (icon);

			var label = new ScalableLabel {
				FontSize = 20,
				TextColor = Color.FromRgb (64, 64, 64),
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalTextAlignment = TextAlignment.Center
			};
			// Column 1 is the Star column, so the label takes the remaining width.
			Grid.SetColumn (label, 1);
			label.SetBinding (Label.TextProperty, textPath);
			row.Children.Add (label);

			return row;
		}
	}
}
