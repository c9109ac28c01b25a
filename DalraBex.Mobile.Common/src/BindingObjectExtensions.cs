/*
 * Reads back the Binding attached to a bindable property by reflecting into Xamarin.Forms
 * internals. The non-public GetContext method returns the property's context object, and that
 * object's Binding field holds the binding.
 */
using System.Reflection;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public static class BindingObjectExtensions
    {
        /// <summary>
        /// Resolved once, when the class is initialised, and reused for every call.
        /// </summary>
        private static MethodInfo _bindablePropertyGetContextMethodInfo = typeof(BindableObject).GetMethod("GetContext", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Gets the current binding of a bindable property in case the value was set via single data-bind.
        /// </summary>
        public static Binding GetBinding(this BindableObject bindableObject, BindableProperty bindableProperty)
        {
            object context = _bindablePropertyGetContextMethodInfo.Invoke(bindableObject, new object[] { bindableProperty });

            // With no context there is no binding to read, so null is returned.
            if (context == null)
                return null;

            var bindingFieldInfo = _bindablePropertyContextBindingFieldInfo;

            // The FieldInfo is looked up lazily from the first context's runtime type and cached
            // for later calls.
            if (bindingFieldInfo == null)
                _bindablePropertyContextBindingFieldInfo = bindingFieldInfo = context.GetType().GetField("Binding");

            return (Binding)bindingFieldInfo.GetValue(context);
        }

        private static FieldInfo _bindablePropertyContextBindingFieldInfo;
    }
}
