// Stand-in for the Windows Phone platform: the phone controls and toolkit controls the app's pages use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Microsoft.Phone.Controls
{
  public class GestureEventArgs : EventArgs
  {
    internal Point Position;
    /// <summary>
    /// GetPosition returns the stored Position whatever element is passed, while the toolkit's
    /// GestureEventArgs gives the point relative to relativeTo.
    /// </summary>
    public Point GetPosition(UIElement relativeTo) { return Position; }
    public bool Handled { get; set; }
  }

  public class DragStartedGestureEventArgs : GestureEventArgs
  {
    public Orientation Direction { get; internal set; }
  }

  public class DragDeltaGestureEventArgs : GestureEventArgs
  {
    public Orientation Direction { get; internal set; }
    public double HorizontalChange { get; internal set; }
    public double VerticalChange { get; internal set; }
  }

  public class DragCompletedGestureEventArgs : DragDeltaGestureEventArgs
  {
  }

  public class FlickGestureEventArgs : GestureEventArgs
  {
    public Orientation Direction { get; internal set; }
    public double Angle { get; internal set; }
  }

  public class GestureListener : DependencyObject
  {
    public event EventHandler<DragStartedGestureEventArgs> DragStarted;
    public event EventHandler<DragDeltaGestureEventArgs> DragDelta;
    public event EventHandler<DragCompletedGestureEventArgs> DragCompleted;
    public event EventHandler<FlickGestureEventArgs> Flick;
    public event EventHandler<GestureEventArgs> Tap;
    public event EventHandler<GestureEventArgs> Hold;

    internal bool HasFlick { get { return Flick != null; } }
    internal void RaiseTap(object sender) { if (Tap != null) Tap(sender, new GestureEventArgs()); }
    internal void RaiseHold(object sender) { if (Hold != null) Hold(sender, new GestureEventArgs()); }
    internal void RaiseFlick(object sender, double angle)
    {
      // Every flick here reports a horizontal direction, and only the angle comes from the caller;
      // the toolkit takes the direction from the flick's velocity.
      if (Flick != null) Flick(sender, new FlickGestureEventArgs { Direction = Orientation.Horizontal, Angle = angle });
    }

    /// <summary>A drag: started, one move of (dx, dy), completed; its direction is the larger of the two.</summary>
    internal void RaiseDrag(object sender, double dx, double dy)
    {
      Orientation direction = Math.Abs(dx) >= Math.Abs(dy) ? Orientation.Horizontal : Orientation.Vertical;
      if (DragStarted != null) DragStarted(sender, new DragStartedGestureEventArgs { Direction = direction });
      if (DragDelta != null) DragDelta(sender, new DragDeltaGestureEventArgs { Direction = direction, HorizontalChange = dx, VerticalChange = dy });
      if (DragCompleted != null) DragCompleted(sender, new DragCompletedGestureEventArgs { Direction = direction, HorizontalChange = dx, VerticalChange = dy });
    }
  }

  public static class GestureService
  {
    private static readonly ConditionalWeakTable<DependencyObject, GestureListener> _listeners = new ConditionalWeakTable<DependencyObject, GestureListener>();
    public static GestureListener GetGestureListener(DependencyObject obj) { return _listeners.GetValue(obj, _ => new GestureListener()); }
    public static void SetGestureListener(DependencyObject obj, GestureListener value) { _listeners.AddOrUpdate(obj, value); }
    internal static GestureListener Find(DependencyObject obj) { GestureListener listener; return _listeners.TryGetValue(obj, out listener) ? listener : null; }
  }

  public class MenuItem : ItemsControl
  {
    public object Header { get; set; }
    public event RoutedEventHandler Click;
    internal void RaiseClick() { if (Click != null) Click(this, new RoutedEventArgs()); }
  }

  public class ContextMenu : ItemsControl
  {
    public double VerticalOffset { get; set; }
    /// <summary>
    /// IsOpen is a plain property here, so setting it shows no menu, whereas in the toolkit setting
    /// IsOpen to true opens the menu.
    /// </summary>
    public bool IsOpen { get; set; }
    public event RoutedEventHandler Closed;
    internal void RaiseClosed() { if (Closed != null) Closed(this, new RoutedEventArgs()); }
  }

  public static class ContextMenuService
  {
    private static readonly ConditionalWeakTable<DependencyObject, ContextMenu> _menus = new ConditionalWeakTable<DependencyObject, ContextMenu>();
    public static ContextMenu GetContextMenu(DependencyObject element) { ContextMenu menu; return _menus.TryGetValue(element, out menu) ? menu : null; }
    public static void SetContextMenu(DependencyObject element, ContextMenu value) { _menus.AddOrUpdate(element, value); }
  }

  /// <summary>A tap flips it and raises Click.</summary>
  public class ToggleSwitch : ContentControl
  {
    public object Header { get; set; }
    public bool? IsChecked { get; set; } = false;
    public event RoutedEventHandler Click;

    internal void Toggle()
    {
      IsChecked = !(IsChecked ?? false);
      if (Click != null) Click(this, new RoutedEventArgs());
    }
  }

  public class ListPicker : ListBox
  {
    public object Header { get; set; }
  }

  public class PerformanceProgressBar : ProgressBar { }

  public class PivotItem : ContentControl
  {
    public object Header { get; set; }
  }

  public class Pivot : ListBox
  {
    public object Title { get; set; }
    internal override IEnumerable<object> ChildElements() { return Items; }
  }

  public class GroupViewOpenedEventArgs : EventArgs
  {
    internal GroupViewOpenedEventArgs(ItemsControl itemsControl) { ItemsControl = itemsControl; }
    public ItemsControl ItemsControl { get; private set; }
  }

  public class GroupViewClosingEventArgs : EventArgs
  {
    internal GroupViewClosingEventArgs(ItemsControl itemsControl, object selectedGroup) { ItemsControl = itemsControl; SelectedGroup = selectedGroup; }
    public ItemsControl ItemsControl { get; private set; }
    public object SelectedGroup { get; private set; }
    public bool Cancel { get; set; }
  }

  /// <summary>A grouped list: ItemsSource holds the groups, the rows are their items in order.</summary>
  public class LongListSelector : ItemsControl
  {
    private ItemsControl _groupView;
    public object SelectedItem { get; set; }
    public event EventHandler<GroupViewOpenedEventArgs> GroupViewOpened;
    public event EventHandler<GroupViewClosingEventArgs> GroupViewClosing;
    internal bool IsGroupViewOpen { get { return _groupView != null; } }
    internal List<object> Rows { get { return RowItems().ToList(); } }

    internal override IEnumerable<object> RowItems()
    {
      return Items.OfType<IEnumerable>().SelectMany(group => group.Cast<object>());
    }

    public void DisplayGroupView()
    {
      _groupView = new ItemsControl { ItemsSource = Items.ToList() };
      // Writes the group keys to the console instead of showing the toolkit's full-screen group
      // picker; the view only holds the groups.
      Console.WriteLine("[list] groups: " + string.Join(", ", Items.Select(g => g.GetType().GetProperty("Key").GetValue(g))));
      if (GroupViewOpened != null) GroupViewOpened(this, new GroupViewOpenedEventArgs(_groupView));
    }

    /// <summary>A group picked in the group view.</summary>
    internal void PickGroup(int index)
    {
      var args = new GroupViewClosingEventArgs(_groupView, Items[index]);
      if (GroupViewClosing != null) GroupViewClosing(this, args);
      if (!args.Cancel)
        CloseGroupView();
    }

    public void CloseGroupView() { _groupView = null; }

    public void ScrollToGroup(object group)
    {
      // Only writes the group's Key to the console, while the toolkit's LongListSelector scrolls
      // the list to that group.
      Console.WriteLine("[list] scrolled to " + group.GetType().GetProperty("Key").GetValue(group));
    }
  }
}
