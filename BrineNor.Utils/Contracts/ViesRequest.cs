/*
 * Request body for a VAT-number check.
 */
using System.Runtime.Serialization;

namespace BrineNor.Utils.Contracts
{
    [DataContract]
    public class ViesRequest
    {
        [DataMember(Name = "countryCode", Order = 1)]
        public string CountryCode { get; set; }

        [DataMember(Name = "vatNumber", Order = 2)]
        public string VatNumber { get; set; }

        /// <summary>
        /// Order fixes the output sequence 1 to 4; with EmitDefaultValue false a null requester
        /// field is left out, so a plain check sends only countryCode and vatNumber.
        /// </summary>
        [DataMember(Name = "requesterMemberStateCode", Order = 3, EmitDefaultValue = false)]
        public string RequesterMemberStateCode { get; set; }

        [DataMember(Name = "requesterNumber", Order = 4, EmitDefaultValue = false)]
        public string RequesterNumber { get; set; }
    }

}
