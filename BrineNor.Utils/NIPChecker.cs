/*
 * Strips hyphens and spaces from a NIP, asks WPRestClient.StatusByNip for its VAT status, and
 * turns the answer into a one-letter Kod and a Polish Komunikat for COM callers. CheckNip clears
 * both properties and then takes one of three paths. A returned status goes to mapStatus. An HTTP
 * 200 with no error code counts as an unregistered taxpayer. Anything else goes to mapError.
 * Callers read Kod and Komunikat after each call, and the next call overwrites them.
 */
using System;
using System.Runtime.InteropServices;
using BrineNor.Utils.Contracts;
using BrineNor.Utils.Interfaces;
using BrineNor.Utils.Services;

namespace BrineNor.Utils
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrineNor.Utils.NIPChecker")]
    [Guid("2148C7D5-D69E-4CC0-835D-8CAA7745156E")]
    public class NIPChecker : INIPChecker
    {
        /// <summary>
        /// Both hold the result of the last CheckNip call and can be set only inside this class.
        /// </summary>
        public string Kod { get; private set; } = ""; public string Komunikat { get; private set; } = "";

        private readonly WPRestClient cli = new WPRestClient();

        public void CheckNip(string nip)
        {
            // Resetujemy statę
            this.Kod = "";
            this.Komunikat = "";

            // For example, "123-456 78 90" becomes "1234567890", and a null NIP becomes an empty
            // string.
            string q = (nip ?? "")
                    .Replace("-", "")
                    .Replace(" ", "")
                    .Trim();

            // The second argument is always passed as null.
            StatusResponse r = cli.StatusByNip(q, null);

            // 1) przypadek OK
            string status = r?.Result?.Subject?.StatusVat;
            if (!string.IsNullOrEmpty(status))
            {
                // The return is needed because falling through would let mapError overwrite the
                // status result.
                mapStatus(status);
                return;
            }

            // 2) przypadek braku rekordu
            if (r.HttpStatus == 200 && string.IsNullOrEmpty(r.Code))
            {
                // A successful reply with neither a status nor an error code is read as "not
                // registered" and maps to Kod "N".
                this.mapStatus("Niezarejestrowany");
                return;
            }

            // 3) wszystkie błędy najpierw mapujemy na użyteczny kod
            this.mapError(r?.Code ?? "", r?.Message ?? "");
        }

        // mapuje statusVat na stałą literę + komunikat
        private void mapStatus(string status)
        {
            // The match is exact and case-sensitive, so any other spelling gives "X" with the raw
            // status appended to the message.
            switch (status)
            {
                case "Czynny":
                    Kod = "C"; Komunikat = "Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT czynny"; break;
                case "Zwolniony":
                    Kod = "Z"; Komunikat = "Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT zwolniony"; break;
                case "Niezarejestrowany":
                    Kod = "N"; Komunikat = "Podmiot o podanym identyfikatorze podatkowym NIP nie jest zarejestrowany jako podatnik VAT"; break;
                default:
                    Kod = "X"; Komunikat = "Nieznany status podatnika VAT: " + status; break;
            }
        }

        // mapuje API-specyficzne błędy na I/D/X
        private void mapError(string code, string message)
        {
            // Any code not listed, including an empty one, gives "X".
            switch (code)
            {
                case "WL-112": case "WL-113": case "WL-114": case "WL-115":
                    Kod = "I"; break;
                case "WL-102": case "WL-103": case "WL-101": case "WL-118": case "WL-197":
                    Kod = "D"; break;
                default:
                    Kod = "X"; break;
            }
            // For example, message "Błąd" with code "WL-113" gives Kod "I" and Komunikat "Błąd
            // (WL-113)". With an empty code, only the message is kept.
            Komunikat = String.IsNullOrEmpty(code)
                         ? message
                         : $"{message} ({code})";
        }
    }
}
