using System.Linq;
using Xamarin.Forms.Maps;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Map that opens already moved to a region, so the first frame never shows the default world
    /// view.
    /// </summary>
    public class DriverMap : Map
    {
        #region Lifecycle

        /// <summary>
        /// The span of 45 by 90 degrees centred at 35, -96 covers the continental United States.
        /// </summary>
        public DriverMap() : base()
        {
            // No parameter constructor needed to instantiate from the XAML compiling system.
            // E.g., it also requires a default constructor.
            //
            // REF:http://developer.xamarin.com/guides/xamarin-forms/xaml/xamlc/
            MoveToRegion(new MapSpan(new Xamarin.Forms.Maps.Position(35,-96), 45, 90));
        }

        public DriverMap(MapSpan region) : base(region)
        {
            // Change the initial movement to the desired region
            //
            MoveToRegion(region);
        }

        #endregion
    }
}
