/*
 * Works in two modes set by the "mode" query value: "1" makes the box take an artist name that
 * Enter turns into the artist channel, and any other value makes it filter the public channels by
 * name. Tapping a channel checks login for private channels and cached songs for the offline one
 * before switching. A switch closes the background player, calls SwitchChannel, saves the FM and
 * stores the channel id in settings. The page then removes its back entry and goes back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.BackgroundAudio;
using System.Windows.Data;
using System.IO.IsolatedStorage;
using Baidu.API;

namespace BaiduFM
{
    public partial class SearchChannelPage : PhoneApplicationPage
    {
        /// <summary>
        /// Set in OnNavigatedTo; only "1" means artist mode, and a missing key leaves it null,
        /// which means channel filtering.
        /// </summary>
        private string mode = "";
        public SearchChannelPage()
        {
            InitializeComponent();
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // 根据模式产生搜索文本框
            if (this.NavigationContext.QueryString.TryGetValue("mode", out mode)
                && mode == "1")
            {
                // mode is set before this assignment, so if it fires TextChanged the prompt does
                // not filter; the list stays empty in artist mode.
                this.SearchBox.Text = BaiduFM.Resources.AppResources.InputArtistName;
                this.ChannelListBox.ItemsSource = null;
            }
            else
            {
                this.SearchBox.Text = "";
                this.ChannelListBox.ItemsSource = App.FM.PublicChannelList;
            }
            base.OnNavigatedTo(e);
        }
        // 页面加载时自动获取焦点
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.SearchBox.Focus();
        }
        // 搜索框获得焦点时全选
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            this.SearchBox.SelectAll();
        }

        // 文本框内容改变时匹配频道
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // In artist mode the text is an artist name, not a filter, so the list is left
            // unchanged.
            if (mode == "1")
                return;
            this.ChannelListBox.ItemsSource = null;
            CollectionViewSource collectionViewSource = new CollectionViewSource();
            collectionViewSource.Source = App.FM.PublicChannelList;
            collectionViewSource.Filter += FilterHandler;
            this.ChannelListBox.ItemsSource = collectionViewSource.View;
        }
        /// <summary>
        /// Case-insensitive substring match on the channel name; empty text keeps every channel.
        /// </summary>
        private void FilterHandler(object sender, FilterEventArgs e)
        {
            Channel channel = e.Item as Channel;
            if (channel == null)
                e.Accepted = false;
            else
                e.Accepted = channel.channelName.ToLower().Contains(SearchBox.Text.ToLower());
        }
        // 单击某一项频道 切换到该频道后返回
        private void ChannelListBox_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Channel channel = (sender as ListBox).SelectedItem as Channel;
            if (channel == null)
                return;

            // Without login, a private channel that is not the offline channel opens the login
            // page and the channel stays unchanged.
            if (!App.FM.IsLogined && App.FM.IsPrivateChannel(channel.channelId) && !App.FM.IsOfflineChannel(channel.channelId))
            {
                NavigationService.Navigate(new Uri("/LoginPage.xaml", UriKind.Relative));
                return;
            }
            if (App.FM.IsOfflineChannel(channel.channelId))
            {
                // An offline channel with a null or empty cache opens the cache page instead of
                // switching.
                if (App.FM.CachedSongList == null || App.FM.CachedSongList.Count == 0)
                {
                    NavigationService.Navigate(new Uri("/CachePage.xaml", UriKind.Relative));
                    return;
                }
            }
            // 如果选中频道不是当前频道，进入对应的频道
            if (channel.channelId != App.FM.ChannelId)
            {
                BackgroundAudioPlayer.Instance.Close();
                App.FM.SwitchChannel(channel.channelId);
                IsoStorageHelper.Save(App.FM);
                IsolatedStorageSettings.ApplicationSettings["ChannelId"] = App.FM.ChannelId;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            // Drops the newest back stack entry, the page that opened this one, so GoBack lands on
            // the page before it.
            this.NavigationService.RemoveBackEntry();
            if (this.NavigationService.CanGoBack)
                this.NavigationService.GoBack();
        }
        // 按下回车键时
        private void SearchBox_KeyUp(object sender, KeyEventArgs e)
        {
            // 回车键 (artist mode only: otherwise the text filters channels)
            if (e.Key == Key.Enter && mode == "1" &&
                !string.IsNullOrWhiteSpace(this.SearchBox.Text))
            {
                // Whitespace-only input is ignored; the name is stored on the FM, then the switch,
                // save and back navigation follow as for a tapped channel.
                BackgroundAudioPlayer.Instance.Close();
                App.FM.ArtistName = this.SearchBox.Text;
                App.FM.SwitchChannel(FM.ARTIST_CHANNEL_ID);
                IsoStorageHelper.Save(App.FM);
                IsolatedStorageSettings.ApplicationSettings["ChannelId"] = App.FM.ChannelId;
                IsolatedStorageSettings.ApplicationSettings.Save();
                this.NavigationService.RemoveBackEntry();
                if (this.NavigationService.CanGoBack)
                    this.NavigationService.GoBack();
            }
        }
    }
}
