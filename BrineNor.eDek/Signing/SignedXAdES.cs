/*
 * Extends SignedXml with XAdES qualifying properties for both signing and checking. When signing,
 * AddQualifyingProperties embeds the properties as a ds:Object and adds a signed reference to
 * their SignedProperties Id, and GetIdElement answers that Id so the reference can be digested.
 * When checking, LoadXml fills Certificates from KeyInfo and QualifyingProperties from the
 * signature, and CheckQualifyingProperties compares those properties with the signing certificate.
 * The static constructor registers the RSA-SHA256 signature URI with CryptoConfig before the type
 * is first used.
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
    internal class SignedXAdES : SignedXml
    {
        /// <summary>
        /// Stays null until LoadXml finds a QualifyingProperties element or AddQualifyingProperties
        /// sets it; while null, GetIdElement uses the base lookup and CheckQualifyingProperties
        /// throws.
        /// </summary>
        public XAdESQualifyingProperties QualifyingProperties;
        public X509Certificate2Collection Certificates;

        /// <summary>
        /// Declared with new, so this class and its users see this URI instead of any inherited
        /// member of that name; the signed-properties reference digest and the SHA-256 branch of
        /// CheckQualifyingProperties both use it.
        /// </summary>
        public new const string XmlDsigSHA256Url = "http://www.w3.org/2001/04/xmlenc#sha256";
        public const string XmlDsigRSASHA256Url = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        private XmlElement doc;
        private XmlElement sig;

        static SignedXAdES()
        {
            // Maps the signature method URI to a description type so SignedXml can create the
            // RSA-SHA256 digest and verifier when SignedInfo names that method.
            CryptoConfig.AddAlgorithm(typeof(System.Deployment.Internal.CodeSigning.RSAPKCS1SHA256SignatureDescription), XmlDsigRSASHA256Url);
        }

        public SignedXAdES() : base() { }

        public SignedXAdES(XmlDocument xd) : base(xd)
        {
            doc = xd.DocumentElement;
        }

        public SignedXAdES(XmlElement xe) : base(xe)
        {
            doc = xe;
        }

        private void parseQualifyingProperties(XmlElement xe)
        {
            sig = xe;
            // Searches all descendants of the signature by local name and the XAdES 1.3.2
            // namespace; only the first match is parsed, and with none the field is left
            // unassigned.
            XmlNodeList signedProperties = sig.GetElementsByTagName("QualifyingProperties", "http://uri.etsi.org/01903/v1.3.2#");

            if (signedProperties.Count >= 1)
            {
                XmlElement xmlSignedProperties = (XmlElement)signedProperties[0];
                XAdESQualifyingProperties q = new XAdESQualifyingProperties();
                q.LoadXml(xmlSignedProperties);
                QualifyingProperties = q;
            }
        }

        private void parseKeyInfo()
        {
            // Cleared rather than replaced on reload so certificates from an earlier LoadXml don't
            // remain; order follows KeyInfo, so index 0 is the first certificate of the first
            // X509Data clause.
            if(this.Certificates == null)
            {
                this.Certificates = new X509Certificate2Collection();
            }
            else
            {
                this.Certificates.Clear();
            }

            foreach (KeyInfoClause clause in KeyInfo)
            {
                if (clause is KeyInfoX509Data)
                {
                    foreach (X509Certificate2 cert in ((KeyInfoX509Data)clause).Certificates)
                    {
                        this.Certificates.Add(cert);
                    }
                }
            }
        }

        private string convertHexToSerial(string hex)
        {
            string serial = "";
            // Serials of up to 16 hex digits fit in a UInt64 and are printed in decimal, e.g.
            // "0A1F" gives "2591".
            if (hex.Length <= 16)
            {
                serial = Convert.ToUInt64(hex, 16).ToString();
            }
            else
            {
                // odczyt SerialNumber za pomoca IssuerSerial - metoda GetXml() generuje poprawnie serial, nawet jezeli nie miesci sie w Int64
                KeyInfoX509Data kix = new KeyInfoX509Data();
                kix.AddIssuerSerial("CN=Anything", hex); 
                // Only the X509SerialNumber text is read back from the generated element; if it is
                // absent the empty string is returned.
                XmlElement xmlKix = kix.GetXml();
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                nsmgr.AddNamespace("ds", XmlDsigNamespaceUrl);
                XmlNode nXmlSerialNumber = xmlKix.SelectSingleNode("//ds:X509SerialNumber", nsmgr);
                if (nXmlSerialNumber != null)
                {
                    serial = nXmlSerialNumber.InnerText;
                }
            }
            return serial;
        }

        /// <summary>
        /// Signature.Id must already be set, because it is copied into the properties and later
        /// compared by CheckQualifyingProperties.
        /// </summary>
        public void AddQualifyingProperties(XAdESQualifyingProperties qp)
        {
            QualifyingProperties = qp;
            qp.SignatureId = this.Signature.Id;
            // The properties' XML is embedded with an empty Id, MIME type and encoding on the
            // ds:Object itself.
            DataObject dataObject = new DataObject("", "", "", qp.GetXml());
            AddObject(dataObject);
            Reference reference = new Reference();
            // This reference is resolved through GetIdElement, which returns the SignedProperties
            // XML for this Id.
            reference.Uri = "#" + qp.SignedPropertiesId;
            reference.Type = "http://uri.etsi.org/01903#SignedProperties";
            reference.DigestMethod = XmlDsigSHA256Url; //jak nie sha256, to inny format danych w QualifyingProperties!!!
            // Inclusive canonical XML without comments is applied before digesting.
            reference.AddTransform(new XmlDsigC14NTransform(false));
            AddReference(reference);
        }

        /// <summary>
        /// Throws XAdESQualifyingPropertiesException at the first mismatch. Presence, the signature
        /// link and the signed reference are checked before the certificate data.
        /// </summary>
        public void CheckQualifyingProperties(X509Certificate2 cert)
        {
            if (QualifyingProperties == null)
            {
                throw new XAdESQualifyingPropertiesException("Brak elementu \"QualifyingProperties\"");
            }

            if (Signature.Id != QualifyingProperties.SignatureId)
            {
                throw new XAdESQualifyingPropertiesException("Element \"QualifyingProperties\" nie odpowiada podpisowi.");
            }


            bool propertiesSigned = false;
            foreach (Reference r in SignedInfo.References)
            {
                if (r.Type == "http://uri.etsi.org/01903#SignedProperties")
                {
                    // Substring(1) drops the leading #, e.g. "#SP1" is compared as "SP1"; an empty
                    // or missing URI never counts as signing the properties.
                    if (!string.IsNullOrEmpty(r.Uri) && r.Uri.Substring(1) == QualifyingProperties.SignedPropertiesId)
                    {
                        propertiesSigned = true;
                        break;
                    }
                }
            }
            if (!propertiesSigned)
            {
                throw new XAdESQualifyingPropertiesException("Element \"SignedProperties\" nie został podpisany.");
            }

            // The issuer is compared as the exact distinguished-name string, and the serial after
            // conversion from the certificate's hex form to decimal.
            if (cert.Issuer != QualifyingProperties.SigningCertificateIssuerName)
            {
                throw new XAdESQualifyingPropertiesException("Niezgodne dane certyfikatu: \"Issuer\"");
            }
            if (convertHexToSerial(cert.SerialNumber) != QualifyingProperties.SigningCertificateSerialNumber)
            {
                throw new XAdESQualifyingPropertiesException("Niezgodne dane certyfikatu: \"SerialNumber\"");
            }
            // For SHA-1 the certificate Thumbprint, the hex SHA-1 hash, is compared as a string;
            // SHA-256 uses GetCertHash2String; any other algorithm URI is rejected.
            if (QualifyingProperties.SigningCertificateDigestAlgorithm == XmlDsigSHA1Url)
            {
                if (cert.Thumbprint != QualifyingProperties.SigningCertificateDigestValue)
                {
                    throw new XAdESQualifyingPropertiesException("Niezgodne dane certyfikatu: \"Thumbprint\"");
                }
            }
            else if (QualifyingProperties.SigningCertificateDigestAlgorithm == XmlDsigSHA256Url)
            {
                if (cert.GetCertHash2String() != QualifyingProperties.SigningCertificateDigestValue)
                {
                    throw new XAdESQualifyingPropertiesException("Niezgodne dane certyfikatu: \"Thumbprint\"");
                }
            }
            else
            {
                throw new XAdESQualifyingPropertiesException("Niezgodne dane certyfikatu - nieznany algorytm skrótu: " + QualifyingProperties.SigningCertificateDigestAlgorithm);
            }

            return;
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement idElem = null;
            // SignedXml calls this while resolving #Id reference URIs; the SignedProperties Id is
            // answered from the parsed or added properties instead of a document search, so the
            // digest covers that XML.
            if (QualifyingProperties != null && idValue == QualifyingProperties.SignedPropertiesId)
            {
                idElem = QualifyingProperties.GetSignedPropertiesXml();
            }
            else
            {
                idElem = base.GetIdElement(document, idValue);
            }

            return idElem;
        }

        /// <summary>
        /// Hides rather than overrides SignedXml.LoadXml, so a call through a SignedXml-typed
        /// reference skips the certificate and properties parsing; base.LoadXml runs first because
        /// parseKeyInfo reads the KeyInfo it fills.
        /// </summary>
        public new void LoadXml(XmlElement xe)
        {
            base.LoadXml(xe);
            parseKeyInfo();
            parseQualifyingProperties(xe);
        }
    }
}
