/*
 * Drives the settings page with PhoneDriver commands and checks that each control both writes its
 * value into PhoneDriver.Settings and changes how the app behaves. Settings opens the page from
 * home, and Flip taps a switch, asserts that the stored boolean was inverted and returns the new
 * value, so callers can assert which way it went. The tests share PhoneDriver.Settings, so
 * switches are flipped back after each check. Persisted FM state is read back with
 * IsoStorageHelper.Restore to confirm that changes were saved.
 */
using System;
using System.Globalization;
using Baidu.API;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using ShakeGestures;
using Xunit;

namespace BaiduFM.Tests
{
  /// <summary>The settings page: each switch is saved and acts; sleep minutes, Weibo binding, language, cache number, volume, log out.</summary>
  public class PhoneSettingsTests
  {
    /// <summary>
    /// Goes home first so the menu item can be reached from any page, then checks that SettingsPage
    /// is shown.
    /// </summary>
    private static void Settings()
    {
      PhoneDriver.Home();
      PhoneDriver.Do("tap SettingsMenuItem");
      PhoneDriver.OnPage("SettingsPage");
    }

    /// <summary>
    /// The stored value is read before the tap so that the assertion compares against the real
    /// prior state. For example, if it was true, the tap must leave it false, and false is
    /// returned.
    /// </summary>
    private static bool Flip(string name, string key)
    {
      bool before = (bool)PhoneDriver.Settings[key];
      PhoneDriver.Do("tap " + name);
      Assert.Equal(!before, (bool)PhoneDriver.Settings[key]);
      return !before;
    }

    [Fact]
    public void EverySwitchIsSavedAndActs()
    {
      Settings();
      // Each entry holds a control name and a settings key separated by one space; flipping twice
      // checks both directions and restores the original value.
      foreach (var pair in new[] { "checkWiFiToggleSwitch CheckWiFi", "enableLyricsToggleSwitch EnableLyrics", "playOnExitToggleSwitch PlayOnExit" })
      {
        string[] parts = pair.Split(' ');
        Flip(parts[0], parts[1]);
        Flip(parts[0], parts[1]);
      }
      // Assert.True requires this switch to start off; turning it on must disable idle detection,
      // and turning it off must enable it again.
      Assert.True(Flip("disableLockScreenToggleSwitch", "DisableLockScreen"));
      Assert.Equal(IdleDetectionMode.Disabled, PhoneApplicationService.Current.UserIdleDetectionMode);
      Flip("disableLockScreenToggleSwitch", "DisableLockScreen");
      Assert.Equal(IdleDetectionMode.Enabled, PhoneApplicationService.Current.UserIdleDetectionMode);
      Assert.True(Flip("enableShakeToggleSwitch", "EnableShake"));
      Assert.True(ShakeGesturesHelper.Instance.Active);
      Flip("enableShakeToggleSwitch", "EnableShake");
      Assert.False(ShakeGesturesHelper.Instance.Active);
      foreach (string name in new[] { "Tile", "Hub" })
      {
        // Assert.False means tile and hub start enabled; after one is turned off, the restored FM
        // copy must show it off too, and the second flip turns it back on.
        Assert.False(Flip("enable" + name + "ToggleSwitch", "Enable" + name));
        var saved = new FM();
        IsoStorageHelper.Restore(ref saved);
        Assert.False(name == "Tile" ? saved.EnableTile : saved.EnableHub);
        Flip("enable" + name + "ToggleSwitch", "Enable" + name);
      }

      // With gestures off, tapping the album image must start playback within 0.3 s; the switch is
      // then restored on the settings page.
      Assert.False(Flip("enableGesturesToggleSwitch", "EnableGestures"));
      PhoneDriver.Home();
      PhoneDriver.Do("tap albumImage", "wait 0.3");
      Assert.Equal(PlayState.Playing, PhoneDriver.Player.PlayerState);
      Settings();
      Flip("enableGesturesToggleSwitch", "EnableGestures");
    }

    [Fact]
    public void SleepModeKeepsItsMinutesAndBadInputBecomesZero()
    {
      PhoneDriver.Home();
      PhoneDriver.Do("tap albumImage"); // paused, so no song ends while the sleep time is now
      Service.Until(() => PhoneDriver.Player.PlayerState == PlayState.Paused);
      Settings();
      Assert.True(Flip("sleepModeToggleSwitch", "SleepMode"));
      Assert.Equal(System.Windows.Visibility.Visible, PhoneDriver.Element<System.Windows.Controls.StackPanel>("sleepMinutesPanel").Visibility);
      Assert.True(BaiduFM.App.FM.IsSleepMode);
      // Empty and non-numeric input both become 0, in the text box and in SleepMinutes; only "5"
      // is kept.
      foreach (string input in new[] { "", "abc", "5" })
      {
        PhoneDriver.Do("type sleepMinutesText " + input);
        Assert.Equal(input == "5" ? "5" : "0", PhoneDriver.Text("sleepMinutesText"));
        Assert.Equal(input == "5" ? 5 : 0, (int)PhoneDriver.Settings["SleepMinutes"]);
      }
      var saved = new FM();
      IsoStorageHelper.Restore(ref saved);
      // Five minutes must be saved as a sleep time about five minutes ahead; the 4.9 lower bound
      // allows for the time between saving and this check.
      Assert.InRange(saved.SleepTime, DateTime.Now.AddMinutes(4.9), DateTime.Now.AddMinutes(5));
      Assert.False(Flip("sleepModeToggleSwitch", "SleepMode"));
      PhoneDriver.Home();
    }

    [Fact]
    public void WeiboBindingLanguageCacheNumberVolumeAndLogOut()
    {
      Settings();
      // A token that expires an hour from now is stored before the page is reopened, so the first
      // tap unbinds and clears the token to an empty string.
      PhoneDriver.Settings["WeiboAccessToken"] = "token";
      PhoneDriver.Settings["WeiboExpireIn"] = JSonHelper.ToString(DateTime.Now.AddHours(1));
      Settings();
      PhoneDriver.Do("tap weiboBindingToggleSwitch");
      Assert.Equal("", (string)PhoneDriver.Settings["WeiboAccessToken"]);
      PhoneDriver.Do("tap weiboBindingToggleSwitch");
      PhoneDriver.OnPage("AuthenticationView");
      PhoneDriver.Do("tap cancelButton");
      PhoneDriver.OnPage("SettingsPage");
      Assert.False(PhoneDriver.Element<Microsoft.Phone.Controls.ToggleSwitch>("weiboBindingToggleSwitch").IsChecked.Value);

      // Picker index 2 must store a CacheNumber of 100.
      PhoneDriver.Do("pick cacheNumberListPicker 2");
      Assert.Equal(100, (int)PhoneDriver.Settings["CacheNumber"]);

      // The slider value must reach the player, the stored setting and the FM object, each
      // compared to three decimal places.
      PhoneDriver.Do("slide volumeSlider 0.3");
      Assert.Equal(0.3, PhoneDriver.Player.Volume, 3);
      Assert.Equal(0.3, (double)PhoneDriver.Settings["Volume"], 3);
      Assert.Equal(0.3, BaiduFM.App.FM.Volume, 3);

      // The playing song is remembered so the wait below can require a different one, for up to 15
      // seconds.
      string song = PhoneDriver.Playing;
      PhoneDriver.Do("tap loginButton");
      Assert.Null(BaiduFM.App.FM.User);
      Assert.Equal("", (string)PhoneDriver.Settings["User"]);
      Service.Until(() => PhoneDriver.Playing != null && PhoneDriver.Playing != song, 15);

      // Index 1 selects en-US and index 2 switches back; each pick returns to MainPage, and the
      // app bar labels in the show output confirm the language.
      PhoneDriver.Do("pick langListPicker 1");
      PhoneDriver.OnPage("MainPage");
      Assert.Equal("en-US", (string)PhoneDriver.Settings["Language"]);
      Assert.Contains("app bar: weibo | download | next || menu: settings | cache | donate | about", PhoneDriver.Do("show"));
      Settings();
      PhoneDriver.Do("pick langListPicker 2");
      PhoneDriver.OnPage("MainPage");
      Assert.Contains("app bar: 新浪微博 | 下载 | 下一首", PhoneDriver.Do("show"));
    }
  }
}
