/*
 * Tests the eDek document component by running scripts. EDek builds script lines that load a
 * declaration from a file, set the test certificate, call one signing member and keep the signed
 * text in s. Each test then loads that result into a second object to verify it, or parses it in
 * C#. Expected output is built from the same Doc constant and from EDek.Cert, so content, status,
 * certificate and signing time are compared in the order the ? line prints them. Text passes
 * between C# and the script through temporary files, written and read in Encoding.Default.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;

namespace BrineNor.Tests
{
    /// <summary>The eDek test certificate (tests/data/edek-test.pfx, put in the run's CurrentUser My store by test.sh) and inputs.</summary>
    public static class EDek
    {
        public const string Thumb = "2B1D2C3B475B4A0EAAEE748FC3C5B0C5ADC6B1CD";
        /// <summary>
        /// The name has non-ASCII letters, so a wrong encoding on any file round trip shows up. The
        /// NIP value is the digit string that the tamper check edits, and the authorising-data
        /// tests cut off the closing tag.
        /// </summary>
        public const string Doc = "<Deklaracja xmlns=\"http://crd.gov.pl/wzor/2023/12/29/13064/\"><Podmiot1><NIP>5260250274</NIP>" +
            "<PelnaNazwa>Zażółć gęślą jaźń</PelnaNazwa></Podmiot1></Deklaracja>";

        /// <summary>Writes text in the host's code page to a new file; gives its path.</summary>
        public static string File(string text)
        {
            // The script reads this file back with FILETOSTR, so the text is written in
            // Encoding.Default rather than a fixed UTF encoding.
            string path = Path.Combine(Stub.TempDir(), "in.xml");
            System.IO.File.WriteAllText(path, text, Encoding.Default);
            return path;
        }

        /// <summary>Script lines: load doc into d, sign it with member, keep the result in s.</summary>
        public static string[] Sign(string doc, string member, params string[] more)
        {
            // The result stays in script variable s, so the lines in more can verify, print or
            // save it. The second SetCertificate argument is passed empty.
            return new[] { "d = CREATEOBJECT(\"BrineNor.eDek.Doc.2\")", "d.LoadDoc(FILETOSTR(\"" + File(doc) + "\"))",
                "d.SetCertificate(\"" + Thumb + "\", \"\")", "d." + member + "()", "s = d.GetSignedDoc()" }.Concat(more).ToArray();
        }

        public static string Cert()
        {
            // Prints the certificate through the Cert component and drops the newline that ? adds.
            // The text can then go into expected output and be used as a Replace target.
            return Script.Run("c = CREATEOBJECT(\"BrineNor.eDek.Cert.2\")", "c.FindCertificate(\"" + Thumb + "\")", "? c.GetCertificate()").TrimEnd('\n');
        }

        public static string Unzip(string base64)
        {
            // The Base64 must hold a zip with an entry named data.xml, which is read as UTF-8.
            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(base64))))
            using (var r = new StreamReader(zip.GetEntry("data.xml").Open(), Encoding.UTF8))
                return r.ReadToEnd();
        }
    }

    public class EDekDocTests
    {
        /// <summary>
        /// A separate object does the verifying, so no state from the signing object d takes part
        /// in the check.
        /// </summary>
        private const string verify = "v = CREATEOBJECT(\"BrineNor.eDek.Doc.2\")";

        [Theory]
        [InlineData("SignDoc", true)]
        [InlineData("SignAsXml", true)]
        [InlineData("SignAsBase64", true)]
        [InlineData("SignXmlEnveloped", true)]
        [InlineData("SignXmlEnveloped2", false)] // Mono's SignedXml does not allow the XPath transform (README)
        public void SignAndVerify(string member, bool valid)
        {
            // The ? line prints in this order: the verify result, the status description, the
            // embedded document, the certificate and the signing time.
            string outp = Script.Run(EDek.Sign(EDek.Doc, member, verify, "v.LoadSignedDoc(s)",
                "? v.VerifyDoc(), v.VeryficationStatusDescription, v.GetDoc(), v.GetSigningCertificate(), v.SigningTime"));
            // A valid signature prints .T. and an empty description. An invalid one prints .F. and
            // one description line. Each description line ends in its own newline, hence the
            // double newline.
            string expected = (valid ? ".T.\n\n" : ".F.\nPodpis niezgodny\n\n") + EDek.Doc + "\n" + EDek.Cert() + "\n";
            Assert.StartsWith(expected, outp);
            // Only the signing time may follow the expected prefix; ParseExact fails on anything
            // else. The time must fall from two minutes before now to one second after. For
            // example, a signature made at 12:00:00 passes if the check runs by 12:02:00.
            DateTime signed = DateTime.ParseExact(outp.Substring(expected.Length).TrimEnd('\n'), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.InRange(signed, DateTime.Now.AddMinutes(-2), DateTime.Now.AddSeconds(1));
        }

        [Fact]
        public void SignAsZipBase64ZipsTheDocument()
        {
            var signed = new XmlDocument();
            signed.LoadXml(Script.Run(EDek.Sign(EDek.Doc, "SignAsZipBase64", "? s")));
            var ns = new XmlNamespaceManager(signed.NameTable);
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            // The root must be ds:Signature. The Object whose Id starts with Dokument- holds the
            // declaration, zipped and Base64 encoded.
            var obj = (XmlElement)signed.SelectSingleNode("/ds:Signature/ds:Object[starts-with(@Id, 'Dokument-')]", ns);
            Assert.Equal("http://www.w3.org/2000/09/xmldsig#base64", obj.GetAttribute("Encoding"));
            Assert.Equal(EDek.Doc, EDek.Unzip(obj.InnerText));
            // A Reference must point at that Object's Id, so the signature covers the embedded
            // data.
            Assert.NotNull(signed.SelectSingleNode("//ds:Reference[@URI='#" + obj.GetAttribute("Id") + "']", ns));
        }

        [Fact]
        public void VerifyRejectsChangedUnsignedAndForeignCertificate()
        {
            string path = EDek.File("");
            // The signed text is read into memory before any check writes its own input file.
            Script.Run(EDek.Sign(EDek.Doc, "SignXmlEnveloped", "STRTOFILE(s, \"" + path + "\")"));
            string signed = File.ReadAllText(path, Encoding.Default);
            Func<string, string> check = xml => Script.Run(verify, "v.LoadSignedDoc(FILETOSTR(\"" + EDek.File(xml) + "\"))",
                "? v.VerifyDoc(), v.VeryficationStatusDescription");

            // Changing one NIP digit must break the digest, and an unsigned document gets its own
            // status text.
            Assert.Equal(".F.\nPodpis niezgodny\n\n", check(signed.Replace("5260250274", "5260250275")));
            Assert.Equal(".F.\nDokument nie jest podpisany\n\n", check(EDek.Doc));
            // The foreign certificate is Base64 encoded so that it can replace the own
            // certificate's text inside the signed XML. That Replace only takes effect if the Cert
            // output appears there verbatim.
            string own = EDek.Cert(), foreign = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "edek-plain.cer")));
            // A swapped certificate gives three description lines: the mismatch, the chain status
            // and the issuer mismatch.
            Assert.Equal(".F.\nPodpis niezgodny\nUntrustedRoot\nNiezgodne dane certyfikatu: \"Issuer\"\n\n", check(signed.Replace(own, foreign)));
        }

        [Fact]
        public void AuthorisingDataInTheDocument()
        {
            // body is Doc without its closing tag, so each expected line is body, then one
            // authorising element, then </Deklaracja>.
            string body = EDek.Doc.Substring(0, EDek.Doc.Length - "</Deklaracja>".Length), ns = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/";
            // One object signs five times in a row, and GetSignedDoc is printed after each call.
            // Each expected line holds exactly one authorising element, so every call starts from
            // the loaded document rather than from the previous result.
            string outp = Script.Run("d = CREATEOBJECT(\"BrineNor.eDek.Doc.2\")", "d.LoadDoc(FILETOSTR(\"" + EDek.File(EDek.Doc) + "\"))",
                "d.SignDaAsXml0()", "? d.GetSignedDoc()",
                "d.SignDaAsXml1(\"5260250274\", \"Jan\", \"Testowy\", \"1980-01-01\", \"80010112345\", \"100\")", "? d.GetSignedDoc()",
                "d.SignDaAsXml2(\"5260250274\", \"Jan\", \"Testowy\", \"1980-01-01\", \"80010112345\", \"100\")", "? d.GetSignedDoc()",
                "d.SignDaAsXml2(\"5260250274\", \"Jan\", \"Testowy\", \"1980-01-01\", \"\", \"100\")", "? d.GetSignedDoc()",
                "d.SignDaAsVap(\"PL5260250274\", \"1000\", \"230\")", "? d.GetSignedDoc()");
            // SignDaAsXml0 leaves the document as it was. Xml1 uses an empty namespace and lists
            // NIP and PESEL. Xml2 uses the signature namespace and puts PESEL in place of NIP when
            // one is given, else NIP.
            Assert.Equal(EDek.Doc + "\n" +
                body + "<DaneAutoryzujace xmlns=\"\"><NIP>5260250274</NIP><ImiePierwsze>Jan</ImiePierwsze><Nazwisko>Testowy</Nazwisko>" +
                "<DataUrodzenia>1980-01-01</DataUrodzenia><PESEL>80010112345</PESEL><Kwota>100</Kwota></DaneAutoryzujace></Deklaracja>\n" +
                body + "<DaneAutoryzujace xmlns=\"" + ns + "\"><PESEL>80010112345</PESEL><ImiePierwsze>Jan</ImiePierwsze><Nazwisko>Testowy</Nazwisko>" +
                "<DataUrodzenia>1980-01-01</DataUrodzenia><Kwota>100</Kwota></DaneAutoryzujace></Deklaracja>\n" +
                body + "<DaneAutoryzujace xmlns=\"" + ns + "\"><NIP>5260250274</NIP><ImiePierwsze>Jan</ImiePierwsze><Nazwisko>Testowy</Nazwisko>" +
                "<DataUrodzenia>1980-01-01</DataUrodzenia><Kwota>100</Kwota></DaneAutoryzujace></Deklaracja>\n" +
                body + "<DaneAutoryzujaceVAP xmlns=\"" + ns + "\"><NumerIdentyfikacyjny>PL5260250274</NumerIdentyfikacyjny>" +
                "<PodstawaObliczeniaPodatku>1000</PodstawaObliczeniaPodatku><KwotaPodatku>230</KwotaPodatku></DaneAutoryzujaceVAP></Deklaracja>\n", outp);
        }

        [Theory]
        [InlineData("SignDaAsBase64", "", "NIP")]
        [InlineData("SignDaAsZipBase64", "80010112345", "PESEL")]
        public void AuthorisingDataWrapsTheDocument(string member, string pesel, string id)
        {
            var da = new XmlDocument();
            da.LoadXml(Script.Run("d = CREATEOBJECT(\"BrineNor.eDek.Doc.2\")", "d.LoadDoc(FILETOSTR(\"" + EDek.File(EDek.Doc) + "\"))",
                "d." + member + "(\"5260250274\", \"Jan\", \"Testowy\", \"1980-01-01\", \"" + pesel + "\", \"100\")", "? d.GetSignedDoc()"));
            var root = da.DocumentElement;
            // The children come in a fixed order. The first one is NIP when PESEL is empty and
            // PESEL otherwise, as the two data rows pair them.
            Assert.Equal(new[] { id, "Nazwisko", "ImiePierwsze", "DataUrodzenia", "Kwota", "FunkcjaSkrotu", "SkrotDokumentu", "Dokument" },
                root.ChildNodes.Cast<XmlElement>().Select(e => e.LocalName));
            string dok = root["Dokument"].InnerText;
            using (var md5 = MD5.Create()) // over the Base64 text as written, its lines ending in CR LF
                Assert.Equal(BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(dok.Replace("\n", "\r\n")))).Replace("-", ""), root["SkrotDokumentu"].InnerText);
            // The NIP row holds plain Base64 of the UTF-8 declaration; the PESEL row holds a zip.
            Assert.Equal(EDek.Doc, id == "NIP" ? Encoding.UTF8.GetString(Convert.FromBase64String(dok)) : EDek.Unzip(dok));
        }
    }
}
