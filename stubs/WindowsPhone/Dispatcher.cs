// Stand-in for the Windows Phone platform: the application's one UI thread and its dispatcher.
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;

namespace System.Windows
{
  public class Deployment
  {
    private static readonly Deployment _current = new Deployment();
    public static Deployment Current { get { return _current; } }

    private readonly Dispatcher _dispatcher = new Dispatcher();
    public Dispatcher Dispatcher { get { return _dispatcher; } }
  }
}

namespace System.Windows.Threading
{
  /// <summary>
  /// Runs queued actions one after another on the UI thread it owns; that thread carries a
  /// SynchronizationContext that posts back to this queue.
  /// </summary>
  public class Dispatcher
  {
    private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
    private readonly Thread _thread;

    internal Dispatcher()
    {
      _thread = new Thread(Run) { IsBackground = true, Name = "UI" };
      _thread.Start();
    }

    public void BeginInvoke(Action action)
    {
      _queue.Add(action);
    }

    private void Run()
    {
      SynchronizationContext.SetSynchronizationContext(new DispatcherContext(this));
      foreach (Action action in _queue.GetConsumingEnumerable())
      {
        try
        {
          action();
        }
        catch (Exception ex)
        {
          try
          {
            Application.RaiseUnhandled(ex);
          }
          catch (Exception handlerException)
          {
            Console.WriteLine("[app] unhandled exception handler failed: " + handlerException.Message);
          }
        }
      }
    }

    private class DispatcherContext : SynchronizationContext
    {
      private readonly Dispatcher _dispatcher;
      public DispatcherContext(Dispatcher dispatcher) { _dispatcher = dispatcher; }
      public override void Post(SendOrPostCallback d, object state) { _dispatcher.BeginInvoke(() => d(state)); }
      public override SynchronizationContext CreateCopy() { return this; }
    }
  }
}
