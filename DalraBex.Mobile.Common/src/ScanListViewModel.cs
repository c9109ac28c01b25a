/*
 * Drives a list of scanned orders. The constructor wraps them in a DataSource with the Scan
 * context and subscribes to its ListChanged event, and adding, removing, changing or resetting
 * items calls Refresh. Which action buttons appear is asked of the DataSource through its Allow
 * methods on each read, and ShowMessage is exactly the opposite of ShowButtons. ResultVisible and
 * ResultMessage are change-checked state for an outcome message.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;


namespace DalraBex.Mobile.Common
{
    public class ScanListViewModel : BaseViewModel
    {
        private bool _resultVisible = false;
        private string _resultMessage;
        private DataSource _Orders;

        public bool ListEmpty => this.Orders == null || this.Orders.Count() == 0;

        public bool ShowAccept => this.Orders.AllowAccept();

        public bool ShowButtons => this.ShowAccept || this.ShowReject || this.ShowTransfer || this.ShowMarkAs;

        public bool ShowList => !this.ListEmpty;

        /// <summary>
        /// Exclusive or: the single mark button appears only when exactly one of collected or
        /// delivered is allowed.
        /// </summary>
        public bool ShowMarkAs => this.Orders.AllowMarkAsCollected() ^ this.Orders.AllowMarkAsDelivered();

        public bool ShowMessage => !this.ShowButtons;

        public bool ShowReject => this.Orders.AllowReject();

        public bool ShowTransfer => this.Orders.AllowTransfer();
        /// <summary>
        /// The condition simplifies to: collected not allowed and delivered allowed gives
        /// "Delivered", and every other case gives "Collected". When ShowMarkAs is true, this
        /// matches whichever single action is allowed.
        /// </summary>
        public string MarkAsText => !(this.Orders.AllowMarkAsCollected() || !this.Orders.AllowMarkAsDelivered()) ? $"Mark as{Environment.NewLine}Delivered" : $"Mark as{Environment.NewLine}Collected";

        public string NoActionsText => this.ListEmpty ? "No actions available" : "No actions can be performed on the selected orders";

        public bool ResultVisible
        {
            get => this._resultVisible;
            set
            {
                if (this._resultVisible != value)
                {
                    this._resultVisible = value;
                    this.OnPropertyChanged(nameof(this.ResultVisible));
                }
            }
        }

        public string ResultMessage
        {
            get => this._resultMessage;
            set
            {
                if (this._resultMessage != value)
                {
                    this._resultMessage = value;
                    this.OnPropertyChanged(nameof(this.ResultMessage));
                }
            }
        }


        public DataSource Orders
        {
            get => this._Orders;
            set
            {
                // The handler moves from the old DataSource to the new one, so only the current
                // list triggers Refresh.
                if (this._Orders != value)
                {
                    this._Orders.ListChanged -= this.OnOrdersListChanged;
                    this._Orders = value;
                    this._Orders.ListChanged += this.OnOrdersListChanged;
                    this.OnPropertyChanged(nameof(this.Orders));
                }
            }
        }

        #region Initializers..

        public ScanListViewModel(IList<Order> orders) : base()
        {
            this._Orders = new DataSource(DataSource.OrderContext.Scan, orders);
            this._Orders.ListChanged += this.OnOrdersListChanged;
        }

        #endregion

        #region Handlers..

        private void OnOrdersListChanged(object sender, ListChangedEventArgs e)
        {

            // Only these four change kinds refresh the bindings; other kinds, such as moves or
            // property descriptor changes, return early.
            switch (e.ListChangedType)
            {
                case ListChangedType.Reset:
                case ListChangedType.ItemAdded:
                case ListChangedType.ItemDeleted:
                case ListChangedType.ItemChanged:
                    break;
                default: return;
            }

            this.Refresh();
        }

        #endregion
    }
}
