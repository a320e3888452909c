/*
 * Fetches an official receipt by reference id from a Gate or Ubd endpoint, or accepts one supplied
 * by the caller, and verifies its signature for COM clients. Connect must run before either
 * request method. Both request paths and LoadSignedUpo parse the text through loadUpo into
 * signedUpo, which VerifyUpo reads. VerifyUpo fills the status, certificate and signing-time
 * fields and xmlUpo. The string getters return "" rather than throwing when their source is null.
 */
using System;
using System.Xml;
using BrineNor.eDek.Utils;
using BrineNor.eDek.Signing;
using System.Runtime.InteropServices;

namespace BrineNor.eDek
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrineNor.eDek.Upo.2")]
    [Guid("E38384B9-5487-E411-BF9B-9C2A70829EDB")]
    public class eDekUpo : IeDekUpo
    {
        private Gate gateTestServer;
        private Gate gateProdServer;
        private Ubd ubdTestServer;
        private Ubd ubdProdServer;
        private int status = 0;
        private string statusDescription = "";
        /// <summary>
        /// Parsed receipt; null when no receipt text has arrived or the last text was empty.
        /// </summary>
        private System.Xml.XmlElement signedUpo = null;
        private System.Xml.XmlElement xmlUpo = null;
        /// <summary>
        /// Text as returned by the endpoint's Upo property, kept even when it is empty.
        /// </summary>
        private String rawUpo = null;

        private bool sigverStatus;
        private string sigverStatusDescription = "";
        private System.Security.Cryptography.X509Certificates.X509Certificate2 sigverCertificate;
        private DateTime sigverSigningTime;

        /// <summary>
        /// Same setup as eDekDoc.Connect: four endpoints, shared proxy and credentials.
        /// </summary>
        public void Connect(string pxy = "", string usr = "", string pwd = "")
        {
            gateTestServer = Gate.Create(GateType.Test);
            gateTestServer.Connect(pxy, usr, pwd);
            gateProdServer = Gate.Create(GateType.Production);
            gateProdServer.Connect(pxy, usr, pwd);
            ubdTestServer = Ubd.Create(GateType.Test);
            ubdTestServer.Connect(pxy, usr, pwd);
            ubdProdServer = Ubd.Create(GateType.Production);
            ubdProdServer.Connect(pxy, usr, pwd);
        }

        /// <summary>
        /// typ "P" selects production and "T" test, case-sensitively; any other value throws an
        /// exception with an empty message.
        /// </summary>
        public void RequestGateUpo(string refid, string typ = "T")
        {
            Gate server;
            if (typ == "P")
            {
                server = gateProdServer;
            }
            else if (typ == "T")
            {
                server = gateTestServer;
            }
            else
            {
                throw new Exception("");
            }
            server.RequestUpo(refid);
            // Status fields and the receipt are taken from the endpoint right after RequestUpo
            // returns; loadUpo clears signedUpo if no text came back.
            status = server.Status;
            statusDescription = server.StatusDescription;
            rawUpo = server.Upo;
            loadUpo(rawUpo);
        }

        /// <summary>
        /// Ubd counterpart of RequestGateUpo, calling GetUpo on the chosen endpoint.
        /// </summary>
        public void RequestUbdUpo(string refid, string typ = "T")
        {
            Ubd server;
            if (typ == "P")
            {
                server = ubdProdServer;
            }
            else if (typ == "T")
            {
                server = ubdTestServer;
            }
            else
            {
                throw new Exception("");
            }
            server.GetUpo(refid);
            status = server.Status;
            statusDescription = server.StatusDescription;
            rawUpo = server.Upo;
            loadUpo(rawUpo);
        }

        public int Status
        {
            get
            {
                return status;
            }
        }

        public String StatusDescription
        {
            get
            {
                return statusDescription;
            }
        }

        /// <summary>
        /// Returns "" instead of throwing when no receipt is loaded.
        /// </summary>
        public string GetSignedUpo()
        {
            if (signedUpo == null)
            {
                return "";
            }
            return signedUpo.OuterXml;
        }

        /// <summary>
        /// Accepts receipt XML from the caller; null or "" clears signedUpo, and malformed XML
        /// throws XmlException.
        /// </summary>
        public void LoadSignedUpo(String supo)
        {
            loadUpo(supo);
        }

        /// <summary>
        /// Needs a loaded receipt; verifier results are stored in the sigver fields, and xmlUpo
        /// becomes the document the verifier extracts.
        /// </summary>
        public Boolean VerifyUpo()
        {
            SignatureVerifier verifier = new SignatureVerifier();
            verifier.LoadSignedDoc(signedUpo);

            sigverStatus = verifier.VerifySignature();
            sigverStatusDescription = verifier.GetVerificationErrors();
            sigverCertificate = verifier.SigningCertificate;
            sigverSigningTime = verifier.QPSigningTime;

            xmlUpo = verifier.GetDoc();

            return sigverStatus;
        }

        /// <summary>
        /// "" until VerifyUpo has set xmlUpo.
        /// </summary>
        public string GetUpo()
        {
            return xmlUpo?.OuterXml ?? "";
        }

        /// <summary>
        /// Returns "" when verification has not supplied a certificate, otherwise its DER bytes in
        /// Base64.
        /// </summary>
        public string GetSigningCertificate()
        {
            string cert = "";
            if (sigverCertificate != null)
            {
                cert = Convert.ToBase64String(sigverCertificate?.GetRawCertData());
            }
            return cert;
        }

        public bool VeryficationStatus
        {
            get
            {
                return sigverStatus;
            }
        }

        public string VeryficationStatusDescription
        {
            get
            {
                return sigverStatusDescription;
            }
        }

        public DateTime SigningTime
        {
            get
            {
                return sigverSigningTime;
            }
        }

        /// <summary>
        /// DateTime.Parse uses the current culture. A string with no zone is treated by ToLocalTime
        /// as UTC: at UTC+1, 10:00 becomes 11:00. A string ending in Z is already local after
        /// Parse, so it is not shifted again.
        /// </summary>
        public DateTime ConvertDate(string upoDataWplyniecia)
        {
            return DateTime.Parse(upoDataWplyniecia).ToLocalTime();
        }

        /// <summary>
        /// Parses with whitespace preserved so signature digests still match the received text.
        /// </summary>
        private void loadUpo(String rawUpo)
        {
            if (rawUpo != null && rawUpo != "")
            {
                System.Xml.XmlDocument xmlDok = new System.Xml.XmlDocument();
                xmlDok.PreserveWhitespace = true;
                xmlDok.LoadXml(rawUpo);
                signedUpo = xmlDok.DocumentElement;
            }
            else
            {
                signedUpo = null;
            }
        }
    }
}
