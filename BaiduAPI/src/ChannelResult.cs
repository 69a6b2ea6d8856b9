/*
 * Data contracts for the JSON answer to the channel-list request, filled by
 * DataContractJsonSerializer through JSonHelper. ChannelResult carries an error code, a query
 * block and a list of Channels groups. Each group names its channelType and count, and holds
 * Channel entries made of an id and a name.
 */
using System.Collections.Generic;

namespace Baidu.API
{
  [System.Runtime.Serialization.DataContract]
  public class Channel
  {
    [System.Runtime.Serialization.DataMember]
    public int channelId { get; set; }
    [System.Runtime.Serialization.DataMember]
    public string channelName { get; set; }
  }

  [System.Runtime.Serialization.DataContract]
  public class Channels
  {
    [System.Runtime.Serialization.DataMember]
    public string channelType { get; set; }
    [System.Runtime.Serialization.DataMember]
    public int count { get; set; }
    [System.Runtime.Serialization.DataMember]
    public List<Channel> channels { get; set; }
  }

  [System.Runtime.Serialization.DataContract]
  public class QueryResult
  {
    [System.Runtime.Serialization.DataMember]
    public string size { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string type { get; set; }

    [System.Runtime.Serialization.DataMember]
    public string start { get; set; }
  }

  [System.Runtime.Serialization.DataContract]
  public class ChannelResult
  {
    [System.Runtime.Serialization.DataMember]
    public QueryResult query { get; set; }

    /// <summary>
    /// FM accepts the answer only when this is 0.
    /// </summary>
    [System.Runtime.Serialization.DataMember]
    public int errorCode { get; set; }

    [System.Runtime.Serialization.DataMember]
    public List<Channels> data { get; set; }

  }
}
