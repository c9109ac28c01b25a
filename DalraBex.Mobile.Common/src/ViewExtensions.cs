/*
 * Helpers for Xamarin.Forms Shell navigation, a loading overlay, an order-filter prompt and a
 * child-type search, each catching its own exceptions. Push methods leave the calling thread with
 * Task.Run, then on the main thread close the flyout and push onto the current Shell page's
 * navigation stack, with a static flag that drops a push while another is running; pop methods go
 * straight to the main thread and return null on failure. The loading screen works on a
 * ContentPage's Content: Show wraps it in an AbsoluteLayout with an overlay grid, or updates the
 * caption, then disables and fades the content while fading the overlay in; Hide puts the content
 * back as the page's Content. Those views are found again only by the marker strings below in
 * their StyleId, so Hide changes the page only after Show has wrapped it.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public static class ViewExtensions
    {
        /// <summary>
        /// Marker strings stored in StyleId to tag the wrapper layout, the wrapped content, the
        /// overlay grid and its two children; lookups compare with Equals or Contains, so each
        /// marker must stay distinct from every other StyleId in use.
        /// </summary>
        private const string STYLEID_LOADING_SCREEN = "{38BEBDF8-0871-4F6C-A3E1-A0C377A64F1B}";
        private const string STYLEID_LOADING_SCREEN_CONTENT = "{2EDC98A4-787C-4FD5-B809-30870D7A4244}";
        private const string STYLEID_LOADING_SCREEN_OVERLAY = "{0D19E186-E6DF-407B-8DA4-3D121E4F8A81}";
        private const string STYLEID_LOADING_SCREEN_OVERLAY_INDICATOR = "{F6C8A22F-6FA7-4819-8F12-587FD1D2DC54}";
        private const string STYLEID_LOADING_SCREEN_OVERLAY_LABEL = "{4784222A-B46E-45E1-A70E-9D6488B2DE6D}";

        /// <summary>
        /// Shared by both push methods, so a push and a modal push also exclude each other; set and
        /// cleared only inside the main-thread callbacks.
        /// </summary>
        private static bool _IsNavigating = false;
        
        /// <summary>
        /// Does nothing when page is null or already has a Parent, which a pushed page gets. If
        /// CurrentPage is not a NavigableElement or its Navigation is null, the conditional chain
        /// yields a null task and awaiting it throws; like any other failure, that exception is
        /// logged through LogExtensions.SendAsync and not rethrown.
        /// </summary>
        public static async Task TryPushAsync(this Page page)
        {
            await Task.Run(async () =>
            {
                try
                {
                    if ((page != null) && (page.Parent == null))
                    {
                        // Cheap early exit before the main-thread hop.
                        if (_IsNavigating) { return; }

                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            // Checked again here, where the flag is set, so a second push queued
                            // meanwhile is dropped too.
                            if (_IsNavigating) { return; }
                            try
                            {
                                _IsNavigating = true;

                                // The flyout is closed before the push starts.
                                Shell.Current.FlyoutIsPresented = false;

                                await (Shell.Current.CurrentPage as NavigableElement)?.Navigation?.PushAsync(page, true);
                            }
                            finally
                            {
                                // Cleared in finally so a failed push does not leave the flag set,
                                // which would drop every later push.
                                _IsNavigating = false;
                            }
                        });
                    }
                }
                catch (Exception ex) { await LogExtensions.SendAsync(new ErrorLog(ex), true); }
            });
        }
        /// <summary>
        /// Same flow as TryPushAsync but pushes modally; it is a plain static method, not an
        /// extension.
        /// </summary>
        public static async Task TryPushModalAsync(Page page)
        {
            await Task.Run(async () =>
            {
                try
                {
                    if ((page != null) && (page.Parent == null))
                    {
                        if (_IsNavigating) { return; }
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (_IsNavigating) { return; }
                            try
                            {
                                _IsNavigating = true;

                                Shell.Current.FlyoutIsPresented = false;

                                await (Shell.Current.CurrentPage as NavigableElement)?.Navigation?.PushModalAsync(page, true);
                            }
                            finally
                            {
                                _IsNavigating = false;
                            }
                        });
                    }
                }
                catch (Exception ex) { await LogExtensions.SendAsync(new ErrorLog(ex), true); }
            });
        }
        /// <summary>
        /// Both overloads ignore their receiver and pop from Shell.Current's current page.
        /// </summary>
        public static Task<Page> TryPopAsync(this Page page) => TryPopAsync();
        public static Task<Page> TryPopAsync(this INavigation navigation) => TryPopAsync();
        /// <summary>
        /// Animation is off on iOS and on elsewhere. Any exception, including a null Navigation
        /// turning into a null awaited task, is swallowed without logging and gives null.
        /// </summary>
        public static async Task<Page> TryPopAsync()
        {
            return await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    var animate = Device.RuntimePlatform != Device.iOS;

                    return await (Shell.Current.CurrentPage as NavigableElement)?.Navigation?.PopAsync(animate);
                }
                catch { }

                return null;
            });
        }
        /// <summary>
        /// Modal counterpart of TryPopAsync with the same iOS animation rule and null result on
        /// failure.
        /// </summary>
        public static async Task<Page> TryPopModalAsync()
        {
            return await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    var animate = Device.RuntimePlatform != Device.iOS;

                    return await (Shell.Current.CurrentPage as NavigableElement)?.Navigation?.PopModalAsync(animate);
                }
                catch { }

                return null;
            });
        }
        public static Task TryPopToRootAsync(this INavigation navigation) => TryPopToRootAsync();
        /// <summary>
        /// Failures are swallowed silently; callers get no sign whether the stack was popped.
        /// </summary>
        public static async Task TryPopToRootAsync()
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    var animate = Device.RuntimePlatform != Device.iOS;

                    await (Shell.Current.CurrentPage as NavigableElement)?.Navigation?.PopToRootAsync(animate);
                }
                catch { }
            });
        }

        /// <summary>
        /// Looks up VisualElement's declared InvalidateMeasure by name through reflection and
        /// invokes it with no arguments on the view. A null view, or no method of that name, makes
        /// this a no-op; if several declared methods share the name, the first one found is used.
        /// </summary>
        public static void Invalidate(this View view)
        {
            if (view != null)
            {
                var methods = typeof(VisualElement).GetTypeInfo().DeclaredMethods;
                var invalidateMeasure = methods.FirstOrDefault(m => (m.Name == "InvalidateMeasure"));

                if (invalidateMeasure != null)
                {
                    invalidateMeasure.Invoke(view, null);
                }
            }
        }

        /// <summary>
        /// Two cases: if the page is already wrapped, only the caption is replaced; otherwise the
        /// overlay is built and attached.
        /// </summary>
        private static async Task AddLoadingScreen(this ContentPage page, string caption)
        {
            if ((page != null) && (page.Content != null))
            {
                var content = page.Content;

                // The wrapped state is recognised by an exact StyleId match on the page's
                // AbsoluteLayout.
                if ((content is AbsoluteLayout pageLayout) && (page.Content.StyleId != null) && page.Content.StyleId.Equals(STYLEID_LOADING_SCREEN))
                {
                    var existingOverlay = pageLayout.Children.Where(x => x.StyleId?.Contains(STYLEID_LOADING_SCREEN_OVERLAY) == true).FirstOrDefault();

                    if ((existingOverlay != null) && (existingOverlay is Grid grid))
                    {
                        var existingLabel = grid.Children.Where(x => x.StyleId?.Contains(STYLEID_LOADING_SCREEN_OVERLAY_LABEL) == true).FirstOrDefault();

                        if ((existingLabel != null) && (existingLabel is Label label))
                        {
                            // The caption change runs on the main thread, and the grid is
                            // re-measured and laid out so a longer or shorter caption is sized
                            // again.
                            await MainThread.InvokeOnMainThreadAsync(() =>
                            {
                                label.Text = caption;

                                grid.Invalidate();
                                grid.ForceLayout();
                            });
                        }
                    }
                }
                else
                {
                    // The new views are built on the calling thread, usually a pool thread from
                    // ShowLoadingScreenAsync, and touch the page only inside the main-thread
                    // callback below.
                    var LoadingScreenIndicator = new ActivityIndicator()
                    {
                        StyleId = STYLEID_LOADING_SCREEN_OVERLAY_INDICATOR,

                        HeightRequest = 48,
                        WidthRequest = 48,

                        HorizontalOptions = LayoutOptions.CenterAndExpand,

                        IsRunning = true
                    };
                    // Starts hidden with Opacity 0; ShowLoadingScreenAsync makes it visible and
                    // fades it to 1. The background is the base white at 75% alpha passed through
                    // the theme conversion.
                    var LoadingScreenOverlay = new ScalableGrid()
                    {
                        StyleId = STYLEID_LOADING_SCREEN_OVERLAY,

                        BackgroundColor = App.Colors.BaseWhite.MultiplyAlpha(0.75).ToThemeBackColor(),

                        IsVisible = false,
                        Opacity = 0
                    };
                    // The text colour is derived from the overlay's background, so the background
                    // must be set first, as it is above.
                    var LoadingScreenLabel = new ScalableLabel()
                    {
                        StyleId = STYLEID_LOADING_SCREEN_OVERLAY_LABEL,

                        TextColor = App.Font.Colors.Black.ToThemeFontColor(LoadingScreenOverlay.BackgroundColor),

                        Text = caption,

                        FontSize = App.Font.Sizes.Giant,
                        HorizontalTextAlignment = TextAlignment.Center,

                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                    };

                    // Rows are star, auto, auto, star: the two star rows split the leftover height
                    // equally, so the indicator (row 1) and label (row 2) sit centred vertically
                    // as a pair.
                    LoadingScreenOverlay.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    LoadingScreenOverlay.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    LoadingScreenOverlay.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    LoadingScreenOverlay.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

                    LoadingScreenOverlay.Children.Add(LoadingScreenLabel, 0, 2);
                    LoadingScreenOverlay.Children.Add(LoadingScreenIndicator, 0, 1);

                    // Proportional bounds (0, 0, 1, 1) with all flags make the overlay cover the
                    // whole layout whatever its size.
                    AbsoluteLayout.SetLayoutFlags(LoadingScreenOverlay, AbsoluteLayoutFlags.All);
                    AbsoluteLayout.SetLayoutBounds(LoadingScreenOverlay, new Rectangle(0, 0, 1, 1));

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        // Add the overlay to an existing absolute layout
                        if (page.Content is AbsoluteLayout existingLayout)
                        {
                            // An existing AbsoluteLayout is reused: it gets the wrapper marker and
                            // the overlay is appended above its children, but no child gets the
                            // content marker, so Show disables nothing and Hide leaves this layout
                            // as the page's Content.
                            existingLayout.StyleId = STYLEID_LOADING_SCREEN;
                            existingLayout.Children.Add(LoadingScreenOverlay);
                        }
                        else
                        {
                            // Any other content is wrapped in a new AbsoluteLayout.
                            var newLayout = new AbsoluteLayout() { StyleId = STYLEID_LOADING_SCREEN };

                            // Moving the content between parents would drop its inherited binding
                            // context for a moment, resetting bound pickers, switches and sliders
                            // (and raising their change handlers); holding it on the content keeps
                            // them as they are.
                            page.Content.BindingContext = page.BindingContext;

                            // Wrap existing content in new absolute layout
                            AbsoluteLayout.SetLayoutFlags(page.Content, AbsoluteLayoutFlags.All);
                            // The content is stretched to fill the new layout just as the overlay
                            // does.
                            AbsoluteLayout.SetLayoutBounds(page.Content, new Rectangle(0, 0, 1, 1));

                            // Content is added before the overlay so the overlay is drawn on top
                            // of it.
                            newLayout.Children.Add(page.Content);
                            newLayout.Children.Add(LoadingScreenOverlay);

                            // Marks the content so Show and Hide can find it and Hide can restore
                            // it.
                            page.Content.StyleId = STYLEID_LOADING_SCREEN_CONTENT;
                            page.Content = newLayout;
                        }
                    });
                }
            }
        }
        /// <summary>
        /// AddLoadingScreen is awaited first so the wrapper exists before the lookup; the overlay
        /// is made visible before its fade so the fade can be seen. The FadeTo calls are started
        /// but not awaited, and the 150 ms delay matches their duration, so the returned task ends
        /// about when the fades do. Content fades to 0.5 and stays disabled until
        /// HideLoadingScreenAsync.
        /// </summary>
        public static async Task ShowLoadingScreenAsync(this ContentPage page, string caption)
        {
            if ((page != null) && (page.Content != null))
            {
                await Task.Run(async () =>
                {
                    View content = null;
                    View overlay = null;

                    await AddLoadingScreen(page, caption);
                    
                    // Lookup and IsEnabled/IsVisible changes run on the main thread; the results
                    // are kept in the outer locals for the fade step.
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        // Enable and disable appropriate views respectively
                        if ((page.Content is AbsoluteLayout layout) && (page.Content.StyleId != null) && page.Content.StyleId.Contains(STYLEID_LOADING_SCREEN))
                        {
                            content = layout.Children.Where(x => (x.StyleId != null) && x.StyleId.Contains(STYLEID_LOADING_SCREEN_CONTENT)).FirstOrDefault();
                            overlay = layout.Children.Where(x => (x.StyleId != null) && x.StyleId.Contains(STYLEID_LOADING_SCREEN_OVERLAY)).FirstOrDefault();

                            if (content != null) { content.IsEnabled = false; }
                            if (overlay != null) { overlay.IsVisible = true; }
                        }
                    });
                    await Task.Run(() =>
                    {
                        content?.FadeTo(0.5, 150, App.DefaultAnimationEasing);
                        overlay?.FadeTo(1.0, 150, App.DefaultAnimationEasing);
                    });
                    await Task.Delay(150);
                });
            }
        }
        /// <summary>
        /// Runs only when the page is still wrapped: the marked content becomes the page's Content
        /// again and its StyleId is cleared, so a later Show builds a fresh wrapper and overlay.
        /// The fades then run for 150 ms, and only after that delay is the content re-enabled and
        /// the overlay hidden.
        /// </summary>
        public static async Task HideLoadingScreenAsync(this ContentPage page)
        {
            if ((page != null) && (page.Content != null))
            {
                await Task.Run(async () =>
                {
                    View content = null;
                    View overlay = null;
                    
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if ((page.Content is AbsoluteLayout layout) && (page.Content.StyleId?.Contains(STYLEID_LOADING_SCREEN) == true))
                        {
                            content = layout.Children.Where(x => (x.StyleId != null) && x.StyleId.Contains(STYLEID_LOADING_SCREEN_CONTENT)).FirstOrDefault();
                            overlay = layout.Children.Where(x => (x.StyleId != null) && x.StyleId.Contains(STYLEID_LOADING_SCREEN_OVERLAY)).FirstOrDefault();

                            if (content != null)
                            {
                                // Assigning the content directly as the page's Content moves it
                                // out of the wrapper, which is then no longer on the page.
                                page.Content = content;
                                page.Content.StyleId = null;
                            }
                        }
                    });
                    await Task.Run(() =>
                    {
                        content?.FadeTo(1.0, 150, App.DefaultAnimationEasing);
                        overlay?.FadeTo(0, 150, App.DefaultAnimationEasing);
                    });
                    await Task.Delay(150);

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        // Re-enabling waits until the fades have run their 150 ms.
                        if (content != null) { content.IsEnabled = true; }
                        if (overlay != null) { overlay.IsVisible = false; }
                    });
                });
            }
        }

        /// <summary>
        /// Maps the chosen action-sheet button to App.CurrentOrderFilter by comparing button text,
        /// so the case labels must match the button strings exactly. Cancel, or a dismissal
        /// returning null, matches no case and leaves the filter unchanged; exceptions are logged
        /// with the page's type name.
        /// </summary>
        public static async Task ShowFilterPrompt(this Page page)
        {
            try
            {
                var result = await page.DisplayActionSheet("Select a Filter", "Cancel", null, "All Orders", "Today's Orders", "Unread Orders");

                switch (result)
                {
                    case "All Orders":
                        App.CurrentOrderFilter = DataSource.OrderFilter.None;
                        break;

                    case "Today's Orders":
                        App.CurrentOrderFilter = DataSource.OrderFilter.TimeWindowInterceptToday;
                        break;

                    case "Unread Orders":
                        App.CurrentOrderFilter = DataSource.OrderFilter.UserAssignedNotViewed;
                        break;
                }
            }
            catch (Exception ex) { await LogExtensions.SendAsync(new ErrorLog(ex, $"Failed to invoke ShowFilterPrompt on page of type {page.GetType().FullName}"), true); }
        }

        /// <summary>
        /// Depth-first search of a layout's children for an element of type T. A child that is
        /// itself a Layout is only searched into, never tested against T itself; null children are
        /// skipped. A null layout or one with no children gives false.
        /// </summary>
        public static bool Contains<T>(this Layout layout)
        {
            if (layout?.Children?.Count > 0)
            {
                foreach (var child in layout?.Children)
                {
                    if (child != null)
                    {
                        if (child is Layout childLayout)
                        {
                            // Returns as soon as any nested layout reports a match, so the rest of
                            // the siblings are not visited.
                            if (childLayout.Contains<T>())
                            {
                                return true;
                            }
                        }
                        else if (child is T)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
