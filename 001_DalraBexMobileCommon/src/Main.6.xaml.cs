using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Main : ThemedShell
    {
        public Main()
        {
            InitializeComponent();

            // The header's bindings resolve against the shell's BindingContext, which the header
            // inherits, so that context must expose the MainViewModel properties named below or
            // the labels and button stay blank.
            FlyoutHeader = CreateAvailabilityHeader();

            // The Sql route is registered only while S.Initialized is false.
            if (!S.Initialized)
                Routing.RegisterRoute($"//{nameof(Auth)}/{nameof(Login)}/{nameof(Sql)}", typeof(Sql));
            Routing.RegisterRoute($"//{nameof(Main)}/{nameof(MainPage)}/{nameof(CalendarPage)}/{nameof(StaffMemberClaimsPage)}", typeof(StaffMemberClaimsPage));
        }

        private View CreateAvailabilityHeader()
        {
            var availabilityStatusLabel = new Label();
            availabilityStatusLabel.SetBinding(Label.TextProperty, nameof(MainViewModel.AvailabilityStatusText));

            var backgroundServiceStatusLabel = new Label();
            // This binds FormattedText, not Text, so BackgroundServiceStatusText must supply a
            // FormattedString.
            backgroundServiceStatusLabel.SetBinding(Label.FormattedTextProperty, nameof(MainViewModel.BackgroundServiceStatusText));

            var availabilityToggleButton = new Button();
            availabilityToggleButton.SetBinding(VisualElement.BackgroundColorProperty, nameof(MainViewModel.AvailabilityToggleColor));
            availabilityToggleButton.SetBinding(Button.CommandProperty, nameof(MainViewModel.AvailabilityToggleCommand));
            availabilityToggleButton.SetBinding(Button.TextColorProperty, nameof(MainViewModel.AvailabilityToggleTextColor));
            availabilityToggleButton.SetBinding(Button.TextProperty, nameof(MainViewModel.AvailabilityToggleText));

            // Children are stacked top to bottom in this order.
            return new StackLayout
            {
                Children =
                {
                    availabilityStatusLabel,
                    backgroundServiceStatusLabel,
                    availabilityToggleButton
                }
            };
        }
    }
}
