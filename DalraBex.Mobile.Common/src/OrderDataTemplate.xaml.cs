using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OrderDataTemplate : ScalableGrid
    {
        public OrderDataTemplate()
        {
            // MainGrid is created by the compiled XAML, so this call must run before the grid
            // definitions below are touched.
            InitializeComponent();

            // On iOS only, row 8 and columns 0 and 9 get an absolute size of 1; the XAML must
            // declare at least 9 rows and 10 columns.
            if (Device.RuntimePlatform == Device.iOS)
            {
                MainGrid.RowDefinitions[8].Height = 1;
                MainGrid.ColumnDefinitions[0].Width = 1;
                MainGrid.ColumnDefinitions[9].Width = 1;
            }
        }
    }
}
