// Stand-in for the Silverlight 5 plug-in's controls (System.Windows.Controls): they hold their state
// and raise their events on the dispatcher loop, and draw nothing.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Controls
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList addedItems)
        {
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }
    }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }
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
    }

    public class Button : Control
    {
        public object Content { get; set; }
        public event RoutedEventHandler Click;

        internal void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class TextBlock : FrameworkElement
    {
        string text;

        public string Text
        {
            get { return (string)Bound("Text", text); }
            set { text = value; }
        }
    }

    public class Slider : Control
    {
        public double Value { get; set; }
    }

    /// <summary>
    /// What ComboBox and DataGrid share: a list of items of which one row may be selected.
    /// </summary>
    public class Selector : Control
    {
        IEnumerable itemsSource;
        int selectedIndex = -1;

        public string DisplayMemberPath { get; set; }
        public event SelectionChangedEventHandler SelectionChanged;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)Bound("ItemsSource", itemsSource); }
            set { itemsSource = value; }
        }

        public object SelectedItem
        {
            get { return Items.ElementAtOrDefault(selectedIndex); }
        }

        /// <summary>
        /// Selects that row and raises SelectionChanged; an index with no row selects nothing.
        /// </summary>
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                var items = Items;
                selectedIndex = value >= 0 && value < items.Count ? value : -1;
                // Re-selecting the current row raises SelectionChanged again, and clearing the
                // selection raises nothing. Silverlight raises it only when the selection changes,
                // and reports removed items as well.
                if (selectedIndex >= 0)
                    SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(new[] { items[selectedIndex] }));
            }
        }

        internal List<object> Items
        {
            get { return ItemsSource == null ? new List<object>() : ItemsSource.Cast<object>().ToList(); }
        }
    }

    public class ComboBox : Selector
    {
    }

    public class DataGrid : Selector
    {
    }
}
