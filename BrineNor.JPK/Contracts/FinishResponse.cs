/*
 * Parses a finish-upload JSON reply into a code, a message and an error array.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BrineNor.JPK.Contracts
{
  [DataContract]
  internal class FinishResponse
  {
    [DataMember]
    public int Code { get; set; }

    [DataMember]
    public string Message { get; set; }

    [DataMember]
    public string[] Errors { get; set; }

    public string Raw { get; set; }

    public static FinishResponse ParseJsonString(string content)
    {
      DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(FinishResponse));
      var res = ser.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(content))) as FinishResponse;
      // Raw has no DataMember attribute, so the serializer never fills it; the full input text is
      // stored here so callers can see fields that the contract does not map.
      res.Raw = content;
      return res;
    }

  }
}
