// Stand-in for the ministry's JPK services that BrineNor.JPK calls: the storage API on the
// production and test e-dokumenty hosts (InitUploadSigned, FinishUpload, Status) with the blob
// host the parts are put to, the JPK micro service on the same hosts (UploadJPK, Status) and the
// mikro-jpk.mf.gov.pl form (sending a file, getting its UPO). Not the real services: keeps every
// upload in memory, checks it and answers from it. The blob Urls it hands out point straight at
// the stand-in (http://127.0.0.1:PORT/<blob host>/...), since WebRequest.CreateHttp, which the
// upload uses, does not go through WebRequest.RegisterPrefix.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace BrineNor.Stubs
{
    public class Jpk
    {
        public const string ProdHost = "e-dokumenty.mf.gov.pl", TestHost = "test-e-dokumenty.mf.gov.pl";
        public const string FormHost = "mikro-jpk.mf.gov.pl", BlobHost = "taxdocumentstorage.blob.core.windows.net";
        private const string Ns = "http://e-dokumenty.mf.gov.pl", DsNs = "http://www.w3.org/2000/09/xmldsig#";
        private const string MicroNs = "http://jpk.mf.gov.pl/wzor/2018/01/23/jpkmicro", SigNs = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/";

        private class Part
        {
            public string FileName, BlobName, Token, Md5;
            public long Length;
            public byte[] Data;
        }

        private class Upload
        {
            public string Host, Ref, FileName, FormCode, SystemCode, SchemaVersion, Hash;
            public DateTime Time;
            public bool Finished;
            public List<Part> Parts = new List<Part>();
        }

        public class FinishBody
        {
            public string ReferenceNumber { get; set; }
            public List<string> AzureBlobNameList { get; set; }
        }

        /// <summary>
        /// Uploads live only in these static dictionaries, shared by every host, so reference
        /// numbers and parts are lost when the process ends, unlike in the real services.
        /// </summary>
        private static readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
        private static readonly Dictionary<string, Part> blobs = new Dictionary<string, Part>();
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        private readonly string address;

        private Jpk(string address)
        {
            this.address = address;
        }

        public static void Register(StubServer server)
        {
            var j = new Jpk(server.Address);
            server.Route(ProdHost, (ctx, path) => j.api(ctx, path, ProdHost));
            server.Route(TestHost, (ctx, path) => j.api(ctx, path, TestHost));
            server.Route(BlobHost, blob);
            server.Route(FormHost, form);
        }

        /// <summary>The parts received for a storage upload, in their order (what the ministry would decrypt).</summary>
        public static byte[][] Parts(string refNumber)
        {
            lock (uploads) return uploads[refNumber].Parts.Select(p => p.Data).ToArray();
        }

        private void api(HttpListenerContext ctx, string path, string host)
        {
            string method = ctx.Request.HttpMethod;
            if (method == "POST" && path == "/api/Storage/InitUploadSigned") init(ctx, host);
            else if (method == "POST" && path == "/api/Storage/FinishUpload") finish(ctx, host);
            else if (method == "GET" && path.StartsWith("/api/Storage/Status/")) status(ctx, host, path.Substring(20));
            else if (method == "POST" && path == "/jpkmicro/UploadJPK") micro(ctx, host);
            else if (method == "GET" && path.StartsWith("/jpkmicro/Status/")) status(ctx, "jpkmicro@" + host, path.Substring(17));
            else StubServer.Reply(ctx, 404, "text/plain", "Nie znaleziono " + path);
        }

        private void init(HttpListenerContext ctx, string host)
        {
            var errors = new List<string>();
            var u = new Upload { Host = host, Ref = Guid.NewGuid().ToString("N"), Time = DateTime.Now };
            var x = new XmlDocument();
            try { x.LoadXml(StubServer.ReadBody(ctx)); }
            catch (XmlException ex) { errors.Add("Nieprawidłowy XML: " + ex.Message); }
            var ns = new XmlNamespaceManager(x.NameTable);
            ns.AddNamespace("e", Ns);
            ns.AddNamespace("ds", DsNs);
            XmlElement root = x.DocumentElement;
            if (root == null || root.LocalName != "InitUpload" || root.NamespaceURI != Ns)
                errors.Add("Oczekiwano elementu InitUpload w przestrzeni nazw " + Ns);
            else
            {
                string type = text(root, "e:DocumentType", ns);
                if (type != "JPK" && type != "JPKAH") errors.Add("Nieznany DocumentType: " + type);
                // The key is only checked to be Base64. This stub never decrypts the key or the
                // parts, so neither the AES encryption nor the document's SHA-256 HashValue is
                // checked against the content; the real service decrypts and checks both.
                if (base64(text(root, "e:EncryptionKey", ns)) == null) errors.Add("Brak klucza szyfrującego (EncryptionKey)");
                XmlNodeList docs = root.SelectNodes("e:DocumentList/e:Document", ns);
                if (docs.Count != 1) errors.Add("Lista dokumentów musi zawierać jeden dokument, jest " + docs.Count);
                else document((XmlElement)docs[0], ns, u, errors);
                // A signature only needs SignedInfo and SignatureValue to be present and is never
                // verified, and AuthData only needs to be Base64; the real service validates both.
                if (root.SelectSingleNode("ds:Signature[ds:SignedInfo and ds:SignatureValue]", ns) == null
                    && base64(text(root, "e:AuthData", ns)) == null)
                    errors.Add("Dokument nie jest podpisany (ds:Signature) i nie zawiera danych autoryzujących (AuthData)");
            }
            if (errors.Count > 0)
            {
                refuse(ctx, 400, "Żądanie InitUpload odrzucone", errors);
                return;
            }
            lock (uploads)
            {
                uploads[u.Ref] = u;
                foreach (var p in u.Parts) blobs[p.BlobName] = p;
            }
            StubServer.Json(ctx, 200, json.Serialize(new
            {
                ReferenceNumber = u.Ref,
                TimeoutInSec = 900,
                RequestToUploadFileList = u.Parts.Select(p => new
                {
                    p.BlobName,
                    p.FileName,
                    ContentLength = p.Length,
                    Url = address + "/" + BlobHost + "/" + u.Ref + "/" + p.BlobName + "?sr=b&sig=" + p.Token,
                    Method = "PUT",
                    HeaderList = new[] { new { Key = "Content-MD5", Value = p.Md5 }, new { Key = "x-ms-blob-type", Value = "BlockBlob" } }
                })
            }));
        }

        private static void document(XmlElement doc, XmlNamespaceManager ns, Upload u, List<string> errors)
        {
            var form = (XmlElement)doc.SelectSingleNode("e:FormCode", ns);
            u.FormCode = form?.InnerText;
            u.SystemCode = form?.GetAttribute("systemCode");
            u.SchemaVersion = form?.GetAttribute("schemaVersion");
            u.FileName = text(doc, "e:FileName", ns);
            u.Hash = text(doc, "e:HashValue", ns);
            if (string.IsNullOrEmpty(u.FormCode) || string.IsNullOrEmpty(u.FileName)) errors.Add("Dokument bez FormCode lub FileName");
            if (!(base64(u.Hash)?.Length == 32)) errors.Add("HashValue dokumentu nie jest skrótem SHA-256");
            long length;
            if (!long.TryParse(text(doc, "e:ContentLength", ns), out length) || length <= 0) errors.Add("Nieprawidłowy ContentLength dokumentu");
            if (base64(text(doc, "e:FileSignatureList/e:Encryption/e:AES/e:IV", ns))?.Length != 16) errors.Add("Brak wektora IV");
            XmlNodeList sigs = doc.SelectNodes("e:FileSignatureList/e:FileSignature", ns);
            if (sigs.Count == 0 || text(doc, "e:FileSignatureList/@filesNumber", ns) != sigs.Count.ToString())
                errors.Add("Liczba plików (filesNumber) nie zgadza się z listą FileSignature");
            foreach (XmlElement s in sigs)
            {
                var p = new Part { FileName = text(s, "e:FileName", ns), Md5 = text(s, "e:HashValue", ns), BlobName = Guid.NewGuid().ToString("N"), Token = Guid.NewGuid().ToString("N") };
                if (string.IsNullOrEmpty(p.FileName) || !long.TryParse(text(s, "e:ContentLength", ns), out p.Length) || base64(p.Md5)?.Length != 16)
                    errors.Add("Nieprawidłowy opis części " + p.FileName);
                u.Parts.Add(p);
            }
        }

        private static void blob(HttpListenerContext ctx, string path)
        {
            Part p;
            lock (uploads) blobs.TryGetValue(path.Substring(path.LastIndexOf('/') + 1), out p);
            if (ctx.Request.HttpMethod != "PUT" || p == null) { StubServer.Reply(ctx, 404, "text/plain", "Nie ma takiego obiektu blob"); return; }
            if (ctx.Request.QueryString["sig"] != p.Token) { StubServer.Reply(ctx, 403, "text/plain", "Nieprawidłowy podpis adresu"); return; }
            byte[] data = StubServer.ReadBytes(ctx);
            if (ctx.Request.Headers["Content-MD5"] != Convert.ToBase64String(MD5.Create().ComputeHash(data)))
            {
                StubServer.Reply(ctx, 400, "text/plain", "Content-MD5 nie zgadza się z treścią");
                return;
            }
            // The x-ms-blob-type header is not checked here, though Azure Blob Storage requires it
            // on Put Blob and refuses requests without it.
            p.Data = data;
            StubServer.Reply(ctx, 201, "text/plain", "");
        }

        private static void finish(HttpListenerContext ctx, string host)
        {
            var req = json.Deserialize<FinishBody>(StubServer.ReadBody(ctx));
            var errors = new List<string>();
            Upload u;
            lock (uploads)
            {
                if (!uploads.TryGetValue(req.ReferenceNumber ?? "", out u) || u.Host != host) errors.Add("Nieznany numer referencyjny " + req.ReferenceNumber);
                else if (u.Finished) errors.Add("Sesja " + u.Ref + " jest już zakończona");
                else
                {
                    if (!u.Parts.Select(p => p.BlobName).OrderBy(n => n).SequenceEqual((req.AzureBlobNameList ?? new List<string>()).OrderBy(n => n)))
                        errors.Add("Lista AzureBlobNameList nie zgadza się z przydzielonymi plikami");
                    foreach (var p in u.Parts)
                        if (p.Data == null) errors.Add("Nie przesłano pliku " + p.FileName);
                        else if (p.Data.Length != p.Length || Convert.ToBase64String(MD5.Create().ComputeHash(p.Data)) != p.Md5)
                            errors.Add("Plik " + p.FileName + " ma inny rozmiar lub skrót MD5 niż w InitUpload");
                    // Finishing marks the upload done at once, so Status answers 200 with a UPO
                    // straight away. The real service processes the document afterwards, reports
                    // intermediate codes first, and may still reject it after decryption or schema
                    // checks.
                    if (errors.Count == 0) { u.Finished = true; u.Time = DateTime.Now; }
                }
            }
            if (errors.Count > 0) refuse(ctx, 400, "Żądanie FinishUpload odrzucone", errors);
            else StubServer.Json(ctx, 200, json.Serialize(new { Message = "Przesyłanie zakończone, dokument przyjęty do przetwarzania" }));
        }

        private static void status(HttpListenerContext ctx, string host, string refNumber)
        {
            Upload u;
            lock (uploads) uploads.TryGetValue(refNumber, out u);
            object answer;
            if (u == null || u.Host != host)
                answer = new { Code = 300, Description = "Nieprawidłowy numer referencyjny", Details = refNumber };
            else if (!u.Finished)
                answer = new { Code = 100, Description = "Rozpoczęto sesję przesyłania plików", Details = "Przesłano " + u.Parts.Count(p => p.Data != null) + " z " + u.Parts.Count + " plików", Timestamp = time(u.Time) };
            else
                answer = new { Code = 200, Description = "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO", Details = "", Upo = upo(u), Timestamp = time(u.Time) };
            StubServer.Json(ctx, 200, json.Serialize(answer));
        }

        private static void micro(HttpListenerContext ctx, string host)
        {
            var parts = multipart(ctx);
            var errors = new List<string>();
            var x = xml(parts, "JPKMicro", errors);
            if (x != null && (x.Root.Name != XName.Get("JPKMicro", MicroNs) || x.Root.Element(XName.Get("DaneAutoryzujace", SigNs)) == null))
                errors.Add("Oczekiwano JPKMicro z elementem DaneAutoryzujace");
            else if (x != null)
            {
                Func<string, string> da = n => (string)x.Root.Element(XName.Get("DaneAutoryzujace", SigNs)).Element(XName.Get(n, SigNs)) ?? "";
                authorising(da("NIP") != "" ? da("NIP") : da("PESEL"), da("ImiePierwsze"), da("Nazwisko"), da("DataUrodzenia"), da("Kwota"), errors);
            }
            Upload u = received(parts, "DokumentJPK", "jpkmicro@" + host, errors);
            if (errors.Count > 0) refuse(ctx, 400, "Dokument JPK odrzucony", errors);
            else StubServer.Json(ctx, 200, json.Serialize(new { ReferenceNumber = u.Ref, ReceiveDateTime = time(u.Time) }));
        }

        private static void form(HttpListenerContext ctx, string path)
        {
            if (ctx.Request.HttpMethod == "GET" && ctx.Request.QueryString["action"] == "GetUpo")
            {
                Upload u;
                string refNumber = ctx.Request.QueryString["refno"] ?? "";
                lock (uploads) uploads.TryGetValue(refNumber, out u);
                if (u != null && u.Host == FormHost) StubServer.Reply(ctx, 200, "text/xml", upo(u));
                else StubServer.Reply(ctx, 200, "text/html", "<html><body><p class=\"error\">Nie znaleziono dokumentu o numerze " + WebUtility.HtmlEncode(refNumber) + "</p></body></html>");
                return;
            }
            var f = multipart(ctx);
            var errors = new List<string>();
            Func<string, string> field = n => f.ContainsKey(n) ? f[n] : "";
            if (field("action") != "SendFile") errors.Add("Nieznana akcja " + field("action"));
            authorising(field("pesel"), field("imie"), field("nazwisko"), field("data_urodzenia"), field("kwota"), errors);
            Upload up = received(f, "file", FormHost, errors);
            string body = errors.Count > 0
                ? "<p class=\"error\">Dokument odrzucony:</p><ul>" + string.Concat(errors.Select(e => "<li>" + WebUtility.HtmlEncode(e) + "</li>")) + "</ul>"
                : "<p>Dokument przyjęty. Numer referencyjny: <span id=\"refno\">" + up.Ref + "</span></p>";
            StubServer.Reply(ctx, 200, "text/html", "<html><body>" + body + "</body></html>");
        }

        /// <summary>Checks the authorising data: taxpayer's id, names, birth date and last year's income.</summary>
        private static void authorising(string id, string imie, string nazwisko, string data, string kwota, List<string> errors)
        {
            DateTime d;
            decimal k;
            // Only the format of the authorising data is checked; the real services compare the
            // taxpayer's id, name, birth date and income with tax records.
            if (!Regex.IsMatch(id, @"^(\d{10}|\d{11})$")) errors.Add("Nieprawidłowy NIP lub PESEL");
            if (imie.Trim() == "" || nazwisko.Trim() == "") errors.Add("Brak imienia lub nazwiska");
            if (!DateTime.TryParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) errors.Add("Nieprawidłowa data urodzenia");
            if (!decimal.TryParse(kwota, NumberStyles.Number, CultureInfo.InvariantCulture, out k)) errors.Add("Nieprawidłowa kwota przychodu");
        }

        /// <summary>Keeps the JPK document of a JPK micro or form upload, when it and the request are right.</summary>
        private static Upload received(Dictionary<string, string> parts, string name, string host, List<string> errors)
        {
            var doc = xml(parts, name, errors);
            var kod = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "KodFormularza");
            if (doc != null && kod == null) errors.Add("Dokument JPK bez elementu KodFormularza");
            if (errors.Count > 0) return null;
            var u = new Upload
            {
                Host = host, Ref = Guid.NewGuid().ToString("N"), Time = DateTime.Now, Finished = true, FileName = parts["@" + name] != "" ? parts["@" + name] : name,
                FormCode = kod.Value, SystemCode = (string)kod.Attribute("kodSystemowy"), SchemaVersion = (string)kod.Attribute("wersjaSchemy"),
                Hash = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(parts[name])))
            };
            lock (uploads) uploads[u.Ref] = u;
            return u;
        }

        private static XDocument xml(Dictionary<string, string> parts, string name, List<string> errors)
        {
            try { return XDocument.Parse(parts[name]); }
            catch (Exception ex) when (ex is XmlException || ex is KeyNotFoundException)
            {
                errors.Add("Część " + name + " nie jest dokumentem XML: " + ex.Message);
                return null;
            }
        }

        /// <summary>UPO computed from the upload: reference number, document, its SHA-256 and the time received.</summary>
        private static string upo(Upload u)
        {
            XNamespace n = Ns + "/upo";
            return new XDocument(new XElement(n + "Potwierdzenie",
                new XElement(n + "NazwaPodmiotuPrzyjmujacego", "Ministerstwo Finansów"),
                new XElement(n + "NumerReferencyjny", u.Ref),
                new XElement(n + "Dokument",
                    new XElement(n + "NazwaPliku", u.FileName),
                    new XElement(n + "KodFormularza", new XAttribute("kodSystemowy", u.SystemCode ?? ""), new XAttribute("wersjaSchemy", u.SchemaVersion ?? ""), u.FormCode),
                    new XElement(n + "SkrotDokumentu", new XAttribute("algorytm", "SHA-256"), u.Hash)),
                new XElement(n + "DataWplywu", time(u.Time)))).ToString();
        }

        /// <summary>Parts of a multipart body by Content-ID or field name; "@name" holds its file name.</summary>
        private static Dictionary<string, string> multipart(HttpListenerContext ctx)
        {
            var parts = new Dictionary<string, string>();
            foreach (var p in StubServer.Multipart(ctx))
            {
                parts[p.Item1] = p.Item3;
                parts["@" + p.Item1] = p.Item2;
            }
            return parts;
        }

        private static void refuse(HttpListenerContext ctx, int code, string message, List<string> errors)
        {
            StubServer.Json(ctx, code, json.Serialize(new { Code = code, Message = message, Errors = errors, RequestId = Guid.NewGuid().ToString("N") }));
        }

        private static string text(XmlNode node, string xpath, XmlNamespaceManager ns)
        {
            return node.SelectSingleNode(xpath, ns)?.InnerText;
        }

        private static byte[] base64(string s)
        {
            try { return string.IsNullOrWhiteSpace(s) ? null : Convert.FromBase64String(s); }
            catch (FormatException) { return null; }
        }

        private static string time(DateTime t)
        {
            return t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        }
    }
}
