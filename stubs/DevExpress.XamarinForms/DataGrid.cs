// Stand-in for DevExpress.XamarinForms.DataGrid (not served by the package registry): only the members this app uses.
// The grid keeps the rows it shows in VisibleItems: ItemsSource filtered by FilterExpression and ordered by the
// columns' SortIndex/SortOrder. RaiseTap, RaisePullToRefresh and SwipeItem.RaiseTap are the device user's gestures.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using DevExpress.Data;
using DevExpress.XamarinForms.Core;
using DevExpress.XamarinForms.Core.Filtering;
using DevExpress.XamarinForms.Grid;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/xamarin/2014/forms/datagrid", "DevExpress.XamarinForms.DataGrid")]

namespace DevExpress.XamarinForms.DataGrid
{
    public static class Initializer
    {
        /// <summary>
        /// Init does nothing in this stub, unlike DevExpress, where the grid's Initializer.Init
        /// sets up the grid for the platform before it is used.
        /// </summary>
        public static void Init() { }
    }

    public class DataGridView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(object), typeof(DataGridView), null,
            propertyChanged: (b, o, n) => ((DataGridView)b).OnItemsSourceChanged(o, n));

        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(
            nameof(IsRefreshing), typeof(bool), typeof(DataGridView), false, BindingMode.TwoWay);

        CriteriaOperator filterExpression;
        int updateLocks;

        public DataGridView()
        {
            Columns.CollectionChanged += OnColumnsChanged;
        }

        public event EventHandler<DataGridGestureEventArgs> Tap;
        public event EventHandler PullToRefresh;

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public bool IsRefreshing
        {
            get => (bool)GetValue(IsRefreshingProperty);
            set => SetValue(IsRefreshingProperty, value);
        }

        public CriteriaOperator FilterExpression
        {
            get => filterExpression;
            set
            {
                filterExpression = value;
                Update();
            }
        }

        /// <summary>What the grid shows: the ItemsSource rows that fit FilterExpression, in sort order.</summary>
        public IReadOnlyList<object> VisibleItems { get; private set; } = new object[0];

        public GridColumnCollection Columns { get; } = new GridColumnCollection();
        public ObservableCollection<SwipeItem> StartSwipeItems { get; } = new ObservableCollection<SwipeItem>();
        public ObservableCollection<SwipeItem> EndSwipeItems { get; } = new ObservableCollection<SwipeItem>();
        public CellStyle CellStyle { get; set; }

        public bool AllowSort { get; set; } = true;
        public AutoGenerateColumnsMode AutoGenerateColumnsMode { get; set; }
        public Color BorderColor { get; set; }
        public double BorderThickness { get; set; }
        public double VerticalLineThickness { get; set; }
        public bool IsColumnHeaderVisible { get; set; } = true;
        public bool IsReadOnly { get; set; }
        public bool IsVerticalScrollBarVisible { get; set; } = true;
        /// <summary>
        /// IsPullToRefreshEnabled is a plain property here, so XAML can give it a fixed value but
        /// cannot bind it, unlike DevExpress DataGridView, which backs it with a bindable property;
        /// RaisePullToRefresh reads its current value.
        /// </summary>
        public bool IsPullToRefreshEnabled { get; set; }
        public Xamarin.Forms.SelectionMode SelectionMode { get; set; }
        public GridSortMode SortMode { get; set; }
        public GridElementVisibility TotalSummaryVisibility { get; set; }

        public void ClearFilter() => FilterExpression = null;

        public void BeginUpdate() => updateLocks++;

        public void EndUpdate()
        {
            if (updateLocks > 0 && --updateLocks == 0)
                Update();
        }

        public void RefreshData() => Update();

        /// <summary>The user taps the row showing <paramref name="item"/>.</summary>
        public void RaiseTap(object item) => Tap?.Invoke(this, new DataGridGestureEventArgs(item));

        /// <summary>The user pulls the list down to refresh (only when IsPullToRefreshEnabled).</summary>
        public void RaisePullToRefresh()
        {
            if (!IsPullToRefreshEnabled)
                return;
            IsRefreshing = true;
            PullToRefresh?.Invoke(this, EventArgs.Empty);
        }

        internal void Update()
        {
            if (updateLocks > 0)
                return;
            // Rows are filtered only by this stub's criteria evaluator, so a FilterExpression can
            // use nothing beyond the equality, inequality, Contains, AND and OR that the stub
            // parser accepts, unlike a DevExpress grid filter.
            var rows = (ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>();
            var filter = filterExpression;
            if (filter != null)
                rows = rows.Where(filter.Fits);
            IOrderedEnumerable<object> sorted = null;
            foreach (var column in Columns.Where(c => c.SortIndex >= 0 && c.SortOrder != ColumnSortOrder.None && !string.IsNullOrEmpty(c.FieldName)).OrderBy(c => c.SortIndex))
            {
                string field = column.FieldName;
                Func<object, object> key = row => FieldValue.Get(row, field);
                bool descending = column.SortOrder == ColumnSortOrder.Descending;
                sorted = sorted == null
                    ? (descending ? rows.OrderByDescending(key, Comparer<object>.Default) : rows.OrderBy(key, Comparer<object>.Default))
                    : (descending ? sorted.ThenByDescending(key, Comparer<object>.Default) : sorted.ThenBy(key, Comparer<object>.Default));
            }
            VisibleItems = (sorted ?? rows).ToList().AsReadOnly();
            OnPropertyChanged(nameof(VisibleItems));
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var column in Columns)
                SetInheritedBindingContext(column, BindingContext);
        }

        void OnItemsSourceChanged(object oldValue, object newValue)
        {
            if (oldValue is IBindingList oldList)
                oldList.ListChanged -= OnSourceListChanged;
            else if (oldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= OnSourceCollectionChanged;
            if (newValue is IBindingList newList)
                newList.ListChanged += OnSourceListChanged;
            else if (newValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += OnSourceCollectionChanged;
            Update();
        }

        void OnSourceListChanged(object sender, ListChangedEventArgs e) => Update();

        void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Update();

        void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (GridColumn column in e.OldItems ?? new GridColumn[0])
                column.Owner = null;
            foreach (GridColumn column in e.NewItems ?? new GridColumn[0])
            {
                column.Owner = this;
                SetInheritedBindingContext(column, BindingContext);
            }
            Update();
        }
    }

    public class GridColumnCollection : ObservableCollection<GridColumn> { }

    public abstract class GridColumn : BindableObject
    {
        string fieldName;
        int sortIndex = -1;
        ColumnSortOrder sortOrder;

        internal DataGridView Owner { get; set; }

        public string FieldName
        {
            get => fieldName;
            set { fieldName = value; Owner?.Update(); }
        }

        public int SortIndex
        {
            get => sortIndex;
            set { sortIndex = value; Owner?.Update(); }
        }

        public ColumnSortOrder SortOrder
        {
            get => sortOrder;
            set { sortOrder = value; Owner?.Update(); }
        }

        public bool IsVisible { get; set; } = true;
        public bool AllowSort { get; set; } = true;
        public ColumnSortMode SortMode { get; set; }
        public GridLength Width { get; set; } = GridLength.Auto;
    }

    public class TemplateColumn : GridColumn
    {
        public static readonly BindableProperty DisplayTemplateProperty = BindableProperty.Create(
            nameof(DisplayTemplate), typeof(DataTemplate), typeof(TemplateColumn), null);

        public DataTemplate DisplayTemplate
        {
            get => (DataTemplate)GetValue(DisplayTemplateProperty);
            set => SetValue(DisplayTemplateProperty, value);
        }
    }

    public class TextColumn : GridColumn { }

    public class DateColumn : GridColumn { }

    public class NumberColumn : GridColumn { }

    public class SwipeItem : BindableObject
    {
        public event EventHandler<SwipeItemTapEventArgs> Tap;

        public Color BackgroundColor { get; set; }
        public double Width { get; set; }
        public DataTemplate Template { get; set; }

        /// <summary>The user swipes the row showing <paramref name="item"/> and taps this item.</summary>
        public void RaiseTap(object item) => Tap?.Invoke(this, new SwipeItemTapEventArgs(item));
    }

    public class CellStyle : BindableObject
    {
        public double HorizontalLineThickness { get; set; }
        public Color BackgroundColor { get; set; }
    }

    /// <summary>BindingContext of a cell's template content.</summary>
    public class CellData
    {
        public CellData(object item) => Item = item;

        public object Item { get; }
    }

    public class DataGridGestureEventArgs : EventArgs
    {
        public DataGridGestureEventArgs(object item) => Item = item;

        public object Item { get; }
    }

    public class SwipeItemTapEventArgs : EventArgs
    {
        public SwipeItemTapEventArgs(object item) => Item = item;

        public object Item { get; }
    }
}
