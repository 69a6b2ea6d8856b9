using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Baidu.API;
using Xunit;
using Xunit.Abstractions;

namespace BaiduFM.Tests
{
  /// <summary>Test collections run by name, so the phone's app (started once, as a phone process keeps its state) comes last.</summary>
  public class ByName : ITestCollectionOrderer
  {
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
    {
      return testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }
  }

  /// <summary>The phone with the app on it, started once for the run on a clean store; what it prints is kept.</summary>
  internal static class PhoneDriver
  {
    private static readonly StringBuilder _screen = new StringBuilder();
    private static readonly Lazy<Phone.Touch> _touch = new Lazy<Phone.Touch>(() =>
    {
      Service.Until(() => Service.Fm != null);
      var player = Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance;
      player.Close();
      Service.Until(() => player.PlayerState == Microsoft.Phone.BackgroundAudio.PlayState.Shutdown);
      IsoStorageHelper.Clear();
      System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication().Remove();
      Console.SetOut(new Tee(Console.Out));
      return Phone.Touch.Start();
    });

    public static Phone.Touch Touch { get { return _touch.Value; } }

    /// <summary>Gives the touches and returns what the phone printed meanwhile.</summary>
    public static string Do(params string[] lines)
    {
      int start;
      lock (_screen) start = _screen.Length;
      foreach (string line in lines)
        Touch.Do(line);
      lock (_screen) return _screen.ToString(start, _screen.Length - start);
    }

    public static string Printed { get { lock (_screen) return _screen.ToString(); } }

    public static T Element<T>(string name) where T : class
    {
      return Touch.Page.FindName(name) as T;
    }

    public static string Text(string name)
    {
      object element = Touch.Page.FindName(name);
      return element is TextBlock ? ((TextBlock)element).Text : element is ContentControl ? Convert.ToString(((ContentControl)element).Content) : null;
    }

    private class Tee : TextWriter
    {
      private readonly TextWriter _inner;
      public Tee(TextWriter inner) { _inner = inner; }
      public override Encoding Encoding { get { return Encoding.UTF8; } }
      public override void Write(char value) { lock (_screen) _screen.Append(value); _inner.Write(value); }
      public override void Write(string value) { lock (_screen) _screen.Append(value); _inner.Write(value); }
      public override void WriteLine(string value) { Write(value + Environment.NewLine); }
    }
  }
}
