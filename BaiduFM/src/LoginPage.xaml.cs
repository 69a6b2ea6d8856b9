/*
 * Collects an account name and password, calls App.FM.Login and reacts to its result events. The
 * constructor subscribes to those events, and OnNavigatedFrom removes them when the page is left
 * backwards. While a request runs, the page is disabled and an indicator is shown. A completed
 * login with a user stores the account, the user as JSON and the FM state, then goes back; one
 * without a user shows a warning instead. A failed request offers the Wi-Fi settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using Baidu.API;
using Microsoft.Phone.Info;

namespace BaiduFM
{
    public partial class LoginPage : PhoneApplicationPage
    {
        // Constructor
        public LoginPage()
        {
            InitializeComponent();

            // 登录完成
            App.FM.OnLoginCompleted += new FM.OnLoginCompletedEventHandler(Instance_OnLoginCompleted);

            // 登录失败
            App.FM.OnLoginFailed += new FM.OnLoginFailedEventHandler(Instance_OnLoginError);

            // Sample language markup
            this.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);

            // Set the title
            ApplicationTitle.Text = App.Name;

            // Set the application bar icon button
            LoginButton = this.ApplicationBar.Buttons[0] as ApplicationBarIconButton;
            LoginButton.Text = BaiduFM.Resources.AppResources.Login;

            // Prefills the last saved account name; the password box is always left empty.
            if (IsolatedStorageSettings.ApplicationSettings["Account"].ToString().Length > 0)
            {
                accountBox.Text = IsolatedStorageSettings.ApplicationSettings["Account"].ToString();
                passwordBox.Password = "";
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Left for the page before it, this page is done with: it no longer hears logins.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                App.FM.OnLoginCompleted -= Instance_OnLoginCompleted;
                App.FM.OnLoginFailed -= Instance_OnLoginError;
            }
            base.OnNavigatedFrom(e);
        }

        private void Instance_OnLoginCompleted()
        {
            loginIndicator.IsVisible = false;
            this.IsEnabled = true;

            // A completed call counts as success only when App.FM.User has been set.
            if (App.FM.User != null)
            {
                IsolatedStorageSettings.ApplicationSettings["Account"] = accountBox.Text;
                IsolatedStorageSettings.ApplicationSettings["User"] = JSonHelper.ToString(App.FM.User);
                IsolatedStorageSettings.ApplicationSettings.Save();

                IsoStorageHelper.Save(App.FM);

                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }
            else
            {
                this.WarningTextBlock.Text = BaiduFM.Resources.AppResources.LoginFailureWarning;
                // Selects the whole password so the next keystrokes replace it.
                this.passwordBox.SelectAll();
                this.passwordBox.Focus();
            }
        }

        private void Instance_OnLoginError()
        {
            this.IsEnabled = true;
            SystemTray.ProgressIndicator.IsVisible = false;

            // Choosing OK opens the phone's Wi-Fi settings; Cancel leaves the page as it is.
            if (MessageBox.Show(BaiduFM.Resources.AppResources.CheckWiFiWarning, BaiduFM.Resources.AppResources.Login, MessageBoxButton.OKCancel)
                == MessageBoxResult.OK)
            {
                var wifiSettingTask = new ConnectionSettingsTask { ConnectionSettingsType = ConnectionSettingsType.WiFi };
                wifiSettingTask.Show();
            }
        }

        // 注册百度账户
        private void RegisterHyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            WebBrowserTask webBrowserTask = new WebBrowserTask();
            // Opens the account registration page in the phone's web browser.
            webBrowserTask.Uri = new Uri("https://passport.baidu.com/v2/?reg&tpl=im&u=http://fm.baidu.com/");
            webBrowserTask.Show();
        }

        private void ApplicationBarIconLoginButton_Click(object sender, EventArgs e)
        {
            // 检查用户名密码是否合法
            if(string.IsNullOrWhiteSpace(accountBox.Text) || string.IsNullOrWhiteSpace(passwordBox.Password))
            {
                this.WarningTextBlock.Text = BaiduFM.Resources.AppResources.LoginFailureWarning;
                return;
            }

            // 发起登录请求
            loginIndicator.IsVisible = true;
            // Disabling the page blocks a second submit until one of the result handlers enables
            // it again.
            this.IsEnabled = false;
            this.WarningTextBlock.Text = "";
            App.FM.Login(accountBox.Text, passwordBox.Password);
        }

    }
}
