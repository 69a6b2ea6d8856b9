/*
 * Shows and edits the app's settings: the constructor restores stored values into toggle switches
 * and pickers once. Most handlers then write their control's value back to
 * IsolatedStorageSettings.ApplicationSettings and save at once. Several also copy the value into
 * the shared App.FM object and persist it through IsoStorageHelper. The _initialized flag is set
 * only after restoring, so picker SelectionChanged events raised while the page fills its controls
 * are ignored. Weibo binding and language changes navigate away and back, with OnNavigatedTo
 * refreshing login state and resetting the Weibo switch when no token was stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Baidu.API;
using BaiduFM.Resources;
using Microsoft.Phone.Controls;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;

using ShakeGestures;

namespace BaiduFM
{
    /// <summary>
    /// 设置画面
    /// </summary>
    public partial class SettingsPage : PhoneApplicationPage
    {
        /// <summary>
        /// 是否初期化完成
        /// </summary>
        private volatile bool _initialized = false;

        /// <summary>
        /// 语言
        /// </summary>
        public class LangInfo
        {
            /// <summary>
            /// 语言ID
            /// </summary>
            public string Language { get; set; }
            /// <summary>
            /// 语言名称
            /// </summary>
            public string Name { get; set; }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public SettingsPage()
        {
			// Must run before anything below, because it creates the named controls
			// (ApplicationTitle, adView, the switches and pickers) that the rest of the
			// constructor touches.
			InitializeComponent();

            // set the language for localizing...
            this.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);
           
            ApplicationTitle.Text = App.Name;

            adView.IsDebugMode = false;

            // A new instance always starts with _initialized false, so this branch runs on every
            // construction; setting the flag only after RestoreSettings keeps the picker
            // SelectionChanged handlers from writing back the values RestoreSettings assigns.
            if (!_initialized)
            {
                RestoreSettings();
                _initialized = true;
            }
        }

        /// <summary>
        /// 画面加载初期化语言资源
        /// </summary>
        private void InitializeLanguage()
        {
            // The order of this list must match the indexes used in the switch below: Auto is 0,
            // en-US 1, zh-CN 2, zh-TW 3.
            List<LangInfo> langlist = new List<LangInfo>();
            langlist.Add(new LangInfo() { Name = "Auto", Language = "Auto" });
            langlist.Add(new LangInfo() { Name = "English", Language = "en-US" });
            langlist.Add(new LangInfo() { Name = "简体中文", Language = "zh-CN" });
            langlist.Add(new LangInfo() { Name = "繁體中文", Language = "zh-TW" });
            this.langListPicker.ItemsSource = langlist;

            // A stored value that is not a string, or not one of the four cases, matches nothing
            // and leaves the picker's selection as it was.
            string language = IsolatedStorageSettings.ApplicationSettings["Language"] as string;
            switch (language)
            {
                case "Auto":
                    langListPicker.SelectedIndex = 0;
                    break;
                case "en-US":
                    langListPicker.SelectedIndex = 1;
                    break;
                case "zh-CN":
                    langListPicker.SelectedIndex = 2;
                    break;
                case "zh-TW":
                    langListPicker.SelectedIndex = 3;
                    break;
            }
        }

        /// <summary>
        /// 画面加载完成更新登录状态
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Runs on every arrival, including a return from LoginPage, so the login button and
            // user name reflect the current login state.
            UpdateUserInfo();
            // Back from a Weibo sign-in that stored no token (cancelled or failed), the binding
            // shows off again.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back
                && string.IsNullOrEmpty(IsolatedStorageSettings.ApplicationSettings["WeiboAccessToken"] as string))
            {
                this.weiboBindingToggleSwitch.IsChecked = false;
                this.weiboBindingToggleSwitch.Content = AppResources.Off;
            }
            // The base implementation is called after the page's own updates.
            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// 从独立存储恢复设置
        /// </summary>
        private void RestoreSettings()
        {
            // Restore takes the reference by ref, so a local copy is passed; the values compared
            // below are read from this local fm.
            FM fm = App.FM;
            IsoStorageHelper.Restore(ref fm);

            // Runs while _initialized is still false, so the SelectedIndex it sets does not
            // trigger a save in LangListPicker_SelectionChanged.
            InitializeLanguage();

            // When the stored SleepMode disagrees with the restored FM state, the settings are
            // brought into line with FM; SleepTime is stored as a JSonHelper string, and
            // SleepMinutes is not touched here.
            if((bool)IsolatedStorageSettings.ApplicationSettings["SleepMode"] != fm.IsSleepMode)
            {
                IsolatedStorageSettings.ApplicationSettings["SleepMode"] = fm.IsSleepMode;
                IsolatedStorageSettings.ApplicationSettings["SleepTime"] = JSonHelper.ToString(fm.SleepTime);
                IsolatedStorageSettings.ApplicationSettings.Save();
            }

            // The stored volume is the player's volume, and the slider shows it multiplied by 10;
            // for example 0.5 shows as 5.
            volumeSlider.Value = (double)(IsolatedStorageSettings.ApplicationSettings["Volume"]) * 10;

            // Each toggle below follows one pattern: IsChecked comes from a stored bool (the cast
            // assumes the key exists and holds a bool), and Content mirrors it as On or Off.
            this.checkWiFiToggleSwitch.IsChecked = (bool)(IsolatedStorageSettings.ApplicationSettings["CheckWiFi"]);
            this.checkWiFiToggleSwitch.Content = (this.checkWiFiToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            this.enableGesturesToggleSwitch.IsChecked = (bool)(IsolatedStorageSettings.ApplicationSettings["EnableGestures"]);
            this.enableGesturesToggleSwitch.Content = (this.enableGesturesToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            this.sleepModeToggleSwitch.IsChecked = (bool)(IsolatedStorageSettings.ApplicationSettings["SleepMode"]);
            this.sleepModeToggleSwitch.Content = (this.sleepModeToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            // The minutes panel is visible only while sleep mode is on;
            // SleepModeToggleSwitch_Click keeps this in step later.
            this.sleepMinutesPanel.Visibility = this.sleepModeToggleSwitch.IsChecked.Value ? Visibility.Visible : Visibility.Collapsed;

            this.sleepMinutesText.Text = IsolatedStorageSettings.ApplicationSettings["SleepMinutes"].ToString();


            this.enableLyricsToggleSwitch.IsChecked = (bool)(IsolatedStorageSettings.ApplicationSettings["EnableLyrics"]);
            this.enableLyricsToggleSwitch.Content = (this.enableLyricsToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            this.enableTileToggleSwitch.IsChecked = (bool)(IsolatedStorageSettings.ApplicationSettings["EnableTile"]);
            this.enableTileToggleSwitch.Content = (this.enableTileToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            this.enableHubToggleSwitch.IsChecked = (bool)(IsolatedStorageSettings.ApplicationSettings["EnableHub"]);
            this.enableHubToggleSwitch.Content = (this.enableHubToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);


            this.enableShakeToggleSwitch.IsChecked = (bool)(IsolatedStorageSettings.ApplicationSettings["EnableShake"]);
            this.enableShakeToggleSwitch.Content = (this.enableShakeToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            this.disableLockScreenToggleSwitch.IsChecked = (bool)(IsolatedStorageSettings.ApplicationSettings["DisableLockScreen"]);
            this.disableLockScreenToggleSwitch.Content = (this.disableLockScreenToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            // The switch shows on only when a non-empty token exists and the stored expiry, parsed
            // from its JSON string, lies after now; an expired token shows off but stays in
            // storage.
            string accessToken = IsolatedStorageSettings.ApplicationSettings["WeiboAccessToken"] as string;
            if (string.IsNullOrEmpty(accessToken)
                || JSonHelper.Parse<DateTime>(IsolatedStorageSettings.ApplicationSettings["WeiboExpireIn"] as string) <= DateTime.Now)
            {
                this.weiboBindingToggleSwitch.IsChecked = false;
            }
            else
            {
                this.weiboBindingToggleSwitch.IsChecked = true;
            }
            this.weiboBindingToggleSwitch.Content = (this.weiboBindingToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            this.playOnExitToggleSwitch.IsChecked = (bool)(IsolatedStorageSettings.ApplicationSettings["PlayOnExit"]);
            this.playOnExitToggleSwitch.Content = (this.playOnExitToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            // Maps the stored count to picker positions 20→0, 50→1, 100→2, 200→3, 500→4; any other
            // value selects index 1, and because _initialized is still false that fallback is not
            // written back.
            switch ((int)(IsolatedStorageSettings.ApplicationSettings["CacheNumber"]))
            {
                case 20:
                    cacheNumberListPicker.SelectedIndex = 0;
                    break;
                case 50:
                    cacheNumberListPicker.SelectedIndex = 1;
                    break;
                case 100:
                    cacheNumberListPicker.SelectedIndex = 2;
                    break;
                case 200:
                    cacheNumberListPicker.SelectedIndex = 3;
                    break;
                case 500:
                    cacheNumberListPicker.SelectedIndex = 4;
                    break;
                default:
                    cacheNumberListPicker.SelectedIndex = 1;
                    break;
            }
        }

        /// <summary>
        /// 更新用户登录
        /// </summary>
        private void UpdateUserInfo()
        {
            // When logged in but App.FM.User is null, the name shows empty rather than throwing.
            if (App.FM.IsLogined)
            {
                this.loginButton.Content = AppResources.Logout;
                this.userNameTextBlock.Text = App.FM.User != null ? App.FM.User.userName : "";
            }
            else
            {
                this.loginButton.Content = AppResources.Login;
                this.userNameTextBlock.Text = "";
            }
        }

        /// <summary>
        /// 登录按钮点击事件
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Logging in happens on LoginPage; OnNavigatedTo refreshes the button when the user
            // comes back.
            if (!App.FM.IsLogined)
            {
                NavigationService.Navigate(new Uri("/LoginPage.xaml", UriKind.Relative));
            }
            else
            {
                // After logout the UI is refreshed first, then both the serialized User and the
                // whole FM state are persisted so a restart sees the logged-out state.
                App.FM.Logout();
                UpdateUserInfo();

                IsolatedStorageSettings.ApplicationSettings["User"] = JSonHelper.ToString(App.FM.User);
                IsolatedStorageSettings.ApplicationSettings.Save();
                IsoStorageHelper.Save(App.FM);

                // 如果是红心歌曲或私人电台则重新选频道
                if (App.FM.IsPrivateChannel(App.FM.ChannelId))
                {
                    App.FM.ChannelId = 1;
                    App.FM.NewList(8);
                }
                // 否则切歌
                else
                {
                    BackgroundAudioPlayer.Instance.SkipNext();
                }
            }
        }

        /// <summary>
        /// WiFi检查按钮点击事件
        /// </summary>
        private void CheckWiFiToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            // The handlers below share one order: refresh the On/Off label from IsChecked, then
            // store and save the bool under the matching key.
            this.checkWiFiToggleSwitch.Content = (this.checkWiFiToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            IsolatedStorageSettings.ApplicationSettings["CheckWiFi"] = this.checkWiFiToggleSwitch.IsChecked.Value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// 启用手势按钮点击事件
        /// </summary>
        private void EnableGesturesToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            this.enableGesturesToggleSwitch.Content = (this.enableGesturesToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            IsolatedStorageSettings.ApplicationSettings["EnableGestures"] = this.enableGesturesToggleSwitch.IsChecked.Value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// 摇动手机按钮点击事件
        /// </summary>
        private void EnabelShakeToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            this.enableShakeToggleSwitch.Content = (this.enableShakeToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);
            // Besides being stored, the shake detector is switched on or off immediately through
            // the shared helper instance.
            ShakeGesturesHelper.Instance.Active = this.enableShakeToggleSwitch.IsChecked.Value;

            IsolatedStorageSettings.ApplicationSettings["EnableShake"] = this.enableShakeToggleSwitch.IsChecked.Value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// 睡眠模式点击事件
        /// </summary>
        private void SleepModeToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            // The label and the minutes panel follow the switch before the FM state is changed.
            this.sleepModeToggleSwitch.Content = (this.sleepModeToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            this.sleepMinutesPanel.Visibility = this.sleepModeToggleSwitch.IsChecked.Value ? Visibility.Visible : Visibility.Collapsed;

            // The text box is reset to FM's current minutes and parsed straight back, so this
            // Parse always sees an int's ToString and succeeds.
            this.sleepMinutesText.Text = App.FM.SleepMinutes.ToString();

            App.FM.IsSleepMode = this.sleepModeToggleSwitch.IsChecked.Value;
            App.FM.SleepMinutes = Int32.Parse(sleepMinutesText.Text);
            // The sleep deadline is counted from now whenever the switch is clicked, on or off;
            // for example 30 minutes clicked at 22:00 gives 22:30.
            App.FM.SleepTime = DateTime.Now.AddMinutes(App.FM.SleepMinutes);

            // The sleep state is kept in two places, the FM file and the app settings;
            // RestoreSettings compares the two SleepMode copies and realigns the settings if they
            // differ.
            IsoStorageHelper.Save(App.FM);

            IsolatedStorageSettings.ApplicationSettings["SleepMode"] = App.FM.IsSleepMode;
            IsolatedStorageSettings.ApplicationSettings["SleepMinutes"] = App.FM.SleepMinutes;
            IsolatedStorageSettings.ApplicationSettings["SleepTime"] = JSonHelper.ToString(App.FM.SleepTime);
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// 睡眠模式失去焦点事件
        /// </summary>
        private void SleepMinutesText_LostFocus(object sender, RoutedEventArgs e)
        {
            // Dots are removed rather than treated as decimals, so typing "1.5" becomes "15".
            sleepMinutesText.Text = sleepMinutesText.Text.Replace(".", "");

            // A blank or whitespace-only entry becomes "0".
            if (String.IsNullOrEmpty(sleepMinutesText.Text.Trim()))
            {
                sleepMinutesText.Text = "0";
            }

            int minutes;
            // Text that is not an int, such as letters or a number beyond Int32 range, becomes 0
            // in both the variable and the box.
            if (!Int32.TryParse(sleepMinutesText.Text, out minutes))
            {
                minutes = 0;
                sleepMinutesText.Text = "0";
            }

            // Only a changed value is saved, and it restarts the countdown from now: entering 45
            // at 23:00 sets SleepTime to 23:45; entering 0 sets it to now. IsSleepMode itself is
            // not changed here.
            if (App.FM.SleepMinutes != minutes)
            {
                App.FM.SleepMinutes = minutes;
                App.FM.SleepTime = DateTime.Now.AddMinutes(App.FM.SleepMinutes);

                IsoStorageHelper.Save(App.FM);

                IsolatedStorageSettings.ApplicationSettings["SleepMinutes"] = App.FM.SleepMinutes;
                IsolatedStorageSettings.ApplicationSettings["SleepTime"] = JSonHelper.ToString(App.FM.SleepTime);
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        /// <summary>
        /// 睡眠模式获取焦点事件
        /// </summary>
        private void SleepMinutesText_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }

        /// <summary>
        /// 启用歌词点击事件
        /// </summary>
        private void EnableLyricsToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            // Lyrics is only stored in app settings; unlike the tile and hub switches below, it is
            // not copied into App.FM.
            this.enableLyricsToggleSwitch.Content = (this.enableLyricsToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            IsolatedStorageSettings.ApplicationSettings["EnableLyrics"] = this.enableLyricsToggleSwitch.IsChecked.Value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// 启用磁贴点击事件
        /// </summary>
        private void EnableTileToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            this.enableTileToggleSwitch.Content = (this.enableTileToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            IsolatedStorageSettings.ApplicationSettings["EnableTile"] = this.enableTileToggleSwitch.IsChecked.Value;
            IsolatedStorageSettings.ApplicationSettings.Save();

            // The tile flag is also copied into App.FM and the FM state persisted, so it lives in
            // both stores.
            App.FM.EnableTile = this.enableTileToggleSwitch.IsChecked.Value;
            IsoStorageHelper.Save(App.FM);
        }

        /// <summary>
        /// 启用音乐中心点击事件
        /// </summary>
        private void EnabelHubToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            this.enableHubToggleSwitch.Content = (this.enableHubToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            IsolatedStorageSettings.ApplicationSettings["EnableHub"] = this.enableHubToggleSwitch.IsChecked.Value;
            IsolatedStorageSettings.ApplicationSettings.Save();

            // Same as the tile switch: the flag goes into app settings and into the persisted FM
            // state.
            App.FM.EnableHub = this.enableHubToggleSwitch.IsChecked.Value;
            IsoStorageHelper.Save(App.FM);
        }

        /// <summary>
        /// 退出时保持播放点击事件
        /// </summary>
        private void PlayOnExitToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            this.playOnExitToggleSwitch.Content = (this.playOnExitToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            IsolatedStorageSettings.ApplicationSettings["PlayOnExit"] = this.playOnExitToggleSwitch.IsChecked.Value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// 禁用锁屏点击事件
        /// </summary>
        private void DisableLockScreenToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            this.disableLockScreenToggleSwitch.Content = (this.disableLockScreenToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            // Applied immediately: IdleDetectionMode.Disabled keeps the phone from locking due to
            // user idleness while the app runs, and Enabled restores normal locking.
            PhoneApplicationService.Current.UserIdleDetectionMode =
              (this.disableLockScreenToggleSwitch.IsChecked.Value ? IdleDetectionMode.Disabled : IdleDetectionMode.Enabled);

            IsolatedStorageSettings.ApplicationSettings["DisableLockScreen"] = this.disableLockScreenToggleSwitch.IsChecked.Value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// 新浪微博点击事件
        /// </summary>
        private void WeiboBindingToggleSwitch_Click(object sender, RoutedEventArgs e)
        {
            // Turning off clears the token and sets expiry to DateTime.MinValue, which
            // RestoreSettings treats as expired; turning on starts sign-in only when no token is
            // stored, otherwise the switch just shows on with nothing saved.
            this.weiboBindingToggleSwitch.Content = (this.weiboBindingToggleSwitch.IsChecked.Value ? AppResources.On : AppResources.Off);

            if (!this.weiboBindingToggleSwitch.IsChecked.Value)
            {
                IsolatedStorageSettings.ApplicationSettings["WeiboAccessToken"] = "";
                IsolatedStorageSettings.ApplicationSettings["WeiboExpireIn"] = JSonHelper.ToString(DateTime.MinValue);
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            else
            {
                string accessToken = IsolatedStorageSettings.ApplicationSettings["WeiboAccessToken"] as string;
                if (string.IsNullOrEmpty(accessToken))
                {
                    // The SDK reports results through these static callbacks, so they are assigned
                    // before navigating to its authentication page.
                    WeiboSdk.PageViews.AuthenticationView.OAuth2VerifyCompleted = VerifyBack;
                    WeiboSdk.PageViews.AuthenticationView.OBrowserCancelled = new EventHandler(CancleEvent);

                    NavigationService.Navigate(new Uri("/WeiboSdk;component/PageViews/AuthenticationView.xaml", UriKind.Relative));
                }
            }
        }

        /// <summary>
        /// Only a SUCCESS code stores anything: a null token is stored as "", a null expiry as
        /// DateTime.MinValue, and otherwise the expiry in seconds is added to now ("3600" at 10:00
        /// gives 11:00). The page then goes back. On any other code nothing is stored and no
        /// navigation is made here.
        /// </summary>
        private void VerifyBack(bool isSucess, WeiboSdk.SdkAuthError errCode, WeiboSdk.SdkAuth2Res response)
        {
            if (errCode.errCode == WeiboSdk.SdkErrCode.SUCCESS)
            {
                if (response != null)
                {
                    if (response.accesssToken == null)
                    {
                        IsolatedStorageSettings.ApplicationSettings["WeiboAccessToken"] = "";
                    }
                    else
                    {
                        IsolatedStorageSettings.ApplicationSettings["WeiboAccessToken"] = response.accesssToken;
                    }
                    if (response.expriesIn == null)
                    {
                        IsolatedStorageSettings.ApplicationSettings["WeiboExpireIn"] = JSonHelper.ToString(DateTime.MinValue);
                    }
                    else
                    {
                        IsolatedStorageSettings.ApplicationSettings["WeiboExpireIn"] = JSonHelper.ToString(DateTime.Now.AddSeconds(int.Parse(response.expriesIn)));
                    }
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                // The navigation is queued on the page's dispatcher; CanGoBack guards against an
                // empty back stack. Back on this page, OnNavigatedTo sees the stored token and
                // leaves the switch on.
                Dispatcher.BeginInvoke(new Action(() => { if (this.NavigationService.CanGoBack) { this.NavigationService.GoBack(); } }));
            }
        }

        /// <summary>
        /// Cancelling returns to this page with no token stored, and OnNavigatedTo then turns the
        /// Weibo switch back off.
        /// </summary>
        private void CancleEvent(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => { if (this.NavigationService.CanGoBack) { this.NavigationService.GoBack(); } }));
        }

        private void CacheNumberListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events raised while the constructor restores the selection, and any event
            // raised before the picker field is set.
            if (!this._initialized || this.cacheNumberListPicker == null)
                return;

            // The picker's items are expected to be TextBlocks whose text is the count; other item
            // types are ignored.
            TextBlock tb = cacheNumberListPicker.SelectedItem as TextBlock;
            if (tb == null)
                return;

            // The stored int's string form is compared with the item's text, so picking the value
            // already stored writes nothing.
            if (IsolatedStorageSettings.ApplicationSettings["CacheNumber"].ToString() == tb.Text)
                return;

            IsolatedStorageSettings.ApplicationSettings["CacheNumber"] = Int32.Parse(tb.Text);
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        private void LangListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same initialization guard as the cache picker: restoring the selection must not
            // re-apply or save the language.
            if (!this._initialized || this.langListPicker == null)
                return;

            LangInfo li = this.langListPicker.SelectedItem as LangInfo;
            if (li == null)
                return;

            // Choosing the language already stored does nothing and does not navigate away.
            if (li.Language == IsolatedStorageSettings.ApplicationSettings["Language"] as string)
                return;

            string language = li.Language;
            // "Auto" is stored as the word "Auto" so InitializeLanguage selects index 0 next time,
            // but the culture actually applied is App.DefaultLanguage.
            if (li.Language == "Auto")
            {
                language = App.DefaultLanguage;
            }

            CultureInfo ci = new CultureInfo(language);
            // Both the formatting culture and the UI culture of the current thread are switched,
            // and the page's Language is set to match.
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;

            this.Language = System.Windows.Markup.XmlLanguage.GetLanguage(language);

            IsolatedStorageSettings.ApplicationSettings["Language"] = li.Language;
            IsolatedStorageSettings.ApplicationSettings.Save();

            // The page goes back after saving, if it can, rather than staying open in the new
            // language.
            if(this.NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void VolumeSlider_MouseEnter(object sender, MouseEventArgs e)
        {
            // While the pointer is over the slider, the canvas stops receiving hit tests;
            // MouseLeave turns them back on.
            this.volumeCanvas.IsHitTestVisible = false;
        }

        private void VolumeSlider_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // The pointer's x position is turned into a fraction of the slider width and
                // scaled by the range; x 150 on a 300-wide slider with range 0–10 gives 5, and the
                // player volume becomes 0.5. Any exception here is swallowed, leaving the values
                // as they were.
                volumeSlider.Value = e.GetPosition(volumeSlider).X / volumeSlider.ActualWidth * (volumeSlider.Maximum - volumeSlider.Minimum);
                
                BackgroundAudioPlayer.Instance.Volume = this.volumeSlider.Value / 10;
            }
            catch
            { }
        }

        private void VolumeSlider_MouseLeave(object sender, MouseEventArgs e)
        {
            // Volume is persisted only when the pointer leaves, not on every move, and only if it
            // differs from FM's value; the raw player volume is stored, which RestoreSettings
            // multiplies by 10 for the slider.
            this.volumeCanvas.IsHitTestVisible = true;

            if (App.FM.Volume != BackgroundAudioPlayer.Instance.Volume)
            {
                App.FM.Volume = BackgroundAudioPlayer.Instance.Volume;
                IsoStorageHelper.Save(App.FM);

                IsolatedStorageSettings.ApplicationSettings["Volume"] = BackgroundAudioPlayer.Instance.Volume;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }
    }
}
