/*
 * Declares a COM-visible dual interface for choosing, loading, inspecting and verifying a
 * certificate, callable both through IDispatch and through the vtable.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BrineNor.eDek
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("80CF970D-4953-4756-8E26-3A544F80378A")]
    public interface IeDekCert
    {
        string SelectCertificate();
        string SelectQualifiedCertificate();
        void DisplayCertificate();
        void LoadCertificate(string certData);
        void FindCertificate(string hash);
        string GetCertificate();
        string GetCertificateSubject();
        string GetCertificateSubjectCName();
        string GetCertificateIssuer();
        string GetCertificateIssuerCName();
        string GetCertificateSummary();
        void VerifyCertificate();
        /// <summary>
        /// COM has no overloading, so this second VerifyCertificate is exported under a decorated
        /// name.
        /// </summary>
        void VerifyCertificate(DateTime sigTime);
        X509Certificate2 SelectedCertificate { get; }
    }
}
