/*
 * Data contract for a status reply: result.subject carries the queried nip, its statusVat text and
 * the request and response stamps, all as raw strings. Code, Message, HttpStatus and Raw come from
 * WLResponse.
 */
using System.Runtime.Serialization;

namespace BrineNor.Utils.Contracts
{
    [DataContract]
    public class StatusResponse : WLResponse
    {
        [DataContract]
        public class StatusResult
        {
            [DataMember(Name = "subject")]
            public StatusSubject Subject { get; set; }
        }

        [DataContract]
        public class StatusSubject
        {
            [DataMember(Name = "nip")]
            public string Nip { get; set; }

            [DataMember(Name = "statusVat")]
            public string StatusVat { get; set; }

            /// <summary>
            /// Kept as the reply's text; no date parsing happens in this contract.
            /// </summary>
            [DataMember(Name = "requestedDate")]
            public string RequestedDate { get; set; }

            [DataMember(Name = "responseDateTime")]
            public string ResponseDateTime { get; set; }

            [DataMember(Name = "requestId")]
            public string RequestId { get; set; }
        }

        [DataMember(Name = "result")]
        public StatusResult Result { get; set; }
    }

}
