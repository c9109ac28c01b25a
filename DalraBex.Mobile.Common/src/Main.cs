/*
 * Builds the whole shell in code: a flyout header of version, company and user rows, a footer with
 * sign-out and synchronize buttons, login, clock, settings and support entries, and a hidden
 * Orders item. The Orders page stacks the availability header, rating prompt and search bar above
 * a three-tab view, with selection and sync trays laid over its bottom. Most values come from
 * bindings to BindingContext property names.
 */
using System;
using DevExpress.XamarinForms.CollectionView;
using DevExpress.XamarinForms.Navigation;
using DevExpress.XamarinForms.Navigation.Internal;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
	/// <summary>
	/// Main Page for the app, a shell that contains all the other pages.
	/// </summary>
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Main : ThemedShell
	{
		private ScalableGrid PropertiesWrap;
		private ScalableLabel AppVersionCaption, AppVersionLabel, CompanyCaption, CompanyLabel, UserCaption, UserLabel, UserFullNameCaption, UserFullNameLabel;
		private ActivityIndicator FlyoutSyncIndicator, SyncTrayIndicator;
		private ScalableActionButton LogOutButton, SynchronizeButton, ReassignmentButton, TransferButton, MarkAsButton;
		private FlyoutItem LoginFlyoutItem, OrderListTabPageFlyoutItem;
		private MenuItem TimeSessionMenuItem, OptionsMenuItem, SupportMenuItem;
		private ThemedContentPage OrderListTabPage;
		private ToolbarItem SearchToolbarItem, FilterToolbarItem, SelectToolbarItem, ScanToolbarItem;
		private AbsoluteLayout OrderListWrap;
		/// <summary>
		/// SelectionTray and SyncTray start at opacity 0 and input-transparent, so they neither
		/// show nor block taps until changed.
		/// </summary>
		private ScalableGrid OrderListGrid, SearchBarGrid, SelectionTray, SyncTray;
		private ScalableCollectionView AvailabilityView;
		private Inquiry RatingInquiry;
		private ScalableSearchBar SearchBar;
		private HorizontalRule SearchBarSeparator;
		/// <summary>
		/// Tabs are added map, assigned, unassigned, so the tab handlers' indexes 0, 1 and 2 follow
		/// this order; the view starts on index 1.
		/// </summary>
		private TabView OrderListTabView;
		private TabViewItem UserOrderMapTab, UserOrderListTab, UnassignedOrderListTab;
		private ScalableGrid UserOrderMapTabHeader, UserOrderListTabHeader, UnassignedOrderListTabHeader;
		private TapGestureRecognizer MapTabGesture;
		private ScalableImage UserOrderMapTabHeaderImage, UserOrderListTabHeaderImage, UnassignedOrderListTabHeaderImage;
		private ScalableLabel UserOrderMapTabHeaderLabel, UserOrderListTabHeaderLabel, UnassignedOrderListTabHeaderLabel;
		private UserOrderMap UserOrderMap;
		private UserOrderList UserOrderList;
		private UnassignedOrderList UnassignedOrderList;
		private ScalableFrame SelectedCountFrame, SelectionTrayBackground, SelectionTraySeparatorTop;
		private ScalableLabel SelectedCountLabel, NoActionLabel, SyncTrayLabel;
		private ProgressBar UserOrderListSyncTrayProgressBar;

		/// <summary>
		/// Builds the flyout header and footer, the login and order pages and the menu items.
		/// </summary>
		private void InitializeComponent()
		{
			this.FlyoutBehavior = FlyoutBehavior.Flyout;
			Shell.SetNavBarHasShadow(this, true);

			// Flyout header
			this.PropertiesWrap = new ScalableGrid
			{
				Padding = new Thickness(0),
				RowSpacing = 6,
				ColumnSpacing = 6
			};
			this.PropertiesWrap.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollection
			{
				new RowDefinition { Height = 10 },
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = 2 },
				new RowDefinition { Height = 1 }
			});
			this.PropertiesWrap.SetValue(ScalableGrid.ColumnDefinitionsProperty, new ColumnDefinitionCollection
			{
				new ColumnDefinition { Width = 10 },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Star }
			});
			this.PropertiesWrap.SetValue(ScalableGrid.BackgroundColorProperty, Color.White);

			var headerTopRule = new HorizontalRule { VerticalOptions = LayoutOptions.Start };
			Grid.SetColumnSpan(headerTopRule, 3);
			this.PropertiesWrap.Children.Add(headerTopRule);

			var bannerImage = new ScalableImage
			{
				HorizontalOptions = LayoutOptions.Start,
				Margin = new OnPlatform<Thickness>
				{
					Platforms =
					{
						new On { Platform = new[] { Device.Android }, Value = new Thickness(0, 10, 0, 5) },
						new On { Platform = new[] { Device.iOS }, Value = new Thickness(0, 0, 0, 5) }
					}
				}
			};
			Grid.SetRow(bannerImage, 1);
			Grid.SetColumn(bannerImage, 1);
			Grid.SetColumnSpan(bannerImage, 2);
			bannerImage.SetBinding(ScalableImage.SourceProperty, new Binding("BannerImageSource"));
			bannerImage.SetValue(ScalableImage.WidthRequestProperty, 200d);
			this.PropertiesWrap.Children.Add(bannerImage);

			this.AppVersionCaption = new ScalableLabel { LineBreakMode = LineBreakMode.NoWrap, Text = "Version:" };
			Grid.SetRow(this.AppVersionCaption, 2);
			Grid.SetColumn(this.AppVersionCaption, 1);
			this.AppVersionCaption.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.PropertiesWrap.Children.Add(this.AppVersionCaption);

			this.AppVersionLabel = new ScalableLabel { LineBreakMode = LineBreakMode.NoWrap };
			Grid.SetRow(this.AppVersionLabel, 2);
			Grid.SetColumn(this.AppVersionLabel, 2);
			this.AppVersionLabel.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.AppVersionLabel.SetBinding(Label.TextProperty, new Binding("Version"));
			this.PropertiesWrap.Children.Add(this.AppVersionLabel);

			this.CompanyCaption = new ScalableLabel { LineBreakMode = LineBreakMode.NoWrap, Text = "Company ID:" };
			Grid.SetRow(this.CompanyCaption, 3);
			Grid.SetColumn(this.CompanyCaption, 1);
			this.CompanyCaption.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.PropertiesWrap.Children.Add(this.CompanyCaption);

			this.CompanyLabel = new ScalableLabel { LineBreakMode = LineBreakMode.NoWrap, TextTransform = TextTransform.Uppercase };
			Grid.SetRow(this.CompanyLabel, 3);
			Grid.SetColumn(this.CompanyLabel, 2);
			this.CompanyLabel.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.CompanyLabel.SetBinding(Label.TextProperty, new Binding("CompanyID"));
			this.PropertiesWrap.Children.Add(this.CompanyLabel);

			this.UserCaption = new ScalableLabel { LineBreakMode = LineBreakMode.NoWrap, Text = "Username:" };
			Grid.SetRow(this.UserCaption, 4);
			Grid.SetColumn(this.UserCaption, 1);
			this.UserCaption.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.PropertiesWrap.Children.Add(this.UserCaption);

			this.UserLabel = new ScalableLabel { LineBreakMode = LineBreakMode.NoWrap };
			Grid.SetRow(this.UserLabel, 4);
			Grid.SetColumn(this.UserLabel, 2);
			this.UserLabel.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.UserLabel.SetBinding(Label.TextProperty, new Binding("Username"));
			this.PropertiesWrap.Children.Add(this.UserLabel);

			this.UserFullNameCaption = new ScalableLabel { LineBreakMode = LineBreakMode.NoWrap, Text = "Full name:" };
			Grid.SetRow(this.UserFullNameCaption, 5);
			Grid.SetColumn(this.UserFullNameCaption, 1);
			this.UserFullNameCaption.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.PropertiesWrap.Children.Add(this.UserFullNameCaption);

			this.UserFullNameLabel = new ScalableLabel { LineBreakMode = LineBreakMode.NoWrap };
			Grid.SetRow(this.UserFullNameLabel, 5);
			Grid.SetColumn(this.UserFullNameLabel, 2);
			this.UserFullNameLabel.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.UserFullNameLabel.SetBinding(Label.TextProperty, new Binding("UserFullName"));
			this.PropertiesWrap.Children.Add(this.UserFullNameLabel);

			this.FlyoutSyncIndicator = new ActivityIndicator
			{
				WidthRequest = 30,
				HeightRequest = 30,
				VerticalOptions = LayoutOptions.Start,
				HorizontalOptions = LayoutOptions.End,
				Margin = new OnPlatform<Thickness>
				{
					Platforms =
					{
						new On { Platform = new[] { Device.iOS }, Value = new Thickness(0, 0, 0, 0) },
						new On { Platform = new[] { Device.Android }, Value = new Thickness(0, 8, 8, 0) }
					}
				}
			};
			Grid.SetColumnSpan(this.FlyoutSyncIndicator, 3);
			Grid.SetRowSpan(this.FlyoutSyncIndicator, 8);
			this.FlyoutSyncIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsSynchronizing", BindingMode.OneWay));
			this.FlyoutSyncIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSynchronizing", BindingMode.OneWay));
			this.PropertiesWrap.Children.Add(this.FlyoutSyncIndicator);

			var headerBottomRule = new HorizontalRule { VerticalOptions = LayoutOptions.End };
			Grid.SetRow(headerBottomRule, 7);
			Grid.SetColumnSpan(headerBottomRule, 3);
			this.PropertiesWrap.Children.Add(headerBottomRule);

			this.FlyoutHeader = this.PropertiesWrap;

			// Flyout item and menu item templates
			this.ItemTemplate = CreateFlyoutItemTemplate();
			this.MenuItemTemplate = CreateMenuItemTemplate();

			// Flyout footer
			var flyoutFooter = new ScalableGrid
			{
				RowSpacing = 0,
				ColumnSpacing = 0,
				Padding = new OnPlatform<Thickness>
				{
					Platforms =
					{
						new On { Platform = new[] { Device.Android }, Value = new Thickness(0, 0, 0, 15) },
						new On { Platform = new[] { Device.iOS }, Value = new Thickness(0, 0, 0, 30) }
					}
				}
			};
			flyoutFooter.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollection
			{
				new RowDefinition { Height = 1 },
				new RowDefinition { Height = GridLength.Auto }
			});
			flyoutFooter.SetValue(ScalableGrid.ColumnDefinitionsProperty, new ColumnDefinitionCollection
			{
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star }
			});
			flyoutFooter.SetValue(ScalableGrid.BackgroundColorProperty, Color.White);

			var footerRule = new HorizontalRule { VerticalOptions = LayoutOptions.Start };
			Grid.SetColumnSpan(footerRule, 2);
			flyoutFooter.Children.Add(footerRule);

			this.LogOutButton = new ScalableActionButton
			{
				Margin = new Thickness(6),
				LabelMargin = new Thickness(0, 5, 0, 0),
				ImageWidth = 35,
				ImageHeight = 35
			};
			Grid.SetRow(this.LogOutButton, 1);
			Grid.SetColumn(this.LogOutButton, 0);
			this.LogOutButton.SetValue(ScalableActionButton.ImageSourceProperty, ImageSource.FromFile("logout"));
			this.LogOutButton.SetValue(ScalableActionButton.TextProperty, "Sign Out");
			this.LogOutButton.Clicked += this.OnLogOutButtonClicked;
			flyoutFooter.Children.Add(this.LogOutButton);

			this.SynchronizeButton = new ScalableActionButton
			{
				Margin = new Thickness(6),
				LabelMargin = new Thickness(0, 5, 0, 0),
				ImageWidth = 35,
				ImageHeight = 35
			};
			Grid.SetRow(this.SynchronizeButton, 1);
			Grid.SetColumn(this.SynchronizeButton, 1);
			this.SynchronizeButton.SetValue(ScalableActionButton.ImageSourceProperty, ImageSource.FromFile("synchronize"));
			this.SynchronizeButton.SetValue(ScalableActionButton.TextProperty, "Synchronize");
			this.SynchronizeButton.Clicked += this.OnSynchronizeButtonClicked;
			flyoutFooter.Children.Add(this.SynchronizeButton);

			this.FlyoutFooter = flyoutFooter;

			// Login
			this.LoginFlyoutItem = new FlyoutItem
			{
				Title = "Login",
				Icon = ImageSource.FromFile("icon"),
				Route = "login"
			};
			var loginContent = new ShellContent
			{
				Title = "Login",
				Icon = ImageSource.FromFile("icon"),
				Route = "user",
				ContentTemplate = new DataTemplate(typeof(Login))
			};
			this.LoginFlyoutItem.Items.Add(loginContent);
			this.Items.Add(this.LoginFlyoutItem);

			// Clock in/out
			this.TimeSessionMenuItem = new MenuItem
			{
				Text = "Clock In/Out",
				IconImageSource = ImageSource.FromFile("clock")
			};
			this.TimeSessionMenuItem.Clicked += this.OnTimeSessionMenuItemClicked;
			this.Items.Add(this.TimeSessionMenuItem);

			// Orders
			this.OrderListTabPageFlyoutItem = new FlyoutItem
			{
				Title = "Orders",
				Icon = ImageSource.FromFile("orders"),
				Route = "orders"
			};
			FlyoutItem.SetIsVisible(this.OrderListTabPageFlyoutItem, false);

			var ordersContent = new ShellContent();

			this.OrderListTabPage = new ThemedContentPage { Title = "Orders" };
			this.OrderListTabPage.SetValue(ThemedContentPage.BackgroundColorProperty, Color.White);

			this.SearchToolbarItem = new ToolbarItem { Order = ToolbarItemOrder.Primary, Priority = 0 };
			this.SearchToolbarItem.SetBinding(MenuItem.CommandProperty, new Binding("ToolbarSearchCommand"));
			this.SearchToolbarItem.SetBinding(MenuItem.IconImageSourceProperty, new Binding("SearchToolbarIconImageSource", BindingMode.OneWay));
			this.OrderListTabPage.ToolbarItems.Add(this.SearchToolbarItem);

			this.FilterToolbarItem = new ToolbarItem { Order = ToolbarItemOrder.Primary, Priority = 1 };
			this.FilterToolbarItem.SetBinding(MenuItem.CommandProperty, new Binding("ToolbarFilterCommand"));
			this.FilterToolbarItem.SetBinding(MenuItem.IconImageSourceProperty, new Binding("FilterToolbarIconImageSource", BindingMode.OneWay));
			this.OrderListTabPage.ToolbarItems.Add(this.FilterToolbarItem);

			this.SelectToolbarItem = new ToolbarItem { Order = ToolbarItemOrder.Primary, Priority = 2 };
			this.SelectToolbarItem.SetBinding(MenuItem.CommandProperty, new Binding("ToolbarMultiSelectCommand"));
			this.SelectToolbarItem.SetBinding(MenuItem.IconImageSourceProperty, new Binding("SelectToolbarIconImageSource", BindingMode.OneWay));
			this.OrderListTabPage.ToolbarItems.Add(this.SelectToolbarItem);

			this.ScanToolbarItem = new ToolbarItem { Order = ToolbarItemOrder.Primary, Priority = 3 };
			this.ScanToolbarItem.SetBinding(MenuItem.CommandProperty, new Binding("ToolbarScanCommand"));
			this.ScanToolbarItem.SetBinding(MenuItem.IconImageSourceProperty, new Binding("ScanToolbarIconImageSource", BindingMode.OneWay));
			this.OrderListTabPage.ToolbarItems.Add(this.ScanToolbarItem);

			this.OrderListWrap = new AbsoluteLayout();

			this.OrderListGrid = new ScalableGrid { RowSpacing = 0, ColumnSpacing = 0 };
			AbsoluteLayout.SetLayoutBounds(this.OrderListGrid, new Rectangle(0, 0, 1, 1));
			AbsoluteLayout.SetLayoutFlags(this.OrderListGrid, AbsoluteLayoutFlags.SizeProportional);
			this.OrderListGrid.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollection
			{
				new RowDefinition { Height = 1 },
				new RowDefinition { Height = 51 },
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Star }
			});
			this.OrderListGrid.SetValue(ScalableGrid.BackgroundColorProperty, Color.FromHex("#F5F5F5"));

			var orderListTopRule = new HorizontalRule { VerticalOptions = LayoutOptions.Start };
			this.OrderListGrid.Children.Add(orderListTopRule);

			// Availability
			this.AvailabilityView = new ScalableCollectionView();
			Grid.SetRow(this.AvailabilityView, 1);
			this.AvailabilityView.SetValue(DXCollectionView.AllowCascadeUpdateProperty, false);
			this.AvailabilityView.SetValue(ScalableCollectionView.HeightRequestProperty, 51d);
			this.AvailabilityView.SetValue(DXCollectionView.IsLoadMoreEnabledProperty, false);
			this.AvailabilityView.SetValue(DXCollectionView.IsPullToRefreshEnabledProperty, false);
			this.AvailabilityView.SetValue(ScalableCollectionView.ItemSizeProperty, 51d);
			this.AvailabilityView.SetValue(DXCollectionView.ItemSpacingProperty, 0d);
			this.AvailabilityView.SetValue(DXCollectionView.ReduceSizeToContentProperty, true);
			this.AvailabilityView.SetValue(DXCollectionView.SelectionModeProperty, Xamarin.Forms.SelectionMode.None);
			this.AvailabilityView.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowStatus", BindingMode.OneWay));
			this.AvailabilityView.SetBinding(ScalableCollectionView.BackgroundColorProperty, new Binding("AvailabilityColor", BindingMode.OneWay));
			this.AvailabilityView.SetValue(DXCollectionView.ItemTemplateProperty, new DataTemplate(LoadStatusTemplate));
			this.OrderListGrid.Children.Add(this.AvailabilityView);

			// Rating
			this.RatingInquiry = new Inquiry { IsVisible = false };
			Grid.SetRow(this.RatingInquiry, 2);
			this.RatingInquiry.SetValue(Inquiry.QuestionTextProperty, "Enjoying DalraBex Mobile?");
			this.RatingInquiry.SetValue(Inquiry.PositiveResponseTextProperty, "Yes");
			this.RatingInquiry.SetValue(Inquiry.NegativeResponseTextProperty, "No, there's a problem");
			this.RatingInquiry.PositiveResponseClicked += this.OnRatingInquiryPositiveResponseClicked;
			this.RatingInquiry.NegativeResponseClicked += this.OnRatingInquiryNegativeResponseClicked;
			this.RatingInquiry.IgnoreButtonClicked += this.OnRatingIgnoreButtonClicked;
			this.OrderListGrid.Children.Add(this.RatingInquiry);

			// Search
			this.SearchBarGrid = new ScalableGrid { RowSpacing = 0, ColumnSpacing = 0 };
			Grid.SetRow(this.SearchBarGrid, 3);
			this.SearchBarGrid.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollection
			{
				new RowDefinition { Height = 48 },
				new RowDefinition { Height = 1 }
			});
			this.SearchBarGrid.SetValue(ScalableGrid.HeightRequestProperty, 49d);
			this.SearchBarGrid.SetValue(ScalableGrid.BackgroundColorProperty, Color.White);
			this.SearchBarGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowSearchBar", BindingMode.OneWay));

			this.SearchBar = new ScalableSearchBar
			{
				Placeholder = "Search",
				Keyboard = Keyboard.Plain,
				Margin = new Thickness(0, 2, 0, 2),
				VerticalTextAlignment = TextAlignment.Center,
				CancelButtonColor = new OnPlatform<Color>
				{
					Platforms =
					{
						new On { Platform = new[] { Device.Android }, Value = Color.FromHex("#A0A0A0") },
						new On { Platform = new[] { Device.iOS }, Value = Color.FromHex("#0880F7") }
					}
				}
			};
			this.SearchBar.SetValue(ScalableSearchBar.FontSizeProperty, 18d);
			this.SearchBar.SetValue(ScalableSearchBar.HeightRequestProperty, 44d);
			this.SearchBar.SetValue(ScalableSearchBar.TextColorProperty, Color.FromHex("#1D1D1D"));
			this.SearchBar.SetValue(ScalableSearchBar.BackgroundColorProperty, Color.Transparent);
			this.SearchBar.TextChanged += this.OnSearchBarTextChanged;
			this.SearchBar.Focused += this.OnSearchBarFocused;
			this.SearchBar.Unfocused += this.OnSearchBarUnfocused;
			this.SearchBar.SearchButtonPressed += this.OnSearchBarSearchButtonPressed;
			this.SearchBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowSearchBar", BindingMode.OneWay));
			this.SearchBarGrid.Children.Add(this.SearchBar);

			this.SearchBarSeparator = new HorizontalRule();
			Grid.SetRow(this.SearchBarSeparator, 1);
			this.SearchBarSeparator.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSearching", BindingMode.OneWay));
			this.SearchBarGrid.Children.Add(this.SearchBarSeparator);

			this.OrderListGrid.Children.Add(this.SearchBarGrid);

			// Order list tabs
			this.OrderListTabView = new TabView
			{
				IsSelectedItemIndicatorVisible = false,
				HeaderPanelItemSpacing = 0,
				HeaderPanelPosition = DevExpress.XamarinForms.Navigation.Position.Bottom,
				SwipeEnabled = false
			};
			Grid.SetRow(this.OrderListTabView, 4);
			this.OrderListTabView.SetValue(TabView.HeaderPanelHeightProperty, new TabHeaderLengthConverter().ConvertFromInvariantString("55"));
			Shell.SetFlyoutBehavior(this.OrderListTabView, FlyoutBehavior.Flyout);
			this.OrderListTabView.SetValue(TabView.SelectedItemIndexProperty, 1);
			this.OrderListTabView.PropertyChanging += this.OnOrderListTabViewPropertyChanging;
			this.OrderListTabView.PropertyChanged += this.OnOrderListTabViewPropertyChanged;

			// My map tab
			this.UserOrderMapTab = new TabViewItem();
			this.UserOrderMapTab.SetValue(TabItem.HeaderWidthProperty, new TabItemLengthConverter().ConvertFromInvariantString("*"));

			this.UserOrderMapTabHeader = new ScalableGrid
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				ColumnSpacing = 0,
				RowSpacing = 0,
				Opacity = new OnPlatform<double>
				{
					Platforms =
					{
						new On { Platform = new[] { Device.Android }, Value = 0.6 },
						new On { Platform = new[] { Device.iOS }, Value = 0.5 }
					}
				}
			};
			this.UserOrderMapTabHeader.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollection
			{
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Auto }
			});

			this.MapTabGesture = new TapGestureRecognizer();
			this.MapTabGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ResetUserOrderMapCommand"));
			this.UserOrderMapTabHeader.GestureRecognizers.Add(this.MapTabGesture);

			this.UserOrderMapTabHeaderImage = new ScalableImage
			{
				Margin = new Thickness(0, 0, 0, 5),
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center
			};
			this.UserOrderMapTabHeaderImage.SetValue(ScalableImage.HeightRequestProperty, 24d);
			this.UserOrderMapTabHeaderImage.SetValue(ScalableImage.WidthRequestProperty, 24d);
			this.UserOrderMapTabHeaderImage.SetValue(ScalableImage.SourceProperty, ImageSource.FromFile("mapwithpin"));
			this.UserOrderMapTabHeader.Children.Add(this.UserOrderMapTabHeaderImage);

			this.UserOrderMapTabHeaderLabel = new ScalableLabel
			{
				LineBreakMode = LineBreakMode.NoWrap,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = "My Map"
			};
			Grid.SetRow(this.UserOrderMapTabHeaderLabel, 1);
			this.UserOrderMapTabHeaderLabel.SetValue(ScalableLabel.WidthRequestProperty, 150d);
			this.UserOrderMapTabHeaderLabel.SetValue(ScalableLabel.HeightRequestProperty, 16d);
			this.UserOrderMapTabHeaderLabel.SetValue(ScalableLabel.FontSizeProperty, 12d);
			this.UserOrderMapTabHeaderLabel.SetValue(ScalableLabel.TextColorProperty, (Color)new OnPlatform<Color>
			{
				Platforms =
				{
					new On { Platform = new[] { Device.Android }, Value = Color.FromHex("#FFFFFF") },
					new On { Platform = new[] { Device.iOS }, Value = Color.FromHex("#8E8E93") }
				}
			});
			this.UserOrderMapTabHeader.Children.Add(this.UserOrderMapTabHeaderLabel);

			this.UserOrderMap = new UserOrderMap();
			this.UserOrderMapTab.HeaderContent = this.UserOrderMapTabHeader;
			this.UserOrderMapTab.Content = this.UserOrderMap;
			this.OrderListTabView.Items.Add(this.UserOrderMapTab);

			// Assigned orders tab
			this.UserOrderListTab = new TabViewItem();
			this.UserOrderListTab.SetValue(TabItem.HeaderWidthProperty, new TabItemLengthConverter().ConvertFromInvariantString("*"));

			this.UserOrderListTabHeader = new ScalableGrid
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				ColumnSpacing = 0,
				RowSpacing = 0,
				Opacity = new OnPlatform<double>
				{
					Platforms =
					{
						new On { Platform = new[] { Device.Android }, Value = 0.6 },
						new On { Platform = new[] { Device.iOS }, Value = 0.5 }
					}
				}
			};
			this.UserOrderListTabHeader.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollection
			{
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Auto }
			});

			this.UserOrderListTabHeaderImage = new ScalableImage
			{
				Margin = new Thickness(0, 0, 0, 5),
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center
			};
			this.UserOrderListTabHeaderImage.SetValue(ScalableImage.HeightRequestProperty, 24d);
			this.UserOrderListTabHeaderImage.SetValue(ScalableImage.WidthRequestProperty, 24d);
			this.UserOrderListTabHeaderImage.SetValue(ScalableImage.SourceProperty, ImageSource.FromFile("assigned"));
			this.UserOrderListTabHeader.Children.Add(this.UserOrderListTabHeaderImage);

			this.UserOrderListTabHeaderLabel = new ScalableLabel
			{
				LineBreakMode = LineBreakMode.NoWrap,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center
			};
			Grid.SetRow(this.UserOrderListTabHeaderLabel, 1);
			this.UserOrderListTabHeaderLabel.SetValue(ScalableLabel.WidthRequestProperty, 150d);
			this.UserOrderListTabHeaderLabel.SetValue(ScalableLabel.HeightRequestProperty, 16d);
			this.UserOrderListTabHeaderLabel.SetValue(ScalableLabel.FontSizeProperty, 12d);
			this.UserOrderListTabHeaderLabel.SetBinding(Label.TextProperty, new Binding("UserOrderListTabTitleCount"));
			this.UserOrderListTabHeaderLabel.SetValue(ScalableLabel.TextColorProperty, (Color)new OnPlatform<Color>
			{
				Platforms =
				{
					new On { Platform = new[] { Device.Android }, Value = Color.FromHex("#FFFFFF") },
					new On { Platform = new[] { Device.iOS }, Value = Color.FromHex("#8E8E93") }
				}
			});
			this.UserOrderListTabHeader.Children.Add(this.UserOrderListTabHeaderLabel);

			this.UserOrderList = new UserOrderList();
			this.UserOrderListTab.HeaderContent = this.UserOrderListTabHeader;
			this.UserOrderListTab.Content = this.UserOrderList;
			this.OrderListTabView.Items.Add(this.UserOrderListTab);

			// Unassigned orders tab
			this.UnassignedOrderListTab = new TabViewItem();
			this.UnassignedOrderListTab.SetValue(TabItem.HeaderWidthProperty, new TabItemLengthConverter().ConvertFromInvariantString("*"));

			this.UnassignedOrderListTabHeader = new ScalableGrid
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				ColumnSpacing = 0,
				RowSpacing = 0,
				Opacity = new OnPlatform<double>
				{
					Platforms =
					{
						new On { Platform = new[] { Device.Android }, Value = 0.6 },
						new On { Platform = new[] { Device.iOS }, Value = 0.5 }
					}
				}
			};
			this.UnassignedOrderListTabHeader.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollection
			{
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Auto }
			});

			this.UnassignedOrderListTabHeaderImage = new ScalableImage
			{
				Margin = new Thickness(0, 0, 0, 5),
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center
			};
			this.UnassignedOrderListTabHeaderImage.SetValue(ScalableImage.HeightRequestProperty, 24d);
			this.UnassignedOrderListTabHeaderImage.SetValue(ScalableImage.WidthRequestProperty, 24d);
			this.UnassignedOrderListTabHeaderImage.SetValue(ScalableImage.SourceProperty, ImageSource.FromFile("unassigned"));
			this.UnassignedOrderListTabHeader.Children.Add(this.UnassignedOrderListTabHeaderImage);

			this.UnassignedOrderListTabHeaderLabel = new ScalableLabel
			{
				LineBreakMode = LineBreakMode.NoWrap,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalTextAlignment = TextAlignment.Center
			};
			Grid.SetRow(this.UnassignedOrderListTabHeaderLabel, 1);
			this.UnassignedOrderListTabHeaderLabel.SetValue(ScalableLabel.WidthRequestProperty, 150d);
			this.UnassignedOrderListTabHeaderLabel.SetValue(ScalableLabel.HeightRequestProperty, 16d);
			this.UnassignedOrderListTabHeaderLabel.SetValue(ScalableLabel.FontSizeProperty, 12d);
			this.UnassignedOrderListTabHeaderLabel.SetBinding(Label.TextProperty, new Binding("UnassignedOrderListTabTitleCount"));
			this.UnassignedOrderListTabHeaderLabel.SetValue(ScalableLabel.TextColorProperty, (Color)new OnPlatform<Color>
			{
				Platforms =
				{
					new On { Platform = new[] { Device.Android }, Value = Color.FromHex("#FFFFFF") },
					new On { Platform = new[] { Device.iOS }, Value = Color.FromHex("#8E8E93") }
				}
			});
			this.UnassignedOrderListTabHeader.Children.Add(this.UnassignedOrderListTabHeaderLabel);

			this.UnassignedOrderList = new UnassignedOrderList();
			this.UnassignedOrderListTab.HeaderContent = this.UnassignedOrderListTabHeader;
			this.UnassignedOrderListTab.Content = this.UnassignedOrderList;
			this.OrderListTabView.Items.Add(this.UnassignedOrderListTab);

			this.OrderListGrid.Children.Add(this.OrderListTabView);
			this.OrderListWrap.Children.Add(this.OrderListGrid);

			// Selection tray
			this.SelectionTray = new ScalableGrid
			{
				RowSpacing = 0,
				ColumnSpacing = 0,
				Opacity = 0,
				InputTransparent = true
			};
			AbsoluteLayout.SetLayoutBounds(this.SelectionTray, new Rectangle(0, 1, 1, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutFlags(this.SelectionTray, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
			this.SelectionTray.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollection
			{
				new RowDefinition { Height = 22 },
				new RowDefinition { Height = 3 },
				new RowDefinition { Height = 2 },
				new RowDefinition { Height = 76 }
			});
			this.SelectionTray.SetValue(ScalableGrid.ColumnDefinitionsProperty, new ColumnDefinitionCollection
			{
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Star }
			});
			this.SelectionTray.SetValue(ScalableGrid.TranslationYProperty, -56d);

			this.SelectedCountFrame = new ScalableFrame
			{
				Padding = new Thickness(0),
				InputTransparent = true,
				HasShadow = new OnPlatform<bool>
				{
					Platforms =
					{
						new On { Platform = new[] { Device.Android }, Value = true },
						new On { Platform = new[] { Device.iOS }, Value = false }
					}
				}
			};
			Grid.SetColumn(this.SelectedCountFrame, 1);
			Grid.SetColumnSpan(this.SelectedCountFrame, 1);
			this.SelectedCountFrame.SetValue(ScalableFrame.BorderColorProperty, Color.FromHex("#C0C0C0"));
			this.SelectedCountFrame.SetValue(ScalableFrame.BackgroundColorProperty, Color.White);

			this.SelectedCountLabel = new ScalableLabel
			{
				VerticalOptions = LayoutOptions.Center,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center
			};
			this.SelectedCountLabel.SetValue(ScalableLabel.FontSizeProperty, 12d);
			this.SelectedCountLabel.SetBinding(Label.TextProperty, new Binding("SelectedOrdersCountText", BindingMode.OneWay));
			this.SelectedCountLabel.SetValue(ScalableLabel.TextColorProperty, Color.FromHex("#FF5000"));
			this.SelectedCountFrame.Content = this.SelectedCountLabel;
			this.SelectionTray.Children.Add(this.SelectedCountFrame);

			this.SelectionTrayBackground = new ScalableFrame
			{
				HasShadow = false,
				Padding = new Thickness(0),
				CornerRadius = 0,
				InputTransparent = true
			};
			Grid.SetRow(this.SelectionTrayBackground, 2);
			Grid.SetRowSpan(this.SelectionTrayBackground, 2);
			Grid.SetColumnSpan(this.SelectionTrayBackground, 3);
			this.SelectionTrayBackground.SetValue(ScalableFrame.BackgroundColorProperty, Color.White);
			this.SelectionTrayBackground.SetValue(ScalableFrame.HeightRequestProperty, 80d);
			this.SelectionTray.Children.Add(this.SelectionTrayBackground);

			this.SelectionTraySeparatorTop = new ScalableFrame
			{
				CornerRadius = 0,
				HasShadow = false,
				InputTransparent = true
			};
			Grid.SetRow(this.SelectionTraySeparatorTop, 2);
			Grid.SetColumnSpan(this.SelectionTraySeparatorTop, 3);
			this.SelectionTraySeparatorTop.SetValue(ScalableFrame.HeightRequestProperty, 2d);
			this.SelectionTraySeparatorTop.SetValue(ScalableFrame.BackgroundColorProperty, Color.FromHex("#C0C0C0"));
			this.SelectionTray.Children.Add(this.SelectionTraySeparatorTop);

			this.NoActionLabel = new ScalableLabel
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				InputTransparent = true
			};
			Grid.SetRow(this.NoActionLabel, 3);
			Grid.SetColumnSpan(this.NoActionLabel, 3);
			this.NoActionLabel.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.NoActionLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowNoAction", BindingMode.OneWay));
			this.NoActionLabel.SetBinding(Label.TextProperty, new Binding("NoActionText", BindingMode.OneWay));
			this.NoActionLabel.SetValue(ScalableLabel.TextColorProperty, Color.FromHex("#C0C0C0"));
			this.SelectionTray.Children.Add(this.NoActionLabel);

			this.ReassignmentButton = new ScalableActionButton
			{
				Margin = new Thickness(0, 5, 0, 5),
				VerticalOptions = LayoutOptions.StartAndExpand
			};
			Grid.SetRow(this.ReassignmentButton, 3);
			this.ReassignmentButton.Clicked += this.OnReassignmentButtonClicked;
			this.ReassignmentButton.SetBinding(ScalableActionButton.ImageSourceProperty, new Binding("ReassignmentActionImageSource", BindingMode.OneWay));
			this.ReassignmentButton.SetBinding(ScalableActionButton.TextProperty, new Binding("ReassignmentActionText", BindingMode.OneWay));
			this.ReassignmentButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowReassignment", BindingMode.OneWay));
			this.SelectionTray.Children.Add(this.ReassignmentButton);

			this.TransferButton = new ScalableActionButton
			{
				Margin = new Thickness(0, 5, 0, 5),
				VerticalOptions = LayoutOptions.StartAndExpand
			};
			Grid.SetRow(this.TransferButton, 3);
			Grid.SetColumn(this.TransferButton, 1);
			this.TransferButton.SetValue(ScalableActionButton.ImageSourceProperty, ImageSource.FromFile("transfer"));
			this.TransferButton.SetValue(ScalableActionButton.TextProperty, "Transfer");
			this.TransferButton.Clicked += this.OnTransferButtonClicked;
			this.TransferButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowTransfer", BindingMode.OneWay));
			this.SelectionTray.Children.Add(this.TransferButton);

			this.MarkAsButton = new ScalableActionButton
			{
				Margin = new Thickness(0, 5, 0, 5),
				VerticalOptions = LayoutOptions.StartAndExpand
			};
			Grid.SetRow(this.MarkAsButton, 3);
			Grid.SetColumn(this.MarkAsButton, 2);
			this.MarkAsButton.SetValue(ScalableActionButton.ImageSourceProperty, ImageSource.FromFile("markas"));
			this.MarkAsButton.Clicked += this.OnMarkAsButtonClicked;
			this.MarkAsButton.SetBinding(ScalableActionButton.TextProperty, new Binding("MarkAsActionText", BindingMode.OneWay));
			this.MarkAsButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowMarkAs", BindingMode.OneWay));
			this.SelectionTray.Children.Add(this.MarkAsButton);

			this.OrderListWrap.Children.Add(this.SelectionTray);

			// Sync tray
			this.SyncTray = new ScalableGrid
			{
				RowSpacing = 0,
				ColumnSpacing = 12,
				Opacity = 0,
				InputTransparent = true
			};
			AbsoluteLayout.SetLayoutBounds(this.SyncTray, new Rectangle(0, 1, 1, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutFlags(this.SyncTray, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);
			this.SyncTray.SetValue(ScalableGrid.RowDefinitionsProperty, new RowDefinitionCollection
			{
				new RowDefinition { Height = 3 },
				new RowDefinition { Height = GridLength.Auto }
			});
			this.SyncTray.SetValue(ScalableGrid.ColumnDefinitionsProperty, new ColumnDefinitionCollection
			{
				new ColumnDefinition { Width = GridLength.Star },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Auto },
				new ColumnDefinition { Width = GridLength.Star }
			});
			this.SyncTray.SetValue(ScalableGrid.BackgroundColorProperty, Color.White);
			this.SyncTray.SetValue(ScalableGrid.TranslationYProperty, -56d);

			this.UserOrderListSyncTrayProgressBar = new ProgressBar
			{
				HeightRequest = 3,
				ProgressColor = Color.Orange,
				BackgroundColor = Color.FromHex("#C0C0C0")
			};
			Grid.SetColumnSpan(this.UserOrderListSyncTrayProgressBar, 4);
			this.SyncTray.Children.Add(this.UserOrderListSyncTrayProgressBar);

			this.SyncTrayIndicator = new ActivityIndicator
			{
				Margin = new Thickness(0, 5, 0, 5),
				HeightRequest = 18,
				WidthRequest = 18,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetRow(this.SyncTrayIndicator, 1);
			Grid.SetColumn(this.SyncTrayIndicator, 1);
			this.SyncTrayIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsSynchronizing", BindingMode.OneWay));
			this.SyncTray.Children.Add(this.SyncTrayIndicator);

			this.SyncTrayLabel = new ScalableLabel
			{
				Margin = new Thickness(0, 5, 0, 5),
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			};
			Grid.SetRow(this.SyncTrayLabel, 1);
			Grid.SetColumn(this.SyncTrayLabel, 2);
			this.SyncTrayLabel.SetValue(ScalableLabel.FontSizeProperty, 14d);
			this.SyncTrayLabel.SetValue(ScalableLabel.TextColorProperty, Color.FromHex("#606060"));
			this.SyncTrayLabel.SetBinding(Label.TextProperty, new Binding("SynchronizingText", BindingMode.OneWay));
			this.SyncTray.Children.Add(this.SyncTrayLabel);

			this.OrderListWrap.Children.Add(this.SyncTray);

			this.OrderListTabPage.Content = this.OrderListWrap;
			ordersContent.Content = this.OrderListTabPage;
			this.OrderListTabPageFlyoutItem.Items.Add(ordersContent);
			this.Items.Add(this.OrderListTabPageFlyoutItem);

			// Settings and support
			this.OptionsMenuItem = new MenuItem
			{
				Text = "Settings",
				IconImageSource = ImageSource.FromFile("settings")
			};
			this.OptionsMenuItem.Clicked += this.OnOptionsMenuItemClicked;
			this.Items.Add(this.OptionsMenuItem);

			this.SupportMenuItem = new MenuItem
			{
				Text = "Support",
				IconImageSource = ImageSource.FromFile("support")
			};
			this.SupportMenuItem.Clicked += this.OnSupportMenuItemClicked;
			this.Items.Add(this.SupportMenuItem);
		}
	}
}
