// Stand-in for the Silverlight 5 runtime (System.Windows.*): what src/ and its XAML use, with no layout or rendering.
using System.Globalization;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    public class Application
    {
        public UIElement RootVisual { get; set; }
        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator) => new XamlReader(component).Load(resourceLocator);

        // The plug-in's side: it starts and closes the app, and stops it on what escapes unhandled.
        public void OnStartup(IDictionary<string, string> initParams) => Startup(this, new StartupEventArgs(initParams));
        public void OnExit() => Exit(this, EventArgs.Empty);
        public bool OnUnhandledException(Exception e)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(e);
            UnhandledException(this, args);
            return args.Handled;
        }
    }

    public record StartupEventArgs(IDictionary<string, string> InitParams);

    public record ApplicationUnhandledExceptionEventArgs(Exception ExceptionObject)
    {
        public bool Handled { get; set; }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class DependencyProperty
    {
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public void SetValue(DependencyProperty dp, object value) => values[dp] = value;
        /// <summary>
        /// An unset property gives null here, where Silverlight returns the default value from the
        /// property's metadata.
        /// </summary>
        public object GetValue(DependencyProperty dp) => values.GetValueOrDefault(dp);
    }

    public class UIElement : DependencyObject
    {
        public event MouseEventHandler MouseMove;

        protected void OnMouseMove(MouseEventArgs e) => MouseMove?.Invoke(this, e);
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty TagProperty = new DependencyProperty();
        Style style;

        internal Dictionary<string, object> Names { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Width and Height start at 0 here, where Silverlight leaves them NaN until set and keeps
        /// the laid-out size in ActualWidth and ActualHeight.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public Cursor Cursor { get; set; }
        public Brush Background { get; set; }
        public Dictionary<object, object> Resources { get; } = new Dictionary<object, object>();

        public Style Style
        {
            get { return style; }
            set
            {
                style = value;
                // Setters are copied into the properties at once, so they overwrite values set
                // earlier and are overwritten by later ones. In Silverlight a local value always
                // takes precedence over a style setter.
                value.Setters.ForEach(s => XamlReader.Set(this, s.Property, s.Value));
            }
        }

        /// <summary>
        /// A name that is not in the tree throws KeyNotFoundException here, where Silverlight's
        /// FindName returns null.
        /// </summary>
        public object FindName(string name) => Names[name];
    }

    public class Style
    {
        public string TargetType { get; set; }
        public List<Setter> Setters { get; } = new List<Setter>();
    }

    public class Setter
    {
        public string Property { get; set; }
        public object Value { get; set; }
    }

    public record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }
    }

    public record struct Point(double X, double Y);

    public enum HorizontalAlignment { Left, Right }

    public enum VerticalAlignment { Top, Bottom }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    // The XAML reader: builds a component's tree from its embedded .xaml, for what App.xaml and MainPage.xaml hold.
    class XamlReader
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        readonly object root;
        readonly Dictionary<string, object> names = new Dictionary<string, object>();
        readonly List<Action> bindings = new List<Action>();

        public XamlReader(object root) => this.root = root;

        public void Load(Uri resourceLocator)
        {
            string resource = resourceLocator.OriginalString.Split(";component/")[1];
            Fill(root, XElement.Load(root.GetType().Assembly.GetManifestResourceStream(resource)));
            if (root is FrameworkElement)
                ((FrameworkElement)root).Names = names;
            bindings.ForEach(b => b());
        }

        // Types are looked up among the app's referenced assemblies.
        object Create(XElement e)
        {
            string ns = e.Name.NamespaceName;
            // Elements without a prefix are looked for only in System.Windows and
            // System.Windows.Controls. Silverlight's default XAML namespace also covers others,
            // such as System.Windows.Shapes and System.Windows.Media.
            string[] namespaces = ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : new[] { "System.Windows", "System.Windows.Controls" };
            object o = Activator.CreateInstance(root.GetType().Assembly.GetReferencedAssemblies().Select(Assembly.Load)
                .SelectMany(a => namespaces.Select(n => a.GetType(n + "." + e.Name.LocalName))).First(t => t != null));
            Fill(o, e);
            return o;
        }

        void Fill(object o, XElement e)
        {
            foreach (XAttribute a in e.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name != X + "Class" && a.Name != X + "Key"))
            {
                EventInfo ev = o.GetType().GetEvent(a.Name.LocalName);
                if (a.Name == X + "Name")
                    names[((FrameworkElement)o).Name = a.Value] = o;
                else if (ev != null)
                    ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, root, a.Value));
                else if (a.Value.StartsWith("{Binding ElementName="))
                    bindings.Add(() => Set(o, a.Name.LocalName, names[a.Value.Substring(21).TrimEnd('}')]));
                else
                    Set(o, a.Name.LocalName, a.Value);
            }
            foreach (XElement c in e.Elements())
            {
                if (c.Name.LocalName.EndsWith(".Resources"))
                    c.Elements().ToList().ForEach(r => ((FrameworkElement)o).Resources[r.Attribute(X + "Key").Value] = Create(r));
                else if (o is Panel)
                    ((Panel)o).Children.Add((UIElement)Create(c));
                else if (o is Style)
                    ((Style)o).Setters.Add((Setter)Create(c));
                else
                    ((ContentControl)o).Content = Create(c);
            }
        }

        // Converts a XAML string to the property's type.
        public static void Set(object o, string name, object value)
        {
            PropertyInfo p = o.GetType().GetProperty(name);
            Type t = p.PropertyType;
            string s = value as string;
            double[] n = s == null || t != typeof(Thickness) ? null : s.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            p.SetValue(o, s == null || t.IsInstanceOfType(s) ? value
                : t.IsEnum ? Enum.Parse(t, s)
                : n != null ? (n.Length == 1 ? new Thickness(n[0]) : new Thickness(n[0], n[1], n[n.Length - 2], n[n.Length - 1]))
                : t == typeof(Brush) ? new SolidColorBrush((Color)typeof(Colors).GetProperty(s).GetValue(null))
                : t == typeof(Cursor) ? typeof(Cursors).GetProperty(s).GetValue(null)
                : Convert.ChangeType(s, t, CultureInfo.InvariantCulture));
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly Queue<Action> queue = new Queue<Action>();

        public void BeginInvoke(Action a) => queue.Enqueue(a);

        // The plug-in's UI thread takes the queued calls one by one.
        public Action Next() => queue.Count > 0 ? queue.Dequeue() : null;
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Horizontal }

    public class Control : FrameworkElement
    {
        public Thickness Padding { get; set; }
        public double FontSize { get; set; }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl
    {
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        // The plug-in's side: the user clicked it.
        public void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
    }

    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }
}

namespace System.Windows.Media
{
    public class Brush
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) => Color = color;

        public Color Color { get; }
    }

    public record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color(a, r, g, b);
    }

    public static class Colors
    {
        public static Color White => Color.FromArgb(255, 255, 255, 255);
    }
}

namespace System.Windows.Input
{
    public class MouseEventArgs : RoutedEventArgs
    {
        readonly Point position;

        public MouseEventArgs(Point position) => this.position = position;

        /// <summary>
        /// relativeTo is ignored and the given position comes back as it is, where Silverlight
        /// returns the position relative to that element.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) => position;
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public class Cursor
    {
    }

    public static class Cursors
    {
        public static Cursor Hand { get; } = new Cursor();
    }
}

// Placeholders, so that the app's using lines compile.
namespace System.Windows.Ink
{
    public class Stroke
    {
    }
}

namespace System.Windows.Media.Animation
{
    public class Storyboard
    {
    }
}

namespace System.Windows.Documents
{
    public class Run
    {
    }
}

namespace System.Windows.Browser
{
    public class ScriptObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly Action function;

        public ScriptObject(Action function = null) => this.function = function;

        public object GetProperty(string name) => properties.GetValueOrDefault(name);
        public void SetProperty(string name, object value) => properties[name] = value;

        /// <summary>
        /// The arguments are ignored and null is returned, where Silverlight passes them to the
        /// script function and returns its result.
        /// </summary>
        public object InvokeSelf(params object[] args)
        {
            function();
            return null;
        }
    }

    public class HtmlWindow : ScriptObject
    {
        // The page's scripts are the host's: a script shows on standard error, as an uncaught error would.
        public object Eval(string code)
        {
            Console.Error.WriteLine(code);
            return null;
        }
    }

    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();

        public static void RegisterScriptableObject(string scriptKey, object instance) => Window.SetProperty(scriptKey, instance);
    }
}
