using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace BrineNor.eDek.Signing
{
	//<xades:QualifyingProperties>
	//	<xades:SignedProperties>
	//		<xades:SignedSignatureProperties>
	//			<xades:SigningTime>
	//			<xades:SigningCertificate>
	//				<xades:Cert> (1 Cert)
	//				<xades:CertDigest>
	//					<ds:DigestMethod>
	//					<ds:DigestValue>
	//				<xades:IssuerSerial>
	//					<ds:X509IssuerName>
	//					<ds:X509SerialNumber>
	//			<xades:SignaturePolicyIdentifier>
	//				<xades:SignaturePolicyImplied>
	//	<xades:UnsignedProperties>
	//		<ds:CounterSignature>
	//
	//class QualifyingProperties : RequiredProperties || OptionalProperties
	//	RequiredProperties : SignedProperties { Target }
	//		SignedProperties : SignedSignatureProperties || [OptionalProperties]
	//			SignedSignatureProperties : SigningTime || SigningCertificate || [OtherDataInQualifyingProperties]
	//				SigningTime
	//				SigningCertificate 
	//					Cert = List<CertChain2> :: CertChain2 = { CertDigest, IssuerSerial }
	//						CertDigest = { DigestMethod, DigestValue }
	//						IssuerSerial = { X509IssuerName, X509SerialNumber }
	//			SignaturePolicyIdentifier : IdAsObject || Implied
	//				IdAsObject = { Identifier, [Other Optional Qualifiers] }
	//					Identifier
	//					[Other Optional Qualifiers]
	//				Implied
	//		[OtherDataUnderSignedProperties]
	//	OptionalProperties : UnsignedProperties || [OtherDataUnderQualifyingProperties]
	//		UnsignedProperties : CounterSignature || OtherDataInUnsignedProperties
	//
	//

	class XAdESQualifyingProperties
	{
		#region signed properties

		private string signatureId;
		private string signedPropertiesId;

		private DateTime signingTime;

		private string signingCertificateDigestAlgorithm;
		private string signingCertificateDigestValue;
		private string signingCertificateIssuerName;
		private string signingCertificateSerialNumber;

		#endregion

		#region private members

		private const string nsDs =   "http://www.w3.org/2000/09/xmldsig#";
		private const string nsEtsi = "http://uri.etsi.org/01903/v1.3.2#";

		/// <summary>
		/// Used in the integrated mode when we have always a temporary XMLDocument available
		/// </summary>
		private XmlDocument xDoc;


		/// <summary>
		/// Used in the external mode when we only have the external part saved in some other document.
		/// The exernal part must be saved within the ds:Signature/ds:Object element, which is the parent
		/// of the xades:QualifyingProperties element.
		/// </summary>
		private XmlDocument loadedDoc;

		private XmlElement xmlQualifyingProperties;
		private XmlElement xmlSignedProperties;
		private XmlElement xmlSignedSignatureProperties;
		private XmlElement xmlSigningTime;
		private XmlElement xmlSigningCertificate;
		private XmlElement xmlCert;
		private XmlElement xmlCertDigest;
		private XmlElement xmlDigestMethod;
		private XmlElement xmlDigestValue;
		private XmlElement xmlIssuerSerial;
		private XmlElement xmlX509IssuerName;
		private XmlElement xmlX509SerialNumber;
		private XmlElement xmlSignaturePolicyIdentifier;
		private XmlElement xmlSignaturePolicyImplied;

		private XmlElement xmlUnsignedProperties;

		#endregion

		#region constructor functions

		public XAdESQualifyingProperties()
		{
			createQualifyingPropertiesElement();
		}

		/// <summary>
		/// Namespace declarations on the root of xd are copied so prefixes from that document
		/// resolve here.
		/// </summary>
		public XAdESQualifyingProperties(XmlDocument xd)
		{
			loadedDoc = xd;
			createQualifyingPropertiesElement();
		}

		private void createQualifyingPropertiesElement()
		{
			xDoc = new XmlDocument();
			// Whitespace nodes are kept so the text later canonicalized for the signed properties
			// digest is not altered.
			xDoc.PreserveWhitespace = true;

			// We need to create this dummy element for namespace resolvations
			// It will be erased when the InsertSignature function executes

			XmlElement dummyRoot = xDoc.CreateElement("", "root", "");
			xDoc.AppendChild(dummyRoot);

			// Find the namespace prefix of xades from the imported document (on Load operations)
			// for example xmlns:etsi="http://uri.etsi.org/01903/v1.1.1#"

			if (loadedDoc != null)
			{
				// Copying the loaded document's xmlns declarations onto the dummy root lets that
				// document's prefixes resolve on nodes built here.
				foreach (XmlAttribute a in loadedDoc.DocumentElement.Attributes)
				{
					if (a.Prefix == "xmlns")
					{
						dummyRoot.SetAttribute(a.Name, a.Value);
					}
				}
			}

			// add namespace declarations for the dummy element
			xmlQualifyingProperties = xDoc.CreateElement("etsi", "QualifyingProperties", nsEtsi);
			dummyRoot.AppendChild(xmlQualifyingProperties);
			// An empty default namespace keeps unprefixed descendants from inheriting one from an
			// enclosing document.
			xmlQualifyingProperties.SetAttribute("xmlns", "");
			xmlQualifyingProperties.SetAttribute("xmlns:ds", nsDs);
			xmlQualifyingProperties.SetAttribute("xmlns:etsi", nsEtsi);

			xmlSignedProperties = xDoc.CreateElement("etsi", "SignedProperties", nsEtsi);
			xmlQualifyingProperties.AppendChild(xmlSignedProperties);

			xmlSignedSignatureProperties = xDoc.CreateElement("etsi", "SignedSignatureProperties", nsEtsi);
			xmlSignedProperties.AppendChild(xmlSignedSignatureProperties);
		}

		#endregion
		#region private functions



		private void setSignatureId(string sigId)
		{
			signatureId = sigId;
			// Target points at the signature Id with a leading "#"; LoadXml strips it back off.
			xmlQualifyingProperties.SetAttribute("Target", "#" + sigId);

			// we want to unify the Id attribute of the signature, signed properties,
			// key info and counter signatures.

			string unique = sigId.Substring(10);

			signedPropertiesId = "SignedProperties-" + unique;
			xmlSignedProperties.SetAttribute("Id", signedPropertiesId);
		}

		private string createHexString(byte[] ba)
		{
			string s = "";
			foreach (byte b in ba)
			{
				// Two uppercase hex digits per byte, so {0x0A, 0xFF} gives "0AFF". An empty array
				// gives "".
				s += b.ToString("X2");
			}
			return s;
		}

		private string createHexString(string b64)
		{
			// Throws FormatException for text that is not valid Base64.
			return createHexString(Convert.FromBase64String(b64));
		}

		private string createHexString(UInt64 bint)
		{
			string s = bint.ToString("X");
			if (s.Length % 2 == 1) { s = "0" + s; }
			return s;
		}

		#endregion

		#region public functions

		#region public properties

		public string SignatureId { get { return signatureId; }
			set
			{
				signatureId = value;
				setSignatureId(signatureId);
			}
		}

		public string SignedPropertiesId { get { return signedPropertiesId; } }

		public DateTime SigningTime
		{
			get { return signingTime; }
			set
			{
				signingTime = value;
				AddSigningTime(signingTime);
			}
		}

		/// <summary>
		/// These certificate values are filled only by LoadXml. AddSigningCertificate writes the
		/// XML but leaves them null.
		/// </summary>
		public string SigningCertificateDigestAlgorithm
		{
			get { return signingCertificateDigestAlgorithm; }
		}

		public string SigningCertificateDigestValue
		{
			get { return signingCertificateDigestValue; }
		}

		public string SigningCertificateIssuerName
		{
			get { return signingCertificateIssuerName; }
		}

		public string SigningCertificateSerialNumber
		{
			get { return signingCertificateSerialNumber; }
		}

		#endregion

		/// <summary>
		/// Children are appended in call order. Calling AddSigningTime, AddSigningCertificate, then
		/// AddSignaturePolicyIdentifier keeps the element order shown above; repeat calls only
		/// replace the text.
		/// </summary>
		public void AddSigningTime(DateTime dt)
		{
			signingTime = dt;

			if (xmlSigningTime == null)
			{
				xmlSigningTime = xDoc.CreateElement("etsi", "SigningTime", nsEtsi);
				xmlSignedSignatureProperties.AppendChild(xmlSigningTime);
			}
			// "o" writes round-trip ISO 8601 with fractional seconds, plus an offset for Local
			// values or "Z" for Utc values. Unspecified values get neither.
			xmlSigningTime.InnerText = dt.ToString("o");
		}

		public void AddSigningCertificate(X509Certificate2 cert)
		{
			if (xmlSigningCertificate == null)
			{
				xmlSigningCertificate = xDoc.CreateElement("etsi", "SigningCertificate", nsEtsi);
				xmlSignedSignatureProperties.AppendChild(xmlSigningCertificate);
				xmlCert = xDoc.CreateElement("etsi", "Cert", nsEtsi);
				xmlSigningCertificate.AppendChild(xmlCert);
				xmlCertDigest = xDoc.CreateElement("etsi", "CertDigest", nsEtsi);
				xmlCert.AppendChild(xmlCertDigest);
				xmlDigestMethod = xDoc.CreateElement("ds", "DigestMethod", nsDs);
				xmlCertDigest.AppendChild(xmlDigestMethod);
				xmlDigestValue = xDoc.CreateElement("ds", "DigestValue", nsDs);
				xmlCertDigest.AppendChild(xmlDigestValue);
				xmlIssuerSerial = xDoc.CreateElement("etsi", "IssuerSerial", nsEtsi);
				xmlCert.AppendChild(xmlIssuerSerial);
				xmlX509IssuerName = xDoc.CreateElement("ds", "X509IssuerName", nsDs);
				xmlIssuerSerial.AppendChild(xmlX509IssuerName);
				xmlX509SerialNumber = xDoc.CreateElement("ds", "X509SerialNumber", nsDs);
				xmlIssuerSerial.AppendChild(xmlX509SerialNumber);
			}

			// The Algorithm URI names SHA-256, so the value written below must be a SHA-256 digest
			// of the certificate for a verifier's comparison to match.
			xmlDigestMethod.SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha256");

			xmlDigestValue.InnerText = Convert.ToBase64String(cert.GetCertHash2());

			xmlX509IssuerName.InnerText = cert.Issuer;

			// Find the serial number in the correct format (in decimal)
			// First we will convert the serial number in hex base string given by cert
			// into Int64 in order to find out if the number if larger than the Int64 value 
			// and we need to follow the X509 key checking rules.
			string serialNumber = "";
			// cert.SerialNumber is hex text. Up to 16 hex digits fits a UInt64 (max
			// FFFFFFFFFFFFFFFF = 18446744073709551615), so "0A1B" becomes "2587". X509SerialNumber
			// carries the decimal form.
			if(cert.SerialNumber.Length <= 16)
			{
				serialNumber = Convert.ToUInt64(cert.SerialNumber, 16).ToString();
			}
			// The number is too large and we are going to find the decimal string with the X509Key class methods.
			else
			{
				// Longer serials go through KeyInfoX509Data, which builds a ds:X509IssuerSerial;
				// its ds:X509SerialNumber text is read back. If that node is absent, the serial is
				// written as an empty string.
				KeyInfoX509Data kix509data = new KeyInfoX509Data();
				kix509data.AddIssuerSerial(cert.Issuer, cert.SerialNumber);
                XmlElement xe = kix509data.GetXml();

				XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
				nsmgr.AddNamespace("ds", nsDs);
				XmlNode xn = xe.SelectSingleNode("//ds:X509SerialNumber",nsmgr);
				if (xn!=null)
				{
					serialNumber = xn.InnerText;
				}
			}
			xmlX509SerialNumber.InnerText = serialNumber;
		}

		public void AddSignaturePolicyIdentifier()
		{
			if (xmlSignaturePolicyIdentifier == null)
			{
				// Only the implied policy form is produced, and repeated calls add nothing.
				xmlSignaturePolicyIdentifier = xDoc.CreateElement("etsi", "SignaturePolicyIdentifier", nsEtsi);
				xmlSignedSignatureProperties.AppendChild(xmlSignaturePolicyIdentifier);
				xmlSignaturePolicyImplied = xDoc.CreateElement("etsi", "SignaturePolicyImplied", nsEtsi);
				xmlSignaturePolicyIdentifier.AppendChild(xmlSignaturePolicyImplied);
			}
		}

		#endregion

		#region get xml functions

		/// <summary>
		/// Returns the xades:QualifyingProperties element containing all the XAdES-BES specific signed and unsigned properties.
		/// </summary>
		/// <returns>XmlElement</returns>
		public XmlElement GetXml()
		{
			return xmlQualifyingProperties;
		}

		/// <summary>
		/// Returns the xades:SignedProperties element from XAdES-BES properties of the signature.
		/// This element is needed in the signing phase when we need to add a references the signed properties.
		///
		/// The element is already a part of the full xades:QualifyingProperties element but is returned here
		/// for convenience.
		/// </summary>
		/// <returns>XmlElement</returns>
		public XmlElement GetSignedPropertiesXml()
		{
			return xmlSignedProperties;
		}

		public void LoadXml(XmlElement xmlQProps)
		{
			xmlQualifyingProperties = xmlQProps;
			// Target must start with "#". A missing or empty Target makes Substring throw.
			signatureId = xmlQualifyingProperties.GetAttribute("Target").Substring(1); // cut the starting #

			// GetElementsByTagName searches all descendants, so each lookup takes the first match
			// in document order, however deeply it is nested.
			XmlNodeList nl = xmlQProps.GetElementsByTagName("SignedProperties", nsEtsi);
			if (nl.Count >= 1)
			{
				xmlSignedProperties = (XmlElement)nl[0];
				signedPropertiesId = xmlSignedProperties.GetAttribute("Id");
			}

			nl = xmlQProps.GetElementsByTagName("UnsignedProperties", nsEtsi);
			if (nl.Count >= 1)
			{
				xmlUnsignedProperties = (XmlElement)nl[0];
			}

			nl = xmlQProps.GetElementsByTagName("SignedSignatureProperties", nsEtsi);
			if (nl.Count >= 1)
			{
				xmlSignedSignatureProperties = (XmlElement)nl[0];
			}

			nl = xmlQProps.GetElementsByTagName("SigningTime", nsEtsi);
			if (nl.Count >= 1)
			{
				xmlSigningTime = (XmlElement)nl[0];
				// DateTime.Parse uses the current culture. Text with an offset, as "o" writes for
				// local times, comes back converted to local time.
				signingTime = DateTime.Parse(xmlSigningTime.InnerText);
			}

			//<xades:SigningCertificate>
			//    <xades:Cert>
			//        <xades:CertDigest>
			//            <ds:DigestMethod Algorithm="http://www.w3.org/2000/09/xmldsig#sha1">
			//            <ds:DigestValue>
			//        <xades:IssuerSerial>
			//            <ds:X509IssuerName>
			//            <ds:X509SerialNumber>
			nl = xmlQProps.GetElementsByTagName("SigningCertificate", nsEtsi);
			if (nl.Count >= 1)
			{
				// Every child below is required. A missing one leaves its field null, and the
				// reads after it throw NullReferenceException.
				xmlSigningCertificate = (XmlElement)nl[0];
				xmlCert = (XmlElement)(xmlSigningCertificate.GetElementsByTagName("Cert", nsEtsi))[0];
				xmlCertDigest = (XmlElement)(xmlSigningCertificate.GetElementsByTagName("CertDigest", nsEtsi))[0];
				xmlDigestMethod = (XmlElement)(xmlSigningCertificate.GetElementsByTagName("DigestMethod", nsDs))[0];
				xmlDigestValue = (XmlElement)(xmlSigningCertificate.GetElementsByTagName("DigestValue", nsDs))[0];
				xmlIssuerSerial = (XmlElement)(xmlSigningCertificate.GetElementsByTagName("IssuerSerial", nsEtsi))[0];
				xmlX509IssuerName = (XmlElement)(xmlSigningCertificate.GetElementsByTagName("X509IssuerName", nsDs))[0];
				xmlX509SerialNumber = (XmlElement)(xmlSigningCertificate.GetElementsByTagName("X509SerialNumber", nsDs))[0];

				var dn = new X500DistinguishedName(xmlX509IssuerName.InnerText);

				// Reversed decoding lists the RDNs in the reverse order of the stored text, so
				// this can differ from the string written from cert.Issuer.
				signingCertificateIssuerName = dn.Decode(X500DistinguishedNameFlags.Reversed);
				signingCertificateSerialNumber = xmlX509SerialNumber.InnerText;
				signingCertificateDigestAlgorithm = xmlDigestMethod.GetAttribute("Algorithm");
				// The digest is exposed as uppercase hex, not as the Base64 stored in the XML.
				signingCertificateDigestValue = createHexString(xmlDigestValue.InnerText);
			}

			nl = xmlQProps.GetElementsByTagName("SignaturePolicyIdentifier", nsEtsi);
			if (nl.Count >= 1)
			{
				xmlSignaturePolicyIdentifier = (XmlElement)nl[0];
			}
		}

		#endregion
	}
}
