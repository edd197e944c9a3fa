// Stand-in for the Silverlight 5 plug-in's runtime (System.Windows): the application, the page's
// elements and the XAML loader, with only the members the project calls. It draws nothing.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class StartupEventArgs : EventArgs
    {
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void OnStartup()
        {
            Startup?.Invoke(this, new StartupEventArgs());
        }

        internal void OnExit()
        {
            Exit?.Invoke(this, EventArgs.Empty);
        }

        internal void OnUnhandledException(ApplicationUnhandledExceptionEventArgs e)
        {
            UnhandledException?.Invoke(this, e);
        }

        /// <summary>
        /// Builds the embedded XAML that the pack URI "/Assembly;component/Name.xaml" names onto the component.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            var parts = resourceLocator.OriginalString.TrimStart('/').Split(";component/");
            using (var stream = Assembly.Load(parts[0]).GetManifestResourceStream(parts[1]))
            {
                var scope = component as FrameworkElement;
                if (scope != null)
                    scope.names = new Dictionary<string, object>();
                Build(component, XElement.Load(stream), component, scope);
            }
        }

        static void Build(object component, XElement xaml, object target, FrameworkElement scope)
        {
            foreach (var attribute in xaml.Attributes().Where(a => !a.IsNamespaceDeclaration))
                Apply(component, target, attribute, scope);

            // Property elements such as Grid.RowDefinitions are passed over.
            foreach (var child in xaml.Elements().Where(x => !x.Name.LocalName.Contains('.')))
            {
                var type = typeof(UIElement).Assembly.GetTypes().First(t => t.Name == child.Name.LocalName && typeof(FrameworkElement).IsAssignableFrom(t));
                var element = (FrameworkElement)Activator.CreateInstance(type);
                element.Parent = (FrameworkElement)target;
                if (target is Panel)
                    ((Panel)target).Children.Add(element);
                else
                    ((UserControl)target).Content = element;
                Build(component, child, element, scope);
            }
        }

        /// <summary>
        /// Attached properties such as Grid.Row, and attributes that name no event or property of
        /// the element, are dropped. Markup extensions other than Binding are not evaluated. Values
        /// go through Convert.ChangeType rather than Silverlight's XAML type converters.
        /// </summary>
        static void Apply(object component, object target, XAttribute attribute, FrameworkElement scope)
        {
            string name = attribute.Name.LocalName, value = attribute.Value;
            var evt = target.GetType().GetEvent(name);
            var property = target.GetType().GetProperty(name);
            if (attribute.Name.Namespace == "http://schemas.microsoft.com/winfx/2006/xaml")
            {
                if (name == "Name")
                {
                    // A repeated x:Name overwrites the earlier entry here, whereas Silverlight's
                    // XAML parser rejects a duplicate name in one namescope.
                    scope.names[value] = target;
                    ((FrameworkElement)target).Name = value;
                }
            }
            else if (evt != null)
                evt.AddEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType, component, value));
            else if (value.StartsWith("{Binding "))
                ((FrameworkElement)target).SetBinding(name, value);
            else if (property != null)
                property.SetValue(target, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
        }
    }

    public class UIElement
    {
    }

    public class FrameworkElement : UIElement
    {
        object dataContext;
        internal Dictionary<string, object> names;
        readonly Dictionary<string, Func<object>> bindings = new Dictionary<string, Func<object>>();

        public string Name { get; internal set; }
        public FrameworkElement Parent { get; internal set; }
        public event RoutedEventHandler Loaded;

        public object DataContext
        {
            get { return dataContext ?? Parent?.DataContext; }
            set { dataContext = value; }
        }

        public object FindName(string name)
        {
            if (names == null)
                return Parent?.FindName(name);
            object found;
            names.TryGetValue(name, out found);
            return found;
        }

        internal void OnLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Binds the property to "{Binding Path}" or "{Binding Path, ElementName=Name}", read each time it is read.
        /// </summary>
        internal void SetBinding(string property, string markup)
        {
            var parts = markup.Substring("{Binding ".Length).TrimEnd('}').Split(',').Select(p => p.Trim()).ToArray();
            // Only the path and ElementName are read. Mode, Converter and the other binding
            // options are ignored, unlike in Silverlight.
            var elementName = parts.Where(p => p.StartsWith("ElementName=")).Select(p => p.Substring("ElementName=".Length)).FirstOrDefault();
            bindings[property] = () =>
            {
                var source = elementName == null ? DataContext : FindName(elementName);
                foreach (var step in parts[0].Split('.'))
                    source = source?.GetType().GetProperty(step)?.GetValue(source);
                return source;
            };
        }

        protected object Bound(string property, object local)
        {
            Func<object> binding;
            return bindings.TryGetValue(property, out binding) ? binding() : local;
        }
    }
}
