/*
 * Applies the app's theme colors to a Xamarin.Forms Shell. The constructor themes the flyout, bar
 * background, title and status bar once. Three bindable color properties re-theme their value
 * whenever it changes, and a background change also recolors the status bar. Property-change
 * notifications are raised on the main thread, and their failures are logged.
 */
using System;
using System.Runtime.CompilerServices;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common;

public class ThemedShell : Shell
{
    #region Constructors

    public ThemedShell()
    {
        try
        {
            // Each color is read from App.Colors.Shell and passed through a theme conversion. An
            // exception here skips the remaining steps and is swallowed, so those colors stay
            // unset.
            FlyoutBackgroundColor = App.Colors.Shell.FlyoutBackgroundColor.ToThemeBackColor();

            Shell.SetBackgroundColor(this, App.Colors.Shell.BackgroundColor.ToThemeBackColor());
            Shell.SetTitleColor(this, App.Colors.Shell.TitleColor.ToThemeFontColor());

            // The status bar gets the same themed background as the shell bar, so the two match.
            App.UserInterfaceService.SetStatusBarColor(App.Colors.Shell.BackgroundColor.ToThemeBackColor());
        }
        catch { }
    }

    #endregion Constructors

    #region Bindable Properties

    /// <summary>
    /// This field hides Shell's attached BackgroundColorProperty inside this class. Its default is
    /// the unconverted App.Colors value; the theme conversion is applied only in the change
    /// handler.
    /// </summary>
    public static readonly BindableProperty BackgroundColorProperty =
        BindableProperty.Create(
            "BackgroundColorProperty",
            typeof(Color),
            typeof(ThemedShell),
            App.Colors.Shell.BackgroundColor,
            BindingMode.TwoWay,
            null,
            OnBackgroundColorChanged);

    public static readonly BindableProperty FlyoutBackgroundColorProperty =
        BindableProperty.Create(
            "FlyoutBackgroundColorProperty",
            typeof(Color),
            typeof(ThemedShell),
            App.Colors.Shell.FlyoutBackgroundColor,
            BindingMode.TwoWay,
            null,
            OnFlyoutBackgroundColorChanged);

    public static readonly BindableProperty TitleColorProperty =
        BindableProperty.Create(
            "TitleColorProperty",
            typeof(Color),
            typeof(ThemedShell),
            App.Colors.Shell.TitleColor,
            BindingMode.TwoWay,
            null,
            OnTitleColorChanged);

    #endregion Bindable Properties

    #region Methods

    /// <summary>
    /// Notifications raised off the main thread are dispatched to it. Because the method is async
    /// void, the caller does not wait for a dispatched notification to finish.
    /// </summary>
    protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        try
        {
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

    static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        try
        {
            // The themed color is written back into this same property, so it stores the converted
            // value rather than what the caller set. The color is then mirrored to the status bar,
            // and any error is ignored.
            var themedColor = ((Color)newValue).ToThemeBackColor();
            bindable.SetValue(BackgroundColorProperty, themedColor);
            App.UserInterfaceService.SetStatusBarColor(themedColor);
        }
        catch { }
    }

    /// <summary>
    /// Uses the same write-back pattern as the background handler, with the back-color conversion.
    /// </summary>
    static void OnFlyoutBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(FlyoutBackgroundColorProperty, ((Color)newValue).ToThemeBackColor());

    /// <summary>
    /// Title text uses the font-color conversion instead of the back-color one.
    /// </summary>
    static void OnTitleColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(TitleColorProperty, ((Color)newValue).ToThemeFontColor());

    #endregion Event Handlers
}
