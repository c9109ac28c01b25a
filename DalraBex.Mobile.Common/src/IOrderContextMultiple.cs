/*
 * Exposes a collection of orders together with one shared OrderContext data context.
 */
using static DalraBex.Mobile.Common.DataSource;
using System.Collections.Generic;

namespace DalraBex.Mobile.Common
{
    internal interface IOrderContextMultiple
    {
        public IEnumerable<Order> Orders { get; }
        public OrderContext DataContext { get; }
    }
}
