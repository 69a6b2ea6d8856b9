/*
 * Drives gestures on the player page through the shared phone session and checks playback, volume,
 * lyric display, sharing and Weibo sign-in. Next records the playing title, gives the touches, and
 * waits up to 15 seconds for a different title, so it serves any gesture that skips a song.
 */
using System;
using System.IO.IsolatedStorage;
using Microsoft.Phone.BackgroundAudio;
using Xunit;

namespace BaiduFM.Tests
{
  /// <summary>The player page: next song, pause and volume, lyrics, share, Weibo.</summary>
  public class PhoneMainTests
  {
    private static void Next(params string[] touches)
    {
      string before = PhoneDriver.Playing;
      PhoneDriver.Do(touches);
      Service.Until(() => PhoneDriver.Playing != null && PhoneDriver.Playing != before, 15);
    }

    [Fact]
    public void NextSongByTheAppBarAFlickADragLeftAndAShake()
    {
      PhoneDriver.Listen("Pop");
      Next("tap NextButton");
      Next("flick");
      Next("drag albumImage -200 0");
      PhoneDriver.Do("tap SettingsMenuItem");
      PhoneDriver.OnPage("SettingsPage");
      // Shake is toggled on only for the shake step and toggled back afterwards; the final assert
      // checks the setting is off again for later tests.
      PhoneDriver.Do("tap enableShakeToggleSwitch", "back");
      PhoneDriver.OnPage("MainPage");
      Next("shake");
      PhoneDriver.Do("tap SettingsMenuItem");
      PhoneDriver.OnPage("SettingsPage");
      PhoneDriver.Do("tap enableShakeToggleSwitch", "back");
      Assert.False((bool)PhoneDriver.Settings["EnableShake"]);
    }

    [Fact]
    public void TappingThePicturePausesAndResumesAndADragDownLowersAndSavesTheVolume()
    {
      PhoneDriver.Home();
      PhoneDriver.Do("tap albumImage");
      Service.Until(() => PhoneDriver.Player.PlayerState == PlayState.Paused);
      PhoneDriver.Do("tap albumImage");
      Service.Until(() => PhoneDriver.Player.PlayerState == PlayState.Playing);

      double volume = PhoneDriver.Player.Volume;
      // A drag of 36 downwards lowers the volume by 0.1 but not below 0. From 0.5, the saved and
      // player volume become 0.4 and the tip shows "40"; from 0.05 both become 0 and the tip shows
      // "0".
      PhoneDriver.Do("drag albumImage 0 36");
      Assert.Equal(Math.Max(0, volume - 0.1), (double)PhoneDriver.Settings["Volume"], 3);
      Assert.Equal(Math.Max(0, volume - 0.1), PhoneDriver.Player.Volume, 3);
      Assert.Equal(((int)(Math.Max(0, volume - 0.1) * 100)).ToString(), PhoneDriver.Text("volumeTip"));
    }

    [Fact]
    public void DoubleTappingTheLyricsTurnsThemOffAndOn()
    {
      PhoneDriver.Listen("Rock");
      // Waits until some lyric line is shown, so switching lyrics off changes something visible.
      Service.Until(() => PhoneDriver.Text("currentLyricsText") != "" || PhoneDriver.Text("nextLyricsText") != "");
      PhoneDriver.Do("doubletap currentLyricsText");
      Assert.False((bool)PhoneDriver.Settings["EnableLyrics"]);
      Assert.Equal("", PhoneDriver.Text("currentLyricsText"));
      Assert.Equal("关闭", PhoneDriver.Text("lyricsSwitchTip"));
      PhoneDriver.Do("doubletap currentLyricsText");
      Assert.True((bool)PhoneDriver.Settings["EnableLyrics"]);
      // Lyric lines from the fake server contain ", line", as in the library lyrics test.
      Service.Until(() => PhoneDriver.Text("currentLyricsText").Contains(", line") || PhoneDriver.Text("nextLyricsText").Contains(", line"));
    }

    [Fact]
    public void ShareTheLinkSaveThePictureOnceAndOpenTheAlbumPage()
    {
      PhoneDriver.Listen("Easy");
      string album = "http://music.baidu.com/album/" + BaiduFM.App.FM.CurrentSong.albumId;
      Assert.Contains("[task] ShareLinkTask: " + album, PhoneDriver.Do("menu albumImage ShareContextMenuItem"));
      PhoneDriver.Do("menu albumImage SaveImageContextMenuItem");
      // The save shows in printed output as the file name album_artist.jpg. A second save of the
      // same picture is refused with an already-saved message.
      Service.Until(() => PhoneDriver.Printed.Contains("\"" + BaiduFM.App.FM.CurrentSong.albumName + "_" + BaiduFM.App.FM.CurrentSong.artistName + ".jpg\""));
      string again = PhoneDriver.Do("menu albumImage SaveImageContextMenuItem", "wait 0.5");
      Assert.Contains("已被保存在收藏中", again);
      Assert.Contains("[task] WebBrowserTask: " + album, PhoneDriver.Do("tap songInfo"));
    }

    [Fact]
    public void ShareToWeiboSignsInThenSharesThePicture()
    {
      PhoneDriver.Listen("Pop");
      // An empty token forces the sign-in page before the share.
      IsolatedStorageSettings.ApplicationSettings["WeiboAccessToken"] = "";
      PhoneDriver.Do("tap ShareWeiboButton");
      PhoneDriver.OnPage("AuthenticationView");
      PhoneDriver.Do("tap allowButton");
      PhoneDriver.OnPage("MainPage");
      Service.Until(() => PhoneDriver.Printed.Contains("[message] : 分享成功"));
      Assert.Contains("[weibo] shared /Shared/Transfers/weibo.jpg", PhoneDriver.Printed);
      Assert.NotEqual("", (string)PhoneDriver.Settings["WeiboAccessToken"]);
    }
  }
}
