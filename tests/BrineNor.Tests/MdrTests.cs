/*
 * Tests the MDR document and confirmation components against the stub. doc() writes the document
 * and a chosen number of minimal signature files, then builds script lines that set Email and
 * NazwaPliku, load the document and signatures, and connect to a gate. Tests check the send
 * result, the confirmation's reference, signature file names and document hash, and failures from
 * a missing signature, a failing status call and a request on the other gate. One test swaps the
 * stub's route for MDR and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using BrineNor.Stubs;
using Xunit;

namespace BrineNor.Tests
{
    public class MdrTests
    {
        /// <summary>
        /// The trailing newline is part of the hashed bytes. GetUpo's SkrotDokumentu check
        /// therefore shows that the document reaches the stub byte for byte.
        /// </summary>
        private const string Doc = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<MDR1><Podmiot><Nazwa>Spółka Żółć</Nazwa></Podmiot></MDR1>\n";

        /// <summary>Script lines making MDRDoc d (the document, signatures files, gate), then more lines.</summary>
        private static string[] doc(string gate, string email, int signatures, params string[] more)
        {
            Assert.NotNull(Stub.Server);
            string dir = Stub.TempDir(), path = Path.Combine(dir, "mdr.xml");
            File.WriteAllText(path, Doc, Encoding.Default);
            var lines = new List<string> { "d = CREATEOBJECT(\"BrineNor.MDR.Doc.1\")", "d.Email = \"" + email + "\"",
                "d.NazwaPliku = \"mdr.xml\"", "d.LoadDocument(FILETOSTR(\"" + path + "\"))" };
            // Each signature file is an empty ds:Signature with Id S1, S2 and so on, loaded in
            // that order.
            for (int i = 1; i <= signatures; i++)
            {
                string sig = Path.Combine(dir, "sig" + i + ".xml");
                File.WriteAllText(sig, "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" Id=\"S" + i + "\"/>");
                lines.Add("d.LoadSignature(FILETOSTR(\"" + sig + "\"))");
            }
            // Connect comes after all loads, and the caller's lines follow it.
            lines.Add("d.Connect(\"" + gate + "\")");
            lines.AddRange(more);
            return lines.ToArray();
        }

        [Fact]
        public void SendMdr()
        {
            // SendMdr gives .T., a GUID RefId, status 200 and its description.
            string[] o = Script.Run(doc("P", "biuro@example.pl", 2, "? d.SendMdr(), d.RefId, d.Status, d.StatusDescription")).Split('\n');
            Assert.Equal(".T.", o[0]);
            Assert.True(Guid.TryParse(o[1], out _));
            Assert.Equal(new[] { "200", "Operacja zakończona sukcesem" }, o.Skip(2).Take(2));
        }

        [Fact]
        public void GetUpo()
        {
            string o = Script.Run(doc("T", "biuro@example.pl", 2, "d.SendMdr()", "u = CREATEOBJECT(\"BrineNor.MDR.Upo.1\")",
                "u.RefId = d.RefId", "u.Connect(\"T\")", "? u.GetUpo(), u.Status, d.RefId, u.Upo"));
            string[] head = o.Split('\n');
            Assert.Equal(new[] { ".T.", "200" }, head.Take(2));
            var upo = XDocument.Parse(string.Join("\n", head.Skip(3))).Root;
            Assert.Equal(head[2], (string)upo.Element("NumerReferencyjny"));
            // The confirmation lists the two signature files under the names mdrsig01.xml and
            // mdrsig02.xml.
            Assert.Equal(new[] { "mdrsig01.xml", "mdrsig02.xml" }, upo.Element("Podpisy").Elements("Plik").Select(e => e.Value));
            string sha = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Doc))).Replace("-", "");
            // The hash is uppercase hex SHA-256 of Doc's UTF-8 bytes.
            Assert.Equal(sha, (string)upo.Element("SkrotDokumentu"));
        }

        [Theory]
        [InlineData("biuro@example.pl", 0, "7", "Brak podpisu dokumentu")]
        public void SendMdrRefused(string email, int signatures, string status, string text)
        {
            // With no signature, the send is refused with status 7 and one description line.
            string o = Script.Run(doc("T", email, signatures, "? d.SendMdr(), d.Status, d.StatusDescription"));
            Assert.Equal(".F.\n" + status + "\n" + text + "\n\n", o);
        }

        [Fact]
        public void SendMdrKeepsRefIdWhenStatusFails()
        {
            var mdr = new Mdr();
            // Only status calls fail with HTTP 503, while the other paths still go to the MDR
            // handler.
            Stub.Server.Route("mdr-testte.mf.gov.pl", (ctx, path) =>
            {
                if (path.EndsWith("/status")) StubServer.Reply(ctx, 503, "text/plain", "Usługa niedostępna");
                else mdr.Handle(ctx, path);
            });
            try
            {
                // The send part succeeds, so RefId is already a GUID when the status call fails
                // and Status reads HTTPError.
                string[] o = Script.Run(doc("T", "biuro@example.pl", 1, "? d.SendMdr(), d.RefId, d.Status")).Split('\n');
                Assert.Equal(".F.", o[0]);
                Assert.True(Guid.TryParse(o[1], out _));
                Assert.Equal("HTTPError", o[2]);
            }
            finally { Mdr.Register(Stub.Server); }
        }

        [Fact]
        public void GetUpoUnknownOnOtherGate()
        {
            // A document sent on gate P is looked for on gate T.
            string[] o = Script.Run(doc("P", "biuro@example.pl", 1, "d.SendMdr()", "u = CREATEOBJECT(\"BrineNor.MDR.Upo.1\")",
                "u.RefId = d.RefId", "u.Connect(\"T\")", "? u.GetUpo(), u.Status, u.StatusDescription, u.RefId, d.RefId")).Split('\n');
            // The lookup gives status 10. The empty line ends the description, and the
            // confirmation object's RefId stays equal to the document's.
            Assert.Equal(new[] { ".F.", "10", "Nie znaleziono dokumentu o podanym identyfikatorze", "" }, o.Take(4));
            Assert.Equal(o[5], o[4]);
            Assert.True(Guid.TryParse(o[4], out _));
        }
    }
}
