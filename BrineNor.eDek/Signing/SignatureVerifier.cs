/*
 * Checks XAdES signatures found in an XML element and extracts the content they sign.
 * LoadSignedDoc collects every ds:Signature and selects the first, and SelectSignature can switch
 * to another before VerifySignature runs. VerifySignature builds a fresh SignedXAdES over the
 * stored element, loads the selected signature into it and records each failed check as a text
 * line. The read-only properties, GetVerificationErrors and GetDoc then read that SignedXAdES and
 * its certificate, so they reflect the most recent verification.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security;

namespace BrineNor.eDek.Signing
{
    class SignatureVerifier
    {
        /// <summary>
        /// Rebuilt on every VerifySignature call; the QP-prefixed properties and GetDoc read from
        /// it.
        /// </summary>
        private SignedXAdES signedXAdES;
        /// <summary>
        /// One line per failed check from the last VerifySignature; replaced at the start of each
        /// call.
        /// </summary>
        private StringBuilder errorList;
        private X509Certificate2 signingCertificate;

        private XmlElement xmlSignedDoc;
        private XmlNodeList xmlSignatureList;
        private XmlElement xmlSignature;

        public void LoadSignedDoc(XmlElement xsig)
        {
            xmlSignedDoc = xsig;
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            
            // The leading // starts the search at the root of the tree containing xsig, so
            // signatures anywhere in it are collected in document order, not only those under
            // xsig.
            xmlSignatureList = xmlSignedDoc.SelectNodes("//ds:Signature", nsmgr);
            // With no signatures this leaves xmlSignature null, which VerifySignature reports as
            // an unsigned document.
            SelectSignature(0);
        }

        public void SelectSignature(int idx)
        {
            // An index at or past the end of the list gives null rather than an exception, and
            // VerifySignature then treats the document as unsigned.
            xmlSignature = xmlSignatureList[idx] as XmlElement;
        }

        public bool VerifySignature()
        {
            bool retVal = true;
            // Checks below don't stop at the first failure: each one appends its own message and
            // clears retVal, so one call can report a bad signature value and a certificate
            // problem together.
            errorList = new StringBuilder();
            signedXAdES = new SignedXAdES(xmlSignedDoc);

            if (xmlSignature == null)
            {
                retVal = false;
                errorList.AppendLine("Dokument nie jest podpisany");
                signingCertificate = null;
            }
            else
            {
                // LoadXml must come first: it fills SignedInfo, which addPrefix walks, and the
                // Certificates collection read next.
                signedXAdES.LoadXml(xmlSignature);
                addPrefix(signedXAdES);
                // The first certificate of the first X509Data clause in KeyInfo is taken as the
                // signer's.
                signingCertificate = signedXAdES.Certificates[0];

                // With true as second argument SignedXml checks only the signature value against
                // this certificate's key, without validating the certificate itself; that is done
                // separately below.
                if (!signedXAdES.CheckSignature(signingCertificate, true))
                {
                    retVal = false;
                    errorList.AppendLine("Podpis niezgodny");
                }

                try 
                {
                    // The signing time claimed in the qualifying properties is passed with the
                    // certificate to eDekCert.VerifyCertificate; any exception it throws counts as
                    // a failure and its message is recorded.
                    DateTime dt = signedXAdES.QualifyingProperties.SigningTime;
                    eDekCert.VerifyCertificate(signingCertificate, dt);               
                }
                catch (Exception ex)
                {
                    retVal = false;
                    errorList.AppendLine(ex.Message);
                }

                try
                {
                    // Throws at the first mismatch between qualifying properties and certificate,
                    // so only that one message is recorded.
                    signedXAdES.CheckQualifyingProperties(signingCertificate);
                }
                catch (Exception ex)
                {
                    retVal = false;
                    errorList.AppendLine(ex.Message);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Rewrites every XPath transform in the signed references so its XPath element declares
        /// the ds prefix, then reloads the transform from that element; it must run before
        /// CheckSignature, which evaluates the transforms, so that expressions using ds: can
        /// resolve the prefix.
        /// </summary>
        private void addPrefix(SignedXAdES xsig)
        {
            // https://support.microsoft.com/pl-pl/help/226993/error-message-when-you-validate-xml-signatures-the-signature-is-not-v
            foreach (Reference reference in xsig.SignedInfo.References)
            {
                for (int i = 0; i < reference.TransformChain.Count; i++)
                {
                    Transform transform = reference.TransformChain[i];
                    if (transform is XmlDsigXPathTransform)
                    {
                        XmlDsigXPathTransform xpt = transform as XmlDsigXPathTransform;
                        XmlElement xpath = xpt.GetXml();
                        (xpath.FirstChild as XmlElement).SetAttribute("xmlns:ds", SignedXml.XmlDsigNamespaceUrl);
                        // SelectNodes(".") wraps the single XPath element in the node list that
                        // LoadInnerXml expects.
                        xpt.LoadInnerXml(xpath.FirstChild.SelectNodes("."));
                    }
                }
            }
        }

        public string GetVerificationErrors()
        {
            return errorList.ToString();
        }

        /// <summary>
        /// Zero before LoadSignedDoc has been called.
        /// </summary>
        public int SignatureCount { get { return xmlSignatureList == null ? 0 : xmlSignatureList.Count; } }

        /// <summary>
        /// These three QP-prefixed values come from the last verified signature and fall back to
        /// DateTime.MinValue or an empty string when it carried no QualifyingProperties.
        /// </summary>
        public DateTime QPSigningTime { get { return signedXAdES.QualifyingProperties == null ? DateTime.MinValue : signedXAdES.QualifyingProperties.SigningTime; } }
        public string QPSigningCertificateIssuerName { get { return signedXAdES.QualifyingProperties == null ? "" : signedXAdES.QualifyingProperties.SigningCertificateIssuerName; } }
        public string QPSigningCertificateIssuerSerial { get { return signedXAdES.QualifyingProperties == null ? "" : signedXAdES.QualifyingProperties.SigningCertificateSerialNumber; } }
        public X509Certificate2 SigningCertificate { get { return signingCertificate; } }
        /// <summary>
        /// Certificate properties fall back to an empty string or DateTime.MinValue when the last
        /// verification found no signature.
        /// </summary>
        public string SigningCertificateSubject { get { return signingCertificate == null ? "" : signingCertificate.Subject; } }
        public string SigningCertificateIssuer { get { return signingCertificate == null ? "" : signingCertificate.Issuer; } }
        public DateTime SigningCertificateValidTo { get { return signingCertificate == null ? DateTime.MinValue : signingCertificate.NotAfter; } }
        public DateTime SigningCertificateValidFrom { get { return signingCertificate == null ? DateTime.MinValue : signingCertificate.NotBefore; } }

        /// <summary>
        /// Uses the first reference other than SignedProperties. An empty URI means the whole
        /// document, and a "#" URI means a ds:Object. Other or missing URIs are skipped, and null comes back
        /// if nothing matches.
        /// </summary>
        public XmlElement GetDoc()
        {
            XmlElement docXml = null;
            foreach (Reference reference in signedXAdES.SignedInfo.References)
            {
                if (reference.Type == "http://uri.etsi.org/01903#SignedProperties") continue;
                if (reference.Uri == "")
                {
                    docXml = getDocWhole();
                    break;
                }
                else if (reference.Uri != null && reference.Uri.StartsWith("#"))
                {
                    docXml = getDocObject(reference.Uri);
                    break;
                }
            }
            return docXml;
        }
        
        private XmlElement getDocWhole()
        {
            // Works on a deep copy in a new document, so removing signatures leaves xmlSignedDoc
            // untouched.
            XmlDocument tmpXml = new XmlDocument();
            tmpXml.PreserveWhitespace = true;
            tmpXml.AppendChild(tmpXml.ImportNode(xmlSignedDoc, true));

            // remove all Signatures
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

            // Unlike the // search in LoadSignedDoc, this relative path matches only ds:Signature
            // elements that are direct children of the root, so nested signatures stay in the
            // result; matches are copied to a list first so removal doesn't happen while the node
            // list is being enumerated.
            foreach (XmlNode signature in tmpXml.DocumentElement.SelectNodes("ds" + ":" + "Signature", nsmgr).Cast<XmlNode>().ToList())
            {
                tmpXml.DocumentElement.RemoveChild(signature);
            }

            return tmpXml.DocumentElement;
        }

        private XmlElement getDocObject(string dokId)
        {
            XmlElement docXml = null;

            // Accepts the reference URI with or without its leading #, e.g. "#obj1" becomes
            // "obj1", which is matched against DataObject.Id.
            if (dokId.StartsWith("#"))
            {
                dokId = dokId.Substring(1);
            }

            DataObject dataObj = null;
            foreach (DataObject dobj in signedXAdES.Signature.ObjectList)
            {
                if (dobj.Id == dokId)
                {
                    dataObj = dobj;
                    break;
                }
            }

            // A reference naming an Id that no ds:Object carries throws here, unlike GetDoc's null
            // for unmatched URIs.
            if (dataObj == null)
            {
                throw new Exception("Nie znaleziono elementu <ds:Object>");
            }

            // For base64-encoded objects only the first data node is decoded; its text must be
            // UTF-8 XML, and the result is the root of a new document, detached from the
            // signature.
            if (dataObj.Encoding == SignedXml.XmlDsigBase64TransformUrl)
            {
                byte[] bytes = Convert.FromBase64String(dataObj.Data[0].InnerText);
                string dokumentStr = System.Text.Encoding.UTF8.GetString(bytes);
                XmlDocument tmpXml = new XmlDocument();
                tmpXml.PreserveWhitespace = true;
                tmpXml.LoadXml(dokumentStr);
                docXml = tmpXml.DocumentElement;
            }
            else
            {
                // Otherwise the first element among the object's data nodes is returned, and null
                // if there is none.
                foreach (Object obj in dataObj.Data)
                {
                    if (obj is XmlElement)
                    {
                        docXml = obj as XmlElement;
                        break;
                    }
                }
            }
            return docXml;
        }
    }
}
