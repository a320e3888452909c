/*
 * Checks an EU VAT number through ViesRestClient and copies the reply into COM-visible properties.
 * Both public methods call CheckVatNumber, and the second one also passes the requester's country
 * and number. Each then runs fillProps and returns IsValid. fillProps sets every property on each
 * call, so values from an earlier check never carry over. UserError is taken from the first error
 * wrapper if present, then from the reply's own UserError, and otherwise becomes "VALID" or
 * "INVALID".
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using BrineNor.Utils.Contracts;
using BrineNor.Utils.Interfaces;
using BrineNor.Utils.Services;

namespace BrineNor.Utils
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrineNor.Utils.VatUEChecker")]
    [Guid("B9E559B0-41FD-43D1-87C8-43DB600680E6")]
    public class VatUEChecker : IVatUEChecker
    {
        /// <summary>
        /// A single client instance is reused by both check methods.
        /// </summary>
        private readonly ViesRestClient cli = new ViesRestClient();

        public string Name { get; private set; } = ""; 
        public string Address { get; private set; } = ""; 
        public string UserError { get; private set; } = "";
        public bool IsValid { get; private set; } 
        /// <summary>
        /// Set to DateTime.MinValue when the request date cannot be parsed.
        /// </summary>
        public System.DateTime DateCheck { get; private set; }
        public string RequestIdentifier { get; private set; } = "";
       
        public bool CheckVatID(string countryCode, string vatNumber)
        {
           ViesResponse r = cli.CheckVatNumber(countryCode, vatNumber);
            // fillProps must run first, because the return reads the IsValid it sets.
            fillProps(r);
            
            return IsValid;
        }

        public bool CheckVatIDWithRequester(string countryCode, string vatNumber,
                                             string requesterCountryCode, string requesterVatNumber)
        {
            ViesResponse r = cli.CheckVatNumber(countryCode, vatNumber,
                                                  requesterCountryCode, requesterVatNumber);
           fillProps(r);
            
            return IsValid;
        }

        // --- prywatne: mapowanie DTO na właściwości ---
        private void fillProps(ViesResponse resp)
        {
        // flaga valid
        IsValid = resp.IsValid ?? resp.Valid ?? false;

        // nazwa & adres
        Name    = resp.Name ?? "";
        Address = resp.Address ?? "";

        // identyfikator zapytania i data
        RequestIdentifier = resp.RequestIdentifier ?? "";
        // The date is converted to the local time of the machine running this code.
        DateCheck         = parseRequestDate(resp.RequestDate);

        // pierwszy wrapper z błędem
        string err = resp.ErrorWrappers?
                        .FirstOrDefault()?.Error;

        // ustaw userError
        if (!string.IsNullOrEmpty(err))
        {
            // A wrapper error takes precedence over the reply's UserError field.
            UserError = err;
        }
        else if (!string.IsNullOrEmpty(resp.UserError))
        {
            UserError = resp.UserError;
        }
        else
        {
            // With no error text anywhere, the validity flag is written out as text.
            UserError = IsValid ? "VALID" : "INVALID";
        }
        }

        // --- prywatne: bezpieczny parse daty ---
        private DateTime parseRequestDate(string data)
        {
            DateTime dt;
            // AssumeUniversal treats a string without an offset as UTC. A null date becomes "",
            // which fails to parse. For example, "…T10:00:00Z" on a UTC+1 machine yields 11:00.
            if (DateTime.TryParse(data ?? "",
                                  CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                  out dt))
            {
                return dt.ToLocalTime();
            }
            // MinValue marks a missing or unparseable date.
            return System.DateTime.MinValue;
        }
    }
}
