using System;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Sets a predefined status label on one order, picked from the list or from the three most
    /// recently used; the page closes once the update is submitted.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatusUpdate : ThemedContentPage, IOrderContextSingle
    {
        protected StatusUpdateViewModel ViewModel => (StatusUpdateViewModel)BindingContext;

        public Order Order => ViewModel.Order;

        public DataSource.OrderContext DataContext => ViewModel.DataContext;

        public StatusUpdate(DataSource.OrderContext context, Order order)
        {
            InitializeComponent();

            BindingContext = new StatusUpdateViewModel(context, order);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                await ViewModel.LoadStatusesAsync();
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex, "Failed to load predefined statuses.").SendAsync(true);
            }
        }

        private void OnStatusPickerSelectedIndexChanged(object sender, EventArgs e) => ViewModel.AllowSubmit = StatusPicker.SelectedItem != null;

        private void OnMRUStatusButtonClicked(object sender, EventArgs e) => Submit(sender == MRUStatus1Button ? ViewModel.MRUStatus1 : sender == MRUStatus2Button ? ViewModel.MRUStatus2 : ViewModel.MRUStatus3);

        private void OnSubmitButtonClicked(object sender, EventArgs e) => Submit(StatusPicker.SelectedItem as PredefinedStatus);

        /// <summary>
        /// SubmitCommand saves the status and requests a sync on its own; the page does not wait
        /// for it before closing.
        /// </summary>
        private async void Submit(PredefinedStatus status)
        {
            if (status != null && EventDelay.CanInvoke())
            {
                ViewModel.SubmitCommand.Execute(status);
                await ViewExtensions.TryPopAsync();
            }
        }
    }
}
