using DalraBex.Mobile.Common.Effects;
using DalraBex.Mobile.Common.Logging;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Base content view
    /// </summary>
    /// <seealso cref="Xamarin.Forms.ContentView" />
    public class ThemedContentView : ContentView
    {
        /// <summary>
        /// Sets the themed colour from the default directly, because the callback does not run for
        /// an unassigned default.
        /// </summary>
        public ThemedContentView()
        {
            //Instance variable initializers(when empty) are moved to the base constructor so BackgroundColor change of the
            //parent are called after BackgroundColorProperty.DefaultValue is set.Do not initialize variables that can be
            //initialize in the attached source.

            //https://github.com/xamarin/Xamarin.Forms/issues/2470
            //https://github.com/xamarin/Xamarin.Forms/issues/6870
            BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
        }

        /// <summary>
        /// Values set here are passed through ToThemeBackColor and written to the base
        /// BackgroundColor; the default is App.Colors.BaseWhite.
        /// </summary>
        public static readonly BindableProperty BackgroundColorProperty
            = BindableProperty.Create(
                propertyName: "BackgroundColorProperty",
                returnType: typeof(Color),
                declaringType: typeof(ThemedContentPage),
                defaultValue: App.Colors.BaseWhite,
                defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnBackgroundColorChanged);

        static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) => bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());

        /// <summary>
        /// Raises property changes on the main thread. Every failure is caught and sent to the
        /// error log.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                if (MainThread.IsMainThread)
                {
                    base.OnPropertyChanged(propertyName);
                }
                else
                {
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
                }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync(true);
            }
        }
    }
}
