/*
 * Changes how ds:Object elements whose Id starts with "Dokument" are written: each gets an empty
 * default namespace declaration, a ds prefix with its declaration, and its first child loses its
 * xmlns attribute. GetXml applies this to the emitted signature and GetIdElement to the element it
 * returns for digesting, so both work from the same form of the object.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security;

namespace BrineNor.eDek.Signing
{
    internal class SignedXAdESHacked : SignedXAdES
    { 
        public SignedXAdESHacked() : base() { }

        public SignedXAdESHacked(XmlDocument xd) : base(xd) { }

        public SignedXAdESHacked(XmlElement xe) : base(xe) { }

        /// <summary>
        /// Hides the inherited GetXml, so the rewrite happens only when called through this type;
        /// only the first matching ds:Object is changed.
        /// </summary>
        public new XmlElement GetXml()
        {
            XmlElement xmlSignature = base.GetXml();

            foreach (XmlNode elem in xmlSignature.GetElementsByTagName("Object", XmlDsigNamespaceUrl))
            {
                XmlElement xObj = (XmlElement)elem;
                if (xObj.GetAttribute("Id").StartsWith("Dokument"))
                {
                    xObj.SetAttribute("xmlns", "");
                    xObj.SetAttribute("xmlns:ds", XmlDsigNamespaceUrl);
                    xObj.Prefix = "ds";
                    xObj.FirstChild.Attributes.RemoveNamedItem("xmlns");
                    break;
                }
            }

            return xmlSignature;
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement idElem = null;
            if (QualifyingProperties != null && idValue == QualifyingProperties.SignedPropertiesId)
            {
                idElem = QualifyingProperties.GetSignedPropertiesXml();
            }
            else if (idValue.StartsWith("Dokument"))
            {
                foreach (DataObject data in Signature.ObjectList)
                {
                    if (data.GetXml().GetAttribute("Id") == idValue)
                    {
                        idElem = data.GetXml();
                        idElem.SetAttribute("xmlns", "");
                        idElem.SetAttribute("xmlns:ds", XmlDsigNamespaceUrl);
                        idElem.Prefix = "ds";
                        idElem.FirstChild.Attributes.RemoveNamedItem("xmlns");
                        break;
                    }
                }

                if (idElem == null)
                {
                    idElem = base.GetIdElement(document, idValue);
                }
            }
            else
            {
                idElem = base.GetIdElement(document, idValue);
            }

            return idElem;
        }
    }
}
