/*
 * Turns PlayOnExit off and reopens the player page from a history link of another channel. It then
 * checks that the back key's exit prompt can be cancelled while playback continues. OK closes the
 * app, shuts down the player and clears the tile's back text.
 */
using System.Linq;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using Xunit;

namespace BaiduFM.Tests
{
  /// <summary>Runs last: it closes the app.</summary>
  public class PhoneExitTests
  {
    [Fact]
    public void WithPlayOnExitOffTheBackKeyAsksAndOkStopsPlaybackAndResetsTheTile()
    {
      PhoneDriver.Home();
      PhoneDriver.Do("tap SettingsMenuItem");
      PhoneDriver.OnPage("SettingsPage");
      if ((bool)PhoneDriver.Settings["PlayOnExit"])
        PhoneDriver.Do("tap playOnExitToggleSwitch");
      PhoneDriver.Home();

      // Started again from a music-hub history item of another channel: it plays that channel.
      int channel = BaiduFM.App.FM.ChannelId == 2 ? 3 : 2;
      PhoneDriver.Touch.Page.NavigationService.Navigate(new System.Uri("/MainPage.xaml?TingFMHistory=104g0g" + channel, System.UriKind.Relative));
      PhoneDriver.OnUi(() => { });
      Assert.Equal(channel, BaiduFM.App.FM.ChannelId);
      Service.Until(() => PhoneDriver.Playing != null && PhoneDriver.Playing == BaiduFM.App.FM.CurrentSong.songName, 15);
      // Dropping the back entry that the Navigate call added makes the next back key reach the
      // exit prompt instead of the previous page.
      PhoneDriver.OnUi(() => PhoneDriver.Touch.Page.NavigationService.RemoveBackEntry());

      Assert.Contains("[message] BaiduFM: 确定退出应用程序？BaiduFM", PhoneDriver.Do("back", "wait 0.3"));
      PhoneDriver.Do("cancel");
      Assert.Equal("MainPage", PhoneDriver.PageName);
      Assert.False(PhoneDriver.Touch.IsClosed);
      Assert.Equal(PlayState.Playing, PhoneDriver.Player.PlayerState);

      PhoneDriver.Do("back", "wait 0.3");
      Assert.Contains("[phone] app closed", PhoneDriver.Do("ok", "wait 0.5"));
      Assert.True(PhoneDriver.Touch.IsClosed);
      Service.Until(() => PhoneDriver.Player.PlayerState == PlayState.Shutdown);
      Assert.Null(PhoneDriver.Player.Track);
      Assert.Equal("", ShellTile.ActiveTiles.First().Shown.BackContent);
    }
  }
}
