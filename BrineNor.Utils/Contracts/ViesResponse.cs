/*
 * Data contract for a VAT-number check reply. It does not derive from WLResponse, so it declares
 * its own HttpStatus and Raw, which carry no DataMember and are never set by the serializer.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BrineNor.Utils.Contracts
{
    [DataContract]
    public class ViesResponse
    {
        [DataContract]
        public class ErrorWrapper
        {
            [DataMember(Name = "error")]
            public string Error { get; set; }

            [DataMember(Name = "message")]
            public string Message { get; set; }
        }

        [DataMember(Name = "countryCode")]
        public string CountryCode { get; set; }

        [DataMember(Name = "vatNumber")]
        public string VatNumber { get; set; }

        [DataMember(Name = "requestDate")]
        public string RequestDate { get; set; }

        /// <summary>
        /// Two nullable flags map isValid and valid, so either spelling in a reply is read, and a
        /// missing one stays null rather than false.
        /// </summary>
        [DataMember(Name = "isValid")]
        public bool? IsValid { get; set; }

        [DataMember(Name = "valid")]
        public bool? Valid { get; set; }

        [DataMember(Name = "userError")]
        public string UserError { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "address")]
        public string Address { get; set; }

        [DataMember(Name = "requestIdentifier")]
        public string RequestIdentifier { get; set; }

        [DataMember(Name = "actionSucceed")]
        public bool? ActionSucceed { get; set; }

        /// <summary>
        /// Error list from the reply, each item with an error code and a message; null when the
        /// reply has none.
        /// </summary>
        [DataMember(Name = "errorWrappers")]
        public List<ErrorWrapper> ErrorWrappers { get; set; }

        public int HttpStatus { get; set; }
        public string Raw { get; set; }
    }

}
