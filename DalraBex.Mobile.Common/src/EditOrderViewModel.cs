using System;
using System.Runtime.CompilerServices;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// View model of the EditOrder page. The editable fields are text (numbers included), filled
    /// from the order and bound two-way to the page's entries; the page copies them back into the
    /// order when it saves, so Order keeps the stored values until then.
    /// </summary>
    public class EditOrderViewModel : BaseViewModel
    {
        #region Fields
        private string _RequestedBy, _Quantity, _Weight, _Height, _Width, _Depth;
        private string _Description, _ReferenceNumber, _PurchaseOrderNumber, _IncomingTrackingNumber, _OutgoingTrackingNumber, _Comments;
        #endregion

        #region Construction
        public EditOrderViewModel(Order order)
        {
            Order = order;

            _RequestedBy = order?.RequestedBy ?? string.Empty;
            _Quantity = order?.Quantity?.ToString() ?? string.Empty;
            _Weight = order?.Weight?.ToString() ?? string.Empty;
            _Height = order?.Height?.ToString() ?? string.Empty;
            _Width = order?.Width?.ToString() ?? string.Empty;
            _Depth = order?.Depth?.ToString() ?? string.Empty;
            _Description = order?.Description ?? string.Empty;
            _ReferenceNumber = order?.ReferenceNumber ?? string.Empty;
            _PurchaseOrderNumber = order?.PurchaseOrderNumber ?? string.Empty;
            _IncomingTrackingNumber = order?.IncomingTrackingNumber ?? string.Empty;
            _OutgoingTrackingNumber = order?.OutgoingTrackingNumber ?? string.Empty;
            _Comments = order?.Comments ?? string.Empty;
        }
        #endregion

        #region Properties
        public Order Order { get; set; }

        public string RequestedBy { get => _RequestedBy; set => Set(ref _RequestedBy, value); }
        public string Quantity { get => _Quantity; set => Set(ref _Quantity, value); }
        public string Weight { get => _Weight; set => Set(ref _Weight, value); }
        public string Height { get => _Height; set => Set(ref _Height, value); }
        public string Width { get => _Width; set => Set(ref _Width, value); }
        public string Depth { get => _Depth; set => Set(ref _Depth, value); }
        public string Description { get => _Description; set => Set(ref _Description, value); }
        public string ReferenceNumber { get => _ReferenceNumber; set => Set(ref _ReferenceNumber, value); }
        public string PurchaseOrderNumber { get => _PurchaseOrderNumber; set => Set(ref _PurchaseOrderNumber, value); }
        public string IncomingTrackingNumber { get => _IncomingTrackingNumber; set => Set(ref _IncomingTrackingNumber, value); }
        public string OutgoingTrackingNumber { get => _OutgoingTrackingNumber; set => Set(ref _OutgoingTrackingNumber, value); }
        public string Comments { get => _Comments; set => Set(ref _Comments, value); }

        // Status values captured with the order; Save copies them when the chosen status asks for them.
        public DateTime? TakenOn { get; set; }
        public string SignedBy { get; set; }
        public string VerifiedBy { get; set; }
        public int? EmptyContainerPackages { get; set; }
        public int? FullContainerPackages { get; set; }
        public double? GPSLatitude { get; set; }
        public double? GPSLongitude { get; set; }
        public bool HasScannedID { get; set; }
        public string ScannedFirstName { get; set; }
        public string ScannedLastName { get; set; }
        public DateTime? ScannedDateOfBirth { get; set; }
        public string ScannedAddress { get; set; }
        #endregion

        /// <summary>
        /// Null becomes empty text, so the scan handlers can append to any field.
        /// </summary>
        private void Set(ref string field, string value, [CallerMemberName] string propertyName = null)
        {
            value = value ?? string.Empty;

            if (field != value)
            {
                field = value;
                OnPropertyChanged(propertyName);
            }
        }
    }
}
