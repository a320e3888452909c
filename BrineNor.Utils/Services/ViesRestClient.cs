/*
 * Queries the VIES VAT-number service through a private RestClient and returns a ViesResponse for
 * every HTTP reply that arrives. It can send a GET with the number in the path, or a POST with a
 * JSON request that may name the requester. Proxy settings come from the process-wide default that
 * RestClient.SetProxy changes.
 */
using System;
using System.Runtime.Serialization;
using BrineNor.Utils.Contracts;

namespace BrineNor.Utils.Services
{
    /// <summary>
    /// VIES REST (ec.europa.eu) — sprawdzenie statusu VAT UE wg tego samego HTTP+JSON, co WL.
    /// </summary>
    public class ViesRestClient
    {
        public const string ProdBaseUrl = "https://ec.europa.eu/taxation_customs/vies/rest-api";

        private readonly RestClient cli = new RestClient(ProdBaseUrl);

        public ViesRestClient()
        {
            this.cli.UserAgent = "eDek REST Client 2.0";
        }

        public string ServiceBaseUrl
        {
            get { return this.cli.BaseUrl; }
            set { this.cli.BaseUrl = value; }
        }
        public int TimeoutMs
        {
            get { return this.cli.TimeoutMs; }
            set { this.cli.TimeoutMs = value; }
        }

        /// <summary>GET /ms/{country}/vat/{number}.</summary>
        public ViesResponse CheckVatNumber(string countryCode, string vatNumber)
        {
            // Both parts are escaped, so ("PL", "123 45") gives /ms/PL/vat/123%2045; a null value
            // becomes an empty segment.
            var path = string.Format("/ms/{0}/vat/{1}",
                Uri.EscapeDataString(countryCode ?? ""),
                Uri.EscapeDataString(vatNumber ?? ""));
            return parse(this.cli.Get(path));
        }

        /// <summary>POST /check-vat-number.</summary>
        public ViesResponse CheckVatNumber(string countryCode, string vatNumber,
            string requesterCountryCode, string requesterVatNumber)
        {
            // Empty requester fields are sent as null rather than as empty strings.
            var req = new ViesRequest
            {
                CountryCode = countryCode ?? "",
                VatNumber = vatNumber ?? "",
                RequesterMemberStateCode = string.IsNullOrEmpty(requesterCountryCode) ? null : requesterCountryCode,
                RequesterNumber = string.IsNullOrEmpty(requesterVatNumber) ? null : requesterVatNumber
            };
            return parse(this.cli.Post("/check-vat-number", RestClient.Serialize(req)));
        }

        /// <summary>
        /// A non-JSON or unparseable reply becomes a response whose UserError is "HTTP-" plus the
        /// status, for example HTTP-503. Status and raw body are set on every object returned.
        /// </summary>
        private ViesResponse parse(RestResult res)
        {
            ViesResponse r = null;
            if (res.IsJson)
            {
                try { r = RestClient.Deserialize<ViesResponse>(res.Content); }
                catch (SerializationException) { r = null; }
            }
            if (r == null)
            {
                r = new ViesResponse { UserError = "HTTP-" + res.StatusCode.ToString() };
            }
            r.HttpStatus = res.StatusCode;
            r.Raw = res.Content;
            return r;
        }
    }
}
