using System;
using System.Linq;
using BrineNor.Stubs;
using BrineNor.Utils;
using Xunit;

namespace BrineNor.Tests
{
    /// <summary>VatUEChecker against the VIES stand-in (data/vies.json).</summary>
    public class ViesTests
    {
        private readonly StubServer server = Stub.Server;

        [Fact]
        public void CheckVatID()
        {
            string[] o = Script.Run(
                "v = CREATEOBJECT(\"BrineNor.Utils.VatUEChecker\")",
                "? v.CheckVatID(\"PL\", \"7526018152\"), v.Name, v.Address, v.UserError, v.RequestIdentifier, v.DateCheck").Split('\n');
            // Address holds a line break, so the street and the postcode with town print as two
            // entries, and the six expected entries cover five values. RequestIdentifier prints
            // empty on this path, so DateCheck lands at index 6.
            Assert.Equal(new[] { ".T.", "PRZETWÓRNIA SOLANKI BRZEG SPÓŁKA Z OGRANICZONĄ ODPOWIEDZIALNOŚCIĄ", "WARZELNICZA 4", "62-200 GNIEZNO", "VALID", "" }, o.Take(6));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), o[6]);
        }

        [Fact]
        public void CheckVatIDWithRequester()
        {
            var v = new VatUEChecker();
            Assert.True(v.CheckVatIDWithRequester("FR", "27512093486", "PL", "7948219938"));
            Assert.Equal(("SALINES DE L'ATLANTIQUE SARL", "VALID"), (v.Name, v.UserError));
            Assert.StartsWith("WAPI", v.RequestIdentifier);
            Assert.Equal(DateTime.Now, v.DateCheck, TimeSpan.FromMinutes(1));
        }

        /// <summary>An unknown number (the answer's userError) and a requester not on file (an error wrapper).</summary>
        [Theory]
        [InlineData("DE", "111111111", null, "INVALID")]
        [InlineData("EL", "094583217", "1111111111", "INVALID_REQUESTER_INFO")]
        public void NotValid(string country, string number, string requester, string userError)
        {
            var v = new VatUEChecker();
            // A null requester selects the plain check. Otherwise the requester is sent under
            // country PL, and in the EL case it is the requester number that is not on file.
            Assert.False(requester == null ? v.CheckVatID(country, number) : v.CheckVatIDWithRequester(country, number, "PL", requester));
            Assert.Equal(userError, v.UserError);
        }
    }
}
