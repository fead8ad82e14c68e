// Stand-in for Telerik UI for Xamarin, Input (Telerik.XamarinForms.Input, .Input.AutoComplete): RadButton, RadEntry,
// BorderStyle, RadAutoCompleteView (suggestions filtered by its Filter) and RadAutoComplete.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Telerik.XamarinForms.Input.AutoComplete;
using Xamarin.Forms;
using Xamarin.Forms.Host;

namespace Telerik.XamarinForms.Input.AutoComplete
{
    /// <summary>
    /// Only Suggest is defined in this stub; Telerik's SuggestMode also has Append and
    /// SuggestAppend.
    /// </summary>
    public enum SuggestMode { Suggest }
    public enum CompletionMode { StartsWith, Contains }

    public interface IAutoCompleteFilter
    {
        bool Filter(object item, string searchText, CompletionMode completionMode);
    }
}

namespace Telerik.XamarinForms.Input
{
    public class RadButton : Button
    {
        public static readonly BindableProperty BorderThicknessProperty = BindableProperty.Create(nameof(BorderThickness), typeof(Thickness), typeof(RadButton));
        public static readonly BindableProperty HorizontalContentAlignmentProperty = BindableProperty.Create(nameof(HorizontalContentAlignment),
            typeof(TextAlignment), typeof(RadButton), TextAlignment.Center);
        public static readonly BindableProperty VerticalContentAlignmentProperty = BindableProperty.Create(nameof(VerticalContentAlignment),
            typeof(TextAlignment), typeof(RadButton), TextAlignment.Center);
        public Thickness BorderThickness { get => (Thickness)GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }
        public TextAlignment HorizontalContentAlignment { get => (TextAlignment)GetValue(HorizontalContentAlignmentProperty); set => SetValue(HorizontalContentAlignmentProperty, value); }
        public TextAlignment VerticalContentAlignment { get => (TextAlignment)GetValue(VerticalContentAlignmentProperty); set => SetValue(VerticalContentAlignmentProperty, value); }
    }

    public class BorderStyle
    {
        public Color BorderColor { get; set; }
        public Thickness BorderThickness { get; set; }
    }

    // An Entry with a watermark and a border.
    public class RadEntry : Entry
    {
        public static readonly BindableProperty WatermarkTextColorProperty = BindableProperty.Create(nameof(WatermarkTextColor), typeof(Color), typeof(RadEntry));
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(RadEntry));
        public static readonly BindableProperty BorderStyleProperty = BindableProperty.Create(nameof(BorderStyle), typeof(BorderStyle), typeof(RadEntry));
        public string WatermarkText { get => Placeholder; set => Placeholder = value; }
        public Color WatermarkTextColor { get => (Color)GetValue(WatermarkTextColorProperty); set => SetValue(WatermarkTextColorProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public BorderStyle BorderStyle { get => (BorderStyle)GetValue(BorderStyleProperty); set => SetValue(BorderStyleProperty, value); }
    }

    // An Entry whose text filters ItemsSource into FilteredItems (by Filter, else by the TextSearchPath text and
    // CompletionMode); the matches are offered as suggestions while typing or after ShowSuggestions().
    public class RadAutoCompleteView : Entry, IHostChildren
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(RadAutoCompleteView),
            propertyChanged: (b, o, n) => ((RadAutoCompleteView)b).Refresh());
        public static readonly BindableProperty WatermarkTextColorProperty = BindableProperty.Create(nameof(WatermarkTextColor), typeof(Color), typeof(RadAutoCompleteView));
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(RadAutoCompleteView));
        public static readonly BindableProperty SuggestionViewBackgroundColorProperty = BindableProperty.Create(nameof(SuggestionViewBackgroundColor),
            typeof(Color), typeof(RadAutoCompleteView));
        public static readonly BindableProperty SuggestionItemTextColorProperty = BindableProperty.Create(nameof(SuggestionItemTextColor),
            typeof(Color), typeof(RadAutoCompleteView));
        public static readonly BindableProperty SuggestModeProperty = BindableProperty.Create(nameof(SuggestMode), typeof(SuggestMode), typeof(RadAutoCompleteView));
        public static readonly BindableProperty SuggestionViewHeightProperty = BindableProperty.Create(nameof(SuggestionViewHeight), typeof(double), typeof(RadAutoCompleteView));

        readonly ItemViews suggestionViews;
        IAutoCompleteFilter filter;
        List<object> filtered = new List<object>();
        bool open, choosing;

        public RadAutoCompleteView() { suggestionViews = new ItemViews(this); }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public string TextSearchPath { get; set; }
        public string Watermark { get => Placeholder; set => Placeholder = value; }
        public Color WatermarkTextColor { get => (Color)GetValue(WatermarkTextColorProperty); set => SetValue(WatermarkTextColorProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public DataTemplate SuggestionItemTemplate { get; set; }
        public Color SuggestionViewBackgroundColor { get => (Color)GetValue(SuggestionViewBackgroundColorProperty); set => SetValue(SuggestionViewBackgroundColorProperty, value); }
        public Color SuggestionItemTextColor { get => (Color)GetValue(SuggestionItemTextColorProperty); set => SetValue(SuggestionItemTextColorProperty, value); }
        public SuggestMode SuggestMode { get => (SuggestMode)GetValue(SuggestModeProperty); set => SetValue(SuggestModeProperty, value); }
        public double SuggestionViewHeight { get => (double)GetValue(SuggestionViewHeightProperty); set => SetValue(SuggestionViewHeightProperty, value); }
        public CompletionMode CompletionMode { get; set; }
        public IAutoCompleteFilter Filter { get => filter; set { filter = value; Refresh(); } }
        public IEnumerable FilteredItems => filtered;

        public void ShowSuggestions()
        {
            open = true;
            Refresh();
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName != TextProperty.PropertyName) return;
            if (!choosing) open = !string.IsNullOrEmpty(Text);
            Refresh();
        }

        void Refresh()
        {
            var l = new List<object>();
            string text = Text ?? "";
            if (ItemsSource != null)
                foreach (var item in ItemsSource)
                    if (filter != null ? filter.Filter(item, text, CompletionMode) : Matches(SearchText(item), text)) l.Add(item);
            filtered = l;
            OnPropertyChanged(nameof(FilteredItems));
        }

        bool Matches(string itemText, string text) => CompletionMode == CompletionMode.Contains
            ? itemText.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0
            : itemText.StartsWith(text, StringComparison.CurrentCultureIgnoreCase);

        string SearchText(object item)
        {
            if (item == null) return "";
            var p = string.IsNullOrEmpty(TextSearchPath) ? null : item.GetType().GetProperty(TextSearchPath, BindingFlags.Public | BindingFlags.Instance);
            return (p != null ? p.GetValue(item) : item)?.ToString() ?? "";
        }

        protected virtual bool ShowsSuggestions => true;

        internal List<object> OpenSuggestions() => open && ShowsSuggestions ? new List<object>(filtered) : new List<object>();

        internal bool IsSuggestion(Element e) => suggestionViews.Contains(e);

        internal void Choose(object item)
        {
            choosing = true;
            try { Text = SearchText(item); }
            finally { choosing = false; }
            open = false;
        }

        public IEnumerable<object> GetHostChildren()
        {
            var items = OpenSuggestions();
            return items.Count == 0 ? new object[0] : suggestionViews.All(items, SuggestionItemTemplate);
        }
    }

    public class RadAutoComplete : RadAutoCompleteView
    {
        public bool ShowSuggestionView { get; set; } = true;
        protected override bool ShowsSuggestions => ShowSuggestionView;
    }
}
