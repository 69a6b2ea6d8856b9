// Stand-in for the Windows Phone platform: the application object and the phone that hosts it.
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Markup;
using System.Windows.Resources;
using Microsoft.Phone.Controls;

[assembly: InternalsVisibleTo("Phone")]

namespace System.Windows
{
  public class Application
  {
    private static Application _current;

    /// <summary>The running application; a process with none (the audio agent's) gets a plain one.</summary>
    public static Application Current
    {
      get { return _current ?? (_current = new Application()); }
    }

    public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
    public ResourceDictionary Resources { get; } = new ResourceDictionary { Fallback = Theme.Resources };
    public System.Collections.IList ApplicationLifetimeObjects { get; } = new System.Collections.Generic.List<object>();
    public UIElement RootVisual { get; set; }
    public SilverlightHost Host { get; } = new SilverlightHost();

    public Application()
    {
      _current = this;
      using (var store = IsolatedStorageFile.GetUserStoreForApplication())
        foreach (string folder in new[] { "Shared/Media", "Shared/ShellContent", "Shared/Transfers" })
          store.CreateDirectory(folder);
    }

    public static void LoadComponent(object component, Uri resourceLocator)
    {
      XamlLoader.LoadComponent(component, resourceLocator);
    }

    /// <summary>A file of the app's package, embedded in its assembly under its path.</summary>
    public static StreamResourceInfo GetResourceStream(Uri uriResource)
    {
      Stream stream = Current.GetType().Assembly.GetManifestResourceStream(uriResource.OriginalString.TrimStart('/'));
      return stream == null ? null : new StreamResourceInfo(stream);
    }

    /// <summary>An exception that escaped a dispatched action: printed, then handed to UnhandledException.</summary>
    internal static void RaiseUnhandled(Exception exception)
    {
      Console.WriteLine("[app] unhandled exception: " + exception);
      EventHandler<ApplicationUnhandledExceptionEventArgs> handler = Current.UnhandledException;
      if (handler != null)
        handler(Current, new ApplicationUnhandledExceptionEventArgs(exception, false));
    }
  }

  public class ApplicationUnhandledExceptionEventArgs : EventArgs
  {
    public ApplicationUnhandledExceptionEventArgs(Exception exception, bool handled)
    {
      ExceptionObject = exception;
      Handled = handled;
    }

    public Exception ExceptionObject { get; private set; }
    public bool Handled { get; set; }
  }

  public class SilverlightHost
  {
    public Settings Settings { get; } = new Settings();
    public Content Content { get; } = new Content();
  }

  public class Settings
  {
    public bool EnableFrameRateCounter { get; set; }
  }

  /// <summary>The screen.</summary>
  public class Content
  {
    public double ActualWidth { get { return 480; } }
  }

  /// <summary>The phone's side of the app: its frame (made by the app), started by the phone.</summary>
  internal static class PhoneHost
  {
    public static PhoneApplicationFrame Frame;
  }
}

namespace System.Windows.Resources
{
  public class StreamResourceInfo
  {
    public StreamResourceInfo(Stream stream) { Stream = stream; }
    public Stream Stream { get; private set; }
  }
}
