// Web reference: client proxy of the UBD services, production (UslugiUBD, SOAP 1.1 document/literal;
// messages in https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd, SOAPAction urn:<operation>).
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace BrineNor.eDek.ubd.bramka
{
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "UslugiUBDSoapBinding", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/")]
    public partial class UslugiUBD : SoapHttpClientProtocol
    {
        /// <summary>
        /// Invoke posts to Url as it stands at call time, so an instance can be pointed elsewhere
        /// by assigning Url before calling.
        /// </summary>
        public UslugiUBD()
        {
            this.Url = "https://bramka.e-deklaracje.mf.gov.pl/uslugi/ubd/";
        }

        /// <summary>
        /// Bare parameter style puts the DokumentPytanie element straight into the SOAP Body, with
        /// no operation wrapper. Invoke returns the reply's values in an array whose slot 0 is the
        /// deserialized DokumentOdpowiedz, and a SOAP fault surfaces as a SoapException instead of
        /// a result.
        /// </summary>
        [SoapDocumentMethod("urn:WyslijDokumentZbiorczy", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("DokumentOdpowiedz", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")]
        public DokumentOdpowiedz WyslijDokumentZbiorczy([XmlElement("DokumentPytanie", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")] DokumentPytanie pytanie)
        {
            return (DokumentOdpowiedz)this.Invoke("WyslijDokumentZbiorczy", new object[] { pytanie })[0];
        }

        /// <summary>
        /// The message shapes are the same as in WyslijDokumentZbiorczy; only the SOAPAction and
        /// the name given to Invoke differ, and those alone select the operation.
        /// </summary>
        [SoapDocumentMethod("urn:WyslijNiepodpisanyDokumentZbiorczy", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("DokumentOdpowiedz", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")]
        public DokumentOdpowiedz WyslijNiepodpisanyDokumentZbiorczy([XmlElement("DokumentPytanie", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")] DokumentPytanie pytanie)
        {
            return (DokumentOdpowiedz)this.Invoke("WyslijNiepodpisanyDokumentZbiorczy", new object[] { pytanie })[0];
        }

        [SoapDocumentMethod("urn:PobierzUpo", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("PobierzUpoOdpowiedz", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")]
        public PobierzUpoOdpowiedz PobierzUpo([XmlElement("PobierzUpoPytanie", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")] PobierzUpoPytanie pytanie)
        {
            return (PobierzUpoOdpowiedz)this.Invoke("PobierzUpo", new object[] { pytanie })[0];
        }
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")]
    public partial class DokumentPytanie
    {
        /// <summary>
        /// XmlSerializer writes these raw bytes as Base64 text and decodes them on reading, so
        /// callers assign the document's bytes, not an already encoded string.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] Dokument;
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")]
    public partial class DokumentOdpowiedz
    {
        /// <summary>
        /// Public fields map to child elements of the same case-sensitive name in the type's
        /// namespace; an element missing from the reply leaves the field null, or 0 for the int
        /// status.
        /// </summary>
        public string refId;
        public int status;
        public string statusOpis;
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")]
    public partial class PobierzUpoPytanie
    {
        public string NumerReferencyjny;
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd")]
    public partial class PobierzUpoOdpowiedz
    {
        /// <summary>
        /// Upo gets the element's text, so a UPO sent as escaped XML arrives as an XML string,
        /// which the caller must parse.
        /// </summary>
        public string Upo;
        public int Status;
        public string StatusOpis;
    }
}
