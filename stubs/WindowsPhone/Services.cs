// Stand-in for the Windows Phone platform: message boxes, settings, timers, launchers, device and network details, input.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

namespace System.Windows
{
  public enum MessageBoxButton { OK, OKCancel }
  public enum MessageBoxResult { None, OK, Cancel, Yes, No }

  /// <summary>Prints the box; an OK/Cancel box waits for the phone's "ok" or "cancel".</summary>
  public static class MessageBox
  {
    internal static readonly BlockingCollection<MessageBoxResult> Answers = new BlockingCollection<MessageBoxResult>();
    internal static volatile bool IsOpen;

    public static MessageBoxResult Show(string messageBoxText) { return Show(messageBoxText, "", MessageBoxButton.OK); }

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
    {
      Console.WriteLine("[message] " + caption + ": " + messageBoxText + (button == MessageBoxButton.OKCancel ? " [ok/cancel]" : ""));
      // An OK box returns at once after printing, while the platform's Show blocks until the user
      // dismisses it.
      if (button == MessageBoxButton.OK)
        return MessageBoxResult.OK;
      IsOpen = true;
      MessageBoxResult answer = Answers.Take();
      IsOpen = false;
      return answer;
    }
  }
}

namespace System.IO.IsolatedStorage
{
  /// <summary>The app's settings, kept in the isolated store (one "key, type, value" line each).</summary>
  public sealed class IsolatedStorageSettings : IEnumerable<KeyValuePair<string, object>>
  {
    private const string FileName = "__ApplicationSettings";
    private static IsolatedStorageSettings _settings;
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    public static IsolatedStorageSettings ApplicationSettings
    {
      get { return _settings ?? (_settings = new IsolatedStorageSettings()); }
    }

    private IsolatedStorageSettings()
    {
      using (var store = IsolatedStorageFile.GetUserStoreForApplication())
      {
        if (!store.FileExists(FileName))
          return;
        using (var reader = new StreamReader(store.OpenFile(FileName, FileMode.Open, FileAccess.Read)))
        {
          string line;
          while ((line = reader.ReadLine()) != null)
          {
            string[] parts = line.Split(new[] { '\t' }, 3);
            _values[Uri.UnescapeDataString(parts[0])] = Convert.ChangeType(Uri.UnescapeDataString(parts[2]), Type.GetType(parts[1]), CultureInfo.InvariantCulture);
          }
        }
      }
    }

    public object this[string key]
    {
      get { return _values[key]; }
      set { _values[key] = value; }
    }

    public bool Contains(string key) { return _values.ContainsKey(key); }

    public void Save()
    {
      using (var store = IsolatedStorageFile.GetUserStoreForApplication())
      using (var writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create, FileAccess.Write)))
        foreach (var pair in _values.Where(p => p.Value != null))
          writer.WriteLine(Uri.EscapeDataString(pair.Key) + "\t" + pair.Value.GetType().FullName + "\t" + Uri.EscapeDataString(Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return _values.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return _values.GetEnumerator(); }
  }
}

namespace System.Windows.Threading
{
  /// <summary>Raises Tick on the UI thread every Interval while it is started.</summary>
  public class DispatcherTimer
  {
    private Timer _timer;
    private int _pending;
    public TimeSpan Interval { get; set; }
    public event EventHandler Tick;
    public bool IsEnabled { get { return _timer != null; } }

    public void Start()
    {
      if (_timer != null)
        return;
      _timer = new Timer(_ =>
      {
        if (Interlocked.Exchange(ref _pending, 1) == 1)
          return;
        Deployment.Current.Dispatcher.BeginInvoke(() =>
        {
          _pending = 0;
          if (_timer != null && Tick != null) Tick(this, EventArgs.Empty);
        });
      }, null, Interval, Interval);
    }

    public void Stop()
    {
      if (_timer != null)
        _timer.Dispose();
      _timer = null;
    }
  }
}

namespace System.Windows.Input
{
  public enum Key { None, Enter, Back, Space }

  public class GestureEventArgs : RoutedEventArgs
  {
    public bool Handled { get; set; }
  }

  public class MouseEventArgs : RoutedEventArgs
  {
    private readonly Point _position;
    /// <summary>
    /// GetPosition returns this stored point whatever element is passed, unlike the platform, which
    /// gives the point relative to that element.
    /// </summary>
    internal MouseEventArgs(Point position) { _position = position; }
    /// <summary>The touch point, relative to the element touched.</summary>
    public Point GetPosition(UIElement relativeTo) { return _position; }
  }

  public class KeyEventArgs : RoutedEventArgs
  {
    internal KeyEventArgs(Key key) { Key = key; }
    public Key Key { get; private set; }
    public bool Handled { get; set; }
  }
}

namespace System.Windows.Data
{
  public class FilterEventArgs : EventArgs
  {
    internal FilterEventArgs(object item) { Item = item; Accepted = true; }
    public object Item { get; private set; }
    public bool Accepted { get; set; }
  }

  /// <summary>View is the Source filtered by the Filter handlers.</summary>
  public class CollectionViewSource
  {
    public object Source { get; set; }
    public event EventHandler<FilterEventArgs> Filter;

    public IEnumerable View
    {
      // Each read filters Source anew into a fresh list, unlike the platform's View, an
      // ICollectionView that is kept and refiltered only on Refresh.
      get
      {
        var items = new List<object>();
        if (Source != null)
          foreach (object item in (IEnumerable)Source)
          {
            var args = new FilterEventArgs(item);
            if (Filter != null) Filter(this, args);
            if (args.Accepted) items.Add(item);
          }
        return items;
      }
    }
  }
}

namespace Microsoft.Phone.Tasks
{
  public enum MarketplaceContentType { Applications, Music }
  public enum ConnectionSettingsType { WiFi, Bluetooth, Cellular, AirplaneMode }

  /// <summary>A launcher: the phone prints what it would open.</summary>
  public abstract class Launcher
  {
    /// <summary>
    /// Only prints the task's type name and details and opens nothing, unlike the phone, which
    /// starts the browser, mail, store or settings.
    /// </summary>
    public void Show() { Console.WriteLine("[task] " + GetType().Name + ": " + Describe()); }
    internal abstract string Describe();
  }

  public class WebBrowserTask : Launcher
  {
    public Uri Uri { get; set; }
    internal override string Describe() { return Uri.ToString(); }
  }

  public class ShareLinkTask : Launcher
  {
    public Uri LinkUri { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    internal override string Describe() { return LinkUri + " | " + Title + " | " + Message; }
  }

  public class EmailComposeTask : Launcher
  {
    public string To { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    internal override string Describe() { return To + " | " + Subject + " | " + Body.Replace("\n", "; "); }
  }

  public class MarketplaceReviewTask : Launcher
  {
    internal override string Describe() { return "review this app"; }
  }

  public class MarketplaceDetailTask : Launcher
  {
    public string ContentIdentifier { get; set; }
    public MarketplaceContentType ContentType { get; set; }
    internal override string Describe() { return ContentType + " " + ContentIdentifier; }
  }

  public class ConnectionSettingsTask : Launcher
  {
    public ConnectionSettingsType ConnectionSettingsType { get; set; }
    internal override string Describe() { return ConnectionSettingsType.ToString(); }
  }
}

namespace Microsoft.Phone.Info
{
  public static class DeviceStatus
  {
    /// <summary>
    /// Fixed names, versions and memory sizes, while the phone reports its own; the current and
    /// peak usage come from this process.
    /// </summary>
    public static string DeviceManufacturer { get { return "Stand-in"; } }
    public static string DeviceName { get { return "Phone"; } }
    public static long ApplicationCurrentMemoryUsage { get { return Environment.WorkingSet; } }
    public static long ApplicationPeakMemoryUsage { get { return System.Diagnostics.Process.GetCurrentProcess().PeakWorkingSet64; } }
    public static long ApplicationMemoryUsageLimit { get { return 180L * 1024 * 1024; } }
    public static long DeviceTotalMemory { get { return 512L * 1024 * 1024; } }
    public static string DeviceFirmwareVersion { get { return "8.0"; } }
    public static string DeviceHardwareVersion { get { return "1.0"; } }
  }

  public static class DeviceExtendedProperties
  {
    public static object GetValue(string propertyName)
    {
      // The id here is the machine name's UTF-8 bytes cut to 20, so it may be shorter, unlike the
      // phone's fixed 20-byte id.
      if (propertyName == "DeviceUniqueId")
        return System.Text.Encoding.UTF8.GetBytes(Environment.MachineName).Take(20).ToArray();
      return null;
    }
  }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
  public enum NetworkInterfaceType { None, Wireless80211, Ethernet, MobileBroadbandGsm, MobileBroadbandCdma }

  /// <summary>The phone's connection: Wi-Fi unless PHONE_NETWORK names another NetworkInterfaceType.</summary>
  public static class NetworkInterface
  {
    public static NetworkInterfaceType NetworkInterfaceType
    {
      get
      {
        string type = Environment.GetEnvironmentVariable("PHONE_NETWORK");
        // Read from the environment on each call rather than from the phone's connection; a value
        // that names no NetworkInterfaceType member makes Enum.Parse throw.
        return string.IsNullOrEmpty(type) ? NetworkInterfaceType.Wireless80211 : (NetworkInterfaceType)Enum.Parse(typeof(NetworkInterfaceType), type, true);
      }
    }
  }
}

namespace Microsoft.Xna.Framework.Media
{
  public class PictureAlbum
  {
    public string Name { get; internal set; }
  }

  public class Picture
  {
    public string Name { get; internal set; }
    public PictureAlbum Album { get; internal set; }
    internal byte[] Bytes;
  }

  /// <summary>The phone's pictures: saved pictures are held for as long as the phone runs.</summary>
  public class MediaLibrary
  {
    /// <summary>
    /// Saved pictures live only in this static list, not in the phone's picture library, so they
    /// are gone when the process ends.
    /// </summary>
    private static readonly List<Picture> _saved = new List<Picture>();
    private static readonly PictureAlbum SavedAlbum = new PictureAlbum { Name = "Saved Pictures" };

    public IEnumerable<Picture> SavedPictures { get { lock (_saved) return _saved.ToList(); } }

    public Picture SavePicture(string name, Stream source)
    {
      var bytes = new MemoryStream();
      source.CopyTo(bytes);
      var picture = new Picture { Name = name, Album = SavedAlbum, Bytes = bytes.ToArray() };
      lock (_saved) _saved.Add(picture);
      Console.WriteLine("[pictures] saved " + name + " (" + picture.Bytes.Length + " bytes)");
      return picture;
    }
  }
}
