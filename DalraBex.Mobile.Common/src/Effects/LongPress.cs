using System.Windows.Input;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common.Effects
{
    /// <summary>
    /// Routing effect resolved by the platform renderers under this group and name. The platform
    /// effect runs Command with CommandParameter, both attached to the element, on a long press.
    /// </summary>
    public class LongPress : RoutingEffect
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.CreateAttached("Command", typeof(ICommand), typeof(LongPress), null);

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.CreateAttached("CommandParameter", typeof(object), typeof(LongPress), null);

        public LongPress() : base("DalraBex.Mobile.LongPress")
        {
        }

        public static ICommand GetCommand(BindableObject view) => (ICommand)view.GetValue(CommandProperty);

        public static void SetCommand(BindableObject view, ICommand value) => view.SetValue(CommandProperty, value);

        public static object GetCommandParameter(BindableObject view) => view.GetValue(CommandParameterProperty);

        public static void SetCommandParameter(BindableObject view, object value) => view.SetValue(CommandParameterProperty, value);
    }
}
