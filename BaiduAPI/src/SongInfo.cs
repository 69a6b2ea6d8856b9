/*
 * XML shape of the first-stage song list: a root element holding songinfo elements, each read for
 * its song_id.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Baidu.API
{
  [XmlType("songinfo")]
  public class SongInfo
  {
    public int song_id
    {
      get;
      set;
    }
  }

  [XmlRoot("root")]
  public class SongInfoResult : List<SongInfo>
  {
  }
}
