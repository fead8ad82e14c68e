// Stand-in for Xamarin.Forms' value types, enums, styles, resources and services (Color, Thickness, LayoutOptions,
// Style/Setter, ResourceDictionary, OnPlatform, Device, DependencyService, MessagingCenter, Command), written from
// what the TelriLor app and its XAML use. Device runs on the phone's UI thread and timers (Xamarin.Forms.Host).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms.Host;

namespace Xamarin.Forms
{
    public struct Color
    {
        public Color(double r, double g, double b, double a) { R = Clamp(r); G = Clamp(g); B = Clamp(b); A = Clamp(a); }
        public Color(double r, double g, double b) : this(r, g, b, 1) { }
        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        public static readonly Color White = new Color(1, 1, 1);
        public static readonly Color Black = new Color(0, 0, 0);
        public static readonly Color Transparent = new Color(1, 1, 1, 0);

        public static Color FromHex(string hex)
        {
            var h = hex.Trim().TrimStart('#');
            if (h.Length == 3 || h.Length == 4) h = string.Concat(Array.ConvertAll(h.ToCharArray(), c => new string(c, 2)));
            if (h.Length == 6) h = "FF" + h;
            // A length other than 3, 4, 6 or 8 digits gives default(Color), with all four channels
            // zero. Xamarin.Forms returns Color.Default for malformed hex instead.
            if (h.Length != 8) return default;
            uint v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0, (v >> 24) / 255.0);
        }

        internal static Color Parse(string s)
        {
            if (s.StartsWith("#")) return FromHex(s);
            var c = System.Drawing.Color.FromName(s);
            // Only #hex strings and System.Drawing colour names are read here. Xamarin.Forms'
            // ColorTypeConverter also accepts rgb(), rgba(), hsl() and hsla() forms, and those
            // throw FormatException in this stub.
            if (!c.IsKnownColor) throw new FormatException($"Cannot convert \"{s}\" into Xamarin.Forms.Color");
            return c;
        }

        public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object obj) => obj is Color c && c == this;
        public override int GetHashCode() => (R, G, B, A).GetHashCode();

        public static implicit operator Color(System.Drawing.Color c) => new Color(c.R / 255.0, c.G / 255.0, c.B / 255.0, c.A / 255.0);

        public Color AddLuminosity(double delta)
        {
            double max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B)), l = (max + min) / 2, h = 0, s = 0, d = max - min;
            if (d > 0)
            {
                s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
                h = max == R ? (G - B) / d + (G < B ? 6 : 0) : max == G ? (B - R) / d + 2 : (R - G) / d + 4;
                h /= 6;
            }
            l = Clamp(l + delta);
            if (s == 0) return new Color(l, l, l, A);
            double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            return new Color(Hue(p, q, h + 1 / 3.0), Hue(p, q, h), Hue(p, q, h - 1 / 3.0), A);
        }

        static double Hue(double p, double q, double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            return t < 1 / 6.0 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6 : p;
        }

        /// <summary>
        /// Gives #AARRGGBB with each channel truncated, so 0.5 becomes 127, or 7F. Xamarin.Forms'
        /// Color.ToString instead lists A, R, G, B, Hue, Saturation and Luminosity.
        /// </summary>
        public override string ToString() => string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", (int)(A * 255), (int)(R * 255), (int)(G * 255), (int)(B * 255));
    }

    public struct Thickness
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);
        public override string ToString() => $"{Left},{Top},{Right},{Bottom}";
    }

    public struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public struct GridLength
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);
        public static readonly GridLength Star = new GridLength(1, GridUnitType.Star);
    }

    public enum TextAlignment { Start, Center, End }
    [Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum NamedSize { Default, Micro, Small, Medium, Large }
    public enum StackOrientation { Vertical, Horizontal }
    public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }
    public enum Aspect { AspectFit, AspectFill, Fill }
    [Flags] public enum AbsoluteLayoutFlags { None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8, PositionProportional = 3, SizeProportional = 12, All = 15 }
    public enum FlexDirection { Row, RowReverse, Column, ColumnReverse }
    public enum FlexWrap { NoWrap, Wrap, Reverse }
    public enum FlexJustify { Start, Center, End, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum ScrollToPosition { MakeVisible, Start, Center, End }
    public enum ToolbarItemOrder { Default, Primary, Secondary }
    [Flags] public enum KeyboardFlags { None = 0, CapitalizeSentence = 1, Spellcheck = 2, Suggestions = 4, CapitalizeWord = 8, CapitalizeCharacter = 16, CapitalizeNone = 32, All = -1 }

    public class Keyboard
    {
        readonly string name;
        Keyboard(string name) { this.name = name; }
        public static Keyboard Default { get; } = new Keyboard("Default");
        public static Keyboard Text { get; } = new Keyboard("Text");
        public static Keyboard Numeric { get; } = new Keyboard("Numeric");
        public static Keyboard Email { get; } = new Keyboard("Email");
        public static Keyboard Telephone { get; } = new Keyboard("Telephone");
        public static Keyboard Url { get; } = new Keyboard("Url");
        public static Keyboard Chat { get; } = new Keyboard("Chat");
        public static Keyboard Plain { get; } = new Keyboard("Plain");
        public static Keyboard Create(KeyboardFlags flags) => new Keyboard("Custom:" + flags);
        public override string ToString() => name;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }

    [ContentProperty(nameof(Setters))]
    public sealed class Style
    {
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }

    public class ResourceDictionary
    {
        readonly Dictionary<string, object> items = new Dictionary<string, object>();
        public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();

        public void Add(string key, object value) { lock (items) items.Add(key, value); }
        public void Add(Style implicitStyle) => Add(implicitStyle.TargetType.FullName, implicitStyle);

        public object this[string key]
        {
            get => TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
            set { lock (items) items[key] = value; }
        }

        public bool ContainsKey(string key) => TryGetValue(key, out _);

        public bool TryGetValue(string key, out object value)
        {
            lock (items) if (items.TryGetValue(key, out value)) return true;
            var merged = new List<ResourceDictionary>(MergedDictionaries);
            for (int i = merged.Count - 1; i >= 0; i--)
                if (merged[i].TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }
    }

    interface IOnPlatform { object PlatformValue(Type target); }

    public sealed class On
    {
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }

    [ContentProperty(nameof(Platforms))]
    public sealed class OnPlatform<T> : IOnPlatform
    {
        bool android, ios, winPhone;
        T a, i, w;
        public IList<On> Platforms { get; } = new List<On>();
        [Obsolete] public T Android { get => a; set { android = true; a = value; } }
        [Obsolete] public T iOS { get => i; set { ios = true; i = value; } }
        [Obsolete] public T WinPhone { get => w; set { winPhone = true; w = value; } }

        object IOnPlatform.PlatformValue(Type target)
        {
            foreach (var on in Platforms)
                if (on.Platform != null && on.Platform.Contains(Device.RuntimePlatform)) return TypeConversion.To(on.Value, typeof(T));
            if (android) return a;
            return default(T);
        }

        public static implicit operator T(OnPlatform<T> onPlatform) => (T)((IOnPlatform)onPlatform).PlatformValue(typeof(T));
    }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";

        /// <summary>
        /// Fixed to Android and a phone whatever the host, whereas Xamarin.Forms reports the
        /// running platform and device. OnPlatform and Device.OnPlatform therefore take the Android
        /// value here.
        /// </summary>
        public static string RuntimePlatform => Android;
        public static TargetIdiom Idiom => TargetIdiom.Phone;

        [Obsolete] public static T OnPlatform<T>(T iOS, T Android, T WinPhone) => Android;

        public static void BeginInvokeOnMainThread(Action action)
        {
            // With no dispatcher, the action runs at once on the calling thread before this
            // returns. Xamarin.Forms queues it to the main thread and returns first.
            if (FormsHost.Dispatcher == null) action();
            else FormsHost.Dispatcher(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action)
            => InvokeOnMainThreadAsync(() => { action(); return Task.CompletedTask; });

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
        {
            if (FormsHost.Dispatcher == null) return funcTask(); // posted even from the UI thread: runs after work posted before
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            FormsHost.Dispatcher(async () =>
            {
                try { await funcTask(); tcs.SetResult(true); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback) => FormsHost.AddTimer(new HostTimer(interval, callback));
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
        internal Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static T Get<T>() where T : class
        {
            lock (instances)
            {
                if (instances.TryGetValue(typeof(T), out var o)) return (T)o;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.IsDynamic) continue;
                    foreach (var a in asm.GetCustomAttributes<DependencyAttribute>())
                        if (typeof(T).IsAssignableFrom(a.Implementor))
                            return (T)(instances[typeof(T)] = Activator.CreateInstance(a.Implementor, true));
                }
                return null;
            }
        }

        internal static void Reset() { lock (instances) instances.Clear(); }
    }

    public static class MessagingCenter
    {
        sealed class Sub { public WeakReference Subscriber; public string Message; public Type Sender; public Action<object> Callback; }
        static readonly List<Sub> subs = new List<Sub>();

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            List<Sub> l;
            lock (subs) l = subs.FindAll(s => s.Message == message && s.Sender == typeof(TSender) && s.Subscriber.IsAlive);
            foreach (var s in l) s.Callback(sender);
        }

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            // A null subscriber or callback is accepted in this stub, while Xamarin.Forms throws
            // ArgumentNullException. A null callback fails only later, when a matching message is
            // sent.
            lock (subs)
                subs.Add(new Sub
                {
                    Subscriber = new WeakReference(subscriber), Message = message, Sender = typeof(TSender),
                    Callback = o => { if (source == null || ReferenceEquals(o, source)) callback((TSender)o); }
                });
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
        {
            lock (subs) subs.RemoveAll(s => s.Message == message && s.Sender == typeof(TSender) && s.Subscriber.Target == subscriber);
        }

        internal static void Reset() { lock (subs) subs.Clear(); }
    }

    public sealed class Command : ICommand
    {
        readonly Action<object> execute;
        readonly Func<object, bool> canExecute;

        public Command(Action<object> execute) { this.execute = execute ?? throw new ArgumentNullException(nameof(execute)); }
        public Command(Action execute) : this(o => execute()) { if (execute == null) throw new ArgumentNullException(nameof(execute)); }
        /// <summary>
        /// A null canExecute is kept and makes CanExecute return true. Xamarin.Forms throws
        /// ArgumentNullException for a null canExecute in both two-argument constructors.
        /// </summary>
        public Command(Action<object> execute, Func<object, bool> canExecute) : this(execute) { this.canExecute = canExecute; }
        public Command(Action execute, Func<bool> canExecute) : this(execute) { if (canExecute != null) this.canExecute = o => canExecute(); }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);
        public void Execute(object parameter) => execute(parameter);
        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item) { Group = group; Item = item; }
        public object Group { get; }
        public object Item { get; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem) { SelectedItem = selectedItem; }
        public object SelectedItem { get; }
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
        public VisualElement VisualElement { get; }
        public bool IsFocused { get; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public interface IConfigPlatform { }
    public interface IPlatformElementConfiguration<out TPlatform, out TElement> where TPlatform : IConfigPlatform where TElement : Element
    {
        TElement Element { get; }
    }
    public interface IElementConfiguration<out TElement> where TElement : Element
    {
        IPlatformElementConfiguration<T, TElement> On<T>() where T : IConfigPlatform;
    }

    sealed class PlatformConfig<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement>
        where TPlatform : IConfigPlatform where TElement : Element
    {
        public PlatformConfig(TElement e) { Element = e; }
        public TElement Element { get; }
    }
}

namespace Xamarin.Forms.Internals
{
    public interface IDataTemplate
    {
        Func<object> LoadTemplate { get; set; }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android : IConfigPlatform { }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    using FormsWebView = Xamarin.Forms.WebView;

    public enum MixedContentHandling { AlwaysAllow, NeverAllow, CompatibilityMode }

    public static class WebView
    {
        public static readonly BindableProperty MixedContentModeProperty = BindableProperty.Create("MixedContentMode",
            typeof(MixedContentHandling), typeof(FormsWebView), MixedContentHandling.NeverAllow);

        public static IPlatformElementConfiguration<Android, FormsWebView> SetMixedContentMode(
            this IPlatformElementConfiguration<Android, FormsWebView> config, MixedContentHandling value)
        {
            config.Element.SetValue(MixedContentModeProperty, value);
            return config;
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    public static class Page
    {
        public static readonly BindableProperty UseSafeAreaProperty = BindableProperty.Create("UseSafeArea", typeof(bool), typeof(Xamarin.Forms.Page), false);
    }
}
