/*
 * Tests the Baidu.API library directly: the FM state saved to and restored from isolated storage,
 * the URL and JSON helpers, song choice on the offline channel, skipping invalid songs, and
 * channel lists when the network request fails. The assembly attributes turn off parallel test
 * runs and order the collections with the ByName orderer. This matters because these tests and the
 * agent tests share one saved-state file.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Net;
using System.Threading;
using Baidu.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BaiduFM.Tests.ByName", "BaiduFM.Tests")]

namespace BaiduFM.Tests
{
  public class LibraryTests
  {
    /// <summary>
    /// All links are built from the id; the picture argument lets a test give an empty or blank
    /// picture, which makes the song invalid for FM.
    /// </summary>
    internal static Song NewSong(int id, string picture = "http://qukufile2.qianqian.com/pic.jpg")
    {
      return new Song
      {
        songId = id, songName = "Song " + id, artistName = "Artist", albumName = "Album", albumId = 7,
        showLink = "http://zhangmenshiting.baidu.com/" + id + ".mp3", songLink = "http://zhangmenshiting.baidu.com/" + id + ".mp3",
        songPicSmall = picture, songPicBig = picture, songPicRadio = picture, lrcLink = "/data2/lrc/" + id + ".lrc", relateStatus = "0"
      };
    }

    [Fact]
    public void SavedStateRoundTripsEveryFieldAndClears()
    {
      // Each field is given a non-default value, so every restored value shows that field was
      // saved.
      var fm = new FM
      {
        Volume = 0.4, EnableTile = false, EnableHub = false, IsSleepMode = true, SleepTime = new DateTime(2026, 12, 1, 8, 30, 0),
        ChannelId = FM.ARTIST_CHANNEL_ID, ArtistName = "Artist", CurrentSong = NewSong(2), SongIndex = 1,
        User = new User { userId = "42", userName = "listener" },
        SongList = new List<Song> { NewSong(1), NewSong(2) }, CachedSongList = new List<Song> { NewSong(3) }
      };
      IsoStorageHelper.Save(fm);

      var restored = new FM();
      IsoStorageHelper.Restore(ref restored);
      Assert.Equal(0.4, restored.Volume);
      Assert.False(restored.EnableTile);
      Assert.False(restored.EnableHub);
      Assert.True(restored.IsSleepMode);
      Assert.Equal(fm.SleepTime, restored.SleepTime);
      Assert.Equal(FM.ARTIST_CHANNEL_ID, restored.ChannelId);
      Assert.Equal("Artist", restored.ArtistName);
      // Songs and song lists are compared as JSON text.
      Assert.Equal(JSonHelper.ToString(fm.CurrentSong), JSonHelper.ToString(restored.CurrentSong));
      Assert.Equal(1, restored.SongIndex);
      Assert.Equal("listener", restored.User.userName);
      Assert.Equal(JSonHelper.ToString(fm.SongList), JSonHelper.ToString(restored.SongList));
      Assert.Equal(3, restored.CachedSongList[0].songId);

      // After Clear the state file is gone, so restoring into a new FM leaves its default Volume
      // of 0.85 untouched.
      IsoStorageHelper.Clear();
      using (var store = IsolatedStorageFile.GetUserStoreForApplication())
        Assert.False(store.FileExists("__ApplicationData.dat"));
      var untouched = new FM();
      IsoStorageHelper.Restore(ref untouched);
      Assert.Equal(0.85, untouched.Volume);
    }

    [Fact]
    public void HelpersBuildUrlsAndReadJsonForgivingly()
    {
      var parameters = new ParameterContainer();
      parameters.Add("artistName", "Mara Vale");
      parameters.Add("size", "8");
      // Adding "size" a second time replaces the value instead of adding a pair, so the count
      // stays 2 and the URL has size=5; the space in the artist name is encoded as %20.
      parameters.Add("size", "5");
      Assert.Equal(2, parameters.Count);
      Assert.Equal("http://ting.baidu.com/data/fm/artistChannel?artistName=Mara%20Vale&size=5", UrlHelper.ConstructUrl(FM.ArtistChannelUrl, parameters));

      // Text that is not JSON, or empty text, yields null instead of an exception.
      Assert.Null(JSonHelper.Parse<SongResult>("<html>"));
      Assert.Null(JSonHelper.Parse<SongResult>(""));
      var result = JSonHelper.Parse<SongResult>("{\"errorCode\":22000,\"data\":{\"songList\":[{\"songId\":7,\"songName\":\"歌\"}]}}", System.Text.Encoding.Unicode);
      Assert.Equal(22000, result.errorCode);
      Assert.Equal("歌", result.data.songList[0].songName);
      Assert.Equal("", JSonHelper.ToString(null));
    }

    [Fact]
    public void OfflineChannelPlaysCachedSongsFromARandomOne()
    {
      var fm = new FM { ChannelId = FM.OFFLINE_CHANNEL_ID, CachedSongList = new List<Song> { NewSong(1), NewSong(2), NewSong(3) } };
      int completed = 0;
      fm.OnNewListCompleted += (s, e) => completed++;
      // On the offline channel NewList completes at once from the cached songs, with CurrentSong
      // at SongIndex in CachedSongList.
      fm.NewList();
      Assert.Equal(1, completed);
      Assert.Same(fm.CachedSongList[fm.SongIndex], fm.CurrentSong);

      for (int i = 0; i < 10; i++)
      {
        Song before = fm.CurrentSong;
        fm.SkipNextSong();
        Assert.NotSame(before, fm.CurrentSong);
        Assert.Same(fm.CachedSongList[fm.SongIndex], fm.CurrentSong);
      }

      // An empty cache still raises OnNewListCompleted, bringing the count to 2, and leaves
      // CurrentSong null.
      var empty = new FM { ChannelId = FM.OFFLINE_CHANNEL_ID, CachedSongList = new List<Song>() };
      empty.OnNewListCompleted += (s, e) => completed++;
      empty.NewList();
      Assert.Equal(2, completed);
      Assert.Null(empty.CurrentSong);
    }

    [Fact]
    public void NextSongSkipsInvalidSongs()
    {
      // With song 1 current, SkipNextSong passes over song 2's empty picture and gives song 3;
      // EndNextSong then passes over song 4's blank picture and gives song 5, at index 4.
      var fm = new FM { ChannelId = 1, SongList = new List<Song> { NewSong(1), NewSong(2, picture: ""), NewSong(3), NewSong(4, picture: " ") , NewSong(5) } };
      fm.CurrentSong = fm.SongList[0];
      Assert.True(fm.IsInvalid(fm.SongList[1]));
      Assert.True(fm.IsInvalid(null));

      fm.SkipNextSong();
      Assert.Equal(3, fm.CurrentSong.songId);
      fm.EndNextSong();
      Assert.Equal(5, fm.CurrentSong.songId);
      Assert.Equal(4, fm.SongIndex);
    }

    [Fact]
    public void DefaultChannelListIsTheOfflineChannelUntilAnAnswer()
    {
      IWebProxy saved = WebRequest.DefaultWebProxy;
      // The proxy is restored in finally, so later tests use the usual proxy.
      WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9"); // nothing listens: the request fails here
      try
      {
        var fm = new FM { FavoriteChannelList = new List<Channel> { new Channel { channelId = 12, channelName = "Jazz" } } };
        var failed = new ManualResetEventSlim();
        fm.OnGetChannelsError += () => failed.Set();
        fm.GetPublicChannelList();
        // Before the request fails, and after it, the public list holds only the offline channel.
        Assert.Single(fm.PublicChannelList);
        Assert.Equal(FM.OFFLINE_CHANNEL_ID, fm.PublicChannelList[0].channelId);
        Assert.True(failed.Wait(10000));
        Assert.Single(fm.PublicChannelList);

        fm.ChannelId = FM.OFFLINE_CHANNEL_ID;
        Assert.Same(fm.PublicChannelList[0], fm.CurrentChannel);
        Assert.True(fm.IsPublicChannel(FM.OFFLINE_CHANNEL_ID));
        Assert.False(fm.IsPublicChannel(12));
        Assert.True(fm.IsFavoriteChannel(12));
        Assert.False(fm.IsFavoriteChannel(13));
        // The four special channel ids count as private, while id 12 is only a favourite, so
        // choosing it gives a null CurrentChannel because it is not in the public list.
        foreach (int id in new[] { FM.PRIVATE_CHANNEL_ID, FM.ILIKE_CHANNEL_ID, FM.OFFLINE_CHANNEL_ID, FM.ARTIST_CHANNEL_ID })
          Assert.True(fm.IsPrivateChannel(id));
        Assert.False(fm.IsPrivateChannel(12));
        fm.ChannelId = 12;
        Assert.Null(fm.CurrentChannel);
      }
      finally
      {
        WebRequest.DefaultWebProxy = saved;
      }
    }
  }
}
