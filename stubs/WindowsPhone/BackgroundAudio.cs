// Stand-in for the Windows Phone platform: the background audio service, its player and the agent it hosts.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace Microsoft.Phone.BackgroundAudio
{
  public enum PlayState { Unknown, Stopped, Paused, Playing, BufferingStarted, BufferingStopped, TrackReady, TrackEnded, Rewinding, FastForwarding, Shutdown, Error }

  public enum UserAction { Stop = 1, Pause, Play, SkipNext, SkipPrevious, FastForward, Rewind, Seek }

  [Flags]
  public enum EnabledPlayerControls : long { None = 0, SkipNext = 1, SkipPrevious = 2, FastForward = 4, Rewind = 8, Pause = 16, All = 31 }

  public class AudioTrack
  {
    public AudioTrack(Uri source, string title, string artist, string album, Uri albumArt, string tag, EnabledPlayerControls enabledControls)
    {
      Source = source;
      Title = title;
      Artist = artist;
      Album = album;
      AlbumArt = albumArt;
      Tag = tag;
      PlayerControls = enabledControls;
    }

    public Uri Source { get; private set; }
    public string Title { get; private set; }
    public string Artist { get; private set; }
    public string Album { get; private set; }
    public Uri AlbumArt { get; private set; }
    public string Tag { get; private set; }
    public EnabledPlayerControls PlayerControls { get; private set; }
    /// <summary>Known once the source is open (from its WAV header).</summary>
    public TimeSpan Duration { get; internal set; }
  }

  /// <summary>
  /// The agent the audio service hosts: a new instance per request, on the service's thread; the
  /// next request waits until NotifyComplete or Abort.
  /// </summary>
  public abstract class AudioPlayerAgent
  {
    internal readonly ManualResetEventSlim Completed = new ManualResetEventSlim();

    protected internal virtual void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState) { NotifyComplete(); }
    protected internal virtual void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param) { NotifyComplete(); }
    protected internal virtual void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal) { NotifyComplete(); }
    protected internal virtual void OnCancel() { }

    public void NotifyComplete()
    {
      Completed.Set();
    }

    public void Abort()
    {
      Console.WriteLine("[audio] agent aborted");
      Completed.Set();
    }
  }

  /// <summary>
  /// The phone's audio player. The app's Play, Pause, Stop, SkipNext, SkipPrevious, FastForward,
  /// Rewind and Position reach the agent as user actions; the same calls from the agent act here.
  /// Every state change is raised on the UI thread and handed to the agent.
  /// </summary>
  public class BackgroundAudioPlayer
  {
    private static readonly BackgroundAudioPlayer _instance = new BackgroundAudioPlayer();
    public static BackgroundAudioPlayer Instance { get { return _instance; } }

    [ThreadStatic] private static bool _inAgent;
    private readonly BlockingCollection<Action<AudioPlayerAgent>> _requests = new BlockingCollection<Action<AudioPlayerAgent>>();
    private readonly Stopwatch _playing = new Stopwatch();
    private readonly object _lock = new object();
    private readonly Timer _clock;
    private AudioTrack _track;
    private TimeSpan _position;
    private bool _ready, _playWhenReady;
    private int _opening;

    public event EventHandler PlayStateChanged;
    public PlayState PlayerState { get; private set; }
    /// <summary>
    /// Only stored here: nothing makes sound, so unlike the phone's player the volume changes
    /// nothing that can be heard.
    /// </summary>
    public double Volume { get; set; }

    private BackgroundAudioPlayer()
    {
      Volume = 0.85;
      new Thread(Serve) { IsBackground = true, Name = "audio service" }.Start();
      _clock = new Timer(_ => CheckEnd(), null, 100, 100);
    }

    public AudioTrack Track
    {
      get { return _track; }
      set
      {
        int opening;
        lock (_lock)
        {
          _track = value;
          _ready = _playWhenReady = false;
          _position = TimeSpan.Zero;
          _playing.Reset();
          opening = ++_opening;
        }
        if (value == null)
        {
          SetState(PlayState.Stopped);
          return;
        }
        // The new track is loading: the player no longer plays the old one.
        SetState(PlayState.BufferingStarted);
        ThreadPool.QueueUserWorkItem(_ => Open(value, opening));
      }
    }

    public TimeSpan Position
    {
      get { lock (_lock) return _position + _playing.Elapsed; }
      set
      {
        if (!_inAgent)
        {
          Request(UserAction.Seek, value);
          return;
        }
        lock (_lock)
        {
          _position = value;
          if (_playing.IsRunning)
            _playing.Restart();
        }
      }
    }

    public void Play()
    {
      if (!_inAgent) { Request(UserAction.Play); return; }
      lock (_lock)
      {
        if (_track == null || _playing.IsRunning)
          return;
        if (!_ready)
        {
          _playWhenReady = true;
          return;
        }
        // No audio is decoded or played here. The position is only the time this stopwatch has
        // run, whereas the phone actually plays the track.
        _playing.Start();
      }
      SetState(PlayState.Playing);
    }

    public void Pause()
    {
      if (!_inAgent) { Request(UserAction.Pause); return; }
      lock (_lock)
      {
        _position += _playing.Elapsed;
        _playing.Reset();
      }
      SetState(PlayState.Paused);
    }

    public void Stop()
    {
      if (!_inAgent) { Request(UserAction.Stop); return; }
      lock (_lock)
      {
        _position = TimeSpan.Zero;
        _playing.Reset();
      }
      SetState(PlayState.Stopped);
    }

    public void FastForward()
    {
      if (!_inAgent) { Request(UserAction.FastForward); return; }
      Position = Position + TimeSpan.FromSeconds(10);
    }

    public void Rewind()
    {
      if (!_inAgent) { Request(UserAction.Rewind); return; }
      Position = Position > TimeSpan.FromSeconds(10) ? Position - TimeSpan.FromSeconds(10) : TimeSpan.Zero;
    }

    public void SkipNext()
    {
      Request(UserAction.SkipNext);
    }

    public void SkipPrevious()
    {
      Request(UserAction.SkipPrevious);
    }

    /// <summary>Releases the player: the track is dropped and the agent is told of the shutdown.</summary>
    public void Close()
    {
      lock (_lock)
      {
        _track = null;
        _position = TimeSpan.Zero;
        _playing.Reset();
        _opening++;
      }
      SetState(PlayState.Shutdown);
    }

    private void Request(UserAction action, object param = null)
    {
      AudioTrack track = _track;
      _requests.Add(agent => agent.OnUserAction(this, track, action, param));
    }

    /// <summary>Opens the track's source: http through WebRequest, or a path in the isolated store.</summary>
    private void Open(AudioTrack track, int opening)
    {
      byte[] header = new byte[44];
      try
      {
        Stream stream;
        if (track.Source.IsAbsoluteUri && track.Source.Scheme.StartsWith("http"))
          stream = WebRequest.Create(track.Source).GetResponse().GetResponseStream();
        else
          stream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(track.Source.OriginalString.TrimStart('/'), FileMode.Open, FileAccess.Read);
        using (stream)
        {
          int read = 0, n;
          while (read < header.Length && (n = stream.Read(header, read, header.Length - read)) > 0)
            read += n;
        }
      }
      catch (Exception ex)
      {
        Fail(track, opening, ex, false);
        return;
      }
      // Only a RIFF (WAV) header is accepted, and any other source fails as a fatal error, whereas
      // the phone's player also plays formats such as MP3 and WMA.
      if (System.Text.Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || BitConverter.ToInt32(header, 28) == 0)
      {
        Fail(track, opening, new InvalidDataException("not audio the player can read: " + track.Source), true);
        return;
      }
      track.Duration = TimeSpan.FromSeconds((double)BitConverter.ToInt32(header, 40) / BitConverter.ToInt32(header, 28));
      bool play;
      lock (_lock)
      {
        if (opening != _opening)
          return;
        _ready = true;
        play = _playWhenReady;
        if (play)
          _playing.Start();
      }
      SetState(PlayState.TrackReady);
      if (play)
        SetState(PlayState.Playing);
    }

    private void Fail(AudioTrack track, int opening, Exception error, bool isFatal)
    {
      if (opening != _opening)
        return;
      Console.WriteLine("[player] error: " + error.Message);
      PlayerState = PlayState.Error;
      _requests.Add(agent => agent.OnError(this, track, error, isFatal));
    }

    private void CheckEnd()
    {
      lock (_lock)
      {
        if (_track == null || !_playing.IsRunning || _position + _playing.Elapsed < _track.Duration)
          return;
        _position = _track.Duration;
        _playing.Reset();
      }
      SetState(PlayState.TrackEnded);
    }

    private void SetState(PlayState state)
    {
      PlayerState = state;
      AudioTrack track = _track;
      Console.WriteLine("[player] " + state + (track != null ? ": " + track.Artist + " - " + track.Title : ""));
      Deployment.Current.Dispatcher.BeginInvoke(() =>
      {
        if (PlayStateChanged != null)
          PlayStateChanged(this, EventArgs.Empty);
      });
      _requests.Add(agent =>
      {
        // A track that ended while the agent was busy, and was replaced meanwhile, is not reported.
        if (state == PlayState.TrackEnded && track != _track)
          agent.NotifyComplete();
        else
          agent.OnPlayStateChanged(this, track, state);
      });
    }

    /// <summary>The audio service: it finds the agent named in WMAppManifest.xml and runs one request at a time.</summary>
    private void Serve()
    {
      Type agentType = FindAgent();
      foreach (Action<AudioPlayerAgent> request in _requests.GetConsumingEnumerable())
      {
        if (agentType == null)
          continue;
        _inAgent = true;
        try
        {
          var agent = (AudioPlayerAgent)Activator.CreateInstance(agentType);
          request(agent);
          agent.Completed.Wait(TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
          Console.WriteLine("[audio] agent failed: " + (ex.InnerException ?? ex));
        }
        _inAgent = false;
      }
    }

    private static Type FindAgent()
    {
      string manifest = new[] { "WMAppManifest.xml", "Properties/WMAppManifest.xml" }.Select(p => Path.Combine(AppContext.BaseDirectory, p)).FirstOrDefault(File.Exists);
      if (manifest == null)
      {
        Console.WriteLine("[audio] no WMAppManifest.xml: no agent");
        return null;
      }
      XElement agent = XDocument.Load(manifest).Descendants().FirstOrDefault(e => e.Name.LocalName == "BackgroundServiceAgent" && (string)e.Attribute("Specifier") == "AudioPlayerAgent");
      return agent == null ? null : System.Reflection.Assembly.Load((string)agent.Attribute("Source")).GetType((string)agent.Attribute("Type"), true);
    }
  }
}
