// Stand-in for the Windows Phone platform: the frame, its pages and navigation.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
  public enum NavigationMode { New, Back, Forward, Refresh, Reset }

  public class NavigationEventArgs : EventArgs
  {
    /// <summary>
    /// IsNavigationInitiator is always true here, even for back navigation, while the platform sets
    /// it false when the navigation comes from outside the app.
    /// </summary>
    internal NavigationEventArgs(object content, Uri uri, NavigationMode mode) { Content = content; Uri = uri; NavigationMode = mode; IsNavigationInitiator = true; }
    public object Content { get; private set; }
    public Uri Uri { get; private set; }
    public NavigationMode NavigationMode { get; private set; }
    public bool IsNavigationInitiator { get; private set; }
  }

  public class NavigationFailedEventArgs : EventArgs
  {
    internal NavigationFailedEventArgs(Uri uri, Exception exception) { Uri = uri; Exception = exception; }
    public Uri Uri { get; private set; }
    public Exception Exception { get; private set; }
    public bool Handled { get; set; }
  }

  public class NavigationContext
  {
    internal NavigationContext(IDictionary<string, string> query) { QueryString = query; }
    public IDictionary<string, string> QueryString { get; private set; }
  }

  /// <summary>The frame's navigation: "/Page.xaml?x=y" pages of the app, or "/Assembly;component/Path.xaml".</summary>
  public sealed class NavigationService
  {
    private readonly Microsoft.Phone.Controls.PhoneApplicationFrame _frame;
    internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { _frame = frame; }

    public bool CanGoBack { get { return _frame.BackStack.Count > 0; } }

    private Uri _pending;

    /// <summary>A navigation asked for while another is still pending replaces it.</summary>
    public bool Navigate(Uri source)
    {
      _pending = source;
      Deployment.Current.Dispatcher.BeginInvoke(() =>
      {
        if (!ReferenceEquals(_pending, source))
          return;
        _pending = null;
        _frame.Show(source);
      });
      return true;
    }

    public void GoBack()
    {
      // With an empty back stack this does nothing, unlike the platform, which throws
      // InvalidOperationException when CanGoBack is false.
      Deployment.Current.Dispatcher.BeginInvoke(() => _frame.Back());
    }

    public JournalEntry RemoveBackEntry()
    {
      var entry = _frame.BackStack.Last();
      _frame.BackStack.RemoveAt(_frame.BackStack.Count - 1);
      return new JournalEntry { Source = entry.Key };
    }
  }

  public class JournalEntry
  {
    public Uri Source { get; internal set; }
  }
}

namespace Microsoft.Phone.Controls
{
  public enum SupportedPageOrientation { Portrait, Landscape, PortraitOrLandscape }

  /// <summary>The app's frame: it shows one page at a time and keeps the pages to go back to.</summary>
  public class PhoneApplicationFrame : ContentControl
  {
    internal readonly List<KeyValuePair<Uri, PhoneApplicationPage>> BackStack = new List<KeyValuePair<Uri, PhoneApplicationPage>>();
    public event EventHandler<NavigationEventArgs> Navigated;
    public event EventHandler<NavigationFailedEventArgs> NavigationFailed;
    public Uri Source { get; private set; }
    internal PhoneApplicationPage Page { get { return Content as PhoneApplicationPage; } }

    public PhoneApplicationFrame() { NavigationService = new NavigationService(this); PhoneHost.Frame = this; }
    public NavigationService NavigationService { get; private set; }

    internal void Show(Uri source)
    {
      PhoneApplicationPage page;
      try
      {
        page = CreatePage(source);
      }
      catch (Exception ex)
      {
        Console.WriteLine("[phone] navigation to " + source + " failed: " + (ex.InnerException ?? ex).Message);
        if (NavigationFailed != null) NavigationFailed(this, new NavigationFailedEventArgs(source, ex));
        return;
      }
      if (Page != null)
        BackStack.Add(new KeyValuePair<Uri, PhoneApplicationPage>(Source, Page));
      Enter(source, page, NavigationMode.New);
    }

    internal void Back()
    {
      if (BackStack.Count == 0)
        return;
      var entry = BackStack[BackStack.Count - 1];
      BackStack.RemoveAt(BackStack.Count - 1);
      Enter(entry.Key, entry.Value, NavigationMode.Back);
    }

    private void Enter(Uri source, PhoneApplicationPage page, NavigationMode mode)
    {
      if (Page != null)
        Page.NavigatedFrom(new NavigationEventArgs(page, source, mode));
      Source = source;
      Content = page;
      page.Frame = this;
      page.NavigationContext = new NavigationContext(Query(source));
      Console.WriteLine("[phone] page " + source.OriginalString);
      var args = new NavigationEventArgs(page, source, mode);
      if (Navigated != null) Navigated(this, args);
      page.NavigatedTo(args);
      page.RaiseLoaded();
    }

    /// <summary>The back key: the page may cancel; otherwise back, or the app closes.</summary>
    internal void BackKey()
    {
      var args = new CancelEventArgs();
      Page.BackKeyPress(args);
      if (args.Cancel)
        return;
      if (BackStack.Count > 0)
        Back();
      else
        PhoneApplicationService.Current.Close();
    }

    /// <summary>
    /// Finds the page type only by the file name without ".xaml", taking the first type of that
    /// name deriving from PhoneApplicationPage in the named or app assembly; for example
    /// "/Views/Main.xaml?id=3" gives Main. The folder part is ignored and no XAML is loaded, unlike
    /// the platform, which builds the page from the XAML at that path.
    /// </summary>
    private static PhoneApplicationPage CreatePage(Uri source)
    {
      string path = source.OriginalString.Split('?')[0].TrimStart('/');
      int component = path.IndexOf(";component/", StringComparison.Ordinal);
      Assembly assembly = component >= 0 ? Assembly.Load(path.Substring(0, component)) : Application.Current.GetType().Assembly;
      string name = path.Split('/').Last().Replace(".xaml", "");
      Type type = assembly.GetTypes().First(t => t.Name == name && typeof(PhoneApplicationPage).IsAssignableFrom(t));
      return (PhoneApplicationPage)Activator.CreateInstance(type);
    }

    private static IDictionary<string, string> Query(Uri source)
    {
      var query = new Dictionary<string, string>();
      string[] parts = source.OriginalString.Split(new[] { '?' }, 2);
      if (parts.Length == 2)
        foreach (string pair in parts[1].Split('&').Where(p => p.Length > 0))
        {
          string[] kv = pair.Split(new[] { '=' }, 2);
          query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
        }
      return query;
    }
  }

  public class PhoneApplicationPage : UserControl
  {
    public PhoneApplicationPage() { Visibility = System.Windows.Visibility.Visible; }
    public ApplicationBar ApplicationBar { get; set; }
    public NavigationContext NavigationContext { get; internal set; }
    public NavigationService NavigationService { get { return Frame == null ? null : Frame.NavigationService; } }
    public string Title { get; set; }
    public SupportedPageOrientation SupportedOrientations { get; set; }
    internal PhoneApplicationFrame Frame { get; set; }
    internal ProgressIndicator ProgressIndicator { get; set; }

    protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
    protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
    protected virtual void OnBackKeyPress(CancelEventArgs e) { }

    internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
    internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
    internal void BackKeyPress(CancelEventArgs e) { OnBackKeyPress(e); }
  }
}
