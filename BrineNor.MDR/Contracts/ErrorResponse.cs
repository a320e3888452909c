/*
 * Maps a JSON array of error objects onto ErrorResponse instances with DataContractJsonSerializer.
 * WebAPIClient uses it for upload replies with status 400 or 500 and reads only the first element.
 */
namespace BrineNor.MDR.Contracts
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;

    [DataContract]
    public class ErrorResponse
    {
        [DataMember(Name = "kodBledu")]
        public int KodBledu { get; set; }

        [DataMember(Name = "opisBledu")]
        public string OpisBledu { get; set; }

        [DataMember(Name = "requestId")]
        public string RequestId { get; set; }

        [DataMember(Name = "dodatkoweInformacje")]
        public string DodatkoweInformacje { get; set; }

        /// <summary>
        /// Content is encoded as UTF-8 before reading. Malformed JSON throws from ReadObject, and a
        /// JSON null at the root comes back as null.
        /// </summary>
        public static ErrorResponse[] ParseJsonString(string content)
        {
            DataContractJsonSerializer jsonDeserializer = new DataContractJsonSerializer(typeof(ErrorResponse[]));
            return jsonDeserializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(content))) as ErrorResponse[];
        }
    }
}
