/*
 * Persists FM settings and playback state to one isolated-storage file, one JSON value per line in
 * a fixed order, and reads them back in that same order. Save and Restore must keep their field
 * order in step, so a new field has to be added at the same position in both. Every operation
 * retries every 200 ms on any exception with no limit, blocking the calling thread until it
 * succeeds. After Clear, Restore finds no file and leaves the passed FM unchanged.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Threading;
using System.IO;

namespace Baidu.API
{
  public class IsoStorageHelper
  {
    #region Constant Fields
    /// <summary>
    /// The single file name shared by Save, Restore and Clear.
    /// </summary>
    private const string _applicationData = "__ApplicationData.dat";
    #endregion

    public static void Save(FM fm)
    {
      while (true)
      {
        try
        {
          using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
          {
            // FileMode.Create truncates an existing file, so each save fully replaces the previous
            // state.
            using (var isoStream = new IsolatedStorageFileStream(_applicationData, FileMode.Create, FileAccess.Write, isoStore))
            {
              using (var sw = new StreamWriter(isoStream))
              {
                var text = JSonHelper.ToString(fm.Volume);
                // Restore reads back one line per value, so each serialized value must fit on a
                // single line or every later field shifts.
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.EnableTile);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.EnableHub);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.IsSleepMode);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.SleepTime);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.ChannelId);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.ArtistName);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.CurrentSong);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.SongIndex);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.User);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.SongList);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
                text = JSonHelper.ToString(fm.CachedSongList);
                sw.WriteLine(text.ToCharArray(), 0, text.Length);
              }
            }
          }
        }
        catch
        {
          // Any failure restarts the whole write from scratch after 200 ms.
          Thread.Sleep(200);
          continue;
        }

        break;
      }
    }

    public static void Restore(ref FM fm)
    {
      while (true)
      {
        try
        {
          using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
          {
            // A missing file is not an error: fm keeps whatever values it already had.
            if (!isoStore.FileExists(_applicationData))
              break;

            using (var isoStream = new IsolatedStorageFileStream(_applicationData, FileMode.Open, FileAccess.Read, isoStore))
            {
              using (var sr = new StreamReader(isoStream))
              {
                fm.Volume = JSonHelper.Parse<double>(sr.ReadLine());
                fm.EnableTile = JSonHelper.Parse<bool>(sr.ReadLine());
                fm.EnableHub = JSonHelper.Parse<bool>(sr.ReadLine());
                fm.IsSleepMode = JSonHelper.Parse<bool>(sr.ReadLine());
                fm.SleepTime = JSonHelper.Parse<DateTime>(sr.ReadLine());
                fm.ChannelId = JSonHelper.Parse<int>(sr.ReadLine());
                fm.ArtistName = JSonHelper.Parse<string>(sr.ReadLine());
                fm.CurrentSong = JSonHelper.Parse<Song>(sr.ReadLine());
                fm.SongIndex = JSonHelper.Parse<int>(sr.ReadLine());
                fm.User = JSonHelper.Parse<User>(sr.ReadLine());
                fm.SongList = JSonHelper.Parse<System.Collections.Generic.List<Song>>(sr.ReadLine());
                fm.CachedSongList = JSonHelper.Parse<System.Collections.Generic.List<Song>>(sr.ReadLine());
              }
            }
          }
        }
        catch
        {
          // Parse errors retry too, and fields assigned before the failure keep their new values
          // while the read starts over.
          Thread.Sleep(200);
          continue;
        }

        break;
      }
    }

    public static void Clear()
    {
      while (true)
      {
        try
        {
          using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
          {
            // Deleting only an existing file makes Clear a no-op when nothing has been saved.
            if (isoStore.FileExists(_applicationData))
              isoStore.DeleteFile(_applicationData);
          }
        }
        catch
        {
          Thread.Sleep(200);
          continue;
        }

        break;
      }
    }
  }
}
