/*
 * Exposes the WL taxpayer search as typed methods: single lookups by NIP, REGON or bank account,
 * batch lookups, account checks and the status query. Each method builds a relative URL with
 * escaped identifiers and an invariant yyyy-MM-dd date and sends it as GET through a private
 * RestClient. execute then turns the reply into the requested WLResponse type. A reply that is not
 * usable JSON still yields an object, with Code and Message taken from the HTTP status, but
 * network failures with no reply still throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using BrineNor.Utils.Contracts;

namespace BrineNor.Utils.Services
{
    /// <summary>
    /// Wyszukiwarka podatników VAT (WL) — REST/JSON.
    /// Adapter kontrakt API dla biblioteki COM.
    /// </summary>
    public class WPRestClient
    {
        public const string ProdBaseUrl = "https://wl-api.mf.gov.pl";
        public const string TestBaseUrl = "https://wl-test.mf.gov.pl";

        /// <summary>Limit liczby identyfikatorów w masowych usługach.</summary>
        public const int MaxBatchSize = 30;

        /// <summary>
        /// Starts on the production address; ServiceBaseUrl switches it, for example to the test
        /// service.
        /// </summary>
        private readonly RestClient cli = new RestClient(ProdBaseUrl);

        public WPRestClient()
        {
            this.cli.UserAgent = "eDek REST Client 2.0";
        }

        public string ServiceBaseUrl
        {
            get { return this.cli.BaseUrl; }
            set { this.cli.BaseUrl = value; }
        }
        public bool IgnoreSslCertificateErrors
        {
            get { return this.cli.IgnoreSslCertificateErrors; }
            set { this.cli.IgnoreSslCertificateErrors = value; }
        }
        public int TimeoutMs
        {
            get { return this.cli.TimeoutMs; }
            set { this.cli.TimeoutMs = value; }
        }

        public void SetProxy(string addr = "", string user = "", string pass = "")
        {
            // The proxy is process-wide, not per client.
            RestClient.SetProxy(addr, user, pass);
        }

        // ---------------------------------------------------------------- usługi

        /// <summary>GET /api/search/nip/{nip}?date=</summary>
        public FindResponse FindByNip(string nip, DateTime date)
        {
            return this.get<FindResponse>("/api/search/nip/{0}?date={1}", nip, date);
        }

        public FindResponse FindByRegon(string regon, DateTime date)
        {
            return this.get<FindResponse>("/api/search/regon/{0}?date={1}", regon, date);
        }

        public FindResponse FindByBankAccount(string account, DateTime date)
        {
            return this.get<FindResponse>("/api/search/bank-account/{0}?date={1}", account, date);
        }

        public EntryListResponse FindByNips(IEnumerable<string> nips, DateTime date)
        {
            return getBatch("/api/search/nips/{0}?date={1}", nips, date);
        }

        public EntryListResponse FindByRegons(IEnumerable<string> regons, DateTime date)
        {
            return getBatch("/api/search/regons/{0}?date={1}", regons, date);
        }

        public EntryListResponse FindByBankAccounts(IEnumerable<string> accounts, DateTime date)
        {
            return getBatch("/api/search/bank-accounts/{0}?date={1}", accounts, date);
        }

        public CheckResponse CheckByNip(string account, string nip, DateTime date)
        {
            // The format puts the account in slot {2} after the date in {1}, because get always
            // passes id, date, account in that order; NIP 123 with account 456 gives
            // /api/check/nip/123/bank-account/456?date= followed by the date.
            return this.get<CheckResponse>("/api/check/nip/{0}/bank-account/{2}?date={1}", nip, date, account);
        }

        public CheckResponse CheckByRegon(string account, string regon, DateTime date)
        {
            return this.get<CheckResponse>("/api/check/regon/{0}/bank-account/{2}?date={1}", regon, date, account);
        }

        /// <summary>
        /// GET /api2/status/nip/{nip}?date=
        /// <paramref name="date"/> optional.
        /// </summary>
        public StatusResponse StatusByNip(string nip, DateTime? date = null)
        {
            var url = "/api2/status/nip/" + Uri.EscapeDataString(nip ?? "");
            // Without a date the query string is left off entirely.
            if (date != null) url += "?date=" + formatDate(date.Value);
            return this.execute<StatusResponse>(url);
        }

        // ---------------------------------------------------------------- wewnętrzne

        private T get<T>(string format, string id, DateTime date, string account = "")
            where T : WLResponse, new()
        {
            // Three arguments are always passed, and formats without {2} simply ignore the
            // account.
            var url = string.Format(CultureInfo.InvariantCulture, format,
                Uri.EscapeDataString(id ?? ""), formatDate(date), Uri.EscapeDataString(account ?? ""));
            return this.execute<T>(url);
        }

        private EntryListResponse getBatch(string format, IEnumerable<string> ids, DateTime date)
        {
            // Each id is trimmed and then escaped, so a comma inside an id becomes %2C and cannot
            // split the comma-joined list. A null list sends an empty list segment.
            var escaped = (ids ?? Enumerable.Empty<string>())
                .Select(s => Uri.EscapeDataString((s ?? "").Trim()))
                .ToList();
            // Checked before any request is sent: 31 ids throw ArgumentException, while 30 go out
            // in one call.
            if (escaped.Count > MaxBatchSize)
                throw new ArgumentException($"Maksymalnie {MaxBatchSize} identyfikatorów w jednym zapytaniu.", nameof(ids));

            var url = string.Format(CultureInfo.InvariantCulture, format,
                string.Join(",", escaped), formatDate(date));
            return execute<EntryListResponse>(url);
        }

        private T execute<T>(string requestUrl) where T : WLResponse, new()
        {
            var res = this.cli.Get(requestUrl);
            T r = null;
            if (res.IsJson)
            {
                // A JSON body that does not fit the contract is treated like a non-JSON one.
                try { r = RestClient.Deserialize<T>(res.Content); }
                catch (SerializationException) { r = null; }   // kontrakt poza naszym DataContract
            }
            if (r == null)
            {
                // The new() constraint lets the fallback be built for any response type; a 502
                // HTML page, for example, gives Code HTTP-502.
                r = new T { Code = "HTTP-" + res.StatusCode.ToString(), Message = "Nieoczekiwana odpowiedź serwera (HTTP " + res.StatusCode.ToString() + ")." };
            }
            r.HttpStatus = res.StatusCode;
            r.Raw = res.Content;
            return r;
        }

        #region serializacja 

        private static string formatDate(DateTime date)
        {
            // Invariant culture keeps Gregorian digits and dashes whatever the current culture is.
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
