using Xamarin.Forms;
using CV = DevExpress.XamarinForms.CollectionView;
using static DalraBex.Mobile.Common.DataSource;
using System.Linq;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Common contract for order list pages.
    /// </summary>
    internal interface IOrderList
    {
        /// <summary>
        /// Data source backing the list that the search and filter methods apply to.
        /// </summary>
        public DataSource DataSource { get; }

        /// <summary>
        /// Method containing bindings for all relevant Orders tab UI elements.
        /// </summary>
        public void LoadBindings();

        /// <summary>
        /// Filters all orders based on the set() parameter, which can be set from the Search page or the UnassignedOrdersPage/UserOrdersPage via the 3 dot button in the top right section.
        /// </summary>
        /// <param name="query">Search string.</param>
        public void ApplySearch(string query);

        /// <summary>
        /// Filters events based on given order filter.
        /// </summary>
        /// <param name="filter">OrderFilter parameter.</param>
        public void ApplyFilter(DataSource.OrderFilter filter);

    }
}
