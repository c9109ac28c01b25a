/*
 * Copies the page's edited field values into the view model's order and records a status change
 * row in the local database when the status has changed. Numeric fields are parsed, and the three
 * dimension entries are mapped by the logged-in user's dimension order. The order itself is only
 * updated in memory here and is stamped with the modifying user.
 */
using DevExpress.XamarinForms.DataForm;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    public partial class EditOrder : ThemedContentPage, IOrderContextSingle
    {
        #region Methods

        private async Task ApplyOrderChangesAsync(
            Guid userId)
        {
            ViewModel.Order.RequestedBy = RequestedByEntry.Text;
            // If parsing fails, the out value is 0, so blank or non-numeric text stores zero
            // rather than throwing; the decimal fields below behave the same way.
            int.TryParse(QuantityEntry.Text, out int quantity);
            ViewModel.Order.Quantity = quantity;
            decimal.TryParse(WeightEntry.Text, out decimal weight);
            ViewModel.Order.Weight = weight;

            if (App.User != null)
            {
                var dimensions = App.User.OrderDimensions;

                // With "LWH", Dim1 is depth and Dim3 is height. Any other value, including null,
                // uses height-width-depth order.
                if (dimensions == "LWH")
                {
                    decimal.TryParse(Dim1Entry.Text, out var lwhDepth);
                    ViewModel.Order.Depth = lwhDepth;
                    decimal.TryParse(Dim2Entry.Text, out var lwhWidth);
                    ViewModel.Order.Width = lwhWidth;
                    decimal.TryParse(Dim3Entry.Text, out var lwhHeight);
                    ViewModel.Order.Height = lwhHeight;
                }
                else
                {
                    decimal.TryParse(Dim1Entry.Text, out var whlHeight);
                    ViewModel.Order.Height = whlHeight;
                    decimal.TryParse(Dim2Entry.Text, out var whlWidth);
                    ViewModel.Order.Width = whlWidth;
                    decimal.TryParse(Dim3Entry.Text, out var whlDepth);
                    ViewModel.Order.Depth = whlDepth;
                }
            }
            else
            {
                // With no user, the height-width-depth order of the non-LWH branch applies.
                decimal.TryParse(Dim1Entry.Text, out var defaultHeight);
                ViewModel.Order.Height = defaultHeight;
                decimal.TryParse(Dim2Entry.Text, out var defaultWidth);
                ViewModel.Order.Width = defaultWidth;
                decimal.TryParse(Dim3Entry.Text, out var defaultDepth);
                ViewModel.Order.Depth = defaultDepth;
            }
            
            ViewModel.Order.Description = DescriptionEditor.Text;
            ViewModel.Order.ReferenceNumber = ReferenceNumberEditor.Text;
            ViewModel.Order.PurchaseOrderNumber = PurchaseOrderNumberEditor.Text;
            ViewModel.Order.IncomingTrackingNumber = IncomingTrackingNumberEditor.Text;
            ViewModel.Order.OutgoingTrackingNumber = OutgoingTrackingNumberEditor.Text;
            ViewModel.Order.Comments = CommentsEditor.Text;

            // The change record is built first but is inserted only in the two status branches
            // below; otherwise it is discarded. Its Status is copied from the order's current
            // Status.
            var statusUpdate = new StatusChange
            {
                ID = Guid.NewGuid()
            };

            statusUpdate.OrderID = ViewModel.Order.ID;
            statusUpdate.Timestamp = DateTime.UtcNow;
            statusUpdate.LastModifiedBy = userId;
            statusUpdate.ClientChanged = true;
            statusUpdate.Status = ViewModel.Order.Status;

            // Index 0 is the free-text entry; picker index N maps to the Nth unarchived status. A
            // free-text status is recorded only when no archived status is present, and clears StatusID.
            var picked = StatusPicker.SelectedIndex > 0 ? _statuses.Where(s => !s.Archived).ElementAt(StatusPicker.SelectedIndex - 1) : null;
            // A SelectedIndex of -1 (nothing selected) is treated like index 0, the free-text
            // entry.
            if (StatusPicker.SelectedIndex <= 0)
            {
                if (!_hasArchivedStatus)
                {
                    statusUpdate.StatusText = StatusEntry.Text;
                    ViewModel.Order.StatusID = Guid.Empty;
                    await App.Database.InsertOrReplaceAsync(statusUpdate);
                }
            }
            else if (ViewModel.Order.StatusID != picked.ID)
            {
                // A row is written only when the picked status differs from the order's StatusID.
                // For example, picker index 2 maps to the second unarchived status, and choosing
                // the status already set writes nothing.
                statusUpdate.StatusText = picked.Name;
                statusUpdate.StatusID = picked.ID;

                ViewModel.Order.StatusID = picked.ID;

                await App.Database.InsertOrReplaceAsync(statusUpdate);
            }

            // These flags are set every time, even when no field or status actually changed.
            ViewModel.Order.ClientChanged = true;
            ViewModel.Order.LastModifiedBy = userId;
        }

        #endregion
    }
}
