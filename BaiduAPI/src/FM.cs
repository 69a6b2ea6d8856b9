/*
 * Drives a radio client over HTTP: it tracks the selected channel, the fetched song list with an
 * index into it, and the current song, and reports outcomes through events. A new list takes two
 * requests: GetRequest asks for song ids by channel id or artist name, the list handler joins
 * those ids and asks for song details, and the songs handler stores SongList, skips unusable
 * entries and sets CurrentSong. The offline channel skips the network and draws from
 * CachedSongList. GetNextSong walks the list and refetches when it runs out. The _isRetrying flag
 * is shared by both error handlers and cleared on success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace Baidu.API
{
  public class FM
  {
    /// <summary>
    /// Prefix for a song's relative lrcLink in GetLyrics.
    /// </summary>
    public const string BaseUrl = "http://ting.baidu.com";
    public const string RadioChannelUrl = "http://ting.baidu.com/data/fm/channel";
    public const string RadioSongUrl = "http://ting.baidu.com/data/music/songlink";
    public const string RadioChannelsUrl = "http://ting.baidu.com/data/fm/channelList";
    public const string ArtistChannelUrl = "http://ting.baidu.com/data/fm/artistChannel";
    /// <summary>
    /// Values written to and compared with Song.relateStatus by ToggleRate.
    /// </summary>
    public static string LIKE = "1";
    public static string DISLIKE = "0";
    /// <summary>
    /// Ids of pseudo-channels: NewList gives the offline and artist ids their own sources, and
    /// IsPrivateChannel counts all four as private.
    /// </summary>
    public static int PRIVATE_CHANNEL_ID = 0;
    public static int ILIKE_CHANNEL_ID = -3;
    public static int OFFLINE_CHANNEL_ID = -8888;
    public static int ARTIST_CHANNEL_ID = -9999;
    public event OnNewListCompletedEventHandler OnNewListCompleted;
    public delegate void OnNewListCompletedEventHandler(object sender, ReceivedEventArgs e);
    public event OnNewListErrorEventHandler OnNewListError;
    public delegate void OnNewListErrorEventHandler(object sender, ErrorEventArgs e);
    public User User{ get; set; }
    public List<Channel> PublicChannelList { get; set; }
    public List<Channel> FavoriteChannelList { get; set; }
    public Song CurrentSong { get; set; }
    public List<Song> SongList { get; set; }
    /// <summary>
    /// Source for the offline channel; NewCachedList and GetNextSong point SongList at this same
    /// list instead of building a new one.
    /// </summary>
    public List<Song> CachedSongList { get; set; }
    /// <summary>
    /// Position of CurrentSong in SongList. SkipInvalid can leave it equal to SongList.Count, which
    /// callers treat as the end of the list and answer with NewList.
    /// </summary>
    private int _songIndex = 0;
    /// <summary>
    /// Flipped by each error handler and reset by a successful song list, so only every other
    /// consecutive failure starts a retry.
    /// </summary>
    private bool _isRetrying = false;
    /// <summary>
    /// Used only while ChannelId is ARTIST_CHANNEL_ID; when blank, NewList falls back to requesting
    /// by the numeric artist id.
    /// </summary>
    public string ArtistName { get; set; }

    /// <summary>
    /// Finds ChannelId in PublicChannelList by a linear scan; null when the list is null or has no
    /// entry with that id.
    /// </summary>
    public Channel CurrentChannel
    {
      get
      {
        if (PublicChannelList != null)
        {
          foreach (Channel channel in PublicChannelList)
          {
            if (channel.channelId == this.ChannelId)
              return channel;
          }
        }
        return null;
      }
    }

    /// <summary>
    /// Resets list, index and current song before fetching, so CurrentSong is null until a response
    /// handler sets it again. Size is the batch asked of the server: 8 by default and 5 to 14 on
    /// retries.
    /// </summary>
    public void NewList(int size = 8)
    {
      ClearList();
      CurrentSong = null;
      if (IsOfflineChannel(ChannelId))
      {
        NewCachedList();
      }
      else if (IsArtistChannel(ChannelId) && !string.IsNullOrWhiteSpace(ArtistName))
      {
        GetRequest(ArtistName, size);
      }
      else
      {
        GetRequest(ChannelId, size);
      }
    }

    public void ClearList()
    {
      SongIndex = 0;
      SongList = null;
    }

    /// <summary>
    /// Each request gets its own HttpHelper wired to the same pair of handlers, so the answer
    /// enters the two-stage chain below. For example, channel 1 and size 8 give id=1, size=8,
    /// start=0 and a random r.
    /// </summary>
    private void GetRequest(int channelId, int size)
    {
      HttpHelper httpHelper = new HttpHelper();
      httpHelper.ReceivedEvent += new HttpHelper.ReceivedEventHandler(httpHelper_NewListReceivedEvent);
      httpHelper.ErrorEvent += new HttpHelper.ErrorEventHandler(httpHelper_NewListErrorEvent);

      ParameterContainer parameters = new ParameterContainer();
      parameters.Add("id", channelId.ToString());
      parameters.Add("size", size.ToString());
      parameters.Add("start", "0");
      // A fresh random value per request, so two requests for the same channel still have
      // different URLs.
      parameters.Add("r", GetRandomString());
      string url = UrlHelper.ConstructUrl(RadioChannelUrl, parameters);
      httpHelper.Get(url);
    }

    /// <summary>
    /// Same as the channel overload, but keyed by artist name on ArtistChannelUrl; both feed the
    /// same handlers.
    /// </summary>
    private void GetRequest(string artistName, int size)
    {
      HttpHelper httpHelper = new HttpHelper();
      httpHelper.ReceivedEvent += new HttpHelper.ReceivedEventHandler(httpHelper_NewListReceivedEvent);
      httpHelper.ErrorEvent += new HttpHelper.ErrorEventHandler(httpHelper_NewListErrorEvent);

      ParameterContainer parameters = new ParameterContainer();
      parameters.Add("artistName", artistName);
      parameters.Add("size", size.ToString());
      parameters.Add("start", "0");
      parameters.Add("r", GetRandomString());
      string url = UrlHelper.ConstructUrl(ArtistChannelUrl, parameters);
      httpHelper.Get(url);
    }

    /// <summary>
    /// First stage: an XML list of song ids. An unparsable result is handled as a failed request;
    /// an empty or zero-length result stops here without raising any event.
    /// </summary>
    private void httpHelper_NewListReceivedEvent(object sender, ReceivedEventArgs e)
    {
      // A missing body ends the chain silently, raising neither completion nor error.
      if (e.Result == null)
        return;

      SongInfoResult song_result = null;
      try
      {
        using (var stream = new System.IO.MemoryStream())
        {
          using (var writer = new System.IO.StreamWriter(stream))
          {
            // Trim removes whitespace before an XML declaration, which must come first in a
            // document. The replace rewrites every "utf8" in the text to "utf-8", including the
            // declaration's encoding name.
            writer.Write(e.Result.Trim().Replace("utf8", "utf-8"));
            // The writer's buffer must reach the stream before rewinding, and Position is reset
            // because writing left it at the end; otherwise the serializer would read nothing.
            writer.Flush();
            var serializer = new XmlSerializer(typeof(SongInfoResult));
            stream.Position = 0;
            // A root of another type yields null through the as cast and is dropped below.
            song_result = serializer.Deserialize(stream) as SongInfoResult;
          }
        }
      }
      catch (Exception ex)
      {
        // Parse failures go through the list error handler, so they take part in the same retry
        // toggle as network errors.
        httpHelper_NewListErrorEvent(sender, new ErrorEventArgs(ex.Message, ex));
        return;
      }
      
      if (song_result == null)
        return;
      if (song_result.Count == 0)
        return;

      // Joins ids with trailing commas and then drops the last one: ids 12 and 34 build "12,34,"
      // and send "12,34". The Count check above keeps the string non-empty for Remove.
      string songIds = string.Empty;
      foreach (SongInfo info in song_result)
      {
        songIds += info.song_id + ",";
      }

      HttpHelper httpHelper = new HttpHelper();
      httpHelper.ReceivedEvent += new HttpHelper.ReceivedEventHandler(httpHelper_NewSongsReceivedEvent);
      httpHelper.ErrorEvent += new HttpHelper.ErrorEventHandler(httpHelper_NewSongsErrorEvent);

      ParameterContainer parameters = new ParameterContainer();
      parameters.Add("r", GetRandomString());
      parameters.Add("songIds", songIds.Remove(songIds.Length - 1));
      parameters.Add("type", "mp3");
      string url = UrlHelper.ConstructUrl(RadioSongUrl, parameters);
      httpHelper.Get(url);
    }

    /// <summary>
    /// Retries once straight away with a random batch size of 5 to 14 before reporting the error;
    /// when the retry fails too, the error is only reported, and the next call may retry again.
    /// </summary>
    private void httpHelper_NewListErrorEvent(object sender, ErrorEventArgs e)
    {
      // Trace: _isRetrying goes from false to true and NewList retries; the next failure turns it
      // back to false with no retry; a third turns it true again. OnNewListError is raised in both
      // cases, after any retry has been started.
      _isRetrying = !_isRetrying;
      if (_isRetrying)
        NewList(new Random().Next(5, 15));
        if (OnNewListError != null)
        {
            OnNewListError(sender, e);
        }
    }

    private void httpHelper_NewSongsReceivedEvent(object sender, ReceivedEventArgs e)
    {
      // JSonHelper returns null on any parse failure, which the check below treats like a bad
      // answer.
      SongResult song_result = JSonHelper.Parse<SongResult>(e.Result, Encoding.Unicode);
      // A bad answer (no parse, an errorCode other than 22000, or no songs) blocks the calling
      // thread for 500 ms and asks for a new list. It raises no event and leaves _isRetrying
      // alone, so this repeats for as long as the answers stay bad.
      if (song_result == null || song_result.errorCode != 22000 || song_result.data == null || song_result.data.songList == null || song_result.data.songList.Count == 0)
      {
        System.Threading.Thread.Sleep(500);
        NewList(new Random().Next(5, 15));
        return;
      }

      // Success clears the toggle, so the next error starts with a retry.
      _isRetrying = false;
      SongList = song_result.data.songList;
      SongIndex = 0;
      // When every song is invalid, SongIndex ends at SongList.Count and a new list is requested.
      // NewList has then already set SongList and CurrentSong to null by the time
      // OnNewListCompleted fires below.
      SkipInvalid();
      if (SongIndex >= SongList.Count)
      {
        NewList(new Random().Next(5, 15));
      }
      else
      {
        CurrentSong = SongList[SongIndex];
      }
      if (OnNewListCompleted != null)
      {
        OnNewListCompleted(sender, e);
      }
    }

    /// <summary>
    /// Advances SongIndex to the first valid song at or after it, stopping at SongList.Count; does
    /// nothing when SongList is null.
    /// </summary>
    private void SkipInvalid()
    {
      while (SongList != null && SongIndex < SongList.Count && IsInvalid(SongList[SongIndex]))
      {
        SongIndex++;
      }
    }

    /// <summary>
    /// A song is invalid when it is null or when any of its link, name, artist, album or three
    /// picture fields is blank. lrcLink and songId are not checked.
    /// </summary>
    public bool IsInvalid(Song song)
    {
      if (song == null || string.IsNullOrWhiteSpace(song.showLink) || string.IsNullOrWhiteSpace(song.songName) || string.IsNullOrWhiteSpace(song.artistName) ||
        string.IsNullOrWhiteSpace(song.albumName) || string.IsNullOrWhiteSpace(song.songPicBig) || string.IsNullOrWhiteSpace(song.songPicSmall) ||
        string.IsNullOrWhiteSpace(song.songPicRadio))
      return true;

      return false;
    }

    /// <summary>
    /// Shares _isRetrying with the list error handler, so failures at either stage count in one
    /// sequence. A list failure that retries, followed by a song-details failure, ends in a report
    /// with no retry.
    /// </summary>
    private void httpHelper_NewSongsErrorEvent(object sender, ErrorEventArgs e)
    {
      _isRetrying = !_isRetrying;
      if (_isRetrying)
        NewList(new Random().Next(5, 15));
        if (OnNewListError != null)
        {
            OnNewListError(sender, e);
        }
    }

    public void BanSong()
    {
      Song song = CurrentSong;
    }

    public void SkipSong()
    {
      Song song = CurrentSong;
    }

    public void EndSong()
    {
      Song song = CurrentSong;
    }

    public void BanNextSong()
    {
      GetNextSong(true);
    }

    public void SkipNextSong()
    {
      GetNextSong(true);
    }

    public void EndNextSong()
    {
      GetNextSong(false);
    }

    /// <summary>
    /// A relateStatus equal to DISLIKE becomes LIKE and the song is posted to the collection; any
    /// other value, null included, becomes DISLIKE and a removal is posted. The local value changes
    /// before the request, and no handler reads the answer.
    /// </summary>
    public void ToggleRate()
    {
      if (CurrentSong == null)
        return;

      if (CurrentSong.relateStatus == DISLIKE)
      {
        CurrentSong.relateStatus = LIKE;
        RateSong();
      }
      else
      {
        CurrentSong.relateStatus = DISLIKE;
        UnrateSong();
      }
    }

    /// <summary>
    /// When the cache is null or empty, CurrentSong stays null as NewList left it. Completion is
    /// still raised, with this as sender and null event data.
    /// </summary>
    private void NewCachedList()
    {
      SongList = CachedSongList;
      if (SongList != null && SongList.Count > 0)
      {
        // Starts at a random song, from 0 to Count - 1.
        SongIndex = new Random().Next(SongList.Count);
        CurrentSong = SongList[SongIndex];
      }
      if (OnNewListCompleted != null)
      {
        OnNewListCompleted(this, null);
      }
    }

    private string GetRandomString()
    {
      // Produces "0." followed by 16 digits. The lower bound is inclusive, so it starts above
      // int.MinValue, whose absolute value does not fit in an int.
      return "0." + Math.Abs(new Random().Next(int.MinValue + 1, int.MaxValue)).ToString("D16");
    }

    /// <summary>
    /// Channel used until SwitchChannel or the setter changes it.
    /// </summary>
    private int _channelId = 1;
    public int ChannelId
    {
      get
      {
        return _channelId;
      }
      set
      {
        _channelId = value;
      }
    }

    private bool _isSleepMode = false;
    public bool IsSleepMode
    {
      get
      {
        return _isSleepMode;
      }
      set
      {
        _isSleepMode = value;
      }
    }

    private int _sleepMinutes = 30;
    public int SleepMinutes
    {
      get
      {
        return _sleepMinutes;
      }
      set
      {
        _sleepMinutes = value;
      }
    }

    private DateTime _sleepTime = DateTime.MinValue;
    public DateTime SleepTime
    {
      get
      {
        return _sleepTime;
      }
      set
      {
        _sleepTime = value;
      }
    }

    private bool _enableTile = true;
    public bool EnableTile
    {
      get
      {
        return _enableTile;
      }
      set
      {
        _enableTile = value;
      }
    }

    private bool _enableHub = true;
    public bool EnableHub
    {
      get
      {
        return _enableHub;
      }
      set
      {
        _enableHub = value;
      }
    }

    /// <summary>
    /// The channels handler puts OfflineChannel and ArtistChannel at the head of PublicChannelList;
    /// ConstructDefaultChannelList uses OfflineChannel alone.
    /// </summary>
    private readonly Channel PrivateChannel = new Channel() { channelId = PRIVATE_CHANNEL_ID, channelName = "私人兆赫" };
    private readonly Channel iLikeChannel = new Channel() { channelId = ILIKE_CHANNEL_ID, channelName = "红心兆赫" };
    private readonly Channel OfflineChannel = new Channel() { channelId = OFFLINE_CHANNEL_ID, channelName = "离线兆赫" };
    private readonly Channel ArtistChannel = new Channel() { channelId = ARTIST_CHANNEL_ID, channelName = "音乐人兆赫" };

    public int SongIndex
    {
      get
      {
        return _songIndex;
      }
      set
      {
        _songIndex = value;
      }
    }

    private void RateSong()
    {
      HttpHelper helper = new HttpHelper();
      helper.Post("http://ting.baidu.com/data/user/collection", SongIdParameter());
    }

    private void UnrateSong()
    {
      HttpHelper helper = new HttpHelper();
      helper.Post("http://ting.baidu.com/data/user/deleteCollection", SongIdParameter());
    }

    /// <summary>
    /// Reads CurrentSong.songId, so it needs a current song; ToggleRate checks for one before
    /// calling the rate methods.
    /// </summary>
    private ParameterContainer SongIdParameter()
    {
      ParameterContainer parameters = new ParameterContainer();
      parameters.Add("songIds", CurrentSong.songId.ToString());
      return parameters;
    }

    /// <summary>
    /// With no list it fetches a new one of default size. The offline channel re-reads
    /// CachedSongList and picks a different random index, while other channels step forward by one.
    /// Either way invalid songs are skipped, and reaching the end starts NewList instead of setting
    /// CurrentSong.
    /// </summary>
    private void GetNextSong(bool isPlaying)
    {
      if (SongList == null || SongList.Count == 0)
      {
        NewList();
        return;
      }

      if (IsOfflineChannel(ChannelId))
      {
        SongList = CachedSongList;
        if (SongList != null && SongList.Count > 0)
        {
          int index = 0;
          // With more than one song the draw repeats until it differs from the current index:
          // Count 3 and SongIndex 1 end at 0 or 2. A single song stays at 0.
          if (SongList.Count > 1)
          {
            do
            {
              index = new Random().Next(SongList.Count);
            }
            while (index == SongIndex);
          }
          SongIndex = index;
        }
      }
      else
      {
        SongIndex++;
      }

      SkipInvalid();
      if (SongIndex >= SongList.Count)
      {
        NewList();
        return;
      }

      CurrentSong = SongList[SongIndex];
    }

    public event OnGetChannelsCompleteEventHandler OnGetChannelsCompleted;
    public delegate void OnGetChannelsCompleteEventHandler();
    public event OnGetChannelsErrorEventHandler OnGetChannelsError;
    public delegate void OnGetChannelsErrorEventHandler();

    /// <summary>
    /// Asks for up to 300 public and program channels. Right after starting the request, it fills
    /// in a one-entry default list if none is loaded yet.
    /// </summary>
    public void GetPublicChannelList()
    {
      HttpHelper httpHelper = new HttpHelper();
      httpHelper.ReceivedEvent += new HttpHelper.ReceivedEventHandler(httpHelper_GetChannelsReceivedEvent);
      httpHelper.ErrorEvent += new HttpHelper.ErrorEventHandler(httpHelper_GetChannelsErrorEvent);

      ParameterContainer parameters = new ParameterContainer();
      parameters.Add("size", "300");
      parameters.Add("type", "public,program");
      parameters.Add("start", "0");
      parameters.Add("r", GetRandomString());
      string url = UrlHelper.ConstructUrl(RadioChannelsUrl, parameters);
      httpHelper.Get(url);

      ConstructDefaultChannelList();
    }

    public void SwitchChannel(int channelId)
    {
      ChannelId = channelId;
      NewList();
    }

    /// <summary>
    /// Linear scan of FavoriteChannelList by id.
    /// </summary>
    public bool IsFavoriteChannel(int channelId)
    {
      foreach (Channel channel in FavoriteChannelList)
      {
        if (channel.channelId == channelId)
          return true;
      }
      return false;
    }

    /// <summary>
    /// True for the private, offline, red-heart and artist ids: 0, -8888, -3 and -9999.
    /// </summary>
    public bool IsPrivateChannel(int channelId)
    {
      return (channelId == PRIVATE_CHANNEL_ID || IsOfflineChannel(channelId) || IsRedHeartChannel(channelId) || IsArtistChannel(channelId));
    }

    public bool IsPublicChannel(int channelId)
    {
      foreach (Channel channel in PublicChannelList)
      {
        if (channel.channelId == channelId)
          return true;
      }

      return false;
    }

    public bool IsRedHeartChannel(int channelId)
    {
      return (ILIKE_CHANNEL_ID == channelId);
    }

    public bool IsOfflineChannel(int channelId)
    {
      return (channelId == OFFLINE_CHANNEL_ID);
    }

    public bool IsArtistChannel(int channelId)
    {
      return channelId == ARTIST_CHANNEL_ID;
    }

    /// <summary>
    /// Needs errorCode 0, unlike the 22000 of the song list. The first group typed "public"
    /// replaces PublicChannelList, and the offline and artist channels are then inserted at indexes
    /// 0 and 1, so server channels [A, B] become [Offline, Artist, A, B].
    /// </summary>
    private void httpHelper_GetChannelsReceivedEvent(object sender, ReceivedEventArgs e)
    {
      ChannelResult channelResult = JSonHelper.Parse<ChannelResult>(e.Result, Encoding.Unicode);
      if (channelResult == null || channelResult.errorCode != 0 || channelResult.data == null)
        return;

      List<Channels> channelList = channelResult.data;
      foreach (Channels channels in channelList)
      {
        if (channels.channelType == "public")
        {
          PublicChannelList = channels.channels;
          break;
        }
      }
      PublicChannelList.Insert(0, OfflineChannel);
      PublicChannelList.Insert(1, ArtistChannel);

      if (OnGetChannelsCompleted != null)
      {
        OnGetChannelsCompleted();
      }
    }

    private void httpHelper_GetChannelsErrorEvent(object sender, ErrorEventArgs e)
    {
      if (OnGetChannelsError != null)
      {
        OnGetChannelsError();
      }
    }

    /// <summary>
    /// Only fills a null or empty list; a loaded list is left untouched.
    /// </summary>
    private void ConstructDefaultChannelList()
    {
      if (PublicChannelList == null || PublicChannelList.Count == 0)
      {
        PublicChannelList = new List<Channel>() { OfflineChannel };
      }
    }

    public event OnGetLyricsCompletedEventHandler OnGetLyricsCompleted;
    public delegate void OnGetLyricsCompletedEventHandler(Lyrics lyrics);

    /// <summary>
    /// No request is made without a current song or lyrics link. Only the received event is
    /// handled, so a failed lyrics request raises nothing.
    /// </summary>
    public void GetLyrics()
    {
      if (CurrentSong == null || CurrentSong.lrcLink == null)
        return;

      string lyricsUrl = BaseUrl + CurrentSong.lrcLink;
      HttpHelper httpHelper = new HttpHelper();
      httpHelper.ReceivedEvent += new HttpHelper.ReceivedEventHandler(httpHelper_GetLyricsEvent);
      httpHelper.Get(lyricsUrl);
    }

    private void httpHelper_GetLyricsEvent(object sender, ReceivedEventArgs e)
    {
      if (OnGetLyricsCompleted != null)
      {
        OnGetLyricsCompleted(new Lyrics(e.Result));
      }
    }

    public double Volume
    {
      get
      {
        return _volume;
      }
      set
      {
        _volume = value;
      }
    }

    public event OnLoginCompletedEventHandler OnLoginCompleted;
    public delegate void OnLoginCompletedEventHandler();
    public event OnLoginFailedEventHandler OnLoginFailed;
    public delegate void OnLoginFailedEventHandler();
    public bool IsLogined
    {
      get
      {
        return true;
      }
    }

    private double _volume = 0.85;

    /// <summary>
    /// Email and password are escaped into the query string, with null becoming empty. The request
    /// is posted with no parameters, and the answer arrives in httpHelper_LoginReceivedEvent.
    /// </summary>
    public void Login(string email, string password)
    {

      HttpHelper httpHelper = new HttpHelper();
      httpHelper.ReceivedEvent += new HttpHelper.ReceivedEventHandler(httpHelper_LoginReceivedEvent);
      httpHelper.ErrorEvent += new HttpHelper.ErrorEventHandler(httpHelper_LoginErrorEvent);

      string LoginUrl = string.Format(@"https://passport.baidu.com/v2/api/?login&username={0}&password={1}&isPhone=true&loginType=1&index=2&mem_pass=on&safeflg=&verifycode=",
        Uri.EscapeDataString(email ?? string.Empty), Uri.EscapeDataString(password ?? string.Empty));
      httpHelper.Post(LoginUrl);
    }

    public void Logout()
    {
      // The user is cleared locally before the logout request, whose answer no handler reads.
      User = null;
      HttpHelper httpHelper = new HttpHelper();
      httpHelper.Get(@"https://passport.baidu.com/?logout");
    }

    /// <summary>
    /// User is the data of the answer, and stays null when the answer holds no user.
    /// </summary>
    private void httpHelper_LoginReceivedEvent(object sender, ReceivedEventArgs e)
    {
      UserResult userResult = JSonHelper.Parse<UserResult>(e.Result, Encoding.Unicode);
      // OnLoginCompleted fires even when no user came back, so a non-null User is what marks a
      // successful login.
      User = userResult != null ? userResult.data : null;
      if (OnLoginCompleted != null)
      {
        OnLoginCompleted();
      }
    }

    private void httpHelper_LoginErrorEvent(object sender, ErrorEventArgs e)
    {
      if (OnLoginFailed != null)
      {
        OnLoginFailed();
      }
    }
  }
}
