// Stand-in for the Ministry of Finance's VAT white list (Wykaz podatników VAT), REST/JSON on
// wl-api.mf.gov.pl (production) and wl-test.mf.gov.pl (test): GET /api/search/{nip|regon|bank-account}/{id}?date=,
// /api/check/{nip|regon}/{id}/bank-account/{account}?date= and /api2/status/nip/{nip}[?date=].
// Answers from the taxpayers in data/whitelist.json as the register stood on the asked date; wrong
// input gets the register's error {code, message} with status 400.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;

namespace BrineNor.Stubs
{
    public static class WhiteList
    {
        [DataContract]
        public class Person
        {
            [DataMember(Name = "companyName")] public string CompanyName;
            [DataMember(Name = "firstName")] public string FirstName;
            [DataMember(Name = "lastName")] public string LastName;
            [DataMember(Name = "pesel")] public string Pesel;
            [DataMember(Name = "nip")] public string Nip;
        }

        /// <summary>A taxpayer; statusVat is the status while registered.</summary>
        [DataContract]
        public class Subject
        {
            [DataMember(Name = "name")] public string Name;
            [DataMember(Name = "nip")] public string Nip;
            [DataMember(Name = "statusVat")] public string StatusVat;
            [DataMember(Name = "regon")] public string Regon;
            [DataMember(Name = "pesel")] public string Pesel;
            [DataMember(Name = "krs")] public string Krs;
            [DataMember(Name = "residenceAddress")] public string ResidenceAddress;
            [DataMember(Name = "workingAddress")] public string WorkingAddress;
            [DataMember(Name = "representatives")] public List<Person> Representatives;
            [DataMember(Name = "authorizedClerks")] public List<Person> AuthorizedClerks;
            [DataMember(Name = "partners")] public List<Person> Partners;
            [DataMember(Name = "registrationLegalDate")] public string RegistrationLegalDate;
            [DataMember(Name = "registrationDenialDate")] public string RegistrationDenialDate;
            [DataMember(Name = "registrationDenialBasis")] public string RegistrationDenialBasis;
            [DataMember(Name = "restorationDate")] public string RestorationDate;
            [DataMember(Name = "restorationBasis")] public string RestorationBasis;
            [DataMember(Name = "removalDate")] public string RemovalDate;
            [DataMember(Name = "removalBasis")] public string RemovalBasis;
            [DataMember(Name = "exemptionSmeDate")] public string ExemptionSmeDate;
            [DataMember(Name = "accountNumbers")] public List<string> AccountNumbers;
            [DataMember(Name = "hasVirtualAccounts")] public bool HasVirtualAccounts;

            public Subject Copy() { return (Subject)MemberwiseClone(); }
        }

        [DataContract]
        private class Status
        {
            [DataMember(Name = "nip")] public string Nip;
            [DataMember(Name = "statusVat")] public string StatusVat;
            [DataMember(Name = "requestedDate")] public string RequestedDate;
            [DataMember(Name = "responseDateTime")] public string ResponseDateTime;
            [DataMember(Name = "requestId")] public string RequestId;
        }

        private static List<Subject> subjects;
        private static int requests;

        public static void Register(StubServer server)
        {
            subjects = JsonData.Load<List<Subject>>("whitelist.json");
            server.Route("wl-api.mf.gov.pl", handle);
            server.Route("wl-test.mf.gov.pl", handle);
        }

        private static void handle(HttpListenerContext ctx, string path)
        {
            string[] p = path.Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
            string date = ctx.Request.QueryString["date"];
            string err = null, day = null, requestId = newRequestId(), body;
            if (p.Length == 4 && p[0] == "api" && p[1] == "search" && isKind(p[2], true))
            {
                err = checkId(p[2], p[3]) ?? checkDate(date, out day);
                var found = err != null ? null : subjects.Select(s => onDate(s, day)).Where(s => s != null && matches(s, p[2], p[3])).ToList();
                body = p[2] == "bank-account" ? "\"subjects\":" + JsonData.Write(found) : "\"subject\":" + JsonData.Write(found?.FirstOrDefault());
            }
            else if (p.Length == 6 && p[0] == "api" && p[1] == "check" && isKind(p[2], false) && p[4] == "bank-account")
            {
                err = checkId(p[2], p[3]) ?? checkId(p[4], p[5]) ?? checkDate(date, out day);
                bool assigned = err == null && subjects.Select(s => onDate(s, day)).Any(s => s != null && matches(s, p[2], p[3]) && matches(s, p[4], p[5]));
                body = "\"accountAssigned\":\"" + (assigned ? "TAK" : "NIE") + "\"";
            }
            else if (p.Length == 4 && p[0] == "api2" && p[1] == "status" && p[2] == "nip")
            {
                // the date is optional here: today's register without it
                err = checkId(p[2], p[3]) ?? checkDate(date ?? DateTime.Today.ToString("yyyy-MM-dd"), out day);
                var s = err != null ? null : subjects.Select(x => onDate(x, day)).FirstOrDefault(x => x != null && x.Nip == p[3]);
                var status = s == null ? null : new Status { Nip = s.Nip, StatusVat = s.StatusVat, RequestedDate = day, ResponseDateTime = now(), RequestId = requestId };
                if (err == null) StubServer.Json(ctx, 200, "{\"result\":{\"subject\":" + JsonData.Write(status) + "}}");
                else StubServer.Json(ctx, 400, err);
                return;
            }
            else
            {
                StubServer.Reply(ctx, 404, "text/plain", "Nie znaleziono zasobu " + path);
                return;
            }
            if (err != null) StubServer.Json(ctx, 400, err);
            else StubServer.Json(ctx, 200, "{\"result\":{" + body + ",\"requestDateTime\":\"" + now() + "\",\"requestId\":\"" + requestId + "\"}}");
        }

        private static bool isKind(string kind, bool account)
        {
            return kind == "nip" || kind == "regon" || (account && kind == "bank-account");
        }

        private static bool matches(Subject s, string kind, string id)
        {
            return kind == "nip" ? s.Nip == id : kind == "regon" ? s.Regon == id : s.AccountNumbers.Contains(id);
        }

        /// <summary>
        /// The subject as the register showed it on day (yyyy-MM-dd): null before it entered the
        /// register; events after day left out; removed and not restored, or denied registration:
        /// "Niezarejestrowany" with no accounts.
        /// </summary>
        private static Subject onDate(Subject s, string day)
        {
            if (!by(s.RegistrationLegalDate ?? s.RegistrationDenialDate, day)) return null;
            var v = s.Copy();
            if (!by(s.RemovalDate, day)) v.RemovalDate = v.RemovalBasis = null;
            if (!by(s.RestorationDate, day)) v.RestorationDate = v.RestorationBasis = null;
            if (!by(s.ExemptionSmeDate, day)) v.ExemptionSmeDate = null;
            if (v.RegistrationLegalDate == null || (v.RemovalDate != null && v.RestorationDate == null))
            {
                v.StatusVat = "Niezarejestrowany";
                v.AccountNumbers = new List<string>();
            }
            return v;
        }

        private static bool by(string date, string day)
        {
            return date != null && string.CompareOrdinal(date, day) <= 0;
        }

        /// <summary>Null when id is a valid NIP, REGON or bank account (kind), else the error JSON.</summary>
        private static string checkId(string kind, string id)
        {
            string field = kind == "nip" ? "NIP" : kind == "regon" ? "REGON" : "numer konta";
            int code = kind == "nip" ? 112 : kind == "regon" ? 104 : 108;
            string lengths = kind == "nip" ? "10" : kind == "regon" ? "9 lub 14" : "26";
            if (id == "") return error(code, "Pole '" + field + "' nie może być puste.");
            if (!lengths.Split(new[] { " lub " }, 0).Contains(id.Length.ToString()))
                return error(code + 1, "Pole '" + field + "' ma nieprawidłową długość. Wymagane " + lengths + " znaków.");
            if (id.Any(c => c < '0' || c > '9'))
                return error(code + 2, "Pole '" + field + "' zawiera niedozwolone znaki. Wymagane tylko cyfry.");
            bool ok;
            if (kind == "nip") ok = weighted(id, 6, 5, 7, 2, 3, 4, 5, 6, 7) % 11 == id[9] - '0';
            else if (kind == "regon" && id.Length == 9) ok = weighted(id, 8, 9, 2, 3, 4, 5, 6, 7) % 11 % 10 == id[8] - '0';
            else if (kind == "regon") ok = weighted(id, 2, 4, 8, 5, 0, 9, 7, 3, 6, 1, 2, 4, 8) % 11 % 10 == id[13] - '0';
            else ok = (id.Substring(2) + "2521" + id.Substring(0, 2)).Aggregate(0, (r, c) => (r * 10 + c - '0') % 97) == 1;   // IBAN PL
            if (!ok) return error(code + 3, kind == "nip" ? "Nieprawidłowy NIP." : kind == "regon" ? "Nieprawidłowy REGON." : "Nieprawidłowy numer konta bankowego.");
            return null;
        }

        private static int weighted(string digits, params int[] weights)
        {
            int sum = 0;
            for (int i = 0; i < weights.Length; i++) sum += (digits[i] - '0') * weights[i];
            return sum;
        }

        /// <summary>Null when date is a yyyy-MM-dd date not after today (day = that date), else the error JSON.</summary>
        private static string checkDate(string date, out string day)
        {
            day = date;
            DateTime d;
            if (string.IsNullOrEmpty(date)) return error(101, "Pole 'data' nie może być puste.");
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return error(102, "Pole 'data' ma nieprawidłowy format.");
            if (d > DateTime.Today) return error(103, "Data nie może być datą przyszłą.");
            return null;
        }

        private static string error(int code, string message)
        {
            return "{\"code\":\"WL-" + code + "\",\"message\":" + JsonData.Write(message) + "}";
        }

        private static string now()
        {
            return DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static string newRequestId()
        {
            return Interlocked.Increment(ref requests).ToString("x5") + "-" + Guid.NewGuid().ToString("N").Substring(0, 7);
        }
    }
}
