// Stand-in for the Weibo SDK's sign-in page: the user allows (success with a token and its lifetime) or cancels.
using System;
using System.Windows;
using Microsoft.Phone.Controls;

namespace WeiboSdk.PageViews
{
  public partial class AuthenticationView : PhoneApplicationPage
  {
    public static OAuth2LoginBack OAuth2VerifyCompleted { get; set; }
    public static EventHandler OBrowserCancelled { get; set; }

    public AuthenticationView()
    {
      InitializeComponent();
    }

    private void AllowButton_Click(object sender, RoutedEventArgs e)
    {
      var response = new SdkAuth2Res { accesssToken = Guid.NewGuid().ToString("N"), expriesIn = "86400" };
      if (OAuth2VerifyCompleted != null)
        OAuth2VerifyCompleted(true, new SdkAuthError { errCode = SdkErrCode.SUCCESS }, response);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
      if (OBrowserCancelled != null)
        OBrowserCancelled(this, EventArgs.Empty);
    }
  }
}
