/*
 * Appends '?' and the container's query string to the base URL.
 */
namespace Baidu.API
{
  public class UrlHelper
  {
    public static string ConstructUrl(string url, ParameterContainer paramContainer)
    {
      return url + "?" + paramContainer.ToString();
    }
  }
}
