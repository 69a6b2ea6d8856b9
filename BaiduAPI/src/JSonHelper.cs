/*
 * Converts between JSON text and data-contract objects with DataContractJsonSerializer, going
 * through a byte stream in a chosen encoding (UTF-8 by default). Both directions swallow every
 * exception: parsing returns default(T), which is null for classes, and serializing returns an
 * empty string. Callers see failure only as that value.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Baidu.API
{
  public static class JSonHelper
  {
    /// <summary>
    /// 转换json格式数据到对象
    /// </summary>
    public static T Parse<T>(string jsonString)
    {
      return Parse<T>(jsonString, Encoding.UTF8);
    }

    public static T Parse<T>(string jsonString, Encoding encoding)
    {
      try
      {
        // Null or empty input returns default(T) without calling the serializer.
        if (string.IsNullOrEmpty(jsonString))
          return default(T);
        using (MemoryStream ms = new MemoryStream(encoding.GetBytes(jsonString)))
        {
          return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }
      }
      catch
      {
        return default(T);
      }
    }

    /// <summary>
    /// 转换对象到json
    /// </summary>
    public static string ToString(object jsonObject)
    {
      return ToString(jsonObject, Encoding.UTF8);
    }

    public static string ToString(object jsonObject, Encoding encoding)
    {
      try
      {
        if (jsonObject == null)
          return string.Empty;
        using (MemoryStream ms = new MemoryStream())
        {
          new DataContractJsonSerializer(jsonObject.GetType()).WriteObject(ms, jsonObject);
          byte[] buffer = ms.ToArray();
          // The serializer writes UTF-8 bytes, which are decoded here with the given encoding.
          return encoding.GetString(buffer, 0, buffer.Length);
        }
      }
      catch
      {
        return string.Empty;
      }
    }
  }
}
