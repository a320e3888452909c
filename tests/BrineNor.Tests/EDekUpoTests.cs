/*
 * Tests the confirmation component. A confirmation is signed enveloped through the eDek document
 * component and saved to a file. It is then loaded, verified and read back, and the plain
 * confirmation is loaded with no signature.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Xunit;

namespace BrineNor.Tests
{
    public class EDekUpoTests
    {
        /// <summary>
        /// The arrival time has milliseconds and an offset, so ConvertDate has to handle both.
        /// </summary>
        private const string upo = "<Potwierdzenie xmlns=\"http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Potwierdzenie/\">" +
            "<NazwaPodmiotuPrzyjmujacego>Ministerstwo Finansów</NazwaPodmiotuPrzyjmujacego><NumerReferencyjny>2f1e0c9a8b7d6e5f4a3b2c1d0e9f8a7b</NumerReferencyjny>" +
            "<DataWplyniecia>2024-01-31T10:15:30.123+01:00</DataWplyniecia></Potwierdzenie>";

        [Fact]
        public void LoadVerifyAndReadSignedUpo()
        {
            string path = EDek.File("");
            Script.Run(EDek.Sign(upo, "SignXmlEnveloped", "STRTOFILE(s, \"" + path + "\")"));
            string outp = Script.Run("u = CREATEOBJECT(\"BrineNor.eDek.Upo.2\")", "u.LoadSignedUpo(FILETOSTR(\"" + path + "\"))",
                "? u.VerifyUpo(), u.VeryficationStatusDescription, u.GetUpo(), u.GetSigningCertificate(), u.GetSignedUpo()",
                "? u.ConvertDate(\"2024-01-31T10:15:30.123+01:00\")");
            // ConvertDate gives the moment in the host's local time as yyyy-MM-dd HH:mm:ss,
            // without the fraction. On a UTC host, 10:15:30.123+01:00 becomes 09:15:30.
            Assert.Equal(".T.\n\n" + upo + "\n" + EDek.Cert() + "\n" + File.ReadAllText(path, Encoding.Default) + "\n" +
                DateTimeOffset.Parse("2024-01-31T10:15:30+01:00", CultureInfo.InvariantCulture).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "\n", outp);
        }

        [Fact]
        public void UnsignedUpoHasNoCertificateNorContent()
        {
            // The first ? runs before anything is loaded and prints an empty signed text.
            string outp = Script.Run("u = CREATEOBJECT(\"BrineNor.eDek.Upo.2\")", "? u.GetSignedUpo()",
                "u.LoadSignedUpo(FILETOSTR(\"" + EDek.File(upo) + "\"))",
                "? u.VerifyUpo(), u.VeryficationStatusDescription, u.GetUpo(), u.GetSigningCertificate(), u.SigningTime");
            // With no signature, content and certificate print empty and SigningTime keeps
            // DateTime's minimum value.
            Assert.Equal("\n.F.\nDokument nie jest podpisany\n\n\n\n0001-01-01 00:00:00\n", outp);
        }
    }
}
