/*
 * Result wrapper pairing a UserQuery, an errorCode and User data.
 */
namespace Baidu.API
{
  public class UserResult
  {
    public UserQuery query { get; set; }

    public int errorCode { get; set; }

    public User data { get; set; }
  }

  public class UserQuery
  {
    public string r { get; set; }
  }
}
