using System;
using System.Collections.Generic;
using System.Linq;
using static DalraBex.Mobile.Common.DataSource;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Page shown to update COD payments.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class COD : ThemedContentPage, IOrderContextSingle, IOrderContextMultiple
    {
        /// <summary>
        /// Order
        /// </summary>
        public Order Order
        {
            get
            {
                // Gives the first order of a multi-order list, or null if Orders is null or empty.
                return Orders?.FirstOrDefault();
            }
        }

        /// <summary>
        /// List of orders
        /// </summary>
        public IEnumerable<Order> Orders { get; }


        /// <summary>
        /// Data Context
        /// </summary>
        public OrderContext DataContext { get; }
        public Order.PaymentMethod SelectedPaymentMethod { get; private set; }

        /// <summary>
        /// Constructor for a single order.
        /// </summary>
        /// <param name="context">Data context.</param>
        /// <param name="order">Order</param>
        public COD(OrderContext context, Order order) : this(context, new List<Order> { order })
        {
        }

        /// <summary>
        /// Constructor for multiple orders.
        /// </summary>
        /// <param name="context">Data context.</param>
        /// <param name="orders">Orders.</param>
        public COD(OrderContext context, IEnumerable<Order> orders)
        {
            // Init component
            InitializeComponent();
            BindingContext = App.MainViewModel;
            DataContext = context;
            Orders = orders;

            // Setup payment method click handlers
            CashButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => SetPaymentMethod(Order.PaymentMethod.Cash))
            });
            CheckButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => SetPaymentMethod(Order.PaymentMethod.Check))
            });
            CardButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => SetPaymentMethod(Order.PaymentMethod.Card))
            });
        }

        /// <summary>
        /// OnAppearing event is triggered before the screen appears.
        /// </summary>
        protected override void OnAppearing()
        {
            // Fill amount label.
            var amount = Orders.Sum(o => o.CODAmount);
            // Sum over nullable amounts skips nulls and gives 0 for an empty list, not null. For
            // example, amounts 12.50, null and 7.50 show as 20.00 in the current culture's
            // currency format.
            AmountLabel.Text = amount != null
                ? $"{amount:C}"
                : $"{0:C}";

            // Check for preselected method.
            var order = Orders.FirstOrDefault(o => o.CODPaymentMethod != null);
            if (order != null)
            {
                // Reached only when some order already has a stored method, so the page shows the
                // earlier choice. This call stamps that method onto every order in the list and
                // sets LastModifiedBy to the current user, even if nobody taps a button.
                SetPaymentMethod((Order.PaymentMethod)order.CODPaymentMethod);
            }
            else
            {
                // The label is never hidden in XAML, so it shows by default. It is hidden only
                // once a method is set.
                PaymentMethodRequiredLabel.IsVisible = true;
            }

            base.OnAppearing();
        }

        /// <summary>
        /// OnDisappearing event is triggered before the screen disappears.
        /// </summary>
        protected override async void OnDisappearing()
        {
            // Check if a payment method has been set.
            var refOrder = Orders.FirstOrDefault(o => o.CODPaymentMethod != null);
            // Leaving the screen does not wait for the driver to close this alert. The page is
            // already on its way out, so the warning cannot keep the driver here.
            if (refOrder == null)
            {
                // Show the alert.
                await DisplayAlert("Warning", "You have not selected a payment method for the COD. The COD will not be marked as collected.", "OK");
            }

            base.OnDisappearing();
        }

        /// <summary>
        /// Set payment method to the given method
        /// </summary>
        /// <param name="method"></param>
        void SetPaymentMethod(Order.PaymentMethod method)
        {
            // Check if a user is signed in.
            var userId = App.User?.ID;
            // With no signed-in user, a tap changes nothing. No highlight, no saved method and the
            // warning label stays up.
            if (userId != null)
            {
                // Select this
                SelectedPaymentMethod = method;
                // Exactly one button is highlighted at a time. A value outside these three cases
                // still updates the orders but leaves the highlights unchanged.
                switch (method)
                {
                    case Order.PaymentMethod.Cash:
                        CashButton.BackgroundColor = App.Colors.LightGray.ToThemeFontColor();
                        CheckButton.BackgroundColor = Color.Transparent;
                        CardButton.BackgroundColor = Color.Transparent;
                        break;
                    case Order.PaymentMethod.Check:
                        CashButton.BackgroundColor = Color.Transparent;
                        CheckButton.BackgroundColor = App.Colors.LightGray.ToThemeFontColor();
                        CardButton.BackgroundColor = Color.Transparent;
                        break;
                    case Order.PaymentMethod.Card:
                        CashButton.BackgroundColor = Color.Transparent;
                        CheckButton.BackgroundColor = Color.Transparent;
                        CardButton.BackgroundColor = App.Colors.LightGray.ToThemeFontColor();
                        break;
                }

                // Save the context for each order
                foreach (var order in Orders)
                {
                    // Every order gets the same method, so a multi-order COD is always recorded as
                    // one payment. OnAppearing and OnDisappearing only look for the first order
                    // with a method set.
                    order.CODPaymentMethod = (int)SelectedPaymentMethod;
                    // Marks each order as changed on the device.
                    order.ClientChanged = true;
                    order.LastModifiedBy = userId;
                }

                // Hide the warning label.
                PaymentMethodRequiredLabel.IsVisible = false;
            }
        }
    }
}
