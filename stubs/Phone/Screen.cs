// Stand-in for the handset's display: reads the app's visual tree (through Xamarin.Forms.Host) and writes what the
// user sees as text, numbering what can be read or touched. Built on the UI thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using CarouselView.FormsPlugin.Abstractions;
using Telerik.XamarinForms.Host;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Host;

namespace Handset
{
    /// <summary>A numbered thing on the screen: an element, a toolbar item, or a list row (List + Item).</summary>
    public sealed class Target
    {
        public int Number { get; internal set; }
        public object Element { get; internal set; }
        public ListView List { get; internal set; }
        public object Item { get; internal set; }
        public string Text { get; internal set; }
        /// <summary>An entry's watermark.</summary>
        public string Name { get; internal set; }
        public string Line { get; internal set; }
    }

    sealed class Display
    {
        public readonly List<Target> Targets = new List<Target>();
        readonly StringBuilder sb = new StringBuilder();
        public string Text => sb.ToString();

        public static Display Read()
        {
            var s = new Display();
            Page page = FormsHost.CurrentPage;
            if (page == null)
            {
                s.sb.AppendLine("(home screen)");
                return s;
            }
            s.sb.AppendLine($"=== {page.GetType().Name}{(string.IsNullOrWhiteSpace(page.Title) ? "" : ": " + page.Title)} ===");
            foreach (var t in page.ToolbarItems)
                s.Add(t, t.Text, "toolbar [" + t.Text + "]");
            s.Walk(page, true);
            return s;
        }

        void Add(object element, string text, string line, ListView list = null, object item = null, string name = null)
        {
            var t = new Target { Number = Targets.Count + 1, Element = element, Text = text, List = list, Item = item, Name = name };
            t.Line = $"[{t.Number}] " + line.Replace("\n", "\n     ");
            Targets.Add(t);
            sb.AppendLine(t.Line);
        }

        void Walk(object e, bool root = false)
        {
            if (e is VisualElement v && !v.IsVisible)
                return;
            if (!root && Render(e))
                return;
            foreach (var child in FormsHost.Children(e))
                Walk(child);
        }

        // One line for the element; true when its children are covered by it.
        bool Render(object e)
        {
            switch (e)
            {
                case Button b:
                    Add(b, b.Text, $"[ {b.Text} ]" + (b.IsEnabled ? "" : " (disabled)"));
                    return true;
                case Label l:
                    if (!string.IsNullOrWhiteSpace(l.Text)) Add(l, l.Text, l.Text.Trim());
                    return true;
                case Picker p:
                    var items = PickerItems(p);
                    string chosen = p.SelectedIndex >= 0 && p.SelectedIndex < items.Count ? items[p.SelectedIndex] : "-";
                    Add(p, chosen, $"Picker: {chosen}  <{string.Join(" | ", items)}>" + (p.IsEnabled ? "" : " (disabled)"));
                    return true;
                case Switch sw:
                    Add(sw, null, "Switch: " + (sw.IsToggled ? "on" : "off"));
                    return true;
                case ProgressBar pb:
                    sb.AppendLine($"    progress {pb.Progress:P0}");
                    return true;
                case ActivityIndicator ai:
                    if (ai.IsRunning) sb.AppendLine("    (busy)");
                    return true;
                case WebView w:
                    Add(w, Address(w), "Web: " + Address(w));
                    return true;
                case ListView list:
                    foreach (var cell in FormsHost.Children(list))
                    {
                        var texts = new List<string>();
                        Texts(cell, texts);
                        string row = string.Join(" | ", texts), colour = RowColour(cell);
                        Add(list, row, "Row: " + row + (colour == null ? "" : "  (" + colour + ")"), list, (cell as BindableObject)?.BindingContext);
                    }
                    return true;
            }
            if (e is CarouselViewControl c)
                sb.AppendLine($"    page {c.Position + 1} of {c.ItemsSource?.Cast<object>().Count() ?? 0}");
            var type = e.GetType();
            string watermark = Prop<string>(e, "WatermarkText") ?? Prop<string>(e, "Watermark");
            var textProp = type.GetProperties().FirstOrDefault(p => p.Name == "Text" && p.PropertyType == typeof(string));
            if (textProp != null && (watermark != null || e is Entry || type.Name.EndsWith("Entry") || type.Name.EndsWith("Editor")))
            {
                string value = (string)textProp.GetValue(e) ?? "";
                if (Prop<bool>(e, "IsPassword")) value = new string('*', value.Length);
                Add(e, value, $"Entry{Named(watermark)}: {value}" + ((e as VisualElement)?.IsEnabled == false ? " (disabled)" : ""), name: watermark);
                if (e is RadAutoCompleteView auto)
                    foreach (var item in ControlsHost.Suggestions(auto))
                    {
                        string text = item?.GetType().GetProperty(auto.TextSearchPath ?? "")?.GetValue(item)?.ToString() ?? item?.ToString();
                        Add(auto, text, "  suggestion: " + text, item: item);
                    }
                return true;
            }
            if (Prop<bool>(e, "IsBusy"))
                sb.AppendLine("    (busy)");
            if (textProp != null)
            {
                string text = (string)textProp.GetValue(e);
                if (!string.IsNullOrWhiteSpace(text)) Add(e, text, $"<{text}>" + (Prop<bool>(e, "IsSelected") ? " (selected)" : ""));
                return true;
            }
            return false;
        }

        static string Named(string name) => string.IsNullOrWhiteSpace(name) ? "" : " " + name;

        // Texts of a list row, in order.
        static void Texts(object e, List<string> texts)
        {
            if (e is VisualElement v && !v.IsVisible) return;
            string text = e is Label l ? l.Text : e is Button b ? b.Text : null;
            if (!string.IsNullOrWhiteSpace(text)) texts.Add(text.Trim());
            else foreach (var c in FormsHost.Children(e)) Texts(c, texts);
        }

        internal static CarouselViewControl Carousel(object e) =>
            e as CarouselViewControl ?? FormsHost.Children(e).Select(Carousel).FirstOrDefault(c => c != null);

        // A list row's background: the first coloured element in it, as #RRGGBB.
        static string RowColour(object e)
        {
            if (e is VisualElement v && v.BackgroundColor.A > 0)
                return v.BackgroundColor.ToString().Remove(1, 2);
            return FormsHost.Children(e).Select(RowColour).FirstOrDefault(c => c != null);
        }

        internal static List<string> PickerItems(Picker p)
        {
            if (p.ItemsSource != null)
                return p.ItemsSource.Cast<object>().Select(o => o?.ToString() ?? "").ToList();
            return p.Items.ToList();
        }

        internal static string Address(WebView w)
        {
            string uri = Prop<string>(w, "Uri"); // HybridWebView's page
            switch (w.Source)
            {
                case UrlWebViewSource u: return u.Url;
                case null when !string.IsNullOrEmpty(uri): return uri;
                case HtmlWebViewSource h:
                    string text = Regex.Replace(Regex.Replace(h.Html ?? "", @"<(style|script)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", "");
                    return "(page) " + System.Net.WebUtility.HtmlDecode(text).Trim();
                default: return "(blank)";
            }
        }

        internal static T Prop<T>(object o, string name)
        {
            var p = o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.Name == name && x.PropertyType == typeof(T));
            return p == null ? default : (T)p.GetValue(o);
        }
    }
}
