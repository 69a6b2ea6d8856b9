/*
 * Checks how Lyrics parses timed lyric text and which lines it reports as the play position moves.
 * Text with no time tags at all ends up with no lines and no title.
 */
using System;
using Baidu.API;
using Xunit;

namespace BaiduFM.Tests
{
  public class LyricsTests
  {
    [Fact]
    public void ParsesTitleAndFollowsThePosition()
    {
      // Each time tag becomes its own entry and the entries sort by time: intro 5s (0), chorus 10s
      // (1), verse 20.5s (2), chorus 30s (3). The untagged "plain text" line gives no entry.
      var lyrics = new Lyrics("[ti:Morning]\r\n[ar:Someone]\r\n[00:10.00][00:30.00]chorus\r\n[00:20.50]verse\r\n[00:05.00]intro\r\nplain text\r\n");
      Assert.Equal("Morning", lyrics.Title);

      lyrics.Refresh(TimeSpan.FromSeconds(1));
      Assert.Equal(-1, lyrics.CurrentIndex);
      Assert.Equal("", lyrics.CurrentLyrics);
      Assert.Equal("intro", lyrics.NextLyrics);

      lyrics.Refresh(TimeSpan.FromSeconds(12));
      Assert.Equal(1, lyrics.CurrentIndex);
      Assert.Equal("chorus", lyrics.CurrentLyrics);
      Assert.Equal("verse", lyrics.NextLyrics);

      lyrics.Refresh(TimeSpan.FromSeconds(20.5));
      Assert.Equal("verse", lyrics.CurrentLyrics);

      // Past the last time, the index stays on the final entry and there is no next line.
      lyrics.Refresh(TimeSpan.FromMinutes(5));
      Assert.Equal(3, lyrics.CurrentIndex);
      Assert.Equal("chorus", lyrics.CurrentLyrics);
      Assert.Equal("", lyrics.NextLyrics);
    }

    [Theory]
    [InlineData("")]
    [InlineData(null)]
    [InlineData("<html>not found</html>")]
    public void TextWithoutTimeTagsHasNoLines(string text)
    {
      var lyrics = new Lyrics(text);
      lyrics.Refresh(TimeSpan.FromSeconds(3));
      Assert.Equal(-1, lyrics.CurrentIndex);
      Assert.Equal("", lyrics.CurrentLyrics);
      Assert.Equal("", lyrics.NextLyrics);
      Assert.Null(lyrics.Title);
    }
  }
}
