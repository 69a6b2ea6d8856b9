/*
 * Shows the radio channels in two pivot views. The first is a grouped list built from
 * App.FM.PublicChannelList, where each channel is tagged as personal or public and wrapped in
 * GroupingLayer groups for the LongListSelector. The second is a favourites list bound directly to
 * App.FM.FavoriteChannelList. The constructor subscribes to App.FM's channel-fetch events and
 * either requests the list or builds both views at once; the completion handler later rebuilds
 * them through InitializeChannel. Taps on either list pass through the same artist, login and
 * cache checks before playback switches, the channel id is persisted and the page goes back.
 * Favourite edits rewrite the whole list to isolated storage as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Info;
using System.Windows.Media.Animation;
using System.Windows.Media;
using Microsoft.Phone.BackgroundAudio;
using Baidu.API;

namespace BaiduFM
{
    public partial class ChannelsPage : PhoneApplicationPage
    {
        // Contains all of the groups organized by channel.
        private List<ChannelCategory> _channelCategoryList;

        /// <summary>
        /// Pairs one channel with the heading it is grouped under. Category stays null for a
        /// channel that passes neither the private nor the public check in
        /// UpdateChannelCategoryList.
        /// </summary>
        public class ChannelCategory
        {
            public string Category { get; set; }            

            public Channel Channel { get; set; }
        }

        // Contains sorted groups.
        public class GroupingLayer<TKey, TElement> : IGrouping<TKey, TElement>
        {
            // The IGrouping interface *must* be implemented. This is *not* a key/value pair.
            private readonly IGrouping<TKey, TElement> grouping;

            /// <summary>
            /// Wraps an existing LINQ group so the selector can bind to it; Key and both
            /// enumerators simply delegate to the wrapped group.
            /// </summary>
            public GroupingLayer(IGrouping<TKey, TElement> unit)
            {
                grouping = unit;
            }
            // The interface which are wrapping
            public TKey Key
            {
                get { return grouping.Key; }
            }

            public override bool Equals(object obj)
            {
                if (obj != null)
                {
                    // Another group with an equal key counts as equal to this one; in every other
                    // case the decision falls back to reference equality.
                    if (Key.Equals((obj as IGrouping<TKey, TElement>).Key))
                        return true;
                }

                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public IEnumerator<TElement> GetEnumerator()
            {
                return grouping.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return grouping.GetEnumerator();
            }
        }

        // Constructor
        public ChannelsPage()
        {
            // Runs first because the named controls used below, such as ChannelPivot and adView,
            // only exist after it.
            InitializeComponent();

            // Sample language markup
            this.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);

            // Set the title
            ChannelPivot.Title = App.Name;

            // Set the application bar icon button
            SelectButton = this.ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            // Buttons are taken by position, so the application bar needs at least three buttons,
            // with Group, Refresh and Search at indexes 0, 1 and 2.
            RefreshButton = this.ApplicationBar.Buttons[1] as ApplicationBarIconButton;
            SearchButton = this.ApplicationBar.Buttons[2] as ApplicationBarIconButton;
            SelectButton.Text = BaiduFM.Resources.AppResources.Group;
            RefreshButton.Text = BaiduFM.Resources.AppResources.Refresh;
            SearchButton.Text = BaiduFM.Resources.AppResources.Search;

            adView.IsDebugMode = false;

            // These handlers are added each time the page is constructed and removed when the page
            // is left for the page before it (OnNavigatedFrom).
            App.FM.OnGetChannelsCompleted += new FM.OnGetChannelsCompleteEventHandler(OnGetChannelsCompleted);
            App.FM.OnGetChannelsError += new FM.OnGetChannelsErrorEventHandler(OnGetChannelsError);

            // A fetch starts when there is no list, an empty list, or a single channel while Wi-Fi
            // is available. For example, Count 1 with Wi-Fi fetches, but Count 1 without Wi-Fi
            // builds the views from that one channel. Any other case builds the views from what
            // App.FM already holds. After a fetch, OnGetChannelsCompleted builds them.
            if (App.FM.PublicChannelList == null || App.FM.PublicChannelList.Count == 0 || (App.FM.PublicChannelList.Count == 1 && AppHelper.IsWiFiAvailable()))
            {
                App.FM.GetPublicChannelList();
            }
            else
            {
                InitializeChannel();
            }
        }

        private void UpdateChannelInfo()
        {
            if (App.FM.CurrentChannel != null)
            {
                // Produces a title of the form "<app name> - <channel name> MHz"; the title is
                // left unchanged while no channel is current.
                ChannelPivot.Title = App.Name + " - " + App.FM.CurrentChannel.channelName + " MHz";
            }
        }

        private void InitializeChannel()
        {
            // Both sources are cleared before rebinding. Assigning the same favourites collection
            // object again on its own would not count as a change, so the list would not refresh.
            longListSelector.ItemsSource = null;
            FavoriteListBox.ItemsSource = null;

            // 频道列表
            UpdateChannelCategoryList();
            // GroupBy keeps the order in which keys are first seen. Channels tagged personal,
            // public, personal give two groups: personal with two items, then public with one. The
            // query is deferred, so it runs only when the selector enumerates it.
            IEnumerable<GroupingLayer<String, ChannelCategory>> channelgroups =
                from c in
                    (from item in _channelCategoryList group item by item.Category)
                select new GroupingLayer<string, ChannelCategory>(c);
            longListSelector.ItemsSource = channelgroups;

            // 最爱列表
            FavoriteListBox.ItemsSource = App.FM.FavoriteChannelList;

            UpdateChannelInfo();
        }

        private void OnGetChannelsCompleted()
        {
            // Hides the indicator that the refresh button turned on, then rebuilds both lists from
            // the newly fetched data.
            this.progressIndicator.IsVisible = false;
            InitializeChannel();
        }

        private void OnGetChannelsError()
        {
            // On a failed fetch only the indicator is hidden, so the lists keep showing whatever
            // they showed before.
            this.progressIndicator.IsVisible = false;
        }

        private void LongListSelector_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Anything that is not a ChannelCategory, including no selection at all, is ignored.
            var result = (sender as LongListSelector).SelectedItem as ChannelCategory;
            if (result == null)
            {
                return;
            }

            // 选中频道逻辑验证是否登录&频道是否允许收听
            // An artist channel is switched and saved before navigating, so the search page opens
            // with that channel already current.
            if (App.FM.IsArtistChannel(result.Channel.channelId))
            {
                // 主题或私人兆赫需要调用搜索频道页面获取内容
                // 切换频道
                App.FM.SwitchChannel(result.Channel.channelId);

                // 保存频道信息
                IsoStorageHelper.Save(App.FM);
                // The channel id is also kept in the settings, next to the FM state saved just
                // above.
                IsolatedStorageSettings.ApplicationSettings["ChannelId"] = App.FM.ChannelId;
                IsolatedStorageSettings.ApplicationSettings.Save();

                NavigationService.Navigate(new Uri("/SearchChannelPage.xaml?mode=1", UriKind.Relative));
            }
            else if (!App.FM.IsLogined && App.FM.IsPrivateChannel(result.Channel.channelId)
                && !App.FM.IsOfflineChannel(result.Channel.channelId))
            {
                // 未登录不允许切换兆赫频道
                // 设置账户登录
                NavigationService.Navigate(new Uri("/LoginPage.xaml", UriKind.Relative));
            }
            else if (App.FM.IsOfflineChannel(result.Channel.channelId) && (App.FM.CachedSongList == null || App.FM.CachedSongList.Count == 0))
            {
                // 未设置缓存歌曲跳转到缓存设置页面
                NavigationService.Navigate(new Uri("/CachePage.xaml", UriKind.Relative));
            }
            else
            {
                // Only a different channel closes the player and switches. Tapping the current
                // channel again just goes back, with playback untouched.
                if (result.Channel.channelId != App.FM.ChannelId)
                {
                    // The background player is closed before App.FM switches, so nothing from the
                    // previous channel is left open.
                    BackgroundAudioPlayer.Instance.Close();
                    // 切换频道
                    App.FM.SwitchChannel(result.Channel.channelId);

                    // 保存频道信息
                    IsoStorageHelper.Save(App.FM);
                    IsolatedStorageSettings.ApplicationSettings["ChannelId"] = App.FM.ChannelId;
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }

                // Returns to the page that opened this one; if there is no previous page, the user
                // stays here.
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }
        }

        /// <summary>
        /// Chooses where a channel selection goes. Artist channels open the search page, private
        /// channels need a login unless they are offline channels, and offline channels need cached
        /// songs first. Only then does playback switch, and only then is true returned.
        /// </summary>
        private bool SwitchChannel(int channelId)
        {
            // Unlike LongListSelector_Tap, this artist branch only navigates; it neither switches
            // nor saves the channel.
            if (App.FM.IsArtistChannel(channelId))
            {
                // 主题或私人兆赫需要调用搜索频道页面获取内容
                NavigationService.Navigate(new Uri("/SearchChannelPage.xaml?mode=1", UriKind.Relative));
                return false;
            }
            else if (!App.FM.IsLogined && App.FM.IsPrivateChannel(channelId) && !App.FM.IsOfflineChannel(channelId))
            {
                // 未登录不允许切换兆赫频道
                // 设置账户登录
                NavigationService.Navigate(new Uri("/LoginPage.xaml", UriKind.Relative));
                return false;
            }
            else if (App.FM.IsOfflineChannel(channelId) && (App.FM.CachedSongList == null || App.FM.CachedSongList.Count == 0))
            {
                // 未设置缓存歌曲跳转到缓存设置页面
                NavigationService.Navigate(new Uri("/CachePage.xaml", UriKind.Relative));
                return false;
            }
            else
            {
                // Switching, closing the player and saving happen only for a channel that differs
                // from App.FM.ChannelId.
                if (channelId != App.FM.ChannelId)
                {
                    BackgroundAudioPlayer.Instance.Close();
                    // 切换频道
                    App.FM.SwitchChannel(channelId);

                    // 保存频道信息
                    IsoStorageHelper.Save(App.FM);
                    IsolatedStorageSettings.ApplicationSettings["ChannelId"] = App.FM.ChannelId;
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                // Returns true even when the channel was already current, so the caller still goes
                // back.
                return true;
            }
        }

        private void UpdateChannelCategoryList()
        {
            // With no list loaded, this returns early and leaves any earlier _channelCategoryList
            // in place.
            if (App.FM.PublicChannelList == null) return;    

            List<ChannelCategory> list = new List<ChannelCategory>();
            ChannelCategory category;
            foreach (Channel c in App.FM.PublicChannelList)
            {
                category = new ChannelCategory();
                // The private check comes first, so a channel that passes both checks is filed
                // under the personal heading.
                if (App.FM.IsPrivateChannel(c.channelId))
                {
                    category.Category = BaiduFM.Resources.AppResources.PersonalChannel;
                }
                else if (App.FM.IsPublicChannel(c.channelId))
                {
                    category.Category = BaiduFM.Resources.AppResources.PublicChannel;
                }
                category.Channel = c;
                list.Add(category);
            }

            // The new list replaces the old one only after the loop has finished building it.
            _channelCategoryList = list;
        }

        private void LongListSelector_GroupViewOpened(object sender, GroupViewOpenedEventArgs e)
        {
            // Swivels group tiles in as the group picker opens. Each tile's RotationX goes from
            // -60 to 0 degrees over 85 ms with an ease-out curve.
            IEasingFunction ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            Storyboard _swivelShow = new Storyboard();

            var itemsControl = e.ItemsControl;

            foreach (var dataItem in itemsControl.Items)
            {
                // A container that has not been generated yet returns null and is skipped, as is
                // any container whose first child is not a Border.
                var container = itemsControl.ItemContainerGenerator.ContainerFromItem(dataItem)
                                as UIElement;
                if (container != null)
                {
                    var border = VisualTreeHelper.GetChild(container, 0) as Border;

                    if (border != null)
                    {
                        var animation = new DoubleAnimationUsingKeyFrames();
                        var key1 = new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(0), Value = -60, EasingFunction = ease};
                        var key2 = new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(85), Value = 0, EasingFunction = ease};

                        animation.KeyFrames.Add(key1);
                        animation.KeyFrames.Add(key2);

                        Storyboard.SetTargetProperty(animation, new PropertyPath(PlaneProjection.RotationXProperty));
                        Storyboard.SetTarget(animation, border.Projection);

                        _swivelShow.Children.Add(animation);
                    }
                }
            }
            // All the tile animations sit in one storyboard, so every tile starts turning at the
            // same moment.
            _swivelShow.Begin();
        }

        private void LongListSelector_GroupViewClosing(object sender, GroupViewClosingEventArgs e)
        {
            // Closing is cancelled so the hide animation can play first; _swivelHide_Completed
            // then closes the view for real.
            e.Cancel = true;

            if (e.SelectedGroup != null)
            {
                // Scrolls the list to the chosen group before the tiles swivel away; if no group
                // was picked, the list does not scroll.
                this.longListSelector.ScrollToGroup(e.SelectedGroup);
            }

            // Queued on the dispatcher, so the animation starts only after this closing event has
            // returned.
            Dispatcher.BeginInvoke(() =>
            {
                IEasingFunction ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                Storyboard _swivelHide = new Storyboard();

                var itemsControl = e.ItemsControl;

                foreach (var dataItem in itemsControl.Items)
                {
                    var container = itemsControl.ItemContainerGenerator.ContainerFromItem(dataItem)
                                    as UIElement;
                    if (container != null)
                    {
                        var border = VisualTreeHelper.GetChild(container, 0) as Border;

                        if (border != null)
                        {
                            var animation = new DoubleAnimationUsingKeyFrames();

                            var key1 = new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(0), Value = 0, EasingFunction = ease};
                            // Turns each tile from 0 to 90 degrees in 125 ms, which leaves it
                            // edge-on and out of sight.
                            var key2 = new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(125), Value = 90, EasingFunction = ease };

                            animation.KeyFrames.Add(key1);
                            animation.KeyFrames.Add(key2);

                            Storyboard.SetTargetProperty(animation, new PropertyPath(PlaneProjection.RotationXProperty));
                            Storyboard.SetTarget(animation, border.Projection);

                            _swivelHide.Children.Add(animation);
                        }
                    }
                }

                // Attached before Begin, so the completion is not missed and the group view closes
                // once every tile has turned.
                _swivelHide.Completed += new EventHandler(_swivelHide_Completed);
                _swivelHide.Begin();
            });
        }

        void _swivelHide_Completed(object sender, EventArgs e)
        {
            this.longListSelector.CloseGroupView();
        }

        private void ApplicationBarIconSelectButton_Click(object sender, EventArgs e)
        {
            // Opens the group picker, which raises LongListSelector_GroupViewOpened for the
            // swivel-in animation.
            this.longListSelector.DisplayGroupView();
        }

        private void ApplicationBarIconRefreshButton_Click(object sender, EventArgs e)
        {
            // The indicator stays on until App.FM raises either the completion event or the error
            // event.
            this.progressIndicator.IsVisible = true;
            App.FM.GetPublicChannelList();
        }

        private void ApplicationBarIconSearchButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SearchChannelPage.xaml", UriKind.Relative));
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Left for the page before it, this page is done with: App.FM lets it go.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                // Detaches by method group, which removes the same handlers the constructor
                // attached.
                App.FM.OnGetChannelsCompleted -= OnGetChannelsCompleted;
                App.FM.OnGetChannelsError -= OnGetChannelsError;
            }
            base.OnNavigatedFrom(e);
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Rebinds through null each time the page loads, so favourites changed while another
            // page was open are shown.
            FavoriteListBox.ItemsSource = null;
            FavoriteListBox.ItemsSource = App.FM.FavoriteChannelList;
        }

        private void FavoriteListBox_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Favourites hold plain Channel items, unlike the grouped list; any other item, or no
            // selection, is ignored.
            var result = (sender as ListBox).SelectedItem as Channel;
            if (result == null)
            {
                return;
            }

            // 选中频道逻辑验证是否登录&频道是否允许收听
            // Back to the player only when playback switched; otherwise the page opened stays.
            if (SwitchChannel(result.channelId) && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void AddToFavoritesContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var data = (sender as MenuItem).DataContext as ChannelCategory;
            if (data == null)
            {
                return;
            }

            // Duplicates are skipped by channel id. Otherwise the whole list is serialized to JSON
            // under FavoriteChannels and saved at once.
            if (!App.FM.IsFavoriteChannel(data.Channel.channelId))
            {
                FavoriteListBox.ItemsSource = null;
                App.FM.FavoriteChannelList.Add(data.Channel);
                IsolatedStorageSettings.ApplicationSettings["FavoriteChannels"] = JSonHelper.ToString(App.FM.FavoriteChannelList);
                IsolatedStorageSettings.ApplicationSettings.Save();
                FavoriteListBox.ItemsSource = App.FM.FavoriteChannelList;
            }
        }

        private void DeleteFavoriteContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var data = (sender as MenuItem).DataContext as Channel;
            if (data == null)
            {
                return;
            }

            if (App.FM.IsFavoriteChannel(data.channelId))
            {
                FavoriteListBox.ItemsSource = null;
                // Removes the very object bound to the menu item, then stores the shortened list
                // the same way as adding does.
                App.FM.FavoriteChannelList.Remove(data);
                IsolatedStorageSettings.ApplicationSettings["FavoriteChannels"] = JSonHelper.ToString(App.FM.FavoriteChannelList);
                IsolatedStorageSettings.ApplicationSettings.Save();
                FavoriteListBox.ItemsSource = App.FM.FavoriteChannelList;
            }
        }

        private void ChannelPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The application bar is shown only while the first pivot item, index 0, is selected.
            this.ApplicationBar.IsVisible = (ChannelPivot.SelectedIndex == 0);
        }
    }
}
