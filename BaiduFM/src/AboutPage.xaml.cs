/*
 * Shows the app's about page: the constructor sets the page language, the title and the version
 * text, and three tap handlers hand off to phone tasks. The feedback handler opens a mail draft
 * whose body comes from FeedbackInfo. That property re-reads the version, device, OS, runtime,
 * language and memory figures on every read, so they reflect the moment of the tap. The other
 * handlers open the store review page for this app and a store detail page for another app.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Info;
using System.Globalization;


namespace BaiduFM
{
    public partial class AboutPage : PhoneApplicationPage
    {
        
        // 用于反馈的邮箱地址
        private const string FeedbackEmail = "feedback@mail.example";
        // 电子邮件的主题
        private const string FeedbackSubject = "Feedback: BaiduFM for Windows Phone";

        // 反馈信息
        private string FeedbackInfo
        {
            get
            {
                // Each {n} placeholder matches by position an argument below, 0 to 13, so a new
                // line needs an argument in the same slot or String.Format throws a
                // FormatException; the device id arrives as a byte array and is Base64-encoded to
                // fit the plain-text body.
                return String.Format(
                    "Version: {0}\n" +
                    "Manufacturer: {1}\n"+
                    "DeviceName: {2}\n" + 
                    "OS Version: {3}\n" +
                    "CLR Version: {4}\n" +
                    "System Language: {5}\n" +
                    "Application Language: {6}\n" +
                    "ApplicationCurrentMemoryUsage: {7}\n" +
                    "ApplicationPeakMemoryUsage: {8}\n" +
                    "ApplicationMemoryUsageLimit: {9}\n" +
                    "DeviceTotalMemory: {10}\n" +
                    "DeviceUniqueId: {11}\n" +
                    "DeviceFirmwareVersion: {12}\n" +
                    "DeviceHardwareVersion: {13}\n",
                    App.Version,
                    DeviceStatus.DeviceManufacturer,
                    DeviceStatus.DeviceName,
                    Environment.OSVersion.ToString(),
                    Environment.Version.ToString(), 
                    App.DefaultLanguage,
                    System.Globalization.CultureInfo.CurrentCulture.Name,
                    DeviceStatus.ApplicationCurrentMemoryUsage,
                    DeviceStatus.ApplicationPeakMemoryUsage,
                    DeviceStatus.ApplicationMemoryUsageLimit,
                    DeviceStatus.DeviceTotalMemory,
                    Convert.ToBase64String((byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId")),
                    DeviceStatus.DeviceFirmwareVersion,
                    DeviceStatus.DeviceHardwareVersion
                    );
            }
        }

        public AboutPage()
        {
            InitializeComponent();
            // Takes the UI language from the current culture, so bound text and formats follow the
            // phone's regional settings rather than the language set in markup.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);

            Title = App.Name + " " + App.Version;
            // AboutString is a format string whose {0} receives the version, as in the title
            // above.
            aboutTextBlock.Text = string.Format(BaiduFM.Resources.AppResources.AboutString, App.Version);

        }

        // 点击反馈按钮
        private void FeedbackHyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            // 发送包含版本信息的反馈邮件
            EmailComposeTask emailComposeTask = new EmailComposeTask();
            emailComposeTask.To = FeedbackEmail;
            emailComposeTask.Subject = FeedbackSubject;
            emailComposeTask.Body = this.FeedbackInfo;
            // Show opens the phone's mail composer with these fields filled in; the user still
            // edits and sends the message.
            emailComposeTask.Show();
        }
        // 点击评价按钮 进入应用市场评价
        private void ReviewHyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        private void DoubanFMStackPanel_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            //豆瓣FM的AppID
            MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
            // The store id of the app to open; ContentType below marks it as an application.
            marketplaceDetailTask.ContentIdentifier = "0b80bdd3-607b-480b-b0d8-02cb24aa9216";
            marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
            marketplaceDetailTask.Show();
        }

        
    }
}
