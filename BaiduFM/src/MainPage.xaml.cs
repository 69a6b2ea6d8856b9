/*
 * Runs a radio player page on top of BackgroundAudioPlayer and the shared FM object: settings are
 * restored into FM, a song list is requested on first launch, and FM's completion events lead back
 * into Play, UpdateChannelInfo and ShowLyrics. Player state changes in Instance_PlayStateChanged
 * drive most of the screen, including song text, album art, lyrics, the live tile and Music+Videos
 * hub entries. An 80 ms timer refreshes remaining time and lyrics while a track plays. Static
 * flags survive page instances and decide whether song info slides in fresh or fades back in on
 * return. Gestures, app bar, context menu and shake all lead to skipping, volume changes, sharing
 * or caching.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.IO.IsolatedStorage;
using System.Globalization;
using System.Threading;
using System.Windows.Markup;
using System.ComponentModel;
using System.Linq;
using BaiduFM.Resources;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Devices;
using Microsoft.Xna.Framework.Media;
using Baidu.API;
using ShakeGestures;
using WeiboSdk;

namespace BaiduFM
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// The field is passed by ref to IsoStorageHelper.Restore in several places, so it can be
        /// reassigned there; code reads FM through this field and never keeps its own copy.
        /// </summary>
        private FM _fm = App.FM;
        private IsolatedStorageSettings _appSettings = IsolatedStorageSettings.ApplicationSettings;
        /// <summary>
        /// Started on the Playing state and stopped on pause, stop, skip, unknown state or invalid
        /// song, so ticks only run while a track is meant to advance.
        /// </summary>
        private DispatcherTimer _timer = new DispatcherTimer();

        /// <summary>
        /// Set by OnGetLyricsCompleted and cleared by ResetLyrics; while null, ShowLyrics blanks
        /// both lyric rows.
        /// </summary>
        private Lyrics _lyrics;
        /// <summary>
        /// -1 differs from every real index, so the first ShowLyrics after a reset always redraws.
        /// </summary>
        private int _lyricsIndex = -1;
        /// <summary>
        /// Query-string key that marks a launch from a hub history item; it is checked in
        /// OnNavigatedTo and read in PhoneApplicationPage_Loaded.
        /// </summary>
        private const string _keyString = "TingFMHistory";
        /// <summary>
        /// PhoneApplicationPage_Loaded splits this value on 'g' and parses the third part as the
        /// channel id.
        /// </summary>
        private string _startWithString = "";
        /// <summary>
        /// Static so it survives page instances; true means the play info is already on screen, so
        /// UpdateSongInfo fades it in and AlbumImageOpened does not slide the art in again.
        /// </summary>
        private static volatile bool _isResumed = false;
        /// <summary>
        /// Set on Stopped; the next Playing clears it together with _isResumed so the following
        /// track's info animates in as new.
        /// </summary>
        private static volatile bool _isStopped = false;
        /// <summary>
        /// True from the Unknown state (track loading) until Playing; while set, Paused events are
        /// ignored and Weibo sharing is refused.
        /// </summary>
        private static volatile bool _isBusy = false;
        /// <summary>
        /// Static so the first-launch work in PhoneApplicationPage_Loaded (hub entry, offline
        /// check, channel fetch, initial list) runs once per process and not for every new page
        /// instance.
        /// </summary>
        private static volatile bool _firstLaunch = true;
        /// <summary>
        /// Set by OnNavigatedTo for a new navigation carrying the history key, and consumed and
        /// cleared by PhoneApplicationPage_Loaded.
        /// </summary>
        private static volatile bool _historyItemLaunch = false;

        public MainPage()
        {
            InitializeComponent();

            // Has to run before any other member reads _appSettings, because later casts unbox
            // stored values directly and would fail on a missing key.
            RestoreSettings();

            // Subscribed for the life of the page; this handler is where most of the screen
            // updates start.
            BackgroundAudioPlayer.Instance.PlayStateChanged += Instance_PlayStateChanged;

            _timer.Interval = TimeSpan.FromMilliseconds(80);
            _timer.Tick += _timer_Tick;

            // FM reports asynchronous results through these events: channels feed
            // UpdateChannelInfo, a new list leads to Play, and lyrics feed ShowLyrics.
            _fm.OnGetChannelsCompleted += OnGetChannelsCompleted;
            _fm.OnGetChannelsError += OnGetChannelsError;
            _fm.OnNewListCompleted += OnNewListCompleted;
            _fm.OnNewListError += OnNewListError;
            _fm.OnGetLyricsCompleted += OnGetLyricsCompleted;

            // When the album art finishes sliding in, the handler repositions the shadow and
            // starts its fade-in.
            slideInStoryBoard.Completed += SlideInStoryBoard_Completed;


            // add shake gesture support
            ShakeGesturesHelper.Instance.ShakeGesture += Instance_ShakeGesture;
            // A shake counts after two moves, and Instance_ShakeGesture acts only on X-axis
            // shakes.
            ShakeGesturesHelper.Instance.MinimumRequiredMovesForShake = 2;

            // Buttons and menu items are found by position, so these indexes depend on the order
            // they are declared in the page's ApplicationBar.
            ShareWeiboButton = ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            DownloadButton = ApplicationBar.Buttons[1] as ApplicationBarIconButton;
            NextButton = ApplicationBar.Buttons[2] as ApplicationBarIconButton;
            UpdateButtons();
            SettingsMenuItem = ApplicationBar.MenuItems[0] as ApplicationBarMenuItem;
            CacheMenuItem = ApplicationBar.MenuItems[1] as ApplicationBarMenuItem;
            DonateMenuItem = ApplicationBar.MenuItems[2] as ApplicationBarMenuItem;
            AboutMenuItem = ApplicationBar.MenuItems[3] as ApplicationBarMenuItem;
            UpdateMenuItems();

            // The SDK keys and redirect URI must be set before any SdkShare or authentication view
            // is used.
            InitWeiboSdk();
        }

        /// <summary>
        /// The setter shows the bar and turns its indeterminate animation on together, and hides
        /// both on false; the getter checks only visibility.
        /// </summary>
        private bool IsProgressBarVisible
        {
            set
            {
                progressBar.IsIndeterminate = value;
                progressBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
            get
            {
                return progressBar.Visibility == Visibility.Visible;
            }
        }

        #region settings
        /// <summary>
        /// Writes a default for each missing key, saves once, then copies the values into FM. Later
        /// reads unbox directly, for example (int) for ChannelId and (double) for Volume, so a
        /// stored value must keep the type its default has. Date, user and channel-list values are
        /// kept as JSON strings through JSonHelper.
        /// </summary>
        private void RestoreSettings()
        {
            if (!_appSettings.Contains("Volume"))
            {
                _appSettings["Volume"] = 0.85;
            }
            if (!_appSettings.Contains("CheckWiFi"))
            {
                _appSettings["CheckWiFi"] = true;
            }
            if (!_appSettings.Contains("SkipAds"))
            {
                _appSettings["SkipAds"] = true;
            }
            if (!_appSettings.Contains("ChannelId"))
            {
                _appSettings["ChannelId"] = 1;
            }
            if (!_appSettings.Contains("EnableTile"))
            {
                _appSettings["EnableTile"] = true;
            }
            if (!_appSettings.Contains("EnableHub"))
            {
                _appSettings["EnableHub"] = true;
            }
            if (!_appSettings.Contains("EnableLyrics"))
            {
                _appSettings["EnableLyrics"] = true;
            }
            if (!_appSettings.Contains("EnableGestures"))
            {
                _appSettings["EnableGestures"] = true;
            }
            if (!_appSettings.Contains("PlayOnExit"))
            {
                _appSettings["PlayOnExit"] = true;
            }
            if (!_appSettings.Contains("SleepMode"))
            {
                _appSettings["SleepMode"] = false;
            }
            if (!_appSettings.Contains("SleepMinutes"))
            {
                _appSettings["SleepMinutes"] = 30;
            }
            if (!_appSettings.Contains("SleepTime"))
            {
                // DateTime.MaxValue as the default sleep time puts the sleep moment out of reach
                // until the user sets one.
                _appSettings["SleepTime"] = JSonHelper.ToString(DateTime.MaxValue);
            }
            if (!_appSettings.Contains("Account"))
            {
                _appSettings["Account"] = "";
            }
            if (!_appSettings.Contains("User"))
            {
                _appSettings["User"] = JSonHelper.ToString(null);
            }

            if (!_appSettings.Contains("Language"))
            {
                _appSettings["Language"] = "Auto";
            }
            if(!_appSettings.Contains("WeiboAccessToken")) 
            {
                _appSettings["WeiboAccessToken"] = "";
            }
            if(!_appSettings.Contains("WeiboExpireIn")) 
            {
                // MinValue as the default expiry makes the `<= DateTime.Now` check in
                // ShareWeiboContextMenuItem_Click treat the token as expired, so the first share
                // goes through authentication.
                _appSettings["WeiboExpireIn"] = JSonHelper.ToString(DateTime.MinValue);
            }
            if (!_appSettings.Contains("EnableShake"))
            {
                _appSettings["EnableShake"] = false;
            }
            if (!_appSettings.Contains("DisableLockScreen"))
            {
                _appSettings["DisableLockScreen"] = false;
            }
            if (!_appSettings.Contains("OfflineMode"))
            {
                _appSettings["OfflineMode"] = true;
            }
            if (!_appSettings.Contains("CacheNumber"))
            {
                _appSettings["CacheNumber"] = 20;
            }
            if (!_appSettings.Contains("FavoriteChannels"))
            {
                _appSettings["FavoriteChannels"] = JSonHelper.ToString(new List<Channel>());
            }
            // One Save covers all the defaults written above.
            _appSettings.Save();

            // Culture is set before the settings are copied into FM, and
            // PhoneApplicationPage_Loaded sets it again when the page shows.
            SetLanguage();
            _fm.ChannelId = (int)_appSettings["ChannelId"];
            _fm.Volume = (double)_appSettings["Volume"];
            _fm.User = JSonHelper.Parse<User>(_appSettings["User"] as string);
            _fm.IsSleepMode = (bool)_appSettings["SleepMode"];
            _fm.SleepMinutes = (int)_appSettings["SleepMinutes"];
            _fm.SleepTime = JSonHelper.Parse<DateTime>(_appSettings["SleepTime"] as string);
            _fm.EnableTile = (bool)_appSettings["EnableTile"];
            _fm.EnableHub = (bool)_appSettings["EnableHub"];
            _fm.FavoriteChannelList = JSonHelper.Parse<List<Channel>>(_appSettings["FavoriteChannels"] as string);
            ShakeGesturesHelper.Instance.Active = (bool)_appSettings["EnableShake"];
            // When DisableLockScreen is true, user idle detection is turned off, so the phone does
            // not lock itself while this app is in the foreground.
            PhoneApplicationService.Current.UserIdleDetectionMode = (bool)_appSettings["DisableLockScreen"] ? IdleDetectionMode.Disabled : IdleDetectionMode.Enabled;
        }

        /// <summary>
        /// "Auto" maps to App.DefaultLanguage. The culture is applied to the current thread and to
        /// the page's XmlLanguage; any exception, such as an unknown culture name, is swallowed and
        /// the current culture stays.
        /// </summary>
        private void SetLanguage()
        {
            try
            {
                string str = _appSettings["Language"] as string;
                if (str == "Auto")
                {
                    str = App.DefaultLanguage;
                }
                CultureInfo ci = new CultureInfo(str);
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
                Language = XmlLanguage.GetLanguage(str);
            }
            catch
            {
            }
        }

        private void InitWeiboSdk()
        {
            SdkData.AppKey = "YOUR_WEIBO_APP_KEY";
            SdkData.AppSecret = "YOUR_WEIBO_APP_SECRET";
            SdkData.RedirectUri = "https://api.weibo.com/oauth2/default.html";
        }

        /// <summary>
        /// Reloads FM, then offers to switch to the offline channel only if the WiFi check is on,
        /// the current channel is not already offline, cached songs exist, and WiFi is unavailable.
        /// On OK the player is closed before switching, and both FM and the ChannelId setting are
        /// persisted so they agree.
        /// </summary>
        private void CheckOfflineChannel()
        {
            IsoStorageHelper.Restore(ref _fm);
            if ((bool)_appSettings["CheckWiFi"] && !_fm.IsOfflineChannel(_fm.ChannelId) && _fm.CachedSongList != null && _fm.CachedSongList.Count > 0 && !AppHelper.IsWiFiAvailable())
            {
                if (MessageBox.Show(AppResources.OfflineModeWarning, App.Name, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    BackgroundAudioPlayer.Instance.Close();
                    _fm.SwitchChannel(FM.OFFLINE_CHANNEL_ID);
                    IsoStorageHelper.Save(_fm);
                    _appSettings["ChannelId"] = _fm.ChannelId;
                    _appSettings.Save();
                }
            }
        }

        /// <summary>
        /// Guarantees a non-null cached list and both cache folders; GetCachedLyrics relies on the
        /// "Cached/Lyrics/{songId}.lrc" layout created here.
        /// </summary>
        private void RestoreCachedList()
        {
            if (_fm.CachedSongList == null)
            {
                _fm.CachedSongList = new List<Baidu.API.Song>();
            }
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.DirectoryExists("Cached/Audio"))
                {
                    store.CreateDirectory("Cached/Audio");
                }
                if(!store.DirectoryExists("Cached/Lyrics")) 
                {
                    store.CreateDirectory("Cached/Lyrics");
                }
            }
        }

        /// <summary>
        /// Volume is applied before and after Play. If Play throws, the player is closed and Play
        /// retried once; an exception from the retry still propagates after the finally block.
        /// </summary>
        private void TryPlay()
        {
            SetPlayerVolume();
            try
            {
                BackgroundAudioPlayer.Instance.Play();
            }
            catch
            {
                BackgroundAudioPlayer.Instance.Close();
                BackgroundAudioPlayer.Instance.Play();
            }
            finally
            {
                SetPlayerVolume();
            }
        }
        #endregion settings

        #region Lyrics & Play Time
        /// <summary>
        /// Each tick redraws the countdown and moves lyrics forward to the current playback
        /// position.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            ShowPlayTime();
            ShowLyrics();
        }

        /// <summary>
        /// Shows remaining time as Duration minus Position, for example a 3:45 track at 1:20
        /// displays "-02:25". TimeSpan.Minutes is the 0–59 component, so hours are not shown. Any
        /// exception while reading the track falls back to "00:00".
        /// </summary>
        private void ShowPlayTime()
        {
            try
            {
                if (BackgroundAudioPlayer.Instance.Track == null)
                {
                    ResetPlayTime();
                    return;
                }
                TimeSpan tsLapsed = BackgroundAudioPlayer.Instance.Track.Duration - BackgroundAudioPlayer.Instance.Position;
                // Exactly zero remaining shows "00:00" instead of "-00:00".
                if (0 != tsLapsed.TotalSeconds)
                {
                    lapsedTimeText.Text = "-" + tsLapsed.Minutes.ToString("D2") + ":" + tsLapsed.Seconds.ToString("D2");
                }
                else
                {
                    ResetPlayTime();
                }
                lapsedTimeText.Opacity = 1;
            }
            catch
            {
                ResetPlayTime();
            }
        }

        private void ResetPlayTime()
        {
            lapsedTimeText.Text = "00:00";
            lapsedTimeText.Opacity = 1;
        }

        private void ShowLyrics()
        {
            try
            {
                if (!(bool)_appSettings["EnableLyrics"] || _lyrics == null || BackgroundAudioPlayer.Instance.Track == null)
                {
                    ResetLyrics();
                    return;
                }
                _lyrics.Refresh(BackgroundAudioPlayer.Instance.Position);
                if (_lyrics.CurrentIndex != _lyricsIndex)
                {
                    _lyricsIndex = _lyrics.CurrentIndex;
                    // Even index: the current line is in the top row and highlighted, and only the
                    // top row gets a marquee.
                    if (_lyrics.CurrentIndex % 2 == 0)
                    {
                        currentLyricsText.Text = _lyrics.CurrentLyrics;
                        nextLyricsText.Text = _lyrics.NextLyrics;

                        currentLyricsText.Foreground = new SolidColorBrush(Colors.Cyan);
                        nextLyricsText.Foreground = Application.Current.Resources["PhoneForegroundBrush"] as Brush;
                        // The highlighted row fades up from 0.6 and the other row from 0.4, both
                        // to full opacity.
                        currentLyricsAnimation.From = 0.6;
                        currentLyricsAnimation.To = 1.0;
                        nextLyricsAnimation.From = 0.4;
                        nextLyricsAnimation.To = 1.0;
                        if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
                        {
                            MarqueeCurrentLyrics();
                        }
                    }
                    // Odd index: the rows swap roles, so the bottom row holds the current line and
                    // is highlighted.
                    if (_lyrics.CurrentIndex % 2 == 1)
                    {
                        currentLyricsText.Text = _lyrics.NextLyrics;
                        nextLyricsText.Text = _lyrics.CurrentLyrics;

                        currentLyricsText.Foreground = Application.Current.Resources["PhoneForegroundBrush"] as Brush;
                        nextLyricsText.Foreground = new SolidColorBrush(Colors.Cyan);
                        currentLyricsAnimation.From = 0.4;
                        currentLyricsAnimation.To = 1.0;
                        nextLyricsAnimation.From = 0.6;
                        nextLyricsAnimation.To = 1.0;
                        if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
                        {
                            MarqueeNextLyrics();
                        }
                    }
                    // The fades and marquees start only while playing, and the text still updates
                    // when paused.
                    if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
                    {
                        currentLyricsStoryBoard.Begin();
                        nextLyricsStoryBoard.Begin();
                    }
                }
            }
            catch
            {
                // Any failure while refreshing drops the lyrics completely, and they come back
                // only through GetLyrics.
                ResetLyrics();
            }
        }

        /// <summary>
        /// Nulling _lyrics stops ShowLyrics until new lyrics arrive, and -1 forces a redraw when
        /// they do.
        /// </summary>
        private void ResetLyrics()
        {
            _lyrics = null;
            _lyricsIndex = -1;
            currentLyricsText.Text = "";
            nextLyricsText.Text = "";
        }
        #endregion Lyrics & Play Time

        /// <summary>
        /// An invalid current song stops the timer and clears time, lyrics and tile without
        /// touching the player. Otherwise lyrics are requested first, then a new track is built
        /// from the song's link, names and large picture with only skip-next and pause enabled, and
        /// TryPlay starts it.
        /// </summary>
        private void Play()
        {
            if (_fm.IsInvalid(_fm.CurrentSong))
            {
                _timer.Stop();
                ResetPlayTime();
                ResetLyrics();
                ResetTile();
                return;
            }
            GetLyrics();
            ShowPlayTime();

            // The track title is the song name; UpdateSongInfo later compares the player's title
            // to FM's current song to detect a mismatch.
            BackgroundAudioPlayer.Instance.Track = new AudioTrack(new Uri(_fm.CurrentSong.showLink, UriKind.RelativeOrAbsolute), _fm.CurrentSong.songName, _fm.CurrentSong.artistName, _fm.CurrentSong.albumName, new Uri(_fm.CurrentSong.songPicBig, UriKind.RelativeOrAbsolute), "", EnabledPlayerControls.SkipNext | EnabledPlayerControls.Pause);
            TryPlay();
        }

        /// <summary>
        /// Lyrics reload only when none are loaded or the loaded Title differs from the song name,
        /// compared case-insensitively; otherwise the existing lyrics are just redrawn. On the
        /// offline channel the cache file is tried first, and FM is asked only if that finds
        /// nothing; FM's answer comes back through OnGetLyricsCompleted.
        /// </summary>
        private void GetLyrics()
        {
            if (!(bool)_appSettings["EnableLyrics"] || _fm.CurrentSong == null)
            {
                ResetLyrics();
                return;
            }
            // If either the lyrics title or the song name is empty, the loaded lyrics are kept and
            // redrawn.
            if ((_lyrics != null && !string.IsNullOrEmpty(_lyrics.Title) && !string.IsNullOrEmpty(_fm.CurrentSong.songName) && _lyrics.Title.ToLower() != _fm.CurrentSong.songName.ToLower()) || _lyrics == null)
            {
                // Cleared first so that `_lyrics == null` after GetCachedLyrics shows whether the
                // cache hit.
                _lyrics = null;
                if (_fm.IsOfflineChannel(_fm.ChannelId))
                {
                    GetCachedLyrics();
                }
                if (_lyrics == null)
                {
                    _fm.GetLyrics();
                }
            }
            else
            {
                ShowLyrics();
            }
        }

        /// <summary>
        /// Reads the song's cached .lrc file line by line, ending each line with CRLF, and hands a
        /// non-empty result to OnGetLyricsCompleted synchronously, which sets _lyrics. A missing or
        /// empty file leaves _lyrics null for GetLyrics to detect.
        /// </summary>
        private void GetCachedLyrics()
        {
            string lrc = string.Empty;
            using (IsolatedStorageFile fs = IsolatedStorageFile.GetUserStoreForApplication())
            {
                string filePath = "Cached/Lyrics/" + _fm.CurrentSong.songId + ".lrc";
                if (fs.FileExists(filePath))
                {
                    using (Stream stream = fs.OpenFile(filePath, FileMode.Open))
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            // Peek returns -1 at end of stream, which ends the loop.
                            while (streamReader.Peek() > 0)
                            {
                                lrc += streamReader.ReadLine() + "\r\n";
                            }
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(lrc))
            {
                OnGetLyricsCompleted(new Lyrics(lrc));
            }
        }

        /// <summary>
        /// Reloads FM from isolated storage, then refreshes channel list, lyrics, song display,
        /// tile and hub. During the first launch the channel fetch is left to
        /// PhoneApplicationPage_Loaded, which does it itself.
        /// </summary>
        private void UpdatePlayInfo(bool fromPageLoaded = false)
        {
            IsoStorageHelper.Restore(ref _fm);
            if (!_firstLaunch)
            {
                GetChannelList();
            }
            GetLyrics();
            UpdateSongInfo(fromPageLoaded);
            UpdateTile();
            UpdateMusicVideosHubPlayingTile();
        }

        /// <summary>
        /// With no song, the text and images are cleared. If the player's track title differs from
        /// FM's current song, the page skips ahead and shows nothing for the mismatched pair. A
        /// first showing animates in; a resumed one grays back in, except when the call comes from
        /// a page load. Art whose path contains "Shared/Media" is read from isolated storage; other
        /// art is downloaded.
        /// </summary>
        private void UpdateSongInfo(bool fromPageLoaded = false)
        {
            if (_fm.CurrentSong == null)
            {
                songInfo.Text = "";
                albumInfo.Text = "";
                albumImage.Source = null;
                albumImageShadow.Source = null;
                return;
            }
            if (BackgroundAudioPlayer.Instance.Track != null && _fm.CurrentSong.songName.ToLower() != BackgroundAudioPlayer.Instance.Track.Title.ToLower())
            {
                SkipNext();
                return;
            }
            songInfo.Text = _fm.CurrentSong.artistName + " - " + _fm.CurrentSong.songName;
            albumInfo.Text = "<" + _fm.CurrentSong.albumName + ">";
            if (!_isResumed)
            {
                ShowPlayInfo();
            }
            else
            {
                if (!fromPageLoaded)
                {
                    GrayInPlayInfo();
                }
            }
            if (!string.IsNullOrEmpty(_fm.CurrentSong.songPicRadio))
            {
                BitmapImage bitmap = new BitmapImage();
                // Both handlers hide the progress bar; on the download path they are called by
                // hand after SetSource, not raised by the bitmap.
                bitmap.ImageOpened += AlbumImageOpened;
                bitmap.ImageFailed += AlbumImageFailed;
                // BackgroundCreation decodes the image off the UI thread.
                bitmap.CreateOptions = BitmapCreateOptions.BackgroundCreation;
                // The same bitmap feeds the album image and its shadow, so one load updates both.
                albumImage.Source = bitmap;
                albumImageShadow.Source = bitmap;
                if (_fm.CurrentSong.songPicRadio.Contains("Shared/Media"))
                {
                    using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (isolatedStorageFile.FileExists(_fm.CurrentSong.songPicRadio))
                        {
                            IsProgressBarVisible = true;
                            using (IsolatedStorageFileStream isolatedStorageFileStream = isolatedStorageFile.OpenFile(_fm.CurrentSong.songPicRadio, FileMode.Open, FileAccess.Read))
                            {
                                bitmap.SetSource(isolatedStorageFileStream);
                            }
                        }
                        else
                        {
                            // A local art path whose file is gone makes the page skip to the next
                            // track.
                            SkipNext();
                        }
                    }
                }
                else
                {
                    IsProgressBarVisible = true;
                    Uri songPicUri = new Uri(_fm.CurrentSong.songPicRadio, UriKind.Absolute);
                    WebClient webClient = new WebClient();
                    // Each image request in this page carries this Referer header.
                    webClient.Headers[HttpRequestHeader.Referer] = "http://www.baidu.com";
                    webClient.OpenReadCompleted += (s, e) =>
                    {
                        try
                        {
                            bitmap.SetSource(e.Result);
                            // Called directly with null arguments; AlbumImageOpened does not read
                            // them.
                            AlbumImageOpened(this, null);
                        }
                        catch
                        {
                            // Reading e.Result throws when the download failed or was cancelled,
                            // which lands here.
                            AlbumImageFailed(this, null);
                        }
                    };
                    webClient.OpenReadAsync(songPicUri);
                }
            }
        }

        /// <summary>
        /// Used when the page reappears while the player already has a track. Marking resumed stops
        /// UpdateSongInfo from sliding the info in, fromPageLoaded=true skips the gray-in, and
        /// ResetAlbumImage snaps the art into place.
        /// </summary>
        private void ResumeShowPlayInfo()
        {
            IsProgressBarVisible = false;
            _isResumed = true;
            UpdatePlayInfo(true);
            ResetAlbumImage();
        }

        /// <summary>
        /// An artist channel shows the artist label and name. Otherwise the channel name is shown,
        /// and while CurrentChannel is null the label keeps its previous text.
        /// </summary>
        private void UpdateChannelInfo()
        {
            if (_fm.IsArtistChannel(_fm.ChannelId))
            {
                channelInfo.Content = AppResources.ArtistChannel + " MHz - " + _fm.ArtistName;
            }
            else
            {
                if (_fm.CurrentChannel != null)
                {
                    channelInfo.Content = _fm.CurrentChannel.channelName + " MHz";
                }
            }
        }

        /// <summary>
        /// Falls back to the default tile when tiles are disabled or there is no small picture. A
        /// local path is mapped into Shared/ShellContent, the folder local tile images are loaded
        /// from: "Shared/Media/x.jpg" becomes "isostore:/Shared/ShellContent/x.jpg". Replace
        /// changes every "Media" in the path.
        /// </summary>
        private void UpdateTile()
        {
            if (!_fm.EnableTile || _fm.CurrentSong == null || string.IsNullOrEmpty(_fm.CurrentSong.songPicSmall))
            {
                ResetTile();
                return;
            }

            string imagePath = _fm.CurrentSong.songPicSmall;
            if (imagePath.Contains("Shared/Media"))
            {
                imagePath = "isostore:/" + imagePath.Replace("Media", "ShellContent");
            }

            // The first active tile is the application's primary tile, which always exists.
            ShellTile appTile = ShellTile.ActiveTiles.First();

            StandardTileData tileData = new StandardTileData
            {
                BackgroundImage = new Uri(imagePath, UriKind.Absolute),
                Count = 0,

                BackTitle = _fm.CurrentSong.artistName,
                BackBackgroundImage = new Uri("", UriKind.Relative),
                BackContent = _fm.CurrentSong.songName + "/" + _fm.CurrentSong.albumName
            };
            // Count 0 hides the badge, and the back of the tile shows artist, song and album.
            appTile.Update(tileData);
        }

        /// <summary>
        /// Puts back the packaged background image and empties the back of the tile, used when
        /// playback ends or has no valid song.
        /// </summary>
        private void ResetTile()
        {
            ShellTile appTile = ShellTile.ActiveTiles.First();

            StandardTileData tileData = new StandardTileData
            {
                BackgroundImage = new Uri("appdata:background.png"),
                Count = 0,

                BackTitle = "",
                BackBackgroundImage = new Uri("", UriKind.Relative),
                BackContent = ""
            };
            appTile.Update(tileData);
        }

        /// <summary>
        /// Sets the hub's now-playing entry from the song art. A local file is used directly, and a
        /// web image is requested asynchronously. Missing local files and any exception are
        /// ignored, so hub problems never reach playback.
        /// </summary>
        private void UpdateMusicVideosHubPlayingTile()
        {
            if (!_fm.EnableHub || _fm.CurrentSong == null || string.IsNullOrEmpty(_fm.CurrentSong.songPicRadio))
            {
                return;
            }
            try
            {
                if (_fm.CurrentSong.songPicRadio.Contains("Shared/Media"))
                {
                    using (IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (isolatedStorageFile.FileExists(_fm.CurrentSong.songPicRadio))
                        {
                            using (IsolatedStorageFileStream isolatedStorageFileStream = isolatedStorageFile.OpenFile(_fm.CurrentSong.songPicRadio, FileMode.Open, FileAccess.Read))
                            {
                                UpdateMediaHistoryItem(isolatedStorageFileStream);
                            }
                        }
                    }
                }
                else
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(_fm.CurrentSong.songPicRadio, UriKind.Absolute));
                    httpWebRequest.Headers[HttpRequestHeader.Referer] = "http://www.baidu.com";
                    httpWebRequest.BeginGetResponse(UpdateMusicVideosHubPlayingTileCallback, httpWebRequest);
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Runs on a network thread: it ends the request there, then moves the hub update onto the
        /// UI dispatcher. Failures at either stage are swallowed.
        /// </summary>
        private void UpdateMusicVideosHubPlayingTileCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.EndGetResponse(asynchronousResult);
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    try
                    {
                        // Buffered first: the response stream cannot seek, and UpdateMediaHistoryItem rewinds it.
                        using (Stream stream = new MemoryStream())
                        {
                            httpWebResponse.GetResponseStream().CopyTo(stream);
                            UpdateMediaHistoryItem(stream);
                        }
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The stream is rewound before each of the two hub writes so each starts at the first
        /// byte, which is why it must be seekable.
        /// </summary>
        private void UpdateMediaHistoryItem(Stream stream)
        {
            MediaHistoryItem mediaHistoryItem = new MediaHistoryItem();
            stream.Seek(0L, SeekOrigin.Begin);
            mediaHistoryItem.ImageStream = stream;
            mediaHistoryItem.Source = "";
            mediaHistoryItem.Title = _fm.CurrentSong.songName;
            MediaHistory.Instance.NowPlaying = mediaHistoryItem;
            stream.Seek(0L, SeekOrigin.Begin);
            MediaHistory.Instance.WriteRecentPlay(mediaHistoryItem);
        }

        /// <summary>
        /// Writes a one-time "acquired" hub entry using the packaged background image and the app
        /// name; PhoneApplicationPage_Loaded calls it only on first launch.
        /// </summary>
        private void UpdateMusicVideosHubNewTile()
        {
            if (!_fm.EnableHub)
            {
                return;
            }
            try
            {
                MediaHistoryItem mediaHistoryItem = new MediaHistoryItem();
                mediaHistoryItem.ImageStream = Application.GetResourceStream(new Uri("background.png", UriKind.Relative)).Stream;
                mediaHistoryItem.Source = "";
                mediaHistoryItem.Title = App.Name;
                MediaHistory.Instance.WriteAcquiredItem(mediaHistoryItem);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only asks the player to skip; page state is cleared and info hidden at once, and the
        /// next song's info arrives later through PlayStateChanged → Playing → UpdatePlayInfo.
        /// </summary>
        private void SkipNext()
        {
            BackgroundAudioPlayer.Instance.SkipNext();
            _timer.Stop();
            ResetPlayTime();
            ResetLyrics();
            SlideOutAlbumImage();
            HidePlayInfo();
        }

        /// <summary>
        /// FM records the ban before the skip, so the banned song is the one still current.
        /// </summary>
        private void BanNext()
        {
            _fm.BanSong();
            SkipNext();
        }

        private void Share()
        {
            if (_fm.CurrentSong == null)
            {
                return;
            }
            new ShareLinkTask
            {
                LinkUri = new Uri(string.Format("http://music.baidu.com/album/{0}", _fm.CurrentSong.albumId), UriKind.Absolute),
                Title = string.Format("{0}{1} <{2}>", AppResources.ShareLinkTitle, _fm.CurrentSong.artistName, _fm.CurrentSong.albumName),
                Message = string.Format("{0} \"{1} - {2}\" ({3} {4})", AppResources.ShareLinkMessage, _fm.CurrentSong.artistName, _fm.CurrentSong.songName, AppResources.From, App.Name)
            }.Show();
        }

        /// <summary>
        /// Called again from PhoneApplicationPage_Loaded after SetLanguage, so a language changed
        /// in settings shows up when the page returns.
        /// </summary>
        private void UpdateButtons()
        {
            ShareWeiboButton.Text = AppResources.Weibo;
            DownloadButton.Text = AppResources.Download;
            NextButton.Text = AppResources.Next;
        }

        private void UpdateMenuItems()
        {
            SettingsMenuItem.Text = AppResources.Settings;
            CacheMenuItem.Text = AppResources.Cache;
            DonateMenuItem.Text = AppResources.Donate;
            AboutMenuItem.Text = AppResources.About;
            ShareContextMenuItem.Header = AppResources.Share;
            ShareWeiboContextMenuItem.Header = AppResources.ShareWeibo;
            SaveImageContextMenuItem.Header = AppResources.SaveImage;
        }

        /// <summary>
        /// Setting the player volume can throw in some player states, and the failure is ignored;
        /// the next call retries.
        /// </summary>
        private void SetPlayerVolume()
        {
            try
            {
                BackgroundAudioPlayer.Instance.Volume = _fm.Volume;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches when there are no channels, or when only one is known and WiFi is up. The result
        /// comes back through OnGetChannelsCompleted.
        /// </summary>
        private void GetChannelList()
        {
            if (_fm.PublicChannelList == null || _fm.PublicChannelList.Count == 0 || (_fm.PublicChannelList.Count == 1 && AppHelper.IsWiFiAvailable()))
            {
                _fm.GetPublicChannelList();
            }
        }

        private void OnGetChannelsCompleted()
        {
            UpdateChannelInfo();
        }

        private void OnGetChannelsError()
        {
        }

        /// <summary>
        /// The new list is persisted before Play reads FM's current song from it.
        /// </summary>
        private void OnNewListCompleted(object sender, ReceivedEventArgs e)
        {
            IsProgressBarVisible = false;
            IsoStorageHelper.Save(_fm);
            Play();
        }

        private void OnNewListError(object sender, Baidu.API.ErrorEventArgs e)
        {
        }

        /// <summary>
        /// Reached from FM's lyrics event and directly from GetCachedLyrics.
        /// </summary>
        private void OnGetLyricsCompleted(Lyrics lyrics)
        {
            _lyrics = lyrics;
            ShowLyrics();
        }

        /// <summary>
        /// Maps player states to page state. Playing refreshes info and starts the timer; Paused
        /// and Stopped gray the info out; Unknown is treated as a track loading; Shutdown and Error
        /// drop the current song entirely.
        /// </summary>
        private void Instance_PlayStateChanged(object sender, EventArgs e)
        {
            switch (BackgroundAudioPlayer.Instance.PlayerState)
            {
                case PlayState.Playing:
                    SetPlayerVolume();
                    // Coming back from Stopped, both flags are cleared so the new track's info
                    // slides in as new and does not just fade back.
                    if (_isStopped)
                    {
                        _isResumed = false;
                        _isStopped = false;
                    }
                    UpdatePlayInfo();
                    _timer.Start();
                    // Loading has finished, which unblocks Paused handling and Weibo sharing.
                    _isBusy = false;
                    break;
                case PlayState.Paused:
                    // Paused while loading is ignored so the screen does not gray out between
                    // tracks.
                    if (_isBusy)
                    {
                        return;
                    }
                    IsProgressBarVisible = false;

                    _timer.Stop();
                    _isResumed = true;
                    _isStopped = false;
                    GrayOutPlayInfo();
                    break;
                case PlayState.Stopped:
                    IsProgressBarVisible = false;
                    _timer.Stop();
                    _isResumed = true;
                    _isStopped = true;
                    GrayOutPlayInfo();
                    break;
                // A track is loading: the spinner shows and everything is hidden, and _isBusy
                // stays set until Playing arrives.
                case PlayState.Unknown:
                    IsProgressBarVisible = true;

                    _isResumed = false;
                    _isStopped = false;
                    _isBusy = true;

                    _timer.Stop();
                    ResetPlayTime();
                    ResetLyrics();
                    HidePlayInfo();
                    SlideOutAlbumImage();
                    break;
                case PlayState.Shutdown:
                case PlayState.Error:
                    IsProgressBarVisible = false;
                    _timer.Stop();
                    ResetPlayTime();
                    ResetLyrics();
                    ResetTile();
                    // Dropping the current song means the next UpdateSongInfo or Play sees no
                    // valid song.
                    _fm.CurrentSong = null;
                    _isResumed = false;
                    _isStopped = false;
                    break;
            }
        }

        /// <summary>
        /// On the first load after a fresh start the art slides in and _isResumed is set, so later
        /// image loads for a resumed screen just appear in place.
        /// </summary>
        private void AlbumImageOpened(object sender, RoutedEventArgs e)
        {
            IsProgressBarVisible = false;
            albumImage.Visibility = Visibility.Visible;
            albumImageShadow.Visibility = Visibility.Visible;
            AdjustAlbumPosition();
            if (!_isResumed)
            {
                SlideInAlbumImage();
                _isResumed = true;
            }
        }

        private void AlbumImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            IsProgressBarVisible = false;
        }

        /// <summary>
        /// Saves the downloaded art to Saved Pictures as "album_artist.jpg". If a picture with that
        /// name already exists the user is told and nothing is saved. A failed download also lands
        /// in the catch, because e.Result throws.
        /// </summary>
        private void OnSaveAlbumImage(object sender, OpenReadCompletedEventArgs e)
        {
            IsProgressBarVisible = false;
            try
            {
                MediaLibrary mediaLibrary = new MediaLibrary();
                string imageName = _fm.CurrentSong.albumName + "_" + _fm.CurrentSong.artistName + ".jpg";
                foreach (Picture picture in mediaLibrary.SavedPictures)
                {
                    if (picture.Name == imageName)
                    {
                        MessageBox.Show("\"" + imageName + "\"" + AppResources.AlreadySavedMessage, App.Name, MessageBoxButton.OK);
                        return;
                    }
                }
                Picture savedPicture = mediaLibrary.SavePicture(imageName, e.Result);
                MessageBox.Show(AppResources.SucceedToSaveImageMessage + "\"" + savedPicture.Name + "\" " + AppResources.To + " " + savedPicture.Album.Name + AppResources.Period, App.Name, MessageBoxButton.OK);
            }
            catch
            {
                MessageBox.Show(AppResources.FailedToSaveImageMessage, App.Name, MessageBoxButton.OK);
            }
        }

        private void SlideInStoryBoard_Completed(object sender, EventArgs e)
        {
            AdjustAlbumPosition();
            fadeInShadowStoryBoard.Begin();
        }

        /// <summary>
        /// Clears any drag offset and places the shadow under the image: TranslateY = Height − 1.5
        /// × (MaxHeight − ActualHeight). For example Height 300, MaxHeight 100 and ActualHeight 80
        /// give 300 − 30 = 270. A shadow with zero height is collapsed. The image copies the page's
        /// own Visibility.
        /// </summary>
        private void AdjustAlbumPosition()
        {
            albumTransform.TranslateX = 0;
            albumShadowTransform.TranslateY = albumImage.Height - 1.5 * (albumImageShadow.MaxHeight - albumImageShadow.ActualHeight);
            albumImage.Visibility = this.Visibility;
            if (albumImageShadow.ActualHeight == 0)
            {
                albumImageShadow.Visibility = Visibility.Collapsed;
            }
            else
            {
                albumImageShadow.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Local art is shared straight from its path; web art is downloaded first and handed over
        /// through OnShareWeibo as a file.
        /// </summary>
        private void ShareWeibo()
        {
            if (_fm.CurrentSong == null || string.IsNullOrEmpty(_fm.CurrentSong.songPicRadio))
            {
                return;
            }
            if (_fm.CurrentSong.songPicRadio.Contains("Shared/Media"))
            {
                RealShareWeibo(_fm.CurrentSong.songPicRadio);
                return;
            }
            IsProgressBarVisible = true;
            WebClient webClient = new WebClient();
            webClient.Headers[HttpRequestHeader.Referer] = "http://www.baidu.com";
            webClient.OpenReadCompleted += OnShareWeibo;
            webClient.OpenReadAsync(new Uri(_fm.CurrentSong.songPicRadio, UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Writes the image to a fixed transfer file and shares that path. The old file is deleted
        /// first because OpenOrCreate would otherwise leave trailing bytes from a longer earlier
        /// image.
        /// </summary>
        private void OnShareWeibo(object sender, OpenReadCompletedEventArgs e)
        {
            IsProgressBarVisible = false;
            if (e.Error != null || e.Cancelled)
            {
                MessageBox.Show(AppResources.FailedToShareWeibo);
                return;
            }
            string filePath = "/Shared/Transfers/weibo.jpg";
            using (IsolatedStorageFile fs = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (fs.FileExists(filePath))
                {
                    fs.DeleteFile(filePath);
                }
                using (IsolatedStorageFileStream imageFile = new IsolatedStorageFileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, fs))
                {
                    e.Result.CopyTo(imageFile);
                }
            }
            RealShareWeibo(filePath);
        }

        /// <summary>
        /// The message carries artist, song, album, the channel label shown on screen and the album
        /// page link; the token comes from settings as stored by VerifyBack.
        /// </summary>
        private void RealShareWeibo(string picPath)
        {
            SdkShare share = new SdkShare
            {
                AccessToken = _appSettings["WeiboAccessToken"] as string,
                PicturePath = picPath,
                Message = string.Format("{0} \"{1} - {2}\" <{3}> ({4} #{5}# - {6}) http://music.baidu.com/album/{7}", AppResources.ShareLinkMessage, _fm.CurrentSong.artistName, _fm.CurrentSong.songName, _fm.CurrentSong.albumName, AppResources.From, App.Name, channelInfo.Content, _fm.CurrentSong.albumId)
            };

            share.Completed = ShareWeiboCompleted;
            share.Show();
        }

        void ShareWeiboCompleted(object sender, SendCompletedEventArgs e)
        {
            if (e.IsSendSuccess)
            {
                MessageBox.Show(AppResources.SucceedToShareWeibo);
            }
            else
            {
                MessageBox.Show(AppResources.FailedToShareWeibo);
            }
        }

        /// <summary>
        /// Runs when the authentication page finishes. On success the token is saved along with its
        /// expiry, computed as now plus the returned seconds (for example "7200" means two hours
        /// from now); a null expiry stores MinValue so the next share authenticates again. It then
        /// leaves the auth page and retries the share. Other error codes do nothing.
        /// </summary>
        private void VerifyBack(bool isSucess, SdkAuthError errCode, SdkAuth2Res response)
        {
            if (errCode.errCode == SdkErrCode.SUCCESS)              // 授权成功
            {
                if (response != null)
                {
                    if (response.accesssToken == null)
                    {
                        _appSettings["WeiboAccessToken"] = "";
                    }
                    else
                    {
                        _appSettings["WeiboAccessToken"] = response.accesssToken;
                    }

                    if (response.expriesIn == null)
                    {
                        _appSettings["WeiboExpireIn"] = JSonHelper.ToString(DateTime.MinValue);
                    }
                    else
                    {
                        _appSettings["WeiboExpireIn"] = JSonHelper.ToString(DateTime.Now.AddSeconds(int.Parse(response.expriesIn)));
                    }
                    _appSettings.Save();
                }
                // Dispatched because the callback comes from the SDK page, and navigation and
                // sharing must happen on the UI thread after it returns.
                Dispatcher.BeginInvoke(() =>
                {
                    if (NavigationService.CanGoBack)
                    {
                        NavigationService.GoBack();
                    }
                    ShareWeibo();
                });
            }
        }
        /// <summary>
        /// Cancelling the browser only leaves the auth page, and no share is attempted.
        /// </summary>
        private void CancleShareWeiboEvent(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            });
        }

        private void ApplicationBarIconNextButton_Click(object sender, EventArgs e)
        {
            SkipNext();
        }

        private void ApplicationBarIconShareWeiboButton_Click(object sender, EventArgs e)
        {
            // Reuses the context-menu handler; the null event args are not read there.
            ShareWeiboContextMenuItem_Click(sender, null);
        }

        private void ApplicationBarIconDownloadButton_Click(object sender, EventArgs e)
        {
            // Caching is offered only for songs played from online channels.
            if (_fm.CurrentSong != null && !_fm.IsOfflineChannel(_fm.ChannelId))
            {
                CacheHelper.CacheSong(_fm.CurrentSong);
            }
        }

        private void ApplicationBarSettingsMenuItem_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
        }

        private void ApplicationBarCacheMenuItem_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/CachePage.xaml", UriKind.Relative));
        }

        private void ApplicationBarDonateMenuItem_Click(object sender, EventArgs e)
        {
            new WebBrowserTask
            {
                Uri = new Uri("https://me.alipay.com/pelritor")
            }.Show();
        }

        private void ApplicationBarAboutMenuItem_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/AboutPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Requires an album name because it is part of the saved file name; the image itself comes
        /// from the song's radio picture.
        /// </summary>
        private void SaveAlbumImageContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_fm.CurrentSong == null || string.IsNullOrEmpty(_fm.CurrentSong.albumName))
            {
                return;
            }
            IsProgressBarVisible = true;
            WebClient webClient = new WebClient();
            webClient.Headers[HttpRequestHeader.Referer] = "http://www.baidu.com";
            webClient.OpenReadCompleted += OnSaveAlbumImage;
            webClient.OpenReadAsync(new Uri(_fm.CurrentSong.songPicRadio, UriKind.RelativeOrAbsolute));
        }

        private void ShareContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Share();
        }

        /// <summary>
        /// Refused with no song or while a track loads. A missing or expired token hooks the SDK's
        /// completion and cancel callbacks, then navigates to its auth page; VerifyBack resumes the
        /// share after success.
        /// </summary>
        private void ShareWeiboContextMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_fm.CurrentSong == null || _isBusy)
            {
                return;
            }
            if(string.IsNullOrEmpty(_appSettings["WeiboAccessToken"] as string) || JSonHelper.Parse<DateTime>(_appSettings["WeiboExpireIn"] as string) <= DateTime.Now) 
            {
                WeiboSdk.PageViews.AuthenticationView.OAuth2VerifyCompleted = VerifyBack;
                WeiboSdk.PageViews.AuthenticationView.OBrowserCancelled = CancleShareWeiboEvent;
                Deployment.Current.Dispatcher.BeginInvoke(() => 
                {
                    NavigationService.Navigate(new Uri("/WeiboSdk;component/PageViews/AuthenticationView.xaml", UriKind.Relative));
                });
                return;
            }
            ShareWeibo();
        }

        private void ChannelInfo_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/ChannelsPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// The back press is cancelled by default. With PlayOnExit it is allowed and music keeps
        /// playing. Otherwise the user confirms: OK turns off sleep mode if its time has passed,
        /// closes the player, resets the tile and allows exit, while Cancel keeps the page open.
        /// Transfer requests are cleaned in every case.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            e.Cancel = true;
            if ((bool)_appSettings["PlayOnExit"])
            {
                e.Cancel = false;
            }
            else
            {
                if (MessageBoxResult.OK == MessageBox.Show(AppResources.ExitMessage + App.Name + AppResources.QuestionMark, App.Name, MessageBoxButton.OKCancel))
                {
                    if (_fm.IsSleepMode)
                    {
                        if (_fm.SleepTime <= DateTime.Now)
                        {
                            _appSettings["SleepMode"] = false;
                            _appSettings.Save();
                        }
                    }
                    BackgroundAudioPlayer.Instance.Close();
                    ResetTile();
                    e.Cancel = false;
                }
            }
            CacheHelper.CleanTransferRequests();
            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Launch flags are reset on every arrival. A new navigation carrying the history key
        /// defers its work to PhoneApplicationPage_Loaded. A back navigation started outside the
        /// app resyncs with the player right away.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            _historyItemLaunch = false;
            _isResumed = false;
            if (this.NavigationContext.QueryString.ContainsKey(_keyString) && e.NavigationMode == NavigationMode.New)
            {
                _startWithString = this.NavigationContext.QueryString[_keyString];
                _historyItemLaunch = true;
            }
            else
            {
                if (!e.IsNavigationInitiator && e.NavigationMode == NavigationMode.Back)
                {
                    _isStopped = BackgroundAudioPlayer.Instance.PlayerState == PlayState.Stopped;
                    ResumeShowPlayInfo();
                }
            }
            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Language is set before the button and menu texts so they use the chosen culture. A
        /// history launch restarts playback on the stored channel; otherwise the page matches
        /// whatever state the background player is already in.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            SetLanguage();
            UpdateButtons();
            UpdateMenuItems();
            if (_firstLaunch)
            {
                UpdateMusicVideosHubNewTile();
                CheckOfflineChannel();
                GetChannelList();
                SetPlayerVolume();
            }
            if (_historyItemLaunch)
            {
                _historyItemLaunch = false;
                _startWithString = this.NavigationContext.QueryString[_keyString];

                BackgroundAudioPlayer.Instance.Close();
                // For example "AgBg5" splits into ["A", "B", "5"], so channel 5 is chosen.
                string[] historyParts = _startWithString.Split('g');
                int channelId = int.Parse(historyParts[2]);

                IsProgressBarVisible = true;
                _fm.ChannelId = channelId;
                // The new list arrives through OnNewListCompleted, which persists it and calls
                // Play.
                _fm.NewList(8);
            }
            else
            {
                switch (BackgroundAudioPlayer.Instance.PlayerState)
                {
                    // Already playing: info is restored at full opacity and the marquees and timer
                    // start again.
                    case PlayState.Playing:
                        _isStopped = false;
                        ResumeShowPlayInfo();
                        ResetPlayInfo();
                        MarqueeSongInfo();
                        MarqueeAlbumInfo();
                        _timer.Start();
                        break;
                    case PlayState.Paused:
                        _isStopped = false;
                        ResumeShowPlayInfo();
                        GrayPlayInfo();
                        _timer.Stop();
                        break;
                    case PlayState.Stopped:
                        _isStopped = true;
                        ResumeShowPlayInfo();
                        GrayPlayInfo();
                        _timer.Stop();
                        break;
                    // No track in the player: only on first launch is a fresh list requested, and
                    // the cache list and folders are prepared.
                    default:
                        if (_firstLaunch)
                        {
                            _isResumed = false;
                            _isStopped = false;
                            IsProgressBarVisible = true;
                            IsoStorageHelper.Restore(ref this._fm);
                            _fm.NewList(8);
                            RestoreCachedList();
                        }
                        break;
                }
                UpdateChannelInfo();
                ShowPlayTime();
            }
            // Cleared after the first Loaded, so later returns skip the one-time work.
            _firstLaunch = false;
        }

        /// <summary>
        /// A horizontal drag hides the shadow while the art moves; a vertical drag stops any fade
        /// and shows the volume tip.
        /// </summary>
        private void GestureListener_DragStarted(object sender, DragStartedGestureEventArgs e)
        {
            if (!(bool)_appSettings["EnableGestures"])
            {
                return;
            }
            if (e.Direction == Orientation.Horizontal)
            {
                albumImageShadow.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (e.Direction == Orientation.Vertical)
                {
                    fadeoutVolumeTip.Stop();
                    volumeTip.Opacity = 1;
                }
            }
        }
        private void GestureListener_DragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            if (!(bool)_appSettings["EnableGestures"])
            {
                return;
            }
            if (e.Direction == Orientation.Horizontal)
            {
                albumTransform.TranslateX += e.HorizontalChange;
            }
            else
            {
                if (e.Direction == Orientation.Vertical)
                {
                    if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
                    {
                        albumImage.Opacity = 0.7;
                        albumImageShadow.Opacity = 0.2;
                    }
                    // Dragging up gives a negative VerticalChange and raises the volume by the
                    // fraction of the image height moved. With Height 300, a 30 px drag upward
                    // adds 0.1. The result is clamped to 0–1.
                    _fm.Volume = BackgroundAudioPlayer.Instance.Volume - e.VerticalChange / albumImage.Height;
                    if (_fm.Volume > 1)
                    {
                        _fm.Volume = 1;
                    }
                    if (_fm.Volume < 0)
                    {
                        _fm.Volume = 0;
                    }
                    BackgroundAudioPlayer.Instance.Volume = _fm.Volume;
                    // Shown as a truncated percentage, so 0.857 displays 85.
                    volumeTip.Text = ((int)(_fm.Volume * 100)).ToString();
                    volumeTip.Opacity = 1;
                }
            }
        }
        private void GestureListener_DragCompleted(object sender, DragCompletedGestureEventArgs e)
        {
            if (!(bool)_appSettings["EnableGestures"])
            {
                return;
            }
            if (e.Direction == Orientation.Horizontal)
            {
                // A leftward drag past 120 px skips the track; anything shorter snaps the art
                // back.
                if (e.HorizontalChange < -120)
                {
                    SkipNext();
                }
                else
                {
                    albumTransform.TranslateX = 0;
                }
                albumImageShadow.Visibility = Visibility.Visible;
            }
            else
            {
                if (e.Direction == Orientation.Vertical)
                {
                    fadeoutVolumeTip.Begin();
                    if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
                    {
                        grayInStoryBoard.Begin();
                    }
                    // The volume is stored both in FM's saved state and in the Volume setting that
                    // RestoreSettings reads at startup.
                    IsoStorageHelper.Save(this._fm);
                    _appSettings["Volume"] = _fm.Volume;
                    _appSettings.Save();
                }
            }
        }

        private void GestureListener_Flick(object sender, FlickGestureEventArgs e)
        {
            if (!(bool)_appSettings["EnableGestures"])
            {
                return;
            }
            // Only horizontal flicks with an angle strictly between 90 and 270 degrees skip.
            if (e.Direction == Orientation.Horizontal && e.Angle < 270 && e.Angle > 90)
            {
                SkipNext();
            }
        }

        private void GestureListener_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (!(bool)_appSettings["EnableGestures"])
            {
                return;
            }
            // A tap pauses while playing and resumes from Paused or Stopped; other states are
            // ignored.
            if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
            {
                BackgroundAudioPlayer.Instance.Pause();
            }
            else
            {
                if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Paused || BackgroundAudioPlayer.Instance.PlayerState == PlayState.Stopped)
                {
                    TryPlay();
                }
            }
        }

        /// <summary>
        /// Places the context menu at the press point relative to the image and turns off hit
        /// testing on the image while the menu is open; ContextMenu_Closed turns it back on.
        /// </summary>
        private void GestureListener_Hold(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            this.contextMenu.VerticalOffset = e.GetPosition(this.albumImage).Y - this.albumImage.Height;
            this.albumImage.IsHitTestVisible = false;
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            this.albumImage.IsHitTestVisible = true;
        }

        private void AlbumInfo_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (!(bool)_appSettings["EnableGestures"] || string.IsNullOrEmpty(songInfo.Text) || _fm.CurrentSong == null)
            {
                return;
            }
            new WebBrowserTask
            {
                Uri = new Uri(string.Format("http://music.baidu.com/album/{0}", _fm.CurrentSong.albumId), UriKind.Absolute)
            }.Show();
        }

        /// <summary>
        /// Double tap flips EnableLyrics, saves it, loads or clears lyrics to match, and flashes an
        /// On/Off tip.
        /// </summary>
        private void LyricsShowToggle_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (!(bool)_appSettings["EnableGestures"])
            {
                return;
            }
            fadeoutLyricsSwitchTip.Stop();
            lyricsSwitchTip.Opacity = 1;
            _appSettings["EnableLyrics"] = !(bool)_appSettings["EnableLyrics"];
            _appSettings.Save();
            if ((bool)_appSettings["EnableLyrics"])
            {
                GetLyrics();
                lyricsSwitchTip.Text = AppResources.On;
            }
            else
            {
                ResetLyrics();
                lyricsSwitchTip.Text = AppResources.Off;
            }
            fadeoutLyricsSwitchTip.Begin();
        }

        private void Instance_ShakeGesture(object sender, ShakeGestureEventArgs e)
        {
            if (e.ShakeType == ShakeGestures.ShakeType.X)
            {
                // The skip is queued on the page dispatcher, since SkipNext starts storyboards and
                // changes UI elements.
                Dispatcher.BeginInvoke(() =>
                {
                    SkipNext();
                });
            }
        }

        /// <summary>
        /// Scrolls only when the text is wider than the screen, from the right edge until fully off
        /// the left. On a 480-wide screen with 700-wide text it runs From 480 To −700.
        /// </summary>
        private void MarqueeSongInfo()
        {
            marqueeSongInfoStoryBoard.Stop();
            if (Application.Current.Host.Content.ActualWidth < songInfo.ActualWidth)
            {
                marqueeSongInfo.From = Application.Current.Host.Content.ActualWidth;
                marqueeSongInfo.To = -songInfo.ActualWidth;
                marqueeSongInfoStoryBoard.Begin();
            }
        }

        private void MarqueeAlbumInfo()
        {
            marqueeAlbumInfoStoryBoard.Stop();
            if (Application.Current.Host.Content.ActualWidth < albumInfo.ActualWidth)
            {
                marqueeAlbumInfo.From = Application.Current.Host.Content.ActualWidth;
                marqueeAlbumInfo.To = -albumInfo.ActualWidth;
                marqueeAlbumInfoStoryBoard.Begin();
            }
        }

        /// <summary>
        /// Both lyric marquees are stopped because only the highlighted row scrolls; this one
        /// starts at 60 and runs until the text is fully off the left.
        /// </summary>
        private void MarqueeCurrentLyrics()
        {
            marqueeCurrentLyricsStoryBoard.Stop();
            marqueeNextLyricsStoryBoard.Stop();
            if (Application.Current.Host.Content.ActualWidth < currentLyricsText.ActualWidth)
            {
                marqueeCurrentLyrics.From = 60;
                marqueeCurrentLyrics.To = -currentLyricsText.ActualWidth;
                marqueeCurrentLyricsStoryBoard.Begin();
            }
        }

        private void MarqueeNextLyrics()
        {
            marqueeCurrentLyricsStoryBoard.Stop();
            marqueeNextLyricsStoryBoard.Stop();
            if (Application.Current.Host.Content.ActualWidth < nextLyricsText.ActualWidth)
            {
                marqueeNextLyrics.From = 60;
                marqueeNextLyrics.To = -nextLyricsText.ActualWidth;
                marqueeNextLyricsStoryBoard.Begin();
            }
        }

        private void ShowPlayInfo()
        {
            showPlayInfoStoryBoard.Begin();
            MarqueeSongInfo();
            MarqueeAlbumInfo();
        }

        private void HidePlayInfo()
        {
            hidePlayInfoStoryBoard.Begin();
        }

        private void SlideInAlbumImage()
        {
            slideInStoryBoard.Begin();
        }

        private void SlideOutAlbumImage()
        {
            slideOutStoryBoard.Begin();
        }

        /// <summary>
        /// A stopped marquee is restarted, which recomputes its width check; a paused one resumes
        /// where it was.
        /// </summary>
        private void TryResumeAnimation()
        {
            if (marqueeSongInfoStoryBoard.GetCurrentState() == ClockState.Stopped)
            {
                MarqueeSongInfo();
            }
            else
            {
                marqueeSongInfoStoryBoard.Resume();
            }
            if (marqueeAlbumInfoStoryBoard.GetCurrentState() == ClockState.Stopped)
            {
                MarqueeAlbumInfo();
            }
            else
            {
                marqueeAlbumInfoStoryBoard.Resume();
            }
            if (marqueeCurrentLyricsStoryBoard.GetCurrentState() == ClockState.Stopped)
            {
                MarqueeCurrentLyrics();
            }
            else
            {
                marqueeCurrentLyricsStoryBoard.Resume();
            }
            if (marqueeNextLyricsStoryBoard.GetCurrentState() == ClockState.Stopped)
            {
                MarqueeNextLyrics();
            }
            else
            {
                marqueeNextLyricsStoryBoard.Resume();
            }
        }

        /// <summary>
        /// Undoes GrayOutPlayInfo by stopping its storyboard, running the brightening one and
        /// restarting or resuming the marquees.
        /// </summary>
        private void GrayInPlayInfo()
        {
            grayOutStoryBoard.Stop();
            grayInStoryBoard.Begin();
            TryResumeAnimation();
        }

        /// <summary>
        /// Dims the info and freezes all four marquees in place so GrayInPlayInfo can resume them.
        /// </summary>
        private void GrayOutPlayInfo()
        {
            grayInStoryBoard.Stop();
            grayOutStoryBoard.Begin();
            marqueeSongInfoStoryBoard.Pause();
            marqueeAlbumInfoStoryBoard.Pause();
            marqueeCurrentLyricsStoryBoard.Pause();
            marqueeNextLyricsStoryBoard.Pause();
        }

        /// <summary>
        /// Sets the dimmed look at once without animation, used when the page loads with the player
        /// paused or stopped.
        /// </summary>
        private void GrayPlayInfo()
        {
            songInfo.Opacity = 0.5;
            albumInfo.Opacity = 0.5;
            lapsedTimeText.Opacity = 0.5;
            currentLyricsText.Opacity = 0.5;
            nextLyricsText.Opacity = 0.5;
            albumImage.Opacity = 0.5;
            albumImageShadow.Opacity = 0.15;
            playStateImage.Opacity = 0.7;
        }

        /// <summary>
        /// The fully visible counterpart of GrayPlayInfo, with the play-state overlay hidden.
        /// </summary>
        private void ResetPlayInfo()
        {
            songInfo.Opacity = 1;
            albumInfo.Opacity = 1;
            lapsedTimeText.Opacity = 1;
            currentLyricsText.Opacity = 1;
            nextLyricsText.Opacity = 1;
            albumImage.Opacity = 1;
            albumImageShadow.Opacity = 0.3;
            playStateImage.Opacity = 0;
        }

        /// <summary>
        /// Snaps the art and shadow into position and runs the reset storyboard, used when
        /// returning to a track already playing.
        /// </summary>
        private void ResetAlbumImage()
        {
            AdjustAlbumPosition();
            resetStoryBoard.Begin();
        }
    }
}
