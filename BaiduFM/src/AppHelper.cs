using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using BaiduFM.Resources;
using Microsoft.Phone.Net.NetworkInformation;
using Baidu.API;

namespace BaiduFM
{
    public class AppHelper
    {
        /// <summary>
        /// True only when a network is up and the current interface is Wi-Fi or wired Ethernet;
        /// cellular and other types return false.
        /// </summary>
        public static bool IsWiFiAvailable()
        {
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() && 
                (NetworkInterface.NetworkInterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 || NetworkInterface.NetworkInterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.Ethernet);
        }

        /// <summary>
        /// A song counts as playing when its showLink, which every track is built from, equals the
        /// background player's track source string; with no song or no track this is false.
        /// </summary>
        public static bool IsPlayingSong(Song song)
        {
            if (song == null || BackgroundAudioPlayer.Instance.Track == null)
                return false;
            else
                return song.showLink == BackgroundAudioPlayer.Instance.Track.Source.OriginalString;
        }

        /// <summary>
        /// Gives the background player this song's track, built as the player page builds it.
        /// </summary>
        public static void PlayCachedSong(Song song)
        {
            BackgroundAudioPlayer.Instance.Track = new AudioTrack(new Uri(song.showLink, UriKind.RelativeOrAbsolute), song.songName, song.artistName, song.albumName, new Uri(song.songPicBig, UriKind.RelativeOrAbsolute), "", EnabledPlayerControls.SkipNext | EnabledPlayerControls.Pause);
        }

        public static void DeleteCachedSong(Song song)
        {
            if (song == null)
                return;

            // The file behind the track the background player is using is not deleted; the user is
            // warned and nothing changes.
            if (IsPlayingSong(song))
            {
                MessageBox.Show(AppResources.PlayingWaring, App.Name, MessageBoxButton.OK);
                return;
            }
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Each file is checked before deletion so missing files are skipped; any storage
                // error is swallowed and the song is still removed from the list below.
                try
                {
                    if (storage.FileExists(song.showLink))
                        storage.DeleteFile(song.showLink);

                    if (storage.FileExists(song.songPicRadio))
                        storage.DeleteFile(song.songPicRadio);

                    // A second copy of the cover picture is kept under the path with "Media"
                    // replaced by "ShellContent"; both copies are removed.
                    if (storage.FileExists(song.songPicRadio.Replace("Media", "ShellContent")))
                        storage.DeleteFile(song.songPicRadio.Replace("Media", "ShellContent"));

                    // The lyrics file is where CacheHelper stored it, lrcLink, e.g.
                    // "Cached/Lyrics/{songId}.lrc".
                    var filename = song.lrcLink;
                    if (storage.FileExists(filename))
                        storage.DeleteFile(filename);
                }
                catch
                { }
            }
            // The list is saved straight away so the removal persists even if some files could not
            // be deleted. It is matched by songId: a restore replaces the list's Song objects, so the
            // page's row may hold another instance of the same song.
            App.FM.CachedSongList.RemoveAll(cached => cached.songId == song.songId);
            IsoStorageHelper.Save(App.FM);
        }

    }

}
