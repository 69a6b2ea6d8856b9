/*
 * Lets the user search the cached songs and play or delete one. The list is first bound straight
 * to App.FM.CachedSongList. Each text change rebinds it to a fresh filtered view of that list,
 * matching song, artist and album names without regard to case. Playing a song moves the FM to the
 * offline channel, saves its state and starts that song; deleting one clears the search box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Data;

using Microsoft.Phone.Controls;
using Microsoft.Phone.BackgroundAudio;
using System.IO.IsolatedStorage;
using Baidu.API;

namespace BaiduFM
{
    public partial class SearchCachePage : PhoneApplicationPage
    {
        
        public SearchCachePage()
        {
            InitializeComponent();
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);
            //将缓存列表作为歌曲列表的来源
            this.SongListBox.ItemsSource = App.FM.CachedSongList;

        }
        // 页面载入时自动获取焦点
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.SearchBox.Focus();
        }
        // 获得关注时全选
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            this.SearchBox.SelectAll();
        }
        // 文本框内容改变时匹配
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing ItemsSource detaches the old view; a new CollectionViewSource is built on
            // every change, so the filter reruns over the whole cached list.
            this.SongListBox.ItemsSource = null;
            CollectionViewSource collectionViewSource = new CollectionViewSource();
            collectionViewSource.Source = App.FM.CachedSongList;
            collectionViewSource.Filter += FilterHandler;
            this.SongListBox.ItemsSource = collectionViewSource.View;
        }
        /// <summary>
        /// Empty search text keeps every song, since Contains("") is true; typing "ab" keeps a song
        /// if any of its three names holds "ab" in any case.
        /// </summary>
        private void FilterHandler(object sender, FilterEventArgs e)
        {
            Song song = e.Item as Song;
            if (song == null)
                e.Accepted = false;
            else
                e.Accepted = (song.songName.ToLower().Contains(SearchBox.Text.ToLower()))
                    || (song.artistName.ToLower().Contains(SearchBox.Text.ToLower()))
                    || (song.albumName.ToLower().Contains(SearchBox.Text.ToLower()));
        }
        // 单击播放按钮，切换歌曲
        private void PlayContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Phone.Controls.MenuItem menuItem = sender as Microsoft.Phone.Controls.MenuItem;
            Song song = menuItem.DataContext as Song;
            if (song == null)
                return;

            // Tapping play on the song already playing does nothing, so playback is not restarted.
            if (AppHelper.IsPlayingSong(song))
                return;

            // The player is closed before the switch, and the FM is saved with the chosen song as
            // current before that song is played.
            BackgroundAudioPlayer.Instance.Close();
            App.FM.SwitchChannel(FM.OFFLINE_CHANNEL_ID);
            App.FM.CurrentSong = song;
            IsoStorageHelper.Save(App.FM);
            // The switch has started a random cached song; the player is given this one instead.
            AppHelper.PlayCachedSong(song);
            IsolatedStorageSettings.ApplicationSettings["ChannelId"] = App.FM.ChannelId;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        // 单击删除按钮
        private void DeleteContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Phone.Controls.MenuItem menuItem = sender as Microsoft.Phone.Controls.MenuItem;
            Song song = menuItem.DataContext as Song;
            // When the box held text, clearing it fires TextChanged, which rebuilds the view over
            // the updated cached list.
            AppHelper.DeleteCachedSong(song);
            this.SearchBox.Text = "";
        }

    }
}
