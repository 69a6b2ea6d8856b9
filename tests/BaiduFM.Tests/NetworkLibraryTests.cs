/*
 * Drives FM against the shared fake server in Service, which counts requests by method and path
 * and can be told to fail a path a set number of times. NewFM hooks the list events to counters,
 * and Service.Until polls because these calls complete asynchronously. Request counts build up
 * across tests, so each check compares against a count taken before the action.
 */
using System.Linq;
using Baidu.API;
using Xunit;

namespace BaiduFM.Tests
{
  public class NetworkLibraryTests
  {
    private readonly FmServer.FmService _service = Service.Fm;
    /// <summary>
    /// These counters are raised by the handlers NewFM attaches; tests that build FM directly do
    /// not touch them.
    /// </summary>
    private int _completed, _errors;

    private FM NewFM()
    {
      var fm = new FM();
      fm.OnNewListCompleted += (s, e) => _completed++;
      fm.OnNewListError += (s, e) => _errors++;
      return fm;
    }

    [Fact]
    public void ChannelListPutsTheOfflineAndArtistChannelsInFront()
    {
      var fm = new FM();
      bool completed = false;
      fm.OnGetChannelsCompleted += () => completed = true;
      fm.GetPublicChannelList();
      Service.Until(() => completed);
      Assert.Equal(new[] { FM.OFFLINE_CHANNEL_ID, FM.ARTIST_CHANNEL_ID, 1, 2, 3 }, fm.PublicChannelList.Select(c => c.channelId));
      fm.ChannelId = 2;
      Assert.Equal("Rock", fm.CurrentChannel.channelName);
    }

    [Fact]
    public void NewListFetchesIdsThenDetailsAndStartsAtTheFirstValidSong()
    {
      var fm = NewFM();
      int ids = Service.Count("GET /data/fm/channel?id=2"), details = Service.Count("GET /data/music/songlink?");
      fm.SwitchChannel(2);
      Service.Until(() => _completed == 1);
      Assert.Equal(new[] { 103, 104, 105 }, fm.SongList.Select(s => s.songId));
      // Song 103 stays in the list at index 0, yet playback starts at song 104, index 1.
      Assert.Equal(104, fm.CurrentSong.songId);
      Assert.Equal(1, fm.SongIndex);
      Assert.Equal(ids + 1, Service.Count("GET /data/fm/channel?id=2"));
      Assert.Equal(details + 1, Service.Count("GET /data/music/songlink?"));
    }

    [Fact]
    public void AFailedRequestRaisesTheErrorAndTriesAgain()
    {
      var fm = NewFM();
      // With one failure, the first request raises one error and the retry completes the list.
      _service.Failures["/data/fm/channel"] = 1;
      fm.SwitchChannel(1);
      Service.Until(() => _completed == 1);
      Assert.Equal(1, _errors);
      Assert.Equal(101, fm.CurrentSong.songId);
    }

    [Fact]
    public void AFailedRetryIsReportedAndNotRetriedAgain()
    {
      var fm = NewFM();
      int ids = Service.Count("GET /data/fm/channel?id=1");
      // Three failures outlast the first request and its single retry, so two errors are awaited
      // and the list never completes.
      _service.Failures["/data/fm/channel"] = 3;
      fm.SwitchChannel(1);
      Service.Until(() => _errors >= 2);
      // The pause gives any third request time to appear before the count is checked. The failure
      // count is reset before the asserts, so this shared server state is cleared even if an
      // assert fails.
      System.Threading.Thread.Sleep(500);
      _service.Failures["/data/fm/channel"] = 0;
      // A count of ids + 2 shows that only the first request and one retry were made.
      Assert.Equal(ids + 2, Service.Count("GET /data/fm/channel?id=1"));
      Assert.Equal(0, _completed);
    }

    [Fact]
    public void ASongLinkAnswerWithAnotherErrorCodeRetries()
    {
      var fm = NewFM();
      int details = Service.Count("GET /data/music/songlink?");
      // This failure raises no error event; the songlink request is simply made twice.
      _service.Failures["/data/music/songlink"] = 1;
      fm.SwitchChannel(1);
      Service.Until(() => _completed == 1);
      Assert.Equal(0, _errors);
      Assert.Equal(details + 2, Service.Count("GET /data/music/songlink?"));
      Assert.NotNull(fm.CurrentSong);
    }

    [Fact]
    public void ArtistChannelPlaysThatArtistsSongs()
    {
      var fm = NewFM();
      // The artist name must be set before switching, since the artist channel's list is built
      // from it.
      fm.ArtistName = "Mara Vale";
      fm.SwitchChannel(FM.ARTIST_CHANNEL_ID);
      Service.Until(() => _completed == 1);
      Assert.Equal(new[] { 105, 106 }, fm.SongList.Select(s => s.songId));
      Assert.All(fm.SongList, s => Assert.Equal("Mara Vale", s.artistName));
    }

    [Fact]
    public void RunningPastTheEndOfAListFetchesANewOne()
    {
      var fm = NewFM();
      fm.SwitchChannel(101);
      Service.Until(() => _completed == 1);
      fm.SkipNextSong();
      Assert.Equal(108, fm.CurrentSong.songId);
      // Ending the last song leaves no current song until a new list for the channel arrives,
      // which then starts at 107.
      fm.EndNextSong();
      Assert.Null(fm.CurrentSong);
      Service.Until(() => _completed == 2);
      Assert.Equal(107, fm.CurrentSong.songId);
    }

    [Fact]
    public void LyricsOfTheCurrentSongAreFetchedAndParsed()
    {
      var fm = NewFM();
      Lyrics lyrics = null;
      fm.OnGetLyricsCompleted += l => lyrics = l;
      fm.SwitchChannel(3);
      Service.Until(() => _completed == 1);
      fm.GetLyrics();
      Service.Until(() => lyrics != null);
      Assert.Equal(fm.CurrentSong.songName, lyrics.Title);
      // At 4 seconds the second lyric line, index 1, is current.
      lyrics.Refresh(System.TimeSpan.FromSeconds(4));
      Assert.Equal(1, lyrics.CurrentIndex);
      Assert.Equal(fm.CurrentSong.songName + ", line 2", lyrics.CurrentLyrics);
    }

    [Fact]
    public void ToggleRatePostsLikeThenUnlike()
    {
      var fm = new FM { CurrentSong = LibraryTests.NewSong(1) };
      int likes = Service.Count("POST /data/user/collection"), unlikes = Service.Count("POST /data/user/deleteCollection");
      // relateStatus flips at once while the POST goes out in the background, so the request count
      // and the server-side Liked entry are each awaited.
      fm.ToggleRate();
      Assert.Equal(FM.LIKE, fm.CurrentSong.relateStatus);
      Service.Until(() => Service.Count("POST /data/user/collection") == likes + 1);
      Service.Until(() => _service.Liked.ContainsKey("1"));
      fm.ToggleRate();
      Assert.Equal(FM.DISLIKE, fm.CurrentSong.relateStatus);
      Service.Until(() => Service.Count("POST /data/user/deleteCollection") == unlikes + 1);
      Service.Until(() => !_service.Liked.ContainsKey("1"));
    }

    [Fact]
    public void LoginFailsAgainstTheRefusingSignInAndLogoutClearsTheUser()
    {
      // A user is set first so that Logout has something to clear. The fake sign-in refuses these
      // credentials, so only OnLoginFailed fires.
      var fm = new FM { User = new User { userName = "listener" } };
      bool failed = false, completed = false;
      fm.OnLoginFailed += () => failed = true;
      fm.OnLoginCompleted += () => completed = true;
      fm.Login("listener@example.com", "secret");
      Service.Until(() => failed);
      Assert.False(completed);
      fm.Logout();
      Assert.Null(fm.User);
    }
  }
}
