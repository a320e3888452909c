/*
 * Turns a JSON upload reply into typed fields and keeps the original text beside them.
 * ParseJsonString encodes the string as UTF-8, deserializes it with DataContractJsonSerializer,
 * then stores the input in Raw.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BrineNor.JPK.Contracts
{
    [DataContract()]
    class UploadJPKResponse
    {
        [DataMember()]
        public string ReferenceNumber { get; set; }
        [DataMember(IsRequired = false)]
        public string ReceiveDateTime { get; set; }
        /// <summary>
        /// When the reply omits Code, it stays at the int default of 0.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int Code { get; set; }
        [DataMember(IsRequired = false)]
        public string Message { get; set; }
        [DataMember(IsRequired = false)]
        public string[] Errors { get; set; }
        [DataMember(IsRequired = false)]
        public string RequestId { get; set; }
        /// <summary>
        /// Raw has no DataMember attribute, so the serializer neither reads nor writes it; only
        /// ParseJsonString fills it.
        /// </summary>
        public string Raw { get; set; }

        public static UploadJPKResponse ParseJsonString(string content)
        {
            var response = (new DataContractJsonSerializer(typeof(UploadJPKResponse)).ReadObject(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)))) as UploadJPKResponse;
            response.Raw = content;

            return response;
        }
    }
}
