/*
 * Name-to-value store for HTTP headers. Adding an existing name overwrites its value instead of
 * throwing, and removing an absent name does nothing.
 */
using System.Collections.Generic;

namespace Baidu.API
{
  public class HeaderContainer
  {
    /// <summary>
    /// Uses the default string comparer, so names are case-sensitive and "Accept" and "accept" are
    /// separate entries.
    /// </summary>
    Dictionary<string, string> _headerContainer = new Dictionary<string, string>();

    public void Add(string name, string value)
    {
      if (_headerContainer.ContainsKey(name))
      {
        _headerContainer[name] = value;
      }
      else
      {
        _headerContainer.Add(name, value);
      }
    }

    public void Remove(string name)
    {
      if (_headerContainer.ContainsKey(name))
      {
        _headerContainer.Remove(name);
      }
    }

    public void Clear()
    {
      _headerContainer.Clear();
    }

    public int Count
    {
      get
      {
        return _headerContainer.Count;
      }
    }
  }
}
