/*
 * Tests sending a declaration through the gateway stub and asking for its confirmation. doc()
 * builds the shared script start: load the declaration, set the certificate, sign with the given
 * member, connect, and zip the declaration into Base64 in a for the attachment sender. Each test
 * adds its send, request and print lines, then splits the output by newline and checks status
 * codes, the reference id and the confirmation. The last test drives eDekDoc directly so it can
 * catch the exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using BrineNor.eDek;
using Xunit;

namespace BrineNor.Tests
{
    public class GatewayTests
    {
        /// <summary>
        /// The argument list is appended to SignDa member names. PESEL is left empty.
        /// </summary>
        private const string Da = "(\"5260250274\", \"Jan\", \"Żółkiewski\", \"1980-01-01\", \"\", \"100\")";
        /// <summary>
        /// The form code in KodFormularza is what the confirmation is expected to repeat.
        /// </summary>
        private const string Pit = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Deklaracja xmlns=\"http://crd.gov.pl/wzor/2023/12/13/13064/\">" +
            "<Naglowek><KodFormularza kodSystemowy=\"PIT-37 (30)\" wersjaSchemy=\"1-0E\">PIT-37</KodFormularza><Rok>2024</Rok></Naglowek>" +
            "<Podmiot1><NIP>5260250274</NIP><ImiePierwsze>Jan</ImiePierwsze><Nazwisko>Żółkiewski</Nazwisko></Podmiot1></Deklaracja>";
        private const string Processing = "Dokument w trakcie przetwarzania, sprawdź wynik następnej weryfikacji dokumentu";
        private const string Elements = "Dokument zawiera niewłaściwą ilość i/lub rodzaj elementów";

        /// <summary>Script lines: eDekDoc d with the declaration loaded, the certificate set, signed by sign and
        /// connected; the declaration zipped to Base64 in a; then more lines.</summary>
        private static string[] doc(string sign, params string[] more)
        {
            // Connect and the sends reach the stub, so it must be running first.
            Assert.NotNull(Stub.Server);
            string path = EDek.File(Pit);
            return new[] { "d = CREATEOBJECT(\"BrineNor.eDek.Doc.2\")", $"d.LoadDoc(FILETOSTR(\"{path}\"))",
                $"d.SetCertificate(\"{EDek.Thumb}\", \"\")", "d." + sign, "d.Connect()",
                "z = CREATEOBJECT(\"BrineNor.Utils.Zip\")", $"z.AddFile(\"{path}\")", "a = z.ToBase64()" }.Concat(more).ToArray();
        }

        /// <summary>
        /// Each row pairs a signing member with a sender, a gate letter and a service. Gate senders
        /// are followed by RequestGateUpo, Ubd senders by RequestUbdUpo.
        /// </summary>
        [Theory]
        [InlineData("SignDoc()", "SendDocument", "T", "Gate")]
        [InlineData("SignAsZipBase64()", "SendDocumentWithAttachment", "P", "Gate")]
        [InlineData("SignDaAsZipBase64" + Da, "SendUnsignDocument", "P", "Gate")]
        [InlineData("SignDaAsVap(\"5260250274\", \"1000\", \"230\")", "SendUnsignVapDocument", "T", "Gate")]
        [InlineData("SignDoc()", "SendDokument", "T", "Ubd")]
        [InlineData("SignAsBase64()", "SendDokumentZbiorczy", "P", "Ubd")]
        [InlineData("SignDaAsXml1" + Da, "SendNiepodpisanyDokument", "T", "Ubd")]
        [InlineData("SignDaAsXml2" + Da, "SendNiepodpisanyDokumentZbiorczy", "P", "Ubd")]
        [InlineData("SignAsXml()", "SendPismoOgolne", "T", "Ubd")]
        public void SendAndRequestUpo(string sign, string send, string gate, string service)
        {
            string sent = Path.Combine(Stub.TempDir(), "sent.xml");
            // Only the attachment sender takes a first. For example, "SendDocumentWithAttachment"
            // produces d.SendDocumentWithAttachment(a, "P").
            string[] o = Script.Run(doc(sign, $"d.{send}({(send.EndsWith("Attachment") ? "a, " : "")}\"{gate}\")",
                $"STRTOFILE(d.GetSignedDoc(), \"{sent}\")", "u = CREATEOBJECT(\"BrineNor.eDek.Upo.2\")", "u.Connect()",
                $"u.Request{service}Upo(d.RefId, \"{gate}\")",
                "? d.Status, d.StatusDescription, d.RefId, u.Status, u.StatusDescription, u.GetSignedUpo()")).Split('\n');
            // The send itself reports 301 (in processing). The confirmation request then reports
            // 200, and everything after its description line is the confirmation XML.
            Assert.Equal(new[] { "301", Processing }, o.Take(2));
            // RefId is 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", o[2]);
            Assert.Equal(new[] { "200", "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO" }, o.Skip(3).Take(2));
            var upo = XElement.Parse(string.Join("\n", o.Skip(5)));
            XNamespace p = upo.Name.Namespace;
            Assert.Equal(o[2], (string)upo.Element(p + "NumerReferencyjny"));
            Assert.Equal("PIT-37", (string)upo.Element(p + "KodFormularza"));
            // SkrotDokumentu is the uppercase hex SHA-1 of the signed document's UTF-8 bytes. The
            // file is read with Encoding.Default, matching STRTOFILE, before re-encoding.
            byte[] data = Encoding.UTF8.GetBytes(File.ReadAllText(sent, Encoding.Default));
            Assert.Equal(BitConverter.ToString(SHA1.Create().ComputeHash(data)).Replace("-", ""), (string)upo.Element(p + "SkrotDokumentu"));
        }

        [Theory]
        [InlineData("SignDaAsXml0()", "SendDocument(\"P\")", "409", Elements)]
        [InlineData("SignDoc()", "SendDocumentWithAttachment(\"bm90IGEgemlw\", \"T\")", "408", "Dokument zawiera błędy uniemożliwiające jego przetworzenie")]
        public void SendRefused(string sign, string send, string status, string text)
        {
            // A refused send leaves RefId as .NULL..
            string o = Script.Run(doc(sign, "d." + send, "? d.Status, d.StatusDescription, d.RefId"));
            Assert.Equal(status + "\n" + text + "\n.NULL.\n", o);
        }

        [Fact]
        public void UpoOfUnknownDocument()
        {
            // The document goes in on gate T. Asking for it on gate P or through the Ubd service
            // both report 300 and return no confirmation.
            string o = Script.Run(doc("SignDaAsXml1" + Da, "d.SendUnsignDocument(\"T\")", "u = CREATEOBJECT(\"BrineNor.eDek.Upo.2\")", "u.Connect()",
                "u.RequestGateUpo(d.RefId, \"P\")", "? u.Status, u.StatusDescription, u.GetSignedUpo()",
                "u.RequestUbdUpo(d.RefId, \"T\")", "? u.Status, u.StatusDescription, u.GetSignedUpo()"));
            Assert.Equal("300\nBrak dokumentu\n\n300\nBrak dokumentu\n\n", o);
        }

        [Fact]
        public void UnknownGateAndProductionUbdLimits()
        {
            Assert.NotNull(Stub.Server);
            var d = new eDekDoc();
            d.LoadDoc(Pit);
            d.SignDaAsXml0();
            d.Connect();
            // An unknown gate letter throws a plain Exception. The Ubd senders throw
            // NotImplementedException for gate P.
            Assert.Equal("Nieznany typ bramki.", Assert.Throws<Exception>(() => d.SendDocument("X")).Message);
            foreach (Action send in new Action[] { () => d.SendDokument("P"), () => d.SendNiepodpisanyDokument("P"), () => d.SendPismoOgolne("P") })
                Assert.Throws<NotImplementedException>(send);
        }
    }
}
