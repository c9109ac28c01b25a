/*
 * Builds the order-edit page in code: InitializeComponent stacks all the controls inside a scroll
 * view and assigns the fields the rest of the class reads and fills. The page has a header whose
 * spinner follows the binding context's IsSynchronizing property. Below it come numeric quantity,
 * weight and dimension fields, then five text inputs each paired with a scan button, a comments
 * editor, a status picker with a free-text alternative, and an update button wired to
 * SubmitButton_Clicked. The static helpers below shape each repeated kind of field.
 */
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public partial class EditOrder : ThemedContentPage, IOrderContextSingle
    {
        #region Layout

        private ScrollView MainScrollView;
        private ScalableGrid EditHeaderGrid;
        private ScalableLabel TrackingLabel;
        private ActivityIndicator EditHeaderSyncIndicator;
        private ScalableEntry RequestedByEntry;
        private ScalableEntry QuantityEntry;
        private ScalableEntry WeightEntry;
        private ScalableLabel Dim1Label;
        private ScalableEntry Dim1Entry;
        private ScalableLabel Dim2Label;
        private ScalableEntry Dim2Entry;
        private ScalableLabel Dim3Label;
        private ScalableEntry Dim3Entry;
        private ScalableGrid DescriptionGrid;
        private ScalableFrame DescriptionEditorFrame;
        private ScalableEditor DescriptionEditor;
        private ScalableButton ScanButton_Description;
        private ScalableGrid ReferenceNumberGrid;
        private ScalableEntry ReferenceNumberEditor;
        private ScalableButton ScanButton_ReferenceNumber;
        private ScalableGrid PurchaseOrderNumberGrid;
        private ScalableEntry PurchaseOrderNumberEditor;
        private ScalableButton ScanButton_PurchaseOrderNumber;
        private ScalableGrid IncomingTrackingNumberGrid;
        private ScalableEntry IncomingTrackingNumberEditor;
        private ScalableButton ScanButton_IncomingTrackingNumber;
        private ScalableGrid OutgoingTrackingNumberGrid;
        private ScalableEntry OutgoingTrackingNumberEditor;
        private ScalableButton ScanButton_OutgoingTrackingNumber;
        private ScalableGrid CommentsGrid;
        private ScalableEditor CommentsEditor;
        private ScalablePicker StatusPicker;
        private ScalableEntry StatusEntry;
        private ScalableSimpleButton SubmitButton;

        /// <summary>
        /// Shared by ConfigureInputFrame and the status frame so all field borders match.
        /// </summary>
        private static readonly Color FieldBorderColor = Color.FromRgb(192, 192, 192);

        /// <summary>
        /// Each control is created and stored in its field before a helper styles it, so the field
        /// and the visual tree hold the same instance. The header grid's 1-unit second row holds
        /// the rule under the title. The rule spans both columns, and the spinner sits in the Auto
        /// column to the right of the tracking label.
        /// </summary>
        private void InitializeComponent()
        {
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(this, true);
            Shell.SetNavBarIsVisible(this, true);
            Title = "Edit Order";
            BackgroundColor = Color.FromRgb(245, 245, 245);

            var mainLayout = new ThemedStackLayout { Padding = new Thickness(10, 3, 10, 6) };

            // Header with tracking number and sync indicator
            EditHeaderGrid = new ScalableGrid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = new GridLength(1) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowSpacing = 0,
                ColumnSpacing = 0,
                Margin = new Thickness(0, 0, 0, 8)
            };

            TrackingLabel = new ScalableLabel
            {
                FontSize = 24,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            EditHeaderGrid.Children.Add(TrackingLabel);

            EditHeaderSyncIndicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 22
            };
            Xamarin.Forms.Grid.SetColumn(EditHeaderSyncIndicator, 1);
            EditHeaderSyncIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("IsSynchronizing", BindingMode.OneWay));
            EditHeaderGrid.Children.Add(EditHeaderSyncIndicator);

            var headerRule = new HorizontalRule();
            Xamarin.Forms.Grid.SetRow(headerRule, 1);
            Xamarin.Forms.Grid.SetColumnSpan(headerRule, 2);
            EditHeaderGrid.Children.Add(headerRule);

            mainLayout.Children.Add(EditHeaderGrid);

            // Requested by
            var requestedByLayout = new ThemedStackLayout { Spacing = 0 };
            requestedByLayout.Children.Add(new ScalableLabel { FontSize = 14, Text = "Requested by" });
            RequestedByEntry = new ScalableEntry { FontSize = 20, Placeholder = "Requested by" };
            RequestedByEntry.Behaviors.Add(new LengthValidationBehavior { MaxLength = 50 });
            requestedByLayout.Children.Add(RequestedByEntry);
            mainLayout.Children.Add(requestedByLayout);

            // Quantity and weight
            var quantityWeightGrid = new ScalableGrid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            QuantityEntry = new ScalableEntry();
            quantityWeightGrid.Children.Add(CreateNumericField(0, new ScalableLabel(), QuantityEntry, "Quantity"));
            WeightEntry = new ScalableEntry();
            quantityWeightGrid.Children.Add(CreateNumericField(1, new ScalableLabel(), WeightEntry, "Weight"));
            mainLayout.Children.Add(quantityWeightGrid);

            // Dimensions
            var dimensionsGrid = new ScalableGrid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            Dim1Label = new ScalableLabel();
            Dim1Entry = new ScalableEntry();
            dimensionsGrid.Children.Add(CreateNumericField(0, Dim1Label, Dim1Entry, "Height"));
            Dim2Label = new ScalableLabel();
            Dim2Entry = new ScalableEntry();
            dimensionsGrid.Children.Add(CreateNumericField(1, Dim2Label, Dim2Entry, "Width"));
            Dim3Label = new ScalableLabel();
            Dim3Entry = new ScalableEntry();
            dimensionsGrid.Children.Add(CreateNumericField(2, Dim3Label, Dim3Entry, "Length"));
            mainLayout.Children.Add(dimensionsGrid);

            // Description
            DescriptionEditor = new ScalableEditor
            {
                FontSize = 20,
                BackgroundColor = Color.White,
                MaxLength = 2000,
                AutoSize = EditorAutoSizeOption.TextChanges,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            DescriptionEditor.SetBinding(VisualElement.WidthRequestProperty, new Binding("Width", source: DescriptionEditor));
            DescriptionEditorFrame = new ScalableFrame();
            ScanButton_Description = new ScalableButton();
            DescriptionGrid = CreateScanFieldGrid("Description", DescriptionEditorFrame, DescriptionEditor, ScanButton_Description);
            mainLayout.Children.Add(DescriptionGrid);

            // Reference number
            ReferenceNumberEditor = CreateScanEntry(50);
            ScanButton_ReferenceNumber = new ScalableButton();
            ReferenceNumberGrid = CreateScanFieldGrid("Reference Number", new ScalableFrame(), ReferenceNumberEditor, ScanButton_ReferenceNumber);
            mainLayout.Children.Add(ReferenceNumberGrid);

            // Purchase order number
            PurchaseOrderNumberEditor = CreateScanEntry(50);
            ScanButton_PurchaseOrderNumber = new ScalableButton();
            PurchaseOrderNumberGrid = CreateScanFieldGrid("Purchase Order Number", new ScalableFrame(), PurchaseOrderNumberEditor, ScanButton_PurchaseOrderNumber);
            mainLayout.Children.Add(PurchaseOrderNumberGrid);

            // Incoming tracking number
            IncomingTrackingNumberEditor = CreateScanEntry(100);
            ScanButton_IncomingTrackingNumber = new ScalableButton();
            IncomingTrackingNumberGrid = CreateScanFieldGrid("Incoming Tracking Number", new ScalableFrame(), IncomingTrackingNumberEditor, ScanButton_IncomingTrackingNumber);
            mainLayout.Children.Add(IncomingTrackingNumberGrid);

            // Outgoing tracking number
            OutgoingTrackingNumberEditor = CreateScanEntry(100);
            ScanButton_OutgoingTrackingNumber = new ScalableButton();
            OutgoingTrackingNumberGrid = CreateScanFieldGrid("Outgoing Tracking Number", new ScalableFrame(), OutgoingTrackingNumberEditor, ScanButton_OutgoingTrackingNumber);
            mainLayout.Children.Add(OutgoingTrackingNumberGrid);

            // Comments
            CommentsGrid = new ScalableGrid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                },
                RowSpacing = 3,
                ColumnSpacing = 3
            };
            CommentsGrid.Children.Add(new ScalableLabel { FontSize = 14, Text = "Comments" });
            CommentsEditor = new ScalableEditor
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                MaxLength = 2000,
                AutoSize = EditorAutoSizeOption.TextChanges
            };
            CommentsEditor.SetBinding(VisualElement.WidthRequestProperty, new Binding("Width", source: CommentsEditor));
            var commentsFrame = new ScalableFrame();
            ConfigureInputFrame(commentsFrame, CommentsEditor);
            CommentsGrid.Children.Add(commentsFrame);
            mainLayout.Children.Add(CommentsGrid);

            // Status label
            var statusFrame = new ScalableFrame
            {
                Margin = new Thickness(0, 5),
                BorderColor = FieldBorderColor,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            var statusLayout = new ThemedStackLayout { Spacing = 10 };
            statusLayout.Children.Add(new ScalableLabel { FontSize = 14, Text = "Add a status label:" });
            StatusPicker = new ScalablePicker { Title = "Select a predefined status label", FontSize = 16 };
            statusLayout.Children.Add(StatusPicker);
            StatusEntry = new ScalableEntry { FontSize = 16, Placeholder = "Or enter your own status label" };
            statusLayout.Children.Add(StatusEntry);
            statusFrame.Content = statusLayout;
            mainLayout.Children.Add(statusFrame);

            // Submit
            SubmitButton = new ScalableSimpleButton { FontSize = 16, Text = "Update Order" };
            SubmitButton.Clicked += SubmitButton_Clicked;
            mainLayout.Children.Add(SubmitButton);

            MainScrollView = new ScrollView { Content = mainLayout };
            Content = MainScrollView;
        }

        /// <summary>
        /// Puts a caption above a numeric-keyboard entry and places the stack in the given grid
        /// column. The caption also serves as the placeholder. The caller passes in the label and
        /// entry so it can keep references, as the dimension labels do; quantity and weight pass
        /// labels they don't keep.
        /// </summary>
        private static ThemedStackLayout CreateNumericField(int column, ScalableLabel label, ScalableEntry entry, string caption)
        {
            var layout = new ThemedStackLayout { Spacing = 0 };
            Xamarin.Forms.Grid.SetColumn(layout, column);

            label.FontSize = 14;
            label.Text = caption;
            layout.Children.Add(label);

            entry.FontSize = 20;
            entry.Keyboard = Keyboard.Numeric;
            entry.Placeholder = caption;
            layout.Children.Add(entry);

            return layout;
        }

        /// <summary>
        /// The 45-unit height matches the width of the scan button beside it. maxLength is 50 for
        /// reference and purchase order numbers and 100 for tracking numbers.
        /// </summary>
        private static ScalableEntry CreateScanEntry(int maxLength)
        {
            return new ScalableEntry
            {
                FontSize = 20,
                BackgroundColor = Color.White,
                MinimumWidthRequest = 300,
                MinimumHeightRequest = 45,
                HeightRequest = 45,
                MaxLength = maxLength
            };
        }

        private static void ConfigureInputFrame(ScalableFrame frame, View input)
        {
            // Row 1, because both the comments grid and every scan-field grid reserve row 0 for
            // the caption.
            Xamarin.Forms.Grid.SetRow(frame, 1);
            frame.Padding = new Thickness(1);
            frame.BorderColor = FieldBorderColor;
            frame.BackgroundColor = Color.White;
            // With no shadow, square corners and 1-unit padding, the border shows as a thin
            // outline around the input.
            frame.HasShadow = false;
            frame.CornerRadius = 0;
            frame.HorizontalOptions = LayoutOptions.FillAndExpand;
            frame.Content = input;
        }

        /// <summary>
        /// The caption spans both columns of row 0. The framed input takes the star column of row
        /// 1, and the scan button takes the Auto column, so the button keeps its 45-unit width and
        /// the input gets the rest.
        /// </summary>
        private static ScalableGrid CreateScanFieldGrid(string caption, ScalableFrame frame, View input, ScalableButton scanButton)
        {
            var grid = new ScalableGrid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowSpacing = 3,
                ColumnSpacing = 6
            };

            var label = new ScalableLabel { FontSize = 14, Text = caption };
            Xamarin.Forms.Grid.SetColumnSpan(label, 2);
            grid.Children.Add(label);

            ConfigureInputFrame(frame, input);
            grid.Children.Add(frame);

            Xamarin.Forms.Grid.SetRow(scanButton, 1);
            Xamarin.Forms.Grid.SetColumn(scanButton, 1);
            scanButton.WidthRequest = 45;
            scanButton.Padding = new Thickness(0);
            scanButton.Margin = new Thickness(0, 4, 0, 4);
            scanButton.ImageSource = ImageSource.FromFile("barcodecircle");
            grid.Children.Add(scanButton);

            return grid;
        }

        #endregion
    }
}
