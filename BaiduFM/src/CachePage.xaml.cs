/*
 * Page code for the cache page: one pivot item lists songs already cached (App.FM.CachedSongList)
 * and another shows downloads in progress from CacheHelper.CachingInfoDictionary. On each load it
 * attaches its progress and status handlers to every pending background transfer, then rebinds
 * both lists; progress events update the song's percentage and successful completions rebind the
 * lists. A select mode, entered from the select button or a song's margin and left by cancel,
 * delete or the back key, swaps in a second application bar and hides the in-progress pivot item
 * so several cached songs can be deleted. A delete-all menu item empties the cache folders, and
 * the page's state flags are static, so they carry over between page instances.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.Threading;

using Baidu.API;
using BaiduFM.Resources;

namespace BaiduFM
{
    public partial class CachePage : PhoneApplicationPage
    {
        /// <summary>
        /// Static, so the WiFi prompt appears on the first load of any CachePage in the process and
        /// not on later loads or new instances.
        /// </summary>
        private static volatile bool _initialized = false;

        /// <summary>
        /// Application bar for normal mode: select and search buttons plus the delete-all menu
        /// item.
        /// </summary>
        private ApplicationBar _applicationBarNormal;
        private ApplicationBarIconButton _applicationBarIconButtonSelect;
        private ApplicationBarIconButton _applicationBarIconButtonSearch;
        private ApplicationBarMenuItem _applicationBarMenuItemDeleteAll;

        /// <summary>
        /// Application bar for select mode: delete and cancel buttons.
        /// </summary>
        private ApplicationBar _applicationBarDelete;
        private ApplicationBarIconButton _applicationBarIconButtonDelete;
        private ApplicationBarIconButton _applicationBarIconButtonCancel;

        /// <summary>
        /// True outside select mode; SwitchToNormalState and SwitchToSelectState check it so a
        /// repeated call does nothing. Being static, it is shared by every instance of the page.
        /// </summary>
        private static volatile bool _normalState = true;
        /// <summary>
        /// While true, the page shows the syncing indicator and refuses select and delete actions.
        /// </summary>
        private static volatile bool _syncState = false;

        public CachePage()
        {
            InitializeComponent();

            // 用于本地化 ApplicationBar
            this.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);

            // The title is set again in UpdateCachedUI with the cached song count appended.
            CachePivot.Title = App.Name;

            InitializeApplicationBar();
        }

        private void CheckWiFiAvailable()
        {
            // The conditions short-circuit: the prompt is shown only when the CheckWiFi setting is
            // on and WiFi is unavailable, and the WiFi settings page opens only if the user
            // presses OK.
            if ((bool)IsolatedStorageSettings.ApplicationSettings["CheckWiFi"] && 
                !AppHelper.IsWiFiAvailable() && 
                MessageBox.Show(AppResources.CheckWiFiWarning, App.Name, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                var connectionSettingsTask = new ConnectionSettingsTask
                {
                    ConnectionSettingsType = ConnectionSettingsType.WiFi
                };

                connectionSettingsTask.Show();
            }
        }

        /// <summary>
        /// Both bars are built once per page instance; the state switches swap them by assigning
        /// this.ApplicationBar.
        /// </summary>
        private void InitializeApplicationBar()
        {
            _applicationBarNormal = new ApplicationBar();

            _applicationBarIconButtonSelect = new ApplicationBarIconButton(new Uri("/Toolkit.Content/ApplicationBar.Select.png", UriKind.Relative)) { Text = AppResources.Select };
            _applicationBarIconButtonSelect.Click += ApplicationBarIconButtonSelect_Click;
            _applicationBarIconButtonSearch = new ApplicationBarIconButton(new Uri("/Images/ApplicationBar.Search.png", UriKind.Relative)) { Text = AppResources.Search };
            _applicationBarIconButtonSearch.Click += ApplicationBarIconButtonSearch_Click;

            _applicationBarMenuItemDeleteAll = new ApplicationBarMenuItem() { Text = AppResources.DeleteAll };
            _applicationBarMenuItemDeleteAll.Click += ApplicationBarMenuItemDeleteAll_Click;

            _applicationBarNormal.Buttons.Add(_applicationBarIconButtonSelect);
            _applicationBarNormal.Buttons.Add(_applicationBarIconButtonSearch);
            _applicationBarNormal.MenuItems.Add(_applicationBarMenuItemDeleteAll);
            _applicationBarNormal.IsMenuEnabled = true;
            _applicationBarNormal.IsVisible = true;

            _applicationBarDelete = new ApplicationBar();

            _applicationBarIconButtonDelete = new ApplicationBarIconButton(new Uri("/Toolkit.Content/ApplicationBar.Delete.png", UriKind.Relative)) { Text = AppResources.Delete };
            _applicationBarIconButtonDelete.Click += ApplicationBarIconButtonDelete_Click;
            _applicationBarIconButtonCancel = new ApplicationBarIconButton(new Uri("/Toolkit.Content/ApplicationBar.Cancel.png", UriKind.Relative)) { Text = AppResources.Cancel };
            _applicationBarIconButtonCancel.Click += ApplicationBarIconButtonCancel_Click;

            _applicationBarDelete.Buttons.Add(_applicationBarIconButtonDelete);
            _applicationBarDelete.Buttons.Add(_applicationBarIconButtonCancel);
            _applicationBarDelete.IsMenuEnabled = true;
            _applicationBarDelete.IsVisible = true;

            this.ApplicationBar = _applicationBarNormal;
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                _initialized = true;
                CheckWiFiAvailable();
            }
            // The status check runs before the lists are bound because it may raise finished
            // entries to 100, which UpdateCachingUI then shows.
            InitialTansferStatusCheck();

            UpdateSyncState();
            UpdateCachingUI();
            UpdateCachedUI();
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Left for the page before it, this page is done with: the requests let it go.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                // Only back navigation detaches the handlers; navigating forward, such as to the
                // search page, keeps them, and the remove-then-add pairs on the next load keep
                // them from being added twice.
                foreach (var request in BackgroundTransferService.Requests)
                {
                    request.TransferStatusChanged -= transfer_TransferStatusChanged;
                    request.TransferProgressChanged -= transfer_TransferProgressChanged;
                }
            }
            base.OnNavigatedFrom(e);
        }

        private void UpdateSyncState()
        {
            if (_syncState)
            {
                progressIndicator.Text = AppResources.Syncing;
                progressIndicator.IsVisible = true;
            }
            else
            {
                progressIndicator.Text = "";
                progressIndicator.IsVisible = false;
            }
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Set the cancel property of the event to true and restore to normal state
            // if we are currently in select mode.
            e.Cancel = false;
            // In select mode the back key leaves select mode instead of leaving the page.
            if (!_normalState)
            {
                e.Cancel = true;
                SwitchToNormalState();
            }
            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Adds this page's handlers to every pending request, once each, also when the page loads
        /// again; OnNavigatedFrom takes them off when the page is left for the page before it.
        /// </summary>
        private void InitialTansferStatusCheck()
        {
            foreach (var request in BackgroundTransferService.Requests)
            {
                // The TransferStatusChanged event fires when the transfer
                // reaches a final state (Completed or Cancelled) or if a 
                // recoverable error occurs.
                request.TransferStatusChanged -= transfer_TransferStatusChanged;
                request.TransferStatusChanged +=
                    new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);

                // The TransferProgressChanged event is raised when a progress event occurs
                // on a call to GetCurrentStatus.
                request.TransferProgressChanged -= transfer_TransferProgressChanged;
                request.TransferProgressChanged +=
                    new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);
            }

            // 刷新缓存数据，如果没开始下载则设为 100%。

            var list = new List<int>();
            // An entry still at 0% whose song is already cached finished before any progress event
            // reached this page, e.g. a song cached while the page was closed, so it is shown as
            // 100 instead of 0.
            foreach (var kvp in CacheHelper.CachingInfoDictionary)
            {
                if (kvp.Value.Progress == 0.0 && CacheHelper.IsInCachedList(kvp.Key))
                {
                    list.Add(kvp.Key);
                }
            }
            foreach (var id in list)
            {
                CacheHelper.CachingInfoDictionary[id].Progress = 100;
            }
        }

        private void UpdateCachedUI()
        {
            // Clearing ItemsSource before reassigning it makes the list box reread the collection,
            // which is the same list object each time.
            CachedListBox.ItemsSource = null;
            CachedListBox.ItemsSource = App.FM.CachedSongList;

            // With 12 cached songs, for example, the title reads the app name followed by (12).
            CachePivot.Title = string.Format("{0} ({1})", App.Name, CachedListBox.Items.Count);

            // Select and delete actions are disabled while a sync is running.
            _applicationBarIconButtonSelect.IsEnabled = !_syncState;
            _applicationBarIconButtonDelete.IsEnabled = !_syncState;
            _applicationBarMenuItemDeleteAll.IsEnabled = !_syncState;
        }

        private void UpdateCachingUI()
        {
            CachingListBox.ItemsSource = null;
            // Values is bound directly; the dictionary raises no change notifications, so every
            // change is shown only by calling this method again.
            CachingListBox.ItemsSource = CacheHelper.CachingInfoDictionary.Values;
        }

        private void transfer_TransferProgressChanged(
            object sender, BackgroundTransferEventArgs e)
        {
            string type = "";
            Song song = null;
            // The tag tells which file of which song the event belongs to; only audio progress is
            // tracked, so picture and lyric events just refresh the list.
            CacheHelper.ParseTag(e.Request.Tag, ref type, ref song);

            if (type == "Audio" && CacheHelper.IsInCachingList(song.songId))
            {
                if (e.Request.TotalBytesToReceive != 0)
                {
                    // BytesReceived and TotalBytesToReceive are long, so the division is integral
                    // and truncates before the result becomes a double: 1,000,000 of 3,000,000
                    // bytes gives 100,000,000 / 3,000,000 = 33, not 33.33.
                    CacheHelper.CachingInfoDictionary[song.songId].Progress = 
                        100 * e.Request.BytesReceived / e.Request.TotalBytesToReceive;
                }
                else
                {
                    // With no known total size the progress shows 0.
                    CacheHelper.CachingInfoDictionary[song.songId].Progress = 0.0;
                }
                CacheHelper.CachingInfoDictionary[song.songId].Status = e.Request.TransferStatus;
            }

            UpdateCachingUI();
        }

        private void transfer_TransferStatusChanged(
            object sender, BackgroundTransferEventArgs e)
        {
            ProcessTransfer(e.Request);
        }

        /// <summary>
        /// Only a successful completion matters here: the lists are rebound to pick up the song
        /// that CacheHelper's handler moves into the cache and adds to CachedSongList; other states
        /// and failed completions change nothing on the page.
        /// </summary>
        private void ProcessTransfer(BackgroundTransferRequest transfer)
        {
            switch (transfer.TransferStatus)
            {
                case TransferStatus.Completed:

                    // If the status code of a completed transfer is 200 or 206, the
                    // transfer did not have any errors.
                    if (transfer.StatusCode == 200 || transfer.StatusCode == 206)
                    {
                        UpdateCachedUI();
                        UpdateCachingUI();
                    }

                    break;

                case TransferStatus.None:
                case TransferStatus.Paused:
                case TransferStatus.Transferring:
                case TransferStatus.Unknown:
                case TransferStatus.Waiting:
                case TransferStatus.WaitingForExternalPower:
                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                case TransferStatus.WaitingForWiFi:
                default:
                    break;
            }
        }

        private void ApplicationBarIconButtonSelect_Click(object sender, EventArgs e)
        {
            // Select mode needs at least one cached song and no sync in progress.
            if (_syncState || CachedListBox.Items.Count == 0)
            {
                return;
            }

            SwitchToSelectState();
            // The selection is cleared after the switch so no item starts out ticked in
            // multi-select mode.
            CachedListBox.SelectedItems.Clear();
        }

        private void ApplicationBarIconButtonSearch_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SearchCachePage.xaml", UriKind.Relative));
        }

        private void ApplicationBarIconButtonCancel_Click(object sender, EventArgs e)
        {
            SwitchToNormalState();
        }

        private void SwitchToNormalState()
        {
            if (_normalState)
            {
                return;
            }
            _normalState = true;

            // Undoes SwitchToSelectState step by step; the in-progress pivot item is added back at
            // the end of the pivot's items.
            CachedListBox.ItemContainerStyle = null;
            CachedListBox.SelectedItems.Clear();
            CachedListBox.SelectionMode = SelectionMode.Single;

            this.ApplicationBar = _applicationBarNormal;

            CachePivot.Items.Add(CachingPivotItem);
        }

        private void SwitchToSelectState()
        {
            if (!_normalState)
            {
                return;
            }
            _normalState = false;

            // The checked item style together with multiple selection lets the user tick several
            // songs for deletion.
            CachedListBox.ItemContainerStyle = this.Resources["ListBoxCheckedStyle"] as Style;
            CachedListBox.SelectionMode = SelectionMode.Multiple;

            this.ApplicationBar = _applicationBarDelete;

            // The in-progress pivot item is taken out while selecting so only the cached list is
            // shown.
            CachePivot.Items.Remove(CachingPivotItem);
        }

        private void ApplicationBarIconButtonDelete_Click(object sender, EventArgs e)
        {
            // Nothing is deleted without a selection, during a sync, or unless the warning is
            // confirmed with OK.
            if (CachedListBox.SelectedItems.Count == 0 || 
                _syncState || 
                MessageBox.Show(AppResources.DeleteWarning, App.Name, MessageBoxButton.OKCancel) 
                    != MessageBoxResult.OK)
            {
                return;
            }

            progressIndicator.IsVisible = true;
            // Each selected song is deleted through AppHelper.DeleteCachedSong; the selection
            // itself is cleared afterwards by SwitchToNormalState.
            for (int i = 0; i < CachedListBox.SelectedItems.Count; ++i)
            {
                AppHelper.DeleteCachedSong(CachedListBox.SelectedItems[i] as Song);
            }
            progressIndicator.IsVisible = false;

            UpdateCachedUI();

            SwitchToNormalState();
        }

        private void ApplicationBarMenuItemDeleteAll_Click(object sender, EventArgs e)
        {
            // The confirmation message is formatted with the number of cached songs.
            if (App.FM.CachedSongList == null || 
                App.FM.CachedSongList.Count == 0 ||                
                _syncState ||
                MessageBox.Show(string.Format(AppResources.DeleteAllWarning, App.FM.CachedSongList.Count), App.Name, MessageBoxButton.OKCancel)
                    != MessageBoxResult.OK)
            {
                return;
            }


            progressIndicator.IsVisible = true;
            _applicationBarIconButtonSelect.IsEnabled = false;

            if (App.FM.IsOfflineChannel(App.FM.ChannelId))
            {
                // 如果现在播放的是离线频道，则先关闭播放器，否则无法删除文件
                BackgroundAudioPlayer.Instance.Close();
                // The two-second wait blocks the UI thread before any file is removed.
                Thread.Sleep(2000);
            }

            try
            {
                using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Every file directly inside these four folders is removed: covers under Media
                    // and ShellContent, audio and lyrics under Cached.
                    var dirs = new string[]
                    {
                        @"Shared/Media/", 
                        @"Shared/ShellContent/", 
                        @"Cached/Audio/", 
                        @"Cached/Lyrics/"
                    };
                    foreach (string dir in dirs)
                    {
                        // An exception ends the whole deletion loop, yet the cached list is still
                        // cleared and saved below.
                        foreach (string name in iso.GetFileNames(dir + "*"))
                        {
                            if (iso.FileExists(dir + name))
                            {
                                iso.DeleteFile(dir + name);
                            }
                        }
                    }
                }
            }
            catch
            { }

            App.FM.CachedSongList.Clear();
            IsoStorageHelper.Save(App.FM);

            progressIndicator.IsVisible = false;
            _applicationBarIconButtonSelect.IsEnabled = true;
            UpdateCachedUI();

            SwitchToNormalState();

            // The in-progress entries are cleared as well; the pending background requests
            // themselves stay in the transfer service.
            CacheHelper.CachingInfoDictionary.Clear();
            UpdateCachingUI();
        }

        private void PlayContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var song = (sender as MenuItem).DataContext as Song;
            // A click on a song that is already playing does nothing.
            if (song == null || AppHelper.IsPlayingSong(song))
            {
                return;
            }

            BackgroundAudioPlayer.Instance.Close();
            // The player is closed before the channel switch, and App.FM is saved with the chosen
            // song as current before AppHelper.PlayCachedSong is called.
            App.FM.SwitchChannel(FM.OFFLINE_CHANNEL_ID);
            App.FM.CurrentSong = song;
            IsoStorageHelper.Save(App.FM);
            // The switch has started a random cached song; the player is given this one instead.
            AppHelper.PlayCachedSong(song);

            // The new channel id is also stored in the application settings, separately from the
            // saved App.FM.
            IsolatedStorageSettings.ApplicationSettings["ChannelId"] = App.FM.ChannelId;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        private void DeleteContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_syncState)
            {
                return;
            }
            // Deletes just the song under the context menu, then rebinds the cached list and its
            // count.
            AppHelper.DeleteCachedSong((sender as MenuItem).DataContext as Song);
            UpdateCachedUI();
        }

        /// <summary>
        /// Tapping a song's select margin enters select mode unless a sync is running.
        /// </summary>
        private void SelectMargin_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (_syncState)
            {
                return;
            }
            SwitchToSelectState();
        }

        private void SelectMargin_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The margin highlights with the accent brush only in normal mode; MouseLeave resets
            // it to the background brush in either mode.
            if (!_normalState)
            {
                return;
            }
            var border = sender as Border;
            if (border == null)
            {
                return;
            }
            border.Background = Application.Current.Resources["PhoneAccentBrush"] as System.Windows.Media.Brush;
        }

        private void SelectMargin_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var border = sender as Border;
            if (border == null)
            {
                return;
            }
            border.Background = Application.Current.Resources["PhoneBackgroundBrush"] as System.Windows.Media.Brush;
        }
    }
}
