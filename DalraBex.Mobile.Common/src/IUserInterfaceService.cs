using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Screen helpers implemented per platform.
    /// </summary>
    public interface IUserInterfaceService
    {
        /// <summary>
        /// Dismisses the current device keyboard.
        /// </summary>
        void HideKeyboard();

        /// <summary>
        /// Hides the OS status bar.
        /// </summary>
        void HideStatusBar();

        /// <summary>
        /// Navigates to Order Stop Address in default system directions app.
        /// </summary>
        void LaunchNavigation(App.NavigationApi provider, string url);

        /// <summary>
        /// Plays the request sound effect.
        /// </summary>
        /// <param name="soundEffect">Sound effect to play</param>
        /// <remarks>Sound effect files are stored in the Assets folder of each platform-specific project.  File names for each platform must match the supplied SoundEffect enum value and must be formatted specific to each platform.</remarks>
        void PlaySound(App.SoundEffect soundEffect);

        /// <summary>
        /// Shows the OS status bar.
        /// </summary>
        void ShowStatusBar();

        /// <summary>
        /// Sets the color of the status bar.
        /// </summary>
        /// <param name="color">Target color</param>
        void SetStatusBarColor(Color color);

        /// <summary>
        /// Sets the Color property that controls the appearance of the run time object.
        /// </summary>
        /// <param name="color">Target color.</param>
        void SetToolBarItemColor(Color color);

        /// <summary>
        /// Returns the rendered width of the text in platform units, used for layout.
        /// </summary>
        double MeasureString(string text);

        /// <summary>
        /// Returns the system font scaling, so text size can follow the accessibility settings.
        /// </summary>
        double GetFontScalingFactor();

    }
}
