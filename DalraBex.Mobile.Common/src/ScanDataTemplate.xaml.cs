/*
 * Builds a grid cell template, trims one row and one column on iOS, and removes the row's Order
 * from the grid's DataSource when its remove button is clicked.
 */
using DevExpress.XamarinForms.DataGrid;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanDataTemplate : ScalableGrid
    {
        public ScanDataTemplate()
        {
            InitializeComponent();

            if (Device.RuntimePlatform == Device.iOS)
            {
                // Index 8 is the ninth row, so the XAML must declare at least nine rows and one
                // column or these lines throw; both are shrunk to one unit.
                MainGrid.RowDefinitions[8].Height = 1;
                MainGrid.ColumnDefinitions[0].Width = 1;
            }
        }

        public void OnRemoveButtonClicked(object sender, System.EventArgs e)
        {
            // Clicks are acted on only while EventDelay.CanInvoke returns true.
            if (EventDelay.CanInvoke())
            {
                // Each step (parent grid, data source, cell data, Order item) is a soft cast, so
                // if any one is missing the click does nothing.
                var dataGrid = this.Parent as DataGridView;
                if (dataGrid != null)
                {
                    var dataSource = dataGrid.ItemsSource as DataSource;
                    if (dataSource != null)
                    {
                        var cellData = this.BindingContext as CellData;
                        if (cellData != null)
                        {
                            var order = cellData.Item as Order;
                            if (order != null)
                            {
                                dataSource.Remove(order);
                            }
                        }
                    }
                }
            }
        }
    }
}
