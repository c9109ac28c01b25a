/*
 * A routing effect, found by the name passed to its base constructor, whose RaiseLoaded and
 * RaiseUnloaded methods fire Loaded and Unloaded with the given element as sender.
 */
using System;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common.Effects
{
    public class Lifecycle : RoutingEffect
    {
        public Lifecycle() : base("DalraBex.Mobile.Lifecycle")
        {
        }

        public event EventHandler<EventArgs> Loaded;

        public event EventHandler<EventArgs> Unloaded;

        public void RaiseLoaded(Element element)
        {
            Loaded?.Invoke(element, EventArgs.Empty);
        }

        public void RaiseUnloaded(Element element)
        {
            Unloaded?.Invoke(element, EventArgs.Empty);
        }
    }
}
