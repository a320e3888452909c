using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security;

namespace BrineNor.eDek.Signing
{
    //XAdES business logic part - this class wraps the XAdES implementation provided by Presentation Tools

    class SignUtils
    {
        //A file that should be signed using the private key of this certificate
        private X509Certificate2 signingCertificate;
        //RSA provider containing cryptographic service provider
        private RSACryptoServiceProvider rsaProv;

        //Signs an XmlElement using standard enveloped signature and returns the new XmlElement
        public XmlElement SignXadesEnvelopedStd(XmlElement xdoc)
        {
            //create a new SignedXAdES object - this is the main XAdES provider class from Presentation Tools
            SignedXAdES signedXAdES = new SignedXAdES(xdoc);
            //the signature id is optional but it would be good to fixate it by generating it
            string guid = Guid.NewGuid().ToString();
            //the Id's prefix is alphanumeric
            signedXAdES.Signature.Id = "Signature-" + guid;
            //the canonicalization method should be defined
            signedXAdES.SignedInfo.CanonicalizationMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            //the signing method should be defined
            signedXAdES.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            //the signing key is the RSA key of the certificate containing the private key
            signedXAdES.SigningKey = rsaProv;
            //the key info clause could contain any XMLDsig key info, in this case we use the x509 data provided by the certificate
            KeyInfo keyInfo = new KeyInfo();
            // Only the signing certificate itself goes into KeyInfo, so a verifier must build the
            // chain to the issuer on its own.
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXAdES.KeyInfo = keyInfo;
            //add reference to signedXAdES - in this case we add reference to the entire xml document
            Reference reference = new Reference();
            //uri="" means that we reference to the entire xml document itself
            reference.Uri = "";
            //the digest method should be defined, not specifying it might result in an error
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            //transforms to apply, for the given xml type - in this case a classic envelopped signature
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            // The enveloped transform must run before canonicalization, so the Signature appended
            // below is left out of the digest. With the order swapped, the digest would cover the
            // signature element too and could not verify.
            reference.AddTransform(new XmlDsigC14NTransform(false));
            //add the reference
            signedXAdES.AddReference(reference);
            //Generates a qualifying properties block, like the recommended minimal attribute profile: signing time, signing certificate and signature policy.
            XAdESQualifyingProperties xp = new XAdESQualifyingProperties(xdoc.OwnerDocument);
            // DateTime.Now is local time, so the signing time written depends on the clock and
            // time zone of the machine doing the signing.
            xp.AddSigningTime(DateTime.Now);
            xp.AddSigningCertificate(signingCertificate);
            // Unlike the detached path in signXades, this block also carries a signature policy
            // identifier.
            xp.AddSignaturePolicyIdentifier();
            //after that the signedXAdES is complete - add and compute the signature of the xml element
            //set the qualifyingproperties to the signedXAdES, but first setup the other security properties
            signedXAdES.AddQualifyingProperties(xp);
            // The signature has to be computed before the element is appended below. Any later
            // change to xdoc breaks the digest.
            signedXAdES.ComputeSignature();
            //add the signature to the xmlelement and return
            xdoc.AppendChild(xdoc.OwnerDocument.ImportNode(signedXAdES.GetXml(), true));
            // The same element is modified in place and returned, not a copy.
            return xdoc;
        }

        //Signs an Xml Element using xpath transform specific version of enveloped signature and returns the signed element.
        public XmlElement SignXadesEnvelopedMulti(XmlElement xdoc)
        {
            //create a new SignedXAdES object - this is the main XAdES provider class from Presentation Tools
            SignedXAdES signedXAdES = new SignedXAdES(xdoc);
            //the signature id is optional but it would be good to fixate it by generating it
            string guid = Guid.NewGuid().ToString();
            //the Id's prefix is alphanumeric
            signedXAdES.Signature.Id = "Signature-" + guid;
            //the canonicalization method should be defined
            signedXAdES.SignedInfo.CanonicalizationMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            //the signing method should be defined
            signedXAdES.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            //the signing key is the RSA key of the certificate containing the private key
            signedXAdES.SigningKey = rsaProv;
            //the key info clause could contain any XMLDsig key info, in this case we use the x509 data provided by the certificate
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXAdES.KeyInfo = keyInfo;
            //add reference to signedXAdES - in this case we add reference to the entire xml document
            Reference reference = new Reference();
            //uri="" means that we reference to the entire xml document itself
            reference.Uri = "";
            //the digest method should be defined, not specifying it might result in an error
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            //transforms to apply, for the given xml type - in this case an xpath based enveloped signature
            reference.AddTransform(new XmlDsigC14NTransform(false));
            // Here canonicalization runs before the XPath filter, the reverse of
            // SignXadesEnvelopedStd. The filter then drops every node inside any ds:Signature, so
            // signatures already on the element are excluded as well.
            reference.AddTransform(new XmlDsigXPathEnvelopedSignatureTransform());
            //add the reference
            signedXAdES.AddReference(reference);
            //Generates a qualifying properties block, like the recommended minimal attribute profile: signing time, signing certificate and signature policy.
            XAdESQualifyingProperties xp = new XAdESQualifyingProperties(xdoc.OwnerDocument);
            xp.AddSigningTime(DateTime.Now);
            xp.AddSigningCertificate(signingCertificate);
            xp.AddSignaturePolicyIdentifier();
            //after that the signedXAdES is complete - add and compute the signature of the xml element
            //set the qualifyingproperties to the signedXAdES, but first setup the other security properties
            signedXAdES.AddQualifyingProperties(xp);
            signedXAdES.ComputeSignature();
            //add the signature to the xmlelement and return
            xdoc.AppendChild(xdoc.OwnerDocument.ImportNode(signedXAdES.GetXml(), true));
            // Calling this again on a returned element adds one more Signature child, and each one
            // skips all the others.
            return xdoc;
        }

        //Loads the private key and certificate into SignUtils for signing operations
        public void SetCertificate(string cert, string pin)
        {
            // The certificate must be set before any Sign method is called. Otherwise
            // signingCertificate and rsaProv stay null.
            signingCertificate = eDekCert.GetCertByThumb(cert);
            rsaProv = genRsaProv(signingCertificate, pin);
        }

        //Signs the provided Xml Element object and returns the signed element - NOTE: Xml header will be replaced by the signature's header
        public XmlElement SignXades(XmlElement xdoc)
        {
            //generate a guid for the signature elements
            string guid = Guid.NewGuid().ToString();
            //we need an object to put into - self generate the object
            DataObject data = new DataObject("Dokument-" + guid, string.Empty, string.Empty, xdoc);
            //signs using the XmlElement
            return signXades(data, guid);
        }

        //Signs the provided Xml Element object and returns the signed element - NOTE: Xml header will be replaced by the signature's header
        public XmlElement SignXadesAsXml(XmlElement xdoc)
        {
            //generate a guid for the signature elements
            string guid = Guid.NewGuid().ToString();
            //we need an object to put into - self generate the object
            DataObject data = new DataObject("Dokument-" + guid, string.Empty, string.Empty, xdoc);
            //signs using the XmlElement
            return signXades(data, guid);
        }

        //Packs the provided Xml Element object into a Base64 string for XML signing. This signMethod DOES NOT KEEP the Xml Header of the document, but is invisible to the user
        public XmlElement SignXadesAsBase64(XmlElement xdoc)
        {
            // OuterXml carries no XML declaration, which is why the header is lost.
            // InsertLineBreaks wraps the text every 76 characters.
            string encode = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xdoc.OuterXml), Base64FormattingOptions.InsertLineBreaks);
            //generate a guid for the signature elements
            string guid = Guid.NewGuid().ToString();
            //we need an object to put into - self generate the object
            string id = "Dokument-" + guid;
            // The Id is what the "#" + Id reference in signXades points at. It has to be unique
            // within the signature, and the guid takes care of that.
            DataObject data = new DataObject();
            data.Id = id; //contains a reference (this is not visible to the user)
            data.MimeType = "text/plain";
            // The Encoding and MimeType values are metadata only. The Base64 text below is what
            // gets digested, not the decoded bytes.
            data.Encoding = "http://www.w3.org/2000/09/xmldsig#base64";
            //BASE64 data container - normally we would not need this, but the XmlDsigTransform locates only XmlNodeLists
            XmlDocument xd = new XmlDocument();
            // The Base64 text is wrapped in a throwaway element because Data takes a node list.
            // Only its child text node is passed on, so the wrapper element does not appear in the
            // output.
            XmlElement dataElement = xd.CreateElement("data");
            dataElement.InnerText = encode;
            xd.AppendChild(dataElement);
            data.Data = xd.DocumentElement.ChildNodes;
            //sign using the id of the xmlinformation - document.id
            return signXades(data, guid);
        }

        //Packs the provided Xml Element object into a zipped Base64 string for XML signing. This signMethod DOES NOT KEEP the Xml Header of the document, but is invisible to the user
        public XmlElement SignXadesAsZipBase64(XmlElement xdoc)
        {
            //encode the xmldocument as a zip
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(xdoc.OuterXml);
            // The Base64 text holds a whole zip archive with one entry, "data.xml", not a bare
            // deflate stream.
            string encode = Convert.ToBase64String(compressAsZip(bytes), Base64FormattingOptions.InsertLineBreaks);
            //generate a guid for the signature elements
            string guid = Guid.NewGuid().ToString();
            //we need an object to put into - self generate the object
            string id = "Dokument-" + guid;
            DataObject data = new DataObject();
            data.Id = id; //contains a reference (this is not visible to the user)
            data.MimeType = "text/plain";
            data.Encoding = "http://www.w3.org/2000/09/xmldsig#base64";
            //BASE64 data container - normally we would not need this, but the XmlDsigTransform locates only XmlNodeLists
            XmlDocument xd = new XmlDocument();
            XmlElement dataElement = xd.CreateElement("data");
            dataElement.InnerText = encode;
            xd.AppendChild(dataElement);
            data.Data = xd.DocumentElement.ChildNodes;
            //sign using the id of the xmlinformation - document.id
            return signXades(data, guid);
        }

        //Packs the provided Xml Element object into a deflated Base64 string for XML signing. This signMethod DOES NOT KEEP the Xml Header of the document, but is invisible to the user
        public XmlElement SignXadesAsDefBase64(XmlElement xdoc)
        {
            //encode the xmldocument as a deflated stream
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(xdoc.OuterXml);
            // Raw deflate has no zlib or gzip header, so readers must inflate it without one.
            string encode = Convert.ToBase64String(compressAsDeflate(bytes), Base64FormattingOptions.InsertLineBreaks);
            //generate a guid for the signature elements
            string guid = Guid.NewGuid().ToString();
            //we need an object to put into - self generate the object
            string id = "Dokument-" + guid;
            DataObject data = new DataObject();
            data.Id = id; //contains a reference (this is not visible to the user)
            data.MimeType = "text/plain";
            data.Encoding = "http://www.w3.org/2000/09/xmldsig#base64";
            //BASE64 data container - normally we would not need this, but the XmlDsigTransform locates only XmlNodeLists
            XmlDocument xd = new XmlDocument();
            XmlElement dataElement = xd.CreateElement("data");
            dataElement.InnerText = encode;
            xd.AppendChild(dataElement);
            data.Data = xd.DocumentElement.ChildNodes;
            //sign using the id of the xmlinformation - document.id
            return signXades(data, guid);
        }

        //Generates a deflated zip 
        private byte[] compressAsZip(byte[] data)
        {
            //init
            MemoryStream memoryStream = new MemoryStream();
            // leaveOpen is true so the memory stream is still readable after the archive is
            // disposed. Disposing the archive writes the central directory, so ToArray must come
            // after the using block.
            using (ZipArchive ziparchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                // The entry stream must be closed before the archive, or the entry's data is not
                // flushed.
                using (Stream stream = ziparchive.CreateEntry("data.xml").Open())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            //return the compressed bitstream as a byte[]
            return memoryStream.ToArray();
        }

        //Generates a deflated byte[]
        private byte[] compressAsDeflate(byte[] data)
        {
            //init
            MemoryStream memoryStream = new MemoryStream();
            // leaveOpen is true so that closing the deflate stream flushes its last block without
            // closing memoryStream.
            DeflateStream deflateStream = new DeflateStream(memoryStream, CompressionMode.Compress, true);
            //write the data as a byte[]
            deflateStream.Write(data, 0, data.Length);
            // Close must run before ToArray, or the tail of the compressed data is missing.
            deflateStream.Close();
            //retrieve the data
            byte[] d = memoryStream.ToArray();
            //close the memory stream, no need anymore
            memoryStream.Close();
            //return the compressed bitstream as a byte[]
            return d;
        }

        //Signs the data provided in a DataObject, using the guid as signature id
        private XmlElement signXades(DataObject data, string guid)
        {
            //create a new SignedXAdES object - this is the main XAdES provider class from Presentation Tools
            SignedXAdES signedXAdES = new SignedXAdES();
            //the signature id is optional but it would be good to fixate it by generating it
            signedXAdES.Signature.Id = "Signature-" + guid;
            //the canonicalization method should be defined
            signedXAdES.SignedInfo.CanonicalizationMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            //the signing method should be defined
            signedXAdES.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            //KIR ONLY - the issuer of the KIR qualified certificates
            string KIRCompliance = "OID.2.5.4.97=VATPL-5260300517, CN=COPE SZAFIR - Kwalifikowany, O=Krajowa Izba Rozliczeniowa S.A., C=PL";
            // The issuer is compared as an exact string, so any change in field order or spacing
            // skips this branch.
            if (signingCertificate.Issuer == KIRCompliance)//this code segment is used for KIR certificates
            {
                //query the key container of the KIR certificate
                _ = rsaProv.CspKeyContainerInfo.Exportable;
            }
            // rsaProv was built by SetCertificate. A stale or null value is used as is.
            signedXAdES.SigningKey = rsaProv; //the signing key is the RSA key of the certificate containing the private key
            //the key info clause could contain any XMLDsig key info, in this case we use the x509 data provided by the certificate
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXAdES.KeyInfo = keyInfo;
            //Generates a qualifying properties block with the signing time and the signing certificate
            XAdESQualifyingProperties xp = new XAdESQualifyingProperties();
            // This detached form adds no signature policy identifier.
            xp.AddSigningTime(DateTime.Now);
            xp.AddSigningCertificate(signingCertificate);
            //after that the signedXAdES is complete - add and compute the signature of the xml element
            //set the qualifyingproperties to the signedXAdES, but first setup the other security properties
            signedXAdES.AddQualifyingProperties(xp);
            //add the data object to the signature
            signedXAdES.AddObject(data);
            // The reference points at the Object's Id. The Object must therefore be added before
            // ComputeSignature, or the reference cannot resolve.
            Reference reference = new Reference("#" + data.Id);
            // The Type marks the reference target as a ds:Object element.
            reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            reference.AddTransform(new XmlDsigC14NTransform(false));
            //add the reference
            signedXAdES.AddReference(reference);
            //Generate the signature
            signedXAdES.ComputeSignature();
            //Return the signature as an XmlElement - you have the document plus the signature
            return signedXAdES.GetXml();

        }

        //Signs the data provided in a DataObject, using the guid as signature id - this signXadesHacked is invisible to the user, and allows hacking the signature properties
        private XmlElement signXadesHacked(DataObject data, string guid)
        {
            //create a new SignedXAdESHacked object
            SignedXAdESHacked signedXAdES = new SignedXAdESHacked();
            //the signature id is optional but it would be good to fixate it by generating it
            signedXAdES.Signature.Id = "Signature-" + guid;
            //the canonicalization method should be defined
            signedXAdES.SignedInfo.CanonicalizationMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            //the signing method should be defined
            signedXAdES.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            signedXAdES.SigningKey = rsaProv;
            //the key info clause could contain any XMLDsig key info, in this case we use the x509 data provided by the certificate
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXAdES.KeyInfo = keyInfo;
            //Generates a qualifying properties block with the signing time and the signing certificate
            XAdESQualifyingProperties xp = new XAdESQualifyingProperties();
            xp.AddSigningTime(DateTime.Now);
            xp.AddSigningCertificate(signingCertificate);
            //after that the signedXAdES is complete - add and compute the signature of the xml element
            //set the qualifyingproperties to the signedXAdES, but first setup the other security properties
            signedXAdES.AddQualifyingProperties(xp);
            //add the data object to the signature
            signedXAdES.AddObject(data);
            Reference reference = new Reference("#" + data.Id);
            reference.Type = "http://www.w3.org/2000/09/xmldsig#Object";
            reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            reference.AddTransform(new XmlDsigC14NTransform(false));
            //add the reference
            signedXAdES.AddReference(reference);
            //Generate the signature
            signedXAdES.ComputeSignature();
            //Return the signature as an XmlElement - you have the document plus the signature
            return signedXAdES.GetXml();
        }

        //Generates a new RSACryptoServiceProvider - used internally for signing
        private RSACryptoServiceProvider genRsaProv(X509Certificate2 cert, string pin)
        {
            //there's no way to retrieve the private key info from a MS Crypto service interface, so we have to ask from the csp...
            RSACryptoServiceProvider MSrsaCSP = cert.PrivateKey as RSACryptoServiceProvider;
            //...namely: how to access the container, because implicitly its name contains some info/string about the certificate
            string providerName = MSrsaCSP.CspKeyContainerInfo.ProviderName;
            // The key container name found through the certificate's private key is reused, so the
            // new provider opens that same stored key. The PIN is then passed to that container.
            string containerName = MSrsaCSP.CspKeyContainerInfo.KeyContainerName;
            if (string.IsNullOrEmpty(containerName)) return MSrsaCSP; // no container to re-open (Mono's store): the key is used as it is
            int providerType = MSrsaCSP.CspKeyContainerInfo.ProviderType;
            //create a new security key by permitting cryptographic access
            CryptoKeySecurity sec = new CryptoKeySecurity();
            CspParameters csp;
            //init csp
            if (pin == null || pin == string.Empty)
            {
                // With no PIN, null and empty are treated the same, and any PIN prompt is left to
                // the provider.
                csp = new CspParameters(providerType, providerName, containerName);
                csp.CryptoKeySecurity = sec;
            }
            else
            {
                // The SecureString is filled one character at a time and is never disposed or made
                // read-only here.
                SecureString str = new SecureString();
                foreach (char c in pin.ToCharArray())
                {
                    str.AppendChar(c);
                }
                csp = new CspParameters(providerType, providerName, containerName, sec, str);
            }
            //Use the key pair the certificate's key is stored as (signature or key exchange)
            csp.KeyNumber = (int)MSrsaCSP.CspKeyContainerInfo.KeyNumber;
            // The key stays non-exportable, so signing runs inside the provider; it must already exist.
            csp.Flags = CspProviderFlags.UseNonExportableKey | CspProviderFlags.UseExistingKey;
            //return a new rsa crypto service provider from the info above and optionally by the pin code
            return new RSACryptoServiceProvider(csp);
        }

    }
}
