/*
 * Page where a user clocks in or out of a work session, optionally tied to a vehicle and its
 * odometer reading. Each time the page appears, it loads the current session into App.Session and
 * caches the active vehicles once. It also fills the picker with those vehicles and refreshes the
 * view model. The submit handler checks ViewModel.ClockedIn and runs ClockOutAsync or
 * ClockInAsync. These validate the odometer entry and vehicle choice, then save the session and
 * vehicle records. On success the handler requests synchronization and navigates back.
 * App.Session, ViewModel.Vehicle and the picker position (which indexes _vehicles) are shared
 * across these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimeSession : ThemedContentPage
    {
        #region Field Declarations

        public const string Route = "session";
        /// <summary>
        /// Active vehicles cached on the first appearance; null means not yet loaded. Picker items
        /// are added in this list's order, and the picker's SelectedIndex is used as an index into
        /// it.
        /// </summary>
        List<Vehicle> _vehicles = null;

        #endregion

        #region Property Declarations

        /// <summary>
        /// The cast holds because the constructor assigns a TimeSessionViewModel as the binding
        /// context.
        /// </summary>
        protected TimeSessionViewModel ViewModel { get => (TimeSessionViewModel)BindingContext; }

        #endregion

        #region Constructors

        public TimeSession()
        {
            InitializeComponent();

            BindingContext = new TimeSessionViewModel();
        }

        #endregion

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // RefreshSessionState is async void, so OnAppearing returns before the session and
            // vehicles finish loading.
            RefreshSessionState();
        }

        private async void RefreshSessionState()
        {
            try
            {
                // The ??= queries the database only when no session is held in memory. After a
                // clock-out, App.Session holds a fresh Session, so that one is kept rather than
                // reloaded.
                App.Session ??= await App.Database.GetCurrentSessionAsync();

                // A missing user or a null AllowVehicle is treated as allowing vehicles.
                if (App.User?.AllowVehicle ?? true)
                {
                    if (App.Session?.IsClockedIn == true)
                    {
                        // While clocked in, the session's vehicle is loaded so clock-out can
                        // update its odometer. The clock-out entry is prefilled with the start
                        // mileage, so 12000 shows as "12000" and a null mileage leaves the entry
                        // empty.
                        ViewModel.Vehicle = await App.Database.GetVehicleAsync(App.Session.VehicleID);

                        ClockOutOdometerEntry.Text = App.Session.StartMileage.HasValue 
                            ? App.Session.StartMileage.Value.ToString() 
                            : null;
                    }

                    // The list and picker are built only once per page instance. Later appearances
                    // reuse the cache and only republish the count.
                    if (_vehicles == null)
                    {
                        _vehicles = await App.Database.GetActiveVehiclesAsync();

                        // Update the view model who will notify when there are vehicles and to show certain options and hide others
                        ViewModel.VehicleCount = _vehicles.Count;

                        foreach (Vehicle vehicle in _vehicles)
                        {
                            if (vehicle != null) VehiclePicker.Items?.Add(string.IsNullOrWhiteSpace(vehicle.FleetID) ? "Fleet ID Unavailable" : vehicle.FleetID);
                        }

                        // Defaults the picker to the first vehicle when any were added.
                        if (VehiclePicker.Items?.Count > 0) VehiclePicker.SelectedIndex = 0;
                    }
                    else
                    {
                        // Update the view model who will notify when there are vehicles and to show certain options and hide others
                        ViewModel.VehicleCount = _vehicles.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions escaping an async void method would be raised on the synchronization
                // context, so they are logged here instead.
                await new ErrorLog(ex).SendAsync(true);
            }
            finally
            {
                // Runs in finally so the view refreshes even after a failed load.
                ViewModel?.Refresh();
            }
        }

        private async void OnVehiclePickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // The selected vehicle is swapped only while clocked out, so the vehicle of an open
            // session stays in the view model.
            if (!App.Session.IsClockedIn)
            {
                ViewModel.Vehicle = await App.Database.GetVehicleAsync(_vehicles[VehiclePicker.SelectedIndex].ID);

                ViewModel.Refresh();
            }
        }

        /// <summary>
        /// Returns false after an alert when the text is not an integer, or when it is below the
        /// view model vehicle's last odometer. With Odometer 15000, "14990" is rejected and "15000"
        /// is accepted. With no vehicle loaded, only the numeric check applies.
        /// </summary>
        private async Task<bool> CheckOdometerReading(string entry)
        {
            if (!int.TryParse(entry, out int miles))
            {
                await MainThread.InvokeOnMainThreadAsync(async () => await DisplayAlert("Error", "The odometer reading entered is not a valid numeric value.", "OK"));

                return false;
            }
            if (ViewModel.Vehicle != null)
            {
                if (miles < ViewModel.Vehicle.Odometer)
                {
                    await MainThread.InvokeOnMainThreadAsync(async () => await DisplayAlert("Error", "The odometer reading entered cannot be less than the last odometer reading.", "OK"));

                    return false;
                }
            }

            return true;
        }

        private async Task<bool> CheckVehicleSelection()
        {
            // A SelectedIndex of -1 means nothing is picked.
            if (VehiclePicker.SelectedIndex < 0 || VehiclePicker.SelectedIndex > _vehicles.Count())
            {
                await MainThread.InvokeOnMainThreadAsync(async () => await DisplayAlert("Error", "A vehicle must be selected to clock in.", "OK"));

                return false;
            }

            return true;
        }

        private async Task<bool> ClockInAsync()
        {
            Guid userId;
            // When App.User has no ID, nothing is written and the method still returns true.
            if (App.User?.ID is Guid tempUserId)
            {
                userId = tempUserId;

                if (ViewModel?.ShowVehicle == true)
                {
                    // The odometer is checked before the selection, and each check shows its own
                    // alert and stops the clock-in.
                    bool success = await CheckOdometerReading(ClockInOdometerEntry.Text);
                    if (success) success = await CheckVehicleSelection();

                    if (success)
                    {
                        // The parse result is ignored because CheckOdometerReading has already
                        // confirmed the text parses.
                        int.TryParse(ClockInOdometerEntry.Text, out int miles);

                        // Prefills the clock-out reading with the starting miles so a short trip
                        // needs no re-entry.
                        ClockOutOdometerEntry.Text = miles.ToString();              // set the initial ending miles to be the same as the starting miles to cover the likely scenario of a quick lunch/errand. They can update this if they want but they won't have to

                        try
                        {
                            // Reloads the chosen vehicle from the database using the picker
                            // position as the _vehicles index.
                            ViewModel.Vehicle = await App.Database.GetVehicleAsync(_vehicles[VehiclePicker.SelectedIndex].ID);
                        }
                        catch (IndexOutOfRangeException)
                        {
                            ViewModel.Vehicle = null;
                        }

                        if (ViewModel.Vehicle != null)
                        {
                            App.Session.UserID = userId;
                            App.Session.LogInType = 2;
                            App.Session.LogInTime = DateTime.UtcNow;
                            App.Session.StartMileage = miles;
                            App.Session.VehicleID = _vehicles[VehiclePicker.SelectedIndex]?.ID;
                            App.Session.ClientChanged = true;
                            App.Session.LastModifiedBy = userId;

                            // Setting the vehicle's odometer to the starting miles makes it the
                            // floor that the clock-out reading is validated against.
                            ViewModel.Vehicle.Odometer = miles;
                            ViewModel.Vehicle.ClientChanged = true;
                            ViewModel.Vehicle.LastModifiedBy = userId;

                            // The vehicle is saved before the session; both carry ClientChanged
                            // and the user as LastModifiedBy.
                            await App.Database.InsertOrReplaceAsync(ViewModel.Vehicle);
                            await App.Database.InsertOrReplaceAsync(App.Session);
                        }
                        else
                        {
                            await MainThread.InvokeOnMainThreadAsync(async () => await DisplayAlert("Error", "Could not load the selected vehicle.", "OK"));

                            return false;
                        }
                    }
                    else return false;
                }
                else
                {
                    // Without vehicles, the session is stored with no mileage and an empty vehicle
                    // ID. Synchronization is requested here and again by the submit handler on
                    // success.
                    App.Session.UserID = userId;
                    App.Session.LogInType = 2;
                    App.Session.LogInTime = DateTime.UtcNow;
                    App.Session.StartMileage = null;
                    App.Session.VehicleID = Guid.Empty;
                    App.Session.ClientChanged = true;
                    App.Session.LastModifiedBy = userId;

                    await App.Database.InsertOrReplaceAsync(App.Session);

                    App.RequestSynchronization(true, true, true);
                }
            }

            return true;
        }

        private async Task<bool> ClockOutAsync()
        {
            Guid userId;

            if (App.User?.ID is Guid tempUserId)
            {
                userId = tempUserId;

                if (ViewModel?.ShowVehicle == true)
                {
                    // TryParse is repeated only to obtain miles, since the check above already
                    // proved the text is numeric.
                    if (await CheckOdometerReading(ClockOutOdometerEntry.Text) && int.TryParse(ClockOutOdometerEntry.Text, out int miles)) 
                    {
                        App.Session.UserID = userId;
                        App.Session.LogOutTime = DateTime.UtcNow;
                        App.Session.EndMileage = miles;
                        App.Session.ClientChanged = true;
                        App.Session.LastModifiedBy = userId;

                        // The session is saved with its logout time before the vehicle lookup
                        // below, so it stays saved even if that lookup fails.
                        await App.Database.InsertOrReplaceAsync(App.Session);

                        if (ViewModel.Vehicle != null)
                        {
                            ViewModel.Vehicle.Odometer = miles;
                            ViewModel.Vehicle.ClientChanged = true;
                            ViewModel.Vehicle.LastModifiedBy = userId;

                            await App.Database.InsertOrReplaceAsync(ViewModel.Vehicle);
                        }
                        else
                        {
                            // If the view model holds no vehicle, it is reloaded from the
                            // session's vehicle ID; if that also fails, an alert is shown and
                            // false is returned.
                            ViewModel.Vehicle = await App.Database.GetVehicleAsync(App.Session?.VehicleID);

                            if (ViewModel.Vehicle != null)
                            {
                                ViewModel.Vehicle.Odometer = miles;
                                ViewModel.Vehicle.ClientChanged = true;
                                ViewModel.Vehicle.LastModifiedBy = userId;

                                await App.Database.InsertOrReplaceAsync(ViewModel.Vehicle);
                            }
                            else
                            {
                                await MainThread.InvokeOnMainThreadAsync(async () => await DisplayAlert("Error", "The vehicle could not be updated.", "OK"));

                                return false;
                            }
                        }
                    }
                    else return false;
                }
                else
                {
                    App.Session.VehicleID = Guid.Empty;
                    App.Session.UserID = userId;
                    App.Session.LogOutTime = DateTime.UtcNow;
                    App.Session.EndMileage = null;
                    App.Session.ClientChanged = true;
                    App.Session.LastModifiedBy = userId;

                    await App.Database.InsertOrReplaceAsync(App.Session);
                }

                // Replaces the closed session with an unsaved one carrying a new ID for the same
                // user. Because of this, the next RefreshSessionState keeps it instead of querying
                // the database.
                App.Session = new Session { ID = Guid.NewGuid(), UserID = userId };
            }

            return true;
        }

        private async void OnSubmitButtonClicked(object sender, EventArgs e)
        {
            // The clock action runs only when EventDelay.CanInvoke returns true; otherwise the
            // click does nothing.
            if (EventDelay.CanInvoke())
            {
                try
                {
                    if (App.User?.ID is Guid userId)
                    {
                        // ClockedIn, read before the call, chooses between clocking out and
                        // clocking in.
                        if(ViewModel.ClockedIn ? await ClockOutAsync() : await ClockInAsync())
                        {
                            // ClockedIn is read again after the operation, so the message follows
                            // its updated value.
                            App.DisplayToast(ViewModel.ClockedIn ? "You are now clocked-in!" : "You are now clocked-out!");

                            App.RequestSynchronization(true, true, true);

                            // ".." navigates back to the previous Shell page, with animation.
                            await Shell.Current.GoToAsync("..", true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex).SendAsync(true);
                }
            }
        }
    }
}
