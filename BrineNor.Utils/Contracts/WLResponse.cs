/*
 * Base reply with the service's code and message. HttpStatus and Raw lack DataMember, so
 * deserialization never sets them; code such as FindResponse.ParseJsonString fills Raw.
 */
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace BrineNor.Utils.Contracts
{
    [DataContract]
    public class WLResponse
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        public int HttpStatus { get; set; }
        public string Raw { get; set; }
    }
}
