// Stand-in for DevExpress.Data and the small DevExpress.XamarinForms namespaces (not served by the package registry):
// only the members this app uses, plus the namespaces the app imports without using anything from them.

namespace DevExpress.Data
{
    /// <summary>Sort direction of a grid column (GridColumn.SortOrder).</summary>
    public enum ColumnSortOrder { None, Ascending, Descending }
}

namespace DevExpress.XamarinForms.Grid
{
    /// <summary>DataGridView.AutoGenerateColumnsMode.</summary>
    public enum AutoGenerateColumnsMode { Auto, None, AddNew }

    /// <summary>DataGridView.SortMode: how many columns the user may sort by.</summary>
    public enum GridSortMode { None, Single, Multiple }

    /// <summary>GridColumn.SortMode: what a column sorts by.</summary>
    public enum ColumnSortMode { Default, Value, DisplayText }

    /// <summary>DataGridView.TotalSummaryVisibility.</summary>
    public enum GridElementVisibility { Auto, Always, Never }
}

namespace DevExpress.XamarinForms.Core
{
    /// <summary>Reads a row's field (public property) by name; null when the row or property is missing.</summary>
    internal static class FieldValue
    {
        public static object Get(object row, string fieldName) =>
            row?.GetType().GetProperty(fieldName)?.GetValue(row);
    }
}

namespace DevExpress.XamarinForms.DataForm
{
    // The app imports this namespace (EditOrder.Changes.xaml.cs) but uses nothing from it.
    internal static class DataFormNamespace { }
}
