// Stand-in for Xamarin.Forms' views and layouts (VisualElement, View, StackLayout, Grid, AbsoluteLayout, FlexLayout,
// ScrollView, ContentView, ContentPresenter, templates, Label, Button, Switch, Picker, ListView, Image, ProgressBar,
// BoxView, WebView, ToolbarItem): an object model that holds state and raises events, without rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Input;
using Xamarin.Forms.Host;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>
    /// Models Xamarin.Forms views as bindable-property bags, with no rendering. Controls declare
    /// BindableProperty fields through P and wrap them in CLR properties. Parent links are set by
    /// Adopt and by element collections. Templates are built while ElementTemplate.Instantiating is
    /// set, which is how a ContentPresenter finds the control that owns its template. Interaction
    /// is driven by Send and Host methods (taps, focus, Done key, link navigation) rather than by a
    /// platform renderer, and nothing is measured or drawn.
    /// </summary>
    static class Bp
    {
        public static BindableProperty P<TOwner>(string name, Type type, object def = null, BindingPropertyChangedDelegate changed = null,
            BindingMode mode = BindingMode.OneWay)
            => BindableProperty.Create(name, type, typeof(TOwner), def, mode, propertyChanged: changed);

        public static void Adopt(BindableObject owner, object oldChild, object newChild)
        {
            if (oldChild is Element o && o.Parent == owner) o.Parent = null;
            if (newChild is Element n) n.Parent = (Element)owner;
        }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty BackgroundColorProperty = Bp.P<VisualElement>(nameof(BackgroundColor), typeof(Color));
        public static readonly BindableProperty HeightRequestProperty = Bp.P<VisualElement>(nameof(HeightRequest), typeof(double), -1d);
        public static readonly BindableProperty WidthRequestProperty = Bp.P<VisualElement>(nameof(WidthRequest), typeof(double), -1d);
        public static readonly BindableProperty MinimumHeightRequestProperty = Bp.P<VisualElement>(nameof(MinimumHeightRequest), typeof(double), -1d);
        public static readonly BindableProperty IsVisibleProperty = Bp.P<VisualElement>(nameof(IsVisible), typeof(bool), true);
        public static readonly BindableProperty IsEnabledProperty = Bp.P<VisualElement>(nameof(IsEnabled), typeof(bool), true);
        /// <summary>
        /// Any double is stored as given here, whereas Xamarin.Forms clamps Opacity to the range 0
        /// to 1 when it is set.
        /// </summary>
        public static readonly BindableProperty OpacityProperty = Bp.P<VisualElement>(nameof(Opacity), typeof(double), 1d);
        public static readonly BindableProperty ScaleProperty = Bp.P<VisualElement>(nameof(Scale), typeof(double), 1d);
        public static readonly BindableProperty StyleProperty = Bp.P<VisualElement>(nameof(Style), typeof(Style), null,
            (b, o, n) => { var v = (VisualElement)b; v.ApplyStyle((Style)n ?? v.implicitStyle); });

        ResourceDictionary resources;
        INavigation navigation;
        Style implicitStyle;
        readonly List<BindableProperty> styled = new List<BindableProperty>();

        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

        public ResourceDictionary Resources { get => resources ?? (resources = new ResourceDictionary()); set => resources = value; }
        internal bool HasResources => resources != null;

        public INavigation Navigation => navigation ?? (navigation = new NavigationProxy(this));

        public event EventHandler<FocusEventArgs> Focused;
        internal void SendFocused() => Focused?.Invoke(this, new FocusEventArgs(this, true));

        internal void ApplyImplicitStyle()
        {
            foreach (var rd in ResourceChain())
                if (rd.TryGetValue(GetType().FullName, out var o) && o is Style s)
                {
                    implicitStyle = s;
                    if (Style == null) ApplyStyle(s);
                    return;
                }
        }

        void ApplyStyle(Style s)
        {
            foreach (var p in styled) if (!IsSetLocally(p)) ClearValue(p);
            styled.Clear();
            if (s == null) return;
            foreach (var setter in s.Setters)
            {
                styled.Add(setter.Property);
                SetCore(setter.Property, setter.Value, How.Style);
            }
        }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty MarginProperty = Bp.P<View>(nameof(Margin), typeof(Thickness));
        public static readonly BindableProperty HorizontalOptionsProperty = Bp.P<View>(nameof(HorizontalOptions), typeof(LayoutOptions), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = Bp.P<View>(nameof(VerticalOptions), typeof(LayoutOptions), LayoutOptions.Fill);
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
    }

    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = Bp.P<Layout>(nameof(Padding), typeof(Thickness));
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
    }

    [ContentProperty(nameof(Children))]
    public abstract class Layout<T> : Layout where T : View
    {
        protected Layout() { Children = new ElementCollection<T>(this); }
        public IList<T> Children { get; }
    }

    public class StackLayout : Layout<View>
    {
        public static readonly BindableProperty OrientationProperty = Bp.P<StackLayout>(nameof(Orientation), typeof(StackOrientation));
        public static readonly BindableProperty SpacingProperty = Bp.P<StackLayout>(nameof(Spacing), typeof(double), 6d);
        public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    }

    public sealed class RowDefinition { public GridLength Height { get; set; } = GridLength.Star; }
    public sealed class ColumnDefinition { public GridLength Width { get; set; } = GridLength.Star; }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = Bp.P<Grid>("Row", typeof(int));
        public static readonly BindableProperty ColumnProperty = Bp.P<Grid>("Column", typeof(int));
        public static readonly BindableProperty RowSpanProperty = Bp.P<Grid>("RowSpan", typeof(int), 1);
        public static readonly BindableProperty ColumnSpanProperty = Bp.P<Grid>("ColumnSpan", typeof(int), 1);
        public static readonly BindableProperty RowSpacingProperty = Bp.P<Grid>(nameof(RowSpacing), typeof(double), 6d);
        public static readonly BindableProperty ColumnSpacingProperty = Bp.P<Grid>(nameof(ColumnSpacing), typeof(double), 6d);

        public IList<RowDefinition> RowDefinitions { get; set; } = new List<RowDefinition>();
        public IList<ColumnDefinition> ColumnDefinitions { get; set; } = new List<ColumnDefinition>();
        public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutBoundsProperty = Bp.P<AbsoluteLayout>("LayoutBounds", typeof(Rectangle), new Rectangle(0, 0, -1, -1));
        public static readonly BindableProperty LayoutFlagsProperty = Bp.P<AbsoluteLayout>("LayoutFlags", typeof(AbsoluteLayoutFlags));
    }

    public class FlexLayout : Layout<View>
    {
        public static readonly BindableProperty DirectionProperty = Bp.P<FlexLayout>(nameof(Direction), typeof(FlexDirection));
        public static readonly BindableProperty WrapProperty = Bp.P<FlexLayout>(nameof(Wrap), typeof(FlexWrap));
        public static readonly BindableProperty JustifyContentProperty = Bp.P<FlexLayout>(nameof(JustifyContent), typeof(FlexJustify));
        public FlexDirection Direction { get => (FlexDirection)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
        public FlexWrap Wrap { get => (FlexWrap)GetValue(WrapProperty); set => SetValue(WrapProperty, value); }
        public FlexJustify JustifyContent { get => (FlexJustify)GetValue(JustifyContentProperty); set => SetValue(JustifyContentProperty, value); }
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty ContentProperty = Bp.P<ScrollView>(nameof(Content), typeof(View), null, Bp.Adopt);
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    }

    public class TemplatedView : Layout
    {
        public static readonly BindableProperty ControlTemplateProperty = Bp.P<TemplatedView>(nameof(ControlTemplate), typeof(ControlTemplate), null,
            (b, o, n) => { var t = (TemplatedView)b; t.TemplateRoot = ElementTemplate.Apply(t, t.TemplateRoot, (ControlTemplate)n); });
        public ControlTemplate ControlTemplate { get => (ControlTemplate)GetValue(ControlTemplateProperty); set => SetValue(ControlTemplateProperty, value); }
        internal View TemplateRoot;
    }

    [ContentProperty(nameof(Content))]
    public class ContentView : TemplatedView
    {
        public static readonly BindableProperty ContentProperty = Bp.P<ContentView>(nameof(Content), typeof(View), null, Bp.Adopt);
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (TemplateRoot != null) SetInheritedBindingContext(Content, BindingContext);
        }
    }

    /// <summary>Shows the Content of the element whose ControlTemplate holds it.</summary>
    [ContentProperty(nameof(Content))]
    public class ContentPresenter : Layout
    {
        public static readonly BindableProperty ContentProperty = Bp.P<ContentPresenter>(nameof(Content), typeof(View), null, (b, o, n) =>
        {
            var p = (ContentPresenter)b;
            Bp.Adopt(p, o, n);
            if (p.owner != null) SetInheritedBindingContext((View)n, p.owner.BindingContext);
        });

        readonly Element owner = ElementTemplate.Instantiating;

        public ContentPresenter() { SetBinding(ContentProperty, new TemplateBinding("Content")); }
        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
    }

    public abstract class ElementTemplate : IDataTemplate
    {
        [ThreadStatic] internal static Element Instantiating;

        internal ElementTemplate() { }
        internal ElementTemplate(Type type) { LoadTemplate = () => Activator.CreateInstance(type); }
        internal Func<object> LoadTemplate { get; set; }
        Func<object> IDataTemplate.LoadTemplate { get => LoadTemplate; set => LoadTemplate = value; }

        public object CreateContent()
        {
            if (LoadTemplate == null) throw new InvalidOperationException("The template has no LoadTemplate.");
            if (!(this is DataTemplate)) return LoadTemplate();
            var saved = Instantiating; // TemplateBindings inside a data template do not belong to an enclosing control template
            Instantiating = null;
            try { return LoadTemplate(); }
            finally { Instantiating = saved; }
        }

        internal static View Apply(Element owner, View oldRoot, ControlTemplate template)
        {
            if (oldRoot != null) oldRoot.Parent = null;
            if (template == null) return null;
            var saved = Instantiating;
            Instantiating = owner;
            View root;
            try { root = (View)template.CreateContent(); }
            finally { Instantiating = saved; }
            root.TemplatedParent = owner;
            root.Parent = owner;
            return root;
        }
    }

    public class DataTemplate : ElementTemplate
    {
        public DataTemplate() { }
        public DataTemplate(Type type) : base(type) { }
        public DataTemplate(Func<object> loadTemplate) { LoadTemplate = loadTemplate; }
    }

    public class ControlTemplate : ElementTemplate
    {
        public ControlTemplate() { }
        public ControlTemplate(Type type) : base(type) { }
    }

    [ContentProperty(nameof(Text))]
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = Bp.P<Label>(nameof(Text), typeof(string));
        public static readonly BindableProperty TextColorProperty = Bp.P<Label>(nameof(TextColor), typeof(Color));
        public static readonly BindableProperty FontSizeProperty = Bp.P<Label>(nameof(FontSize), typeof(double), 14d);
        public static readonly BindableProperty FontAttributesProperty = Bp.P<Label>(nameof(FontAttributes), typeof(FontAttributes));
        public static readonly BindableProperty FontFamilyProperty = Bp.P<Label>(nameof(FontFamily), typeof(string));
        public static readonly BindableProperty HorizontalTextAlignmentProperty = Bp.P<Label>(nameof(HorizontalTextAlignment), typeof(TextAlignment));
        public static readonly BindableProperty VerticalTextAlignmentProperty = Bp.P<Label>(nameof(VerticalTextAlignment), typeof(TextAlignment));
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }
        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = Bp.P<Button>(nameof(Text), typeof(string));
        public static readonly BindableProperty TextColorProperty = Bp.P<Button>(nameof(TextColor), typeof(Color));
        public static readonly BindableProperty FontSizeProperty = Bp.P<Button>(nameof(FontSize), typeof(double), 14d);
        public static readonly BindableProperty FontAttributesProperty = Bp.P<Button>(nameof(FontAttributes), typeof(FontAttributes));
        public static readonly BindableProperty CommandProperty = Bp.P<Button>(nameof(Command), typeof(ICommand));
        public static readonly BindableProperty CommandParameterProperty = Bp.P<Button>(nameof(CommandParameter), typeof(object));
        public static readonly BindableProperty ImageProperty = Bp.P<Button>(nameof(Image), typeof(FileImageSource));
        public static readonly BindableProperty CornerRadiusProperty = Bp.P<Button>(nameof(CornerRadius), typeof(int), -1);
        public static readonly BindableProperty BorderRadiusProperty = Bp.P<Button>(nameof(BorderRadius), typeof(int), -1);
        public static readonly BindableProperty PaddingProperty = Bp.P<Button>(nameof(Padding), typeof(Thickness));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        [Obsolete] public FileImageSource Image { get => (FileImageSource)GetValue(ImageProperty); set => SetValue(ImageProperty, value); }
        public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        [Obsolete] public int BorderRadius { get => (int)GetValue(BorderRadiusProperty); set => SetValue(BorderRadiusProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

        public event EventHandler Clicked;

        /// <summary>A tap: runs the Command (when it can execute) and raises Clicked, as the platform button does.</summary>
        public void SendClicked()
        {
            if (!IsEnabled) return;
            var c = Command;
            var p = CommandParameter;
            if (c != null && !c.CanExecute(p)) return;
            c?.Execute(p);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Base of the Telerik entries (stubs/Controls): text typed on the phone, TextChanged, Completed.</summary>
    public class Entry : View
    {
        public static readonly BindableProperty TextProperty = Bp.P<Entry>(nameof(Text), typeof(string), null,
            (b, o, n) => ((Entry)b).TextChanged?.Invoke(b, new TextChangedEventArgs((string)o, (string)n)), BindingMode.TwoWay);
        public static readonly BindableProperty PlaceholderProperty = Bp.P<Entry>(nameof(Placeholder), typeof(string));
        public static readonly BindableProperty TextColorProperty = Bp.P<Entry>(nameof(TextColor), typeof(Color));
        public static readonly BindableProperty FontSizeProperty = Bp.P<Entry>(nameof(FontSize), typeof(double), 14d);
        public static readonly BindableProperty FontAttributesProperty = Bp.P<Entry>(nameof(FontAttributes), typeof(FontAttributes));
        public static readonly BindableProperty KeyboardProperty = Bp.P<Entry>(nameof(Keyboard), typeof(Keyboard), Keyboard.Default);
        public static readonly BindableProperty IsPasswordProperty = Bp.P<Entry>(nameof(IsPassword), typeof(bool));
        public static readonly BindableProperty CursorPositionProperty = Bp.P<Entry>(nameof(CursorPosition), typeof(int));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }
        public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
        public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }
        public int CursorPosition { get => (int)GetValue(CursorPositionProperty); set => SetValue(CursorPositionProperty, value); }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler Completed;

        /// <summary>The user pressed the keyboard's Done key.</summary>
        public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = Bp.P<Switch>(nameof(IsToggled), typeof(bool), false, null, BindingMode.TwoWay);
        /// <summary>
        /// Changing IsToggled raises no Toggled event in this stub, whereas the Xamarin.Forms
        /// Switch raises Toggled with the new value.
        /// </summary>
        public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
    }

    public class Picker : View
    {
        public static readonly BindableProperty TextColorProperty = Bp.P<Picker>(nameof(TextColor), typeof(Color));
        public static readonly BindableProperty ItemsSourceProperty = Bp.P<Picker>(nameof(ItemsSource), typeof(IList), null, (b, o, n) => ((Picker)b).ResetItems());
        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(Picker), -1,
            BindingMode.TwoWay, propertyChanged: (b, o, n) => ((Picker)b).IndexChanged((int)n),
            coerceValue: (b, v) => Math.Max(-1, Math.Min((int)v, ((Picker)b).Items.Count - 1)));
        public static readonly BindableProperty SelectedItemProperty = Bp.P<Picker>(nameof(SelectedItem), typeof(object), null,
            (b, o, n) => { var p = (Picker)b; p.SelectedIndex = p.ItemsSource != null ? p.ItemsSource.IndexOf(n) : p.Items.IndexOf(n as string); },
            BindingMode.TwoWay);

        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public IList ItemsSource { get => (IList)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public IList<string> Items { get; } = new List<string>();

        public event EventHandler SelectedIndexChanged;

        void ResetItems()
        {
            Items.Clear();
            if (ItemsSource != null) foreach (var i in ItemsSource) Items.Add(i?.ToString() ?? "");
            int clamped = Math.Max(-1, Math.Min(SelectedIndex, Items.Count - 1));
            if (clamped != SelectedIndex) SelectedIndex = clamped;
            else UpdateItem(clamped);
        }

        void IndexChanged(int index)
        {
            UpdateItem(index);
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        void UpdateItem(int index)
            => SelectedItem = index < 0 ? null : ItemsSource != null ? ItemsSource[index] : Items[index];
    }

    public class Cell : Element { }

    [ContentProperty(nameof(View))]
    public class ViewCell : Cell
    {
        View view;
        public View View { get => view; set { Bp.Adopt(this, view, value); view = value; } }
    }

    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = Bp.P<ListView>(nameof(ItemsSource), typeof(IEnumerable), null, (b, o, n) =>
        {
            var l = (ListView)b;
            if (o is INotifyCollectionChanged oc) oc.CollectionChanged -= l.CollectionChanged;
            if (n is INotifyCollectionChanged nc) nc.CollectionChanged += l.CollectionChanged;
            l.Realize();
        });
        public static readonly BindableProperty ItemTemplateProperty = Bp.P<ListView>(nameof(ItemTemplate), typeof(DataTemplate), null, (b, o, n) => ((ListView)b).Realize());
        public static readonly BindableProperty SelectedItemProperty = Bp.P<ListView>(nameof(SelectedItem), typeof(object), null,
            (b, o, n) => ((ListView)b).ItemSelected?.Invoke(b, new SelectedItemChangedEventArgs(n)), BindingMode.OneWayToSource);
        public static readonly BindableProperty RowHeightProperty = Bp.P<ListView>(nameof(RowHeight), typeof(int), -1);
        public static readonly BindableProperty HasUnevenRowsProperty = Bp.P<ListView>(nameof(HasUnevenRows), typeof(bool));

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        /// <summary>
        /// This does nothing in the stub, whereas Xamarin.Forms asks the platform list to scroll
        /// the given item to the requested position.
        /// </summary>
        public void ScrollTo(object item, ScrollToPosition position, bool animated) { }

        /// <summary>One entry per item: the Cell made from ItemTemplate (BindingContext = item), or the item's text without a template.</summary>
        internal List<object> Cells = new List<object>();
        internal List<object> Items = new List<object>();

        void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (FormsHost.IsMainThread?.Invoke() ?? true) Realize();
            else Device.BeginInvokeOnMainThread(Realize);
        }

        /// <summary>
        /// Every item gets its cell up front on each call, whereas Xamarin.Forms creates cells as
        /// the platform list asks for rows.
        /// </summary>
        void Realize()
        {
            foreach (var c in Cells) if (c is Cell cell && cell.Parent == this) cell.Parent = null;
            var items = new List<object>();
            var cells = new List<object>();
            for (int tries = 0; ItemsSource != null; tries++)
                try { items.Clear(); foreach (var i in ItemsSource) items.Add(i); break; }
                catch (InvalidOperationException) when (tries < 5) { } // changed by another thread meanwhile
            var template = ItemTemplate;
            foreach (var item in items)
            {
                if (template == null) { cells.Add(item?.ToString()); continue; }
                var content = template.CreateContent();
                var cell = content as Cell ?? new ViewCell { View = (View)content };
                cell.BindingContext = item;
                cell.Parent = this;
                cells.Add(cell);
            }
            Items = items;
            Cells = cells;
        }

        internal void HostTap(object item)
        {
            SelectedItem = item;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item));
        }
    }

    public abstract class ImageSource
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        /// <summary>
        /// Every string becomes a file source here, whereas Xamarin.Forms turns an absolute URI
        /// whose scheme is not file into a UriImageSource.
        /// </summary>
        public static implicit operator ImageSource(string source) => FromFile(source);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }
        public static implicit operator FileImageSource(string file) => new FileImageSource { File = file };
        public override string ToString() => File;
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = Bp.P<Image>(nameof(Source), typeof(ImageSource));
        public static readonly BindableProperty AspectProperty = Bp.P<Image>(nameof(Aspect), typeof(Aspect));
        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public Aspect Aspect { get => (Aspect)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }
    }

    public class ProgressBar : View
    {
        /// <summary>
        /// Any double is kept as given, whereas Xamarin.Forms clamps Progress to the range 0 to 1.
        /// </summary>
        public static readonly BindableProperty ProgressProperty = Bp.P<ProgressBar>(nameof(Progress), typeof(double));
        public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    }

    public class BoxView : View { }

    public class ActivityIndicator : View
    {
        public static readonly BindableProperty IsRunningProperty = Bp.P<ActivityIndicator>(nameof(IsRunning), typeof(bool));
        public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
    }

    public abstract class WebViewSource { }
    public class UrlWebViewSource : WebViewSource { public string Url { get; set; } public override string ToString() => Url; }
    public class HtmlWebViewSource : WebViewSource { public string Html { get; set; } public string BaseUrl { get; set; } }

    public enum WebNavigationEvent { Back = 1, Forward, NewPage, Refresh }

    public class WebNavigationEventArgs : EventArgs
    {
        protected WebNavigationEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url)
        { NavigationEvent = navigationEvent; Source = source; Url = url; }
        public WebNavigationEvent NavigationEvent { get; }
        public WebViewSource Source { get; }
        public string Url { get; }
    }

    public class WebNavigatingEventArgs : WebNavigationEventArgs
    {
        public WebNavigatingEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url) : base(navigationEvent, source, url) { }
        public bool Cancel { get; set; }
    }

    public class WebView : View, IElementConfiguration<WebView>
    {
        public static readonly BindableProperty SourceProperty = Bp.P<WebView>(nameof(Source), typeof(WebViewSource));
        public WebViewSource Source { get => (WebViewSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

        public event EventHandler<WebNavigatingEventArgs> Navigating;

        /// <summary>The page is about to load args.Url (a tapped link, a script's location change); handlers may cancel.</summary>
        public void SendNavigating(WebNavigatingEventArgs args) => Navigating?.Invoke(this, args);

        public IPlatformElementConfiguration<T, WebView> On<T>() where T : IConfigPlatform => new PlatformConfig<T, WebView>(this);
    }

    public class ToolbarItem : Element
    {
        public static readonly BindableProperty TextProperty = Bp.P<ToolbarItem>(nameof(Text), typeof(string));
        public static readonly BindableProperty IconProperty = Bp.P<ToolbarItem>(nameof(Icon), typeof(FileImageSource));
        public static readonly BindableProperty CommandProperty = Bp.P<ToolbarItem>(nameof(Command), typeof(ICommand));
        public static readonly BindableProperty CommandParameterProperty = Bp.P<ToolbarItem>(nameof(CommandParameter), typeof(object));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        [Obsolete] public FileImageSource Icon { get => (FileImageSource)GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public ToolbarItemOrder Order { get; set; }
        public int Priority { get; set; }
        [Obsolete] public string Name { get; set; }

        public event EventHandler Clicked;

        internal void HostActivate()
        {
            var c = Command;
            if (c != null && c.CanExecute(CommandParameter)) c.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
