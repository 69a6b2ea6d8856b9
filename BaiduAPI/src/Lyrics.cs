using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Baidu.API
{
  /// <summary>
  /// Lyrics parsed from LRC text: "[ti:Title]" gives the title, and each "[mm:ss.xx]" tag on a
  /// line gives one timed line. Lines are kept in time order; text that is not LRC gives none.
  /// </summary>
  public class Lyrics
  {
    private static readonly Regex TimeTag = new Regex(@"\[(\d+):(\d+(?:\.\d+)?)\]");
    private static readonly Regex TitleTag = new Regex(@"^\s*\[ti:(.*)\]\s*$", RegexOptions.IgnoreCase);
    private readonly List<KeyValuePair<TimeSpan, string>> _lines = new List<KeyValuePair<TimeSpan, string>>();

    public string Title { get; private set; }

    /// <summary>
    /// Index of the line sung at the last Refresh position; -1 before the first line.
    /// </summary>
    public int CurrentIndex { get; private set; }

    public string CurrentLyrics
    {
      get { return LineAt(CurrentIndex); }
    }

    public string NextLyrics
    {
      get { return LineAt(CurrentIndex + 1); }
    }

    public Lyrics(string lrc)
    {
      CurrentIndex = -1;
      foreach (string line in (lrc ?? string.Empty).Split('\n'))
      {
        Match title = TitleTag.Match(line);
        if (title.Success)
        {
          Title = title.Groups[1].Value.Trim();
          continue;
        }
        MatchCollection tags = TimeTag.Matches(line);
        if (tags.Count == 0)
          continue;
        string text = line.Substring(tags[tags.Count - 1].Index + tags[tags.Count - 1].Length).Trim();
        foreach (Match tag in tags)
        {
          TimeSpan time = TimeSpan.FromMinutes(int.Parse(tag.Groups[1].Value)) +
            TimeSpan.FromSeconds(double.Parse(tag.Groups[2].Value, CultureInfo.InvariantCulture));
          _lines.Add(new KeyValuePair<TimeSpan, string>(time, text));
        }
      }
      // OrderBy is stable: lines with the same time stay in the order they were written.
      List<KeyValuePair<TimeSpan, string>> sorted = _lines.OrderBy(l => l.Key).ToList();
      _lines.Clear();
      _lines.AddRange(sorted);
    }

    public void Refresh(TimeSpan position)
    {
      int index = -1;
      while (index + 1 < _lines.Count && _lines[index + 1].Key <= position)
      {
        index++;
      }
      CurrentIndex = index;
    }

    private string LineAt(int index)
    {
      return index >= 0 && index < _lines.Count ? _lines[index].Value : string.Empty;
    }
  }
}
