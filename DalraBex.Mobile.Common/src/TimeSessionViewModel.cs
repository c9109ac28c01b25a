/*
 * Supplies display values for a time-clock screen: clock-in state, whether vehicle controls apply,
 * odometer texts and time since login. Most properties are computed from App.Session, App.User and
 * the current vehicle on every read, so they change without notifications. Only VehicleCount and
 * Vehicle raise PropertyChanged when set.
 */
using System;

namespace DalraBex.Mobile.Common
{
    public class TimeSessionViewModel : BaseViewModel
    {
        #region private member variables

        private int _VehicleCount;
        private Vehicle _vehicle;

        #endregion

        #region properties for bindings

        public bool ClockedIn { get => App.Session?.IsClockedIn ?? false; }

        /// <summary>
        /// With no session, both ClockedIn and ClockedOut are false, because a null IsClockedIn
        /// compared with false gives false.
        /// </summary>
        public bool ClockedOut { get => App.Session?.IsClockedIn == false; }

        /// <summary>
        /// A missing user counts as allowed a vehicle, but vehicle controls still need at least one
        /// vehicle.
        /// </summary>
        public bool ShowVehicle { get => VehicleCount > 0 && (App.User?.AllowVehicle ?? true); }

        public bool ShowVehicleClockIn { get => ClockedOut && VehicleCount > 0 && (App.User?.AllowVehicle ?? true); }

        public bool ShowVehicleClockOut { get => ClockedIn && VehicleCount > 0 && (App.User?.AllowVehicle ?? true); }

        public int OdometerValue { get => _vehicle != null ? _vehicle.Odometer : 0; }

        public string ClockInOdometer
        {
            get
            {
                return _vehicle != null ? $"Last odometer reading for {FleetID}: {OdometerValue}" : "Last odometer reading: Not Available";
            }
        }

        public string ClockOutOdometer
        {
            get
            {
                // StartMileage is formatted with N0, so 12345 shows as 12,345 under a culture that
                // groups digits with commas.
                return App.Session?.StartMileage != null ? "Odometer reading at start: " + App.Session.StartMileage.Value.ToString("N0") : $"Odometer reading at start: Not Available";
            }
        }

        public string FleetID
        {
            get => _vehicle != null ? _vehicle.FleetID : "Not Available";
        }

        public int VehicleCount
        {
            get => _VehicleCount;
            set
            {
                if (_VehicleCount != value)
                {
                    _VehicleCount = value;
                    OnPropertyChanged("VehicleCount");
                }
            }
        }

        public Vehicle Vehicle
        {
            get => _vehicle;
            set
            {
                if (_vehicle != value)
                {
                    _vehicle = value;
                    OnPropertyChanged("Vehicle");
                }
            }
        }

        public string TimeLabelText
        {
            get
            {
                if (App.Session?.LogInTime != null)
                {
                    // For 1 day, 0 hours and 5 minutes this builds "1 day, 5 minutes"; zero units
                    // are skipped and single units are singular. Exactly 2 hours builds "2 hours,
                    // ", which the trims turn into "2 hours".
                    var timeSinceLogin = DateTime.UtcNow - App.Session.LogInTime;

                    if (timeSinceLogin != null)
                    {
                        // TotalMinutes is truncated, so anything under a full minute, including a
                        // login time later than now, gives "Less than one minute".
                        if ((int)timeSinceLogin.Value.TotalMinutes > 0)
                        {
                            string result = string.Empty;
                            result += timeSinceLogin.Value.Days > 0 ? timeSinceLogin.Value.Days == 1 ? timeSinceLogin.Value.Days.ToString() + " day, " : timeSinceLogin.Value.Days.ToString() + " days, " : string.Empty;
                            result += timeSinceLogin.Value.Hours > 0 ? timeSinceLogin.Value.Hours == 1 ? timeSinceLogin.Value.Hours.ToString() + " hour, " : timeSinceLogin.Value.Hours.ToString() + " hours, " : string.Empty;
                            result += timeSinceLogin.Value.Minutes > 0 ? timeSinceLogin.Value.Minutes == 1 ? timeSinceLogin.Value.Minutes.ToString() + " minute" : timeSinceLogin.Value.Minutes.ToString() + " minutes" : string.Empty;

                            return result.Trim().Trim(',');
                        }
                        else
                        {
                            return "Less than one minute";
                        }
                    }
                }
                // Reached when there is no session or no login time.
                return "Not Available";
            }
        }

        #endregion

        public TimeSessionViewModel()
        {
        }
    }
}
