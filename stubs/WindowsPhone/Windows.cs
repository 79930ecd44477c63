// Stand-in for Silverlight for Windows Phone (System.Windows): the element tree with DataContext, bindings, Loaded,
// routed events and focus, the application, the UI dispatcher and the message box. It lays out and renders nothing:
// an element is as wide as its Width, else as its parent, and a page fills the phone's 480 x 800 screen.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
    }

    public class PropertyMetadata
    {
        internal readonly object DefaultValue;

        public PropertyMetadata(object defaultValue) => DefaultValue = defaultValue;

        /// <summary>
        /// The callback is dropped in this stub, unlike Silverlight, which calls it when the
        /// property's value changes.
        /// </summary>
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback)
        {
        }
    }

    public class DependencyProperty
    {
        internal string Name;
        internal object DefaultValue;

        /// <summary>
        /// The type arguments are ignored and values are stored under the name alone, so two
        /// properties registered with the same name share one value on an object.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata) =>
            new DependencyProperty { Name = name, DefaultValue = typeMetadata?.DefaultValue };
    }

    public class DependencyObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public Dispatcher Dispatcher => Deployment.Current.Dispatcher;

        public object GetValue(DependencyProperty dp) => Values.TryGetValue(dp.Name, out object value) ? value : dp.DefaultValue;

        public void SetValue(DependencyProperty dp, object value) => Set(value, dp.Name);

        internal T Get<T>(T fallback = default, [CallerMemberName] string name = null) =>
            Values.TryGetValue(name, out object value) ? (T)value : fallback;

        internal bool Set(object value, [CallerMemberName] string name = null)
        {
            Values.TryGetValue(name, out object old);
            Values[name] = value;
            if (Equals(old, value))
            {
                return false;
            }
            OnChanged(name);
            return true;
        }

        internal virtual void OnChanged(string name)
        {
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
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
    }

    public struct Duration
    {
        /// <summary>
        /// The TimeSpan is discarded, unlike Silverlight, where the Duration keeps it.
        /// </summary>
        public static implicit operator Duration(TimeSpan timeSpan) => new Duration();
    }

    public class PropertyPath
    {
        /// <summary>
        /// The path and its parameters are dropped in this stub.
        /// </summary>
        public PropertyPath(string path, params object[] pathParameters)
        {
        }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public class UIElement : DependencyObject
    {
        internal static UIElement Focused;

        public Visibility Visibility { get => Get(Visibility.Visible); set => Set(value); }
        public Transform RenderTransform { get => Get<Transform>(); set => Set(value); }

        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;
        public event KeyEventHandler KeyDown;
        public event EventHandler<GestureEventArgs> Tap;

        internal void Route(Action<UIElement> raise)
        {
            for (UIElement element = this; element != null; element = (element as FrameworkElement)?.Parent as UIElement)
            {
                raise(element);
            }
        }

        internal void RaiseTap() => Route(e => e.Tap?.Invoke(e, new GestureEventArgs { OriginalSource = this }));

        internal void RaiseKeyDown(Key key) => Route(e => e.KeyDown?.Invoke(e, new KeyEventArgs { Key = key, OriginalSource = this }));

        /// <summary>
        /// Focus is always taken and true returned, unlike Silverlight, where Focus returns false
        /// when focus cannot move.
        /// </summary>
        internal bool TakeFocus()
        {
            UIElement old = Focused;
            if (old != this)
            {
                Focused = this;
                old?.Route(e => e.LostFocus?.Invoke(e, new RoutedEventArgs { OriginalSource = old }));
                Route(e => e.GotFocus?.Invoke(e, new RoutedEventArgs { OriginalSource = this }));
            }
            return true;
        }
    }

    public class FrameworkElement : UIElement
    {
        internal static bool Landscape;
        internal Dictionary<string, object> NameScope;
        internal List<Binding> Bindings;
        internal bool IsLoaded;

        public string Name { get => Get<string>(); set => Set(value); }
        public DependencyObject Parent { get; internal set; }
        public Thickness Margin { get => Get<Thickness>(); set => Set(value); }
        public double Width { get => Get(double.NaN); set => Set(value); }
        public double Height { get => Get(double.NaN); set => Set(value); }
        public double ActualWidth => !double.IsNaN(Width) ? Width : (Parent as FrameworkElement)?.ActualWidth ?? (Landscape ? 800 : 480);
        public double ActualHeight => !double.IsNaN(Height) ? Height : (Parent as FrameworkElement)?.ActualHeight ?? (Landscape ? 480 : 800);

        public object DataContext
        {
            get => Values.TryGetValue("DataContext", out object value) ? value : (Parent as FrameworkElement)?.DataContext;
            set
            {
                Values["DataContext"] = value;
                Refresh();
            }
        }

        public event RoutedEventHandler Loaded;

        internal virtual IEnumerable<FrameworkElement> Elements => Enumerable.Empty<FrameworkElement>();

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent as FrameworkElement)
            {
                if (e.NameScope != null)
                {
                    return e.NameScope.TryGetValue(name, out object found) ? found : null;
                }
            }
            return null;
        }

        internal override void OnChanged(string name) => Bindings?.ForEach(b => b.UpdateSource(name));

        internal void Adopt(FrameworkElement child)
        {
            if (child == null)
            {
                return;
            }
            child.Parent = this;
            child.Refresh();
            if (IsLoaded)
            {
                child.RaiseLoaded();
            }
        }

        internal void Orphan(FrameworkElement child)
        {
            if (child != null && child.Parent == this)
            {
                child.Parent = null;
                child.Unload();
            }
        }

        internal void Refresh()
        {
            Bindings?.ForEach(b => b.Update());
            foreach (FrameworkElement child in Elements.ToList().Where(c => !c.Values.ContainsKey("DataContext")))
            {
                child.Refresh();
            }
        }

        internal void RaiseLoaded()
        {
            if (!IsLoaded)
            {
                IsLoaded = true;
                Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                Elements.ToList().ForEach(c => c.RaiseLoaded());
            }
        }

        internal void Unload()
        {
            IsLoaded = false;
            Elements.ToList().ForEach(c => c.Unload());
        }
    }

    public class DataTemplate : DependencyObject
    {
        internal XElement Content;
        internal object EventTarget;

        public DependencyObject LoadContent() => (DependencyObject)XamlLoader.Load(Content, null, EventTarget);
    }

    public class Deployment
    {
        public static Deployment Current { get; internal set; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
    }

    public class Application
    {
        public Application() => Current = this;

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(";component/");
            XamlLoader.Load(XamlLoader.Resource(Assembly.Load(parts[0]), parts[1]), component, component);
        }

        /// <summary>
        /// The file is read from the program's base directory, so a missing resource throws
        /// FileNotFoundException, unlike Silverlight, which returns null.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource) =>
            new StreamResourceInfo { Stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, uriResource.OriginalString.TrimStart('/'))) };
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button) =>
            WindowsPhone.Device.Current.ShowMessage(messageBoxText, caption, button);
    }

    public static class Clipboard
    {
        /// <summary>
        /// The text is only recorded on the device, not placed on any clipboard.
        /// </summary>
        public static void SetText(string text) => WindowsPhone.Device.Current.Records.Enqueue("copied: " + text);
    }

    internal class Binding
    {
        private readonly FrameworkElement target;
        private readonly PropertyInfo property;
        private readonly string[] path;
        private readonly bool twoWay;
        private readonly List<INotifyPropertyChanged> watched = new List<INotifyPropertyChanged>();
        private object owner;
        private bool updating;

        /// <summary>
        /// Only the path and Mode=TwoWay are read from the markup; settings such as Converter or
        /// ElementName are ignored, unlike Silverlight.
        /// </summary>
        internal Binding(FrameworkElement target, PropertyInfo property, string markup)
        {
            this.target = target;
            this.property = property;
            string[] parts = markup.Trim('{', '}').Substring("Binding".Length).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            string text = parts.Select(p => p.StartsWith("Path=") ? p.Substring(5) : p).FirstOrDefault(p => !p.Contains('=')) ?? "";
            path = text.Split('.', StringSplitOptions.RemoveEmptyEntries);
            twoWay = parts.Contains("Mode=TwoWay");
        }

        internal void Update()
        {
            watched.ForEach(w => w.PropertyChanged -= Changed);
            watched.Clear();
            object value = target.DataContext;
            owner = null;
            foreach (string name in path.TakeWhile(_ => value != null))
            {
                if (value is INotifyPropertyChanged source)
                {
                    source.PropertyChanged += Changed;
                    watched.Add(source);
                }
                owner = value;
                value = value.GetType().GetProperty(name)?.GetValue(value);
            }
            updating = true;
            property.SetValue(target, XamlLoader.Convert(value, property.PropertyType));
            updating = false;
        }

        internal void UpdateSource(string name)
        {
            if (twoWay && !updating && name == property.Name && owner != null)
            {
                owner.GetType().GetProperty(path.Last()).SetValue(owner, property.GetValue(target));
            }
        }

        private void Changed(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || path.Contains(e.PropertyName))
            {
                Update();
            }
        }
    }

    internal static class XamlLoader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly ConcurrentDictionary<XName, Type> Types = new ConcurrentDictionary<XName, Type>();

        internal static XElement Resource(Assembly assembly, string path)
        {
            string name = assembly.GetManifestResourceNames().First(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase));
            using Stream stream = assembly.GetManifestResourceStream(name);
            return XDocument.Load(stream).Root;
        }

        internal static object Load(XElement root, object instance, object eventTarget)
        {
            Dictionary<string, object> names = new Dictionary<string, object>();
            object result = Build(root, instance, eventTarget ?? instance, names);
            if (result is FrameworkElement element)
            {
                element.NameScope = names;
            }
            return result;
        }

        internal static Type Resolve(XName name) => Types.GetOrAdd(name, n =>
        {
            if (n.NamespaceName == Presentation)
            {
                return typeof(XamlLoader).Assembly.GetTypes().First(t => t.IsPublic && t.Name == n.LocalName && t.Namespace.StartsWith("System.Windows"));
            }
            string[] parts = n.NamespaceName.Substring("clr-namespace:".Length).Split(";assembly=");
            try
            {
                Assembly.Load(parts.Last());
            }
            catch (IOException)
            {
            }
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(parts[0] + "." + n.LocalName)).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("XAML names an unknown type: " + n);
        });

        internal static object Convert(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
            }
            string text = value.ToString();
            Type plain = Nullable.GetUnderlyingType(type) ?? type;
            if (plain.IsEnum)
            {
                return Enum.Parse(plain, text);
            }
            if (plain == typeof(Uri))
            {
                return new Uri(text, UriKind.RelativeOrAbsolute);
            }
            if (plain == typeof(ImageSource))
            {
                return text.Length == 0 ? null : new Media.Imaging.BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
            }
            if (plain == typeof(Thickness))
            {
                double[] n = text.Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                // Only one or four numbers are handled: "5,10" gives a uniform Thickness of 5,
                // unlike XAML, where two numbers mean left/right and top/bottom.
                return n.Length == 4 ? new Thickness(n[0], n[1], n[2], n[3]) : new Thickness(n[0]);
            }
            if (plain == typeof(double))
            {
                return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : double.NaN;
            }
            return System.Convert.ChangeType(text, plain, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static object Build(XElement element, object instance, object eventTarget, Dictionary<string, object> names)
        {
            Type type = instance?.GetType() ?? Resolve(element.Name);
            if (type == typeof(DataTemplate))
            {
                return new DataTemplate { Content = element.Elements().First(), EventTarget = eventTarget };
            }
            object obj = instance ?? Activator.CreateInstance(type);
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName;
                if (name == "Name")
                {
                    names[attribute.Value] = obj;
                    ((FrameworkElement)obj).Name = attribute.Value;
                }
                else if (attribute.Name.Namespace != X)
                {
                    Assign(obj, attribute.Name, attribute.Value, eventTarget);
                }
            }
            foreach (XElement child in element.Elements())
            {
                string[] property = child.Name.LocalName.Split('.');
                if (property.Length == 1)
                {
                    Add(obj, obj.GetType().GetCustomAttribute<ContentPropertyAttribute>().Name, Build(child, null, eventTarget, names));
                }
                else if (Resolve(child.Name.Namespace + property[0]).IsInstanceOfType(obj))
                {
                    if (obj.GetType().GetProperty(property[1]) != null)
                    {
                        child.Elements().ToList().ForEach(c => Add(obj, property[1], Build(c, null, eventTarget, names)));
                    }
                }
                else
                {
                    Attach(Resolve(child.Name.Namespace + property[0]), property[1], obj, Build(child.Elements().First(), null, eventTarget, names));
                }
            }
            return obj;
        }

        private static void Add(object obj, string propertyName, object value)
        {
            PropertyInfo property = obj.GetType().GetProperty(propertyName);
            if (property.GetValue(obj) is IList list && !property.PropertyType.IsInstanceOfType(value))
            {
                list.Add(value);
            }
            else
            {
                property.SetValue(obj, value);
            }
        }

        private static void Attach(Type owner, string property, object obj, object value) =>
            owner.GetMethod("Set" + property)?.Invoke(null, new[] { obj, value });

        private static void Assign(object obj, XName name, string value, object eventTarget)
        {
            string[] parts = name.LocalName.Split('.');
            if (parts.Length == 2)
            {
                Attach(Resolve(name.Namespace == XNamespace.None ? XName.Get(parts[0], Presentation) : name.Namespace + parts[0]), parts[1], obj, value);
                return;
            }
            EventInfo ev = obj.GetType().GetEvent(name.LocalName);
            if (ev != null)
            {
                MethodInfo handler = eventTarget.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, eventTarget, handler));
                return;
            }
            PropertyInfo property = obj.GetType().GetProperty(name.LocalName);
            // Markup extensions other than Binding, such as StaticResource, leave the property
            // unset, unlike Silverlight, which resolves them.
            if (property == null || (value.StartsWith("{") && !value.StartsWith("{Binding")))
            {
                return;
            }
            if (value.StartsWith("{Binding"))
            {
                FrameworkElement element = (FrameworkElement)obj;
                Binding binding = new Binding(element, property, value);
                (element.Bindings ??= new List<Binding>()).Add(binding);
                binding.Update();
                return;
            }
            property.SetValue(obj, Convert(value, property.PropertyType));
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();

        /// <summary>
        /// Actions only queue here and run one per RunOne call in queue order, unlike Silverlight,
        /// which runs them on the UI thread by itself.
        /// </summary>
        public void BeginInvoke(Action a) => Queue.Enqueue(a);

        internal bool RunOne()
        {
            if (!Queue.TryDequeue(out Action action))
            {
                return false;
            }
            action();
            return true;
        }
    }

    internal class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher dispatcher;

        internal DispatcherSynchronizationContext(Dispatcher dispatcher) => this.dispatcher = dispatcher;

        public override void Post(SendOrPostCallback d, object state) => dispatcher.BeginInvoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public Stream Stream { get; internal set; }
    }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) => Name = name;

        public string Name { get; }
    }

    public static class XamlReader
    {
        public static object Load(string xaml) => XamlLoader.Load(XDocument.Parse(xaml).Root, null, null);
    }
}

namespace System.Windows.Input
{
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public enum Key
    {
        None,
        Enter
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
    }

    public class GestureEventArgs : RoutedEventArgs
    {
    }

    public class InputScope
    {
    }
}

namespace System.Windows.Media
{
    public class Transform : DependencyObject
    {
    }

    public class CompositeTransform : Transform
    {
    }

    public class ImageSource : DependencyObject
    {
    }
}
