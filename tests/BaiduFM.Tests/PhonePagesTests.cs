/*
 * Walks the app's secondary pages on the shared phone session: the menu items, the channels page
 * with favourites, refresh and group view, channel search with the artist channel, the login
 * page's checks and the about page's links. Each test starts from the player page with Home.
 * Results are checked through printed task and message lines, on-screen text and the app's FM
 * state.
 */
using System;
using System.Linq;
using Baidu.API;
using Microsoft.Phone.Shell;
using Xunit;

namespace BaiduFM.Tests
{
  /// <summary>The menu, the channels and channel search pages, the login and about pages.</summary>
  public class PhonePagesTests
  {
    [Fact]
    public void TheMenuOpensSettingsCacheAndAboutAndDonateOpensTheBrowser()
    {
      PhoneDriver.Home();
      Assert.Contains("[task] WebBrowserTask: https://me.alipay.com/pelritor", PhoneDriver.Do("tap DonateMenuItem"));
      // Each page is opened from its menu item, then Home returns to the player page.
      foreach (string page in new[] { "Settings", "About" })
      {
        PhoneDriver.Do("tap " + page + "MenuItem");
        PhoneDriver.OnPage(page + "Page");
        PhoneDriver.Home();
      }
      PhoneDriver.CachePage();
    }

    [Fact]
    public void ChannelsPagePicksChannelsKeepsFavouritesRefreshesAndShowsGroups()
    {
      PhoneDriver.Listen("Rock");
      Assert.Equal(new[] { 103, 104, 105 }, BaiduFM.App.FM.SongList.Select(s => s.songId));
      Assert.Equal("Rock MHz", PhoneDriver.Text("channelInfo"));

      PhoneDriver.Do("tap channelInfo");
      PhoneDriver.OnPage("ChannelsPage");
      // Adding the same row twice leaves a single favourite, and the list is saved to settings.
      PhoneDriver.Do("menu longListSelector 4 add to favorites", "menu longListSelector 4 add to favorites");
      Assert.Equal(new[] { "Easy" }, BaiduFM.App.FM.FavoriteChannelList.Select(c => c.channelName));
      Assert.Contains("Easy", (string)PhoneDriver.Settings["FavoriteChannels"]);
      PhoneDriver.Do("pick FavoriteListBox 0");
      PhoneDriver.OnPage("MainPage");
      Service.Until(() => PhoneDriver.Text("channelInfo") == "Easy MHz");

      PhoneDriver.Do("tap channelInfo");
      PhoneDriver.OnPage("ChannelsPage");
      PhoneDriver.Do("menu FavoriteListBox 0 delete");
      Assert.Empty(BaiduFM.App.FM.FavoriteChannelList);
      // A favourite that opens another page stays there.
      PhoneDriver.Do("menu longListSelector 1 add to favorites", "pick FavoriteListBox 0");
      PhoneDriver.OnPage("SearchChannelPage");
      Assert.Equal("SearchChannelPage", PhoneDriver.PageName);
      PhoneDriver.Do("back");
      PhoneDriver.OnPage("ChannelsPage");
      PhoneDriver.Do("menu FavoriteListBox 0 delete");

      int lists = Service.Count("GET /data/fm/channelList");
      PhoneDriver.Do("tap RefreshButton");
      // The progress indicator shows as soon as the refresh starts and hides once the new channel
      // list has been fetched.
      Assert.True(SystemTray.ProgressIndicator.IsVisible);
      Service.Until(() => Service.Count("GET /data/fm/channelList") == lists + 1 && !SystemTray.ProgressIndicator.IsVisible);

      // SelectButton opens the group view listing the two groups. Picking one scrolls the list to
      // that group, and the view then closes.
      Assert.Contains("[list] groups: 双榜单, 公共频道", PhoneDriver.Do("tap SelectButton"));
      Assert.Contains("[list] scrolled to 公共频道", PhoneDriver.Do("pick longListSelector 1"));
      Service.Until(() => !PhoneDriver.Do("show").Contains("group view open"));

      PhoneDriver.Do("pick longListSelector 1");
      PhoneDriver.OnPage("SearchChannelPage");
      Assert.Equal(FM.ARTIST_CHANNEL_ID, BaiduFM.App.FM.ChannelId);
      Assert.Equal("输入艺术家名称", PhoneDriver.Text("SearchBox"));
    }

    [Fact]
    public void ChannelSearchFiltersByNameAndAnArtistNameStartsTheArtistChannel()
    {
      PhoneDriver.Home();
      PhoneDriver.Do("tap channelInfo");
      PhoneDriver.OnPage("ChannelsPage");
      PhoneDriver.Do("tap SearchButton");
      PhoneDriver.OnPage("SearchChannelPage");
      Assert.Contains("0. Easy", PhoneDriver.Do("type SearchBox EA", "show"));
      // Pressing enter with a channel name in the box does not start the artist channel, and the
      // app stays on the search page.
      PhoneDriver.Do("enter SearchBox");
      PhoneDriver.OnUi(() => { });
      Assert.Equal("SearchChannelPage", PhoneDriver.PageName);
      Assert.NotEqual(FM.ARTIST_CHANNEL_ID, BaiduFM.App.FM.ChannelId);
      PhoneDriver.Do("pick ChannelListBox 0");
      PhoneDriver.OnPage("MainPage");
      Service.Until(() => PhoneDriver.Text("channelInfo") == "Easy MHz" && PhoneDriver.Playing != null);

      PhoneDriver.Do("tap channelInfo");
      PhoneDriver.OnPage("ChannelsPage");
      // Printed output from here on is checked for exactly one navigation to the search page.
      int start = PhoneDriver.Printed.Length;
      PhoneDriver.Do("pick longListSelector 1");
      PhoneDriver.OnPage("SearchChannelPage");
      // Entering an artist name sets ArtistName, starts the artist channel and returns to the
      // player page.
      PhoneDriver.Do("type SearchBox Mara Vale", "enter SearchBox");
      PhoneDriver.OnPage("MainPage");
      Assert.Single(System.Text.RegularExpressions.Regex.Matches(PhoneDriver.Printed.Substring(start), "page /SearchChannelPage"));
      Assert.Equal("Mara Vale", BaiduFM.App.FM.ArtistName);
      Service.Until(() => PhoneDriver.Player.Track != null && PhoneDriver.Player.Track.Artist == "Mara Vale" && PhoneDriver.Playing != null, 15);
      PhoneDriver.Home();
      // The channel label adds the artist's name after the artist channel's name.
      Assert.Equal("艺术家 MHz - Mara Vale", PhoneDriver.Text("channelInfo"));
    }

    [Fact]
    public void LoginPageWarnsOnEmptyFieldsAndOtherwiseReportsTheRefusedSignIn()
    {
      PhoneDriver.Home();
      PhoneDriver.Touch.Page.NavigationService.Navigate(new Uri("/LoginPage.xaml", UriKind.Relative));
      PhoneDriver.OnPage("LoginPage");
      // Left and opened again: only the page on screen answers the login.
      PhoneDriver.Do("back");
      PhoneDriver.OnPage("MainPage");
      PhoneDriver.Touch.Page.NavigationService.Navigate(new Uri("/LoginPage.xaml", UriKind.Relative));
      PhoneDriver.OnPage("LoginPage");
      // The password is still empty, so the page shows the warning instead of signing in.
      PhoneDriver.Do("type accountBox listener@example.com", "tap LoginButton");
      Assert.Equal("无法登录百度账户，请检查你的用户名和密码。", PhoneDriver.Text("WarningTextBlock"));
      PhoneDriver.Do("type passwordBox secret", "tap LoginButton");
      // With both fields filled, the sign-in leads to the network prompt. OK opens the Wi-Fi
      // settings, no further message follows, and the page is enabled again.
      Service.Until(() => PhoneDriver.Printed.Contains("[message] 登录: 请在无线高速网络环境下缓存。 [ok/cancel]"));
      string answered = PhoneDriver.Do("ok", "wait 0.3");
      Assert.Contains("[task] ConnectionSettingsTask: WiFi", answered);
      Assert.DoesNotContain("[message]", answered);
      Assert.True(PhoneDriver.Touch.Page.IsEnabled);
      PhoneDriver.Home();
    }

    [Fact]
    public void AboutPageShowsNameVersionAndTextAndLaunchesFeedbackReviewAndTheRelatedApp()
    {
      PhoneDriver.Home();
      PhoneDriver.Do("tap AboutMenuItem");
      PhoneDriver.OnPage("AboutPage");
      // The title carries App.Version, the text gives the version and year, and the mail task
      // includes device details after the version.
      Assert.Equal("BaiduFM " + BaiduFM.App.Version, PhoneDriver.Touch.Page.Title);
      Assert.Equal("版本 1.0.0.0 版权所有 © 2012。", PhoneDriver.Text("aboutTextBlock"));
      string mail = PhoneDriver.Do("tap mailHyperlinkButton");
      Assert.Contains("[task] EmailComposeTask: feedback@mail.example | Feedback: BaiduFM for Windows Phone | Version: 1.0.0.0; Manufacturer: ", mail);
      Assert.Contains("DeviceUniqueId: ", mail);
      Assert.Contains("[task] MarketplaceReviewTask", PhoneDriver.Do("tap reviewHyperlinkButton"));
      Assert.Contains("[task] MarketplaceDetailTask: Applications 0b80bdd3-607b-480b-b0d8-02cb24aa9216", PhoneDriver.Do("tap DoubanFM"));
    }
  }
}
