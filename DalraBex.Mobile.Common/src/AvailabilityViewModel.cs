using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Availability screen state; the page sets the flags after checking the location permission,
    /// and every setter raises its change.
    /// </summary>
    public class AvailabilityViewModel : BaseViewModel
    {
        #region Properties..

        private bool _Busy;
        public bool Busy
        {
            get => this._Busy;
            set
            {
                this._Busy = value;
                this.OnPropertyChanged(nameof(this.Busy));
            }
        }

        private FormattedString _ExplanatoryMessage;
        public FormattedString ExplanatoryMessage
        {
            get => this._ExplanatoryMessage;
            set
            {
                this._ExplanatoryMessage = value;
                this.OnPropertyChanged(nameof(this.ExplanatoryMessage));
            }
        }

        private bool _ShowMap;
        public bool ShowMap
        {
            get => this._ShowMap;
            set
            {
                this._ShowMap = value;
                this.OnPropertyChanged(nameof(this.ShowMap));
            }
        }

        private bool _ShowWarningRestricted;
        public bool ShowWarningRestricted
        {
            get => this._ShowWarningRestricted;
            set
            {
                this._ShowWarningRestricted = value;
                this.OnPropertyChanged(nameof(this.ShowWarningRestricted));
            }
        }

        private bool _ShowWarningWhenInUse;
        public bool ShowWarningWhenInUse
        {
            get => this._ShowWarningWhenInUse;
            set
            {
                this._ShowWarningWhenInUse = value;
                this.OnPropertyChanged(nameof(this.ShowWarningWhenInUse));
            }
        }

        /// <summary>
        /// Shown when location is allowed only while the app is in use; tapping the banner opens
        /// the app's settings.
        /// </summary>
        public string WhenInUseMessage => "Location is only available while DalraBex Mobile is open. Tap here and set location access to \"Always\" (\"Allow all the time\" on Android) so tracking continues in the background.";

        /// <summary>
        /// Shown when location is not allowed at all; tapping the banner opens the app's settings.
        /// </summary>
        public string RestrictedMessage => "DalraBex Mobile does not have permission to use your location, so location tracking is off. Tap here and allow location access, preferably \"Always\".";

        #endregion

        public AvailabilityViewModel() : base() { }
    }
}
