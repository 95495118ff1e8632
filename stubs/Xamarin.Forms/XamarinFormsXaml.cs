// Stand-in for Xamarin.Forms.Xaml: the run-time XAML loader that the generated InitializeComponent() calls
// (see Xaml.targets for the build-time half), plus the [XamlCompilation] attribute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    [Flags]
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message)
        {
        }
    }

    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            XamlLoader.Load(view, callingType);
            return view;
        }
    }

    sealed class XamlLoader
    {
        const string X = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string XF = "http://xamarin.com/schemas/2014/forms";
        static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>
        {
            [X + ":String"] = typeof(string), [X + ":Double"] = typeof(double), [X + ":Int32"] = typeof(int),
            [X + ":Boolean"] = typeof(bool), [X + ":Single"] = typeof(float), [X + ":Object"] = typeof(object),
        };

        readonly object _root;
        readonly NameScope _scope;
        readonly List<object> _stack;

        XamlLoader(object root, NameScope scope, List<object> stack)
        {
            _root = root;
            _scope = scope;
            _stack = stack;
        }

        internal static void Load(object root, Type type)
        {
            var xaml = type.Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Select(n => XDocument.Load(type.Assembly.GetManifestResourceStream(n)).Root)
                .FirstOrDefault(r => (string)r.Attribute(XName.Get("Class", X)) == type.FullName)
                ?? throw new XamlParseException("No embedded XAML has x:Class " + type.FullName);
            var scope = new NameScope();
            if (root is Element e)
            {
                e.Scope = scope;
            }
            new XamlLoader(root, scope, new List<object> { root }).Fill(root, xaml);
        }

        object Build(XElement el)
        {
            if (el.Name.NamespaceName == XF && el.Name.LocalName == "OnPlatform")
            {
                var on = el.Elements().FirstOrDefault(o => ((string)o.Attribute("Platform") ?? "").Split(',').Any(p => p.Trim() == Device.RuntimePlatform));
                // Only the Value attribute of the matching On element is read, and no match gives
                // null; the Xamarin.Forms OnPlatform also falls back to its Default value when no
                // platform matches.
                return on == null ? null : Conv.To(Value(on.Attribute("Value").Value), ResolveType(el, (string)el.Attribute(XName.Get("TypeArguments", X))));
            }
            if (el.Name.NamespaceName == XF && el.Name.LocalName == "DataTemplate")
            {
                var content = el.Elements().First();
                var stack = _stack.ToList();
                return new DataTemplate(() =>
                {
                    var loader = new XamlLoader(_root, new NameScope(_scope), stack);
                    var o = loader.Build(content);
                    if (o is Element e)
                    {
                        e.Scope = loader._scope;
                    }
                    return o;
                });
            }
            var type = ResolveType(el, null);
            var obj = Activator.CreateInstance(type);
            _stack.Add(obj);
            Fill(obj, el);
            _stack.RemoveAt(_stack.Count - 1);
            return obj;
        }

        void Fill(object obj, XElement el)
        {
            foreach (var a in el.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                var ns = a.Name.NamespaceName;
                if (ns == X && a.Name.LocalName == "Name")
                {
                    _scope.Register(a.Value, obj);
                    if (obj is Element e)
                    {
                        e.StyleId = a.Value;
                    }
                }
                else if (ns == "" || ns == XF || ns.StartsWith("clr-namespace:"))
                {
                    var dot = a.Name.LocalName.IndexOf('.');
                    if (dot < 0)
                    {
                        SetAttribute(obj, a.Name.LocalName, a.Value);
                    }
                    else
                    {
                        var owner = Resolve(ns == "" ? XF : ns, a.Name.LocalName.Substring(0, dot));
                        var bp = (BindableProperty)owner.GetField(a.Name.LocalName.Substring(dot + 1) + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);
                        ((BindableObject)obj).SetValue(bp, Value(a.Value));
                    }
                }
            }
            var children = el.Elements().ToList();
            if (obj is ResourceDictionary rd)
            {
                // Each child is stored under its x:Key alone, whereas Xamarin.Forms also accepts a
                // Style with no key and stores it as an implicit style for its TargetType.
                children.ForEach(c => rd[(string)c.Attribute(XName.Get("Key", X))] = Build(c));
                return;
            }
            foreach (var pe in children.Where(c => c.Name.LocalName.Contains('.')))
            {
                Assign(obj, pe.Name.LocalName.Substring(pe.Name.LocalName.IndexOf('.') + 1), pe.Elements());
            }
            var content = children.Where(c => !c.Name.LocalName.Contains('.')).ToList();
            if (content.Count > 0)
            {
                var cp = obj.GetType().GetCustomAttribute<ContentPropertyAttribute>(true) ?? throw new XamlParseException(obj.GetType() + " takes no content");
                Assign(obj, cp.Name, content);
            }
        }

        void Assign(object obj, string name, IEnumerable<XElement> elements)
        {
            var values = elements.Select(Build).ToList();
            var p = Property(obj.GetType(), name);
            if (values.Count == 1 && p.CanWrite && (values[0] == null || p.PropertyType.IsInstanceOfType(values[0])))
            {
                p.SetValue(obj, values[0]);
            }
            else if (p.GetValue(obj) is IList list)
            {
                values.ForEach(v => list.Add(v));
            }
            else
            {
                throw new XamlParseException($"Cannot set {name} on {obj.GetType()}");
            }
        }

        void SetAttribute(object obj, string name, string text)
        {
            var ev = obj.GetType().GetEvent(name);
            if (ev != null)
            {
                MethodInfo m = null;
                for (var t = _root.GetType(); m == null && t != null; t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == text && x.GetParameters().Length == 2);
                }
                ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, _root, m ?? throw new XamlParseException($"No handler {text} on {_root.GetType()}")));
                return;
            }
            var value = Value(text);
            if (value is Binding b)
            {
                ((BindableObject)obj).SetBinding(name, b);
            }
            else
            {
                SetMember(obj, name, value);
            }
        }

        internal static void SetMember(object target, string name, object value)
        {
            var p = Property(target.GetType(), name);
            if (p.CanWrite)
            {
                p.SetValue(target, Conv.To(value, p.PropertyType));
            }
        }

        static PropertyInfo Property(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null)
                {
                    return p;
                }
            }
            throw new XamlParseException($"No property {name} on {type}");
        }

        object Value(string text)
        {
            if (!text.Trim().StartsWith("{") || text.StartsWith("{}"))
            {
                return text.StartsWith("{}") ? text.Substring(2) : text;
            }
            text = text.Trim();
            var inner = text.Substring(1, text.Length - 2).Trim();
            var sp = inner.IndexOf(' ');
            var name = sp < 0 ? inner : inner.Substring(0, sp);
            var args = new List<string>();
            int depth = 0, start = sp < 0 ? inner.Length : sp + 1;
            for (var i = start; i <= inner.Length; i++)
            {
                if (i == inner.Length || (inner[i] == ',' && depth == 0))
                {
                    args.Add(inner.Substring(start, i - start).Trim());
                    start = i + 1;
                }
                else
                {
                    depth += inner[i] == '{' ? 1 : inner[i] == '}' ? -1 : 0;
                }
            }
            args.RemoveAll(s => s == "");
            string Arg(string key) => args.Where(s => s.StartsWith(key + "=") || !s.Contains('=')).Select(s => s.Contains('=') ? s.Substring(s.IndexOf('=') + 1).Trim() : s).FirstOrDefault();
            switch (name)
            {
                case "Binding":
                    var b = new Binding(args.Any(s => !s.Contains('=')) || args.Any(s => s.StartsWith("Path=")) ? Arg("Path") : null);
                    var source = args.FirstOrDefault(s => s.StartsWith("Source="));
                    b.Source = source == null ? null : Value(source.Substring(7).Trim());
                    var mode = args.FirstOrDefault(s => s.StartsWith("Mode="));
                    b.Mode = mode == null ? BindingMode.Default : (BindingMode)Enum.Parse(typeof(BindingMode), mode.Substring(5).Trim());
                    b.StringFormat = args.FirstOrDefault(s => s.StartsWith("StringFormat="))?.Substring(13).Trim().Trim('\'');
                    return b;
                case "StaticResource":
                    var key = Arg("Key");
                    for (var i = _stack.Count - 1; i >= 0; i--)
                    {
                        var dict = _stack[i] as ResourceDictionary ?? (_stack[i] as VisualElement)?.Resources;
                        if (dict != null && dict.TryGetValue(key, out var r))
                        {
                            return r;
                        }
                    }
                    if (Application.Current?.Resources.TryGetValue(key, out var ar) == true)
                    {
                        return ar;
                    }
                    throw new XamlParseException("StaticResource not found for key " + key);
                case "x:Reference":
                    return _scope.Find(Arg("Name")) ?? throw new XamlParseException("x:Reference not found: " + Arg("Name"));
                case "x:Null":
                    return null;
                // Only Binding, StaticResource, x:Reference and x:Null are recognised. Any other
                // markup extension throws, including x:Static, x:Type and DynamicResource, which
                // Xamarin.Forms supports.
                default:
                    throw new XamlParseException("Unknown markup extension " + name);
            }
        }

        Type ResolveType(XElement el, string prefixed)
        {
            if (prefixed == null)
            {
                return Resolve(el.Name.NamespaceName, el.Name.LocalName);
            }
            var colon = prefixed.IndexOf(':');
            return Resolve((colon < 0 ? el.GetDefaultNamespace() : el.GetNamespaceOfPrefix(prefixed.Substring(0, colon))).NamespaceName, prefixed.Substring(colon + 1));
        }

        static Type Resolve(string ns, string name)
        {
            lock (_types)
            {
                if (_types.TryGetValue(ns + ":" + name, out var cached))
                {
                    return cached;
                }
                // The assembly= part of a clr-namespace is dropped, and every assembly already
                // loaded in the domain is searched for the type. Xamarin.Forms instead resolves
                // the type in the named assembly.
                var clr = ns == XF ? "Xamarin.Forms" : ns.StartsWith("clr-namespace:") ? ns.Substring(14).Split(';')[0] : null;
                var full = clr + "." + name;
                var type = clr == null ? null : AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).FirstOrDefault(t => t != null);
                return _types[ns + ":" + name] = type ?? throw new XamlParseException($"Type {name} not found in {ns}");
            }
        }
    }
}
