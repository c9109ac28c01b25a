/*
 * Adapts a collection view so that its height, width, offsets and item size are multiplied by the
 * app's text scaling factor, and its background colour passes through the theme mapping. Each
 * field shadows a base bindable property of the same name and stores the raw value. Its static
 * callback then writes the converted value into the real base property. Notifications are
 * marshalled to the main thread, and errors raised while sending them are sent to the error log.
 */
using System;
using Xamarin.Forms;
using DevExpress.XamarinForms.CollectionView;
using System.Runtime.CompilerServices;
using Xamarin.Essentials;
using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common
{
    public class ScalableCollectionView : DXCollectionView
    {
        public ScalableCollectionView()
        {
            // The transparent default is themed directly here because a bindable property's
            // default value never fires its change callback.
            this.BackgroundColor = ((Color)BackgroundColorProperty.DefaultValue).ToThemeBackColor();
        }

        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(DXCollectionView), -1d, propertyChanged: OnHeightRequestChanged);

        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(DXCollectionView), 0d, propertyChanged: OnTranslationXChanged);

        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(DXCollectionView), 0d, propertyChanged: OnTranslationYChanged);

        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(DXCollectionView), -1d, propertyChanged: OnWidthRequestChanged);

        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(DXCollectionView), Color.Transparent, propertyChanged: OnBackgroundColorChanged);


        /// <summary>
        /// Item size has no VisualElement counterpart, so its callback targets the collection
        /// view's own ItemSizeProperty. An item size of 48 with a factor of 1.5 is stored on the
        /// base as 72.
        /// </summary>
        public static readonly BindableProperty ItemSizeProperty = BindableProperty.Create(nameof(ItemSizeProperty), typeof(double), typeof(DXCollectionView), -1d, propertyChanged: OnItemSizeChanged);

        static void OnItemSizeChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(DXCollectionView.ItemSizeProperty, (double)newValue * App.TextScalingFactor);

        static void OnBackgroundColorChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.BackgroundColorProperty, ((Color)newValue).ToThemeBackColor());

        /// <summary>
        /// A HeightRequest of 200 with a text factor of 1.5 is written to the base property as 300.
        /// Width and both translations scale the same way.
        /// </summary>
        static void OnHeightRequestChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.HeightRequestProperty, (double)newValue * App.TextScalingFactor);

        static void OnWidthRequestChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.WidthRequestProperty, (double)newValue * App.TextScalingFactor);

        static void OnTranslationXChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.TranslationXProperty, (double)newValue * App.TextScalingFactor);

        static void OnTranslationYChanged(BindableObject bindable, object oldValue, object newValue) =>
            bindable.SetValue(VisualElement.TranslationYProperty, (double)newValue * App.TextScalingFactor);

        /// <summary>
        /// On the main thread the notification is raised directly. Otherwise it is queued on the
        /// main thread, and this method returns to its caller at the await before the base handler
        /// runs.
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
                // Errors from either path end here and are logged rather than rethrown.
                await new ErrorLog(ex).SendAsync();
            }
        }
    }
}
