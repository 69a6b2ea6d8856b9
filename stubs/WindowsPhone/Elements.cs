// Stand-in for the Windows Phone platform: the element tree (plain holders of the properties and events the app uses).
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
  public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

  public class RoutedEventArgs : EventArgs
  {
  }

  public class ExceptionRoutedEventArgs : RoutedEventArgs
  {
    public Exception ErrorException { get; internal set; }
  }

  public enum Visibility { Visible, Collapsed }

  public struct Point
  {
    public Point(double x, double y) : this() { X = x; Y = y; }
    public double X { get; set; }
    public double Y { get; set; }
  }

  public class DependencyObject
  {
    public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }

    /// <summary>The page (or application) whose XAML created this object; its names are the ones FindName sees.</summary>
    internal FrameworkElement Scope { get; set; }
  }

  public class PropertyPath
  {
    public PropertyPath(object path) { Path = path as string ?? path.ToString(); }
    public string Path { get; private set; }
  }

  public class DependencyProperty
  {
    internal DependencyProperty(string name) { Name = name; }
    internal string Name { get; private set; }
    public override string ToString() { return Name; }
  }

  public class UIElement : DependencyObject
  {
    private double _opacity = 1;
    public double Opacity { get { return _opacity; } set { _opacity = value; } }
    public Visibility Visibility { get; set; }
    public bool IsHitTestVisible { get; set; } = true;
    public Transform RenderTransform { get; set; }
    public Projection Projection { get; set; }

    public event EventHandler<GestureEventArgs> Tap;
    public event EventHandler<GestureEventArgs> DoubleTap;
    public event EventHandler<MouseEventArgs> MouseEnter;
    public event EventHandler<MouseEventArgs> MouseLeave;
    public event EventHandler<MouseEventArgs> MouseMove;
    public event EventHandler<KeyEventArgs> KeyUp;
    public event RoutedEventHandler GotFocus;
    public event RoutedEventHandler LostFocus;

    internal void RaiseTap() { if (Tap != null) Tap(this, new GestureEventArgs()); }
    internal void RaiseDoubleTap() { if (DoubleTap != null) DoubleTap(this, new GestureEventArgs()); }
    internal void RaiseMouse(string kind, Point position)
    {
      var handler = kind == "enter" ? MouseEnter : kind == "leave" ? MouseLeave : MouseMove;
      if (handler != null) handler(this, new MouseEventArgs(position));
    }
    internal void RaiseKeyUp(Key key) { if (KeyUp != null) KeyUp(this, new KeyEventArgs(key)); }
    internal void RaiseGotFocus() { if (GotFocus != null) GotFocus(this, new RoutedEventArgs()); }
    internal void RaiseLostFocus() { if (LostFocus != null) LostFocus(this, new RoutedEventArgs()); }
  }

  public class FrameworkElement : UIElement
  {
    private readonly Dictionary<string, object> _names = new Dictionary<string, object>();
    private readonly List<KeyValuePair<Reflection.PropertyInfo, string>> _bindings = new List<KeyValuePair<Reflection.PropertyInfo, string>>();
    private object _dataContext;
    private ResourceDictionary _resources;

    public string Name { get; set; }
    public object Tag { get; set; }
    /// <summary>The element this one's XAML sits in (taps bubble up to it).</summary>
    internal FrameworkElement ParentElement { get; set; }
    public double Width { get; set; } = double.NaN;
    public double Height { get; set; } = double.NaN;
    public double MaxHeight { get; set; } = double.PositiveInfinity;
    /// <summary>No layout here: an element is as wide as it is set to be, or as the screen.</summary>
    public double ActualWidth { get { return double.IsNaN(Width) ? 480 : Width; } }
    public double ActualHeight { get { return double.IsNaN(Height) ? 0 : Math.Min(Height, MaxHeight); } }
    public XmlLanguage Language { get; set; }
    public event RoutedEventHandler Loaded;

    public ResourceDictionary Resources
    {
      get { return _resources ?? (_resources = new ResourceDictionary()); }
      set { _resources = value; }
    }

    public object DataContext
    {
      get { return _dataContext; }
      set
      {
        // Bindings are evaluated only once, here, and the value is not passed down to child
        // elements. On the phone DataContext is inherited by the elements below, and a binding
        // follows PropertyChanged notifications.
        _dataContext = value;
        foreach (var binding in _bindings)
          XamlLoader.SetProperty(this, binding.Key, XamlLoader.Evaluate(value, binding.Value));
      }
    }

    public object FindName(string name)
    {
      FrameworkElement scope = Scope ?? this;
      object found;
      return scope._names.TryGetValue(name, out found) ? found : null;
    }

    internal void RegisterName(string name, object element) { _names[name] = element; }
    internal IEnumerable<KeyValuePair<string, object>> Names { get { return _names; } }
    internal void AddBinding(Reflection.PropertyInfo property, string path) { _bindings.Add(new KeyValuePair<Reflection.PropertyInfo, string>(property, path)); }
    internal void RaiseLoaded() { if (Loaded != null) Loaded(this, new RoutedEventArgs()); }

    /// <summary>The elements below this one, for the phone's "show" and for VisualTreeHelper.</summary>
    internal virtual IEnumerable<object> ChildElements() { return Enumerable.Empty<object>(); }
  }

  /// <summary>Kept as written: nothing here draws it.</summary>
  public class Style
  {
  }

  /// <summary>Resources by key; a missing key is an error, as on the phone.</summary>
  public class ResourceDictionary : IEnumerable
  {
    private readonly Dictionary<object, object> _items = new Dictionary<object, object>();
    /// <summary>Where a key not held here is looked up (the application's resources fall back to the theme).</summary>
    internal ResourceDictionary Fallback;
    public object this[object key]
    {
      get { return _items.ContainsKey(key) || Fallback == null ? _items[key] : Fallback[key]; }
      set { _items[key] = value; }
    }
    public bool Contains(object key) { return _items.ContainsKey(key) || (Fallback != null && Fallback.Contains(key)); }
    public void Add(object key, object value) { _items[key] = value; }
    IEnumerator IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
  }

  /// <summary>XAML kept as written and made into elements for each item.</summary>
  public class FrameworkTemplate
  {
    internal Xml.Linq.XElement Content { get; set; }
    internal FrameworkElement Scope { get; set; }

    internal FrameworkElement LoadContent(object dataContext)
    {
      return (FrameworkElement)XamlLoader.LoadTemplate(this, dataContext);
    }
  }

  public class DataTemplate : FrameworkTemplate
  {
    public object LoadContent() { return LoadContent(null); }
  }
}

namespace System.Windows.Controls
{
  public enum Orientation { Vertical, Horizontal }
  public enum SelectionMode { Single, Multiple, Extended }

  public class ControlTemplate : FrameworkTemplate
  {
  }

  public class Control : FrameworkElement
  {
    private bool _isEnabled = true;
    public bool IsEnabled { get { return _isEnabled; } set { _isEnabled = value; } }
    public Brush Foreground { get; set; }
    public Brush Background { get; set; }
    /// <summary>
    /// Always succeeds and raises GotFocus, with no LostFocus on the element that had focus, unlike
    /// the phone, where Focus returns false for a control that cannot take focus.
    /// </summary>
    public bool Focus() { RaiseGotFocus(); return true; }
  }

  [ContentProperty("Content")]
  public class ContentControl : Control
  {
    public object Content { get; set; }
    internal override IEnumerable<object> ChildElements() { return Content is UIElement ? new[] { Content } : Enumerable.Empty<object>(); }
  }

  public class UserControl : ContentControl
  {
  }

  public class ScrollViewer : ContentControl
  {
  }

  [ContentProperty("Children")]
  public class Panel : FrameworkElement
  {
    private readonly List<UIElement> _children = new List<UIElement>();
    public IList<UIElement> Children { get { return _children; } }
    public Brush Background { get; set; }
    internal override IEnumerable<object> ChildElements() { return _children; }
  }

  public class Grid : Panel { }
  public class StackPanel : Panel { }
  public class Canvas : Panel { }

  [ContentProperty("Child")]
  public class Border : FrameworkElement
  {
    public Brush Background { get; set; }
    public UIElement Child { get; set; }
    internal override IEnumerable<object> ChildElements() { return Child != null ? new object[] { Child } : Enumerable.Empty<object>(); }
  }

  [ContentProperty("Text")]
  public class TextBlock : FrameworkElement
  {
    public string Text { get; set; } = "";
    public Brush Foreground { get; set; }
  }

  public class TextChangedEventArgs : RoutedEventArgs { }

  public class TextBox : Control
  {
    private string _text = "";
    public event EventHandler<TextChangedEventArgs> TextChanged;
    public string Text
    {
      get { return _text; }
      set
      {
        _text = value ?? "";
        if (TextChanged != null) TextChanged(this, new TextChangedEventArgs());
      }
    }
    /// <summary>
    /// Does nothing here, whereas the phone selects all of the box's text.
    /// </summary>
    public void SelectAll() { }
  }

  public class PasswordBox : Control
  {
    public string Password { get; set; } = "";
    /// <summary>
    /// Does nothing here, whereas the phone selects the whole password.
    /// </summary>
    public void SelectAll() { }
  }

  public class Image : FrameworkElement
  {
    public ImageSource Source { get; set; }
  }

  public class ButtonBase : ContentControl
  {
    public event RoutedEventHandler Click;
    internal void RaiseClick() { if (Click != null) Click(this, new RoutedEventArgs()); }
  }

  public class Button : ButtonBase { }
  public class HyperlinkButton : ButtonBase { }

  public class CheckBox : ButtonBase
  {
    /// <summary>
    /// A click does not toggle this here, whereas on the phone clicking a CheckBox switches
    /// IsChecked.
    /// </summary>
    public bool? IsChecked { get; set; }
  }

  public class ProgressBar : Control
  {
    public double Value { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; } = 100;
    public bool IsIndeterminate { get; set; }
  }

  public class Slider : Control
  {
    public double Value { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; } = 10;
  }

  public class SelectionChangedEventArgs : RoutedEventArgs
  {
    public SelectionChangedEventArgs(IList removedItems, IList addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
    public IList AddedItems { get; private set; }
    public IList RemovedItems { get; private set; }
  }

  public class ItemContainerGenerator
  {
    private readonly ItemsControl _owner;
    internal ItemContainerGenerator(ItemsControl owner) { _owner = owner; }
    public DependencyObject ContainerFromItem(object item)
    {
      int index = _owner.Items.IndexOf(item);
      // Gives the row element itself, whereas the phone's ListBox gives the ListBoxItem container
      // that wraps the row.
      return index >= 0 && index < _owner.Containers.Count ? _owner.Containers[index] : null;
    }
  }

  /// <summary>Items from ItemsSource (or written in XAML); a row per item from ItemTemplate with the item as its DataContext.</summary>
  [ContentProperty("Items")]
  public class ItemsControl : Control
  {
    private IEnumerable _itemsSource;
    private readonly ItemCollection _items = new ItemCollection();
    internal readonly List<DependencyObject> Containers = new List<DependencyObject>();

    public ItemsControl() { ItemContainerGenerator = new ItemContainerGenerator(this); }
    public ItemCollection Items { get { return _items; } }
    public DataTemplate ItemTemplate { get; set; }
    public ItemContainerGenerator ItemContainerGenerator { get; private set; }

    public IEnumerable ItemsSource
    {
      get { return _itemsSource; }
      set
      {
        // The items are copied once. Unlike on the phone, later changes to an ObservableCollection
        // given as ItemsSource do not reach Items or the rows.
        _itemsSource = value;
        _items.Clear();
        if (value != null)
          foreach (object item in value)
            _items.Add(item);
        Refresh();
      }
    }

    /// <summary>Makes the rows again, for ItemsSource or for items written in XAML.</summary>
    internal virtual void Refresh()
    {
      Containers.Clear();
      foreach (object item in RowItems())
      {
        var row = item is FrameworkElement ? (FrameworkElement)item : ItemTemplate != null ? ItemTemplate.LoadContent(item) : new TextBlock { Text = Convert.ToString(item), DataContext = item };
        row.ParentElement = this;
        Containers.Add(row);
      }
    }

    internal virtual IEnumerable<object> RowItems() { return _items; }
    internal override IEnumerable<object> ChildElements() { return Containers; }
  }

  public class ItemCollection : List<object>
  {
  }

  public class ListBox : ItemsControl
  {
    private readonly List<object> _selectedItems = new List<object>();
    private int _selectedIndex = -1;
    public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    public Style ItemContainerStyle { get; set; }
    public SelectionMode SelectionMode { get; set; }
    public IList SelectedItems { get { return _selectedItems; } }
    public object SelectedItem
    {
      get { return _selectedIndex >= 0 && _selectedIndex < Items.Count ? Items[_selectedIndex] : null; }
      set { SelectedIndex = Items.IndexOf(value); }
    }
    public int SelectedIndex
    {
      get { return _selectedIndex; }
      set
      {
        object old = SelectedItem;
        _selectedIndex = value;
        if (old != SelectedItem && SelectionChanged != null)
          SelectionChanged(this, new SelectionChangedEventArgs(new[] { old }, new[] { SelectedItem }));
      }
    }

    /// <summary>A touch on row N: in multiple selection it toggles the row, otherwise it selects it.</summary>
    internal void Pick(int index)
    {
      if (SelectionMode == SelectionMode.Single)
      {
        SelectedIndex = index;
        return;
      }
      // In multiple selection this changes SelectedItems without raising SelectionChanged, which
      // the phone raises for these toggles too.
      object item = Items[index];
      if (!_selectedItems.Remove(item))
        _selectedItems.Add(item);
    }

    internal override void Refresh()
    {
      _selectedIndex = -1;
      _selectedItems.Clear();
      base.Refresh();
    }
  }
}

namespace System.Windows.Markup
{
  /// <summary>Names the property that an element's XAML content goes to.</summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = true)]
  public class ContentPropertyAttribute : Attribute
  {
    public ContentPropertyAttribute(string name) { Name = name; }
    public string Name { get; private set; }
  }

  public class XmlLanguage
  {
    private XmlLanguage(string tag) { IetfLanguageTag = tag; }
    public string IetfLanguageTag { get; private set; }
    public static XmlLanguage GetLanguage(string tag) { return new XmlLanguage(tag); }
  }
}
