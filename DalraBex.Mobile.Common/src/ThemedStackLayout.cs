/*
 * Gives a StackLayout a background that follows the app theme. The constructor starts it at the
 * themed transparent default. Setting the bindable color property re-themes the value and applies
 * it to the layout's visible background, and property notifications are kept on the main thread.
 */
using System;
using System.Runtime.CompilerServices;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common;

public class ThemedStackLayout : StackLayout
{
    public ThemedStackLayout() => BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();

    #region Bindable Properties

    /// <summary>
    /// This field hides VisualElement.BackgroundColorProperty inside this class and is registered
    /// against StackLayout with a transparent default. It serves as an input that the handler
    /// converts.
    /// </summary>
    public static readonly BindableProperty BackgroundColorProperty =
        BindableProperty.Create(
            "BackgroundColorProperty",
            typeof(Color),
            typeof(StackLayout),
            Color.Transparent,
            BindingMode.TwoWay,
            null,
            OnBackgroundColorChanged);

    #endregion Bindable Properties

    #region Methods

    protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        try
        {
            // Uses the same main-thread dispatch and error logging as ThemedShell.
            if (MainThread.IsMainThread)
                base.OnPropertyChanged(propertyName);
            else
                await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
        }
        catch (Exception ex)
        {
            await new ErrorLog(ex).SendAsync(true);
        }
    }

    #endregion Methods

    #region Event Handlers

    /// <summary>
    /// Writes the themed color to the inherited VisualElement background, not back into this
    /// property.
    /// </summary>
    static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());

    #endregion Event Handlers
}
