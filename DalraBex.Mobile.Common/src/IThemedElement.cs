using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// IThemedElement classes have background color and text color properties that change with the system theme and user settings.
    /// </summary>
    /// <remarks>This interface is applied to certain view models to format the user interface based on the current theme.</remarks>
    internal interface IThemedElement
    {
        /// <summary>
        /// Gets the current theme-specific background color for the object.
        /// </summary>
        Color GetBackgroundColor();

        /// <summary>
        /// Gets the current theme-specific text color for the object.
        /// </summary>
        Color GetTextColor();

    }
}
