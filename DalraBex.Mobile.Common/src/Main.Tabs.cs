/*
 * Restyles the order list tab headers as the selection moves and keeps the set of visible tabs and
 * shell items in step with login state. The PropertyChanging handler dims the tab being left and
 * resets its labels and icon. The PropertyChanged handler then refreshes titles and map pins and
 * highlights the newly selected tab. Both handlers act only on "SelectedItem", and the label and
 * icon styling runs only on iOS, while Android only gets an opacity change.
 * RefreshShellItemVisibility adds or removes the unassigned orders tab and shows or hides the time
 * session shell item, doing UI work on the main thread.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DevExpress.XamarinForms.Navigation;
using DalraBex.Mobile.Common.Logging;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public partial class Main : ThemedShell
    {
        /// <summary>
        /// PropertyChanging fires before the new value is stored, so OrderListTabView.SelectedItem
        /// here is still the tab being left, which is why this handler restores that tab's
        /// unselected look.
        /// </summary>
        private async void OnOrderListTabViewPropertyChanging(object sender, Xamarin.Forms.PropertyChangingEventArgs e)
        {
            try
            {
                if (e.PropertyName != "SelectedItem")
                    return;

                // Any tab switch clears selection mode, whichever tab is chosen next.
                ViewModel.IsSelecting = false;

                //When unselecting the selected tabpage, reset it's image back to the original image for android
                if (OrderListTabView.SelectedItem != null)
                {
                    // Only headers whose content is a Layout<View> are restyled; other header
                    // content is left as it is.
                    var selectedTabHeader = ((TabItem)OrderListTabView.SelectedItem).HeaderContent;
                    if (selectedTabHeader is Layout<View> layout)
                    {
                        // The outgoing tab is dimmed to 0.6 on Android and 0.5 on iOS, and the
                        // PropertyChanged handler sets the incoming tab back to 1.0.
                        if (Device.RuntimePlatform == Device.Android) selectedTabHeader.SetValue(Xamarin.Forms.VisualElement.OpacityProperty, 0.6);

                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            selectedTabHeader.SetValue(Xamarin.Forms.VisualElement.OpacityProperty, 0.5);

                            //Reset the text color to the darkgray
                            View image = layout.Children?.FirstOrDefault(x => x.GetType().BaseType == typeof(Image));
                            // BaseType == typeof(Label) matches only types deriving directly from
                            // Label, so a plain Label child is not picked up. With a single
                            // matching label, firstLabel and lastLabel are the same view.
                            View firstLabel = layout.Children?.FirstOrDefault(x => x.GetType().BaseType == typeof(Label));
                            View lastLabel = layout.Children?.LastOrDefault(x => x.GetType().BaseType == typeof(Label));

                            // Unselected text is White in dark theme and DarkGray otherwise.
                            if (App.IsDarkTheme)
                            {
                                firstLabel?.SetValue(Label.TextColorProperty, App.Colors.iOS.White);
                                lastLabel?.SetValue(Label.TextColorProperty, App.Colors.iOS.White);
                            }
                            else
                            {
                                firstLabel?.SetValue(Label.TextColorProperty, App.Colors.iOS.DarkGray);
                                lastLabel?.SetValue(Label.TextColorProperty, App.Colors.iOS.DarkGray);
                            }

                            // Reset the tab image to light version
                            var selectedIndex = OrderListTabView.Items?.IndexOf((TabViewItem)OrderListTabView.SelectedItem);

                            // IndexOf gives -1 for an item that is not in Items, which matches no
                            // case, and null Items give no value, so the icon is left unchanged.
                            if (selectedIndex.HasValue)
                            {
                                // Positions 0, 1 and 2 are taken to be the map, assigned and
                                // unassigned tabs, and the unsuffixed image names are the
                                // unselected icons.
                                switch (selectedIndex.Value)
                                {
                                    // Map view
                                    case 0:
                                        image?.SetValue(Image.SourceProperty, "mapwithpin");
                                        break;

                                    // Assigned view
                                    case 1:
                                        image?.SetValue(Image.SourceProperty, "assigned");
                                        break;

                                    // Unassigned view
                                    case 2:
                                        image?.SetValue(Image.SourceProperty, "unassigned");
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Errors are logged with the property name rather than rethrown, since an
                // exception escaping this async void handler would have no caller to catch it.
                await new ErrorLog(error, $"Failed to handle {nameof(Main)}.{nameof(OnOrderListTabViewPropertyChanging)}(propertyName=\"{e.PropertyName}\")").SendAsync();
            }
        }



        /// <summary>
        /// PropertyChanged fires after the change, so SelectedItem here is the tab just chosen.
        /// </summary>
        private async void OnOrderListTabViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName != "SelectedItem")
                    return;

                // Titles are refreshed before any styling, on every selection change.
                RefreshOrderListTabPageTitles();

                // Pins are reloaded only when the first (map) tab becomes selected.
                if (OrderListTabView.SelectedItemIndex == 0) await UserOrderMap?.RefreshPinsAsync();

                // IsViewingDriverMap is true only when the selected tab is UserOrderMapTab, and in
                // that case selection mode is switched off.
                ViewModel.IsViewingDriverMap = OrderListTabView.SelectedItem == UserOrderMapTab;

                if (ViewModel.IsViewingDriverMap)
                    ViewModel.IsSelecting = false;

                // Change style of selected tab  
                if (OrderListTabView.SelectedItem != null)
                {
                    // Same header lookup as in the changing handler, now applied to the incoming
                    // tab.
                    var selectedTabHeader = ((TabItem)OrderListTabView.SelectedItem)?.HeaderContent;
                    if (selectedTabHeader is Layout<View> layout)
                    {
                        if (Device.RuntimePlatform == Device.Android) selectedTabHeader.SetValue(Xamarin.Forms.VisualElement.OpacityProperty, 1.0);

                        if (Device.RuntimePlatform == Device.iOS)
                        {
                            selectedTabHeader.SetValue(Xamarin.Forms.VisualElement.OpacityProperty, 1.0);

                            //Set the text color of the selected tab
                            View image = layout.Children?.FirstOrDefault(x => x.GetType().BaseType == typeof(Image));
                            View firstLabel = layout.Children?.FirstOrDefault(x => x.GetType().BaseType == typeof(Label));
                            View lastLabel = layout.Children?.LastOrDefault(x => x.GetType().BaseType == typeof(Label));


                            // Selected text is White in dark theme and Blue otherwise, so in dark
                            // theme only the opacity tells the selected tab from the others.
                            if (App.CurrentTheme == App.Theme.Dark)
                            {
                                firstLabel?.SetValue(Label.TextColorProperty, App.Colors.iOS.White);
                                lastLabel?.SetValue(Label.TextColorProperty, App.Colors.iOS.White);
                            }
                            else
                            {
                                firstLabel?.SetValue(Label.TextColorProperty, App.Colors.iOS.Blue);
                                lastLabel?.SetValue(Label.TextColorProperty, App.Colors.iOS.Blue);
                            }

                            // Determine selected style
                            var selectedIndex = OrderListTabView.Items?.IndexOf((TabViewItem)OrderListTabView.SelectedItem);

                            //Change the tab image to the version for the current theme if the index matches 
                            if (selectedIndex.HasValue)
                            {
                                switch (selectedIndex.Value)
                                {
                                    // Map view
                                    case 0:
                                        // In light theme the "blue" icon variant marks selection.
                                        // For example, selecting index 1 sets "assignedblue", and
                                        // leaving it later resets it to "assigned". Dark theme
                                        // keeps the plain icon in both states.
                                        image?.SetValue(Image.SourceProperty, App.CurrentTheme == App.Theme.Dark ? "mapwithpin" : "mapwithpinblue");
                                        break;

                                    // Assigned view
                                    case 1:
                                        image?.SetValue(Image.SourceProperty, App.CurrentTheme == App.Theme.Dark ? "assigned" : "assignedblue");
                                        break;

                                    // Unassigned view
                                    case 2:
                                        image?.SetValue(Image.SourceProperty, App.CurrentTheme == App.Theme.Dark ? "unassigned" : "unassignedblue");
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                await new ErrorLog(error, $"Failed to handle {nameof(Main)}.{nameof(OnOrderListTabViewPropertyChanged)}(propertyName=\"{e.PropertyName}\")").SendAsync();
            }
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the name of the calling member.
        /// </summary>
        private async void RefreshShellItemVisibility([CallerMemberName] string propertyName = null)
        {
            try
            {
                // The tab is removed when the user is logged out or AllowUnassignedOrders is
                // false. With a null User the comparison yields null rather than false, so a
                // logged-in user with no User object falls through to the add branch.
                if (!App.IsLoggedIn || App.User?.AllowUnassignedOrders == false)
                {
                    // Make sure we should be able to view the list
                    await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () => {
                        // Selection is moved to the user list before removal, and the 300 ms delay
                        // lets that tab change finish before the selected tab's item is taken out.
                        try
                        {
                            // If we were viewing it, go back to the user list
                            if (this.OrderListTabView.SelectedItem == this.UnassignedOrderListTab)
                                this.OrderListTabView.SelectedItem = this.UserOrderListTab;

                            // Let the change to the new tab complete before we remove it or we crash...
                            await Task.Delay(300);

                            // Now, remove the unassigned list
                            this.OrderListTabView?.Items?.Remove(this.UnassignedOrderListTab);
                        }
                        catch (NullReferenceException) { } // Thrown if the tab is removed/view is dismissed while this closure is trying to execute
                    });
                }
                else if (this.OrderListTabView?.Items?.Contains(this.UnassignedOrderListTab) == false)
                {
                    // The tab is added only when Contains returns false; null OrderListTabView or
                    // Items make the test null, so nothing is added.
                    await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(() => this.OrderListTabView.Items.Add(this.UnassignedOrderListTab));
                }

                // The shell item containing TimeSessionMenuItem is enabled and visible exactly
                // when the user is logged in, and only when that parent is a ShellItem.
                if (this.TimeSessionMenuItem.Parent is ShellItem item)
                {
                    await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(() => item.IsEnabled = item.IsVisible = App.IsLoggedIn);
                }
            }
            catch (Exception error)
            {
                // Failures anywhere in the refresh are logged as one visibility error.
                await new ErrorLog(error, $"Failed to refresh {nameof(ShellItem)} visibility").SendAsync();
            }
        }
    }
}
