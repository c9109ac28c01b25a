/*
 * Exposes a single order together with its OrderContext data context.
 */
using static DalraBex.Mobile.Common.DataSource;

namespace DalraBex.Mobile.Common
{
    internal interface IOrderContextSingle
    {
        public Order Order { get; }
        public OrderContext DataContext { get; }
    }
}
