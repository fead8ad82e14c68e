// Stand-in for Telerik UI for Xamarin, Primitives (Telerik.XamarinForms.Primitives, .Primitives.SideDrawer):
// RadBusyIndicator, RadBorder, RadTabView with its items and headers, RadSideDrawer.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Telerik.XamarinForms.Primitives.SideDrawer;
using Xamarin.Forms;
using Xamarin.Forms.Host;

namespace Telerik.XamarinForms.Primitives.SideDrawer
{
    /// <summary>
    /// Only Bottom is defined in this stub; Telerik's SideDrawerLocation also has Left, Top and
    /// Right.
    /// </summary>
    public enum SideDrawerLocation { Bottom }
}

namespace Telerik.XamarinForms.Primitives
{
    /// <summary>
    /// Only Animation5 and Animation6 exist in this stub; Telerik's busy indicator AnimationType
    /// runs from Animation1 to Animation10.
    /// </summary>
    public enum AnimationType { Animation5 = 5, Animation6 }

    [ContentProperty("Content")]
    public class RadBusyIndicator : ContentView
    {
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator));
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
        public AnimationType AnimationType { get; set; } = AnimationType.Animation5;
        public Color AnimationContentColor { get; set; }
    }

    [ContentProperty("Content")]
    public class RadBorder : ContentView
    {
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(RadBorder));
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(Thickness), typeof(RadBorder));
        public static readonly BindableProperty BorderThicknessProperty = BindableProperty.Create(nameof(BorderThickness), typeof(Thickness), typeof(RadBorder));
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public Thickness CornerRadius { get => (Thickness)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public Thickness BorderThickness { get => (Thickness)GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }
    }

    public enum TabViewHeaderPosition { Top, Bottom }

    public class TabViewHeader : View
    {
        public double ItemSpacing { get; set; }
    }

    // A tab's header; its ControlTemplate binds to Text and IsSelected.
    public class TabViewHeaderItem : ContentView
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TabViewHeaderItem));
        public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(TabViewHeaderItem));
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
    }

    public class TabViewItem : Element
    {
        TabViewHeaderItem header;
        View content;

        public TabViewHeaderItem Header { get => header; set => header = Adopt(header, value); }
        public View Content { get => content; set => content = Adopt(content, value); }

        T Adopt<T>(T old, T value) where T : Element
        {
            if (old != null && old.Parent == this) old.Parent = null;
            if (value != null) value.Parent = this;
            if (value is TabViewHeaderItem h) h.IsSelected = Parent is RadTabView t && t.SelectedItem == this;
            return value;
        }
    }

    // Shows the headers of its Items and the content of the selected one (the first, until another is chosen).
    public class RadTabView : View, IHostChildren
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(RadTabView),
            null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((RadTabView)b).MarkSelected());

        readonly ObservableCollection<TabViewItem> items = new ObservableCollection<TabViewItem>();

        public RadTabView()
        {
            items.CollectionChanged += ItemsChanged;
        }

        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public IList<TabViewItem> Items => items;
        public TabViewHeader Header { get; set; }
        public TabViewHeaderPosition HeaderPosition { get; set; }

        void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null) foreach (TabViewItem i in e.OldItems) if (i.Parent == this) i.Parent = null;
            if (e.NewItems != null) foreach (TabViewItem i in e.NewItems) i.Parent = this;
            if (SelectedItem == null || !items.Contains(SelectedItem as TabViewItem))
                SelectedItem = items.Count > 0 ? items[0] : null;
            MarkSelected();
        }

        void MarkSelected()
        {
            foreach (var i in items)
                if (i.Header != null) i.Header.IsSelected = i == SelectedItem;
        }

        public IEnumerable<object> GetHostChildren()
        {
            var l = new List<object>();
            foreach (var i in items) if (i.Header != null) l.Add(i.Header);
            if (SelectedItem is TabViewItem sel && sel.Content != null)
                l.Insert(HeaderPosition == TabViewHeaderPosition.Bottom ? 0 : l.Count, sel.Content);
            return l;
        }
    }

    // Main content, with the drawer's content shown over it while IsOpen.
    public class RadSideDrawer : View, IHostChildren
    {
        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(RadSideDrawer));

        View main, drawer;

        public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
        public double DrawerLength { get; set; }
        public SideDrawerLocation DrawerLocation { get; set; }
        public View MainContent { get => main; set => main = Adopt(main, value); }
        public View DrawerContent { get => drawer; set => drawer = Adopt(drawer, value); }

        View Adopt(View old, View value)
        {
            if (old != null && old.Parent == this) old.Parent = null;
            if (value != null) value.Parent = this;
            return value;
        }

        public IEnumerable<object> GetHostChildren()
        {
            var l = new List<object>();
            if (main != null) l.Add(main);
            if (IsOpen && drawer != null) l.Add(drawer);
            return l;
        }
    }
}
