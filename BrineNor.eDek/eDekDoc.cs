/*
 * Drives a document through signing and sending, or through signature verification, for COM
 * clients. For sending: LoadDoc sets the input element; SetCertificate must precede the
 * SignUtils-based Sign methods; each Sign method sets signedDok; Connect must precede every Send
 * method. Each Send transmits signedDok and copies Status, StatusDescription and RefId from the
 * chosen endpoint. For verifying: LoadSignedDoc fills signedDok, and VerifyDoc records the
 * verifier's results, replacing xmlDok with the document the verifier extracts. The two paths
 * share the xmlDok and signedDok fields, so one path's results can be overwritten by the other.
 */
using System;
using System.Xml;
using BrineNor.eDek.Signing;
using BrineNor.eDek.Utils;
using System.Runtime.InteropServices;

namespace BrineNor.eDek
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrineNor.eDek.Doc.2")]
    [Guid("E28384B9-5487-E411-BF9B-9C2A70829EDB")]
    public class eDekDoc : IeDekDoc
    {
        /// <summary>
        /// Four endpoints, test and production for both Gate and Ubd; Connect creates all four and
        /// the typ argument of each Send picks one.
        /// </summary>
        private Gate gateTestServer;
        private Gate gateProdServer;
        private Ubd ubdTestServer;
        private Ubd ubdProdServer;
        /// <summary>
        /// Created anew by each SetCertificate call; null until then, so the SignUtils-based Sign
        /// methods throw NullReferenceException before it.
        /// </summary>
        private SignUtils signer;
        /// <summary>
        /// Result of the most recent successful send; 0, "" and "" until one completes, and
        /// unchanged if a send throws.
        /// </summary>
        private int status = 0;
        private string statusDescription = "";
        private string refid = "";
        /// <summary>
        /// Output of the last Sign or LoadSignedDoc call and the input of every Send and of
        /// VerifyDoc.
        /// </summary>
        System.Xml.XmlElement signedDok = null;
        /// <summary>
        /// Input element from LoadDoc, later overwritten by VerifyDoc with the extracted document.
        /// </summary>
        System.Xml.XmlElement xmlDok = null;

        /// <summary>
        /// Results copied from the verifier by VerifyDoc; defaults (false, "", null,
        /// DateTime.MinValue) until it runs.
        /// </summary>
        private bool sigverStatus;
        private string sigverStatusDescription = "";
        private System.Security.Cryptography.X509Certificates.X509Certificate2 sigverCertificate;
        private DateTime sigverSigningTime;

        /// <summary>
        /// The local xmlDok shadows the field; only its DocumentElement is kept in this.xmlDok.
        /// </summary>
        public void LoadDoc(string doc)
        {
            System.Xml.XmlDocument xmlDok = new System.Xml.XmlDocument();
            // Whitespace is kept so the bytes that get signed or digested match the text the
            // caller supplied; normalising it would change the canonical form.
            xmlDok.PreserveWhitespace = true;
            xmlDok.LoadXml(doc);
            this.xmlDok = xmlDok.DocumentElement;
        }

        public void SetCertificate(string cert, string pin)
        {
            signer = new SignUtils();
            signer.SetCertificate(cert, pin);
        }

        /// <summary>
        /// The SignXades variants differ only in the SignUtils method called; each needs LoadDoc
        /// and SetCertificate first.
        /// </summary>
        public void SignDoc()
        {
            signedDok = signer.SignXades(xmlDok);
        }

        public void SignAsXml()
        {
            signedDok = signer.SignXadesAsXml(xmlDok);
        }

        public void SignAsBase64()
        {
            signedDok = signer.SignXadesAsBase64(xmlDok);
        }

        public void SignAsZipBase64()
        {
            signedDok = signer.SignXadesAsZipBase64(xmlDok);
        }

        /// <summary>
        /// Throws NullReferenceException if no Sign method or LoadSignedDoc has run.
        /// </summary>
        public string GetSignedDoc()
        {
            return signedDok.OuterXml;
        }

        public void SignXmlEnveloped()
        {
            signedDok = signer.SignXadesEnvelopedStd(xmlDok);
        }

        public void SignXmlEnveloped2()
        {
            signedDok = signer.SignXadesEnvelopedMulti(xmlDok);
        }

        /// <summary>
        /// Puts the loaded element, not a copy, into signedDok unchanged, so the Send methods that
        /// read signedDok can transmit the document as loaded.
        /// </summary>
        public void SignDaAsXml0()
        {
            signedDok = xmlDok;
        }

        /// <summary>
        /// The SignDa methods call static SignDaneAutoryzujace helpers with the given values and do
        /// not use signer, so SetCertificate is not needed for them.
        /// </summary>
        public void SignDaAsXml1(string nip, string imie, string nazwisko, string dataUr, string pesel, string kwota)
        {
            signedDok = SignDaneAutoryzujace.SignDaAsXml_v1(xmlDok, nip, imie, nazwisko, dataUr, pesel, kwota);
        }

        public void SignDaAsXml2(string nip, string imie, string nazwisko, string dataUr, string pesel, string kwota)
        {
            signedDok = SignDaneAutoryzujace.SignDaAsXml_v2(xmlDok, nip, imie, nazwisko, dataUr, pesel, kwota);
        }

        public void SignDaAsVap(string numer, string podstawa, string podatek)
        {
            signedDok = SignDaneAutoryzujace.SignDaAsVap_v1(xmlDok, numer, podstawa, podatek);
        }

        public void SignDaAsBase64(string nip, string imie, string nazwisko, string dataUr, string pesel, string kwota)
        {
            signedDok = SignDaneAutoryzujace.SignDaAsBase64(xmlDok, nip, imie, nazwisko, dataUr, pesel, kwota);
        }

        public void SignDaAsZipBase64(string nip, string imie, string nazwisko, string dataUr, string pesel, string kwota)
        {
            signedDok = SignDaneAutoryzujace.SignDaAsZipBase64(xmlDok, nip, imie, nazwisko, dataUr, pesel, kwota);
        }

        /// <summary>
        /// Creates and connects all four endpoints with the same proxy and credentials; empty
        /// strings are the defaults. If one Connect throws, the endpoints already assigned stay,
        /// and the rest keep their previous values.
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

        public void Ping()
        {
        }

        /// <summary>
        /// Sends signedDok through a Gate endpoint; requires Connect and a prior Sign or load step.
        /// </summary>
        public void SendDocument(string typ = "T")
        {
            Gate server;
            // The comparison is ordinal and case-sensitive: "P" picks production, "T" (the
            // default) picks test, and anything else, including "p", throws.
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
                throw new Exception("Nieznany typ bramki.");
            }

            server.SendDocument(signedDok.OuterXml);
            // Status fields are copied only after SendDocument returns, so a throwing send leaves
            // the previous results in place.
            this.status = server.Status;
            this.statusDescription = server.StatusDescription;
            this.refid = server.RefId;
        }

        /// <summary>
        /// As SendDocument, but passes the attach string alongside the signed XML.
        /// </summary>
        public void SendDocumentWithAttachment(string attach, string typ = "T")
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
                throw new Exception("Nieznany typ bramki.");
            }

            server.SendDocumentWithAttachment(signedDok.OuterXml, attach);
            this.status = server.Status;
            this.statusDescription = server.StatusDescription;
            this.refid = server.RefId;
        }

        /// <summary>
        /// SendUnsignDocument and SendUnsignVapDocument follow the same selection and status
        /// copying, calling the corresponding Gate method.
        /// </summary>
        public void SendUnsignDocument(string typ = "T")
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
                throw new Exception("Nieznany typ bramki.");
            }

            server.SendUnsignDocument(signedDok.OuterXml);
            this.status = server.Status;
            this.statusDescription = server.StatusDescription;
            this.refid = server.RefId;
        }

        public void SendUnsignVapDocument(string typ = "T")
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
                throw new Exception("Nieznany typ bramki.");
            }

            server.SendUnsignVapDocument(signedDok.OuterXml);
            this.status = server.Status;
            this.statusDescription = server.StatusDescription;
            this.refid = server.RefId;
        }

        /// <summary>
        /// The Ubd sends mirror the Gate ones: same typ rule, same status copying, sending
        /// signedDok.OuterXml through the chosen Ubd endpoint.
        /// </summary>
        public void SendDokument(string typ = "T")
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
                throw new Exception("Nieznany typ bramki.");
            }

            server.SendDokument(signedDok.OuterXml);
            this.status = server.Status;
            this.statusDescription = server.StatusDescription;
            this.refid = server.RefId;
        }

        public void SendDokumentZbiorczy(string typ = "T")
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
                throw new Exception("Nieznany typ bramki.");
            }

            server.SendDokumentZbiorczy(signedDok.OuterXml);
            this.status = server.Status;
            this.statusDescription = server.StatusDescription;
            this.refid = server.RefId;
        }

        public void SendNiepodpisanyDokument(string typ = "T")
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
                throw new Exception("Nieznany typ bramki.");
            }

            server.SendNiepodpisanyDokument(signedDok.OuterXml);
            this.status = server.Status;
            this.statusDescription = server.StatusDescription;
            this.refid = server.RefId;
        }

        public void SendNiepodpisanyDokumentZbiorczy(string typ = "T")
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
                throw new Exception("Nieznany typ bramki.");
            }

            server.SendNiepodpisanyDokumentZbiorczy(signedDok.OuterXml);
            this.status = server.Status;
            this.statusDescription = server.StatusDescription;
            this.refid = server.RefId;
        }

        public void SendPismoOgolne(string typ = "T")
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
                throw new Exception("Nieznany typ bramki.");
            }

            server.SendPismoOgolne(signedDok.OuterXml);
            this.status = server.Status;
            this.statusDescription = server.StatusDescription;
            this.refid = server.RefId;
        }

        /// <summary>
        /// Read after a Send together with StatusDescription and RefId; all three describe the last
        /// send that returned.
        /// </summary>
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

        public String RefId
        {
            get
            {
                return refid;
            }
        }

        /// <summary>
        /// Loads an already signed document for VerifyDoc; whitespace is preserved so digests over
        /// the original text still match.
        /// </summary>
        public void LoadSignedDoc(string sig)
        {
            System.Xml.XmlDocument xmlSig = new System.Xml.XmlDocument();
            xmlSig.PreserveWhitespace = true;
            xmlSig.LoadXml(sig);
            signedDok = xmlSig.DocumentElement;
        }

        /// <summary>
        /// Needs LoadSignedDoc or a Sign method first; the result is also kept in
        /// VeryficationStatus.
        /// </summary>
        public Boolean VerifyDoc()
        {
            SignatureVerifier verifier = new SignatureVerifier();
            verifier.LoadSignedDoc(signedDok);

            sigverStatus = verifier.VerifySignature();
            sigverStatusDescription = verifier.GetVerificationErrors();
            sigverCertificate = verifier.SigningCertificate;
            sigverSigningTime = verifier.QPSigningTime;

            // Replaces the input element, so after verification GetDoc returns the verifier's
            // document rather than anything loaded by LoadDoc.
            xmlDok = verifier.GetDoc();

            return sigverStatus;
        }

        public string GetDoc()
        {
            return xmlDok.OuterXml;
        }

        /// <summary>
        /// Only meaningful after VerifyDoc; before it sigverCertificate is null and this throws
        /// NullReferenceException.
        /// </summary>
        public string GetSigningCertificate()
        {
            return Convert.ToBase64String(sigverCertificate.GetRawCertData());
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

    }
}
