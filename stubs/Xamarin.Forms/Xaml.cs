// Stand-in for Xamarin.Forms.Xaml: the run-time XAML loader (LoadFromXaml) that builds the tree a .xaml file describes
// into an existing instance, and the attributes the app and the build step (stubs/Xamarin.Forms.Build) use.
// Handles object/property elements, content properties, collections, attached properties, resources and merged
// dictionaries (Source by path or file name), styles and setters, markup extensions (Binding, TemplateBinding,
// StaticResource, DynamicResource, x:Static, x:Type, x:Reference, x:Null), x:FactoryMethod + x:Arguments,
// x:TypeArguments, OnPlatform, deferred DataTemplate/ControlTemplate, event handlers on the root and string conversions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    [Flags] public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    /// <summary>Written by the build step for each .xaml with x:Class: lets ResourceDictionary Source find it.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class XamlResourceIdAttribute : Attribute
    {
        public XamlResourceIdAttribute(string resourceId, string path, Type type) { ResourceId = resourceId; Path = path; Type = type; }
        public string ResourceId { get; set; }
        public string Path { get; set; }
        public Type Type { get; set; }
    }

    public class XamlParseException : Exception
    {
        /// <summary>
        /// Unlike Xamarin.Forms, whose XamlParseException also exposes the line info through an
        /// XmlInfo property, this stub only folds the position into the message text.
        /// </summary>
        public XamlParseException(string message, IXmlLineInfo xmlInfo, Exception innerException = null)
            : base(xmlInfo != null && xmlInfo.HasLineInfo() ? $"Position {xmlInfo.LineNumber}:{xmlInfo.LinePosition}. {message}" : message, innerException) { }
    }

    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            XamlLoader.Load(view, xaml);
            return view;
        }
    }

    static class XamlLoader
    {
        const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml", XNs2006 = "http://schemas.microsoft.com/winfx/2006/xaml",
            FormsNs = "http://xamarin.com/schemas/2014/forms";
        static readonly object Skip = new object();
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        sealed class Ctx
        {
            public object Root;
            public Assembly Asm;
            public Dictionary<string, object> Names = new Dictionary<string, object>();
            public List<object> Stack = new List<object>();
        }

        public static void Load(object root, string xaml)
        {
            var doc = XDocument.Parse(xaml, LoadOptions.SetLineInfo);
            var ctx = new Ctx { Root = root, Asm = root.GetType().Assembly };
            if (root is Element e) e.NameScope = ctx.Names;
            Fill(root, doc.Root, ctx);
        }

        static bool IsX(XNamespace ns) => ns == XNs || ns == XNs2006;
        static string XAttr(XElement el, string name) => (el.Attribute(XName.Get(name, XNs)) ?? el.Attribute(XName.Get(name, XNs2006)))?.Value;
        static bool IsPropertyElement(XElement el) => el.Name.LocalName.Contains('.');

        // ---------- types ----------

        static Type ResolveType(XNamespace ns, string name, Ctx ctx, IXmlLineInfo li)
        {
            string n = ns.NamespaceName;
            // Only these five x: primitives are mapped. Xamarin.Forms also accepts other XAML 2009
            // primitives, such as x:Int64, x:Single, x:Char, x:TimeSpan or x:Uri. Here those fall
            // through to the "Type not found" exception, because the x: namespace is neither the
            // Forms namespace nor a clr-namespace.
            if (IsX(ns))
                switch (name)
                {
                    case "String": return typeof(string);
                    case "Double": return typeof(double);
                    case "Int32": return typeof(int);
                    case "Boolean": return typeof(bool);
                    case "Object": return typeof(object);
                }
            string full = null, asm = null;
            if (n == FormsNs) full = "Xamarin.Forms." + name;
            else if (n.StartsWith("clr-namespace:") || n.StartsWith("using:"))
            {
                var parts = n.Substring(n.IndexOf(':') + 1).Split(';');
                full = parts[0].Trim() + "." + name;
                foreach (var p in parts.Skip(1))
                    if (p.Trim().StartsWith("assembly=")) asm = p.Trim().Substring(9);
            }
            var t = full == null ? null : FindType(full, asm, ctx.Asm);
            return t ?? throw new XamlParseException($"Type {name} not found in xmlns {n}", li);
        }

        static Type FindType(string full, string asmName, Assembly rootAsm)
        {
            lock (types)
            {
                if (types.TryGetValue(full, out var t)) return t;
                t = typeof(Element).Assembly.GetType(full) ?? rootAsm.GetType(full);
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (t == null && !a.IsDynamic) t = a.GetType(full);
                var names = rootAsm.GetReferencedAssemblies().ToList();
                if (asmName != null) names.Insert(0, new AssemblyName(asmName));
                foreach (var an in names)
                {
                    if (t != null) break;
                    try { t = Assembly.Load(an).GetType(full); } catch (Exception) { }
                }
                if (t != null) types[full] = t;
                return t;
            }
        }

        /// <summary>A type named in an attribute value: "Label", "telerikInput:RadEntry", "x:Double".</summary>
        static Type ResolveTypeName(string qname, XElement scope, Ctx ctx)
        {
            qname = qname.Trim();
            int i = qname.IndexOf(':');
            var ns = i < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(qname.Substring(0, i));
            if (ns == null) throw new XamlParseException($"Undeclared prefix in {qname}", scope);
            return ResolveType(ns, qname.Substring(i + 1), ctx, scope);
        }

        static Type TypeOf(XElement el, Ctx ctx)
        {
            var args = XAttr(el, "TypeArguments");
            if (args == null) return ResolveType(el.Name.Namespace, el.Name.LocalName, ctx, el);
            var targs = args.Split(',').Select(a => ResolveTypeName(a, el, ctx)).ToArray();
            var g = ResolveType(el.Name.Namespace, el.Name.LocalName + "`" + targs.Length, ctx, el);
            return g.MakeGenericType(targs);
        }

        internal static BindableProperty FindProperty(Type t, string name)
        {
            var f = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (f != null && f.FieldType == typeof(BindableProperty)) return (BindableProperty)f.GetValue(null);
            var p = t.GetProperty(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            return p != null && p.PropertyType == typeof(BindableProperty) ? (BindableProperty)p.GetValue(null) : null;
        }

        // ---------- objects ----------

        static object Create(XElement el, Ctx ctx)
        {
            var type = TypeOf(el, ctx);
            try
            {
                if (typeof(ElementTemplate).IsAssignableFrom(type)) return Template(type, el, ctx);
                var text = el.HasElements ? null : el.Value;
                if (!string.IsNullOrWhiteSpace(text) && (type.IsValueType || type == typeof(string) || type.GetConstructor(Type.EmptyTypes) == null))
                    return TypeConversion.FromString(text, type);
                object obj;
                var factory = XAttr(el, "FactoryMethod");
                var argsEl = el.Elements().FirstOrDefault(c => IsX(c.Name.Namespace) && c.Name.LocalName == "Arguments");
                if (factory != null || argsEl != null)
                {
                    var args = argsEl?.Elements().Select(c => Create(c, ctx)).ToArray() ?? new object[0];
                    MethodBase m = factory != null
                        ? (MethodBase)type.GetMethods(BindingFlags.Public | BindingFlags.Static).First(x => x.Name == factory && x.GetParameters().Length == args.Length)
                        : type.GetConstructors().First(x => x.GetParameters().Length == args.Length);
                    var ps = m.GetParameters();
                    for (int i = 0; i < args.Length; i++) args[i] = TypeConversion.To(args[i], ps[i].ParameterType);
                    obj = m is ConstructorInfo ci ? ci.Invoke(args) : m.Invoke(null, args);
                }
                else if (type == typeof(Style))
                {
                    var tt = el.Attribute("TargetType")?.Value;
                    obj = new Style(tt == null ? typeof(BindableObject) : tt.StartsWith("{") ? (Type)Markup(tt, el, ctx) : ResolveTypeName(tt, el, ctx));
                }
                else if (type == typeof(ResourceDictionary) && el.Attribute("Source") != null)
                    return FromSource(el.Attribute("Source").Value, ctx, el);
                else obj = Activator.CreateInstance(type);
                Fill(obj, el, ctx);
                return obj;
            }
            catch (XamlParseException) { throw; }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                throw new XamlParseException($"Cannot create {type.Name}: {e.Message}", el, e);
            }
        }

        static object Template(Type type, XElement el, Ctx ctx)
        {
            var content = el.Elements().FirstOrDefault();
            var template = (ElementTemplate)Activator.CreateInstance(type);
            if (content == null) return template;
            var captured = ctx.Stack.ToList();
            object root = ctx.Root;
            var asm = ctx.Asm;
            ((IDataTemplate)template).LoadTemplate = () =>
            {
                var c = new Ctx { Root = root, Asm = asm, Stack = captured.ToList() };
                var o = Create(content, c);
                if (o is Element e) e.NameScope = c.Names;
                return o;
            };
            return template;
        }

        static object FromSource(string source, Ctx ctx, IXmlLineInfo li)
        {
            var asms = new[] { ctx.Asm }.Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a != ctx.Asm));
            var ids = asms.SelectMany(a => a.GetCustomAttributes<XamlResourceIdAttribute>()).ToList();
            string Norm(string p) => p.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
            var mine = ids.FirstOrDefault(a => a.Type == ctx.Root.GetType());
            var wanted = Norm(Path.Combine(Path.GetDirectoryName(mine?.Path ?? "") ?? "", source));
            var hit = ids.FirstOrDefault(a => Norm(a.Path) == wanted)
                ?? ids.FirstOrDefault(a => string.Equals(Path.GetFileName(a.Path), Path.GetFileName(source), StringComparison.OrdinalIgnoreCase));
            if (hit == null) throw new XamlParseException($"No XAML with x:Class found for Source \"{source}\"", li);
            return Activator.CreateInstance(hit.Type);
        }

        static void Fill(object obj, XElement el, Ctx ctx)
        {
            ctx.Stack.Add(obj);
            try
            {
                var name = XAttr(el, "Name");
                if (name != null)
                {
                    ctx.Names[name] = obj;
                    if (obj is Element e && e.StyleId == null) e.StyleId = name;
                }
                var children = el.Elements().ToList();
                var resources = children.Where(c => IsPropertyElement(c) && c.Name.LocalName.EndsWith(".Resources")).ToList();
                foreach (var c in resources) PropertyElement(obj, c, ctx);
                foreach (var a in el.Attributes())
                {
                    if (a.IsNamespaceDeclaration || IsX(a.Name.Namespace)) continue;
                    if ((obj is Style && a.Name.LocalName == "TargetType") || (obj is ResourceDictionary && a.Name.LocalName == "Source")) continue;
                    Attribute(obj, a, el, ctx);
                }
                foreach (var c in children)
                {
                    if (resources.Contains(c) || (IsX(c.Name.Namespace) && c.Name.LocalName == "Arguments")) continue;
                    if (IsPropertyElement(c)) PropertyElement(obj, c, ctx);
                    else Content(obj, c, Create(c, ctx), ctx);
                }
                if (!el.HasElements && !string.IsNullOrWhiteSpace(el.Value) && ContentName(obj.GetType()) is string cp)
                    Assign(obj, cp, el.Value.Trim(), el, ctx);
            }
            finally { ctx.Stack.RemoveAt(ctx.Stack.Count - 1); }
        }

        static string ContentName(Type t) => t.GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;

        static void Content(object obj, XElement c, object value, Ctx ctx)
        {
            if (obj is ResourceDictionary rd)
            {
                var key = XAttr(c, "Key");
                if (key != null) rd.Add(key, value);
                else if (value is Style s) rd.Add(s);
                else if (value is ResourceDictionary m) rd.MergedDictionaries.Add(m);
                else throw new XamlParseException("Resources in a ResourceDictionary need an x:Key", c);
                return;
            }
            var cp = ContentName(obj.GetType());
            if (cp != null) AssignOrAdd(obj, obj.GetType(), cp, new List<object> { value }, c, ctx);
            else if (obj is IList l) l.Add(value);
            else throw new XamlParseException($"{obj.GetType().Name} has no content property", c);
        }

        static void PropertyElement(object obj, XElement pe, Ctx ctx)
        {
            var ln = pe.Name.LocalName;
            int dot = ln.IndexOf('.');
            var owner = ResolveType(pe.Name.Namespace, ln.Substring(0, dot), ctx, pe);
            var values = pe.HasElements ? pe.Elements().Select(c => Create(c, ctx)).ToList() : new List<object> { pe.Value.Trim() };
            AssignOrAdd(obj, owner, ln.Substring(dot + 1), values, pe, ctx);
        }

        static void AssignOrAdd(object obj, Type owner, string prop, List<object> values, XElement li, Ctx ctx)
        {
            var bp = FindProperty(owner, prop);
            var pi = owner.IsInstanceOfType(obj) ? Member.Find(obj.GetType(), prop) : null;
            var ptype = bp?.ReturnType ?? pi?.PropertyType ?? throw new XamlParseException($"No property {prop} found on {owner.Name}", li);
            if (values.Count == 1 && (values[0] == null || values[0] is string || values[0] is IOnPlatform || values[0] is BindingBase
                || ptype.IsInstanceOfType(values[0]) || !typeof(IEnumerable).IsAssignableFrom(ptype)))
            {
                Assign(obj, bp, pi, values[0], li, ctx);
                return;
            }
            var coll = bp != null ? ((BindableObject)obj).GetValue(bp) : pi.GetValue(obj);
            if (coll == null) throw new XamlParseException($"Collection {prop} is null", li);
            var add = coll is IList ? null : coll.GetType().GetMethods().FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);
            foreach (var v in values)
                if (coll is IList list) list.Add(v);
                else if (add != null) add.Invoke(coll, new[] { v });
                else throw new XamlParseException($"Cannot add to {prop}", li);
        }

        static void Assign(object obj, string prop, object value, XElement li, Ctx ctx)
            => Assign(obj, FindProperty(obj.GetType(), prop), Member.Find(obj.GetType(), prop), value, li, ctx);

        static void Assign(object obj, BindableProperty bp, PropertyInfo pi, object value, XElement li, Ctx ctx)
        {
            if (value == Skip) return;
            try
            {
                if (value is BindingBase b)
                {
                    if (bp == null || !(obj is BindableObject bo)) throw new XamlParseException("A binding needs a bindable property", li);
                    bo.SetBinding(bp, b);
                }
                else if (bp != null && obj is BindableObject bo) bo.SetValue(bp, value);
                else if (pi != null && pi.CanWrite) pi.SetValue(obj, TypeConversion.To(value, pi.PropertyType));
                else throw new XamlParseException($"Property {pi?.Name ?? bp?.PropertyName} of {obj.GetType().Name} cannot be set", li);
            }
            catch (XamlParseException) { throw; }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                throw new XamlParseException($"Cannot assign property \"{pi?.Name ?? bp?.PropertyName}\": {e.Message}", li, e);
            }
        }

        static void Attribute(object obj, XAttribute a, XElement el, Ctx ctx)
        {
            var name = a.Name.LocalName;
            var raw = a.Value;
            object value = raw.StartsWith("{}") ? raw.Substring(2) : raw.StartsWith("{") ? Markup(raw, el, ctx) : raw;
            var t = obj.GetType();
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                var owner = ResolveType(a.Name.Namespace == XNamespace.None ? el.GetDefaultNamespace() : a.Name.Namespace, name.Substring(0, dot), ctx, el);
                var prop = name.Substring(dot + 1);
                var abp = FindProperty(owner, prop) ?? throw new XamlParseException($"No property {prop} found on {owner.Name}", el);
                Assign(obj, abp, owner.IsInstanceOfType(obj) ? Member.Find(t, prop) : null, value, el, ctx);
                return;
            }
            if (obj is Setter setter && name == "Property")
            {
                var style = (Style)ctx.Stack.LastOrDefault(o => o is Style);
                var pn = raw.Trim();
                int d = pn.IndexOf('.');
                setter.Property = (d > 0 ? FindProperty(ResolveTypeName(pn.Substring(0, d), el, ctx), pn.Substring(d + 1))
                    : FindProperty(style?.TargetType ?? typeof(VisualElement), pn))
                    ?? throw new XamlParseException($"No property {pn} found on {style?.TargetType?.Name}", el);
                return;
            }
            var ev = t.GetEvent(name);
            if (ev != null && value is string handler)
            {
                var m = ctx.Root.GetType().GetMethod(handler, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new XamlParseException($"No method {handler} found on {ctx.Root.GetType().Name}", el);
                ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, ctx.Root, m));
                return;
            }
            var bp = FindProperty(t, name);
            var pi = Member.Find(t, name);
            if (bp == null && pi == null) throw new XamlParseException($"No property, bindable property, or event found for '{name}' on {t.Name}", el);
            if (value is string s && (bp?.ReturnType ?? pi.PropertyType) == typeof(Type)) value = ResolveTypeName(s, el, ctx);
            Assign(obj, bp, pi, value, el, ctx);
        }

        // ---------- markup extensions ----------

        static object Markup(string s, XElement el, Ctx ctx)
        {
            int i = 0;
            return Ext(s, ref i, el, ctx);
        }

        static string Token(string s, ref int i)
        {
            int start = i, depth = 0;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{') depth++;
                else if (c == '}') { if (depth == 0) break; depth--; }
                else if ((c == ',' || c == '=') && depth == 0) break;
            }
            return s.Substring(start, i - start).Trim().Trim('\'');
        }

        static object Ext(string s, ref int i, XElement el, Ctx ctx)
        {
            i++; // '{'
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '}' && s[i] != ',') i++;
            var name = s.Substring(start, i - start);
            var pos = new List<object>();
            var named = new Dictionary<string, object>();
            while (i < s.Length)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                if (i >= s.Length) break;
                if (s[i] == '}') { i++; break; }
                if (s[i] == ',') { i++; continue; }
                object v = s[i] == '{' ? Ext(s, ref i, el, ctx) : Token(s, ref i);
                if (i < s.Length && s[i] == '=' && v is string key)
                {
                    i++;
                    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                    named[key] = i < s.Length && s[i] == '{' ? Ext(s, ref i, el, ctx) : Token(s, ref i);
                }
                else pos.Add(v);
            }
            return Evaluate(name, pos, named, el, ctx);
        }

        static object Evaluate(string qname, List<object> pos, Dictionary<string, object> named, XElement el, Ctx ctx)
        {
            int c = qname.IndexOf(':');
            var ns = c < 0 ? el.GetDefaultNamespace() : el.GetNamespaceOfPrefix(qname.Substring(0, c));
            var name = qname.Substring(c + 1);
            if (name.EndsWith("Extension")) name = name.Substring(0, name.Length - 9);
            object Arg(string key) => named.TryGetValue(key, out var v) ? v : pos.Count > 0 && key == "*" ? pos[0] : null;
            string First(string key) => (Arg(key) ?? Arg("*")) as string;
            if (ns != null && IsX(ns))
                switch (name)
                {
                    case "Null": return null;
                    case "Type": return ResolveTypeName(First("TypeName"), el, ctx);
                    case "Reference":
                        var rn = First("Name");
                        return ctx.Names.TryGetValue(rn, out var r) ? r : throw new XamlParseException($"Can not find the object referenced by `{rn}`", el);
                    case "Static":
                        var member = First("Member");
                        int d = member.LastIndexOf('.');
                        var st = ResolveTypeName(member.Substring(0, d), el, ctx);
                        var mn = member.Substring(d + 1);
                        var f = st.GetField(mn, BindingFlags.Public | BindingFlags.Static);
                        if (f != null) return f.GetValue(null);
                        var p = st.GetProperty(mn, BindingFlags.Public | BindingFlags.Static);
                        return p != null ? p.GetValue(null) : throw new XamlParseException($"No static member {member}", el);
                }
            switch (name)
            {
                case "Binding":
                    // Only Path, Mode, Converter, ConverterParameter, StringFormat and Source are
                    // read. Other Binding settings that Xamarin.Forms accepts, such as
                    // FallbackValue or TargetNullValue, are parsed into named arguments and then
                    // dropped here.
                    return new Binding(First("Path"), Mode(Arg("Mode")), Arg("Converter") as IValueConverter, Arg("ConverterParameter"),
                        Arg("StringFormat") as string, Arg("Source"));
                case "TemplateBinding":
                    return new TemplateBinding(First("Path"), Mode(Arg("Mode")), Arg("Converter") as IValueConverter, Arg("ConverterParameter"),
                        Arg("StringFormat") as string);
                case "StaticResource":
                    var key = First("Key");
                    return Lookup(key, ctx, out var v) ? v : throw new XamlParseException($"StaticResource not found for key {key}", el);
                case "DynamicResource":
                    // Xamarin.Forms links the property to the key with SetDynamicResource, so
                    // later changes to the resource reach it. This stub instead copies the value
                    // found at load time once. When the key is missing it returns Skip, which
                    // leaves the property unset.
                    return Lookup(First("Key"), ctx, out var dv) ? dv : Skip;
            }
            // Xamarin.Forms also instantiates any other IMarkupExtension type named here, with or
            // without the Extension suffix, and calls its ProvideValue. This stub knows only the
            // extensions handled above. It throws for anything else, including the markup forms of
            // OnPlatform and OnIdiom.
            throw new XamlParseException($"Unknown markup extension {qname}", el);
        }

        static BindingMode Mode(object m) => m is string s ? (BindingMode)Enum.Parse(typeof(BindingMode), s, true) : BindingMode.Default;

        static bool Lookup(string key, Ctx ctx, out object value)
        {
            for (int i = ctx.Stack.Count - 1; i >= 0; i--)
            {
                var o = ctx.Stack[i];
                if (o is ResourceDictionary rd && rd.TryGetValue(key, out value)) return true;
                if (o is VisualElement ve && ve.HasResources && ve.Resources.TryGetValue(key, out value)) return true;
                if (o is Element e && !(o is VisualElement))
                    foreach (var r in e.ResourceChain())
                        if (r.TryGetValue(key, out value)) return true;
            }
            value = null;
            return Application.Current != null && Application.Current.Resources.TryGetValue(key, out value);
        }
    }
}
