/*
 * Shows one order's location and lets the user email, call or get directions to it. The
 * constructor keeps the order and data context, wraps the location in a LocationDetailViewModel
 * set as BindingContext, and hooks up the email label tap. Each action goes through
 * EventDelay.CanInvoke, and failures end in an alert rather than escaping the async void handlers.
 * Call and map errors of unexpected types are sent to ErrorLog before the alert is shown.
 */
using System;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace DalraBex.Mobile.Common
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LocationDetail : ThemedContentPage, IOrderContextSingle
	{
        /// <summary>
        /// Hard cast of BindingContext, so replacing BindingContext with another type makes every
        /// handler throw InvalidCastException here.
        /// </summary>
        protected LocationDetailViewModel ViewModel => (LocationDetailViewModel)BindingContext;

        public Order Order { get; }

        public DataSource.OrderContext DataContext { get; }

        public LocationDetail(DataSource.OrderContext context, Order order, Location location)
        {
            InitializeComponent();

            Order = order;
            DataContext = context;
            // Set after InitializeComponent, so the XAML bindings resolve against this view model.
            BindingContext = new LocationDetailViewModel(location);

            var tapGestureRecognizer = new TapGestureRecognizer();
            // Only the email label gets a tap handler; it is gated by EventDelay here, not inside
            // LocationEmailLabel_Tapped, so any other caller of that method is not throttled.
            tapGestureRecognizer.Tapped += (sender, e) =>
            {
                if (EventDelay.CanInvoke())
                    LocationEmailLabel_Tapped(sender, e);
            };
            LocationEmailLabel.GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// Every failure lands in one of the two catch-or-else alerts, and none of them is logged.
        /// </summary>
        async void LocationEmailLabel_Tapped(object sender, EventArgs e)
        {
            try
            {
                // An address that makes the Uri constructor throw is caught by the bare catch
                // below, giving the same alert as a URI the launcher cannot open.
                var url = new Uri("mailto: " + ViewModel.Location.Email);
                if (await Launcher.CanOpenAsync(url))
                {
                    await Launcher.OpenAsync(url);
                }
                else
                {
                    await DisplayAlert("Email Error", "An error occurred while attempting to create the email. Please ensure that the email address is in a valid format.", "OK");
                }
            }
            catch
            {
                await DisplayAlert("Email Error", "An error occurred while attempting to create the email. Please ensure that the email address is in a valid format.", "OK");
            }
        }

        async void CallButton_Clicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                try
                {
                    // Emulators and simulators are sent to the FeatureNotSupportedException
                    // branch, so they get the "not supported" message instead of a dialer.
                    if (DeviceInfo.DeviceType == DeviceType.Physical)
                    {
                        // The null-conditional chain turns a missing view model, location or phone
                        // into null. Null, empty or whitespace-only numbers then take the
                        // ArgumentNullException path.
                        var phoneNumber = ViewModel?.Location?.Phone?.Trim();
                        if (!string.IsNullOrWhiteSpace(phoneNumber))
                        {
                            PhoneDialer.Open(phoneNumber);
                        }
                        else
                            throw new ArgumentNullException(nameof(phoneNumber));
                    }
                    else
                        throw new FeatureNotSupportedException();
                }
                catch (NullReferenceException)
                {
                    await DisplayAlert("Call Error", "An error occurred while attempting to make the call. Please ensure that the phone number is in a valid format.", "OK");
                }
                catch (ArgumentNullException)
                {
                    await DisplayAlert("Call Error", "An error occurred while attempting to make the call. Please ensure that the phone number is in a valid format.", "OK");
                }
                catch (FeatureNotSupportedException)
                {
                    await DisplayAlert("Call Error", "Phone calls are not supported on this device.", "OK");
                }
                catch (Exception ex)
                {
                    // Only exceptions outside the three expected types are logged, and the log is
                    // sent before the alert is shown.
                    await new ErrorLog(ex).SendAsync(true);
                    await DisplayAlert("Call Error", "An error occurred while attempting to make the call. Please ensure that the phone number is in a valid format.", "OK");
                }
            }
        }

        async void MapButton_Clicked(object sender, EventArgs e)
        {
            if (EventDelay.CanInvoke())
            {
                try
                {
                    // A null location returns silently, with no alert.
                    if (ViewModel.Location != null)
                    {
                        await ViewModel.Location.TryOpenMapAsync();
                    }
                }
                catch (GeolocationExtensions.InvalidLocationException ilex)
                {
                    // Unlike the call and email handlers, these alerts go through Shell.Current on
                    // the main thread. An invalid location shows its message without being logged.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Shell.Current.DisplayAlert("Navigation Error", "Unable to display directions for this order." + Environment.NewLine + Environment.NewLine + $"Details: {ilex.Message}", "OK");
                    });
                }
                catch (Exception ex)
                {
                    // Any other exception is logged first and then shows its message in the same
                    // alert.
                    await new ErrorLog(ex).SendAsync(true);
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Shell.Current.DisplayAlert("Navigation Error", "Unable to display directions for this order." + Environment.NewLine + Environment.NewLine + $"Details: {ex.Message}", "OK");
                    });
                }
            }
        }

    }
}
