/*
 * Shape of the JSON song-details answer. FM requires errorCode 22000 and a non-empty songList.
 */
using System.Collections.Generic;

namespace Baidu.API
{
  public class SongData
  {
    public string xcode
    {
      get;
      set;
    }

    public List<Song> songList
    {
      get;
      set;
    }
  }

  public class SongResult
  {
    public int errorCode
    {
      get;
      set;
    }

    public SongData data
    {
      get;
      set;
    }
  }
}
