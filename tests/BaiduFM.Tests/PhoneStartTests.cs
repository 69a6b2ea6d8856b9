/*
 * Checks how the app starts, through PhoneDriver and the background audio player. One test expects
 * an offline-mode prompt that, once accepted, switches to the offline channel and plays a cached
 * file. The other expects the first song of the saved channel to play, with its title, album,
 * channel, lyrics, elapsed time and tile text on screen.
 */
using System.Linq;
using Baidu.API;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using Xunit;

namespace BaiduFM.Tests
{
  public class PhoneStartTests
  {
    [Fact]
    public void WithoutWiFiTheAppOffersTheOfflineChannelAndOkSwitchesToIt()
    {
      Assert.NotNull(PhoneDriver.Touch);
      Assert.Contains("[message] BaiduFM: 当前未联网，切换到离线模式。 [ok/cancel]", PhoneDriver.Started);
      Service.Until(() => BaiduFM.App.FM.ChannelId == FM.OFFLINE_CHANNEL_ID);
      Service.Until(() => BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing);
      Assert.Equal("Cached/Audio/101.mp3", BackgroundAudioPlayer.Instance.Track.Source.OriginalString);
    }

    [Fact]
    public void TheAppStartsAndPlaysTheFirstSongOfTheSavedChannel()
    {
      Assert.NotNull(PhoneDriver.Touch);
      // The wait is 20 seconds rather than the default 10, because playback and the song text must
      // both be ready.
      Service.Until(() => BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing && PhoneDriver.Text("songInfo") == "Lin Yu - Morning Light", 20);
      Assert.Equal("Morning Light", BackgroundAudioPlayer.Instance.Track.Title);
      Assert.Equal("<Sunrise>", PhoneDriver.Text("albumInfo"));
      Service.Until(() => PhoneDriver.Text("channelInfo") == "离线兆赫 MHz");
      Service.Until(() => PhoneDriver.Text("currentLyricsText").StartsWith("Morning Light, line"));
      Service.Until(() => PhoneDriver.Text("lapsedTimeText").StartsWith("-00:"));
      // The back of the live tile shows the title and album joined by a slash.
      Assert.Equal("Morning Light/Sunrise", ShellTile.ActiveTiles.First().Shown.BackContent);
      string shown = PhoneDriver.Do("show");
      Assert.Contains("songInfo: \"Lin Yu - Morning Light\"", shown);
      Assert.Contains("app bar: ", shown);
    }
  }
}
