/*
 * Presents one Order on a detail page as display strings, formatted text and flags that decide
 * which actions are visible or enabled. Nearly every property is computed from Order on each read,
 * so nothing is cached. Assigning Order calls Refresh, while the constructor taking an order
 * stores it without that call. PerformingAction and UpdatingOrderViewed are the only stored
 * states, and their setters raise change notifications for the Allow properties and button text
 * computed from them. Permissions for transfer, edit and prices come from App.User. A missing user
 * or order yields false, null, an empty string or a placeholder such as "Not available".
 */
using System;

using System.Linq;


using Xamarin.Forms;
using Xamarin.Essentials;

namespace DalraBex.Mobile.Common
{
    public class OrderDetailViewModel : BaseViewModel
    {
        #region Properties..

        /// <summary>
        /// Backing field written directly by the constructor that takes an order, so that path
        /// skips Refresh.
        /// </summary>
        private Order _Order;
        public Order Order
        {
            get => this._Order;
            // No equality check: assigning the same order again still calls Refresh. The setter
            // raises no notification of its own; Refresh is the only update it triggers.
            set
            {
                this._Order = value;
                this.Refresh();
            }
        }

        private bool _PerformingAction;
        public bool PerformingAction
        {
            get => this._PerformingAction;
            set
            {
                // Change-checked so notifications fire only on a real transition. Besides
                // PerformingAction, five Allow properties are re-announced so the page's buttons
                // update together; ShowEditButton is not among them, since it does not read this
                // flag.
                if (this._PerformingAction != value)
                {
                    this._PerformingAction = value;
                    this.OnPropertyChanged(nameof(this.PerformingAction));
                    this.OnPropertyChanged(nameof(this.AllowAction));
                    this.OnPropertyChanged(nameof(this.AllowMarkAsViewed));
                    this.OnPropertyChanged(nameof(this.AllowLocationDetails));
                    this.OnPropertyChanged(nameof(this.AllowTransfer));
                    this.OnPropertyChanged(nameof(this.AllowEdit));
                }
            }
        }

        private bool _UpdatingOrderViewed;
        public bool UpdatingOrderViewed
        {
            get => this._UpdatingOrderViewed;
            set
            {
                // Kept apart from PerformingAction so a read/unread update only disables the mark
                // button and swaps its text to "Updating...", while AllowAction and the other
                // actions stay enabled.
                if (this._UpdatingOrderViewed != value)
                {
                    this._UpdatingOrderViewed = value;
                    this.OnPropertyChanged(nameof(this.UpdatingOrderViewed));
                    this.OnPropertyChanged(nameof(this.AllowMarkAsViewed));
                    this.OnPropertyChanged(nameof(this.MarkAsViewedButtonText));
                }
            }
        }
        /// <summary>
        /// True when the order is unassigned or not assigned to this user. With no order both
        /// operands are false: null ?? false gives false, and !(null ?? true) gives false.
        /// </summary>
        public bool IsNotAccepted => (this.Order?.IsUnassigned ?? false) || !(this.Order?.IsAssignedToUser ?? true);


        public bool ShowTotalPrice => Common.App.User != null && Common.App.User.AllowOrderPrices;


        /// <summary>
        /// The conditional operator binds looser than ||, so this reads (Submitted || InTransit) ?
        /// user flag : false; a null user also gives false. Unlike AllowEdit, it checks neither
        /// AllowAction nor IsAccepted.
        /// </summary>
        public bool AllowTransfer => this.Submitted || this.InTransit ? Common.App.User?.AllowTransfer ?? false : false;

        /// <summary>
        /// Three conditions must hold before the user's AllowOrderEdit flag is consulted: no action
        /// is in progress, the order is assigned to this user, and it is Submitted or InTransit.
        /// </summary>
        public bool AllowEdit => (this.AllowAction && this.IsAccepted) && (this.Submitted || this.InTransit) ? Common.App.User?.AllowOrderEdit ?? false : false;

        public bool AllowAction => !this.PerformingAction;

        public bool AllowMarkAsViewed => this.AllowAction && !this.UpdatingOrderViewed;

        public bool AllowLocationDetails => !this.PerformingAction;

        /// <summary>
        /// Same test as AllowEdit without AllowAction, so the edit button stays visible but
        /// disabled while an action runs.
        /// </summary>
        public bool ShowEditButton => (this.IsAccepted && (this.Submitted || this.InTransit)) ? Common.App.User?.AllowOrderEdit ?? false : false;

        public bool IsAccepted => this.Order?.IsAssignedToUser ?? false;

        /// <summary>
        /// Dispatched is shown to the user as "Submitted" (see StatusLabelText).
        /// </summary>
        public bool Submitted => (this.Order != null && this.Order.Status == Order.StatusBase.Dispatched);

        /// <summary>
        /// AssignedInRoute is shown as "In Transit" and switches StatusImageSource to the truck
        /// image.
        /// </summary>
        public bool InTransit => (this.Order != null && this.Order.Status == Order.StatusBase.AssignedInRoute);


        public string TrackingLabelText => this.Order?.TrackingNumber;

        public string ShipperLabelText => (this.Order != null && this.Order.Customer != null && !string.IsNullOrWhiteSpace(this.Order.Customer.Name)) ? this.Order.Customer.Name : "Not available";

        public string RequestedByLabelText => (this.Order != null && !string.IsNullOrWhiteSpace(this.Order.RequestedBy)) ? this.Order.RequestedBy : "Not available";


        public bool HasCollectionLocation => (this.Order != null && this.Order?.CollectionLocation != null);

        /// <summary>
        /// Builds the ready-by window from EarliestTimeReadyBy and TimeReadyBy. Identical values
        /// show once, a window within one date shows the end as a short time only, and otherwise
        /// both ends are shown in full. With only one bound that bound is shown alone, with neither
        /// the text is "Not available", and a null Order gives an empty string.
        /// </summary>
        public string CollectionDateText
        {
            get
            {
                string s = string.Empty;

                if (this.Order != null)
                {
                    if (this.Order.EarliestTimeReadyBy.HasValue && this.Order.TimeReadyBy.HasValue)
                    {
                        // Values are compared by their string forms. Example: earliest and latest
                        // both 9:00 on the same day give equal strings and fall to the else
                        // branch, which shows one value.
                        if (!this.Order.EarliestTimeReadyBy.ToString().Equals(this.Order.TimeReadyBy.ToString()))
                        {
                            // The date test uses the stored values before ToLocalTime, while both
                            // ends are displayed converted to local time. Example: 9:00 to 17:00
                            // on one day gives FormatDateTime of 9:00, a dash, then 17:00 in the
                            // culture's short time pattern, such as 5:00 PM.
                            if (this.Order.EarliestTimeReadyBy.Value.Date.ToString().Equals(this.Order.TimeReadyBy.Value.Date.ToString()))
                                s = $"{this.Order.FormatDateTime(this.Order.EarliestTimeReadyBy.Value.ToLocalTime())} - {this.Order.TimeReadyBy.Value.ToLocalTime().ToString("t")}";
                            else
                                s = $"{this.Order.FormatDateTime(this.Order.EarliestTimeReadyBy.Value.ToLocalTime())} - {this.Order.FormatDateTime(this.Order.TimeReadyBy.Value.ToLocalTime())}";
                        }
                        else
                            s = this.Order.FormatDateTime(this.Order.TimeReadyBy.Value.ToLocalTime());
                    }
                    else if (!this.Order.EarliestTimeReadyBy.HasValue && this.Order.TimeReadyBy.HasValue)
                        s = this.Order.FormatDateTime(this.Order.TimeReadyBy.Value.ToLocalTime());
                    else if (this.Order.EarliestTimeReadyBy.HasValue && !this.Order.TimeReadyBy.HasValue)
                        s = this.Order.FormatDateTime(this.Order.EarliestTimeReadyBy.Value.ToLocalTime());
                    else
                        s = "Not available";
                }

                return s;
            }
        }

        public string CollectionNameLabelText => this.Order?.CollectionName;

        public bool CollectionHasName => !string.IsNullOrWhiteSpace(this.Order?.CollectionLocation?.DisplayName);

        public string CollectionAddress1LabelText => this.Order?.CollectionAddress1;

        public string CollectionAddress2LabelText => this.Order?.CollectionLocation?.Address2;

        public bool CollectionHasAddress2 => !string.IsNullOrWhiteSpace(this.Order?.CollectionLocation?.Address2);

        public string CollectionCityStateZipLabelText => this.Order?.CollectionLocalityText;

        public string CollectionCountryLabelText => this.Order?.CollectionLocation?.Country;

        public string CollectionAddressToCopy => this.Order?.CollectionLocation?.ToAddressStringPrimaryBlock();

        public bool CollectionHasCountry => !string.IsNullOrWhiteSpace(this.Order?.CollectionLocation?.Country);


        public bool HasDeliveryLocation => (this.Order != null && this.Order?.DeliveryLocation != null);

        public string DeliveryNameLabelText => this.Order?.DeliveryName;

        /// <summary>
        /// Same rules as CollectionDateText, applied to EarliestTimeDueBy and TimeDueBy.
        /// </summary>
        public string DeliveryDateText
        {
            get
            {
                string s = string.Empty;

                if (this.Order != null)
                {
                    if (this.Order.EarliestTimeDueBy.HasValue && this.Order.TimeDueBy.HasValue)
                    {
                        if (!this.Order.EarliestTimeDueBy.ToString().Equals(this.Order.TimeDueBy.ToString()))
                        {
                            if (this.Order.EarliestTimeDueBy.Value.Date.ToString().Equals(this.Order.TimeDueBy.Value.Date.ToString()))
                                s = $"{this.Order.FormatDateTime(this.Order.EarliestTimeDueBy.Value.ToLocalTime())} - {this.Order.TimeDueBy.Value.ToLocalTime().ToString("t")}";
                            else
                                s = $"{this.Order.FormatDateTime(this.Order.EarliestTimeDueBy.Value.ToLocalTime())} - {this.Order.FormatDateTime(this.Order.TimeDueBy.Value.ToLocalTime())}";
                        }
                        else
                            s = this.Order.FormatDateTime(this.Order.TimeDueBy.Value.ToLocalTime());
                    }
                    else if (!this.Order.EarliestTimeDueBy.HasValue && this.Order.TimeDueBy.HasValue)
                        s = this.Order.FormatDateTime(this.Order.TimeDueBy.Value.ToLocalTime());
                    else if (this.Order.EarliestTimeDueBy.HasValue && !this.Order.TimeDueBy.HasValue)
                        s = this.Order.FormatDateTime(this.Order.EarliestTimeDueBy.Value.ToLocalTime());
                    else
                        s = "Not available";
                }

                return s;
            }
        }

        public bool DeliveryHasName => !string.IsNullOrWhiteSpace(this.Order?.DeliveryLocation?.DisplayName);

        public string DeliveryAddress1LabelText => this.Order?.DeliveryAddress1;

        public string DeliveryAddress2LabelText => this.Order?.DeliveryLocation?.Address2;

        public bool DeliveryHasAddress2 => !string.IsNullOrWhiteSpace(this.Order?.DeliveryLocation?.Address2);

        public string DeliveryCityStateZipLabelText => this.Order?.DeliveryLocalityText;

        public string DeliveryCountryLabelText => this.Order?.DeliveryLocation?.Country;

        public string DeliveryAddressToCopy => this.Order?.DeliveryLocation?.ToAddressStringPrimaryBlock();

        public bool DeliveryHasCountry => !string.IsNullOrWhiteSpace(this.Order?.DeliveryLocation?.Country);


        public string PriceSetLabelText => this.Order?.ServiceLevel ?? "Not Available";

        /// <summary>
        /// Each modifier becomes a "• name" line, and the lines are joined with CRLF. A null order,
        /// null Modifiers or an empty list gives "None", because a null count compared with &gt; 0
        /// is false.
        /// </summary>
        public string ModifiersLabelText => this.Order != null && this.Order?.Modifiers?.Count() > 0 ? string.Join("\r\n", this.Order?.Modifiers.Select(x => "• " + x.Name).ToArray()) : "None";

        /// <summary>
        /// Any existing order yields its quantity text; "Not Available" appears only for a null
        /// order.
        /// </summary>
        public string QuantityLabelText => this.Order == null ? "Not Available" : this.Order?.Quantity.ToString();

        /// <summary>
        /// Format 0.### keeps up to three decimals and drops trailing zeros: 2.50 shows as "2.5"
        /// and 3 shows as "3".
        /// </summary>
        public string WeightLabelText => this.Order == null ? string.Empty : $"{this.Order?.Weight:0.###}";

        /// <summary>
        /// C2 formats the price as currency with two decimals in the current culture; a null order
        /// gives an empty string.
        /// </summary>
        public string TotalPriceLabelText => this.Order != null ? $"{this.Order?.TotalPrice:C2}" : string.Empty;

        public string ReferenceNumberLabelText => this.Order?.ReferenceNumber;

        public string PurchaseOrderNumberLabelText => this.Order?.PurchaseOrderNumber;

        public string IncomingTrackingNumberLabelText => this.Order?.IncomingTrackingNumber;

        public string OutgoingTrackingNumberLabelText => this.Order?.OutgoingTrackingNumber;



        /// <summary>
        /// A new FormattedString is built on every read. An empty or whitespace description is
        /// replaced by an italic light-gray placeholder, and its leading space is part of the text.
        /// </summary>
        public FormattedString DescriptionLabelText
        {
            get
            {
                FormattedString Text = new FormattedString();

                if (!string.IsNullOrWhiteSpace(this.Order?.Description))
                {
                    Xamarin.Forms.Span Span = new Xamarin.Forms.Span()
                    {
                        FontAttributes = Xamarin.Forms.FontAttributes.None,
                        FontSize = 13,
                        Text = this.Order?.Description
                    };

                    Text.Spans.Add(Span);
                }
                else
                {
                    Xamarin.Forms.Span Span = new Xamarin.Forms.Span()
                    {
                        FontAttributes = Xamarin.Forms.FontAttributes.Italic,
                        FontSize = 13,
                        TextColor = App.Font.Colors.LightGray,
                        Text = " No description available"
                    };

                    Text.Spans.Add(Span);
                }

                return Text;
            }
        }


        /// <summary>
        /// False for a null order, null Items or an empty list; in each of these cases
        /// ItemsLabelFormattedText returns an empty FormattedString.
        /// </summary>
        public bool ShowItems => (Order?.Items?.Count() ?? 0) > 0;

        /// <summary>
        /// Lists each item as a bold bullet line, followed by its comments on the next line in a
        /// smaller font, with a blank line between items.
        /// </summary>
        public FormattedString ItemsLabelFormattedText
        {
            get
            {
                FormattedString Text = new FormattedString();

                if(this.ShowItems)
                {
                    // The two break spans are created once, and the same instances are added for
                    // every item that needs them.
                    Xamarin.Forms.Span lineBreakSmall = new Xamarin.Forms.Span()
                    {
                        FontAttributes = FontAttributes.None,
                        FontSize = 13,
                        Text = Environment.NewLine
                    };

                    Xamarin.Forms.Span lineBreak = new Xamarin.Forms.Span()
                    {
                        FontAttributes = Xamarin.Forms.FontAttributes.None,
                        FontSize = 13,
                        Text = Environment.NewLine + Environment.NewLine
                    };

                    // Null items are skipped and produce no output.
                    foreach (var item in this.Order?.Items)
                    {
                        if (item != null)
                        {
                            if (!string.IsNullOrWhiteSpace(item.Description))
                            {
                                Xamarin.Forms.Span DetailSpan = new Xamarin.Forms.Span()
                                {
                                    FontAttributes = Xamarin.Forms.FontAttributes.Bold,
                                    FontSize = 13,
                                    Text = "• " + item.Description
                                };

                                Text.Spans.Add(DetailSpan);
                            }
                            else
                            {
                                // Without a description, the tracking number stands in and is
                                // followed by an italic gray note.
                                Xamarin.Forms.Span DetailSpan = new Xamarin.Forms.Span()
                                {
                                    FontAttributes = Xamarin.Forms.FontAttributes.Bold,
                                    FontSize = 13,
                                    Text = "• " + item.TrackingNumber
                                };

                                Xamarin.Forms.Span NoDescriptionSpan = new Xamarin.Forms.Span()
                                {
                                    FontAttributes = Xamarin.Forms.FontAttributes.Italic,
                                    FontSize = 13,
                                    TextColor = App.Font.Colors.LightGray,
                                    Text = " (No description available)"
                                };

                                Text.Spans.Add(DetailSpan);
                                Text.Spans.Add(NoDescriptionSpan);
                            }

                            if (!string.IsNullOrWhiteSpace(item.Comments))
                            {
                                Text.Spans.Add(lineBreakSmall);
                                Xamarin.Forms.Span CommentsSpan = new Xamarin.Forms.Span()
                                {
                                    FontAttributes = Xamarin.Forms.FontAttributes.None,
                                    FontSize = 11,
                                    Text = item.Comments
                                };
                                Text.Spans.Add(CommentsSpan);
                            }

                            // The separator is left off after the last item, found with
                            // LastOrDefault. Example: item A with comments and item B with a
                            // description give "• A", a newline, A's comments, a blank line, then
                            // "• B".
                            if (item != this.Order?.Items.LastOrDefault())
                                Text.Spans.Add(lineBreak);
                        }
                    }
                }

                return Text;
            }
        }

        /// <summary>
        /// Same pattern as DescriptionLabelText, applied to Order.Comments with its own
        /// placeholder.
        /// </summary>
        public FormattedString CommentsLabelText
        {
            get
            {
                FormattedString Text = new FormattedString();

                if (!string.IsNullOrWhiteSpace(this.Order?.Comments))
                {
                    Xamarin.Forms.Span Span = new Xamarin.Forms.Span()
                    {
                        FontAttributes = Xamarin.Forms.FontAttributes.None,
                        FontSize = 13,
                        Text = this.Order?.Comments
                    };

                    Text.Spans.Add(Span);
                }
                else
                {
                    Xamarin.Forms.Span span = new Xamarin.Forms.Span()
                    {
                        FontAttributes = Xamarin.Forms.FontAttributes.Italic,
                        FontSize = 13,
                        TextColor = App.Font.Colors.LightGray,
                        Text = " No comments available"
                    };

                    Text.Spans.Add(span);
                }

                return Text;
            }
        }

        /// <summary>
        /// While UpdatingOrderViewed is set the text is "Updating...". Otherwise it offers the
        /// opposite of Order.Viewed; a null order reads as unviewed and gives "Mark as Read".
        /// </summary>
        public string MarkAsViewedButtonText => this.UpdatingOrderViewed ? "Updating..." : (this.Order?.Viewed ?? false) ? "Mark as Unread" : "Mark as Read";

        public string StatusImageSource => this.InTransit ? "truck" : "product";

        /// <summary>
        /// Maps three statuses to labels; any other status, or a null order, gives an empty string.
        /// </summary>
        public string StatusLabelText
        {
            get
            {
                if (this.Order != null)
                {
                    switch (this.Order?.Status)
                    {
                        case Order.StatusBase.Dispatched: return "Submitted";
                        case Order.StatusBase.AssignedInRoute: return "In Transit";
                        case Order.StatusBase.Delivered: return "Completed";
                    }
                }

                return string.Empty;
            }
        }

        public string VehicleTypeLabelText => this.Order?.VehicleType;

        /// <summary>
        /// Orders the three measurements by App.User.OrderDimensions. "LWH" prints Depth, Width,
        /// Height as L x W x H; any other value, including a null user, prints Height, Width, Depth
        /// as H x W x L. Missing values print as 0, and format 0.## keeps up to two decimals.
        /// Example: under LWH, Depth 10, Width 4.5 and no Height give "10 x 4.5 x 0  (L x W x H)".
        /// </summary>
        public string DimensionLabelText
        {
            get
            {
                if (this.Order != null)
                {
                    string dimensions = "";

                    switch (App.User?.OrderDimensions)
                    {
                        case "LWH":
                            dimensions += this.Order?.Depth != null ? $"{this.Order?.Depth:0.##}" : "0";
                            dimensions += " x ";
                            dimensions += this.Order?.Width != null ? $"{this.Order?.Width:0.##}" : "0";
                            dimensions += " x ";
                            dimensions += this.Order?.Height != null ? $"{this.Order?.Height:0.##}" : "0";
                            dimensions += "  (L x W x H)";
                            break;
                        default:
                            dimensions += this.Order?.Height != null ? $"{this.Order?.Height:0.##}" : "0";
                            dimensions += " x ";
                            dimensions += this.Order?.Width != null ? $"{this.Order?.Width:0.##}" : "0";
                            dimensions += " x ";
                            dimensions += this.Order?.Depth != null ? $"{this.Order?.Depth:0.##}" : "0";
                            dimensions += "  (H x W x L)";
                            break;
                    }

                    return dimensions;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Only orders assigned to this user show the read/unread button.
        /// </summary>
        public bool ShowMarkAsViewedButton => this.Order?.IsAssignedToUser ?? false;


        /// <summary>
        /// A new command is created on every read. The parameter is converted with ToString, and
        /// the clipboard write and the toast run on the main thread. The toast follows only a
        /// completed write, and any exception from either call is swallowed, so a failure shows
        /// nothing.
        /// </summary>
        public Command CommandCopyAddress => new Command(
            async (text) => await MainThread.InvokeOnMainThreadAsync(
                async () =>
                {
                    try
                    {
                        await Clipboard.SetTextAsync(text?.ToString());
                        App.DisplayToast("Address copied to clipboard.");
                    }
                    catch
                    {
                    }
                }));

        #endregion

        /// <summary>
        /// Leaves Order null until it is set through the property.
        /// </summary>
        public OrderDetailViewModel() : base() { }
        /// <summary>
        /// Stores the order without calling Refresh, unlike the Order setter.
        /// </summary>
        public OrderDetailViewModel(Order order) => this._Order = order;
    }
}
