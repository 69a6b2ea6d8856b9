using System.Linq;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using Xunit;

namespace BaiduFM.Tests
{
  public class PhoneListenTests
  {
    [Fact]
    public void TheAppStartsAndPlaysTheFirstSongOfTheSavedChannel()
    {
      Assert.NotNull(PhoneDriver.Touch);
      Service.Until(() => BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing && PhoneDriver.Text("songInfo") == "Lin Yu - Morning Light", 20);
      Assert.Equal("Morning Light", BackgroundAudioPlayer.Instance.Track.Title);
      Assert.Equal("<Sunrise>", PhoneDriver.Text("albumInfo"));
      Service.Until(() => PhoneDriver.Text("channelInfo") == "Pop MHz");
      Service.Until(() => PhoneDriver.Text("currentLyricsText").StartsWith("Morning Light, line"));
      Service.Until(() => PhoneDriver.Text("lapsedTimeText").StartsWith("-00:"));
      Assert.Equal("Morning Light/Sunrise", ShellTile.ActiveTiles.First().Shown.BackContent);
      string shown = PhoneDriver.Do("show");
      Assert.Contains("songInfo: \"Lin Yu - Morning Light\"", shown);
      Assert.Contains("app bar: ", shown);
    }
  }
}
