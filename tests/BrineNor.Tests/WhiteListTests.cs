using System;
using System.Linq;
using BrineNor.Stubs;
using BrineNor.Utils;
using BrineNor.Utils.Interfaces;
using Xunit;

namespace BrineNor.Tests
{
    /// <summary>NIPChecker and WPChecker against the white list stand-in (data/whitelist.json).</summary>
    public class WhiteListTests
    {
        private readonly StubServer server = Stub.Server;

        [Theory]
        [InlineData("752-601-81-52", "C", "zarejestrowany jako podatnik VAT czynny")]
        [InlineData("790 830 16 68", "Z", "zarejestrowany jako podatnik VAT zwolniony")]
        [InlineData("7131860913", "N", "nie jest zarejestrowany")]     // removed from the register
        [InlineData("5663923323", "N", "nie jest zarejestrowany")]     // valid NIP, not in the register
        [InlineData("7526018153", "I", "Nieprawidłowy NIP. (WL-115)")]
        public void CheckNip(string nip, string kod, string komunikat)
        {
            // The NIP is given with dashes, with spaces or bare, so CheckNip must accept all three
            // forms. The last case differs from the valid NIP only in its final digit and expects
            // code I.
            string[] o = Script.Run(
                "o = CREATEOBJECT(\"BrineNor.Utils.NIPChecker\")",
                "o.CheckNip(\"" + nip + "\")",
                "? o.Kod, o.Komunikat").Split('\n');
            Assert.Equal(kod, o[0]);
            // Contains rather than Equal, so Komunikat may hold more text around the expected
            // phrase.
            Assert.Contains(komunikat, o[1]);
        }

        [Fact]
        public void FindByNipOnProductionGate()
        {
            // No Connect call is made here, unlike the test-gate case below, which calls
            // Connect("T").
            string[] o = Script.Run(
                "w = CREATEOBJECT(\"BrineNor.Utils.WPChecker\")",
                "w.FindByNip(\"7526018152\", {^2024-05-01})",
                "? w.RequestId, w.DataZapytania, w.ErrCode, w.Nazwa, w.Adres, w.Nip, w.Regon, w.Krs, w.StatusVat, w.DataRejestracji",
                "? w.KontaWirtualne, w.NumeryKont, w.Pelnomocnicy, w.Prokurenci, w.Wspolnicy").Split('\n');
            Assert.NotEqual("", o[0]);
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), o[1]);
            // Index 2 is ErrCode, which prints empty, hence the leading newline. The white-list
            // Adres is one line with a comma, unlike the VIES address. NumeryKont prints one
            // account per line. Each person prints as a Nazwa/Nip/Nazwisko/Imie/Pesel line, and
            // the final newline comes from the empty last split entry.
            Assert.Equal("\nPRZETWÓRNIA SOLANKI BRZEG SPÓŁKA Z OGRANICZONĄ ODPOWIEDZIALNOŚCIĄ\nWARZELNICZA 4, 62-200 GNIEZNO\n"
                + "7526018152\n432319483\n0000512877\nCzynny\n2010-05-17 00:00:00\n.F.\n"
                + "74102010262917034236671276\n29114020048426846563212233\n"
                + "Nazwa=, Nip=, Nazwisko=KOWALSKI, Imie=JAN, Pesel=\nNazwa=, Nip=, Nazwisko=DĄBROWSKA, Imie=MARIA, Pesel=\n"
                + "Nazwa=, Nip=, Nazwisko=NOWAK, Imie=ANNA, Pesel=\n", string.Join("\n", o.Skip(2)));
        }

        [Fact]
        public void FindByBankAccountOnTestGate()
        {
            IWPChecker w = new WPChecker();
            w.Connect("T");
            w.FindByBankAccount("12191010487560480635817839", new DateTime(2024, 5, 1));
            Assert.Equal(("7948219938", "71049746550758", "PARKOWA 5, 78-100 KOŁOBRZEG", true), (w.Nip, w.Regon, w.Adres, w.KontaWirtualne));
            // For people Nazwa is empty, giving "TOMASZ LIS 7518190936". For a company Imie and
            // Nazwisko are empty, leaving the double space in "SOLANKA INWESTYCJE SP. Z O.O.
            // 8146881974".
            Assert.Equal(new[] { "TOMASZ LIS 7518190936", "EWA LIS 7786579752", "SOLANKA INWESTYCJE SP. Z O.O.  8146881974" },
                w.Wspolnicy.Select(p => (p.Nazwa + p.Imie + " " + p.Nazwisko + " " + p.Nip).Trim()));
            Assert.Empty(w.Pelnomocnicy);
        }

        /// <summary>Removal, restoration, denial and exemption dates with their bases; residence address before working.</summary>
        [Fact]
        public void RegisterEvents()
        {
            var w = new WPChecker();
            var day = new DateTime(2024, 5, 1);
            w.FindByRegon("89555979071140", day);
            // An unregistered entity comes back with an empty but non-null account array.
            Assert.Equal(("Niezarejestrowany", new DateTime(2023, 6, 30), "Art. 96 ust. 9 pkt 4", 0), (w.StatusVat, w.DataWykreslenia, w.PodstawaWykreslenia, w.NumeryKont.Length));
            w.FindByNip("7390996033", day);
            Assert.Equal(("Czynny", new DateTime(2020, 2, 1), new DateTime(2021, 4, 15), "Art. 96 ust. 9c"), (w.StatusVat, w.DataWykreslenia, w.DataPrzywrocenia, w.PodstawaPrzywrocenia));
            w.FindByNip("7082462815", day);
            // DateTime.MinValue marks a date the answer does not carry, here the registration date
            // of an entity that was refused.
            Assert.Equal((new DateTime(2022, 9, 12), "Art. 96 ust. 4a pkt 1", DateTime.MinValue), (w.DataOdmowy, w.PodstawaOdmowy, w.DataRejestracji));
            w.FindByNip("7908301668", new DateTime(2025, 2, 1));
            Assert.Equal(("Zwolniony", "SOLNA 12/3, 88-100 INOWROCŁAW", new DateTime(2025, 1, 1)), (w.StatusVat, w.Adres, w.DataZwolnieniaSme));
        }

        [Fact]
        public void AccountChecksAndStatus()
        {
            var w = new WPChecker();
            var day = new DateTime(2024, 5, 1);
            // A CheckBy call fills KontoPrzypisane with TAK when the account belongs to the entity
            // and NIE when it does not, and sets DataZapytania to the time of the call.
            w.CheckByNip("74102010262917034236671276", "7526018152", day);
            Assert.Equal("TAK", w.KontoPrzypisane);
            Assert.Equal(DateTime.Now, w.DataZapytania, TimeSpan.FromMinutes(1));
            w.CheckByRegon("74102010262917034236671276", "89555979071140", day);
            Assert.Equal("NIE", w.KontoPrzypisane);
            w.StatusByNip("7908301668", day);
            // StatusByNip leaves KontoPrzypisane and ErrCode empty, even right after the NIE
            // answer, while still filling Nip, StatusVat and RequestId.
            Assert.Equal(("7908301668", "Zwolniony", "", ""), (w.Nip, w.StatusVat, w.KontoPrzypisane, w.ErrCode));
            Assert.NotEqual("", w.RequestId);
            Assert.Equal(DateTime.Now, w.DataZapytania, TimeSpan.FromMinutes(1));
        }

        /// <summary>An error answer sets ErrCode/ErrMsg and clears what the lookup before it filled.</summary>
        [Fact]
        public void ErrorClearsResults()
        {
            var w = new WPChecker();
            w.FindByNip("7526018152", new DateTime(2024, 5, 1));
            // Tomorrow's date draws error WL-103 from the server. The lookup made just before this
            // one is what must be cleared.
            w.FindByNip("7526018152", DateTime.Today.AddDays(1));
            Assert.Equal(("WL-103", "Data nie może być datą przyszłą.", "", "", DateTime.MinValue), (w.ErrCode, w.ErrMsg, w.Nazwa, w.RequestId, w.DataZapytania));
            // After an error the lists are null, not empty arrays as after a successful lookup
            // with no accounts.
            Assert.Null(w.NumeryKont);
            Assert.Null(w.Pelnomocnicy);
        }
    }
}
