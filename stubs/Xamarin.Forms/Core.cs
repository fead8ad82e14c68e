// Stand-in for Xamarin.Forms' binding core (BindableObject, BindableProperty, Binding, TemplateBinding, Element):
// property values with defaults, styles and change callbacks, BindingContext inheritance, and bindings that follow
// INotifyPropertyChanged both ways. Written from what the TelriLor app and its XAML use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Host;

namespace Xamarin.Forms
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
    public delegate object CoerceValueDelegate(BindableObject bindable, object value);
    public delegate object CreateDefaultValueDelegate(BindableObject bindable);

    public sealed class BindableProperty
    {
        internal BindingPropertyChangedDelegate Changed;
        internal BindingPropertyChangingDelegate Changing;
        internal ValidateValueDelegate Validate;
        internal CoerceValueDelegate Coerce;
        internal CreateDefaultValueDelegate DefaultCreator;

        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public Type DeclaringType { get; private set; }
        public object DefaultValue { get; private set; }
        public BindingMode DefaultBindingMode { get; private set; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            // No check of the name or of the default value's type is made in this stub, unlike
            // Xamarin.Forms, which throws ArgumentNullException for a null property name and
            // ArgumentException when the default value does not match the return type.
            if (defaultValue == null && returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null)
                defaultValue = Activator.CreateInstance(returnType);
            return new BindableProperty
            {
                PropertyName = propertyName, ReturnType = returnType, DeclaringType = declaringType, DefaultValue = defaultValue,
                DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode,
                Validate = validateValue, Changed = propertyChanged, Changing = propertyChanging, Coerce = coerceValue,
                DefaultCreator = defaultValueCreator
            };
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
            => Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged,
                propertyChanging, coerceValue, defaultValueCreator);

        public override string ToString() => PropertyName;
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        internal enum How { Local, Binding, Style, Inherited }

        sealed class Slot { public object Value; public bool Local; public BindingExpression Binding; }

        readonly Dictionary<BindableProperty, Slot> slots = new Dictionary<BindableProperty, Slot>();

        public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object),
            typeof(BindableObject), null, propertyChanged: (b, o, n) => b.OnBindingContextChanged());

        public object BindingContext { get => GetValue(BindingContextProperty); set => SetValue(BindingContextProperty, value); }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;

        public object GetValue(BindableProperty property)
        {
            lock (slots)
            {
                if (slots.TryGetValue(property, out var s)) return s.Value;
                if (property.DefaultCreator == null) return property.DefaultValue;
                var v = property.DefaultCreator(this);
                slots[property] = new Slot { Value = v };
                return v;
            }
        }

        public void SetValue(BindableProperty property, object value) => SetCore(property, value, How.Local);

        public void ClearValue(BindableProperty property)
        {
            object old;
            lock (slots)
            {
                if (!slots.TryGetValue(property, out var s)) return;
                old = s.Value;
                if (s.Binding != null) { s.Local = false; s.Value = property.DefaultValue; }
                else slots.Remove(property);
            }
            if (!Equals(old, property.DefaultValue)) Changed(property, old, property.DefaultValue);
        }

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
            => bindable?.SetCore(BindingContextProperty, value, How.Inherited);

        internal bool IsSetLocally(BindableProperty p) { lock (slots) return slots.TryGetValue(p, out var s) && s.Local; }

        internal void SetCore(BindableProperty property, object value, How how)
        {
            // Every assigned value passes through TypeConversion, so a string set from code is
            // parsed as XAML would parse it: SetValue(p, "Red") on a Color property gives red.
            // Xamarin.Forms converts only through implicit operators and IConvertible here, and
            // throws ArgumentException for a value it cannot assign. In this stub a failed
            // conversion throws InvalidCastException or FormatException instead.
            value = TypeConversion.To(value, property.ReturnType);
            if (property.Validate != null && !property.Validate(this, value))
                throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
            if (property.Coerce != null) value = property.Coerce(this, value);
            object old;
            BindingExpression binding;
            lock (slots)
            {
                if (!slots.TryGetValue(property, out var s))
                {
                    if (how == How.Inherited && value == null) return;
                    slots[property] = s = new Slot { Value = property.DefaultValue };
                }
                if ((how == How.Style || how == How.Inherited) && s.Local) return;
                binding = s.Binding;
                if (how == How.Local && binding != null && (binding.Mode == BindingMode.OneWay || binding.Mode == BindingMode.OneTime))
                {
                    binding.Detach();
                    s.Binding = binding = null;
                }
                if (how == How.Local || how == How.Binding) s.Local = true;
                old = s.Value;
                if (Equals(old, value)) return;
                property.Changing?.Invoke(this, old, value);
                s.Value = value;
            }
            Changed(property, old, value);
            if (how != How.Binding && binding != null && (binding.Mode == BindingMode.TwoWay || binding.Mode == BindingMode.OneWayToSource))
                binding.PushBack(value);
        }

        void Changed(BindableProperty property, object old, object value)
        {
            property.Changed?.Invoke(this, old, value);
            OnPropertyChanged(property.PropertyName);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            RemoveBinding(targetProperty);
            // A null binding is not checked in this stub, so it fails with NullReferenceException
            // when the expression reads its path. Xamarin.Forms throws ArgumentNullException for
            // it.
            var expr = new BindingExpression(this, targetProperty, binding);
            lock (slots)
            {
                if (!slots.TryGetValue(targetProperty, out var s)) slots[targetProperty] = s = new Slot { Value = targetProperty.DefaultValue };
                s.Binding = expr;
            }
            expr.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            lock (slots)
            {
                if (slots.TryGetValue(property, out var s) && s.Binding != null) { s.Binding.Detach(); s.Binding = null; }
            }
        }

        internal List<BindingExpression> Bindings()
        {
            var l = new List<BindingExpression>();
            lock (slots) foreach (var s in slots.Values) if (s.Binding != null) l.Add(s.Binding);
            return l;
        }

        protected virtual void OnBindingContextChanged()
        {
            foreach (var b in Bindings()) if (b.UsesContext) b.Apply();
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding() { }
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null,
            string stringFormat = null, object source = null)
        { Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; Source = source; }
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    public sealed class TemplateBinding : BindingBase
    {
        public TemplateBinding() { }
        public TemplateBinding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, object converterParameter = null,
            string stringFormat = null)
        { Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; }
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
    }

    /// <summary>A live binding: follows each step of the path through INotifyPropertyChanged and writes back for TwoWay.</summary>
    sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly BindingBase binding;
        readonly string[] parts;
        readonly IValueConverter converter;
        readonly object parameter;
        readonly Element templatedParent;
        readonly List<Action> unsubscribe = new List<Action>();
        object leaf;
        bool detached, pushing;

        public BindingExpression(BindableObject target, BindableProperty property, BindingBase binding)
        {
            this.target = target; this.property = property; this.binding = binding;
            string path;
            if (binding is Binding b) { path = b.Path; converter = b.Converter; parameter = b.ConverterParameter; }
            else { var t = (TemplateBinding)binding; path = t.Path; converter = t.Converter; parameter = t.ConverterParameter; templatedParent = ElementTemplate.Instantiating; }
            // Paths are split only at dots, so an indexer step such as Items[0], which
            // Xamarin.Forms supports, stays a member name. Member.Find finds no property by that
            // name, ok becomes false, and the target falls back to the property's default value.
            parts = (path ?? "").Trim().Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public BindingMode Mode => binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode;
        public bool UsesContext => binding is Binding b && b.Source == null;

        public void Detach() { detached = true; Unsubscribe(); }

        void Unsubscribe() { lock (unsubscribe) { foreach (var u in unsubscribe) u(); unsubscribe.Clear(); } }

        void Watch(object o, string name)
        {
            if (Mode == BindingMode.OneTime) return;
            if (o is INotifyPropertyChanged n)
            {
                PropertyChangedEventHandler h = (s, e) => { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name) Changed(); };
                n.PropertyChanged += h;
                lock (unsubscribe) unsubscribe.Add(() => n.PropertyChanged -= h);
            }
        }

        void Changed()
        {
            if (detached) return;
            if (FormsHost.IsMainThread != null && !FormsHost.IsMainThread() && FormsHost.Dispatcher != null) FormsHost.Dispatcher(Apply);
            else Apply();
        }

        object Source()
        {
            if (binding is Binding b) return b.Source ?? target.BindingContext;
            if (templatedParent != null) return templatedParent;
            for (var e = target as Element; e != null; e = e.Parent)
            {
                var el = e;
                EventHandler h = (s, a) => Changed();
                el.ParentChanged += h;
                lock (unsubscribe) unsubscribe.Add(() => el.ParentChanged -= h);
                if (el.TemplatedParent != null) return el.TemplatedParent;
            }
            return null;
        }

        public void Apply()
        {
            if (detached) return;
            Unsubscribe();
            object cur = Source();
            bool ok = cur != null;
            leaf = null;
            for (int i = 0; ok && i < parts.Length; i++)
            {
                Watch(cur, parts[i]);
                if (i == parts.Length - 1) leaf = cur;
                cur = Member.Get(cur, parts[i], out ok);
                if (cur == null && i < parts.Length - 1) ok = false;
            }
            if (Mode == BindingMode.OneWayToSource) { if (ok) PushBack(target.GetValue(property)); return; }
            if (pushing) return;
            object v = ok ? cur : property.DefaultValue;
            if (ok && converter != null) v = converter.Convert(v, property.ReturnType, parameter, CultureInfo.CurrentUICulture);
            if (ok && binding.StringFormat != null) v = string.Format(binding.StringFormat, v);
            try { v = TypeConversion.To(v, property.ReturnType); }
            catch (Exception) { return; } // a value of the wrong type leaves the target as it is, as XF does
            target.SetCore(property, v, BindableObject.How.Binding);
        }

        public void PushBack(object value)
        {
            if (detached || parts.Length == 0 || leaf == null) return;
            // ConvertBack is given typeof(object) as its target type here, whereas Xamarin.Forms
            // passes the type of the source property being written.
            if (converter != null) value = converter.ConvertBack(value, typeof(object), parameter, CultureInfo.CurrentUICulture);
            pushing = true;
            try { Member.Set(leaf, parts[parts.Length - 1], value); }
            finally { pushing = false; }
        }
    }

    static class Member
    {
        static readonly Dictionary<(Type, string), PropertyInfo> cache = new Dictionary<(Type, string), PropertyInfo>();

        internal static PropertyInfo Find(Type t, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((t, name), out var p)) return p;
                for (var x = t; x != null && p == null; x = x.BaseType)
                    p = x.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p == null)
                    foreach (var i in t.GetInterfaces())
                        if ((p = i.GetProperty(name)) != null) break;
                return cache[(t, name)] = p;
            }
        }

        public static object Get(object o, string name, out bool ok)
        {
            var p = Find(o.GetType(), name);
            ok = p != null && p.GetIndexParameters().Length == 0 && p.CanRead;
            return ok ? p.GetValue(o) : null;
        }

        public static void Set(object o, string name, object value)
        {
            var p = Find(o.GetType(), name);
            if (p != null && p.CanWrite) p.SetValue(o, TypeConversion.To(value, p.PropertyType));
        }
    }

    public class Element : BindableObject
    {
        Element parent;
        internal readonly List<Element> LogicalChildren = new List<Element>();
        internal Dictionary<string, object> NameScope;
        internal Element TemplatedParent;
        internal event EventHandler ParentChanged;
        bool implicitStyleTried;

        public string StyleId { get; set; }

        public Element Parent
        {
            get => parent;
            set
            {
                if (parent == value) return;
                parent?.LogicalChildren.Remove(this);
                parent = value;
                if (value != null)
                {
                    value.LogicalChildren.Add(this);
                    SetInheritedBindingContext(this, value.BindingContext);
                    if (!implicitStyleTried && this is VisualElement ve) { implicitStyleTried = true; ve.ApplyImplicitStyle(); }
                }
                ParentChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(Parent));
            }
        }

        public object FindByName(string name)
        {
            for (var e = this; e != null; e = e.Parent)
                if (e.NameScope != null) return e.NameScope.TryGetValue(name, out var o) ? o : null;
            return null;
        }

        protected override void OnBindingContextChanged()
        {
            var ctx = BindingContext;
            foreach (var c in LogicalChildren.ToArray()) SetInheritedBindingContext(c, ctx);
            base.OnBindingContextChanged();
        }

        internal IEnumerable<ResourceDictionary> ResourceChain()
        {
            for (var e = this; e != null; e = e.Parent)
            {
                if (e is VisualElement v && v.HasResources) yield return v.Resources;
                if (e is Application a) yield return a.Resources;
            }
            var app = Application.Current;
            if (app != null) yield return app.Resources;
        }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name);
    }

    /// <summary>A collection whose items become logical children of the owner (Children, ToolbarItems).</summary>
    sealed class ElementCollection<T> : ObservableCollection<T> where T : Element
    {
        readonly Element owner;
        public ElementCollection(Element owner) { this.owner = owner; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); if (item != null) item.Parent = owner; }
        protected override void RemoveItem(int index) { var i = this[index]; base.RemoveItem(index); if (i?.Parent == owner) i.Parent = null; }
        protected override void SetItem(int index, T item) { RemoveItem(index); InsertItem(index, item); }
        protected override void ClearItems()
        {
            var old = new List<T>(this);
            base.ClearItems();
            foreach (var i in old) if (i?.Parent == owner) i.Parent = null;
        }
    }

    /// <summary>Conversions XF applies when a value is assigned: strings (XAML type converters), OnPlatform, implicit operators, numbers.</summary>
    static class TypeConversion
    {
        public static object To(object value, Type type)
        {
            if (value == null || type == typeof(object) || type.IsInstanceOfType(value)) return value;
            var under = Nullable.GetUnderlyingType(type);
            if (under != null) return To(value, under);
            if (value is IOnPlatform op) return To(op.PlatformValue(type), type);
            if (value is string s) return FromString(s, type);
            var m = FindOp(type, value.GetType(), type) ?? FindOp(value.GetType(), value.GetType(), type);
            if (m != null) return m.Invoke(null, new[] { value });
            if (type.IsEnum) return Enum.ToObject(type, value);
            if (type == typeof(string)) return value.ToString();
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type)) return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            throw new InvalidCastException($"Cannot convert {value.GetType()} to {type}");
        }

        static MethodInfo FindOp(Type on, Type from, Type to)
        {
            foreach (var m in on.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if ((m.Name == "op_Implicit" || m.Name == "op_Explicit") && m.ReturnType == to && m.GetParameters()[0].ParameterType.IsAssignableFrom(from))
                    return m;
            return null;
        }

        static double Num(string s) => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

        public static object FromString(string s, Type type)
        {
            var t = s.Trim();
            if (type == typeof(string)) return s;
            if (type.IsEnum) return Enum.Parse(type, t, true);
            if (type == typeof(bool)) return bool.Parse(t);
            if (type == typeof(double))
            {
                // Named sizes resolve through the fixed table below whatever the element, while
                // Xamarin.Forms asks Device.GetNamedSize for the target element's type. "Large"
                // gives 22 here on every control.
                if (Enum.TryParse<NamedSize>(t, true, out var ns) && !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return NamedSizes(ns);
                return Num(t);
            }
            if (type == typeof(Thickness))
            {
                var p = t.Split(',');
                if (p.Length == 1) return new Thickness(Num(p[0]));
                if (p.Length == 2) return new Thickness(Num(p[0]), Num(p[1]));
                if (p.Length == 4) return new Thickness(Num(p[0]), Num(p[1]), Num(p[2]), Num(p[3]));
            }
            if (type == typeof(Rectangle))
            {
                var p = t.Split(',');
                if (p.Length == 4) return new Rectangle(Num(p[0]), Num(p[1]), Num(p[2]), Num(p[3]));
            }
            if (type == typeof(Color)) return Color.Parse(t);
            if (type == typeof(GridLength))
            {
                if (t.Equals("auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
                if (t.EndsWith("*")) return new GridLength(t.Length == 1 ? 1 : Num(t.TrimEnd('*')), GridUnitType.Star);
                return new GridLength(Num(t));
            }
            if (type == typeof(ImageSource) || type == typeof(FileImageSource)) return ImageSource.FromFile(t);
            if (type == typeof(Type)) return Type.GetType(t, true);
            if (type.IsAssignableFrom(typeof(List<string>))) return new List<string>(Array.ConvertAll(t.Split(','), x => x.Trim()));
            var conv = type.GetCustomAttribute<TypeConverterAttribute>();
            if (conv != null)
                return ((TypeConverter)Activator.CreateInstance(Type.GetType(conv.ConverterTypeName, true))).ConvertFromInvariantString(t);
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                if (f.FieldType == type && string.Equals(f.Name, t, StringComparison.OrdinalIgnoreCase)) return f.GetValue(null);
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Static))
                if (p.PropertyType == type && string.Equals(p.Name, t, StringComparison.OrdinalIgnoreCase)) return p.GetValue(null);
            if (typeof(IConvertible).IsAssignableFrom(type)) return System.Convert.ChangeType(t, type, CultureInfo.InvariantCulture);
            var op = FindOp(type, typeof(string), type);
            if (op != null) return op.Invoke(null, new object[] { s });
            throw new FormatException($"Cannot convert \"{s}\" into {type}");
        }

        // Android's named font sizes, in points.
        static double NamedSizes(NamedSize n) => n switch { NamedSize.Micro => 10, NamedSize.Medium => 17, NamedSize.Large => 22, _ => 14 };
    }
}
