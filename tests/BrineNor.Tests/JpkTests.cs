/*
 * Tests the JPK document and confirmation components against the stub server, and then checks what
 * the stub received. The main test loads a zip, sets the certificate from jpk-mf.b64, adds
 * authorising data, saves the InitUpload XML, sends it and asks for its status. It then takes the
 * private key from jpk-mf.pfx, unwraps the AES key from the saved XML, decrypts the parts the stub
 * stored (Jpk.Parts) and compares them with the input. Other tests sign the init with eDek, cover
 * refusal without a signature or authorising data, part cleanup on Close, and the DA send calls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using BrineNor.JPK;
using BrineNor.Stubs;
using Xunit;

namespace BrineNor.Tests
{
    public class JpkTests
    {
        private static readonly StubServer Server = Stub.Server;
        /// <summary>
        /// The namespace of the InitUpload elements that the tests read.
        /// </summary>
        private static readonly XNamespace Ns = "http://e-dokumenty.mf.gov.pl";
        private static readonly string JpkFile = data("JPK_VAT.xml");
        /// <summary>
        /// A script line passing the certificate as text read from jpk-mf.b64.
        /// </summary>
        private static readonly string SetCert = "d.SetCertificate(FILETOSTR(\"" + data("jpk-mf.b64") + "\"))";

        private static string data(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        private static string sha256(byte[] b)
        {
            // Base64 of SHA-256, the same form as HashValue in the init and the hash in the
            // confirmation.
            return Convert.ToBase64String(SHA256.Create().ComputeHash(b));
        }

        [Fact]
        public void SendJpk_WithAuthData_MinistryDecryptsDocumentAndUpo()
        {
            // A zip holding the document under a Polish name: the names must reach the InitUpload unchanged.
            string dir = Stub.TempDir(), zipFile = Path.Combine(dir, "jpk.zip"), initFile = Path.Combine(dir, "init.xml");
            byte[] jpk = File.ReadAllBytes(JpkFile);
            // The entry name has a non-ASCII letter, which the test later looks for in the
            // decrypted zip and in the init XML.
            using (var zip = new ZipArchive(File.Create(zipFile), ZipArchiveMode.Create))
            using (var s = zip.CreateEntry("JPK_wrzesień.xml").Open())
                s.Write(jpk, 0, jpk.Length);
            string[] outp = Script.Run(
                "d = CREATEOBJECT(\"BrineNor.JPK.Doc.1\")",
                "d.Connect(\"TEST\")",
                "d.LoadFile(\"" + zipFile + "\", \"\")",
                "? d.KodFormularza, d.KodSystemowy, d.WersjaSchemy, d.JpkType",
                SetCert,
                "d.SetDA(\"5260250274\", \"\", \"Jan\", \"Kowalski\", {^1980-05-17}, 120000.50)",
                "i = d.GetInit()",
                "STRTOFILE(i, \"" + initFile + "\")",
                "? d.SendJpk(i), d.Code, d.RefId",
                "d.Close()",
                "u = CREATEOBJECT(\"BrineNor.JPK.Upo.1\")",
                "u.Connect(\"TEST\")",
                "u.GetStatus(d.RefId)",
                "? u.Code, u.Timestamp, u.Upo",
                "u.GetStatus(\"nieznany\")",
                "? u.Code, u.Timestamp").Split('\n');
            Assert.Equal(new[] { "JPK_VAT", "JPK_VAT (3)", "1-1", "JPK", ".T.", "0" }, outp.Take(6));
            string refId = outp[6];
            Assert.Equal("200", outp[7]);
            // The timestamp must fall within the last five minutes.
            Assert.True(DateTime.Parse(outp[8], System.Globalization.CultureInfo.InvariantCulture) > DateTime.Now.AddMinutes(-5));
            // Asking about an unknown reference gives 300 and the minimum date. The final empty
            // element comes from the last newline.
            Assert.Equal(new[] { "300", "0001-01-01 00:00:00", "" }, outp.Skip(outp.Length - 3));

            // The ministry's side: its private key opens the AES key, the parts give the zip back.
            var init = XDocument.Parse(File.ReadAllText(initFile, Encoding.Default));
            var mf = new X509Certificate2(data("jpk-mf.pfx"), "test");
            var aes = Aes.Create();
            // EncryptionKey is unwrapped with the private key using PKCS#1 padding, and the IV
            // comes from the single IV element.
            aes.Key = mf.GetRSAPrivateKey().Decrypt(Convert.FromBase64String(init.Root.Element(Ns + "EncryptionKey").Value), RSAEncryptionPadding.Pkcs1);
            aes.IV = Convert.FromBase64String(init.Descendants(Ns + "IV").Single().Value);
            // Each part gets its own decryptor and TransformFinalBlock, so each part must be a
            // complete padded ciphertext. The decrypted parts are joined in order to give the zip
            // back.
            Func<byte[], byte[]> decrypt = b => aes.CreateDecryptor().TransformFinalBlock(b, 0, b.Length);
            byte[] zipped = Jpk.Parts(refId).SelectMany(decrypt).ToArray();
            using (var zip = new ZipArchive(new MemoryStream(zipped)))
            using (var ms = new MemoryStream())
            {
                Assert.Equal("JPK_wrzesień.xml", zip.Entries.Single().Name);
                zip.Entries.Single().Open().CopyTo(ms);
                Assert.Equal(jpk, ms.ToArray());
            }
            // Document describes the uncompressed file: its name, its byte length and its SHA-256.
            // FileSignature names the first encrypted part after the document name.
            var doc = init.Descendants(Ns + "Document").Single();
            Assert.Equal("JPK_wrzesień.xml", doc.Element(Ns + "FileName").Value);
            Assert.Equal(jpk.Length.ToString(), doc.Element(Ns + "ContentLength").Value);
            Assert.Equal(sha256(jpk), doc.Element(Ns + "HashValue").Value);
            Assert.Equal("JPK_wrzesień.zip.001.aes", doc.Descendants(Ns + "FileSignature").Single().Element(Ns + "FileName").Value);
            // AuthData is encrypted with the same key and IV as the parts.
            string da = Encoding.UTF8.GetString(decrypt(Convert.FromBase64String(init.Root.Element(Ns + "AuthData").Value)));
            Assert.Contains("<NIP>5260250274</NIP><ImiePierwsze>Jan</ImiePierwsze><Nazwisko>Kowalski</Nazwisko><DataUrodzenia>1980-05-17</DataUrodzenia><Kwota>120000.50</Kwota>", da);
            string upo = string.Join("\n", outp.Skip(9));
            Assert.Contains(refId, upo);
            Assert.Contains(sha256(jpk), upo);
        }

        [Fact]
        public void SendJpk_SignedByEDek()
        {
            string outp = Script.Run(
                "d = CREATEOBJECT(\"BrineNor.JPK.Doc.1\")",
                "d.Connect(\"TEST\")",
                "d.LoadFile(\"" + JpkFile + "\", \"\")",
                SetCert,
                "e = CREATEOBJECT(\"BrineNor.eDek.Doc.2\")",
                "e.LoadDoc(d.GetInit())",
                "e.SetCertificate(\"2B1D2C3B475B4A0EAAEE748FC3C5B0C5ADC6B1CD\", \"\")",
                "e.SignXmlEnveloped()",
                "? d.SendJpk(e.GetSignedDoc()), d.Code",
                "d.Close()");
            Assert.Equal(".T.\n0\n", outp);
        }

        [Fact]
        public void SendJpk_UnsignedWithoutAuthData_RefusedWithServiceMessage()
        {
            string dir = Stub.TempDir(), initFile = Path.Combine(dir, "init.xml");
            // An inline document with non-ASCII text, loaded from a string rather than from a
            // file.
            const string xml = "<JPK xmlns=\"http://jpk.mf.gov.pl/wzor/2016/10/26/10261/\"><Naglowek><KodFormularza kodSystemowy=\"JPK_FA (1)\" wersjaSchemy=\"1-0\">JPK_FA</KodFormularza></Naglowek><Podmiot1><PelnaNazwa>Żółć</PelnaNazwa></Podmiot1></JPK>";
            string outp = Script.Run(
                "d = CREATEOBJECT(\"BrineNor.JPK.Doc.1\")",
                "d.Connect(\"TEST\")",
                "d.LoadXml('" + xml + "')",
                "d.SetJpkType(\"JPKAH\")",
                SetCert,
                "d.SetDA(\"5260250274\", \"\", \"Jan\", \"Kowalski\", {^1980-05-17}, 1)",
                "d.ClearDA()",
                "i = d.GetInit()",
                "STRTOFILE(i, \"" + initFile + "\")",
                "? d.SendJpk(i), d.Code, d.Description",
                "d.Close()");
            // The refusal prints .F., 400 and a description of two lines.
            Assert.Equal(".F.\n400\nŻądanie InitUpload odrzucone\nDokument nie jest podpisany (ds:Signature) i nie zawiera danych autoryzujących (AuthData)\n", outp);
            var init = XDocument.Parse(File.ReadAllText(initFile, Encoding.Default));
            // SetJpkType's value goes into DocumentType.
            Assert.Equal("JPKAH", init.Root.Element(Ns + "DocumentType").Value);
            Assert.Null(init.Root.Element(Ns + "AuthData"));
            var doc = init.Descendants(Ns + "Document").Single();
            // Loaded from a string, the document is named JPK_FA.xml, and its hash is over the
            // UTF-8 bytes of that same string.
            Assert.Equal("JPK_FA.xml", doc.Element(Ns + "FileName").Value);
            Assert.Equal(sha256(Encoding.UTF8.GetBytes(xml)), doc.Element(Ns + "HashValue").Value);
        }

        [Fact]
        public void GetInit_PartsRemovedOnClose()
        {
            var d = new JpkDoc();
            d.LoadFile(JpkFile, "UTF-8");
            d.SetCertificate(File.ReadAllText(data("jpk-mf.b64")));
            // The part directory is found as the BrineNorJPK-* entry that was not in the temp
            // folder before GetInit. Single fails if more than one new one appears.
            var before = Directory.GetDirectories(Path.GetTempPath(), "BrineNorJPK-*");
            d.GetInit();
            string part = Directory.GetDirectories(Path.GetTempPath(), "BrineNorJPK-*").Except(before).Single();
            Assert.True(File.Exists(Path.Combine(part, "JPK_VAT.zip.001.aes")));
            // Close must delete the part directory with its files.
            d.Close();
            Assert.False(Directory.Exists(part));
        }

        [Fact]
        public void SendJpkDA_ThenGetStatusDA()
        {
            // SendJpkDA sends on its own. GetStatusDA then returns 200 and a confirmation
            // repeating the form code, system code and schema version.
            string outp = Script.Run(
                "d = CREATEOBJECT(\"BrineNor.JPK.Doc.1\")",
                "d.Connect(\"TEST\")",
                "? d.SendJpkDA(\"Jan\", \"Kowalski\", {^1980-05-17}, \"5260250274\", \"jan@example.pl\", 120000.50, \"" + JpkFile + "\"), d.Code",
                "u = CREATEOBJECT(\"BrineNor.JPK.Upo.1\")",
                "u.Connect(\"TEST\")",
                "u.GetStatusDA(d.RefId)",
                "? u.Code, u.Upo",
                "? d.SendJpkDA(\"Jan\", \"Kowalski\", {^1980-05-17}, \"52602\", \"jan@example.pl\", 1, \"" + JpkFile + "\"), d.Code, d.Description, d.RefId");
            Assert.StartsWith(".T.\n0\n200\n<Potwierdzenie", outp);
            Assert.Contains("<KodFormularza kodSystemowy=\"JPK_VAT (3)\" wersjaSchemy=\"1-1\">JPK_VAT</KodFormularza>", outp);
            // The second send uses a five-digit NIP. It is refused with 400 and a two-line
            // description, and RefId prints empty.
            Assert.EndsWith("</Potwierdzenie>\n.F.\n400\nDokument JPK odrzucony\nNieprawidłowy NIP lub PESEL\n\n", outp);
        }

        [Fact]
        public void SendJpkWithDA_ThenGetUpoDA()
        {
            string page = Script.Run(
                "d = CREATEOBJECT(\"BrineNor.JPK.Doc.1\")",
                "? d.SendJpkWithDA(\"Jan\", \"Kowalski\", \"1980-05-17\", \"80051712345\", \"jan@example.pl\", \"120000.50\", \"" + JpkFile + "\")");
            // SendJpkWithDA returns an HTML page, and the reference is taken from the element with
            // id refno. GetUpoDA is called without Connect.
            string refId = System.Text.RegularExpressions.Regex.Match(page, "id=\"refno\">(\\w+)<").Groups[1].Value;
            string upo = Script.Run("u = CREATEOBJECT(\"BrineNor.JPK.Upo.1\")", "? u.GetUpoDA(\"" + refId + "\")");
            Assert.Contains("<NumerReferencyjny>" + refId + "</NumerReferencyjny>", upo);
            Assert.Contains(sha256(File.ReadAllBytes(JpkFile)), upo);
        }
    }
}
