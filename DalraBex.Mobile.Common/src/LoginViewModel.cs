using System.Windows.Input;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Sign-in screen state; the page sets these from the main thread and every setter raises its
    /// change.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        #region Properties..

        private string _ErrMessage;
        public string ErrMessage
        {
            get => this._ErrMessage;
            set
            {
                this._ErrMessage = value;
                this.OnPropertyChanged(nameof(this.ErrMessage));
                this.OnPropertyChanged(nameof(this.ShowErr));
            }
        }

        /// <summary>
        /// The error label shows only while there is a message.
        /// </summary>
        public bool ShowErr => !string.IsNullOrWhiteSpace(this.ErrMessage);

        private bool _ShowForm;
        public bool ShowForm
        {
            get => this._ShowForm;
            set
            {
                this._ShowForm = value;
                this.OnPropertyChanged(nameof(this.ShowForm));
            }
        }

        private bool _ShowLoading;
        public bool ShowLoading
        {
            get => this._ShowLoading;
            set
            {
                this._ShowLoading = value;
                this.OnPropertyChanged(nameof(this.ShowLoading));
            }
        }

        private string _Status;
        public string Status
        {
            get => this._Status;
            set
            {
                this._Status = value;
                this.OnPropertyChanged(nameof(this.Status));
            }
        }

        public ImageSource BannerImageSource => App.IsDarkTheme ? ImageSource.FromFile("banner_dark") : ImageSource.FromFile("banner");

        /// <summary>
        /// Opens the URL given as the command parameter (the terms link).
        /// </summary>
        public ICommand TapCommand => new Command<string>(async (url) => await Launcher.OpenAsync(url));

        public string VersionText => "Version: " + Globals.Version;

        #endregion

        public LoginViewModel() : base() { }
    }
}
