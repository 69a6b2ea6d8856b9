/*
 * Plain property bag for a user's account and profile details, serialized and reloaded as part of
 * FM state through JSonHelper.
 */
namespace Baidu.API
{
  public class User
  {
    /// <summary>
    /// All values are kept as strings or untyped objects, with no conversion or validation here.
    /// </summary>
    public string userId { get; set; }
    public string userName { get; set; }
    public string bdName { get; set; }
    public object bdNameInvalid { get; set; }
    public string bdEmail { get; set; }
    public string bdMobile { get; set; }
    public string nickName { get; set; }
    public string userType { get; set; }
    public string gender { get; set; }
    public string avatar { get; set; }
    public string avatarMini { get; set; }
    public string avatarSmall { get; set; }
    public string tingAge { get; set; }
    public object tingLevel { get; set; }
    public string tingMoney { get; set; }
    public object noticeCount { get; set; }
    public object messageCount { get; set; }
  }
}
