using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Baidu.API;
using Xunit;
using Xunit.Abstractions;

namespace BaiduFM.Tests
{
  /// <summary>
  /// The library and agent tests run first; then the phone's app, started once as a phone process keeps
  /// its state: its start, its jobs, and last the back key that closes it.
  /// </summary>
  public class ByName : ITestCollectionOrderer
  {
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
    {
      return testCollections.OrderBy(Rank).ThenBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    private static int Rank(ITestCollection collection)
    {
      string name = collection.DisplayName;
      return name.Contains(".PhoneStart") ? 1 : name.Contains(".PhoneExit") ? 3 : name.Contains(".Phone") ? 2 : 0;
    }
  }

  /// <summary>The phone with the app on it, started once for the run on a clean store; what it prints is kept.</summary>
  internal static class PhoneDriver
  {
    private static readonly StringBuilder _screen = new StringBuilder();
    private static readonly Lazy<Phone.Touch> _touch = new Lazy<Phone.Touch>(() =>
    {
      Service.Until(() => Service.Fm != null);
      Empty(System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication());
      var player = Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance;
      player.Close();
      Service.Until(() => player.PlayerState == Microsoft.Phone.BackgroundAudio.PlayState.Shutdown);
      SeedCachedSong(101);
      Console.SetOut(new Tee(Console.Out));
      // The phone's own language for the run.
      System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("zh-CN");
      // The phone starts with no Wi-Fi and a cached song, so the app offers the offline channel.
      Environment.SetEnvironmentVariable("PHONE_NETWORK", "None");
      Phone.Touch touch = Phone.Touch.Start();
      Started = Printed;
      touch.Do("ok");
      Environment.SetEnvironmentVariable("PHONE_NETWORK", null);
      return touch;
    });

    /// <summary>Removes everything in the isolated store (a phone with the app newly installed).</summary>
    private static void Empty(System.IO.IsolatedStorage.IsolatedStorageFile store)
    {
      string root = (string)store.GetType().GetProperty("RootDirectory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(store);
      foreach (string directory in Directory.GetDirectories(root))
        Directory.Delete(directory, true);
      foreach (string file in Directory.GetFiles(root))
        File.Delete(file);
    }

    /// <summary>What the phone printed up to the offline prompt at its start.</summary>
    public static string Started { get; private set; }

    /// <summary>A song cached as CacheHelper leaves it (audio, pictures, lyric), on the saved list of channel 1.</summary>
    private static void SeedCachedSong(int songId)
    {
      FM fm = Service.NewList(1);
      Song song = fm.SongList.First(x => x.songId == songId);
      var client = new System.Net.WebClient();
      var store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication();
      foreach (string folder in new[] { "Cached/Audio", "Cached/Lyrics", "Shared/Media", "Shared/ShellContent" })
        store.CreateDirectory(folder);
      var files = new Dictionary<string, string>
      {
        { song.showLink, "Cached/Audio/" + songId + ".mp3" }, { song.songPicRadio, "Shared/Media/" + songId + ".jpg" },
        { FM.BaseUrl + song.lrcLink, "Cached/Lyrics/" + songId + ".lrc" }
      };
      foreach (var file in files)
        using (Stream target = store.CreateFile(file.Value))
          target.Write(client.DownloadData(file.Key));
      store.CopyFile("Shared/Media/" + songId + ".jpg", "Shared/ShellContent/" + songId + ".jpg");
      song.showLink = "Cached/Audio/" + songId + ".mp3";
      song.songPicRadio = "Shared/Media/" + songId + ".jpg";
      song.lrcLink = "Cached/Lyrics/" + songId + ".lrc";
      fm.CachedSongList = new List<Song> { song };
      IsoStorageHelper.Save(fm);
    }

    public static Phone.Touch Touch { get { return _touch.Value; } }

    /// <summary>Gives the touches and returns what the phone printed meanwhile.</summary>
    public static string Do(params string[] lines)
    {
      int start;
      lock (_screen) start = _screen.Length;
      foreach (string line in lines)
        Touch.Do(line);
      lock (_screen) return _screen.ToString(start, _screen.Length - start);
    }

    public static string Printed { get { lock (_screen) return _screen.ToString(); } }

    public static Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer Player { get { return Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance; } }
    public static string Playing { get { var track = Player.Track; return Player.PlayerState == Microsoft.Phone.BackgroundAudio.PlayState.Playing && track != null ? track.Title : null; } }
    public static string PageName { get { return Touch.Page.GetType().Name; } }
    public static System.IO.IsolatedStorage.IsolatedStorageSettings Settings { get { return System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings; } }

    /// <summary>Waits for the page, and for its navigation on the UI thread to finish.</summary>
    public static void OnPage(string name) { Service.Until(() => PageName == name); OnUi(() => { }); }

    /// <summary>Back to the player page, with a song playing.</summary>
    public static void Home()
    {
      OnUi(() => { }); // navigations already asked for happen first
      for (int i = 0; i < 6 && PageName != "MainPage"; i++)
      {
        Touch.Do("back");
        OnUi(() => { });
      }
      OnPage("MainPage");
      if (Playing == null)
        Touch.Do("tap albumImage");
      for (int i = 0; i < 30 && Playing == null; i++)
        System.Threading.Thread.Sleep(100);
      if (Playing == null && BaiduFM.App.FM.CurrentChannel != null && BaiduFM.App.FM.CurrentChannel.channelName == "Pop")
        Touch.Do("tap NextButton");
      else if (Playing == null)
        Pick("Pop");
      Service.Until(() => Playing != null, 15);
    }

    private static void Pick(string channelName)
    {
      Touch.Do("tap channelInfo");
      OnPage("ChannelsPage");
      Service.Until(() => Do("show").Contains("longListSelector: list, " + BaiduFM.App.FM.PublicChannelList.Count + " rows"));
      Touch.Do("pick longListSelector " + BaiduFM.App.FM.PublicChannelList.FindIndex(c => c.channelName == channelName));
      OnPage("MainPage");
    }

    /// <summary>Listens to a channel picked on the channels page.</summary>
    public static void Listen(string channelName)
    {
      Home();
      if (BaiduFM.App.FM.CurrentChannel != null && BaiduFM.App.FM.CurrentChannel.channelName == channelName)
        return;
      Pick(channelName);
      Service.Until(() => BaiduFM.App.FM.CurrentChannel.channelName == channelName && Playing != null && Playing == BaiduFM.App.FM.CurrentSong.songName, 15);
    }

    /// <summary>Opens the cache page; the first time the phone is off Wi-Fi, so the page asks, and the prompt is answered OK.</summary>
    public static string CachePage()
    {
      Home();
      bool first = FirstCacheOpen == null;
      if (first)
        Environment.SetEnvironmentVariable("PHONE_NETWORK", "None");
      string printed = Do("tap CacheMenuItem", "wait 0.3");
      if (first)
      {
        printed += Do("ok");
        Environment.SetEnvironmentVariable("PHONE_NETWORK", null);
        FirstCacheOpen = printed;
      }
      OnPage("CachePage");
      return printed;
    }

    public static string FirstCacheOpen { get; private set; }

    /// <summary>The valid songs of channels 3, 101, 2 and 1, fetched once.</summary>
    private static readonly Lazy<List<Song>> _songs = new Lazy<List<Song>>(() => new[] { 3, 101, 2, 1 }
      .Select(channel => Service.NewList(channel)).SelectMany(fm => fm.SongList.Where(x => !fm.IsInvalid(x))).ToList());

    /// <summary>Caches songs by the app's CacheHelper until there are as many as asked.</summary>
    public static void Cached(int count)
    {
      Home();
      foreach (Song song in _songs.Value)
      {
        if (BaiduFM.App.FM.CachedSongList.Count >= count)
          return;
        // A song cached before stays on the caching list until "delete all"; 104 is the download test's.
        if (BaiduFM.CacheHelper.IsInCachedList(song.songId) || BaiduFM.CacheHelper.IsInCachingList(song.songId) || song.songId == 104)
          continue;
        OnUi(() => BaiduFM.CacheHelper.CacheSong(song));
        Service.Until(() => BaiduFM.CacheHelper.IsInCachedList(song.songId) && !Microsoft.Phone.BackgroundTransfer.BackgroundTransferService.Requests.Any());
        System.Threading.Thread.Sleep(300);
      }
    }

    public static void OnUi(Action action)
    {
      var done = new System.Threading.ManualResetEventSlim();
      Deployment.Current.Dispatcher.BeginInvoke(() => { try { action(); } finally { done.Set(); } });
      Assert.True(done.Wait(10000));
    }

    public static T Element<T>(string name) where T : class
    {
      return Touch.Page.FindName(name) as T;
    }

    public static string Text(string name)
    {
      object element = Touch.Page.FindName(name);
      return element is TextBlock ? ((TextBlock)element).Text : element is TextBox ? ((TextBox)element).Text : element is ContentControl ? Convert.ToString(((ContentControl)element).Content) : null;
    }

    private class Tee : TextWriter
    {
      private readonly TextWriter _inner;
      public Tee(TextWriter inner) { _inner = inner; }
      public override Encoding Encoding { get { return Encoding.UTF8; } }
      public override void Write(char value) { lock (_screen) _screen.Append(value); _inner.Write(value); }
      public override void Write(string value) { lock (_screen) _screen.Append(value); _inner.Write(value); }
      public override void WriteLine(string value) { Write(value + Environment.NewLine); }
    }
  }
}
