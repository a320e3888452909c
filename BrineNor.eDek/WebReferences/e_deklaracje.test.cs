// Web reference: client proxy of the e-Deklaracje gateway, test environment (GateService, SOAP 1.1
// document/literal; messages in https://bramka.e-deklaracje.mf.gov.pl/xsd, SOAPAction urn:<operation>).
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace BrineNor.eDek.e_deklaracje.test
{
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "GateServiceSOAP11Binding", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/")]
    public partial class GateService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Differs from the production proxy only in this test endpoint; the XML namespace,
        /// SOAPAction values and message shapes are identical.
        /// </summary>
        public GateService()
        {
            this.Url = "https://test-bramka.edeklaracje.gov.pl/uslugi/dokumenty/";
        }

        /// <summary>
        /// These types live in their own namespace and are distinct from the production ones, so a
        /// request built for one proxy cannot be passed to the other, even though both serialize to
        /// the same XML.
        /// </summary>
        [SoapDocumentMethod("urn:sendDocument", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("sendDocumentResponse", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
        public sendDocumentResponse sendDocument([XmlElement("sendDocument", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")] sendDocument sendDocument1)
        {
            // The first and only element of Invoke's result is the response body, cast to this
            // namespace's type.
            return (sendDocumentResponse)this.Invoke("sendDocument", new object[] { sendDocument1 })[0];
        }

        [SoapDocumentMethod("urn:sendUnsignDocument", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("sendUnsignDocumentResponse", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
        public sendUnsignDocumentResponse sendUnsignDocument([XmlElement("sendUnsignDocument", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")] sendUnsignDocument sendUnsignDocument1)
        {
            // Returns refId, status and statusOpis for an unsigned document sent to the test
            // endpoint.
            return (sendUnsignDocumentResponse)this.Invoke("sendUnsignDocument", new object[] { sendUnsignDocument1 })[0];
        }

        [SoapDocumentMethod("urn:sendDocumentWithAttachment", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("sendDocumentWithAttachmentResponse", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
        public sendDocumentWithAttachmentResponse sendDocumentWithAttachment([XmlElement("sendDocumentWithAttachment", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")] sendDocumentWithAttachment sendDocumentWithAttachment1)
        {
            // The document and its attachment go out in one message; a fault from the service is
            // thrown rather than returned.
            return (sendDocumentWithAttachmentResponse)this.Invoke("sendDocumentWithAttachment", new object[] { sendDocumentWithAttachment1 })[0];
        }

        [SoapDocumentMethod("urn:requestUPO", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("requestUPOResponse", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
        public requestUPOResponse requestUPO([XmlElement("requestUPO", Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")] requestUPO requestUPO1)
        {
            // Fetches the receipt for a reference number returned by one of the send calls.
            return (requestUPOResponse)this.Invoke("requestUPO", new object[] { requestUPO1 })[0];
        }
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendDocument
    {
        /// <summary>
        /// Holds raw bytes; the serializer does the base64 encoding.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] document;
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendUnsignDocument
    {
        [XmlElement(DataType = "base64Binary")]
        public byte[] document;
        /// <summary>
        /// Sent only when languageSpecified is true, and XmlIgnore keeps that flag itself out of
        /// the XML.
        /// </summary>
        public sendUnsignDocumentLanguage language;
        [XmlIgnore]
        public bool languageSpecified;
        /// <summary>
        /// Omitted from the request unless signatureTypeSpecified is set to true.
        /// </summary>
        public sendUnsignDocumentSignatureType signatureType;
        [XmlIgnore]
        public bool signatureTypeSpecified;
    }

    /// <summary>
    /// The values pl, en and de appear verbatim in the XML.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public enum sendUnsignDocumentLanguage { pl, en, de }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public enum sendUnsignDocumentSignatureType { PIT, MPO }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendDocumentWithAttachment
    {
        /// <summary>
        /// attachment comes before document on the wire because of declaration order.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] attachment;
        [XmlElement(DataType = "base64Binary")]
        public byte[] document;
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class requestUPO
    {
        public string refId;
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendDocumentResponse
    {
        /// <summary>
        /// Reply elements fill these fields by name; any that are absent leave null or 0.
        /// </summary>
        public string refId;
        public int status;
        public string statusOpis;
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendUnsignDocumentResponse
    {
        public string refId;
        public int status;
        public string statusOpis;
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class sendDocumentWithAttachmentResponse
    {
        public string refId;
        public int status;
        public string statusOpis;
    }

    [XmlType(AnonymousType = true, Namespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd")]
    public partial class requestUPOResponse
    {
        /// <summary>
        /// Holds the receipt as text, or null when the reply omits it.
        /// </summary>
        public string upo;
        public int status;
        public string statusOpis;
    }
}
