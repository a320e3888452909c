namespace BrineNor.MDR.Contracts
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;

    /// <summary>
    /// Members are matched to the JSON keys named in DataMember, not to the C# property names.
    /// </summary>
    [DataContract]
    public class StatusResponse
    {
        [DataMember(Name = "requestId")]
        public string RequestId { get; set; }

        // 100	Przyjęto do przetwarzania. Status 200 i Kod 100 oznacza, że żądanie o wykonanie operacji zostało przyjęte do realizacji, ale wykonanie tej operacji jeszcze się nie zakończyło.
        // 200	Operacja zakończona sukcesem
        // 300	Informacje przekazane podczas uruchomienia procesu przetwarzania spowodowały przerwanie przetwarzania dokumentu
        // 400	Do procesu nie udało się załączyć UPO
        // 500	Podczas przetwarzania wystąpił błąd
        [DataMember(Name = "kod")]
        public int Kod { get; set; }

        [DataMember(Name = "opis")]
        public string Opis { get; set; }

        /// <summary>
        /// KodBledu is an int, so a reply that leaves it out reads as 0.
        /// </summary>
        [DataMember(Name = "kodBledu")]
        public int KodBledu { get; set; }

        [DataMember(Name = "opisBledu")]
        public string OpisBledu { get; set; }

        [DataMember(Name = "dodatkoweInformacje")]
        public string DodatkoweInformacje { get; set; }

        /// <summary>
        /// Raw has no DataMember; it keeps the whole reply text, including keys this contract does
        /// not map.
        /// </summary>
        public string Raw { get; set; }

        public static StatusResponse ParseJsonString(string content)
        {
            DataContractJsonSerializer jsonDeserializer = new DataContractJsonSerializer(typeof(StatusResponse));
            // The reply is read from a UTF-8 MemoryStream because ReadObject accepts only a
            // stream.
            StatusResponse resp = (jsonDeserializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(content))) as StatusResponse);
            resp.Raw = content;
            return resp;
        }
    }
}
