// The phone's touch screen: starts the app as the phone does, then turns each touch line into what a finger would do.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using ShakeGestures;

namespace Phone
{
  public class Touch
  {
    private Touch() { }

    /// <summary>Creates the app on the UI thread, raises Launching and opens WMAppManifest.xml's DefaultTask page.</summary>
    public static Touch Start()
    {
      var touch = new Touch();
      touch.OnUi(() =>
      {
        new BaiduFM.App();
        PhoneApplicationService.Current.Launch();
        XElement task = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml")).Descendants().First(e => e.Name.LocalName == "DefaultTask");
        PhoneHost.Frame.Show(new Uri("/" + (string)task.Attribute("NavigationPage"), UriKind.Relative));
      });
      return touch;
    }

    public bool IsClosed { get { return PhoneApplicationService.Current.IsClosed; } }

    /// <summary>The page on screen.</summary>
    public PhoneApplicationPage Page { get { return PhoneHost.Frame.Page; } }

    /// <summary>Carries out one touch line (the README lists them).</summary>
    public void Do(string line)
    {
      string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (words.Length == 0)
        return;
      string rest = words.Length > 1 ? line.Trim().Substring(line.Trim().IndexOf(' ') + 1) : "";
      switch (words[0])
      {
        case "ok": MessageBox.Answers.Add(MessageBoxResult.OK); Thread.Sleep(100); return;
        case "cancel": MessageBox.Answers.Add(MessageBoxResult.Cancel); Thread.Sleep(100); return;
        case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture))); return;
        case "shake": ShakeGesturesHelper.Instance.Shake(ShakeType.X); return;
      }
      OnUi(() =>
      {
        switch (words[0])
        {
          case "show": Show(); break;
          case "tap": Tap(rest); break;
          case "doubletap": Bubble(Find(rest), e => e.RaiseDoubleTap()); break;
          case "pick": Pick(Find(words[1]), int.Parse(words[2])); break;
          case "menu": Menu(words); break;
          case "type": Type(Find(words[1]), words.Length > 2 ? rest.Substring(words[1].Length + 1) : ""); break;
          case "enter": Find(rest).RaiseKeyUp(Key.Enter); break;
          case "flick": Flick(); break;
          case "drag": Listener(Find(words[1])).RaiseDrag(Find(words[1]), Number(words[2]), Number(words[3])); break;
          case "slide": Slide((Slider)Find(words[1]), Number(words[2])); break;
          case "back": PhoneHost.Frame.BackKey(); break;
          default: Console.WriteLine("[phone] unknown touch: " + line); break;
        }
      });
    }

    /// <summary>Runs an action on the UI thread and waits for it, or for a message box it opens.</summary>
    private void OnUi(Action action)
    {
      var done = new ManualResetEventSlim();
      Exception failure = null;
      Deployment.Current.Dispatcher.BeginInvoke(() =>
      {
        try { action(); }
        catch (Exception ex) { failure = ex; }
        finally { done.Set(); }
      });
      DateTime end = DateTime.Now.AddSeconds(30);
      while (!done.Wait(20) && !MessageBox.IsOpen && DateTime.Now < end) { }
      if (failure != null)
        Console.WriteLine("[phone] " + failure.Message);
    }

    private static double Number(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }

    private IEnumerable<KeyValuePair<string, object>> Names { get { return Page.Names; } }

    /// <summary>An element by its x:Name, or else the text or button that shows these words.</summary>
    private FrameworkElement Find(string name)
    {
      object found = Page.FindName(name) ?? Descendants(Page).FirstOrDefault(e =>
        (e is TextBlock && ((TextBlock)e).Text == name) || (e is ContentControl && !(e is PhoneApplicationPage) && Convert.ToString(((ContentControl)e).Content) == name));
      if (found == null)
        throw new ArgumentException("no element " + name + " on this page");
      return (FrameworkElement)found;
    }

    private static void Bubble(FrameworkElement element, Action<FrameworkElement> raise)
    {
      for (FrameworkElement e = element; e != null; e = e.ParentElement)
        raise(e);
    }

    private static GestureListener Listener(FrameworkElement element)
    {
      return GestureService.Find(element) ?? throw new ArgumentException(element.Name + " takes no gestures");
    }

    private void Tap(string name)
    {
      ApplicationBarMenuItem barItem = Page.ApplicationBar == null ? null : Page.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>()
        .Concat(Page.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>()).FirstOrDefault(b => b.Text == name || Page.FindName(name) == b);
      if (barItem != null)
      {
        if (barItem.IsEnabled) barItem.RaiseClick();
        return;
      }
      // An element is tapped here even when it is collapsed, disabled or not hit-test visible,
      // which a finger on the phone could not do; only app bar items check IsEnabled.
      FrameworkElement element = Find(name);
      if (element is ToggleSwitch)
        ((ToggleSwitch)element).Toggle();
      else if (element is ButtonBase)
        ((ButtonBase)element).RaiseClick();
      GestureListener listener = GestureService.Find(element);
      if (listener != null)
        listener.RaiseTap(element);
      Bubble(element, e => e.RaiseTap());
    }

    private static void Pick(FrameworkElement list, int index)
    {
      var grouped = list as LongListSelector;
      if (grouped != null && grouped.IsGroupViewOpen)
      {
        grouped.PickGroup(index);
        return;
      }
      if (grouped != null)
        grouped.SelectedItem = grouped.Rows[index];
      else
        ((ListBox)list).Pick(index);
      if (!(list is ListPicker))
        Bubble(list, e => e.RaiseTap());
    }

    /// <summary>"menu LIST N HEADER" on a row, or "menu NAME HEADER" on an element: hold, then the item.</summary>
    private void Menu(string[] words)
    {
      FrameworkElement element = Find(words[1]);
      int row;
      int headerAt = 2;
      if (words.Length > 3 && element is ItemsControl && int.TryParse(words[2], out row))
      {
        element = (FrameworkElement)((ItemsControl)element).Containers[row];
        headerAt = 3;
      }
      string header = string.Join(" ", words.Skip(headerAt));
      GestureListener listener = GestureService.Find(element);
      if (listener != null)
        listener.RaiseHold(element);
      ContextMenu menu = Descendants(element).Select(e => ContextMenuService.GetContextMenu(e)).First(m => m != null);
      MenuItem item = menu.Items.OfType<MenuItem>().First(m => Convert.ToString(m.Header) == header || m.Name == header);
      item.RaiseClick();
      menu.RaiseClosed();
    }

    private static IEnumerable<FrameworkElement> Descendants(FrameworkElement element)
    {
      yield return element;
      foreach (FrameworkElement child in element.ChildElements().OfType<FrameworkElement>())
        foreach (FrameworkElement descendant in Descendants(child))
          yield return descendant;
    }

    private static void Type(FrameworkElement element, string text)
    {
      element.RaiseGotFocus();
      if (element is PasswordBox)
        ((PasswordBox)element).Password = text;
      else
        ((TextBox)element).Text = text;
      element.RaiseLostFocus();
    }

    private void Flick()
    {
      foreach (FrameworkElement element in Names.Select(n => n.Value).OfType<FrameworkElement>())
      {
        GestureListener listener = GestureService.Find(element);
        if (listener != null && listener.HasFlick)
          listener.RaiseFlick(element, 180);
      }
    }

    private static void Slide(Slider slider, double fraction)
    {
      slider.RaiseMouse("enter", new Point(0, 0));
      slider.RaiseMouse("move", new Point(fraction * slider.ActualWidth, 0));
      slider.RaiseMouse("leave", new Point(fraction * slider.ActualWidth, 0));
    }

    /// <summary>"show": the page's named elements with their text and values, list rows and app bar items.</summary>
    private void Show()
    {
      Console.WriteLine("[show] page " + PhoneHost.Frame.Source + (Page.Title != null ? " \"" + Page.Title + "\"" : ""));
      foreach (var pair in Names)
      {
        string value = Describe(pair.Value);
        if (value != null)
          Console.WriteLine("[show]   " + pair.Key + ": " + value);
        var list = pair.Value as ItemsControl;
        if (list != null && !(list is ContextMenu) && !(list is Pivot))
          for (int i = 0; i < list.Containers.Count; i++)
            Console.WriteLine("[show]     " + i + ". " + Texts((FrameworkElement)list.Containers[i]) + (Selected(list, i) ? "  (selected)" : ""));
      }
      if (Page.ApplicationBar != null && Page.ApplicationBar.IsVisible)
        Console.WriteLine("[show]   app bar: " + string.Join(" | ", Page.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>().Select(Bar))
          + " || menu: " + string.Join(" | ", Page.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>().Select(Bar)));
    }

    private static string Bar(ApplicationBarMenuItem item) { return item.Text + (item.IsEnabled ? "" : " (off)"); }

    private static bool Selected(ItemsControl list, int index)
    {
      var listBox = list as ListBox;
      return listBox != null && (listBox.SelectedIndex == index || listBox.SelectedItems.Contains(listBox.Items[index]));
    }

    private static string Texts(FrameworkElement element)
    {
      return string.Join(" | ", Descendants(element).Select(e => e is TextBlock ? ((TextBlock)e).Text : e is ProgressBar ? ((ProgressBar)e).Value + "%" : null)
        .Where(t => !string.IsNullOrEmpty(t)));
    }

    private static string Describe(object element)
    {
      string hidden = element is UIElement && ((UIElement)element).Visibility == Visibility.Collapsed ? " (collapsed)" : "";
      if (element is TextBlock) return "\"" + ((TextBlock)element).Text + "\"" + hidden;
      if (element is TextBox) return "[" + ((TextBox)element).Text + "]";
      if (element is PasswordBox) return "[" + new string('*', ((PasswordBox)element).Password.Length) + "]";
      if (element is ToggleSwitch) return (((ToggleSwitch)element).IsChecked == true ? "on" : "off") + " (" + ((ToggleSwitch)element).Content + ")";
      if (element is Slider) return "slider " + ((Slider)element).Value.ToString("0.##", CultureInfo.InvariantCulture);
      if (element is ButtonBase) return "button \"" + ((ButtonBase)element).Content + "\"";
      if (element is Pivot) return "pivot \"" + ((Pivot)element).Title + "\", items: " + string.Join(", ", ((Pivot)element).Items.OfType<PivotItem>().Select(p => p.Header));
      if (element is LongListSelector) return "list, " + ((LongListSelector)element).Containers.Count + " rows" + (((LongListSelector)element).IsGroupViewOpen ? ", group view open" : "");
      if (element is ListBox) return "list, " + ((ListBox)element).Containers.Count + " rows, selected " + ((ListBox)element).SelectedIndex;
      if (element is ProgressBar) return "progress" + hidden;
      if (element is ProgressIndicator) return "indicator " + (((ProgressIndicator)element).IsVisible ? "visible" : "hidden") + (string.IsNullOrEmpty(((ProgressIndicator)element).Text) ? "" : " \"" + ((ProgressIndicator)element).Text + "\"");
      if (element is Image) return "image" + (((Image)element).Source != null ? " shown" : " empty") + hidden;
      return null;
    }
  }
}
