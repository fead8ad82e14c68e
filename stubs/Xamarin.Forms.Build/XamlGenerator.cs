// Stand-in for Xamarin.Forms' XamlG build step: for each .xaml (AdditionalFiles) with x:Class it emits the partial
// class with one field per x:Name (typed from the element's xmlns) and InitializeComponent(), which hands the XAML
// text to the run-time loader (Xamarin.Forms.Xaml.Extensions.LoadFromXaml) and then fills the fields. It also emits
// [assembly: XamlResourceId] so that ResourceDictionary Source="X.xaml" finds the x:Class by path or file name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace Xamarin.Forms.Build
{
    [Generator]
    public sealed class XamlGenerator : IIncrementalGenerator
    {
        const string X2009 = "http://schemas.microsoft.com/winfx/2009/xaml", X2006 = "http://schemas.microsoft.com/winfx/2006/xaml",
            Forms = "http://xamarin.com/schemas/2014/forms";

        static readonly DiagnosticDescriptor Bad = new DiagnosticDescriptor("XFG001", "Invalid XAML", "{0}: {1}", "Xamarin.Forms.Build",
            DiagnosticSeverity.Error, true);

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var dir = context.AnalyzerConfigOptionsProvider.Select((o, _) =>
                o.GlobalOptions.TryGetValue("build_property.projectdir", out var d) ? d : "");
            var files = context.AdditionalTextsProvider
                .Where(f => f.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Combine(dir)
                .Select((p, ct) => Generate(p.Left.Path, p.Left.GetText(ct)?.ToString(), p.Right));
            context.RegisterSourceOutput(files, (spc, r) =>
            {
                if (r.Error != null) spc.ReportDiagnostic(Diagnostic.Create(Bad, Location.None, r.Path, r.Error));
                else if (r.Source != null) spc.AddSource(r.Hint, SourceText.From(r.Source, Encoding.UTF8));
            });
        }

        sealed class Result : IEquatable<Result>
        {
            public string Path, Hint, Source, Error;
            public bool Equals(Result o) => o != null && o.Path == Path && o.Source == Source && o.Error == Error;
            public override bool Equals(object o) => Equals(o as Result);
            public override int GetHashCode() => (Path ?? "").GetHashCode() ^ (Source ?? "").GetHashCode();
        }

        static string XAttr(XElement e, string name) => (e.Attribute(XName.Get(name, X2009)) ?? e.Attribute(XName.Get(name, X2006)))?.Value;

        static string TypeName(XNamespace ns, string local, XElement scope)
        {
            var n = ns.NamespaceName;
            if (n == X2009 || n == X2006)
                switch (local)
                {
                    case "String": return "string";
                    case "Double": return "double";
                    case "Int32": return "int";
                    case "Boolean": return "bool";
                    default: return "object";
                }
            string clr = n == Forms ? "Xamarin.Forms"
                : n.StartsWith("clr-namespace:") || n.StartsWith("using:") ? n.Substring(n.IndexOf(':') + 1).Split(';')[0].Trim()
                : throw new FormatException("Unknown xmlns " + n);
            var name = "global::" + clr + "." + local;
            var args = scope == null ? null : XAttr(scope, "TypeArguments");
            if (args != null)
                name += "<" + string.Join(", ", args.Split(',').Select(a =>
                {
                    a = a.Trim();
                    int i = a.IndexOf(':');
                    var ans = i < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(a.Substring(0, i));
                    return TypeName(ans, a.Substring(i + 1), null);
                })) + ">";
            return name;
        }

        static void Names(XElement e, List<KeyValuePair<string, string>> fields)
        {
            foreach (var c in e.Elements())
            {
                if (c.Name.NamespaceName == Forms && (c.Name.LocalName == "DataTemplate" || c.Name.LocalName == "ControlTemplate")) continue;
                var name = XAttr(c, "Name");
                if (name != null && !c.Name.LocalName.Contains("."))
                    fields.Add(new KeyValuePair<string, string>(name, TypeName(c.Name.Namespace, c.Name.LocalName, c)));
                Names(c, fields);
            }
        }

        static Result Generate(string path, string text, string projectDir)
        {
            var r = new Result { Path = path };
            if (text == null) return r;
            try
            {
                var root = XDocument.Parse(text).Root;
                var cls = XAttr(root, "Class");
                if (cls == null) return r;
                int dot = cls.LastIndexOf('.');
                string ns = dot < 0 ? null : cls.Substring(0, dot), name = cls.Substring(dot + 1);
                var fields = new List<KeyValuePair<string, string>>();
                Names(root, fields);
                var rel = path.Replace('\\', '/');
                var pd = (projectDir ?? "").Replace('\\', '/');
                if (pd.Length > 0 && rel.StartsWith(pd, StringComparison.OrdinalIgnoreCase)) rel = rel.Substring(pd.Length).TrimStart('/');
                else rel = System.IO.Path.GetFileName(rel);

                var sb = new StringBuilder();
                sb.AppendLine("// <auto-generated/> by stubs/Xamarin.Forms.Build (stand-in for XamlG) from " + rel);
                sb.AppendLine("#pragma warning disable");
                sb.AppendLine($"[assembly: global::Xamarin.Forms.Xaml.XamlResourceId(\"{rel.Replace('/', '.')}\", \"{rel}\", typeof(global::{cls}))]");
                if (ns != null) sb.AppendLine("namespace " + ns).AppendLine("{");
                sb.AppendLine($"    {XAttr(root, "ClassModifier") ?? "public"} partial class {name} : {TypeName(root.Name.Namespace, root.Name.LocalName, root)}");
                sb.AppendLine("    {");
                foreach (var f in fields) sb.AppendLine($"        private {f.Value} {f.Key};");
                sb.AppendLine("        private const string __XamlText = @\"" + text.Replace("\"", "\"\"") + "\";");
                sb.AppendLine("        private void InitializeComponent()");
                sb.AppendLine("        {");
                sb.AppendLine("            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, __XamlText);");
                foreach (var f in fields)
                    sb.AppendLine($"            {f.Key} = global::Xamarin.Forms.NameScopeExtensions.FindByName<{f.Value}>(this, \"{f.Key}\");");
                sb.AppendLine("        }");
                sb.AppendLine("    }");
                if (ns != null) sb.AppendLine("}");
                r.Hint = cls + ".xaml.g.cs";
                r.Source = sb.ToString();
            }
            catch (Exception e) { r.Error = e.Message; }
            return r;
        }
    }
}
