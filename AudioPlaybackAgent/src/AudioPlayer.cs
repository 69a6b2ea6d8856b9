using System;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Diagnostics;
using System.Windows;
using System.Net;
using System.Threading;
using Microsoft.Phone.Shell;
using Microsoft.Phone.BackgroundAudio;
using Baidu.API;
using ErrorEventArgs = Baidu.API.ErrorEventArgs;
using Microsoft.Devices;

namespace AudioPlaybackAgent
{
    /// <summary>
    /// Implements an audio playback agent
    /// </summary>
    public class AudioPlayer : AudioPlayerAgent
    {
        /// <summary>
        /// The agent process can create many AudioPlayer instances. This flag makes the restore and
        /// the event and handler subscriptions happen once per process, not once per instance.
        /// </summary>
        private static volatile bool _classInitialized;
        private static FM _fm = new FM();
        /// <summary>
        /// Auto-reset: each Set wakes exactly one WaitOne in GetNextTrack, and then the event
        /// resets itself for the next list request.
        /// </summary>
        private static AutoResetEvent _allDone = new AutoResetEvent(false);

        public AudioPlayer()
        {
            if (!_classInitialized)
            {
                _classInitialized = true;
                IsoStorageHelper.Restore(ref _fm);
                _fm.OnNewListCompleted += OnNewListCompleted;
                _fm.OnNewListError += OnNewListError;
                // Subscribe to the managed exception handler
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    Application.Current.UnhandledException += AudioPlayer_UnhandledException;
                });
            }
        }

        /// <summary>
        /// Both the completed and the error outcome release the waiter. Without the error path, a
        /// failed request would leave GetNextTrack retrying on the 2 s timeout only.
        /// </summary>
        private void OnNewListCompleted(object sender, ReceivedEventArgs e)
        {
            _allDone.Set();
        }

        private void OnNewListError(object sender, ErrorEventArgs e)
        {
            _allDone.Set();
        }

        /// <summary>
        /// Code to execute on Unhandled Exceptions
        /// </summary>
        private void AudioPlayer_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
            ResetTile();
        }

        /// <summary>
        /// Called when the playstate changes, except for the Error state (see OnError)
        /// </summary>
        /// <param name="player">The BackgroundAudioPlayer</param>
        /// <param name="track">The track playing at the time the playstate changed</param>
        /// <param name="playState">The new playstate of the player</param>
        /// <remarks>
        /// Play State changes cannot be cancelled. They are raised even if the application
        /// caused the state change itself, assuming the application has opted-in to the callback.
        /// 
        /// Notable playstate events: 
        /// (a) TrackEnded: invoked when the player has no current track. The agent can set the next track.
        /// (b) TrackReady: an audio track has been set and it is now ready for playack.
        /// 
        /// Call NotifyComplete() only once, after the agent request has been completed, including async callbacks.
        /// </remarks>
        protected override void OnPlayStateChanged(BackgroundAudioPlayer player, AudioTrack track, PlayState playState)
        {
            switch (playState)
            {
                case PlayState.TrackEnded :
                    // Sleep mode is checked only when a track ends. The song playing when the
                    // timer expires is allowed to finish, and then the track is cleared.
                    if (CheckSleepMode())
                    {
                        player.Track = null;
                    }else{
                        player.Track = GetNextTrack(false);
                        UpdateTile();
                        UpdateMusicVideosHubPlayingTile();
                        // Returns without calling NotifyComplete here.
                        // UpdateMusicVideosHubPlayingTile calls it itself on every path, some of
                        // them after an asynchronous web request, and it must be called only once.
                        return;
                    }
                    break;
                case PlayState.TrackReady:
                    TryPlay(player);
                    break;
                case PlayState.Shutdown:
                    ResetTile();
                    break;
                case PlayState.Unknown:
                case PlayState.Stopped:
                case PlayState.Paused:
                case PlayState.Playing:
                case PlayState.BufferingStarted:
                case PlayState.BufferingStopped:
                default:
                    break;
            }

            NotifyComplete();
        }

        /// <summary>
        /// Called when the user requests an action using application/system provided UI
        /// </summary>
        /// <param name="player">The BackgroundAudioPlayer</param>
        /// <param name="track">The track playing at the time of the user action</param>
        /// <param name="action">The action the user has requested</param>
        /// <param name="param">The data associated with the requested action.
        /// In the current version this parameter is only for use with the Seek action,
        /// to indicate the requested position of an audio track</param>
        /// <remarks>
        /// User actions do not automatically make any changes in system state; the agent is responsible
        /// for carrying out the user actions if they are supported.
        /// 
        /// Call NotifyComplete() only once, after the agent request has been completed, including async callbacks.
        /// </remarks>
        protected override void OnUserAction(BackgroundAudioPlayer player, AudioTrack track, UserAction action, object param)
        {
            switch (action)
            {
                case UserAction.Stop :
                    player.Stop();
                    break;
                case UserAction.Play:
                    // Skips Play when the player is already playing, so a repeated Play press does
                    // not restart or re-apply the volume.
                    if (player.PlayerState != PlayState.Playing)
                    {
                        TryPlay(player);
                    }
                    break;
                case UserAction.Pause:
                    player.Pause();
                    break;
                case UserAction.FastForward:
                    player.FastForward();
                    break;
                case UserAction.Rewind:
                    player.Rewind();
                    break;
                case UserAction.Seek:
                    player.Position = (TimeSpan)param;
                    break;
                case UserAction.SkipNext:
                    player.Track = GetNextTrack(true);
                    UpdateTile();
                    UpdateMusicVideosHubPlayingTile();
                    // Same as TrackEnded: NotifyComplete is left to the hub-tile update, which may
                    // finish asynchronously.
                    return;
                case UserAction.SkipPrevious:
                    AudioTrack previousTrack = GetPreviousTrack();
                    if (previousTrack != null)
                    {
                        player.Track = previousTrack;
                    }
                    break;
            }
            NotifyComplete();
        }

        private AudioTrack GetNextTrack(bool bIsSkipNext)
        {
            // Reloads the shared state first, because the foreground app may have changed the
            // list, the sleep timer or the settings in storage since this agent instance last ran.
            IsoStorageHelper.Restore(ref _fm);
            if (bIsSkipNext)
            {
                _fm.SkipNextSong();
            }
            else
            {
                _fm.EndNextSong();
            }
            // Invalid songs are skipped one by one, and the list is refilled whenever it runs dry.
            // The method only returns once a valid song exists.
            while (true)
            {
                if (_fm.CurrentSong == null)
                {
                    // Waits up to 2 s per round for a list-load event, and asks again for 8 songs
                    // on every timeout while the current song stays null. This loop only ends once
                    // a completed or error event sets _allDone, or a song appears. If the service
                    // never answers, the agent thread blocks here.
                    while (!_allDone.WaitOne(2000) && (_fm.CurrentSong == null))
                    {
                        _fm.NewList(8);
                    }
                }
                // Saves after every advance or refill, so the foreground app and the next agent
                // instance see the same current song.
                IsoStorageHelper.Save(_fm);
                if (!_fm.IsInvalid(_fm.CurrentSong))
                {
                    AudioTrack track = new AudioTrack(
                        new Uri(_fm.CurrentSong.showLink, UriKind.RelativeOrAbsolute),
                        _fm.CurrentSong.songName,
                        _fm.CurrentSong.artistName,
                        _fm.CurrentSong.albumName,
                        new Uri(_fm.CurrentSong.songPicBig, UriKind.RelativeOrAbsolute),
                        "",
                        EnabledPlayerControls.SkipNext | EnabledPlayerControls.Pause
                        );
                    return track;
                }
                else
                {
                    _fm.SkipNextSong();
                }
            }
        }

        private bool CheckSleepMode()
        {
            if (_fm.IsSleepMode)
            {
                // Expiry resets the timer to MaxValue and clears the list and the current song.
                // The next start then fetches a fresh list instead of resuming the old one.
                if (_fm.SleepTime <= DateTime.Now)
                {
                    _fm.IsSleepMode = false;
                    _fm.SleepTime = DateTime.MaxValue;
                    _fm.CurrentSong = null;
                    _fm.ClearList();
                    IsoStorageHelper.Save(_fm);
                    ResetTile();
                    return true;
                }
            }
            return false;
        }

        private AudioTrack GetPreviousTrack()
        {
            AudioTrack track = null;
            return track;
        }

        /// <summary>
        /// Called whenever there is an error with playback, such as an AudioTrack not downloading correctly
        /// </summary>
        /// <param name="player">The BackgroundAudioPlayer</param>
        /// <param name="track">The track that had the error</param>
        /// <param name="error">The error that occured</param>
        /// <param name="isFatal">If true, playback cannot continue and playback of the track will end</param>
        protected override void OnError(BackgroundAudioPlayer player, AudioTrack track, Exception error, bool isFatal)
        {
            ResetTile();
            if (isFatal)
            {
                // On a fatal error the agent aborts instead of completing, and no NotifyComplete
                // follows.
                Abort();
                return;
            }
            else
            {
                // On a non-fatal error the current song is skipped as though the user pressed
                // SkipNext, and playback is started directly.
                player.Track = GetNextTrack(true);
                TryPlay(player);
            }

            NotifyComplete();
        }

        /// <summary>
        /// Called when the agent request is getting cancelled
        /// </summary>
        protected override void OnCancel()
        {
        }
        /// <summary>
        /// Any exception from setting the volume is ignored, so a rejected stored value never stops
        /// playback.
        /// </summary>
        private void SetPlayerVolume(BackgroundAudioPlayer player)
        {
            try
            {
                player.Volume = _fm.Volume;
            }
            catch
            {

            }
        }
        /// <summary>
        /// When Play throws, the player is closed and playback is retried once through the
        /// singleton instance. A second failure here is not caught.
        /// </summary>
        private void TryPlay(BackgroundAudioPlayer player)
        {
            try
            {
                SetPlayerVolume(player);
                player.Play();
            }
            catch
            {
                player.Close();
                SetPlayerVolume(BackgroundAudioPlayer.Instance);
                BackgroundAudioPlayer.Instance.Play();
            }
        }

        private void UpdateTile()
        {
            // The tile falls back to the default image when tiles are disabled, when there is no
            // current song, or when the song has no small picture.
            if (!_fm.EnableTile || _fm.CurrentSong == null || string.IsNullOrEmpty(_fm.CurrentSong.songPicSmall))
            {
                ResetTile();
                return;
            }
            string imgUrl = _fm.CurrentSong.songPicSmall;
            // Images cached under Shared/Media are mapped to the Shared/ShellContent folder with
            // an isostore:/ prefix. Tile images are read from that folder and that scheme.
            if (imgUrl.Contains("Shared/Media"))
            {
                imgUrl = "isostore:/" + imgUrl.Replace("Media", "ShellContent");
            }

            // First() throws if the collection is empty, so the null check below never applies.
            // The application tile is always present, so this holds in practice.
            ShellTile appTile = ShellTile.ActiveTiles.First();
            if (appTile != null)
            {
                // Application Tile is always the first Tile, even if it is not pinned to Start.
                StandardTileData tileData = new StandardTileData
                {
                    BackgroundImage = new Uri(imgUrl, UriKind.Absolute),
                    Count = 0,
                    BackTitle = _fm.CurrentSong.artistName,
                    BackBackgroundImage = new Uri("", UriKind.Relative),
                    BackContent = _fm.CurrentSong.songName + "/" + _fm.CurrentSong.albumName,
                };

                appTile.Update(tileData);
            }
        }

        private void ResetTile()
        {
            ShellTile appTile = ShellTile.ActiveTiles.First();
            if (appTile != null)
            {
                // Application Tile is always the first Tile, even if it is not pinned to Start.
                StandardTileData tileData = new StandardTileData
                {
                    BackgroundImage = new Uri("appdata:background.png"),
                    Count = 0,
                    BackTitle = "",
                    BackBackgroundImage = new Uri("", UriKind.Relative),
                    BackContent = "",
                };

                appTile.Update(tileData);
            }
        }

        void UpdateMusicVideosHubPlayingTile()
        {
            // Every exit from this method, including the catch, must call NotifyComplete exactly
            // once, because the callers have returned early.
            if (!_fm.EnableHub || _fm.CurrentSong == null || string.IsNullOrEmpty(_fm.CurrentSong.songPicRadio))
            {
                // Inform the OS that the agent has completed its work.
                NotifyComplete();
                return;
            }
            try
            {
                // The image is a locally cached file, so it is read synchronously and completion
                // is signalled immediately. If the file is missing, the history update is skipped.
                if (_fm.CurrentSong.songPicRadio.Contains("Shared/Media"))
                {
                    using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (storage.FileExists(_fm.CurrentSong.songPicRadio))
                        {
                            using (IsolatedStorageFileStream stream = storage.OpenFile(_fm.CurrentSong.songPicRadio, FileMode.Open, FileAccess.Read))
                            {
                                UpdateMediaHistoryItem(stream);
                            }
                        }
                    }
                    NotifyComplete();
                    return;
                }

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(new Uri(_fm.CurrentSong.songPicRadio, UriKind.Absolute));
                // Sends a baidu.com Referer along with the image request.
                request.Headers["Referer"] = "http://www.baidu.com";
                request.BeginGetResponse(new AsyncCallback(UpdateMusicVideosHubPlayingTileCallback), request);
            }
            catch
            {
                NotifyComplete();
            }
        }

        void UpdateMusicVideosHubPlayingTileCallback(IAsyncResult asynchronousResult)
        {
            bool queued = false;
            try
            {
                HttpWebRequest request;
                try
                {
                    request = (HttpWebRequest)asynchronousResult.AsyncState;
                    // End the operation
                    HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                    // Must update UI on UI thread
                    Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Buffered first: the response stream cannot seek, and UpdateMediaHistoryItem rewinds it.
                            using (response)
                            using (Stream stream = new MemoryStream())
                            {
                                response.GetResponseStream().CopyTo(stream);
                                UpdateMediaHistoryItem(stream);
                            }
                        }
                        catch 
                        { 
                        }
                        finally
                        {
                            // Completion follows the history update.
                            NotifyComplete();
                        }
                    }));
                    queued = true;
                }
                catch
                {
                }
            }
            finally
            {
                // Without a queued history update, completion fires here.
                if (!queued)
                    NotifyComplete();
            }
        }

        private void UpdateMediaHistoryItem(Stream stream)
        {
            // Create a Media History Item
            MediaHistoryItem recentPlay = new MediaHistoryItem();
            // Rewinds before each consumer, because assigning ImageStream and then writing the
            // recent play both read from the stream's current position.
            stream.Seek(0, SeekOrigin.Begin);
            // If the source app has an associated image, include it in the Media History Item.
            recentPlay.ImageStream = stream;
            // The source app's name
            recentPlay.Source = "";
            recentPlay.Title = _fm.CurrentSong.songName;

            // The source app requests to set the now playing content.
            MediaHistory.Instance.NowPlaying = recentPlay;
            stream.Seek(0, SeekOrigin.Begin);
            MediaHistory.Instance.WriteRecentPlay(recentPlay);
        }
    }
}
