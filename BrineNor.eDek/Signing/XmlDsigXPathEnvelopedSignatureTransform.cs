using System.Security.Cryptography.Xml;
using System.Xml;

namespace BrineNor.eDek.Signing
{
    //the transform that is needed in the signature multi algorithm - excludes the signature elements from the signed content
    class XmlDsigXPathEnvelopedSignatureTransform : XmlDsigXPathTransform
    {
        //default constructor
        public XmlDsigXPathEnvelopedSignatureTransform()
        {
            //create a new xml document
            XmlDocument doc = new XmlDocument();
            //make the root element
            XmlElement path = doc.CreateElement("XPath");
            //make the xpath query element
            // The ds prefix is resolved through the xmlns:ds attribute set below, so that
            // attribute must stay on the same element.
            path.InnerText = "not(ancestor-or-self::ds:Signature)";
            //set the xml namespace
            path.SetAttribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
            //load the inner xml of the document: a function that was already implemented - LoadInnerXml is different then setting innertext of a dom element
            LoadInnerXml(path.SelectNodes("."));
        }
    }
}
