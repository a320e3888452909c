/*
 * Maps the JSON reply of the WL bank-account check to objects: ParseJsonString deserializes the
 * text through RestClient and keeps the original text in Raw. Result carries the assignment
 * answer, the request time and the request identifier.
 */
using System.Runtime.Serialization;
using BrineNor.Utils.Services;

namespace BrineNor.Utils.Contracts
{
    /// <summary>Sprawdzenie numeru rachunku bankowego (Wyszukiwarka VAT).</summary>
    [DataContract]
    public class CheckResponse : WLResponse
    {
        [DataMember(Name = "result")]
        public EntityCheck Result { get; set; }

        public static CheckResponse ParseJsonString(string content)
        {
            var r = RestClient.Deserialize<CheckResponse>(content);
            r.Raw = content;
            return r;
        }

        [DataContract]
        public class EntityCheck
        {
            /// <summary>
            /// Kept as text exactly as received; WPChecker copies it unchanged into
            /// KontoPrzypisane.
            /// </summary>
            [DataMember(Name = "accountAssigned")]
            public string AccountAssigned { get; set; }

            [DataMember(Name = "requestDateTime")]
            public string RequestDateTime { get; set; }   // "dd-MM-yyyy HH:mm:ss"

            [DataMember(Name = "requestId")]
            public string RequestId { get; set; }
        }
    }
}
