using DalraBex.Mobile.Common;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Representation of the page that shows the details of a single order.
    /// </summary>
    public partial class OrderDetail : ThemedContentPage, IOrderContextSingle
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderDetail"/> class.
        /// </summary>
        // This constructor is there to allow simpler DataTemplate support (otherwise - would need to specify the view model explicitly)
        public OrderDetail() : this(default, null) { }

        private ScalableGrid DetailHeaderGrid, ActionsOuterGrid, ActionsInnerGrid, GeneralInfoGrid, CollectionLocationGrid, DeliveryLocationGrid, ServiceGrid, DetailsGrid, FooterButtonsGrid;
        private ScrollView ActionsScrollView;
        private ActivityIndicator DetailHeaderSyncIndicator;
        /// <summary>
        /// ReassignmentButton shows Accept or Reject depending on IsAccepted. Camera, UpdateStatus
        /// and MarkAs are visible only once accepted, and all are enabled by AllowAction.
        /// </summary>
        private ScalableActionButton ReassignmentButton, TransferButton, CameraButton, UpdateStatusButton, MarkAsButton, CollectionLocationButton, DeliveryLocationButton;
        private ThemedStackLayout Status, CollectionLocationStack, DeliveryLocationStack;
        private ScalableLabel TrackingLabel, ShipperLabel, RequestedByLabel, ReadyByLabel, DueByLabel;
        private ScalableLabel CollectionNameLabel, CollectionAddress1Label, CollectionAddress2Label, CollectionCityStateZipLabel, CollectionCountryLabel;
        private ScalableLabel DeliveryNameLabel, DeliveryAddress1Label, DeliveryAddress2Label, DeliveryCityStateZipLabel, DeliveryCountryLabel;
        /// <summary>
        /// DescriptionLabel, ItemsLabel and CommentsLabel bind FormattedText, so their view model
        /// properties must return FormattedString.
        /// </summary>
        private ScalableLabel PriceSetLabel, ModifiersLabel, DescriptionLabel, TotalPrice, QuantityLabel, WeightLabel, DimensionLabel, VehicleType;
        private ScalableLabel ReferenceNumber, PurchaseOrderNumber, IncomingTrackingNumber, OutgoingTrackingNumber, ItemsHeaderLabel, ItemsLabel, CommentsLabel;
        /// <summary>
        /// These footer buttons sit outside the scroll view, so they stay on screen while the
        /// details scroll.
        /// </summary>
        private ScalableSimpleButton MarkAsViewedButton, EditOrderButton;

        /// <summary>
        /// Builds the layout of the page and binds its elements to the view model.
        /// </summary>
        private void InitializeComponent()
        {
            // Header with the tracking number and the synchronization indicator
            DetailHeaderGrid = new ScalableGrid();
            DetailHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            DetailHeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TrackingLabel = new ScalableLabel();
            TrackingLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.TrackingLabelText));
            DetailHeaderSyncIndicator = new ActivityIndicator();
            DetailHeaderSyncIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(OrderDetailViewModel.IsSynchronizing));
            DetailHeaderGrid.Children.Add(TrackingLabel, 0, 0);
            DetailHeaderGrid.Children.Add(DetailHeaderSyncIndicator, 1, 0);

            // Action buttons
            ActionsOuterGrid = new ScalableGrid();
            ActionsScrollView = new ScrollView { Orientation = ScrollOrientation.Horizontal };
            ActionsInnerGrid = new ScalableGrid();
            for (var i = 0; i < 5; i++)
                ActionsInnerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 120 });

            ReassignmentButton = new ScalableActionButton();
            // Set as a bindable value, as XAML would, so that the trigger below falls back to it.
            ReassignmentButton.SetValue(ScalableActionButton.TextProperty, "Accept");
            // An accepted order offers rejection instead.
            ReassignmentButton.Triggers.Add(new DataTrigger(typeof(ScalableActionButton))
            {
                Binding = new Binding(nameof(OrderDetailViewModel.IsAccepted)),
                Value = true,
                Setters = { new Setter { Property = ScalableActionButton.TextProperty, Value = "Reject" } }
            });
            ReassignmentButton.Clicked += OnReassignmentButtonClicked;
            ReassignmentButton.SetBinding(VisualElement.IsEnabledProperty, nameof(OrderDetailViewModel.AllowAction));

            TransferButton = new ScalableActionButton { Text = "Transfer" };
            TransferButton.Clicked += OnTransferButtonClicked;
            TransferButton.SetBinding(VisualElement.IsEnabledProperty, nameof(OrderDetailViewModel.AllowAction));
            TransferButton.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.AllowTransfer));

            CameraButton = new ScalableActionButton { Text = "Photo" };
            CameraButton.Clicked += OnCameraButtonClicked;
            CameraButton.SetBinding(VisualElement.IsEnabledProperty, nameof(OrderDetailViewModel.AllowAction));
            CameraButton.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.IsAccepted));

            UpdateStatusButton = new ScalableActionButton { Text = "Update Status" };
            UpdateStatusButton.Clicked += OnUpdateStatusButtonClicked;
            UpdateStatusButton.SetBinding(VisualElement.IsEnabledProperty, nameof(OrderDetailViewModel.AllowAction));
            UpdateStatusButton.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.IsAccepted));

            MarkAsButton = new ScalableActionButton { Text = "Mark As" };
            MarkAsButton.Clicked += OnMarkAsButtonClicked;
            MarkAsButton.SetBinding(VisualElement.IsEnabledProperty, nameof(OrderDetailViewModel.AllowAction));
            MarkAsButton.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.IsAccepted));

            ActionsInnerGrid.Children.Add(ReassignmentButton, 0, 0);
            ActionsInnerGrid.Children.Add(TransferButton, 1, 0);
            ActionsInnerGrid.Children.Add(CameraButton, 2, 0);
            ActionsInnerGrid.Children.Add(UpdateStatusButton, 3, 0);
            ActionsInnerGrid.Children.Add(MarkAsButton, 4, 0);
            ActionsScrollView.Content = ActionsInnerGrid;
            ActionsOuterGrid.Children.Add(ActionsScrollView, 0, 0);

            // General information
            GeneralInfoGrid = new ScalableGrid();
            ShipperLabel = new ScalableLabel();
            ShipperLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.ShipperLabelText));
            RequestedByLabel = new ScalableLabel();
            RequestedByLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.RequestedByLabelText));
            ReadyByLabel = new ScalableLabel();
            ReadyByLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.CollectionDateText));
            DueByLabel = new ScalableLabel();
            DueByLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.DeliveryDateText));
            Status = new ThemedStackLayout();
            var statusLabel = new ScalableLabel();
            statusLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.StatusLabelText));
            Status.Children.Add(statusLabel);
            GeneralInfoGrid.Children.Add(ShipperLabel, 0, 0);
            GeneralInfoGrid.Children.Add(RequestedByLabel, 0, 1);
            GeneralInfoGrid.Children.Add(ReadyByLabel, 0, 2);
            GeneralInfoGrid.Children.Add(DueByLabel, 0, 3);
            GeneralInfoGrid.Children.Add(Status, 0, 4);

            // Collection location
            var collectionSeparator = new BoxView { HeightRequest = 1 };
            collectionSeparator.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.HasCollectionLocation));
            CollectionLocationGrid = new ScalableGrid();
            CollectionLocationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            CollectionLocationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            CollectionLocationGrid.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.HasCollectionLocation));
            CollectionLocationStack = new ThemedStackLayout();
            CollectionLocationStack.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.HasCollectionLocation));
            var collectionCopyGesture = new TapGestureRecognizer();
            collectionCopyGesture.SetBinding(TapGestureRecognizer.CommandProperty, nameof(OrderDetailViewModel.CommandCopyAddress));
            collectionCopyGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, nameof(OrderDetailViewModel.CollectionAddressToCopy));
            CollectionLocationStack.GestureRecognizers.Add(collectionCopyGesture);

            CollectionNameLabel = new ScalableLabel();
            CollectionNameLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.CollectionHasName));
            CollectionNameLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.CollectionNameLabelText));
            CollectionAddress1Label = new ScalableLabel();
            CollectionAddress1Label.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.CollectionAddress1LabelText));
            CollectionAddress2Label = new ScalableLabel();
            CollectionAddress2Label.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.CollectionHasAddress2));
            CollectionAddress2Label.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.CollectionAddress2LabelText));
            CollectionCityStateZipLabel = new ScalableLabel();
            CollectionCityStateZipLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.CollectionCityStateZipLabelText));
            CollectionCountryLabel = new ScalableLabel();
            CollectionCountryLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.CollectionHasCountry));
            CollectionCountryLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.CollectionCountryLabelText));
            CollectionLocationStack.Children.Add(CollectionNameLabel);
            CollectionLocationStack.Children.Add(CollectionAddress1Label);
            CollectionLocationStack.Children.Add(CollectionAddress2Label);
            CollectionLocationStack.Children.Add(CollectionCityStateZipLabel);
            CollectionLocationStack.Children.Add(CollectionCountryLabel);

            CollectionLocationButton = new ScalableActionButton { Text = "Details" };
            CollectionLocationButton.SetBinding(VisualElement.IsEnabledProperty, nameof(OrderDetailViewModel.AllowLocationDetails));
            CollectionLocationButton.Clicked += OnCollectionMapClicked;
            CollectionLocationButton.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.HasCollectionLocation));
            CollectionLocationGrid.Children.Add(CollectionLocationStack, 0, 0);
            CollectionLocationGrid.Children.Add(CollectionLocationButton, 1, 0);

            // Delivery location
            var deliverySeparator = new BoxView { HeightRequest = 1 };
            deliverySeparator.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.HasDeliveryLocation));
            DeliveryLocationGrid = new ScalableGrid();
            DeliveryLocationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            DeliveryLocationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            DeliveryLocationGrid.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.HasDeliveryLocation));
            DeliveryLocationStack = new ThemedStackLayout();
            DeliveryLocationStack.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.HasDeliveryLocation));
            var deliveryCopyGesture = new TapGestureRecognizer();
            deliveryCopyGesture.SetBinding(TapGestureRecognizer.CommandProperty, nameof(OrderDetailViewModel.CommandCopyAddress));
            deliveryCopyGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, nameof(OrderDetailViewModel.DeliveryAddressToCopy));
            DeliveryLocationStack.GestureRecognizers.Add(deliveryCopyGesture);

            DeliveryNameLabel = new ScalableLabel();
            DeliveryNameLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.DeliveryHasName));
            DeliveryNameLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.DeliveryNameLabelText));
            DeliveryAddress1Label = new ScalableLabel();
            DeliveryAddress1Label.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.DeliveryAddress1LabelText));
            DeliveryAddress2Label = new ScalableLabel();
            DeliveryAddress2Label.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.DeliveryHasAddress2));
            DeliveryAddress2Label.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.DeliveryAddress2LabelText));
            DeliveryCityStateZipLabel = new ScalableLabel();
            DeliveryCityStateZipLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.DeliveryCityStateZipLabelText));
            DeliveryCountryLabel = new ScalableLabel();
            DeliveryCountryLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.DeliveryHasCountry));
            DeliveryCountryLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.DeliveryCountryLabelText));
            DeliveryLocationStack.Children.Add(DeliveryNameLabel);
            DeliveryLocationStack.Children.Add(DeliveryAddress1Label);
            DeliveryLocationStack.Children.Add(DeliveryAddress2Label);
            DeliveryLocationStack.Children.Add(DeliveryCityStateZipLabel);
            DeliveryLocationStack.Children.Add(DeliveryCountryLabel);

            DeliveryLocationButton = new ScalableActionButton { Text = "Details" };
            DeliveryLocationButton.SetBinding(VisualElement.IsEnabledProperty, nameof(OrderDetailViewModel.AllowLocationDetails));
            DeliveryLocationButton.Clicked += OnDeliveryMapClicked;
            DeliveryLocationButton.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.HasDeliveryLocation));
            DeliveryLocationGrid.Children.Add(DeliveryLocationStack, 0, 0);
            DeliveryLocationGrid.Children.Add(DeliveryLocationButton, 1, 0);

            // Service
            ServiceGrid = new ScalableGrid();
            PriceSetLabel = new ScalableLabel();
            PriceSetLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.PriceSetLabelText));
            ModifiersLabel = new ScalableLabel();
            ModifiersLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.ModifiersLabelText));
            DescriptionLabel = new ScalableLabel();
            DescriptionLabel.SetBinding(Label.FormattedTextProperty, nameof(OrderDetailViewModel.DescriptionLabelText));
            ServiceGrid.Children.Add(PriceSetLabel, 0, 0);
            ServiceGrid.Children.Add(ModifiersLabel, 0, 1);
            ServiceGrid.Children.Add(DescriptionLabel, 0, 2);

            // Details
            DetailsGrid = new ScalableGrid();
            TotalPrice = new ScalableLabel();
            TotalPrice.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.ShowTotalPrice));
            TotalPrice.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.TotalPriceLabelText));
            QuantityLabel = new ScalableLabel();
            QuantityLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.QuantityLabelText));
            WeightLabel = new ScalableLabel();
            WeightLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.WeightLabelText));
            DimensionLabel = new ScalableLabel();
            DimensionLabel.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.DimensionLabelText));
            VehicleType = new ScalableLabel();
            VehicleType.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.VehicleTypeLabelText));
            ReferenceNumber = new ScalableLabel();
            ReferenceNumber.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.ReferenceNumberLabelText));
            PurchaseOrderNumber = new ScalableLabel();
            PurchaseOrderNumber.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.PurchaseOrderNumberLabelText));
            IncomingTrackingNumber = new ScalableLabel();
            IncomingTrackingNumber.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.IncomingTrackingNumberLabelText));
            OutgoingTrackingNumber = new ScalableLabel();
            OutgoingTrackingNumber.SetBinding(Label.TextProperty, nameof(OrderDetailViewModel.OutgoingTrackingNumberLabelText));
            ItemsHeaderLabel = new ScalableLabel { Text = "Items" };
            ItemsHeaderLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.ShowItems));
            ItemsLabel = new ScalableLabel();
            ItemsLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.ShowItems));
            ItemsLabel.SetBinding(Label.FormattedTextProperty, nameof(OrderDetailViewModel.ItemsLabelFormattedText));
            CommentsLabel = new ScalableLabel();
            CommentsLabel.SetBinding(Label.FormattedTextProperty, nameof(OrderDetailViewModel.CommentsLabelText));
            DetailsGrid.Children.Add(TotalPrice, 0, 0);
            DetailsGrid.Children.Add(QuantityLabel, 0, 1);
            DetailsGrid.Children.Add(WeightLabel, 0, 2);
            DetailsGrid.Children.Add(DimensionLabel, 0, 3);
            DetailsGrid.Children.Add(VehicleType, 0, 4);
            DetailsGrid.Children.Add(ReferenceNumber, 0, 5);
            DetailsGrid.Children.Add(PurchaseOrderNumber, 0, 6);
            DetailsGrid.Children.Add(IncomingTrackingNumber, 0, 7);
            DetailsGrid.Children.Add(OutgoingTrackingNumber, 0, 8);
            DetailsGrid.Children.Add(ItemsHeaderLabel, 0, 9);
            DetailsGrid.Children.Add(ItemsLabel, 0, 10);
            DetailsGrid.Children.Add(CommentsLabel, 0, 11);

            // Footer buttons
            FooterButtonsGrid = new ScalableGrid();
            MarkAsViewedButton = new ScalableSimpleButton();
            MarkAsViewedButton.SetBinding(ScalableSimpleButton.TextProperty, nameof(OrderDetailViewModel.MarkAsViewedButtonText));
            MarkAsViewedButton.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.ShowMarkAsViewedButton));
            MarkAsViewedButton.SetBinding(VisualElement.IsEnabledProperty, nameof(OrderDetailViewModel.AllowMarkAsViewed));
            MarkAsViewedButton.Clicked += OnMarkAsViewedButtonClicked;
            EditOrderButton = new ScalableSimpleButton { Text = "Edit Order" };
            EditOrderButton.SetBinding(VisualElement.IsVisibleProperty, nameof(OrderDetailViewModel.ShowEditButton));
            EditOrderButton.SetBinding(VisualElement.IsEnabledProperty, nameof(OrderDetailViewModel.AllowEdit));
            EditOrderButton.Clicked += OnEditOrderButtonClicked;
            FooterButtonsGrid.Children.Add(MarkAsViewedButton, 0, 0);
            FooterButtonsGrid.Children.Add(EditOrderButton, 1, 0);

            var detailStack = new StackLayout();
            detailStack.Children.Add(DetailHeaderGrid);
            detailStack.Children.Add(ActionsOuterGrid);
            detailStack.Children.Add(GeneralInfoGrid);
            detailStack.Children.Add(collectionSeparator);
            detailStack.Children.Add(CollectionLocationGrid);
            detailStack.Children.Add(deliverySeparator);
            detailStack.Children.Add(DeliveryLocationGrid);
            detailStack.Children.Add(ServiceGrid);
            detailStack.Children.Add(DetailsGrid);

            var pageStack = new StackLayout();
            pageStack.Children.Add(new ScrollView { Content = detailStack, VerticalOptions = LayoutOptions.FillAndExpand });
            pageStack.Children.Add(FooterButtonsGrid);
            Content = pageStack;
        }
    }
}
