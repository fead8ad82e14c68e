// Stand-in for Telerik UI for Xamarin, DataControls (Telerik.XamarinForms.DataControls, .DataControls.ListView):
// RadListView making a cell from ItemTemplate for each item of ItemsSource.
using System.Collections;
using System.Collections.Generic;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Host;

namespace Telerik.XamarinForms.DataControls.ListView
{
    public enum SelectionMode { None }

    public abstract class ListViewLayoutBase { }

    public class ListViewLinearLayout : ListViewLayoutBase
    {
        public double ItemLength { get; set; }
    }

    public class ListViewTemplateCell : ViewCell { }
}

namespace Telerik.XamarinForms.DataControls
{
    public class RadListView : View, IHostChildren
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadListView));

        readonly ItemViews cells;

        public RadListView() { cells = new ItemViews(this); }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get; set; }
        public ListViewLayoutBase LayoutDefinition { get; set; }
        public bool IsItemSwipeEnabled { get; set; }
        public SelectionMode SelectionMode { get; set; }

        // One cell per item (the phone walks the cell's View); the rows are made when shown.
        public IEnumerable<object> GetHostChildren() => cells.All(ItemsSource, ItemTemplate);
    }
}
