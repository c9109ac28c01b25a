// Stand-in for Xamarin.Forms.Maps (not served by the package registry): only the members this app uses.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Xamarin.Forms.Maps
{
    public enum MapType { Street }

    public enum PinType { Generic }

    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            // Both values are stored exactly as given, unlike Xamarin.Forms.Maps, which clamps
            // latitude to -90..90 and longitude to -180..180. So (95, 200) stays (95, 200) here
            // but becomes (90, 180) there.
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public static bool operator ==(Position left, Position right) => left.Latitude == right.Latitude && left.Longitude == right.Longitude;
        public static bool operator !=(Position left, Position right) => !(left == right);
        public override bool Equals(object obj) => obj is Position other && this == other;
        public override int GetHashCode() => (Latitude, Longitude).GetHashCode();
    }

    public sealed class MapSpan
    {
        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }
    }

    public class Pin : Element
    {
        public static readonly BindableProperty LabelProperty = BindableProperty.Create(nameof(Label), typeof(string), typeof(Pin), default(string));
        public static readonly BindableProperty AddressProperty = BindableProperty.Create(nameof(Address), typeof(string), typeof(Pin), default(string));
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(Position), typeof(Pin), default(Position));
        public static readonly BindableProperty TypeProperty = BindableProperty.Create(nameof(Type), typeof(PinType), typeof(Pin), PinType.Generic);

        public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
        public string Address { get => (string)GetValue(AddressProperty); set => SetValue(AddressProperty, value); }
        public Position Position { get => (Position)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        public PinType Type { get => (PinType)GetValue(TypeProperty); set => SetValue(TypeProperty, value); }
    }

    /// <summary>
    /// Pins come from ItemsSource: per item the template (ItemTemplate, else ItemTemplateSelector) makes a Pin whose
    /// BindingContext is the item. They are rebuilt when ItemsSource or a template changes or ItemsSource raises CollectionChanged;
    /// a null ItemsSource clears them.
    /// </summary>
    public class Map : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(Map), null,
            propertyChanged: (b, o, n) => ((Map)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(Map), null,
            propertyChanged: (b, o, n) => ((Map)b).CreatePins());
        public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.Create(nameof(ItemTemplateSelector), typeof(DataTemplateSelector), typeof(Map), null,
            propertyChanged: (b, o, n) => ((Map)b).CreatePins());

        public Map() { }

        public Map(MapSpan region) => VisibleRegion = region;

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public DataTemplateSelector ItemTemplateSelector { get => (DataTemplateSelector)GetValue(ItemTemplateSelectorProperty); set => SetValue(ItemTemplateSelectorProperty, value); }

        /// <summary>An ObservableCollection, so a renderer can follow it through INotifyCollectionChanged.</summary>
        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();

        public MapType MapType { get; set; }
        public bool IsShowingUser { get; set; }
        public bool TrafficEnabled { get; set; }

        /// <summary>The region last given to the constructor or MoveToRegion.</summary>
        public MapSpan VisibleRegion { get; private set; }

        /// <summary>
        /// Here the span becomes VisibleRegion at once, and null is accepted. In
        /// Xamarin.Forms.Maps, MoveToRegion throws on null and only asks the renderer to move; the
        /// renderer sets VisibleRegion later.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;

        void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= OnItemsSourceCollectionChanged;
            if (newValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += OnItemsSourceCollectionChanged;
            Pins.Clear();
            CreatePins();
        }

        void OnItemsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => CreatePins();

        void CreatePins()
        {
            if (ItemsSource == null)
                return;
            Pins.Clear();
            foreach (object item in ItemsSource)
            {
                DataTemplate template = ItemTemplate ?? ItemTemplateSelector?.SelectTemplate(item, this);
                if (template?.CreateContent() is Pin pin)
                {
                    pin.BindingContext = item;
                    Pins.Add(pin);
                }
            }
        }
    }
}
