/*
 * Declares a COM-visible dual interface for loading, signing, sending and verifying documents,
 * with Status, StatusDescription, RefId and the verification results exposed as read-only
 * properties.
 */
using System;
using System.Runtime.InteropServices;

namespace BrineNor.eDek
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("EF34EC7B-89A7-463D-952B-5F202DC10DE3")]
    public interface IeDekDoc
    {
        void LoadDoc(string doc);
        void SetCertificate(string cert, string pin);
        void SignDoc();
        void SignAsXml();
        void SignAsBase64();
        void SignAsZipBase64();
        string GetSignedDoc();
        void SignXmlEnveloped();
        void SignXmlEnveloped2();
        void SignDaAsXml0();
        /// <summary>
        /// Birth date and amount arrive as strings, like the other personal data; the same
        /// six-string parameter list recurs in SignDaAsXml2, SignDaAsBase64 and SignDaAsZipBase64.
        /// </summary>
        void SignDaAsXml1(string nip, string imie, string nazwisko, string dataUr, string pesel, string kwota);
        void SignDaAsXml2(string nip, string imie, string nazwisko, string dataUr, string pesel, string kwota);
        void SignDaAsVap(string numer, string podstawa, string podatek);
        void SignDaAsBase64(string nip, string imie, string nazwisko, string dataUr, string pesel, string kwota);
        void SignDaAsZipBase64(string nip, string imie, string nazwisko, string dataUr, string pesel, string kwota);
        /// <summary>
        /// Default values are compiled into C# call sites and exported to COM as optional
        /// parameters, so script callers may leave them out.
        /// </summary>
        void Connect(string pxy = "", string usr = "", string pwd = "");
        void Ping();
        /// <summary>
        /// Every send method defaults typ to "T" when the caller omits it.
        /// </summary>
        void SendDocument(string typ = "T");
        void SendDocumentWithAttachment(string attach, string typ = "T");
        void SendUnsignDocument(string typ = "T");
        void SendUnsignVapDocument(string typ = "T");
        void SendDokument(string typ = "T");
        void SendDokumentZbiorczy(string typ = "T");
        void SendNiepodpisanyDokument(string typ = "T");
        void SendNiepodpisanyDokumentZbiorczy(string typ = "T");
        void SendPismoOgolne(string typ = "T");
        int Status { get; }
        String StatusDescription { get; }
        String RefId { get; }
        void LoadSignedDoc(string sig);
        Boolean VerifyDoc();
        string GetDoc();
        string GetSigningCertificate();
        bool VeryficationStatus { get; }
        string VeryficationStatusDescription { get; }
        DateTime SigningTime { get; }
    }
}
