/*
 * Wraps one X509 certificate for COM clients: the user picks it from their personal store, loads
 * it from Base64 or finds it by thumbprint, and it is kept in the field cert. Every instance
 * accessor, the display call and the instance verify overloads then read that field. So one of
 * SelectCertificate, SelectQualifiedCertificate, LoadCertificate or FindCertificate must run
 * first. Otherwise the field is null and those members throw NullReferenceException. Chain
 * verification uses the same policy in all four overloads: no revocation check, with TrustedPeople
 * certificates offered as extra chain material.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace BrineNor.eDek
{
    /// <summary>
    /// ClassInterfaceType.None exposes only the members of IeDekCert to COM; the ProgId and Guid
    /// are what late-bound clients use to create the class.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrineNor.eDek.Cert.2")]
    [Guid("E18384B9-5487-E411-BF9B-9C2A70829EDB")]
    public class eDekCert : IeDekCert
    {
        /// <summary>
        /// The single current certificate, shared by all instance members; each selection, load or
        /// find replaces it.
        /// </summary>
        private X509Certificate2 cert;

        /// <summary>
        /// Shows every certificate from the current user's personal store in a single-selection
        /// dialog and returns the chosen one's thumbprint, the value FindCertificate or
        /// GetCertByThumb accept later.
        /// </summary>
        public string SelectCertificate()
        {
            X509Store certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certCollection = certStore.Certificates;
            certStore.Close();

            X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(certCollection, "Wybór certyfikatu", "Wybierz certyfikat, którego chcesz użyć.", X509SelectionFlag.SingleSelection);

            // A cancelled or empty selection returns "" and leaves the previously held certificate
            // untouched.
            if (selected.Count == 0)
            {
                return "";
            }
            cert = selected[0];

            return cert.Thumbprint;
        }

        /// <summary>
        /// Like SelectCertificate, but offers only certificates whose key usage includes
        /// NonRepudiation and that are valid at the local time of the call.
        /// </summary>
        public string SelectQualifiedCertificate()
        {
            X509Store certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certCollection = certStore.Certificates;
            certStore.Close();
            // The final false argument keeps certificates in the list even if they do not chain to
            // a trusted root; validity here is only key usage and dates.
            X509Certificate2Collection nonRepudiationCerts = certCollection.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.NonRepudiation, false);
            // The two Find calls narrow in sequence: a NonRepudiation certificate whose validity
            // ended yesterday is dropped by this second filter.
            X509Certificate2Collection timeValidCerts = nonRepudiationCerts.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

            X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(timeValidCerts, "Wybór certyfikatu", "Wybierz certyfikat, którego chcesz użyć.", X509SelectionFlag.SingleSelection);

            if (selected.Count == 0)
            {
                return "";
            }
            cert = selected[0];

            return cert.Thumbprint;
        }

        /// <summary>
        /// Opens the platform's certificate viewer for the held certificate.
        /// </summary>
        public void DisplayCertificate()
        {
            X509Certificate2UI.DisplayCertificate(cert);
        }

        /// <summary>
        /// Expects the Base64 text of the certificate bytes, as GetCertificate produces; malformed
        /// Base64 throws FormatException before the field changes.
        /// </summary>
        public void LoadCertificate(string certData)
        {
            byte[] certBytes = Convert.FromBase64String(certData);
            cert = new X509Certificate2(certBytes);
        }

        /// <summary>
        /// Replaces the held certificate with the store match; if none matches, the exception from
        /// GetCertByThumb propagates and the field keeps its old value.
        /// </summary>
        public void FindCertificate(string hash)
        {
            cert = GetCertByThumb(hash);
        }

        /// <summary>
        /// Returns the DER bytes as Base64, so LoadCertificate(GetCertificate()) yields the same
        /// certificate.
        /// </summary>
        public string GetCertificate()
        {
            return Convert.ToBase64String(cert.GetRawCertData());
        }

        public string GetCertificateSubject()
        {
            return cert.Subject;
        }

        /// <summary>
        /// The false argument asks for the subject's simple name; GetCertificateIssuerCName passes
        /// true for the issuer's.
        /// </summary>
        public string GetCertificateSubjectCName()
        {
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }

        public string GetCertificateIssuer()
        {
            return cert.Issuer;
        }

        public string GetCertificateIssuerCName()
        {
            return cert.GetNameInfo(X509NameType.SimpleName, true);
        }

        /// <summary>
        /// Builds six labelled lines, each ending with a newline: hash, subject, issuer, serial
        /// number and the two validity bounds. The dates use the current culture's default format.
        /// </summary>
        public string GetCertificateSummary()
        {
            return "Skrót: " + cert.GetCertHashString() + System.Environment.NewLine +
                "Podmiot: " + cert.Subject + System.Environment.NewLine +
                "Wystawca: " + cert.Issuer + System.Environment.NewLine +
                "Numer seryjny: " + cert.GetSerialNumberString() + System.Environment.NewLine +
                "Ważny od: " + cert.NotBefore.ToString() + System.Environment.NewLine +
                "Ważny do: " + cert.NotAfter.ToString() + System.Environment.NewLine;
        }

        /// <summary>
        /// Builds a chain for the held certificate as of now. It returns normally on success and
        /// throws otherwise.
        /// </summary>
        public void VerifyCertificate()
        {
            X509Chain certChain = new X509Chain();
            // NoCheck skips CRL and OCSP lookups, so a revoked certificate can still pass; NoFlag
            // applies every other chain rule.
            certChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            certChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            // Certificates from the TrustedPeople stores of both the current user and the local
            // machine go into ExtraStore, the additional pool Build may draw chain members from.
            var certStore = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
            certChain.ChainPolicy.ExtraStore.AddRange(certStore.Certificates);
            certStore = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            certChain.ChainPolicy.ExtraStore.AddRange(certStore.Certificates);

            bool chainIsValid = certChain.Build(cert);
            // On failure the StatusInformation texts of all chain statuses are joined with no
            // separator into one exception message, e.g. two statuses give one run-on string.
            if (!chainIsValid)
            {
                string items = "";
                foreach (X509ChainStatus status in certChain.ChainStatus)
                {
                    items = items + status.StatusInformation;
                }
                throw new Exception(items);
            }
        }

        /// <summary>
        /// Same as VerifyCertificate(), but evaluates the chain at sigTime, so a certificate
        /// expired today still passes if it was valid when signing took place.
        /// </summary>
        public void VerifyCertificate(DateTime sigTime)
        {
            X509Chain certChain = new X509Chain();
            certChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            certChain.ChainPolicy.VerificationTime = sigTime;
            certChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            var certStore = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
            certChain.ChainPolicy.ExtraStore.AddRange(certStore.Certificates);
            certStore = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            certChain.ChainPolicy.ExtraStore.AddRange(certStore.Certificates);

            bool chainIsValid = certChain.Build(cert);
            if (!chainIsValid)
            {
                string items = "";
                foreach (X509ChainStatus status in certChain.ChainStatus)
                {
                    items = items + status.StatusInformation;
                }
                throw new Exception(items);
            }
        }

        public X509Certificate2 SelectedCertificate
        {
            get
            {
                return cert;
            }
        }

        /// <summary>
        /// Static twin of the instance overload for a certificate supplied by the caller. The four
        /// verify overloads repeat the same policy, so a change to it must be made in all of them.
        /// </summary>
        public static void VerifyCertificate(X509Certificate2 cert)
        {
            X509Chain certChain = new X509Chain();
            certChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            certChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            var certStore = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
            certChain.ChainPolicy.ExtraStore.AddRange(certStore.Certificates);
            certStore = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            certChain.ChainPolicy.ExtraStore.AddRange(certStore.Certificates);

            bool chainIsValid = certChain.Build(cert);
            if (!chainIsValid)
            {
                string items = "";
                foreach (X509ChainStatus status in certChain.ChainStatus)
                {
                    items = items + status.StatusInformation;
                }
                throw new Exception(items);
            }
        }

        /// <summary>
        /// Static twin of VerifyCertificate(DateTime) for a caller-supplied certificate.
        /// </summary>
        public static void VerifyCertificate(X509Certificate2 cert, DateTime sigTime)
        {
            X509Chain certChain = new X509Chain();
            certChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            certChain.ChainPolicy.VerificationTime = sigTime;
            certChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            var certStore = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser);
            certChain.ChainPolicy.ExtraStore.AddRange(certStore.Certificates);
            certStore = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            certChain.ChainPolicy.ExtraStore.AddRange(certStore.Certificates);

            bool chainIsValid = certChain.Build(cert);
            if (!chainIsValid)
            {
                string items = "";
                foreach (X509ChainStatus status in certChain.ChainStatus)
                {
                    items = items + status.StatusInformation;
                }
                throw new Exception(items);
            }
        }

        /// <summary>
        /// Looks up a certificate in the current user's personal store by thumbprint and returns
        /// the first match, throwing when there is none.
        /// </summary>
        public static X509Certificate2 GetCertByThumb(string hash)
        {
            X509Store certStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certCollection = certStore.Certificates;

            // validOnly false returns the match even when it is expired or untrusted.
            X509Certificate2Collection matches = certCollection.Find(X509FindType.FindByThumbprint, hash, false);
            certStore.Close();

            if (matches.Count == 0)
                throw new Exception("Nie znaleziono certyfikatu.");

            return matches[0];
        }
    }
}
