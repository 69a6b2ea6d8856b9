// Stand-ins for outside SDKs: shake gestures (raised by the phone's "shake") and two ad controls that hold their settings.
using System;
using System.Runtime.CompilerServices;
using System.Windows;

[assembly: InternalsVisibleTo("Phone")]

namespace ShakeGestures
{
  public enum ShakeType { X, Y, Z }

  public class ShakeGestureEventArgs : EventArgs
  {
    internal ShakeGestureEventArgs(ShakeType shakeType) { ShakeType = shakeType; }
    public ShakeType ShakeType { get; private set; }
  }

  /// <summary>Raises ShakeGesture, off the UI thread, when the phone is shaken and it is Active.</summary>
  public class ShakeGesturesHelper
  {
    private static readonly ShakeGesturesHelper _instance = new ShakeGesturesHelper();
    public static ShakeGesturesHelper Instance { get { return _instance; } }
    public event EventHandler<ShakeGestureEventArgs> ShakeGesture;
    public int MinimumRequiredMovesForShake { get; set; }
    public bool Active { get; set; }

    internal void Shake(ShakeType type)
    {
      if (Active && ShakeGesture != null)
        ShakeGesture(this, new ShakeGestureEventArgs(type));
    }
  }
}

namespace SmartMad.Ads.WindowsPhone7.WPF
{
  public class AdView : FrameworkElement
  {
    public static string ApplicationID { get; private set; }
    public static void SetApplicationID(string applicationId) { ApplicationID = applicationId; }
    public bool IsDebugMode { get; set; }
  }
}

namespace Microsoft.Advertising.Mobile.UI
{
  public class AdControl : FrameworkElement
  {
    public string ApplicationId { get; set; }
    public string AdUnitId { get; set; }
  }
}
