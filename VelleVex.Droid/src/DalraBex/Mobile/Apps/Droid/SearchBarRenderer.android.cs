/*
 * Replaces the default Android renderer for every Xamarin.Forms SearchBar. Its only change is to
 * swallow ArgumentException when a focus change is requested.
 */
using Android.Content;

using DalraBex.Mobile.Apps.Droid;
using DalraBex.Mobile.Common;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(SearchBar), typeof(SearchBarRenderer))]

namespace DalraBex.Mobile.Apps.Droid
{
    public class SearchBarRenderer : SearchBarAppCompatRenderer
    {
        public SearchBarRenderer(Context context) : base(context)
        {
            // Do nothing.
        }

        /// <summary>
        /// Any other exception type from the base focus handling still propagates to the caller.
        /// </summary>
        protected override void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e)
        {
            try
            {
                base.OnFocusChangeRequested(sender, e);
            }
            catch (System.ArgumentException)
            {
                // Unsure of root cause for Android crash.
                // Need to catch in uninitialized state.
            }
        }
    }
}
