// Stand-in for the Windows Phone platform: the app's lifetime, app bar, status tray, Start tile and the music hub's history.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using Microsoft.Phone.Controls;

namespace Microsoft.Phone.Shell
{
  public enum IdleDetectionMode { Enabled, Disabled }

  public class LaunchingEventArgs : EventArgs { }
  public class ClosingEventArgs : EventArgs { }
  public class ActivatedEventArgs : EventArgs { }
  public class DeactivatedEventArgs : EventArgs { }

  /// <summary>The app's lifetime: App.xaml creates it; the phone raises Launching and Closing.</summary>
  public class PhoneApplicationService
  {
    public static PhoneApplicationService Current { get; private set; }
    public PhoneApplicationService() { Current = this; }
    public IdleDetectionMode UserIdleDetectionMode { get; set; }
    public event EventHandler<LaunchingEventArgs> Launching;
    public event EventHandler<ClosingEventArgs> Closing;
    public event EventHandler<ActivatedEventArgs> Activated;
    /// <summary>
    /// Activated and Deactivated are never raised here, unlike the phone, which raises them when
    /// the app comes back from or goes to the background.
    /// </summary>
    public event EventHandler<DeactivatedEventArgs> Deactivated;
    /// <summary>Set when the app has closed.</summary>
    public bool IsClosed { get; private set; }

    internal void Launch() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }
    internal void Close()
    {
      if (Closing != null) Closing(this, new ClosingEventArgs());
      IsClosed = true;
      Console.WriteLine("[phone] app closed");
    }
  }

  [ContentProperty("Buttons")]
  public class ApplicationBar
  {
    public IList Buttons { get; } = new List<object>();
    public IList MenuItems { get; } = new List<object>();
    public bool IsVisible { get; set; } = true;
    public bool IsMenuEnabled { get; set; } = true;
    public double Opacity { get; set; } = 1;
  }

  public class ApplicationBarMenuItem
  {
    public ApplicationBarMenuItem() { }
    public string Text { get; set; }
    public bool IsEnabled { get; set; } = true;
    public event EventHandler Click;
    internal void RaiseClick() { if (Click != null) Click(this, EventArgs.Empty); }
  }

  public class ApplicationBarIconButton : ApplicationBarMenuItem
  {
    public ApplicationBarIconButton() { }
    public ApplicationBarIconButton(Uri iconUri) { IconUri = iconUri; }
    public Uri IconUri { get; set; }
  }

  public class ProgressIndicator : DependencyObject
  {
    public bool IsVisible { get; set; }
    public bool IsIndeterminate { get; set; }
    public string Text { get; set; }
  }

  /// <summary>The status bar: the current page's progress indicator.</summary>
  public static class SystemTray
  {
    /// <summary>
    /// Does nothing here, unlike the platform, which shows or hides the status bar.
    /// </summary>
    public static void SetIsVisible(DependencyObject element, bool isVisible) { }
    public static void SetProgressIndicator(DependencyObject element, ProgressIndicator indicator) { ((PhoneApplicationPage)element).ProgressIndicator = indicator; }
    public static ProgressIndicator ProgressIndicator
    {
      get { return PhoneHost.Frame.Page.ProgressIndicator; }
      set { PhoneHost.Frame.Page.ProgressIndicator = value; }
    }
  }
  public abstract class ShellTileData
  {
    public string Title { get; set; }
    public Uri BackgroundImage { get; set; }
    public string BackTitle { get; set; }
    public Uri BackBackgroundImage { get; set; }
    public string BackContent { get; set; }
  }

  public class StandardTileData : ShellTileData
  {
    public int? Count { get; set; }
  }

  /// <summary>The app's one tile; it holds and prints what it shows.</summary>
  public class ShellTile
  {
    private static readonly List<ShellTile> _activeTiles = new List<ShellTile> { new ShellTile() };
    public static IEnumerable<ShellTile> ActiveTiles { get { return _activeTiles; } }

    /// <summary>What the tile shows now.</summary>
    public StandardTileData Shown { get; private set; }

    public void Update(ShellTileData data)
    {
      // Any tile data but StandardTileData throws InvalidCastException here, unlike the platform,
      // which accepts each ShellTileData kind.
      Shown = (StandardTileData)data;
      Console.WriteLine("[tile] image {0}, back: \"{1}\" \"{2}\"", data.BackgroundImage, data.BackTitle, data.BackContent);
    }
  }
}

namespace Microsoft.Devices
{
  public class MediaHistoryItem
  {
    public Stream ImageStream { get; set; }
    public string Source { get; set; }
    public string Title { get; set; }

    /// <summary>The hub keeps the title and a copy of the picture, read from the stream's position.</summary>
    internal MediaHistoryItem Copy()
    {
      var image = new MemoryStream();
      ImageStream.CopyTo(image);
      image.Position = 0;
      return new MediaHistoryItem { ImageStream = image, Source = Source, Title = Title };
    }
  }

  /// <summary>The music hub: now playing, recent plays and acquired items; it prints each change.</summary>
  public class MediaHistory
  {
    private static readonly MediaHistory _instance = new MediaHistory();
    public static MediaHistory Instance { get { return _instance; } }

    private MediaHistoryItem _nowPlaying;
    public readonly List<MediaHistoryItem> RecentPlays = new List<MediaHistoryItem>();
    public readonly List<MediaHistoryItem> AcquiredItems = new List<MediaHistoryItem>();

    public MediaHistoryItem NowPlaying
    {
      get { return _nowPlaying; }
      set
      {
        _nowPlaying = value.Copy();
        Console.WriteLine("[hub] now playing: " + value.Title);
      }
    }

    public void WriteRecentPlay(MediaHistoryItem item)
    {
      RecentPlays.Add(item.Copy());
      Console.WriteLine("[hub] recent play: " + item.Title);
    }

    public void WriteAcquiredItem(MediaHistoryItem item)
    {
      AcquiredItems.Add(item.Copy());
      Console.WriteLine("[hub] acquired: " + item.Title);
    }
  }
}
