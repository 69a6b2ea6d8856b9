/*
 * Collects query parameters by name, which ToString renders as an escaped query string for
 * UrlHelper. Adding a name again replaces its value, so each name appears once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Baidu.API
{
  public class ParameterContainer
  {
    Dictionary<string, string> _parameterContainer = new Dictionary<string, string>();
    public void Add(string name, string value)
    {
      if (_parameterContainer.ContainsKey(name))
      {
        _parameterContainer[name] = value;
      }
      else
      {
        _parameterContainer.Add(name, value);
      }
    }

    public void Remove(string name)
    {
      if (_parameterContainer.ContainsKey(name))
      {
        _parameterContainer.Remove(name);
      }
    }

    public void Clear()
    {
      _parameterContainer.Clear();
    }

    public int Count
    {
      get
      {
        return _parameterContainer.Count;
      }
    }

    /// <summary>
    /// Escapes names and values with Uri.EscapeDataString and joins them with '&amp;', so size=8
    /// and type=mp3 give "size=8&amp;type=mp3"; the trailing '&amp;' is removed last.
    /// </summary>
    public override string ToString()
    {
      StringBuilder parameter = new StringBuilder();
      foreach (string name in _parameterContainer.Keys)
      {
        parameter.Append(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(_parameterContainer[name]) + "&");
      }
      // Needs at least one parameter: on an empty container Length is 0 and Remove(-1, 1) throws.
      parameter.Remove(parameter.Length - 1, 1);

      return parameter.ToString();
    }
  }
}
