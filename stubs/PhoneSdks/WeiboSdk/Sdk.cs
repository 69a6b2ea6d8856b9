// Stand-in for the Weibo SDK: app keys, the sign-in result types and the share, which reports whether it could send.
using System;
using System.IO.IsolatedStorage;
using System.Windows;

namespace WeiboSdk
{
  public enum SdkErrCode { SUCCESS, USER_CANCEL, NET_UNUSUAL, SERVER_ERR }

  public class SdkAuthError
  {
    public SdkErrCode errCode { get; set; }
  }

  public class SdkAuth2Res
  {
    public string accesssToken { get; set; }
    public string expriesIn { get; set; }
  }

  public delegate void OAuth2LoginBack(bool isSucess, SdkAuthError errCode, SdkAuth2Res response);

  public static class SdkData
  {
    public static string AppKey { get; set; }
    public static string AppSecret { get; set; }
    public static string RedirectUri { get; set; }
  }

  public class SendCompletedEventArgs : EventArgs
  {
    internal SendCompletedEventArgs(bool isSendSuccess) { IsSendSuccess = isSendSuccess; }
    public bool IsSendSuccess { get; private set; }
  }

  /// <summary>Sends when it has a token and the picture exists in the isolated store; Completed says which.</summary>
  public class SdkShare
  {
    public string AccessToken { get; set; }
    public string PicturePath { get; set; }
    public string Message { get; set; }
    public EventHandler<SendCompletedEventArgs> Completed { get; set; }

    public void Show()
    {
      bool sent;
      using (var store = IsolatedStorageFile.GetUserStoreForApplication())
        sent = !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(PicturePath) && store.FileExists(PicturePath);
      Console.WriteLine("[weibo] " + (sent ? "shared " + PicturePath + ": " + Message : "could not share"));
      Deployment.Current.Dispatcher.BeginInvoke(() => { if (Completed != null) Completed(this, new SendCompletedEventArgs(sent)); });
    }
  }
}
