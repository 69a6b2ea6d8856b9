/*
 * Tests the audio agent by driving the single BackgroundAudioPlayer.Instance and checking the
 * track, state, position, saved FM state and live tile that result. Each test first calls
 * SavedList, which ends any earlier playback and saves a new list for a channel. It then plays the
 * list's current song through Play and waits with Service.Until for the state or title it expects.
 * The player, the saved state and the tile are shared, so each test relies on SavedList running
 * first.
 */
using System;
using System.Linq;
using Baidu.API;
using Microsoft.Devices;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using Xunit;

namespace BaiduFM.Tests
{
  /// <summary>The agent as the phone's audio service calls it, on lists from the FM stand-in.</summary>
  public class AgentTests
  {
    private readonly BackgroundAudioPlayer _player = BackgroundAudioPlayer.Instance;

    /// <summary>Saves a fresh list of the channel, as the app does before it plays.</summary>
    private FM SavedList(int channelId)
    {
      // Closing the player and waiting for Shutdown before the save ends a previous test's
      // playback before its saved state is replaced.
      Service.Until(() => Service.Fm != null);
      _player.Close();
      Service.Until(() => _player.PlayerState == PlayState.Shutdown);
      FM fm = Service.NewList(channelId, new FM { Volume = 0.3 });
      IsoStorageHelper.Save(fm);
      return fm;
    }

    private void Play(string source, Song song)
    {
      // The track carries the song's title, artist and album, so UntilPlaying can match on the
      // title; only SkipNext and Pause are enabled.
      _player.Track = new AudioTrack(new Uri(source), song.songName, song.artistName, song.albumName, new Uri(song.songPicBig), "", EnabledPlayerControls.SkipNext | EnabledPlayerControls.Pause);
      _player.Play();
    }

    private void UntilPlaying(string title)
    {
      Service.Until(() => _player.PlayerState == PlayState.Playing && _player.Track != null && _player.Track.Title == title);
    }

    [Fact]
    public void AReadyTrackPlaysAtTheSavedVolume()
    {
      FM fm = SavedList(1);
      // Volume is set to 1 first, so reading 0.3 afterwards shows that the saved FM Volume from
      // SavedList was applied.
      _player.Volume = 1;
      Play(fm.CurrentSong.showLink, fm.CurrentSong);
      UntilPlaying("Morning Light");
      Assert.Equal(0.3, _player.Volume);
      Assert.Equal(TimeSpan.FromSeconds(12), _player.Track.Duration);
    }

    [Fact]
    public void AnEndedTrackMovesToTheNextSongUntilTheSleepTimePasses()
    {
      FM fm = SavedList(101);
      Play(fm.CurrentSong.showLink, fm.CurrentSong);
      UntilPlaying("Night Train");
      // Moving to 0.3 s before the end lets the track finish on its own, which is what makes the
      // agent advance to the next song.
      _player.Position = _player.Track.Duration - TimeSpan.FromSeconds(0.3);
      UntilPlaying("Paper Moon");
      Assert.Equal("Paper Moon/Tracks", ShellTile.ActiveTiles.First().Shown.BackContent);
      Service.Until(() => MediaHistory.Instance.NowPlaying.Title == "Paper Moon");

      IsoStorageHelper.Restore(ref fm);
      Assert.Equal(108, fm.CurrentSong.songId);
      fm.IsSleepMode = true;
      // With sleep mode on and a sleep time a minute in the past, the next ending should stop
      // playback instead of advancing, and the saved list, current song, sleep flag and tile back
      // text are expected to be cleared.
      fm.SleepTime = DateTime.Now.AddMinutes(-1);
      IsoStorageHelper.Save(fm);
      _player.SkipNext(); // the agent reads the saved state when it moves on
      UntilPlaying("Night Train");
      _player.Position = _player.Track.Duration - TimeSpan.FromSeconds(0.3);
      Service.Until(() => _player.Track == null);
      var saved = new FM();
      IsoStorageHelper.Restore(ref saved);
      Assert.Null(saved.SongList);
      Assert.Null(saved.CurrentSong);
      Assert.False(saved.IsSleepMode);
      Assert.Equal("", ShellTile.ActiveTiles.First().Shown.BackContent);
    }

    [Fact]
    public void UserActionsFromTheAppReachTheAgent()
    {
      FM fm = SavedList(2);
      Play(fm.CurrentSong.showLink, fm.CurrentSong);
      UntilPlaying("City Rain");
      _player.Pause();
      Service.Until(() => _player.PlayerState == PlayState.Paused);
      _player.Position = TimeSpan.FromSeconds(7);
      Service.Until(() => _player.Position == TimeSpan.FromSeconds(7));
      // From 7 s, FastForward is expected at 17 s and Rewind back at 7 s, a step of 10 s each way.
      _player.FastForward();
      Service.Until(() => _player.Position == TimeSpan.FromSeconds(17));
      _player.Rewind();
      Service.Until(() => _player.Position == TimeSpan.FromSeconds(7));
      _player.Play();
      UntilPlaying("City Rain");
      Assert.True(_player.Position >= TimeSpan.FromSeconds(7));
      _player.Stop();
      Service.Until(() => _player.PlayerState == PlayState.Stopped);
      Assert.Equal(TimeSpan.Zero, _player.Position);
      _player.SkipNext();
      UntilPlaying("Old Road");
    }

    [Fact]
    public void AFatalErrorAbortsAndResetsTheTile()
    {
      FM fm = SavedList(3);
      Play("http://ting.baidu.com/data2/lrc/101.lrc", fm.CurrentSong); // answered, but not audio
      Service.Until(() => _player.PlayerState == PlayState.Error);
      // The pause checks that the player stays in Error and does not move on to another song.
      System.Threading.Thread.Sleep(300);
      Assert.Equal(PlayState.Error, _player.PlayerState);
      Assert.Equal("", ShellTile.ActiveTiles.First().Shown.BackContent);
    }

    [Fact]
    public void APlaybackErrorSkipsToTheNextSong()
    {
      FM fm = SavedList(3);
      // This address does not play, and the agent is expected to go on to SongList[1] instead of
      // stopping.
      Play("http://zhangmenshiting.baidu.com/data2/music/999.mp3", fm.CurrentSong);
      UntilPlaying("Slow Dance");
      Assert.Equal(fm.SongList[1].songName, _player.Track.Title);
    }
  }
}
