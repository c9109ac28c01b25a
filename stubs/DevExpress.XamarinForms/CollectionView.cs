// Stand-in for DevExpress.XamarinForms.CollectionView (not served by the package registry): only the members this app uses.
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace DevExpress.XamarinForms.CollectionView
{
    public class DXCollectionView : View
    {
        /// <summary>
        /// DXCollectionView only stores the values set on it and builds no items from ItemsSource
        /// and ItemTemplate, unlike DevExpress DXCollectionView, which shows one templated item for
        /// each element of ItemsSource.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(DXCollectionView), null);
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create("ItemTemplate", typeof(DataTemplate), typeof(DXCollectionView), null);
        public static readonly BindableProperty ItemSizeProperty = BindableProperty.Create("ItemSize", typeof(double), typeof(DXCollectionView), -1d);
        public static readonly BindableProperty ItemSpacingProperty = BindableProperty.Create("ItemSpacing", typeof(double), typeof(DXCollectionView), 0d);
        public static readonly BindableProperty AllowCascadeUpdateProperty = BindableProperty.Create("AllowCascadeUpdate", typeof(bool), typeof(DXCollectionView), true);
        public static readonly BindableProperty IsLoadMoreEnabledProperty = BindableProperty.Create("IsLoadMoreEnabled", typeof(bool), typeof(DXCollectionView), false);
        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create("IsPullToRefreshEnabled", typeof(bool), typeof(DXCollectionView), false);
        public static readonly BindableProperty ReduceSizeToContentProperty = BindableProperty.Create("ReduceSizeToContent", typeof(bool), typeof(DXCollectionView), false);
        public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create("SelectionMode", typeof(Xamarin.Forms.SelectionMode), typeof(DXCollectionView), Xamarin.Forms.SelectionMode.None);

        public object ItemsSource
        {
            get => GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }
    }

    public class SwipeContainer : View
    {
        public View ItemView { get; set; }
        public IList<SwipeItemBase> EndSwipeItems { get; } = new List<SwipeItemBase>();
    }

    public abstract class SwipeItemBase : BindableObject
    {
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create("BackgroundColor", typeof(Color), typeof(SwipeItemBase), Color.Default);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create("Command", typeof(ICommand), typeof(SwipeItemBase), null);
    }

    public class CustomSwipeItem : SwipeItemBase
    {
        public View View { get; set; }
    }
}
