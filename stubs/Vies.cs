// Stand-in for the European Commission's VIES REST service (ec.europa.eu/taxation_customs/vies/rest-api):
// GET /ms/{country}/vat/{number} and POST /check-vat-number (requester optional). Answers from the
// EU VAT numbers in data/vies.json: an unknown number is not valid; an unknown member state code
// or a missing number gives errorWrappers [{error: INVALID_INPUT}], a requester not on file
// INVALID_REQUESTER_INFO. A check with a requester gets a request identifier.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;

namespace BrineNor.Stubs
{
    public static class Vies
    {
        private const string Prefix = "/taxation_customs/vies/rest-api/";

        private static readonly string[] States =
        {
            "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "EL", "ES", "FI", "FR", "HR", "HU",
            "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK", "XI",
        };

        /// <summary>A registered trader (data file), a POST request, and an answer.</summary>
        [DataContract]
        public class Trader
        {
            [DataMember(Name = "countryCode", Order = 1, EmitDefaultValue = false)] public string CountryCode;
            [DataMember(Name = "vatNumber", Order = 2)] public string VatNumber;
            [DataMember(Name = "requesterMemberStateCode", EmitDefaultValue = false)] public string RequesterMemberStateCode;
            [DataMember(Name = "requesterNumber", EmitDefaultValue = false)] public string RequesterNumber;
            [DataMember(Name = "requestDate", EmitDefaultValue = false)] public string RequestDate;
            [DataMember(Name = "isValid", EmitDefaultValue = false)] public bool? IsValid;
            [DataMember(Name = "valid", EmitDefaultValue = false)] public bool? Valid;
            [DataMember(Name = "userError", EmitDefaultValue = false)] public string UserError;
            [DataMember(Name = "name")] public string Name;
            [DataMember(Name = "address")] public string Address;
            [DataMember(Name = "requestIdentifier", EmitDefaultValue = false)] public string RequestIdentifier;
        }

        private static List<Trader> traders;
        private static int requests;

        public static void Register(StubServer server)
        {
            traders = JsonData.Load<List<Trader>>("vies.json");
            server.Route("ec.europa.eu", handle);
        }

        private static void handle(HttpListenerContext ctx, string path)
        {
            string[] p = path.StartsWith(Prefix) ? path.Substring(Prefix.Length).Split('/').Select(Uri.UnescapeDataString).ToArray() : new string[0];
            if (ctx.Request.HttpMethod == "GET" && p.Length == 4 && p[0] == "ms" && p[2] == "vat")
                check(ctx, new Trader { CountryCode = p[1], VatNumber = p[3] }, false);
            else if (ctx.Request.HttpMethod == "POST" && p.Length == 1 && p[0] == "check-vat-number")
                check(ctx, JsonData.Read<Trader>(StubServer.ReadBody(ctx)), true);
            else
                StubServer.Reply(ctx, 404, "text/plain", "Not found " + path);
        }

        /// <summary>GET answers isValid and userError, POST (with the country) valid.</summary>
        private static void check(HttpListenerContext ctx, Trader q, bool post)
        {
            if (q == null || !States.Contains(q.CountryCode) || string.IsNullOrEmpty(q.VatNumber))
            {
                error(ctx, "INVALID_INPUT");
                return;
            }
            bool requester = !string.IsNullOrEmpty(q.RequesterMemberStateCode) || !string.IsNullOrEmpty(q.RequesterNumber);
            if (requester && find(q.RequesterMemberStateCode, q.RequesterNumber) == null)
            {
                error(ctx, "INVALID_REQUESTER_INFO");
                return;
            }
            Trader t = find(q.CountryCode, q.VatNumber);
            var a = new Trader
            {
                CountryCode = post ? q.CountryCode : null,
                VatNumber = q.VatNumber,
                RequestDate = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                Name = t != null ? t.Name : "---",
                Address = t != null ? t.Address : "---",
                RequestIdentifier = requester ? "WAPI" + Interlocked.Increment(ref requests).ToString("X12") : "",
            };
            if (post) a.Valid = t != null;
            else
            {
                a.IsValid = t != null;
                a.UserError = t != null ? "VALID" : "INVALID";
            }
            StubServer.Json(ctx, 200, JsonData.Write(a));
        }

        private static Trader find(string country, string number)
        {
            return traders.FirstOrDefault(t => t.CountryCode == country && t.VatNumber == number);
        }

        private static void error(HttpListenerContext ctx, string code)
        {
            StubServer.Json(ctx, 400, "{\"actionSucceed\":false,\"errorWrappers\":[{\"error\":\"" + code + "\"}]}");
        }
    }
}
