/*
 * Drives FM through one shared AutoResetEvent that every completion handler sets, waiting up to 10
 * seconds after each asynchronous call (channel list, channel switch, lyrics). It then skips a
 * song, steps the lyrics, toggles the rating, and saves and restores FM through IsoStorageHelper.
 */
using System;
using System.Threading;
using Baidu.API;

// The library's example: with http_proxy set, it listens to a channel as the app does.
// Results arrive on the UI dispatcher, so the main thread waits for each one.
class Program
{
  static void Main(string[] args)
  {
    var fm = new FM();
    // An AutoResetEvent resets itself when a WaitOne is released, so one event serves all three
    // calls in turn.
    var done = new AutoResetEvent(false);
    fm.OnGetChannelsCompleted += () => done.Set();
    fm.OnNewListCompleted += (sender, e) => done.Set();
    Lyrics lyrics = null;
    fm.OnGetLyricsCompleted += l => { lyrics = l; done.Set(); };

    fm.GetPublicChannelList();
    done.WaitOne(10000);
    foreach (Channel channel in fm.PublicChannelList)
      Console.WriteLine("channel {0}: {1}", channel.channelId, channel.channelName);

    fm.SwitchChannel(args.Length > 0 ? int.Parse(args[0]) : 1);
    done.WaitOne(10000);
    Console.WriteLine("on {0}, {1} songs; now: {2} - {3}", fm.CurrentChannel != null ? fm.CurrentChannel.channelName : fm.ChannelId.ToString(), fm.SongList.Count, fm.CurrentSong.artistName, fm.CurrentSong.songName);
    fm.SkipNextSong();
    Console.WriteLine("next: {0} - {1}", fm.CurrentSong.artistName, fm.CurrentSong.songName);

    fm.GetLyrics();
    done.WaitOne(10000);
    Console.WriteLine("lyrics of {0}:", lyrics.Title);
    foreach (int second in new[] { 0, 4, 9 })
    {
      lyrics.Refresh(TimeSpan.FromSeconds(second));
      Console.WriteLine("  at {0}s: {1} / {2}", second, lyrics.CurrentLyrics, lyrics.NextLyrics);
    }

    fm.ToggleRate();
    Console.WriteLine("rated: {0}", fm.CurrentSong.relateStatus == FM.LIKE ? "like" : "dislike");

    IsoStorageHelper.Save(fm);
    var restored = new FM();
    IsoStorageHelper.Restore(ref restored);
    Console.WriteLine("restored: channel {0}, song {1}", restored.ChannelId, restored.CurrentSong.songName);
  }
}
