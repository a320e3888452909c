/*
 * Holds either a UPO document or a JSON error reply. Upo and Raw carry no DataMember attribute, so
 * ParseJsonString fills only the error fields and Raw. SendUpoRequest sets Upo directly from the
 * body of a 200 response.
 */
namespace BrineNor.MDR.Contracts
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;

    [DataContract]
    public class UpoResponse
    {
        public string Upo { get; set; }

        [DataMember(Name = "kodBledu")]
        public int KodBledu { get; set; }

        [DataMember(Name = "opisBledu")]
        public string OpisBledu { get; set; }

        [DataMember(Name = "dodatkoweInformacje")]
        public string DodatkoweInformacje { get; set; }

        public string Raw { get; set; }

        public static UpoResponse ParseJsonString(string content)
        {
            DataContractJsonSerializer jsonDeserializer = new DataContractJsonSerializer(typeof(UpoResponse));
            UpoResponse resp = (jsonDeserializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(content))) as UpoResponse);
            resp.Raw = content;
            return resp;
        }
    }
}
