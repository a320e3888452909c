/*
 * Data contract for a list-style reply: a result holding one Entry per requested identifier, each
 * with its matched subjects or its own error, plus the request time and id. The inherited code and
 * message describe a failure of the whole call.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BrineNor.Utils.Contracts
{
    [DataContract]
    public class EntryListResponse : WLResponse
    {
        [DataContract]
        public class EntryListResult
        {
            [DataMember(Name = "entries")]
            public List<Entry> Entries { get; set; }

            [DataMember(Name = "requestDateTime")]
            public string RequestDateTime { get; set; }

            [DataMember(Name = "requestId")]
            public string RequestId { get; set; }
        }

        [DataContract]
        public class Entry
        {
            [DataMember(Name = "identifier")]
            public string Identifier { get; set; }

            [DataMember(Name = "subjects")]
            public List<FindResponse.Entity> Subjects { get; set; }

            /// <summary>
            /// Per-entry failure reuses WLResponse, so a failing entry carries its own code and
            /// message beside entries that hold subjects.
            /// </summary>
            [DataMember(Name = "error")]
            public WLResponse Error { get; set; }
        }

        [DataMember(Name = "result")]
        public EntryListResult Result { get; set; }
    }

}
