/*
 * Carries a reference number and a list of uploaded blob names, and serializes itself to a JSON
 * string with the data-contract serializer, decoding the written bytes as UTF-8.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BrineNor.JPK.Contracts
{
  [DataContract]
  internal class FinishRequest
  {
    [DataMember]
    public string ReferenceNumber { get; set; }

    [DataMember]
    public List<string> AzureBlobNameList { get; } = new List<string>();

    public string ToJsonString()
    {
      DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(FinishRequest));
      MemoryStream ms = new MemoryStream();
      ser.WriteObject(ms, this);
      return Encoding.UTF8.GetString(ms.ToArray());
    }
  }
}
