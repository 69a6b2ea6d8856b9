namespace Baidu.API
{
  /// <summary>
  /// One song of the song link response and of the cached list; CacheHelper keys on songId and
  /// points the links at cached files.
  /// </summary>
  public class Song
  {
    public int songId { get; set; }
    public string songName { get; set; }
    public string artistName { get; set; }
    public string albumName { get; set; }
    public int albumId { get; set; }
    public string showLink { get; set; }
    public string songLink { get; set; }
    public string songPicSmall { get; set; }
    public string songPicBig { get; set; }
    public string songPicRadio { get; set; }
    public string lrcLink { get; set; }
    public string relateStatus { get; set; }
  }
}
