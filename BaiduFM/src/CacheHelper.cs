/*
 * Queues background downloads of a song's cover picture, MP3 audio and lyric file, and when each
 * download completes moves it from the shared transfers folder into the app's cache folders.
 * CacheSong starts the three transfers and records a CachingInfo entry keyed by song id in a
 * shared static dictionary, which the cache page reads to show progress. Each request carries a
 * tag of the form type|song-JSON, which ParseTag splits so the completion handler knows what
 * arrived and for which song. A finished MP3 is kept only when the song's picture is already in
 * place, and the picture transfer is queued before the audio one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Phone.BackgroundTransfer;

using Baidu.API;
using BaiduFM.Resources;
using System.IO.IsolatedStorage;

namespace BaiduFM
{
    /// <summary>
    /// Progress record for one song being cached; the cache page fills Progress with a whole-number
    /// percentage from 0 to 100 and Status with the audio transfer's current state.
    /// </summary>
    public class CachingInfo
    {
        public string Title { get; set; }
        public string Artist { get; set; }

        public TransferStatus Status { get; set; }
        public double Progress { get; set; }
    }


    public class CacheHelper
    {
        /// <summary>
        /// Keyed by song id; entries are added by CacheSong and removed by CleanTransferRequests or
        /// the cache page's delete-all. volatile covers only the reference to the dictionary, not
        /// reads and writes of its contents.
        /// </summary>
        public static volatile Dictionary<int, CachingInfo> CachingInfoDictionary =
            new Dictionary<int, CachingInfo>();


        /// <summary>
        /// Linear scan of App.FM.CachedSongList by songId; a null list counts as not cached.
        /// </summary>
        public static bool IsInCachedList(int songId)
        {
            if (App.FM.CachedSongList == null)
            {
                return false;
            }

            foreach (var song in App.FM.CachedSongList)
            {
                if (song.songId == songId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True from CacheSong until the entry is removed; a completed download does not remove the
        /// entry, so a finished song can still count as caching.
        /// </summary>
        public static bool IsInCachingList(int songId)
        {
            return CachingInfoDictionary != null && CachingInfoDictionary.ContainsKey(songId);
        }

        public static void CacheSong(Song song)
        {
            // A song already in the dictionary is not queued again, so repeated requests create no
            // duplicate transfers.
            if (IsInCachingList(song.songId))
            {
                return;
            }

            // The picture is queued before the audio: ProcessTransfer keeps a finished MP3 only if
            // the song's picture already sits in Shared/Media, and deletes it otherwise.
            AddTransferQueue(song, "Picture");
            AddTransferQueue(song, "Audio");
            AddTransferQueue(song, "Lyric");

            // The entry is recorded even when AddTransferQueue returned early for some or all of
            // the three types, for instance when five requests were already pending.
            var info = new CachingInfo
            {
                Title = song.songName,
                Artist = song.artistName,
                Status = TransferStatus.Waiting,
                Progress = 0.0
            };
            CachingInfoDictionary.Add(song.songId, info);
        }

        public static void AddTransferQueue(Song song, string type)
        {
            // At five or more pending requests this type is skipped without notice. Starting from
            // an empty queue, a first CacheSong adds three requests; a second one adds its picture
            // (4) and audio (5), and its lyric is skipped because five are pending.
            if (BackgroundTransferService.Requests.Count() >= 5)
            {
                return;
            }

            string link;
            string filename;

            // Each type maps to a source link on the song and a file name built from the song id,
            // e.g. song 123 downloads to 123.mp3, 123.jpg or 123.lrc; any other type string queues
            // nothing.
            if (type == "Audio")
            {
                link = song.showLink;
                filename = string.Format("{0}.mp3", song.songId);
            }
            else if (type == "Picture")
            {
                link = song.songPicRadio;
                filename = string.Format("{0}.jpg", song.songId);
            }
            else if (type == "Lyric")
            {
                // Unlike the other two links, lrcLink is joined to a fixed host before use.
                link = "http://ting.baidu.com" + song.lrcLink;
                filename = string.Format("{0}.lrc", song.songId);
            }
            else
            {
                return;
            }

            // EscapeUriString percent-encodes characters such as spaces in the link, and
            // RelativeOrAbsolute lets the Uri accept the string without demanding a scheme.
            var source = new Uri(Uri.EscapeUriString(link), UriKind.RelativeOrAbsolute);
            var transfer = new BackgroundTransferRequest(source);

            transfer.Method = "GET";

            // Download the file to the transfers folder.
            var destination = new Uri("Shared/Transfers/" + filename, UriKind.RelativeOrAbsolute);
            // ProcessTransfer later reads this same DownloadLocation to find the file and move it
            // to its cache path.
            transfer.DownloadLocation = destination;

            // The tag is the only per-request data available again in the status handler; ParseTag
            // splits it at '|' back into the type and the serialised song.
            transfer.Tag = type + "|" + JSonHelper.ToString(song);
            // AllowBattery lets the download proceed while the phone runs on battery power.
            transfer.TransferPreferences = TransferPreferences.AllowBattery;

            // The TransferStatusChanged event fires when the transfer reaches
            // a final state (Completed or Cancelled) or if a recoverable error occurs.
            transfer.TransferStatusChanged += transfer_TransferStatusChanged;

            // Add the transfer request. This throws an InvalidOperationException.
            try
            {
                // On failure a message box is shown and the method returns normally, so CacheSong
                // still records the song as caching.
                BackgroundTransferService.Add(transfer);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show("Unable to add background transfer request. " + ex.Message);
            }
            catch
            {
                MessageBox.Show("Unable to add background transfer request.");
            }
        }

        /// <summary>
        /// Reverses the tag built in AddTransferQueue: the first '|'-separated field becomes the
        /// type and the second is parsed as JSON into a Song.
        /// </summary>
        public static void ParseTag(string tag, ref string type, ref Song song)
        {
            var tags = tag.Split('|');
            type = tags[0];
            song = JSonHelper.Parse<Song>(tags[1]);
        }

        private static void transfer_TransferStatusChanged(
            object sender, BackgroundTransferEventArgs e)
        {
            // Attached to every request created in AddTransferQueue; the cache page attaches its
            // own handler to the same requests to refresh its lists.
            ProcessTransfer(e.Request);
        }

        private static void ProcessTransfer(BackgroundTransferRequest transfer)
        {
            switch (transfer.TransferStatus)
            {
                // Only the Completed state does any work; every other state reaches the break at
                // the end.
                case TransferStatus.Completed:

                    // If the status code of a completed transfer is 200 or 206, the
                    // transfer did not have any errors.
                    if (transfer.StatusCode == 200 || transfer.StatusCode == 206)
                    {
                        // A completed transfer that has been in the app's download queue
                        // must be removed using the service.
                        RemoveTransferRequest(transfer.RequestId);

                        // The request is removed before the space check, so when space is short
                        // the downloaded file stays in the transfers folder and is not downloaded
                        // again.
                        using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            // Compares free space with the download's size; e.g. 3 MB free and a 4
                            // MB download shows the warning and leaves the file unmoved.
                            if (iso.AvailableFreeSpace < transfer.TotalBytesToReceive)
                            {
                                MessageBox.Show(
                                    AppResources.NotEnoughSpaceWarning, 
                                    App.Name, MessageBoxButton.OK);
                                return;
                            }

                            string type = "";
                            Song song = null;
                            // Recovers type and song from the tag; nothing further happens unless
                            // the downloaded file exists at its DownloadLocation.
                            ParseTag(transfer.Tag, ref type, ref song);
                            if (song != null &&
                                iso.FileExists(transfer.DownloadLocation.OriginalString))
                            {
                                // 修正文件路径
                                song.showLink = @"Cached/Audio/" + song.songId + ".mp3";
                                // These rewritten fields are the final cache paths, so the song
                                // saved by the audio branch points at local files instead of web
                                // links.
                                song.songPicRadio = @"Shared/Media/" + song.songId + ".jpg";
                                song.lrcLink = @"Cached/Lyrics/" + song.songId + ".lrc";

                                // Each branch first deletes any file already at the target,
                                // because MoveFile and CopyFile do not overwrite; any exception
                                // inside a branch is swallowed.
                                if (type == "Audio")
                                {
                                    // MP3
                                    try
                                    {
                                        // A null CachedSongList also leads to the downloaded audio
                                        // being deleted instead of added.
                                        if (iso.FileExists(song.songPicRadio) && App.FM.CachedSongList != null)
                                        {
                                            if (iso.FileExists(song.showLink))
                                            {
                                                iso.DeleteFile(song.showLink);
                                            }

                                            iso.MoveFile(transfer.DownloadLocation.OriginalString, song.showLink);

                                            // Adding the song to CachedSongList and saving App.FM
                                            // makes it appear in the cache page's list and makes
                                            // IsInCachedList return true for it.
                                            App.FM.CachedSongList.Add(song);
                                            IsoStorageHelper.Save(App.FM);
                                        }
                                        else
                                        {
                                            iso.DeleteFile(transfer.DownloadLocation.OriginalString);
                                        }
                                    }
                                    catch
                                    { }
                                }
                                else if (type == "Picture")
                                {
                                    // 歌曲封面
                                    try
                                    {
                                        // The cover ends up in two places: copied to Shared/Media,
                                        // which the audio branch checks, and moved to the same
                                        // file name under Shared/ShellContent.
                                        if (iso.FileExists(song.songPicRadio))
                                        {
                                            iso.DeleteFile(song.songPicRadio);
                                        }
                                        // 拷贝到 Media 目录
                                        iso.CopyFile(transfer.DownloadLocation.OriginalString, song.songPicRadio);

                                        if (iso.FileExists(song.songPicRadio.Replace("Media", "ShellContent")))
                                        {
                                            iso.DeleteFile(song.songPicRadio.Replace("Media", "ShellContent"));
                                        }
                                        iso.MoveFile(transfer.DownloadLocation.OriginalString,
                                            song.songPicRadio.Replace("Media", "ShellContent"));
                                    }
                                    catch
                                    { }
                                }
                                else if (type == "Lyric")
                                {
                                    // LRC
                                    try
                                    {
                                        if (iso.FileExists(song.lrcLink))
                                        {
                                            iso.DeleteFile(song.lrcLink);
                                        }
                                        iso.MoveFile(transfer.DownloadLocation.OriginalString, song.lrcLink);
                                    }
                                    catch
                                    { }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A completed transfer with any other status code is only removed; no file
                        // is moved and the CachingInfo entry stays.
                        RemoveTransferRequest(transfer.RequestId);
                    }

                    break;

                case TransferStatus.None:
                case TransferStatus.Paused:
                case TransferStatus.Transferring:
                case TransferStatus.Unknown:
                case TransferStatus.Waiting:
                case TransferStatus.WaitingForExternalPower:
                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                case TransferStatus.WaitingForWiFi:
                default:
                    break;
            }
        }

        /// <summary>
        /// Any exception from Remove is swallowed, so callers never see one.
        /// </summary>
        private static void RemoveTransferRequest(string transferID)
        {
            // Use Find to retrieve the transfer request with the specified ID.
            var transferToRemove = BackgroundTransferService.Find(transferID);
            try
            {
                // Remove the transfer request.
                BackgroundTransferService.Remove(transferToRemove);
            }
            catch
            { }
        }

        /// <summary>
        /// Removes every pending request and drops the caching entry of each audio request; picture
        /// and lyric requests have no entry of their own, since the song's single entry is removed
        /// through its audio request.
        /// </summary>
        public static void CleanTransferRequests()
        {
            foreach (var request in BackgroundTransferService.Requests)
            {
                try
                {
                    // Removal errors are ignored so the tag is still read and the entry still
                    // cleared.
                    BackgroundTransferService.Remove(request);
                }
                catch
                { }

                string type = "";
                Song song = null;
                ParseTag(request.Tag, ref type, ref song);
                if (type == "Audio" && song != null && 
                    CachingInfoDictionary.ContainsKey(song.songId))
                {
                    CachingInfoDictionary.Remove(song.songId);
                }
            }
        }
    }
}
