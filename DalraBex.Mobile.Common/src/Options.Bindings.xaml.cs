/*
 * Binds the options page's labels, switches, pickers, slider and button to view model properties
 * by name, so they show and update from the page's binding context. Paths written with nameof are
 * checked at compile time, but are resolved against whatever object is the binding context at
 * runtime.
 */
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public partial class Options : ThemedContentPage
    {
        /// <summary>
        /// Each call creates and adds a new tap recognizer, so running this more than once adds
        /// duplicate taps on the navigation label.
        /// </summary>
        private void ApplyBindings()
        {
            DisplayStopsLabel.SetBinding(ScalableLabel.TextProperty, nameof(OptionsViewModel.DisplayStopsMessage));
            DisplayStopsLabel.SetBinding(ScalableLabel.TextColorProperty, nameof(OptionsViewModel.DisplayStopsMessageColor));
            DisplayStopsSwitch.SetBinding(Switch.IsEnabledProperty, nameof(OptionsViewModel.AllowDisplayStopsToggle));
            // Switch.IsToggled binds two-way by default, so flipping the switch writes back to
            // DisplayStops.
            DisplayStopsSwitch.SetBinding(Switch.IsToggledProperty, nameof(OptionsViewModel.DisplayStops));

            KeepScreenOnLabel.SetBinding(ScalableLabel.TextProperty, nameof(OptionsViewModel.KeepScreenOnMessage));
            KeepScreenOnSwitch.SetBinding(Switch.IsToggledProperty, nameof(OptionsViewModel.KeepScreenOn));

            NavigationProviderImage.SetBinding(ScalableImage.SourceProperty, nameof(OptionsViewModel.NavigationProviderImageSource));
            NavigationProviderPicker.SetBinding(ScalablePicker.ItemsSourceProperty, nameof(OptionsViewModel.NavigationProviders));

            TapGestureRecognizer navigationPreferenceTap = new TapGestureRecognizer();
            navigationPreferenceTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(OptionsViewModel.TapCommand));
            NavigationPreferenceLabel.GestureRecognizers.Add(navigationPreferenceTap);

            AppThemePicker.SetBinding(ScalablePicker.ItemsSourceProperty, nameof(OptionsViewModel.AppThemes));

            // Slider.Value binds two-way by default, so dragging the slider updates
            // TextScalingFactor.
            TextScalingFactor.SetBinding(Slider.ValueProperty, nameof(OptionsViewModel.TextScalingFactor));

            NotificationStatusLabel.SetBinding(ScalableLabel.TextProperty, nameof(OptionsViewModel.NotificationStatusText));

            RebuildDatabaseButton.SetBinding(ScalableSimpleButton.IsEnabledProperty, nameof(OptionsViewModel.AllowRebuild));
            RebuildDatabaseButton.SetBinding(ScalableSimpleButton.TextProperty, nameof(OptionsViewModel.RebuildButtonText));
        }
    }
}
