// Stand-in hook (no real library has it): how the stand-in phone works the third-party controls of this project
// (Telerik, CarouselView, Lottie stand-ins), beside Xamarin.Forms.Host. The app never imports Telerik.XamarinForms.Host.
using System.Collections;
using System.Collections.Generic;
using Telerik.XamarinForms.Input;
using Telerik.XamarinForms.Primitives;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Host
{
    public static class ControlsHost
    {
        // A tap on element (or on something inside it): a tab header selects its tab, a suggestion of an autocomplete
        // is chosen. False when no such control holds the element.
        public static bool Tap(object element)
        {
            for (var e = element as Element; e != null; e = e.Parent)
            {
                if (e is TabViewHeaderItem h && h.Parent is TabViewItem item && item.Parent is RadTabView tabs)
                {
                    tabs.SelectedItem = item;
                    return true;
                }
                if (e.Parent is RadAutoCompleteView auto && auto.IsSuggestion(e))
                {
                    auto.Choose(e.BindingContext);
                    return true;
                }
            }
            return false;
        }

        // The items the open suggestion list shows (empty when it is closed).
        public static IReadOnlyList<object> Suggestions(RadAutoCompleteView view) => view.OpenSuggestions();

        // Choosing a suggestion: its text goes into the view and the list closes.
        public static void ChooseSuggestion(RadAutoCompleteView view, object item) => view.Choose(item);
    }
}

namespace Telerik.XamarinForms
{
    // Views made from a DataTemplate for items, kept per item while the item stays in the source.
    sealed class ItemViews
    {
        readonly Element owner;
        readonly Dictionary<object, Element> views = new Dictionary<object, Element>();
        DataTemplate template;

        public ItemViews(Element owner) { this.owner = owner; }

        public bool Contains(Element e) => views.ContainsValue(e);

        // The item's view; without a template, the item's text.
        public object Get(object item, DataTemplate t)
        {
            if (t != template)
            {
                Prune(null);
                template = t;
            }
            if (t == null || item == null) return item?.ToString();
            if (!views.TryGetValue(item, out var e))
            {
                e = (Element)t.CreateContent();
                e.BindingContext = item;
                e.Parent = owner;
                views[item] = e;
            }
            return e;
        }

        public List<object> All(IEnumerable items, DataTemplate t)
        {
            var list = new List<object>();
            if (items != null) foreach (var i in items) list.Add(Get(i, t));
            Prune(items);
            return list;
        }

        // Forgets the views of items no longer in items.
        public void Prune(IEnumerable items)
        {
            var alive = new HashSet<object>();
            if (items != null) foreach (var i in items) if (i != null) alive.Add(i);
            foreach (var k in new List<object>(views.Keys))
                if (!alive.Contains(k))
                {
                    views[k].Parent = null;
                    views.Remove(k);
                }
        }
    }
}
