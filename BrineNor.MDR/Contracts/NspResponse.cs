/*
 * Deserializes a JSON status reply and keeps the unparsed text next to it. Raw has no DataMember
 * attribute, so the serializer never fills it, and ParseJsonString sets it after reading.
 */
namespace BrineNor.MDR.Contracts
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;

    [DataContract]
    public class NspResponse
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "kodBledu")]
        public int KodBledu { get; set; }

        [DataMember(Name = "opisBledu")]
        public string OpisBledu { get; set; }

        [DataMember(Name = "requestId")]
        public string RequestId { get; set; }

        [DataMember(Name = "dodatkoweInformacje")]
        public string DodatkoweInformacje { get; set; }

        public string Raw { get; set; }

        /// <summary>
        /// SendNspRequest turns any exception thrown here into a WebAPIException that carries the
        /// HTTP status and body.
        /// </summary>
        public static NspResponse ParseJsonString(string content)
        {
            DataContractJsonSerializer jsonDeserializer = new DataContractJsonSerializer(typeof(NspResponse));
            NspResponse resp = (jsonDeserializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(content))) as NspResponse);
            resp.Raw = content;
            return resp;
        }
    }
}
