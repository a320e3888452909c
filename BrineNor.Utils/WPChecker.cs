/*
 * Wraps WPRestClient as a COM object with a flat, property-based result: each service method sends
 * one query and then fills the public properties from the reply, which stay set until the next
 * query. Every fillProps overload first calls clearProps, so properties never mix values from two
 * queries. Fields the reply lacks stay empty, DateTime.MinValue, false or null. HTTP errors land
 * in ErrCode and ErrMsg instead of throwing, so callers read ErrCode after each call. The
 * constructor already connects to production.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using BrineNor.Utils.Interfaces;
using BrineNor.Utils.Services;

namespace BrineNor.Utils
{
    [Guid("3DBAE3B0-7A83-4030-8C0A-7C5444A43E84")]
    [ProgId("BrineNor.Utils.WPChecker")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class WPChecker : IWPChecker
    {
        private WPRestClient cli;

        public WPChecker()
        {
            this.Connect("P");
        }

        /// <summary>
        /// Builds a fresh WPRestClient on every call. Only "P" selects production; any other value,
        /// including "p" or null, selects the test service with IgnoreSslCertificateErrors set.
        /// </summary>
        public void Connect(string gate)
        {
            this.cli = new WPRestClient();
            if(gate == "P")
            {
                this.cli.ServiceBaseUrl = WPRestClient.ProdBaseUrl;
                this.cli.IgnoreSslCertificateErrors = false;
            }
            else
            {
                this.cli.ServiceBaseUrl = WPRestClient.TestBaseUrl;
                this.cli.IgnoreSslCertificateErrors = true;
            }
        }

        // ---------------------------------------------------------------- uslugi

        public void FindByNip(string nip, DateTime date)
        {
            var resp = this.cli.FindByNip(nip, date);
            this.fillProps(resp);
        }

        public void FindByRegon(string regon, DateTime date)
        {
            var resp = this.cli.FindByRegon(regon, date);
            this.fillProps(resp);
        }

        public void FindByBankAccount(string account, DateTime date)
        {
            var resp = this.cli.FindByBankAccount(account, date);
            this.fillProps(resp);
        }

        public void CheckByNip(string account, string nip, DateTime date)
        {
            var resp = this.cli.CheckByNip(account, nip, date);
            this.fillProps(resp);
        }

        public void CheckByRegon(string account, string regon, DateTime date)
        {
            var resp = this.cli.CheckByRegon(account, regon, date);
            this.fillProps(resp);
        }

        // ---------------------------------------------------------------- api2

        public void StatusByNip(string nip, DateTime date)
        {
            // The date is always given here, so the status query always carries ?date=.
            var resp = this.cli.StatusByNip(nip, date);
            this.fillProps(resp);
        }
        #region prywatne

        /// <summary>
        /// Fills from Result.Subject when it is present, otherwise from the first entry of
        /// Result.Subjects. When several entities are listed only the first is shown, and with none
        /// only the request fields are filled.
        /// </summary>
        private void fillProps(Contracts.FindResponse resp)
        {
            this.clearProps(resp);
            this.RequestId = resp?.Result?.RequestId ?? "";
            this.DataZapytania = parseDateTimeString(resp?.Result?.RequestDateTime);

            var subject = (resp?.Result?.Subject) ?? (resp?.Result?.Subjects?.FirstOrDefault());
            if (subject == null) return;

            this.Nazwa = subject.Name ?? "";
            // The residence address wins; the working address is used only when residence is null.
            this.Adres = subject.ResidenceAddress ?? (subject.WorkingAddress ?? "");
            this.Nip = subject.Nip ?? "";
            this.Regon = subject.Regon ?? "";
            this.Krs = subject.Krs ?? "";
            this.StatusVat = subject.StatusVat ?? "";
            this.DataRejestracji = parseDateString(subject.RegistrationLegalDate);
            this.DataOdmowy = parseDateString(subject.RegistrationDenialDate);
            this.PodstawaOdmowy = subject.RegistrationDenialBasis ?? "";
            this.DataWykreslenia = parseDateString(subject.RemovalDate);
            this.PodstawaWykreslenia = subject.RemovalBasis ?? "";
            this.DataPrzywrocenia = parseDateString(subject.RestorationDate);
            this.PodstawaPrzywrocenia = subject.RestorationBasis ?? "";
            this.DataZwolnieniaSme = parseDateString(subject.ExemptionSmeDate);
            this.KontaWirtualne = subject.HasVirtualAccounts;
            // Missing lists stay null rather than becoming empty arrays.
            this.NumeryKont = subject.AccountNumbers?.ToArray();
            // Each person is copied into an Osoba, so COM callers see IOsoba objects with no null
            // strings inside.
            this.Prokurenci = subject.AuthorizedClerks?.Select(item => (IOsoba)new Osoba(item)).ToArray();
            this.Pelnomocnicy = subject.Representatives?.Select(item => (IOsoba)new Osoba(item)).ToArray();
            this.Wspolnicy = subject.Partners?.Select(item => (IOsoba)new Osoba(item)).ToArray();
        }

        /// <summary>
        /// A check reply fills only the request fields and KontoPrzypisane, and all subject
        /// properties stay cleared.
        /// </summary>
        private void fillProps(Contracts.CheckResponse resp)
        {
            this.clearProps(resp);
            this.RequestId = resp?.Result?.RequestId ?? "";
            this.DataZapytania = parseDateTimeString(resp?.Result?.RequestDateTime);
            this.KontoPrzypisane = resp?.Result?.AccountAssigned ?? "";
        }

        /// <summary>
        /// Here the request id and time come from the subject itself, and the time is
        /// ResponseDateTime.
        /// </summary>
        private void fillProps(Contracts.StatusResponse resp)
        {
            this.clearProps(resp);
            var sub = resp?.Result?.Subject;

            this.RequestId = sub?.RequestId ?? "";
            this.DataZapytania = parseDateTimeString(sub?.ResponseDateTime);
            this.Nip = sub?.Nip ?? "";
            this.StatusVat = sub?.StatusVat ?? "";
        }

        private void clearProps(Contracts.WLResponse resp)
        {
            // Code and Message come from the service's error JSON or from the HTTP-status fallback
            // built in WPRestClient; when absent they become empty strings.
            this.ErrCode = resp?.Code ?? "";
            this.ErrMsg = resp?.Message ?? "";
            this.RequestId = "";
            this.DataZapytania = DateTime.MinValue;
            this.KontoPrzypisane = "";
            this.Nazwa = "";
            this.Adres = "";
            this.Nip = "";
            this.Regon = "";
            this.Krs = "";
            this.StatusVat = "";
            this.DataRejestracji = DateTime.MinValue;
            this.DataOdmowy = DateTime.MinValue;
            this.PodstawaOdmowy = "";
            this.DataWykreslenia = DateTime.MinValue;
            this.PodstawaWykreslenia = "";
            this.DataPrzywrocenia = DateTime.MinValue;
            this.PodstawaPrzywrocenia = "";
            this.DataZwolnieniaSme = DateTime.MinValue;
            this.KontaWirtualne = false;
            this.NumeryKont = null;
            this.Prokurenci = null;
            this.Pelnomocnicy = null;
            this.Wspolnicy = null;
        }

        /// <summary>
        /// A failed parse, including null or empty input, leaves DateTime.MinValue, the same value
        /// clearProps uses for no date.
        /// </summary>
        private DateTime parseDateString(string data)
        {
            DateTime.TryParseExact(data ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime date);
            return date;
        }

        /// <summary>
        /// Expects day-month-year with time, the form noted on EntityCheck.RequestDateTime;
        /// anything else yields DateTime.MinValue.
        /// </summary>
        private DateTime parseDateTimeString(string data)
        {
            DateTime.TryParseExact(data ?? "", "dd-MM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime date);
            return date;
        }
        #endregion

        #region properties
        /// <summary>
        /// Empty when the reply carried no error code.
        /// </summary>
        public string ErrCode { get; private set; }
        public string ErrMsg { get; private set; }
        public string RequestId { get; private set; }
        public string KontoPrzypisane { get; private set; }
        public string Nazwa { get; private set; }
        public string Adres { get; private set; }
        public string Nip { get; private set; }
        public string Regon { get; private set; }
        public string Krs { get; private set; }
        public string StatusVat { get; private set; }
        public DateTime DataRejestracji { get; set; }
        public DateTime DataOdmowy { get; private set; }
        public string PodstawaOdmowy { get; private set; }
        public DateTime DataWykreslenia { get; private set; }
        public string PodstawaWykreslenia { get; private set; }
        public DateTime DataPrzywrocenia { get; private set; }
        public string PodstawaPrzywrocenia { get; private set; }
        public DateTime DataZwolnieniaSme { get; private set; }
        public DateTime DataZapytania { get; private set; }
        public bool KontaWirtualne { get; private set; }

        public string[] NumeryKont { get; private set; }

        public IOsoba[] Prokurenci { get; private set; }
        public IOsoba[] Pelnomocnicy { get; private set; }
        public IOsoba[] Wspolnicy { get; private set; }
        #endregion
    }
}
