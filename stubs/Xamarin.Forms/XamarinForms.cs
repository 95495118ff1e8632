// Stand-in for Xamarin.Forms: a plain object model with the real names (no drawing), enough for the app's
// pages, the XAML loader (XamarinFormsXaml.cs) and the console host (Host.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public sealed class BindableProperty
    {
        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public Type DeclaringType { get; private set; }
        public object DefaultValue { get; private set; }
        public BindingMode DefaultBindingMode { get; private set; }
        internal string Key { get; private set; }
        internal BindingPropertyChangedDelegate Changed { get; private set; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null)
        {
            // validateValue is dropped, so no value is ever rejected, whereas Xamarin.Forms throws
            // ArgumentException when the validator returns false.
            return Make(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged, propertyName);
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null)
        {
            return Make(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, propertyChanged, declaringType.FullName + "." + propertyName);
        }

        static BindableProperty Make(string name, Type type, Type declaring, object def, BindingMode mode, BindingPropertyChangedDelegate changed, string key)
        {
            if (def == null && type.IsValueType)
            {
                def = Activator.CreateInstance(type);
            }
            return new BindableProperty { PropertyName = name, ReturnType = type, DeclaringType = declaring, DefaultValue = def, DefaultBindingMode = mode, Changed = changed, Key = key };
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        static readonly HashSet<string> _twoWay = new HashSet<string> { "Text", "IsToggled", "IsChecked", "SelectedItem", "SelectedIndex", "Date", "Time" };
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly List<BindingExpression> _bindings = new List<BindingExpression>();
        object _context;
        bool _contextSet;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;
        internal event PropertyChangedEventHandler AnyPropertyChanged;

        public object BindingContext
        {
            get => _context;
            set
            {
                _contextSet = value != null;
                SetInheritedContext(value);
            }
        }

        internal virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();

        internal void SetInheritedContext(object value)
        {
            if (ReferenceEquals(_context, value))
            {
                return;
            }
            _context = value;
            foreach (var b in _bindings.Where(b => b.Binding.Source == null).ToList())
            {
                b.Apply();
            }
            OnBindingContextChanged();
            OnPropertyChanged(nameof(BindingContext));
            foreach (var child in LogicalChildren.ToList())
            {
                child.InheritFrom(this);
            }
        }

        internal void InheritFrom(BindableObject parent)
        {
            if (!_contextSet)
            {
                SetInheritedContext(parent?._context);
            }
        }

        protected virtual void OnBindingContextChanged()
        {
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            AnyPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            foreach (var b in _bindings.ToArray())
            {
                // Default mode is not resolved from the property's DefaultBindingMode as in
                // Xamarin.Forms: it writes back only for the fixed names above, and Text only on
                // an InputView, so Entry.Text flows both ways while Label.Text stays one-way.
                // OneWayToSource never writes back here, and Apply still pushes source to target
                // for it.
                if (b.Property == propertyName && (b.Binding.Mode == BindingMode.TwoWay || (b.Binding.Mode == BindingMode.Default && _twoWay.Contains(propertyName) && (this is InputView || propertyName != "Text"))))
                {
                    b.WriteBack();
                }
            }
        }

        public object GetValue(BindableProperty property)
        {
            return _values.TryGetValue(property.Key, out var v) ? v : property.DefaultValue;
        }

        public void SetValue(BindableProperty property, object value)
        {
            var old = GetValue(property);
            // Values go through Conv.To first, so a string such as "#FF0000" becomes
            // Color.FromHex's red and null for a value type becomes its default, whereas
            // Xamarin.Forms SetValue throws ArgumentException for a value it cannot convert.
            value = Conv.To(value, property.ReturnType);
            if (Equals(old, value))
            {
                return;
            }
            _values[property.Key] = value;
            property.Changed?.Invoke(this, old, value);
            OnPropertyChanged(property.PropertyName);
        }

        public void ClearValue(BindableProperty property)
        {
            SetValue(property, property.DefaultValue);
        }

        protected T Get<T>(T defaultValue = default, [CallerMemberName] string name = null)
        {
            return _values.TryGetValue(name, out var v) ? (T)v : defaultValue;
        }

        protected bool Set<T>(T value, [CallerMemberName] string name = null)
        {
            if (_values.TryGetValue(name, out var old) && Equals(old, value))
            {
                return false;
            }
            _values[name] = value;
            OnPropertyChanged(name);
            return true;
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            SetBinding(targetProperty.PropertyName, binding);
        }

        internal void SetBinding(string property, BindingBase binding)
        {
            _bindings.RemoveAll(b => b.Property == property);
            var e = new BindingExpression(this, property, (Binding)binding);
            _bindings.Add(e);
            e.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            _bindings.RemoveAll(b => b.Property == property.PropertyName);
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default, object converter = null, string stringFormat = null)
        {
            // The converter argument is ignored, as in the Binding constructor below.
            self.SetBinding(targetProperty, new Binding(path, mode) { StringFormat = stringFormat });
        }
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding()
        {
        }

        /// <summary>
        /// converter and converterParameter are accepted but never stored or used, so no
        /// IValueConverter runs on bound values, unlike Xamarin.Forms.
        /// </summary>
        public Binding(string path, BindingMode mode = BindingMode.Default, object converter = null, object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }
        public object Source { get; set; }
    }

    sealed class BindingExpression
    {
        readonly BindableObject _target;
        readonly List<Action> _unsubscribe = new List<Action>();
        object _leaf;
        string _leafName;

        public BindingExpression(BindableObject target, string property, Binding binding)
        {
            _target = target;
            Property = property;
            Binding = binding;
        }

        public string Property { get; }
        public Binding Binding { get; }

        public void Apply()
        {
            _unsubscribe.ForEach(u => u());
            _unsubscribe.Clear();
            object value = Binding.Source ?? _target.BindingContext;
            if (value == null)
            {
                return;
            }
            var parts = string.IsNullOrEmpty(Binding.Path) || Binding.Path == "." ? new string[0] : Binding.Path.Split('.');
            _leaf = null;
            for (var i = 0; i < parts.Length && value != null; i++)
            {
                Watch(value, parts[i]);
                _leaf = value;
                _leafName = parts[i];
                value = value.GetType().GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) is PropertyInfo declared
                    ? declared.GetValue(value)
                    : value.GetType().GetProperties().FirstOrDefault(p => p.Name == parts[i] && p.GetIndexParameters().Length == 0)?.GetValue(value);
            }
            if (Binding.StringFormat != null)
            {
                value = string.Format(Binding.StringFormat, value);
            }
            Xaml.XamlLoader.SetMember(_target, Property, value);
        }

        void Watch(object source, string name)
        {
            PropertyChangedEventHandler h = (s, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                {
                    Apply();
                }
            };
            var ev = source.GetType().GetEvents().Where(x => x.Name == "PropertyChanged" && x.EventHandlerType == typeof(PropertyChangedEventHandler))
                .OrderByDescending(x => Depth(x.DeclaringType)).FirstOrDefault();
            if (ev != null)
            {
                ev.AddEventHandler(source, h);
                _unsubscribe.Add(() => ev.RemoveEventHandler(source, h));
            }
            else if (source is INotifyPropertyChanged npc)
            {
                npc.PropertyChanged += h;
                _unsubscribe.Add(() => npc.PropertyChanged -= h);
            }
            if (source is BindableObject bo && (ev == null || ev.DeclaringType != typeof(BindableObject)))
            {
                bo.AnyPropertyChanged += h;
                _unsubscribe.Add(() => bo.AnyPropertyChanged -= h);
            }
        }

        static int Depth(Type t)
        {
            var d = 0;
            for (; t != null; t = t.BaseType)
            {
                d++;
            }
            return d;
        }

        public void WriteBack()
        {
            var p = _leaf?.GetType().GetProperties().FirstOrDefault(x => x.Name == _leafName && x.CanWrite);
            if (p != null)
            {
                var v = Conv.To(_target.GetType().GetProperties().First(x => x.Name == Property).GetValue(_target), p.PropertyType);
                if (!Equals(p.GetValue(_leaf), v))
                {
                    p.SetValue(_leaf, v);
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    sealed class NameScope
    {
        readonly Dictionary<string, object> _names = new Dictionary<string, object>();
        readonly NameScope _parent;

        public NameScope(NameScope parent = null)
        {
            _parent = parent;
        }

        public void Register(string name, object item) => _names[name] = item;
        public object Find(string name) => _names.TryGetValue(name, out var o) ? o : _parent?.Find(name);
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                if (e.Scope != null)
                {
                    return (T)e.Scope.Find(name);
                }
            }
            return default;
        }
    }

    public class Element : BindableObject
    {
        Element _parent;

        public Element Parent
        {
            get => _parent;
            set
            {
                if (_parent == value)
                {
                    return;
                }
                _parent = value;
                InheritFrom(value);
                OnParentSet();
                OnPropertyChanged(nameof(Parent));
            }
        }

        internal NameScope Scope { get; set; }
        public IList<Effect> Effects { get; } = new List<Effect>();
        public string StyleId { get; set; }
        public string AutomationId { get; set; }
        public string ClassId { get; set; }

        protected virtual void OnParentSet()
        {
        }

        internal void SetChild<T>(T old, T value, [CallerMemberName] string name = null) where T : Element
        {
            if (Set(value, name))
            {
                if (old != null)
                {
                    old.Parent = null;
                }
                Adopt(value);
            }
        }

        internal void Adopt(Element child)
        {
            if (child != null)
            {
                child.Parent = this;
            }
        }
    }

    sealed class ElementCollection<T> : ObservableCollection<T> where T : Element
    {
        readonly Element _owner;

        public ElementCollection(Element owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            _owner.Adopt(item);
        }

        protected override void SetItem(int index, T item)
        {
            this[index].Parent = null;
            base.SetItem(index, item);
            _owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var e in this)
            {
                e.Parent = null;
            }
            base.ClearItems();
        }
    }

    public class Effect
    {
        public string ResolveId { get; protected set; }
    }

    public class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId)
        {
            ResolveId = effectId;
        }
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
    }

    public class NavigableElement : Element
    {
        public INavigation Navigation => Nav.For(this);
    }

    public class VisualElement : NavigableElement
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double Opacity { get => Get(1.0); set => Set(value); }
        public double Scale { get => Get(1.0); set => Set(value); }
        public double WidthRequest { get => Get(-1.0); set => Set(value); }
        public double HeightRequest { get => Get(-1.0); set => Set(value); }
        public double MinimumWidthRequest { get => Get(-1.0); set => Set(value); }
        public double MinimumHeightRequest { get => Get(-1.0); set => Set(value); }
        public bool InputTransparent { get => Get<bool>(); set => Set(value); }
        /// <summary>
        /// Falls back to 360 by 40 when no size is requested, where Xamarin.Forms reports -1 until
        /// a layout pass has sized the element.
        /// </summary>
        public double Width => WidthRequest > 0 ? WidthRequest : 360;
        public double Height => HeightRequest > 0 ? HeightRequest : 40;
        public bool IsFocused { get => Get<bool>(); private set => Set(value); }
        public ResourceDictionary Resources { get => Get<ResourceDictionary>() ?? (Resources = new ResourceDictionary()); set => Set(value); }

        /// <summary>
        /// Only sets IsFocused: no platform focus request is made, the result is always true, and
        /// no Focused or Unfocused event exists here.
        /// </summary>
        public bool Focus()
        {
            IsFocused = true;
            return true;
        }

        public void Unfocus()
        {
            IsFocused = false;
        }
    }

    public class View : VisualElement
    {
        public View()
        {
            GestureRecognizers = new ElementCollection<Element>(this).AsGestures();
        }

        public IList<IGestureRecognizer> GestureRecognizers { get; }
        public LayoutOptions HorizontalOptions { get => Get(LayoutOptions.Fill); set => Set(value); }
        public LayoutOptions VerticalOptions { get => Get(LayoutOptions.Fill); set => Set(value); }
        public Thickness Margin { get => Get<Thickness>(); set => Set(value); }
        internal override IEnumerable<Element> LogicalChildren => GestureRecognizers.OfType<Element>();
    }

    static class GestureListExtensions
    {
        public static IList<IGestureRecognizer> AsGestures(this ElementCollection<Element> inner) => new GestureList(inner);

        sealed class GestureList : Collection<IGestureRecognizer>
        {
            readonly ElementCollection<Element> _inner;

            public GestureList(ElementCollection<Element> inner)
            {
                _inner = inner;
            }

            protected override void InsertItem(int index, IGestureRecognizer item)
            {
                base.InsertItem(index, item);
                _inner.Insert(index, (Element)item);
            }

            protected override void RemoveItem(int index)
            {
                base.RemoveItem(index);
                _inner.RemoveAt(index);
            }

            protected override void ClearItems()
            {
                base.ClearItems();
                _inner.Clear();
            }
        }
    }

    public interface IGestureRecognizer : INotifyPropertyChanged
    {
    }

    public class GestureRecognizer : Element, IGestureRecognizer
    {
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer));

        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public int NumberOfTapsRequired { get; set; } = 1;
        public event EventHandler Tapped;

        /// <summary>
        /// One call counts as a complete gesture; NumberOfTapsRequired is never consulted.
        /// </summary>
        internal void SendTapped(Element sender)
        {
            if (Command?.CanExecute(CommandParameter) ?? true)
            {
                Command?.Execute(CommandParameter);
            }
            Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
        }
    }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }

    /// <summary>
    /// No measure or arrange pass exists: padding, spacing, options and the attached row, column
    /// and bounds values are stored and read back but never place anything.
    /// </summary>
    [ContentProperty("Children")]
    public abstract class Layout : View
    {
        public Thickness Padding { get => Get<Thickness>(); set => Set(value); }
    }

    public abstract class Layout<T> : Layout where T : View
    {
        protected Layout()
        {
            Children = new ElementCollection<T>(this);
        }

        public IList<T> Children { get; }
        internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren.Concat(Children);
    }

    public enum StackOrientation { Vertical, Horizontal }

    public class StackLayout : Layout<View>
    {
        public StackOrientation Orientation { get => Get<StackOrientation>(); set => Set(value); }
        public double Spacing { get => Get(6.0); set => Set(value); }
    }

    public class AbsoluteLayout : Layout<View>
    {
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rectangle), typeof(AbsoluteLayout), new Rectangle(0, 0, -1, -1));
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);
        public const double AutoSize = -1;

        public static Rectangle GetLayoutBounds(BindableObject bindable) => (Rectangle)bindable.GetValue(LayoutBoundsProperty);
        public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);
    }

    [Flags]
    public enum AbsoluteLayoutFlags { None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8, PositionProportional = 3, SizeProportional = 12, All = 15 }

    public class Grid : Layout<View>
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);

        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();
        public double RowSpacing { get => Get(6.0); set => Set(value); }
        public double ColumnSpacing { get => Get(6.0); set => Set(value); }

        public static int GetRow(BindableObject b) => (int)b.GetValue(RowProperty);
        public static void SetRow(BindableObject b, int value) => b.SetValue(RowProperty, value);
        public static int GetColumn(BindableObject b) => (int)b.GetValue(ColumnProperty);
        public static void SetColumn(BindableObject b, int value) => b.SetValue(ColumnProperty, value);
        public static int GetRowSpan(BindableObject b) => (int)b.GetValue(RowSpanProperty);
        public static void SetRowSpan(BindableObject b, int value) => b.SetValue(RowSpanProperty, value);
        public static int GetColumnSpan(BindableObject b) => (int)b.GetValue(ColumnSpanProperty);
        public static void SetColumnSpan(BindableObject b, int value) => b.SetValue(ColumnSpanProperty, value);
    }

    public sealed class RowDefinitionCollection : List<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : List<ColumnDefinition>
    {
    }

    public sealed class RowDefinition : BindableObject
    {
        public GridLength Height { get => Get(GridLength.Star); set => Set(value); }
    }

    public sealed class ColumnDefinition : BindableObject
    {
        public GridLength Width { get => Get(GridLength.Star); set => Set(value); }
    }

    [ContentProperty("Content")]
    public class ContentView : Layout
    {
        public View Content
        {
            get => Get<View>();
            set => SetChild(Content, value);
        }

        internal override IEnumerable<Element> LogicalChildren => Content == null ? base.LogicalChildren : base.LogicalChildren.Concat(new[] { Content });
    }

    public class Frame : ContentView
    {
        public bool HasShadow { get => Get(true); set => Set(value); }
        public Color BorderColor { get => Get(Color.Default); set => Set(value); }
        public float CornerRadius { get => Get(-1f); set => Set(value); }
    }

    public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }

    [ContentProperty("Content")]
    public class ScrollView : Layout
    {
        public View Content
        {
            get => Get<View>();
            set
            {
                if (Set(value))
                {
                    Adopt(value);
                }
            }
        }

        public ScrollOrientation Orientation { get => Get<ScrollOrientation>(); set => Set(value); }
        internal override IEnumerable<Element> LogicalChildren => Content == null ? base.LogicalChildren : base.LogicalChildren.Concat(new[] { Content });
        /// <summary>
        /// Both overloads complete at once without scrolling, unlike Xamarin.Forms.
        /// </summary>
        public Task ScrollToAsync(double x, double y, bool animated) => Task.CompletedTask;
        public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated) => Task.CompletedTask;
    }

    public enum TextAlignment { Start, Center, End }
    [Flags]
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    [Flags]
    public enum TextDecorations { None = 0, Underline = 1, Strikethrough = 2 }
    public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
    public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }

    [ContentProperty("Text")]
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Label), Color.Default);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public double FontSize { get => Get(14.0); set => Set(value); }
        public string FontFamily { get => Get<string>(); set => Set(value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(); set => Set(value); }
        public TextAlignment HorizontalTextAlignment { get => Get<TextAlignment>(); set => Set(value); }
        public TextAlignment VerticalTextAlignment { get => Get<TextAlignment>(); set => Set(value); }
        public LineBreakMode LineBreakMode { get => Get(LineBreakMode.WordWrap); set => Set(value); }
        public TextDecorations TextDecorations { get => Get<TextDecorations>(); set => Set(value); }
        public int MaxLines { get => Get(-1); set => Set(value); }
        public Thickness Padding { get => Get<Thickness>(); set => Set(value); }

        public FormattedString FormattedText
        {
            get => Get<FormattedString>();
            set
            {
                if (Set(value))
                {
                    Adopt(value);
                }
            }
        }

        internal override IEnumerable<Element> LogicalChildren => FormattedText == null ? base.LogicalChildren : base.LogicalChildren.Concat(new[] { FormattedText });
    }

    [ContentProperty("Spans")]
    public class FormattedString : Element
    {
        public FormattedString()
        {
            Spans = new ElementCollection<Span>(this);
        }

        public IList<Span> Spans { get; }
        internal override IEnumerable<Element> LogicalChildren => Spans;
        public override string ToString() => string.Concat(Spans.Select(s => s.Text));
    }

    [ContentProperty("Text")]
    public class Span : Element
    {
        public Span()
        {
            GestureRecognizers = new ElementCollection<Element>(this).AsGestures();
        }

        public IList<IGestureRecognizer> GestureRecognizers { get; }
        public string Text { get => Get<string>(); set => Set(value); }
        public Color TextColor { get => Get(Color.Default); set => Set(value); }
        public TextDecorations TextDecorations { get => Get<TextDecorations>(); set => Set(value); }
        internal override IEnumerable<Element> LogicalChildren => GestureRecognizers.OfType<Element>();
    }

    public class Button : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Button));
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(Button));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => Get<object>(); set => Set(value); }
        public Color TextColor { get => Get(Color.Default); set => Set(value); }
        public Color BorderColor { get => Get(Color.Default); set => Set(value); }
        public double BorderWidth { get => Get(-1.0); set => Set(value); }
        public int CornerRadius { get => Get(-1); set => Set(value); }
        public string FontFamily { get => Get<string>(); set => Set(value); }
        public double FontSize { get => Get(14.0); set => Set(value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(); set => Set(value); }
        public event EventHandler Clicked;
        public event EventHandler Pressed;
        public event EventHandler Released;

        /// <summary>
        /// Pressed and Released fire first, then the command if CanExecute allows, then Clicked;
        /// IsEnabled is not checked here, whereas Xamarin.Forms ignores clicks on a disabled
        /// button.
        /// </summary>
        public void SendClicked()
        {
            Pressed?.Invoke(this, EventArgs.Empty);
            Released?.Invoke(this, EventArgs.Empty);
            if (Command?.CanExecute(CommandParameter) ?? true)
            {
                Command?.Execute(CommandParameter);
            }
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Keyboard
    {
        public static Keyboard Default { get; } = new Keyboard();
        public static Keyboard Chat { get; } = new Keyboard();
        public static Keyboard Email { get; } = new Keyboard();
        public static Keyboard Numeric { get; } = new Keyboard();
        public static Keyboard Plain { get; } = new Keyboard();
        public static Keyboard Telephone { get; } = new Keyboard();
        public static Keyboard Text { get; } = new Keyboard();
        public static Keyboard Url { get; } = new Keyboard();
    }

    public enum ReturnType { Default, Done, Go, Next, Search, Send }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }

        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public class InputView : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(InputView), null, BindingMode.TwoWay);

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set
            {
                var old = Text;
                SetValue(TextProperty, value);
                if (old != Text)
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs(old, Text));
                }
            }
        }

        public string Placeholder { get => Get<string>(); set => Set(value); }
        public Keyboard Keyboard { get => Get(Keyboard.Default); set => Set(value); }
        public bool IsSpellCheckEnabled { get => Get(true); set => Set(value); }
        public bool IsReadOnly { get => Get<bool>(); set => Set(value); }
        public int MaxLength { get => Get(int.MaxValue); set => Set(value); }
        public Color TextColor { get => Get(Color.Default); set => Set(value); }
        public double FontSize { get => Get(14.0); set => Set(value); }
        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class Entry : InputView
    {
        public bool IsPassword { get => Get<bool>(); set => Set(value); }
        public bool IsTextPredictionEnabled { get => Get(true); set => Set(value); }
        public ReturnType ReturnType { get => Get<ReturnType>(); set => Set(value); }
        public ICommand ReturnCommand { get => Get<ICommand>(); set => Set(value); }
        public TextAlignment HorizontalTextAlignment { get => Get<TextAlignment>(); set => Set(value); }
        public event EventHandler Completed;

        /// <summary>
        /// ReturnCommand runs with a null parameter and without a CanExecute check; there is no
        /// ReturnCommandParameter as in Xamarin.Forms, and IsEnabled is not consulted.
        /// </summary>
        public void SendCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
            ReturnCommand?.Execute(null);
        }
    }

    public class Editor : InputView
    {
        public event EventHandler Completed;
        public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public class SearchBar : InputView
    {
        public ICommand SearchCommand { get => Get<ICommand>(); set => Set(value); }
        public event EventHandler SearchButtonPressed;

        /// <summary>
        /// Executes SearchCommand with the current Text and without a CanExecute or IsEnabled
        /// check, where Xamarin.Forms passes SearchCommandParameter and skips the command when it
        /// cannot execute.
        /// </summary>
        public void OnSearchButtonPressed()
        {
            SearchCommand?.Execute(Text);
            SearchButtonPressed?.Invoke(this, EventArgs.Empty);
        }
    }

    public enum Aspect { AspectFit, AspectFill, Fill }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Image));

        public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
        public Aspect Aspect { get => Get<Aspect>(); set => Set(value); }
    }

    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = _ => Task.FromResult(stream()) };
        /// <summary>
        /// Every string becomes a FileImageSource, including absolute web addresses, which
        /// Xamarin.Forms turns into a UriImageSource.
        /// </summary>
        public static implicit operator ImageSource(string source) => source == null ? null : FromFile(source);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }
        public override string ToString() => File;
    }

    public sealed class StreamImageSource : ImageSource
    {
        public Func<CancellationToken, Task<Stream>> Stream { get; set; }
        public override string ToString() => "(image)";
    }

    public sealed class FontImageSource : ImageSource
    {
        public string FontFamily { get; set; }
        public string Glyph { get; set; }
        public double Size { get; set; } = 30;
        public Color Color { get; set; }
        public override string ToString() => Glyph;
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class Switch : View
    {
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(nameof(IsToggled), typeof(bool), typeof(Switch), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((Switch)b).Toggled?.Invoke(b, new ToggledEventArgs((bool)n)));

        public bool IsToggled { get => (bool)GetValue(IsToggledProperty); set => SetValue(IsToggledProperty, value); }
        public Color OnColor { get => Get(Color.Default); set => Set(value); }
        public event EventHandler<ToggledEventArgs> Toggled;
    }

    public class CheckedChangedEventArgs : EventArgs
    {
        public CheckedChangedEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class CheckBox : View
    {
        public bool IsChecked
        {
            get => Get<bool>();
            set
            {
                if (Set(value))
                {
                    CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value));
                }
            }
        }

        public Color Color { get => Get(Color.Default); set => Set(value); }
        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
    }

    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate)
        {
            OldDate = oldDate;
            NewDate = newDate;
        }

        public DateTime OldDate { get; }
        public DateTime NewDate { get; }
    }

    public class DatePicker : View
    {
        /// <summary>
        /// Time of day is stripped as in Xamarin.Forms, but the value is not clamped to MinimumDate
        /// and MaximumDate, so a date outside them is stored as given.
        /// </summary>
        public DateTime Date
        {
            get => Get(DateTime.Today);
            set
            {
                var old = Date;
                if (Set(value.Date) && old != value.Date)
                {
                    DateSelected?.Invoke(this, new DateChangedEventArgs(old, value.Date));
                }
            }
        }

        public DateTime MinimumDate { get => Get(new DateTime(1900, 1, 1)); set => Set(value); }
        public DateTime MaximumDate { get => Get(new DateTime(2100, 12, 31)); set => Set(value); }
        public string Format { get => Get("d"); set => Set(value); }
        public event EventHandler<DateChangedEventArgs> DateSelected;
    }

    public class TimePicker : View
    {
        public TimeSpan Time { get => Get(TimeSpan.Zero); set => Set(value); }
        public string Format { get => Get("t"); set => Set(value); }
    }

    public class Picker : View
    {
        public Picker()
        {
            var items = new ObservableCollection<string>();
            items.CollectionChanged += (s, e) => OnPropertyChanged(nameof(Items));
            Items = items;
        }

        public IList<string> Items { get; }
        public string Title { get => Get<string>(); set => Set(value); }
        public Color TextColor { get => Get(Color.Default); set => Set(value); }

        /// <summary>
        /// Items are copied once per assignment; later changes to an observable source are not
        /// tracked, unlike Xamarin.Forms, which refreshes Items on CollectionChanged.
        /// </summary>
        public IList ItemsSource
        {
            get => Get<IList>();
            set
            {
                if (Set(value))
                {
                    Items.Clear();
                    foreach (var i in value ?? new object[0])
                    {
                        Items.Add(Display(i));
                    }
                }
            }
        }

        public BindingBase ItemDisplayBinding { get; set; }

        public int SelectedIndex
        {
            get => Get(-1);
            set
            {
                if (Set(Math.Max(-1, Math.Min(value, Items.Count - 1))))
                {
                    OnPropertyChanged(nameof(SelectedItem));
                    SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public object SelectedItem
        {
            get => SelectedIndex < 0 ? null : ItemsSource != null ? ItemsSource[SelectedIndex] : Items[SelectedIndex];
            set => SelectedIndex = ItemsSource != null ? ItemsSource.IndexOf(value) : Items.IndexOf(value as string);
        }

        public event EventHandler SelectedIndexChanged;

        /// <summary>
        /// Only a single public property named by the binding's Path is read, so a dotted path such
        /// as "Owner.Name" finds no property and shows null text, where Xamarin.Forms evaluates the
        /// full binding.
        /// </summary>
        string Display(object item)
        {
            var path = (ItemDisplayBinding as Binding)?.Path;
            return path == null ? item?.ToString() : item?.GetType().GetProperty(path)?.GetValue(item)?.ToString();
        }
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get => Get<bool>(); set => Set(value); }
        public Color Color { get => Get(Color.Default); set => Set(value); }
    }

    public class BoxView : View
    {
        public Color Color { get => Get(Color.Default); set => Set(value); }
    }

    public enum WebNavigationEvent { Back = 1, Forward, NewPage, Refresh }
    public enum WebNavigationResult { Success = 1, Cancel, Timeout, Failure }

    public class WebNavigationEventArgs : EventArgs
    {
        protected WebNavigationEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url)
        {
            NavigationEvent = navigationEvent;
            Source = source;
            Url = url;
        }

        public WebNavigationEvent NavigationEvent { get; }
        public WebViewSource Source { get; }
        public string Url { get; }
    }

    public class WebNavigatingEventArgs : WebNavigationEventArgs
    {
        public WebNavigatingEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url) : base(navigationEvent, source, url)
        {
        }

        public bool Cancel { get; set; }
    }

    public class WebNavigatedEventArgs : WebNavigationEventArgs
    {
        public WebNavigatedEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url, WebNavigationResult result) : base(navigationEvent, source, url)
        {
            Result = result;
        }

        public WebNavigationResult Result { get; }
    }

    public abstract class WebViewSource : BindableObject
    {
        public static implicit operator WebViewSource(string url) => new UrlWebViewSource { Url = url };
        public static implicit operator WebViewSource(Uri url) => new UrlWebViewSource { Url = url?.AbsoluteUri };
    }

    public class UrlWebViewSource : WebViewSource
    {
        public string Url { get; set; }
    }

    public class WebView : View
    {
        public WebViewSource Source
        {
            get => Get<WebViewSource>();
            set
            {
                if (Set(value) && value != null)
                {
                    var url = (value as UrlWebViewSource)?.Url;
                    // Navigation is queued on the host loop with force set, so a handler that sets
                    // Cancel still gets Navigated (with result Cancel) and Source keeps the new
                    // value; no page content is ever loaded.
                    Host.Invoke(() => Navigate(url, value, true));
                }
            }
        }

        public event EventHandler<WebNavigatingEventArgs> Navigating;
        public event EventHandler<WebNavigatedEventArgs> Navigated;

        internal void Navigate(string url, WebViewSource source, bool force)
        {
            var e = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url);
            Navigating?.Invoke(this, e);
            if (e.Cancel && !force)
            {
                return;
            }
            if (!ReferenceEquals(source, Source))
            {
                Set<WebViewSource>(source, nameof(Source));
            }
            Navigated?.Invoke(this, new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, e.Cancel ? WebNavigationResult.Cancel : WebNavigationResult.Success));
        }
    }

    public class DataTemplate
    {
        readonly Func<object> _load;

        public DataTemplate(Func<object> loadTemplate)
        {
            _load = loadTemplate;
        }

        public DataTemplate(Type type) : this(() => Activator.CreateInstance(type))
        {
        }

        public object CreateContent() => _load();
    }

    public enum ScrollToPosition { MakeVisible, Start, Center, End }
    public enum SelectionMode { None, Single, Multiple }
    public enum ItemsUpdatingScrollMode { KeepItemsInView, KeepScrollOffset, KeepLastItemInView }

    public class ItemsView : View
    {
        readonly List<View> _itemViews = new List<View>();
        object _emptyView;

        public IEnumerable ItemsSource
        {
            get => Get<IEnumerable>();
            set
            {
                var old = ItemsSource;
                if (Set(value))
                {
                    if (old is INotifyCollectionChanged o)
                    {
                        o.CollectionChanged -= Rebuild;
                    }
                    if (value is INotifyCollectionChanged n)
                    {
                        n.CollectionChanged += Rebuild;
                    }
                    Rebuild(null, null);
                }
            }
        }

        public DataTemplate ItemTemplate
        {
            get => Get<DataTemplate>();
            set
            {
                if (Set(value))
                {
                    Rebuild(null, null);
                }
            }
        }

        public object EmptyView
        {
            get => _emptyView;
            set
            {
                _emptyView = value;
                Adopt(value as Element);
            }
        }

        public ItemsUpdatingScrollMode ItemsUpdatingScrollMode { get => Get<ItemsUpdatingScrollMode>(); set => Set(value); }
        public IReadOnlyList<View> ItemViews => _itemViews;

        internal override IEnumerable<Element> LogicalChildren => base.LogicalChildren.Concat(_itemViews).Concat(_itemViews.Count == 0 && _emptyView is Element e ? new[] { e } : new Element[0]);

        /// <summary>
        /// Both ScrollTo overloads do nothing here, while Xamarin.Forms scrolls the list.
        /// </summary>
        public void ScrollTo(object item, object group = null, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true)
        {
        }

        public void ScrollTo(int index, int groupIndex = -1, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true)
        {
        }

        /// <summary>
        /// Any change to the source rebuilds every item view from the template, with the item as
        /// its BindingContext, rather than updating only the changed items as Xamarin.Forms does.
        /// </summary>
        void Rebuild(object sender, NotifyCollectionChangedEventArgs e)
        {
            _itemViews.ForEach(v => v.Parent = null);
            _itemViews.Clear();
            foreach (var item in ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                var view = ItemTemplate?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                _itemViews.Add(view);
                Adopt(view);
            }
            OnPropertyChanged(nameof(ItemViews));
        }
    }

    public class StructuredItemsView : ItemsView
    {
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection)
        {
            PreviousSelection = previousSelection;
            CurrentSelection = currentSelection;
        }

        public IReadOnlyList<object> PreviousSelection { get; }
        public IReadOnlyList<object> CurrentSelection { get; }
    }

    public class SelectableItemsView : StructuredItemsView
    {
        public SelectionMode SelectionMode { get => Get<SelectionMode>(); set => Set(value); }
        public ICommand SelectionChangedCommand { get => Get<ICommand>(); set => Set(value); }

        public object SelectedItem
        {
            get => Get<object>();
            set
            {
                var old = SelectedItem;
                if (Set(value))
                {
                    // The command runs with a null parameter and no CanExecute check, where
                    // Xamarin.Forms passes SelectionChangedCommandParameter.
                    SelectionChangedCommand?.Execute(null);
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
                }
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }

    public class CollectionView : SelectableItemsView
    {
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public struct GridLength
    {
        public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);
        public static readonly GridLength Star = new GridLength(1, GridUnitType.Star);

        public GridLength(double value) : this(value, GridUnitType.Absolute)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;
        public static implicit operator GridLength(double value) => new GridLength(value);
    }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform)
        {
        }

        public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public static implicit operator Thickness(double uniform) => new Thickness(uniform);
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public struct LayoutOptions
    {
        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);

        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public struct Rectangle
    {
        public Rectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Color
    {
        public static readonly Color Default = new Color(-1, -1, -1, -1);
        public static readonly Color Accent = FromHex("#2196F3");
        public static readonly Color Transparent = new Color(1, 1, 1, 0);
        public static readonly Color Black = FromHex("#000000");
        public static readonly Color White = FromHex("#FFFFFF");
        public static readonly Color Red = FromHex("#FF0000");
        public static readonly Color DarkRed = FromHex("#8B0000");
        public static readonly Color Green = FromHex("#008000");
        public static readonly Color DarkGreen = FromHex("#006400");
        public static readonly Color LimeGreen = FromHex("#32CD32");
        public static readonly Color Blue = FromHex("#0000FF");
        public static readonly Color Yellow = FromHex("#FFFF00");
        public static readonly Color Orange = FromHex("#FFA500");
        public static readonly Color Gray = FromHex("#808080");
        public static readonly Color LightGray = FromHex("#D3D3D3");
        public static readonly Color DarkGray = FromHex("#A9A9A9");
        public static readonly Color DarkGoldenrod = FromHex("#B8860B");

        public Color(double r, double g, double b) : this(r, g, b, 1)
        {
        }

        public Color(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public bool IsDefault => this == Default;

        public static Color FromRgb(int r, int g, int b) => new Color(r / 255.0, g / 255.0, b / 255.0);
        public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        public static Color FromRgb(double r, double g, double b) => new Color(r, g, b);

        public static Color FromHex(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
            {
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            }
            var v = uint.Parse(hex, NumberStyles.HexNumber);
            return hex.Length == 8
                ? FromRgba((int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255, (int)(v >> 24))
                : FromRgb((int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255);
        }

        public Color WithAlpha(double alpha) => new Color(R, G, B, alpha);
        public string ToHex() => IsDefault ? "Default" : $"#{(int)(A * 255):X2}{(int)(R * 255):X2}{(int)(G * 255):X2}{(int)(B * 255):X2}";
        public override string ToString() => ToHex();
        public static bool operator ==(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B && a.A == b.A;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object obj) => obj is Color c && c == this;
        public override int GetHashCode() => (R, G, B, A).GetHashCode();
    }

    public class Easing
    {
        public static readonly Easing Linear = new Easing(x => x);
        public static readonly Easing SinIn = new Easing(x => 1 - Math.Cos(x * Math.PI / 2));
        public static readonly Easing SinOut = new Easing(x => Math.Sin(x * Math.PI / 2));
        public static readonly Easing SinInOut = new Easing(x => -Math.Cos(Math.PI * x) / 2 + 0.5);
        public static readonly Easing CubicIn = new Easing(x => x * x * x);
        public static readonly Easing CubicOut = new Easing(x => Math.Pow(x - 1, 3) + 1);
        public static readonly Easing CubicInOut = new Easing(x => x < 0.5 ? Math.Pow(x * 2, 3) / 2 : (Math.Pow((x - 1) * 2, 3) + 2) / 2);
        public static readonly Easing SpringIn = new Easing(x => x * x * (2.7 * x - 1.7));
        public static readonly Easing SpringOut = new Easing(x => (x - 1) * (x - 1) * (2.7 * (x - 1) + 1.7) + 1);
        /// <summary>
        /// Both are plain linear here, unlike the bounce curves in Xamarin.Forms.
        /// </summary>
        public static readonly Easing BounceIn = new Easing(x => x);
        public static readonly Easing BounceOut = new Easing(x => x);
        readonly Func<double, double> _f;

        public Easing(Func<double, double> easingFunc)
        {
            _f = easingFunc;
        }

        public double Ease(double v) => _f(v);
    }

    public static class ViewExtensions
    {
        /// <summary>
        /// Sets Opacity at once and returns false (finished), ignoring length and easing;
        /// Xamarin.Forms animates over length milliseconds. ScaleTo below behaves the same way for
        /// Scale.
        /// </summary>
        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null)
        {
            view.Opacity = opacity;
            return Task.FromResult(false);
        }

        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null)
        {
            view.Scale = scale;
            return Task.FromResult(false);
        }
    }

    public sealed class Command<T> : Command
    {
        public Command(Action<T> execute) : base(o => execute(Cast(o)))
        {
        }

        public Command(Action<T> execute, Func<T, bool> canExecute) : base(o => execute(Cast(o)), o => canExecute(Cast(o)))
        {
        }

        static T Cast(object o) => o == null ? default : (T)o;
    }

    public class Command : ICommand
    {
        readonly Action<object> _execute;
        readonly Func<object, bool> _canExecute;

        public Command(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public Command(Action execute, Func<bool> canExecute = null) : this(_ => execute(), canExecute == null ? null : new Func<object, bool>(_ => canExecute()))
        {
        }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);
        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public static class DesignMode
    {
        public static bool IsDesignModeEnabled => false;
    }

    public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";
        public const string UWP = "UWP";

        /// <summary>
        /// Always Android and Phone, whatever machine runs the code, so platform branches in
        /// callers take their Android path.
        /// </summary>
        public static string RuntimePlatform => Android;
        public static TargetIdiom Idiom => TargetIdiom.Phone;
        public static bool IsInvokeRequired => SynchronizationContext.Current != Host.MainContext;

        public static void BeginInvokeOnMainThread(Action action) => Host.Invoke(action);
        public static void OpenUri(Uri uri) => Host.OpenUri(uri);

        public static Task InvokeOnMainThreadAsync(Action action) => Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(action);

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Host.Invoke(() =>
            {
                if (!callback())
                {
                    timer.Dispose();
                }
            }), null, interval, interval);
        }

        /// <summary>
        /// Sizes come from a fixed table (Micro 10, Small 12, Large 22, Title 24, Header 96,
        /// anything else 14) whatever the element type, whereas Xamarin.Forms asks the platform.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType) => Conv.NamedSize(size);
        public static double GetNamedSize(NamedSize size, Element targetElement) => Conv.NamedSize(size);
    }

    public static class MessagingCenter
    {
        /// <summary>
        /// Each entry holds its subscriber strongly until Unsubscribe removes it, unlike
        /// Xamarin.Forms, which keeps subscribers through weak references so they can be collected.
        /// </summary>
        static readonly List<(string Message, Type Sender, Type Args, object Subscriber, Action<object, object> Callback, object Source)> _subs = new List<(string, Type, Type, object, Action<object, object>, object)>();

        public static void Send<TSender>(TSender sender, string message) where TSender : class => Deliver(message, typeof(TSender), null, sender, null);
        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class => Deliver(message, typeof(TSender), typeof(TArgs), sender, args);

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            lock (_subs)
            {
                _subs.Add((message, typeof(TSender), null, subscriber, (s, a) => callback((TSender)s), source));
            }
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            lock (_subs)
            {
                _subs.Add((message, typeof(TSender), typeof(TArgs), subscriber, (s, a) => callback((TSender)s, (TArgs)a), source));
            }
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class => Remove(subscriber, message, typeof(TSender), null);
        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class => Remove(subscriber, message, typeof(TSender), typeof(TArgs));

        static void Remove(object subscriber, string message, Type sender, Type args)
        {
            lock (_subs)
            {
                _subs.RemoveAll(s => s.Subscriber == subscriber && s.Message == message && s.Sender == sender && s.Args == args);
            }
        }

        static void Deliver(string message, Type sender, Type args, object s, object a)
        {
            List<Action<object, object>> targets;
            lock (_subs)
            {
                targets = _subs.Where(x => x.Message == message && x.Sender == sender && x.Args == args && (x.Source == null || x.Source == s)).Select(x => x.Callback).ToList();
            }
            targets.ForEach(t => t(s, a));
        }
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        void RemovePage(Page page);
        void InsertPageBefore(Page page, Page before);
    }

    sealed class Nav : INavigation
    {
        readonly NavigationPage _owner;

        Nav(NavigationPage owner)
        {
            _owner = owner;
        }

        internal static INavigation For(Element e)
        {
            var np = e as NavigationPage;
            for (var p = e; np == null && p != null; p = p.Parent)
            {
                np = p as NavigationPage;
            }
            return new Nav(np ?? Application.Current?.MainPage as NavigationPage);
        }

        NavigationPage Owner => _owner ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
        static List<Page> Modal => Application.Current.Modal;
        public IReadOnlyList<Page> NavigationStack => _owner?.Stack ?? new List<Page>();
        public IReadOnlyList<Page> ModalStack => Modal;
        public Task PushAsync(Page page) => Owner.PushAsync(page);
        /// <summary>
        /// Every overload that takes an animated flag drops it, including the modal ones below.
        /// </summary>
        public Task PushAsync(Page page, bool animated) => Owner.PushAsync(page);
        public Task<Page> PopAsync() => Owner.PopAsync();
        public Task<Page> PopAsync(bool animated) => Owner.PopAsync();
        public Task PopToRootAsync() => Owner.PopToRootAsync();
        public Task PopToRootAsync(bool animated) => Owner.PopToRootAsync();
        public Task PushModalAsync(Page page, bool animated) => PushModalAsync(page);
        public Task<Page> PopModalAsync(bool animated) => PopModalAsync();
        public void RemovePage(Page page) => Owner.Remove(page);
        public void InsertPageBefore(Page page, Page before) => Owner.Insert(page, before);

        public Task PushModalAsync(Page page)
        {
            Host.TopPage?.SendDisappearing();
            Modal.Add(page);
            page.Parent = Application.Current;
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            var page = Modal.LastOrDefault();
            if (page != null)
            {
                Modal.Remove(page);
                page.SendDisappearing();
                Host.TopPage?.SendAppearing();
            }
            return Task.FromResult(page);
        }
    }

    public class Page : VisualElement
    {
        public string Title { get => Get<string>(); set => Set(value); }
        public bool IsBusy { get => Get<bool>(); set => Set(value); }
        public Thickness Padding { get => Get<Thickness>(); set => Set(value); }
        public IList<ToolbarItem> ToolbarItems { get; } = new List<ToolbarItem>();
        internal bool IsShown { get; private set; }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed() => false;

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        internal virtual void SendAppearing()
        {
            if (!IsShown)
            {
                IsShown = true;
                OnAppearing();
                Appearing?.Invoke(this, EventArgs.Empty);
            }
        }

        internal virtual void SendDisappearing()
        {
            if (IsShown)
            {
                IsShown = false;
                OnDisappearing();
                Disappearing?.Invoke(this, EventArgs.Empty);
            }
        }

        public Task DisplayAlert(string title, string message, string cancel) => Host.Ask("alert", title, message, cancel);

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var answer = (await Host.Ask("confirm", title, message, accept, cancel))?.Trim();
            // The host's reply counts as accept when it equals the accept text ignoring case, is
            // "1", or is yes, y, ok or true in any case; anything else, including no reply, gives
            // false, as a cancel press would.
            return string.Equals(answer, accept, StringComparison.OrdinalIgnoreCase) || answer == "1" || new[] { "yes", "y", "ok", "true" }.Contains(answer?.ToLowerInvariant());
        }

        public async Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            var options = new[] { destruction }.Concat(buttons ?? new string[0]).Concat(new[] { cancel }).Where(b => b != null).ToArray();
            var answer = (await Host.Ask("sheet", title, null, options))?.Trim();
            // Options run destruction, buttons, then cancel, with nulls removed: for cancel
            // "Cancel", no destruction and buttons Edit and Delete, a reply of "2" gives "Delete",
            // "cancel" gives "Cancel", and an unmatched reply such as "x" comes back as typed,
            // which a platform sheet would never return.
            return int.TryParse(answer, out var n) && n >= 1 && n <= options.Length ? options[n - 1] : options.FirstOrDefault(o => string.Equals(o, answer, StringComparison.OrdinalIgnoreCase)) ?? answer;
        }

        public async Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel", string placeholder = null, int maxLength = -1, Keyboard keyboard = null, string initialValue = "")
        {
            var answer = await Host.Ask("prompt", title, message, initialValue ?? "");
            // placeholder, maxLength and keyboard are ignored, and the accept text is never
            // compared; no reply, or one equal to the cancel text, gives null.
            return answer == null || answer == cancel ? null : answer;
        }
    }

    public class ToolbarItem : Element
    {
        public string Text { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public event EventHandler Clicked;
        public void Activate()
        {
            Command?.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class TemplatedPage : Page
    {
    }

    [ContentProperty("Content")]
    public class ContentPage : TemplatedPage
    {
        public View Content
        {
            get => Get<View>();
            set => SetChild(Content, value);
        }

        internal override IEnumerable<Element> LogicalChildren => Content == null ? base.LogicalChildren : new[] { Content };
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        internal readonly List<Page> Stack = new List<Page>();

        public NavigationPage()
        {
        }

        public NavigationPage(Page root)
        {
            Stack.Add(root);
            Adopt(root);
        }

        public Page CurrentPage => Stack.LastOrDefault();
        public Page RootPage => Stack.FirstOrDefault();
        public Color BarBackgroundColor { get => Get(Color.Default); set => Set(value); }
        public Color BarTextColor { get => Get(Color.Default); set => Set(value); }
        internal override IEnumerable<Element> LogicalChildren => Stack;

        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
        public static void SetHasBackButton(BindableObject page, bool value) => page.SetValue(HasBackButtonProperty, value);
        public static bool GetHasBackButton(BindableObject page) => (bool)page.GetValue(HasBackButtonProperty);

        public Task PushAsync(Page page)
        {
            var shown = IsShown;
            CurrentPage?.SendDisappearing();
            Stack.Add(page);
            Adopt(page);
            if (shown)
            {
                page.SendAppearing();
            }
            OnPropertyChanged(nameof(CurrentPage));
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            if (Stack.Count < 2)
            {
                return Task.FromResult<Page>(null);
            }
            var page = CurrentPage;
            Stack.Remove(page);
            page.SendDisappearing();
            page.Parent = null;
            if (IsShown)
            {
                CurrentPage.SendAppearing();
            }
            OnPropertyChanged(nameof(CurrentPage));
            return Task.FromResult(page);
        }

        public async Task PopToRootAsync()
        {
            while (Stack.Count > 1)
            {
                await PopAsync();
            }
        }

        internal void Remove(Page page)
        {
            if (page == CurrentPage)
            {
                PopAsync();
            }
            else if (Stack.Remove(page))
            {
                page.Parent = null;
            }
        }

        internal void Insert(Page page, Page before)
        {
            Stack.Insert(Stack.IndexOf(before), page);
            Adopt(page);
        }

        internal override void SendAppearing()
        {
            base.SendAppearing();
            CurrentPage?.SendAppearing();
        }

        internal override void SendDisappearing()
        {
            CurrentPage?.SendDisappearing();
            base.SendDisappearing();
        }
    }

    public class Application : Element
    {
        internal readonly List<Page> Modal = new List<Page>();
        Page _mainPage;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        internal bool Started { get; private set; }

        public Page MainPage
        {
            get => _mainPage;
            set
            {
                var old = _mainPage;
                _mainPage = value;
                Adopt(value);
                if (Started)
                {
                    old?.SendDisappearing();
                    value?.SendAppearing();
                }
                OnPropertyChanged();
            }
        }

        internal override IEnumerable<Element> LogicalChildren => _mainPage == null ? Modal : new[] { _mainPage }.Concat(Modal);

        /// <summary>
        /// Completes without writing anything: Properties live only in memory and start empty each
        /// run, unlike Xamarin.Forms, which persists them.
        /// </summary>
        public Task SavePropertiesAsync() => Task.CompletedTask;

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        internal void SendStart()
        {
            Started = true;
            OnStart();
            MainPage?.SendAppearing();
        }

        internal void SendSleep() => OnSleep();
        internal void SendResume() => OnResume();
    }

    static class Conv
    {
        public static double NamedSize(NamedSize size)
        {
            switch (size)
            {
                case Forms.NamedSize.Micro: return 10;
                case Forms.NamedSize.Small: return 12;
                case Forms.NamedSize.Large: return 22;
                case Forms.NamedSize.Title: return 24;
                case Forms.NamedSize.Header: return 96;
                default: return 14;
            }
        }

        public static object To(object value, Type type)
        {
            if (value == null || type == null)
            {
                return value == null && type != null && type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : value;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                return value.ToString();
            }
            var op = type.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == type && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            if (op != null)
            {
                return op.Invoke(null, new[] { value });
            }
            return value is string s ? FromString(s, type) : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        static double D(string s) => double.Parse(s.Trim(), CultureInfo.InvariantCulture);

        public static object FromString(string s, Type type)
        {
            s = s.Trim();
            var inv = CultureInfo.InvariantCulture;
            if (type.IsEnum)
            {
                return Enum.Parse(type, s, true);
            }
            if (type == typeof(double) && Enum.TryParse<NamedSize>(s, out var named) && !double.TryParse(s, NumberStyles.Float, inv, out _))
            {
                return NamedSize(named);
            }
            if (type == typeof(Color))
            {
                return s.StartsWith("#") ? Color.FromHex(s) : typeof(Color).GetField(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase).GetValue(null);
            }
            var n = s.Split(',');
            if (type == typeof(Thickness))
            {
                var d = n.Select(D).ToArray();
                return d.Length == 1 ? new Thickness(d[0]) : d.Length == 2 ? new Thickness(d[0], d[1]) : new Thickness(d[0], d[1], d[2], d[3]);
            }
            if (type == typeof(GridLength))
            {
                return s.Equals("auto", StringComparison.OrdinalIgnoreCase) ? GridLength.Auto
                    : s.EndsWith("*") ? new GridLength(s.Length == 1 ? 1 : D(s.TrimEnd('*')), GridUnitType.Star) : new GridLength(D(s));
            }
            if (type == typeof(Rectangle))
            {
                var d = n.Select(x => x.Trim() == "AutoSize" ? -1 : D(x)).ToArray();
                return new Rectangle(d[0], d[1], d[2], d[3]);
            }
            if (type == typeof(Point))
            {
                return new Point(D(n[0]), D(n[1]));
            }
            if (type == typeof(LayoutOptions) || type == typeof(Easing) || type == typeof(Keyboard))
            {
                var m = (MemberInfo)type.GetField(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) ?? type.GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                return m is FieldInfo f ? f.GetValue(null) : ((PropertyInfo)m).GetValue(null);
            }
            if (type == typeof(ImageSource))
            {
                return ImageSource.FromFile(s);
            }
            if (type == typeof(WebViewSource))
            {
                return (WebViewSource)s;
            }
            if (type == typeof(Uri))
            {
                return new Uri(s, UriKind.RelativeOrAbsolute);
            }
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(s, inv);
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(s, inv);
            }
            if (type == typeof(object))
            {
                return s;
            }
            return System.Convert.ChangeType(s, type, inv);
        }
    }
}

namespace Xamarin.Forms.Internals
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android
    {
    }

    public sealed class iOS
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    public enum WindowSoftInputModeAdjust { Pan, Resize, Unspecified }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    public enum UIModalPresentationStyle { FullScreen, FormSheet, Automatic, OverFullScreen, PageSheet }
}
