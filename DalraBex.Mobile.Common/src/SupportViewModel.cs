namespace DalraBex.Mobile.Common
{
    public class SupportViewModel : BaseViewModel
    {
        private bool _CanSubmit;

        public bool CanSubmit
        {
            get { return _CanSubmit; }
            set
            {
                // Skipping equal values means listeners hear only real changes, so setting true
                // twice raises the notification once.
                if (_CanSubmit != value)
                {
                    _CanSubmit = value;
                    // Runs after the field update, so handlers reading CanSubmit see the new
                    // value.
                    OnPropertyChanged(nameof(CanSubmit));
                }
            }
        }
    }
}
