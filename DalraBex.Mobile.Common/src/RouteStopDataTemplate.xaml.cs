/*
 * Builds a ScalableGrid from compiled XAML; on iOS only, it sets one row and two columns of the
 * inner grid to a fixed height or width of one unit.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RouteStopDataTemplate : ScalableGrid
    {
        public RouteStopDataTemplate()
        {
            InitializeComponent();
            if (Device.RuntimePlatform == Device.iOS)
            {
                // This must run after InitializeComponent, which creates MainGrid, and it needs at
                // least seven rows and eleven columns.
                MainGrid.RowDefinitions[6].Height = new GridLength(1);
                MainGrid.ColumnDefinitions[0].Width = new GridLength(1);
                MainGrid.ColumnDefinitions[10].Width = new GridLength(1);
            }
        }
    }
}
