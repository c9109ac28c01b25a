// Stand-in for DevExpress.XamarinForms.Navigation (not served by the package registry): only the members this app uses.
// TabView keeps SelectedItem and SelectedItemIndex in step, also while Items are added and removed; PropertyChanging /
// PropertyChanged report "SelectedItem" with SelectedItemIndex already matching the new item.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace DevExpress.XamarinForms.Navigation
{
    public enum Position { Default, Top, Bottom, Left, Right }

    public struct TabHeaderLength
    {
        public TabHeaderLength(double length) => Length = length;

        public double Length { get; }
    }

    public class TabView : View
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(TabView), null);
        public static readonly BindableProperty SelectedItemIndexProperty = BindableProperty.Create(nameof(SelectedItemIndex), typeof(int), typeof(TabView), 0);
        public static readonly BindableProperty HeaderPanelHeightProperty = BindableProperty.Create(nameof(HeaderPanelHeight), typeof(TabHeaderLength), typeof(TabView), default(TabHeaderLength));

        readonly ObservableCollection<TabViewItem> items = new ObservableCollection<TabViewItem>();
        bool syncing;

        public TabView()
        {
            items.CollectionChanged += OnItemsChanged;
        }

        public IList<TabViewItem> Items => items;

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public int SelectedItemIndex
        {
            get => (int)GetValue(SelectedItemIndexProperty);
            set => SetValue(SelectedItemIndexProperty, value);
        }

        public TabHeaderLength HeaderPanelHeight
        {
            get => (TabHeaderLength)GetValue(HeaderPanelHeightProperty);
            set => SetValue(HeaderPanelHeightProperty, value);
        }

        public Color HeaderPanelBackgroundColor { get; set; }
        public double HeaderPanelItemSpacing { get; set; }
        public Position HeaderPanelPosition { get; set; }
        public bool IsSelectedItemIndicatorVisible { get; set; } = true;
        public bool SwipeEnabled { get; set; } = true;

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The partner property follows before the change is reported.
            if (!syncing && propertyName == nameof(SelectedItem))
                Sync(() => SelectedItemIndex = SelectedItem is TabViewItem item ? items.IndexOf(item) : -1);
            else if (!syncing && propertyName == nameof(SelectedItemIndex))
                Sync(() => SelectedItem = ItemAt(SelectedItemIndex));
            base.OnPropertyChanged(propertyName);
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The selected tab keeps its selection when others move; if it was removed, the tab now at its
            // index (or the last one) is selected; with no selection, the tab at SelectedItemIndex is selected once it exists.
            int index = SelectedItemIndex;
            if (SelectedItem is TabViewItem selected && items.Contains(selected))
                index = items.IndexOf(selected);
            else if (SelectedItem != null)
                index = System.Math.Max(0, System.Math.Min(index, items.Count - 1));
            Sync(() =>
            {
                SelectedItemIndex = index;
                SelectedItem = ItemAt(index);
            });
        }

        TabViewItem ItemAt(int index) => index >= 0 && index < items.Count ? items[index] : null;

        void Sync(System.Action change)
        {
            syncing = true;
            try { change(); }
            finally { syncing = false; }
        }
    }

    public abstract class TabItem : BindableObject
    {
        public static readonly BindableProperty HeaderWidthProperty = BindableProperty.Create("HeaderWidth", typeof(GridLength), typeof(TabItem), GridLength.Auto);

        public View HeaderContent { get; set; }
    }

    public class TabViewItem : TabItem
    {
        public View Content { get; set; }
    }
}

namespace DevExpress.XamarinForms.Navigation.Internal
{
    /// <summary>Converts "55" to a TabHeaderLength (TabView.HeaderPanelHeightProperty).</summary>
    public class TabHeaderLengthConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) =>
            new TabHeaderLength(double.Parse(value, CultureInfo.InvariantCulture));
    }

    /// <summary>Converts "*", "Auto" or a number to a tab header width (TabItem.HeaderWidthProperty).</summary>
    public class TabItemLengthConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) =>
            new GridLengthTypeConverter().ConvertFromInvariantString(value);
    }
}
