/*
 * Exercises the app's song cache on the shared phone session: downloading a song, the cache page's
 * single, multi-select and delete-all paths, the cache search page, and the refused delete of the
 * playing song. Stored checks the four files a cached song leaves in isolated storage. Row and
 * Matches read the app's live CachedSongList, so row numbers and filter counts follow whatever
 * earlier tests cached. PlayFromCache starts a row that is not playing, so later deletes can
 * target other rows.
 */
using System.Linq;
using Baidu.API;
using Xunit;

namespace BaiduFM.Tests
{
  /// <summary>Downloading songs, the cache page, the cache search page and deleting cached songs.</summary>
  public class PhoneCacheTests
  {
    /// <summary>
    /// Path templates filled with a song id; a song counts as stored only when all four files
    /// exist.
    /// </summary>
    private static readonly string[] Files = { "Cached/Audio/{0}.mp3", "Shared/Media/{0}.jpg", "Shared/ShellContent/{0}.jpg", "Cached/Lyrics/{0}.lrc" };

    private static bool Stored(int songId)
    {
      using (var store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
        return Files.All(f => store.FileExists(string.Format(f, songId)));
    }

    private static int Row(System.Func<Song, bool> which)
    {
      return BaiduFM.App.FM.CachedSongList.FindIndex(s => which(s));
    }

    /// <summary>"play" on the list's last row that is not playing: that song plays on the offline channel.</summary>
    private static void PlayFromCache(string list)
    {
      // Skips any row that is already playing, so the tap starts another song.
      int row = BaiduFM.App.FM.CachedSongList.FindLastIndex(s => !BaiduFM.AppHelper.IsPlayingSong(s));
      int songId = BaiduFM.App.FM.CachedSongList[row].songId;
      PhoneDriver.Do("menu " + list + " " + row + " play");
      Playing();
      Assert.Equal(FM.OFFLINE_CHANNEL_ID, BaiduFM.App.FM.ChannelId);
      Assert.Equal(songId, BaiduFM.App.FM.CurrentSong.songId);
    }

    /// <summary>A cached song plays, and the page has settled on it.</summary>
    private static void Playing()
    {
      // Waits for the player to be on a cached file, pauses, then waits for the title to match the
      // app's current song. Each wait allows 15 seconds.
      Service.Until(() => PhoneDriver.Playing != null && PhoneDriver.Player.Track.Source.OriginalString.StartsWith("Cached/Audio/"), 15);
      System.Threading.Thread.Sleep(500);
      Service.Until(() => PhoneDriver.Playing == BaiduFM.App.FM.CurrentSong.songName, 15);
    }

    private static int Matches(string filter)
    {
      // Mirrors the search filter: a case-insensitive substring test over name, artist and album
      // joined by newlines, so a filter cannot match across two fields.
      return BaiduFM.App.FM.CachedSongList.Count(s => (s.songName + "\n" + s.artistName + "\n" + s.albumName).ToLower().Contains(filter.ToLower()));
    }

    [Fact]
    public void DownloadingTheCurrentSongCachesItsPictureAudioAndLyric()
    {
      PhoneDriver.Listen("Rock");
      Assert.Equal(104, BaiduFM.App.FM.CurrentSong.songId);
      PhoneDriver.Do("tap DownloadButton");
      PhoneDriver.CachePage(); // open while the song downloads: its progress reaches the caching row
      Service.Until(() => BaiduFM.CacheHelper.IsInCachedList(104) && Stored(104), 15);
      var saved = new FM();
      // Restore reads the list saved in isolated storage. This shows the cached entry was saved
      // with its link rewritten to the local audio file.
      IsoStorageHelper.Restore(ref saved);
      Assert.Contains(saved.CachedSongList, s => s.songId == 104 && s.showLink == "Cached/Audio/104.mp3");
      Assert.Contains(". City Rain | Chen Bo | 100% |", PhoneDriver.Do("show"));
    }

    [Fact]
    public void CachePageCountsPlaysDeletesOneSeveralAndAll()
    {
      PhoneDriver.Cached(4);
      PhoneDriver.CachePage();
      // FirstCacheOpen holds the off-Wi-Fi prompt from whichever test opened the cache page first.
      Assert.Contains("请在无线高速网络环境下缓存。 [ok/cancel]", PhoneDriver.FirstCacheOpen);
      Assert.Contains("[task] ConnectionSettingsTask: WiFi", PhoneDriver.FirstCacheOpen);
      int count = BaiduFM.App.FM.CachedSongList.Count;
      string shown = PhoneDriver.Do("show");
      Assert.Contains("CachePivot: pivot \"BaiduFM (" + count + ")\"", shown);
      Assert.Contains("| 100% |", shown);

      PlayFromCache("CachedListBox");
      // Deletes one row that is not playing; the list shrinks by one at once.
      PhoneDriver.Do("menu CachedListBox " + Row(s => !BaiduFM.AppHelper.IsPlayingSong(s)) + " delete");
      Assert.Equal(count - 1, BaiduFM.App.FM.CachedSongList.Count);

      PhoneDriver.Do("tap 选择");
      // The list now holds count - 1 songs. Two rows that are not playing are picked, which leaves
      // count - 3 after the confirmed delete.
      foreach (int row in Enumerable.Range(0, count - 1).Where(i => !BaiduFM.AppHelper.IsPlayingSong(BaiduFM.App.FM.CachedSongList[i])).Take(2))
        PhoneDriver.Do("pick CachedListBox " + row);
      PhoneDriver.Do("tap 删除", "ok");
      Service.Until(() => BaiduFM.App.FM.CachedSongList.Count == count - 3);
      Assert.Contains("CachePivot: pivot \"BaiduFM (" + (count - 3) + ")\", items: cached, caching", PhoneDriver.Do("show"));

      // The delete-all prompt states how many songs remain, count - 3.
      Assert.Contains("确定是否要删除这" + (count - 3) + "首歌曲的缓存文件？", PhoneDriver.Do("tap 全部删除", "ok"));
      Service.Until(() => BaiduFM.App.FM.CachedSongList.Count == 0 && PhoneDriver.Text("CachePivot") == null);
      Assert.Contains("CachedListBox: list, 0 rows", PhoneDriver.Do("show"));
      Assert.Empty(System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication().GetFileNames("Cached/Audio/*"));

      // The offline channel with nothing cached leads to the cache page.
      PhoneDriver.Do("back");
      PhoneDriver.OnPage("MainPage");
      PhoneDriver.Do("tap channelInfo");
      PhoneDriver.OnPage("ChannelsPage");
      // Row 0 is the offline channel, and with nothing cached it opens the cache page. Row 2 is a
      // normal channel, so Home can get a song playing again.
      PhoneDriver.Do("pick longListSelector 0");
      PhoneDriver.OnPage("CachePage");
      PhoneDriver.Do("back");
      PhoneDriver.OnPage("ChannelsPage");
      PhoneDriver.Do("pick longListSelector 2");
      PhoneDriver.Home();
    }

    [Fact]
    public void CacheSearchFiltersByNameArtistOrAlbumAndPlaysAndDeletes()
    {
      PhoneDriver.Cached(3);
      PhoneDriver.CachePage();
      PhoneDriver.Do("tap 搜索");
      PhoneDriver.OnPage("SearchCachePage");
      Assert.Contains("SongListBox: list, " + BaiduFM.App.FM.CachedSongList.Count + " rows", PhoneDriver.Do("show"));
      Song first = BaiduFM.App.FM.CachedSongList[0];
      // There is one filter per field, with the case changed for name and artist to show that
      // matching ignores case. The first cached song is expected at row 0 of each result.
      foreach (string filter in new[] { first.songName.ToUpper(), first.artistName.ToLower(), first.albumName })
      {
        string filtered = PhoneDriver.Do("type SearchBox " + filter, "show");
        Assert.Contains("SongListBox: list, " + Matches(filter) + " rows", filtered);
        Assert.Contains("0. " + first.songName + " | " + first.artistName + " | " + first.albumName, filtered);
      }

      // Typing nothing clears the filter, so row numbers equal list indexes again.
      PhoneDriver.Do("type SearchBox");
      PlayFromCache("SongListBox");
      Song song = BaiduFM.App.FM.CachedSongList.First(s => !BaiduFM.AppHelper.IsPlayingSong(s));
      PhoneDriver.Do("menu SongListBox " + BaiduFM.App.FM.CachedSongList.IndexOf(song) + " delete");
      Assert.DoesNotContain(BaiduFM.App.FM.CachedSongList, s => s.songId == song.songId);
      Assert.Equal("", PhoneDriver.Text("SearchBox"));
      PhoneDriver.Home();
    }

    [Fact]
    public void DeletingACachedSongRemovesItsFilesButNotThePlayingOne()
    {
      PhoneDriver.Cached(2);
      PhoneDriver.CachePage();
      PlayFromCache("CachedListBox");
      int playing = Row(BaiduFM.AppHelper.IsPlayingSong);
      Song kept = BaiduFM.App.FM.CachedSongList[playing];
      // The delete of the playing song is refused with a message, and its entry and files stay.
      Assert.Contains("[message] BaiduFM: 当前播放的歌曲不支持删除。", PhoneDriver.Do("menu CachedListBox " + playing + " delete"));
      Assert.Contains(BaiduFM.App.FM.CachedSongList, s => s.songId == kept.songId);
      Assert.True(Stored(kept.songId));

      int other = Row(s => s.songId != kept.songId);
      Song deleted = BaiduFM.App.FM.CachedSongList[other];
      Assert.True(Stored(deleted.songId));
      PhoneDriver.Do("menu CachedListBox " + other + " delete");
      using (var store = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
        Assert.All(Files, f => Assert.False(store.FileExists(string.Format(f, deleted.songId))));
      var saved = new FM();
      IsoStorageHelper.Restore(ref saved);
      Assert.DoesNotContain(saved.CachedSongList, s => s.songId == deleted.songId);
      PhoneDriver.Home();
    }
  }
}
