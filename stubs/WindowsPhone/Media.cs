// Stand-in for the Windows Phone platform: brushes, colours, pictures, transforms and animations.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Markup;

namespace System.Windows.Media
{
  public struct Color
  {
    public byte A, R, G, B;
    public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }

    /// <summary>A colour by name (Colors) or as #AARRGGBB / #RRGGBB.</summary>
    internal static Color Parse(string text)
    {
      if (!text.StartsWith("#"))
        return (Color)typeof(Colors).GetProperty(text).GetValue(null);
      uint value = uint.Parse(text.Substring(1), NumberStyles.HexNumber);
      return FromArgb(text.Length == 7 ? (byte)0xFF : (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
  }

  public static class Colors
  {
    public static Color Transparent { get { return Color.FromArgb(0, 0xFF, 0xFF, 0xFF); } }
    public static Color White { get { return Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF); } }
    public static Color Black { get { return Color.FromArgb(0xFF, 0, 0, 0); } }
    public static Color Cyan { get { return Color.FromArgb(0xFF, 0, 0xFF, 0xFF); } }
  }

  public abstract class Brush : DependencyObject { }

  public class SolidColorBrush : Brush
  {
    public SolidColorBrush(Color color) { Color = color; }
    public Color Color { get; set; }
    public override string ToString() { return Color.ToString(); }
  }

  public abstract class ImageSource : DependencyObject { }

  public abstract class Transform : DependencyObject { }

  public class TranslateTransform : Transform
  {
    public double X { get; set; }
    public double Y { get; set; }
  }

  public class CompositeTransform : Transform
  {
    public double TranslateX { get; set; }
    public double TranslateY { get; set; }
    public double ScaleY { get; set; } = 1;
  }

  public abstract class Projection : DependencyObject { }

  public class PlaneProjection : Projection
  {
    public static readonly DependencyProperty RotationXProperty = new DependencyProperty("RotationX");
    public double RotationX { get; set; }
  }

  public static class VisualTreeHelper
  {
    public static DependencyObject GetChild(DependencyObject reference, int childIndex)
    {
      var element = reference as FrameworkElement;
      return element == null ? null : element.ChildElements().OfType<DependencyObject>().ElementAtOrDefault(childIndex);
    }
  }
}

namespace System.Windows.Media.Imaging
{
  public enum BitmapCreateOptions { None, DelayCreation, IgnoreImageCache, BackgroundCreation }

  /// <summary>Holds the picture's bytes; SetSource raises ImageOpened on the UI thread.</summary>
  public class BitmapImage : ImageSource
  {
    public BitmapImage() { }
    public BitmapImage(Uri uriSource) { UriSource = uriSource; }
    public Uri UriSource { get; set; }
    public event EventHandler<RoutedEventArgs> ImageOpened;
    public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
    public BitmapCreateOptions CreateOptions { get; set; }
    public byte[] Bytes { get; private set; }

    public void SetSource(Stream streamSource)
    {
      var copy = new MemoryStream();
      streamSource.CopyTo(copy);
      Bytes = copy.ToArray();
      Dispatcher.BeginInvoke(() =>
      {
        // Any non-empty stream counts as opened and only an empty one fails. The bytes are never
        // decoded, unlike the platform's BitmapImage, which raises ImageFailed for data it cannot
        // decode.
        if (Bytes.Length > 0 && ImageOpened != null) ImageOpened(this, new RoutedEventArgs());
        if (Bytes.Length == 0 && ImageFailed != null) ImageFailed(this, new ExceptionRoutedEventArgs());
      });
    }
  }
}

namespace System.Windows.Media.Animation
{
  public enum ClockState { Active, Filling, Stopped }
  public enum EasingMode { EaseOut, EaseIn, EaseInOut }

  public interface IEasingFunction { }

  public class QuadraticEase : IEasingFunction
  {
    public EasingMode EasingMode { get; set; }
  }

  public class RepeatBehavior
  {
    private RepeatBehavior() { }
    public static RepeatBehavior Forever { get; } = new RepeatBehavior();
  }

  public abstract class Timeline : DependencyObject
  {
    internal string TargetName;
    internal string TargetProperty;
    internal DependencyObject Target;
    public RepeatBehavior RepeatBehavior { get; set; }
    public event EventHandler Completed;
    internal void RaiseCompleted() { if (Completed != null) Completed(this, EventArgs.Empty); }
  }

  public class DoubleAnimation : Timeline
  {
    public double? From { get; set; }
    public double? To { get; set; }
    internal virtual double? Final { get { return To; } }
  }

  public class EasingDoubleKeyFrame
  {
    public TimeSpan KeyTime { get; set; }
    public double Value { get; set; }
    public IEasingFunction EasingFunction { get; set; }
  }

  [ContentProperty("KeyFrames")]
  public class DoubleAnimationUsingKeyFrames : DoubleAnimation
  {
    public List<EasingDoubleKeyFrame> KeyFrames { get; } = new List<EasingDoubleKeyFrame>();
    internal override double? Final { get { return KeyFrames.Count > 0 ? KeyFrames[KeyFrames.Count - 1].Value : (double?)null; } }
  }

  /// <summary>Begin applies each animation's final value to its target at once and raises Completed (not when it repeats forever).</summary>
  [ContentProperty("Children")]
  public class Storyboard : Timeline
  {
    private ClockState _state = ClockState.Stopped;
    public List<Timeline> Children { get; } = new List<Timeline>();

    public static void SetTargetName(Timeline element, string name) { element.TargetName = name; }
    public static void SetTargetProperty(Timeline element, PropertyPath path) { element.TargetProperty = path.Path; }
    public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.Target = target; }

    /// <summary>
    /// Each DoubleAnimation child, key-frame ones included, jumps straight to its To value or last
    /// key frame, with no timing or easing, and other timeline kinds are skipped. The platform
    /// instead animates the values over the timeline's duration.
    /// </summary>
    public void Begin()
    {
      _state = ClockState.Active;
      foreach (DoubleAnimation animation in Children.OfType<DoubleAnimation>())
      {
        object target = animation.Target ?? (Scope != null && animation.TargetName != null ? Scope.FindName(animation.TargetName) : null);
        if (target == null || animation.Final == null || animation.TargetProperty == null)
          continue;
        // "(UIElement.RenderTransform).(TranslateTransform.X)" walks RenderTransform, then X.
        string[] steps = animation.TargetProperty.Split(new[] { ")." }, StringSplitOptions.None).Select(s => s.Trim('(', ')').Split('.').Last()).ToArray();
        for (int i = 0; i < steps.Length - 1 && target != null; i++)
          target = target.GetType().GetProperty(steps[i]).GetValue(target);
        PropertyInfo property = target == null ? null : target.GetType().GetProperty(steps[steps.Length - 1]);
        if (property != null)
          property.SetValue(target, animation.Final.Value);
      }
      if (RepeatBehavior != RepeatBehavior.Forever)
        Dispatcher.BeginInvoke(() => { if (_state == ClockState.Active) { _state = ClockState.Filling; RaiseCompleted(); } });
    }

    /// <summary>
    /// Only the state changes and the values Begin set stay, unlike the platform, where Stop
    /// returns animated properties to their values from before the animation.
    /// </summary>
    public void Stop() { _state = ClockState.Stopped; }
    /// <summary>
    /// Pause and Resume do nothing here and the state is left as it was, unlike the platform, which
    /// halts and restarts the clock.
    /// </summary>
    public void Pause() { }
    public void Resume() { }
    public ClockState GetCurrentState() { return _state; }
  }
}
