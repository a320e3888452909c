/*
 * Data contract for a subject lookup reply, read from JSON through the DataMember names.
 * ParseJsonString passes the text to RestClient.Deserialize and then keeps the same text in Raw,
 * which the serializer never fills because Raw has no DataMember. The result nests an EntityItem
 * whose Entity records hold identifiers, addresses, register dates and bases, account numbers and
 * three person lists typed as EntityPerson.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using BrineNor.Utils.Services;


namespace BrineNor.Utils.Contracts
{
    [DataContract]
    public class FindResponse : WLResponse
    {
        [DataContract]
        public class EntityItem
        {
            /// <summary>
            /// Both a single subject and a subject list are mapped, so either shape of reply
            /// deserializes into this one type; the member absent from the JSON stays null.
            /// </summary>
            [DataMember(Name = "subject")]
            public Entity Subject { get; set; }

            [DataMember(Name = "subjects")]
            public List<Entity> Subjects { get; set; }

            [DataMember(Name = "requestDateTime")]
            public string RequestDateTime { get; set; }

            [DataMember(Name = "requestId")]
            public string RequestId { get; set; }
        }

        [DataContract]
        public class Entity
        {
            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "nip")]
            public string Nip { get; set; }

            [DataMember(Name = "statusVat")]
            public string StatusVat { get; set; }

            [DataMember(Name = "regon")]
            public string Regon { get; set; }

            [DataMember(Name = "pesel")]
            public string Pesel { get; set; }

            [DataMember(Name = "krs")]
            public string Krs { get; set; }

            [DataMember(Name = "residenceAddress")]
            public string ResidenceAddress { get; set; }

            [DataMember(Name = "workingAddress")]
            public string WorkingAddress { get; set; }

            [DataMember(Name = "representatives")]
            public List<EntityPerson> Representatives { get; set; }

            [DataMember(Name = "authorizedClerks")]
            public List<EntityPerson> AuthorizedClerks { get; set; }

            [DataMember(Name = "partners")]
            public List<EntityPerson> Partners { get; set; }

            /// <summary>
            /// Register dates stay raw strings, so nothing in this contract parses or validates
            /// their format.
            /// </summary>
            [DataMember(Name = "registrationLegalDate")]
            public string RegistrationLegalDate { get; set; }

            [DataMember(Name = "registrationDenialDate")]
            public string RegistrationDenialDate { get; set; }

            [DataMember(Name = "registrationDenialBasis")]
            public string RegistrationDenialBasis { get; set; }

            [DataMember(Name = "restorationDate")]
            public string RestorationDate { get; set; }

            [DataMember(Name = "restorationBasis")]
            public string RestorationBasis { get; set; }

            [DataMember(Name = "removalDate")]
            public string RemovalDate { get; set; }

            [DataMember(Name = "removalBasis")]
            public string RemovalBasis { get; set; }

            [DataMember(Name = "exemptionSmeDate")]
            public string ExemptionSmeDate { get; set; }

            /// <summary>
            /// Account numbers are plain strings kept in the order of the JSON array; no formatting
            /// or checking is done here.
            /// </summary>
            [DataMember(Name = "accountNumbers")]
            public List<string> AccountNumbers { get; set; }

            /// <summary>
            /// A non-nullable bool: if the field is missing from the JSON it reads as false, not as
            /// unknown.
            /// </summary>
            [DataMember(Name = "hasVirtualAccounts")]
            public bool HasVirtualAccounts { get; set; }
        }

        [DataContract]
        public class Person
        {
            [DataMember(Name = "firstName")]
            public string FirstName { get; set; }

            [DataMember(Name = "lastName")]
            public string LastName { get; set; }

            [DataMember(Name = "pesel")]
            public string Pesel { get; set; }

            [DataMember(Name = "nip")]
            public string Nip { get; set; }
        }

        [DataContract]
        public class EntityPerson : Person
        {
            [DataMember(Name = "companyName")]
            public string CompanyName { get; set; }
        }

        [DataMember(Name = "result")]
        public EntityItem Result { get; set; }

        /// <summary>
        /// Deserializes content and then sets Raw to that same string, so callers can log or
        /// re-read the exact reply; HttpStatus is left unset here.
        /// </summary>
        public static FindResponse ParseJsonString(string content)
        {
            var resp = RestClient.Deserialize<FindResponse>(content);
            resp.Raw = content;
            return resp;
        }
    }

}
