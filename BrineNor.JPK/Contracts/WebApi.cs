/*
 * Defines the JSON contracts read back from the jpkmicro web API and the request whose XML forms
 * the first part of the upload body. InitResponse, GetStatusResponse and StatusResponse each parse
 * a JSON string with DataContractJsonSerializer and then keep the untouched text in Raw, so
 * callers can still see fields the contract does not map. GetStatusRequest carries the reference
 * number that the client appends to the status URL, and StatusRequest has the same shape.
 * UploadJPKRequest turns its properties into a small XML document for the multipart upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;


namespace BrineNor.JPK.Contracts
{
    #region Response and request classes 

    /// <summary>
    /// Only members marked DataMember are read from JSON. Raw is left unmarked, so it is filled by
    /// ParseJsonString and not by the serializer.
    /// </summary>
    [DataContract]
    internal class InitResponse
    {
        [DataMember]
        public int Code
        {
            get;
            set;
        }   // Code


        [DataMember]
        public string Message
        {
            get;
            set;
        }   // Message


        [DataMember]
        public string[] Errors
        {
            get;
            set;
        }   // Errors


        [DataMember]
        public string ReferenceNumber
        {
            get;
            set;
        }   // ReferenceNumber


        /// <summary>
        /// The serializer does not run constructors, so a member absent from the JSON keeps its
        /// default, here 0.
        /// </summary>
        [DataMember]
        public int TimeoutInSec
        {
            get;
            set;
        }   // TimeoutInSec


        /// <summary>
        /// Holds one entry of RequestToUploadFileList as returned by the service, with the target
        /// address, method and headers next to the file's name and length.
        /// </summary>
        [DataContract]
        public class RequestToUploadFile
        {
            [DataMember]
            public string BlobName
            {
                get;
                set;
            }   // BlobName


            [DataMember]
            public string FileName
            {
                get;
                set;
            }   // FileName


            [DataMember]
            public int ContentLength
            {
                get;
                set;
            }   // ContentLength


            [DataMember]
            public string Url
            {
                get;
                set;
            }   // Url


            [DataMember]
            public string Method
            {
                get;
                set;
            }   // Method


            [DataMember]
            public Dictionary<string, string> HeaderList
            {
                get;
                set;
            }   // HeaderList

        }   // RequestToUploadFile

        
        [DataMember]
        public List<RequestToUploadFile> RequestToUploadFileList
        {
            get;
            set;
        }   // RequestToUploadFileList


        public String Raw
        {
            get;
            set;
        }


        /// <summary>
        /// Malformed JSON makes ReadObject throw a SerializationException that is not caught here,
        /// so the caller sees the exception.
        /// </summary>
        public static InitResponse ParseJsonString(string content)
        {
            var serializer = new DataContractJsonSerializer(typeof(InitResponse));
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            var result = serializer.ReadObject(stream) as InitResponse;
            // Raw is set after deserialization, so it holds the exact text received whatever the
            // contract matched.
            result.Raw = content;
            return result;
        }   // ParseJsonString
     
    }   // InitResponse


    internal class GetStatusRequest
    {
        public string ReferenceNumber { get; set; }
    }   // GetStatusRequest


    internal class StatusRequest
    {
        public string ReferenceNumber { get; set; }
    }   // StatusRequest


    /// <summary>
    /// GetStatus parses error-status bodies with this type too, so Message, Errors and RequestId
    /// sit beside the status members. Members a given body lacks stay null or 0.
    /// </summary>
    [DataContract]
    internal class GetStatusResponse
    {
        [DataMember]
        public int Code
        {
            get;
            set;
        }   // Code


        [DataMember]
        public string Description
        {
            get;
            set;
        }   // Description


        [DataMember]
        public string Details
        {
            get;
            set;
        }   // Details


        [DataMember]
        public string Upo
        {
            get;
            set;
        }   // Upo


        [DataMember]
        public string Timestamp
        {
            get;
            set;
        }   // Timestamp


        [DataMember]
        public string Message
        {
            get;
            set;
        }   // Message


        [DataMember]
        public string[] Errors
        {
            get;
            set;
        }   // Errors


        [DataMember]
        public string RequestId
        {
            get;
            set;
        }   // RequestId


        public string Raw
        {
            get;
            set;
        }


        public static GetStatusResponse ParseJsonString(string content)
        {
            var serializer = new DataContractJsonSerializer(typeof(GetStatusResponse));
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            var result = serializer.ReadObject(stream) as GetStatusResponse;
            result.Raw = content;
            return result;
        }   // ParseJsonString

    }   // GetStatusResponse


    /// <summary>
    /// Unlike the other responses, Raw is a DataMember here. A "Raw" key in the JSON would be read
    /// first, then overwritten by ParseJsonString with the full text.
    /// </summary>
    [DataContract]
    internal class StatusResponse
    {
        [DataMember]
        public int Code
        {
            get;
            set;
        }   // Code


        [DataMember]
        public string Description
        {
            get;
            set;
        }   // Description


        [DataMember]
        public string Details
        {
            get;
            set;
        }   // Details


        [DataMember]
        public string Upo
        {
            get;
            set;
        }   // Upo


        [DataMember]
        public string Timestamp
        {
            get;
            set;
        }   // Timestamp


        [DataMember]
        public string Raw
        {
            get;
            set;
        }


        public static StatusResponse ParseJsonString(string content)
        {
            var serializer = new DataContractJsonSerializer(typeof(StatusResponse));
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
            var result = serializer.ReadObject(stream) as StatusResponse;
            result.Raw = content;
            return result;
        }   // ParseJsonString

    }   // StatusResponse


    internal class UploadJPKRequest
    {
        public string NIP { get; set; }
        public string PESEL { get; set; }
        public string ImiePierwsze { get; set; }
        public string Nazwisko { get; set; }
        public DateTime DataUrodzenia { get; set; }
        public decimal Kwota { get; set; }
        public string Email { get; set; }


        public string ToXmlString()
        {
            var result = "";
            using (MemoryStream ms = new MemoryStream())
            {
                BrineNor.Utils.XWriter xw = new BrineNor.Utils.XWriter() { OmitPI = true, Encoding = "utf-8" };
                xw.CreateDocument(ms, "JPKMicro", "http://jpk.mf.gov.pl/wzor/2018/01/23/jpkmicro");
                xw.AddXmlnsAttribute("sig", "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/");

                xw.AddElement("sig:DaneAutoryzujace");
                xw.AddTextElement("sig:NIP", this.NIP);
                xw.AddTextElement("sig:ImiePierwsze", this.ImiePierwsze);
                xw.AddTextElement("sig:Nazwisko", this.Nazwisko);
                // Only the date part is sent, for example 1980-03-07, and any time component of
                // DataUrodzenia is dropped.
                xw.AddTextElement("sig:DataUrodzenia", this.DataUrodzenia.ToString("yyyy-MM-dd"));
                xw.AddTextElement("sig:Kwota", this.Kwota);
                // Closing sig:DaneAutoryzujace here makes Email its sibling under the root, not
                // its child.
                xw.CloseElement();

                xw.AddTextElement("Email", this.Email);
                xw.CloseDocument();
                // The whole document is taken from the memory stream after CloseDocument, so
                // everything written so far is included.
                byte[] bytes = ms.ToArray();
                // 239 (0xEF) is the first byte of the UTF-8 byte order mark EF BB BF. Skipping
                // three bytes strips the mark so the string can be embedded in the multipart body
                // without a leading U+FEFF character.
                if (bytes[0] == 239)
                {
                    result = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
                }
                else
                {
                    result = Encoding.UTF8.GetString(bytes);
                }

            }   // using
            return result;
        }   // ToXmlString
    }   // UploadJPKRequest
    #endregion

}   // namespace
