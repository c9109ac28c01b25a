/*
 * Picks DefaultTemplate for pins whose label has visible text, otherwise AlternateTemplate.
 */
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace DalraBex.Mobile.Common
{
    public class MapItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DefaultTemplate { get; set; }
        public DataTemplate AlternateTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // Null items and blank labels get AlternateTemplate; non-Pin items make the cast
            // throw.
            return !string.IsNullOrWhiteSpace(((Pin)item)?.Label) ? DefaultTemplate : AlternateTemplate;
        }
    }
}
