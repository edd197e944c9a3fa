// Stand-in for the Silverlight 5 plug-in's host: it creates App, raises Startup, raises Loaded on
// RootVisual and runs the dispatcher loop. Typed lines stand for what a person does on the page, and
// after each one the page is printed as a person would see it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Silverlight5_Speex;

namespace Host
{
    public static class Plugin
    {
        static Application app;

        static void Main()
        {
            var dispatcher = Deployment.Current.Dispatcher;
            Start();
            dispatcher.BeginInvoke(() => Console.Write(Show()));
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    Post(line);
                dispatcher.BeginInvoke(() => app.OnExit());
                dispatcher.BeginInvoke(null);
            }) { IsBackground = true }.Start();
            Run(Timeout.Infinite);
        }

        /// <summary>
        /// Queues the start on the dispatcher loop: App, its Startup, then Loaded on RootVisual.
        /// </summary>
        public static void Start()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                app = new App();
                app.OnStartup();
                ((FrameworkElement)app.RootVisual).OnLoaded();
            });
        }

        /// <summary>
        /// Runs the dispatcher loop for that many milliseconds, or for good with Timeout.Infinite.
        /// </summary>
        public static void Run(int milliseconds)
        {
            Deployment.Current.Dispatcher.Run(milliseconds);
        }

        /// <summary>
        /// Queues a typed line on the dispatcher loop, then the page as it shows after it.
        /// </summary>
        public static void Post(string line)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    Type(line);
                }
                finally
                {
                    Console.Write(Show());
                }
            });
        }

        /// <summary>
        /// Does what a typed line says: "click NAME", "select NAME INDEX" or "set NAME VALUE".
        /// </summary>
        static void Type(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var element = words.Length > 1 ? ((FrameworkElement)app.RootVisual).FindName(words[1]) : null;
            int index;
            double value;
            if (words.Length == 2 && words[0] == "click" && element is Button)
            {
                if (((Button)element).IsEnabled)
                    ((Button)element).OnClick();
            }
            else if (words.Length == 3 && words[0] == "select" && element is Selector && int.TryParse(words[2], out index))
                ((Selector)element).SelectedIndex = index;
            else if (words.Length == 3 && words[0] == "set" && element is Slider && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                ((Slider)element).Value = value;
            else if (words.Length > 0)
                Console.WriteLine("cannot read: " + line);
        }

        /// <summary>
        /// The page as a person would see it: each element in tree order, with its state.
        /// </summary>
        public static string Show()
        {
            var page = new StringBuilder();
            Show((FrameworkElement)app.RootVisual, "", page);
            return page.ToString();
        }

        static void Show(FrameworkElement element, string indent, StringBuilder page)
        {
            page.Append(indent).Append(element.GetType().Name).Append(element.Name == null ? "" : " " + element.Name);
            if (element is Button)
                page.Append(" \"" + ((Button)element).Content + "\" " + (((Button)element).IsEnabled ? "enabled" : "disabled"));
            if (element is TextBlock)
                page.Append(" \"" + ((TextBlock)element).Text + "\"");
            if (element is Slider)
                page.Append(" " + ((Slider)element).Value.ToString(CultureInfo.InvariantCulture));
            page.AppendLine();
            var list = element as Selector;
            var items = list == null ? new List<object>() : list.Items;
            for (int i = 0; i < items.Count; i++)
                page.Append(indent + (i == list.SelectedIndex ? "  * " : "  - ")).AppendLine(Row(items[i], list.DisplayMemberPath));
            var children = element is Panel ? ((Panel)element).Children : element is UserControl ? new List<UIElement> { ((UserControl)element).Content } : new List<UIElement>();
            foreach (FrameworkElement child in children)
                Show(child, indent + "  ", page);
        }

        static string Row(object item, string member)
        {
            if (member != null)
                return Convert.ToString(item.GetType().GetProperty(member).GetValue(item), CultureInfo.InvariantCulture);
            return string.Join("; ", item.GetType().GetProperties().Select(p => p.Name + "=" + Convert.ToString(p.GetValue(item), CultureInfo.InvariantCulture)));
        }
    }
}
