/*
 * Holds the bindable state of a photo page: the chosen image, its opacity, a busy indicator,
 * whether the button grid or the verify layout is shown, whether buttons are enabled, and the
 * attach button's text. Every setter raises its notification even when the value is unchanged.
 */
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class PhotoViewModel : BaseViewModel
    {
        private double _selectedImageOpacity = 1.0;
        public double SelectedImageOpacity
        {
            get => _selectedImageOpacity;
            set
            {
                _selectedImageOpacity = value;
                OnPropertyChanged(nameof(SelectedImageOpacity));
            }
        }

        private bool _verifyLayoutVisible = false;
        public bool VerifyLayoutVisible
        {
            get => _verifyLayoutVisible;
            // VerifyLayoutVisible and ButtonsGridVisible are always opposite, so both are
            // announced whenever this one is set.
            set
            {
                _verifyLayoutVisible = value;
                OnPropertyChanged(nameof(VerifyLayoutVisible));
                OnPropertyChanged(nameof(ButtonsGridVisible));
            }
        }

        public bool ButtonsGridVisible => !VerifyLayoutVisible;

        private bool _enableButtons = true;
        public bool EnableButtons
        {
            get => _enableButtons;
            set
            {
                _enableButtons = value;
                OnPropertyChanged(nameof(EnableButtons));
            }
        }

        private ImageSource _selectedImage;
        public ImageSource SelectedImage
        {
            get => _selectedImage;
            // Assigning an image also hides the activity indicator. It writes the indicator's
            // field directly and announces that change itself, so setting the image alone ends the
            // busy display.
            set
            {
                _selectedImage = value;
                _activityIndicatorVisible = false;
                OnPropertyChanged(nameof(SelectedImage));
                OnPropertyChanged(nameof(ActivityIndicatorVisible));
            }
        }

        private bool _activityIndicatorVisible = false;
        public bool ActivityIndicatorVisible
        {
            get => _activityIndicatorVisible;
            set
            {
                _activityIndicatorVisible = value;
                OnPropertyChanged(nameof(ActivityIndicatorVisible));
            }
        }

        private string _attachButtonText = "Attach";
        public string AttachButtonText
        {
            get => _attachButtonText;
            set
            {
                _attachButtonText = value;
                OnPropertyChanged(nameof(AttachButtonText));
            }
        }

        public PhotoViewModel() : base() { }
    }
}
