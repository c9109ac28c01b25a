/*
 * Shows one notification on its own page. The constructor fills the title and message labels from
 * App.User. OnAppearing loads the first linked order if none was passed in. The details button
 * reloads that order and navigates to its detail page, or shows an alert if it cannot. Dismiss
 * pops the page.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DevExpress.XamarinForms.Navigation;
using static DalraBex.Mobile.Common.DataSource;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// A ContentPage derived class that displays a local mobile notification and its content.
    /// </summary>
    /// <seealso cref="ThemedContentPage"/>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationContent : ThemedContentPage, IOrderContextSingle
    {
        #region Properties

        public OrderContext DataContext => OrderContext.Notification;

        public Order Order { get; private set; }

        public Notification Notification { get; }

        #endregion

        #region Constructors

        public NotificationContent(Notification notification)
            : this(notification, null)
        { }

        public NotificationContent(Notification notification, Order order)
        {
            InitializeComponent();

            BindingContext = App.MainViewModel;

            Notification = notification;
            Order = order;

            // If App.User is null or its company is blank, the title is just "Notification".
            TitleLabel.Text = string.IsNullOrWhiteSpace(App.User?.Company ?? string.Empty) ? 
                "Notification" : "Notification from " + App.User.Company;
                
            // Without a user, the notification text is replaced by a permission message.
            NotificationLabel.Text = App.User != null ? notification.Message : 
                "You do not have permission to view this notification.";
        }

        #endregion

        #region Methods

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Only the first entry of OrderIDs is used, and a null or empty array skips loading.
            // Because the load is awaited after the base call, the page can appear before Order is
            // set.
            if (Order == null && Notification.OrderIDs?.Length > 0)
            {
                Order = await App.Database.GetOrderAsync(Notification.OrderIDs.First());
            }
        }

        #endregion

        #region Events
        
        private async void OnOrderDetailsButtonClicked(object sender, EventArgs e)
        {
            if (App.IsLoggedIn && Notification.OrderIDs?.Length > 0)
            {
                // The order is fetched again even if Order is already set. A null result falls
                // through to the alert.
                Order = await App.Database.GetOrderAsync(Notification.OrderIDs.First());
        
                if (Order != null)
                {
                    // Popping to root, opening the order lists and then pushing the detail page
                    // leaves the detail page on top of the order list.
                    await ViewExtensions.TryPopToRootAsync();
                    if (App.Main != null) await App.Main.GoToOrderListsAsync();
                    await ViewExtensions.TryPushAsync(new OrderDetail(OrderContext.Notification, Order));
                    return;
                }
            }

            // Reached when the user is not logged in, there are no order IDs, or the lookup
            // returns null.
            await DisplayAlert("DalraBex Mobile", "The order assigned to this notification is not available. " +
                "It may have been cancelled, transfered, deleted, or has not yet been synchronized to this " +
                "device.", "OK");
        }
                
        private async void OnDismissButtonClicked(object sender, EventArgs e)
        {
            await ViewExtensions.TryPopAsync();
        }

        #endregion
    }
}
