// Stand-in for the Windows Phone platform: the application object.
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

    public Application()
    {
      _current = this;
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
}
