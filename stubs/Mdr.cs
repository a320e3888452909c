// Stand-in for the ministry's MDR REST service (hosts mdr.mf.gov.pl and mdr-testte.mf.gov.pl),
// as BrineNor.MDR's WebAPIClient calls it: POST /api/mdr/upload (multipart/form-data: meta JSON,
// the xml part, signature parts), GET /api/mdr/{id}/status and GET /api/mdr/{id}/upo. Each host
// keeps the documents it accepted in memory; the UPO is computed from the kept document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BrineNor.Stubs
{
    public class Mdr
    {
        private const string Dsig = "http://www.w3.org/2000/09/xmldsig#";

        private class Doc
        {
            public string Id, Email, NazwaPliku, Xml;
            public DateTime Received;
            public List<string> Signatures = new List<string>();
        }

        [DataContract]
        private class Meta
        {
            [DataMember(Name = "email")] public string Email;
            [DataMember(Name = "nazwaPliku")] public string NazwaPliku;
            [DataMember(Name = "sumaKontrolna")] public Suma SumaKontrolna;
        }

        [DataContract]
        private class Suma
        {
            [DataMember(Name = "md5")] public string Md5;
            [DataMember(Name = "sha")] public string Sha;
        }

        [DataContract]
        private class Answer
        {
            [DataMember(Name = "requestId")] public string RequestId;
            [DataMember(Name = "kod")] public int Kod;
            [DataMember(Name = "opis")] public string Opis;
        }

        [DataContract]
        private class Error
        {
            [DataMember(Name = "kodBledu")] public int KodBledu;
            [DataMember(Name = "opisBledu")] public string OpisBledu;
            [DataMember(Name = "requestId")] public string RequestId;
            [DataMember(Name = "dodatkoweInformacje")] public string DodatkoweInformacje;
        }

        private readonly Dictionary<string, Doc> docs = new Dictionary<string, Doc>();

        public static void Register(StubServer server)
        {
            server.Route("mdr.mf.gov.pl", new Mdr().Handle);
            server.Route("mdr-testte.mf.gov.pl", new Mdr().Handle);
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            string method = ctx.Request.HttpMethod;
            var m = Regex.Match(path, "^/api/mdr/([^/]*)/(status|upo)$");
            if (method == "POST" && path == "/api/mdr/upload") upload(ctx);
            else if (method == "GET" && m.Success)
            {
                Doc doc;
                lock (docs) docs.TryGetValue(m.Groups[1].Value, out doc);
                if (doc == null)
                    StubServer.Json(ctx, 400, JsonData.Write(new Error { KodBledu = 10, OpisBledu = "Nie znaleziono dokumentu o podanym identyfikatorze", RequestId = m.Groups[1].Value, DodatkoweInformacje = "" }));
                else if (m.Groups[2].Value == "status")
                    StubServer.Json(ctx, 200, JsonData.Write(new Answer { RequestId = doc.Id, Kod = 200, Opis = "Operacja zakończona sukcesem" }));
                else
                    StubServer.Reply(ctx, 200, "application/xml", upo(doc));
            }
            else StubServer.Reply(ctx, 404, "text/plain", "Unknown " + method + " " + path);
        }

        private void upload(HttpListenerContext ctx)
        {
            string id = Guid.NewGuid().ToString();
            var parts = StubServer.Multipart(ctx);
            var errors = new List<Error>();
            Action<int, string, string> refuse = (kod, opis, info) =>
                errors.Add(new Error { KodBledu = kod, OpisBledu = opis, RequestId = id, DodatkoweInformacje = info });
            Meta meta = null;
            string xml = parts.Where(p => p.Item1 == "xml").Select(p => p.Item3).FirstOrDefault();
            try { meta = JsonData.Parse<Meta>(parts.First(p => p.Item1 == "meta").Item3); }
            catch (Exception ex) { refuse(1, "Nieprawidłowe metadane dokumentu", ex.Message); }
            if (xml == null) refuse(2, "Brak dokumentu (część xml)", "");
            if (meta != null && string.IsNullOrWhiteSpace(meta.Email)) refuse(3, "Brak adresu e-mail", "");
            if (meta != null && xml != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(xml);
                string md5 = hex(MD5.Create().ComputeHash(b)), sha = hex(SHA256.Create().ComputeHash(b));
                string[] got = { meta.SumaKontrolna?.Md5 ?? "", meta.SumaKontrolna?.Sha ?? "" };
                if (!got[0].Equals(md5, StringComparison.OrdinalIgnoreCase))
                    refuse(4, "Niezgodna suma kontrolna MD5", "przesłano " + got[0] + ", wyliczono " + md5);
                if (!got[1].Equals(sha, StringComparison.OrdinalIgnoreCase))
                    refuse(5, "Niezgodna suma kontrolna SHA-256", "przesłano " + got[1] + ", wyliczono " + sha);
            }
            var sigs = parts.Where(p => p.Item1 == "signature" && p.Item3.Trim() != "").ToList();
            bool signedInside = false;
            if (xml != null)
            {
                try { signedInside = XDocument.Parse(xml).Descendants(XName.Get("Signature", Dsig)).Any(); }
                catch (Exception ex) { refuse(6, "Dokument nie jest poprawnym XML", ex.Message); }
            }
            if (xml != null && sigs.Count == 0 && !signedInside) refuse(7, "Brak podpisu dokumentu", "");
            if (errors.Count > 0)
            {
                StubServer.Json(ctx, 400, JsonData.Write(errors.ToArray()));
                return;
            }
            var doc = new Doc { Id = id, Email = meta.Email, NazwaPliku = meta.NazwaPliku, Xml = xml, Received = DateTime.Now };
            doc.Signatures.AddRange(sigs.Select(p => p.Item2));
            lock (docs) docs[id] = doc;
            StubServer.Json(ctx, 201, JsonData.Write(new Answer { RequestId = id, Kod = 100, Opis = "Przyjęto do przetwarzania" }));
        }

        private static string upo(Doc doc)
        {
            var x = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement("UPO",
                    new XElement("NumerReferencyjny", doc.Id),
                    new XElement("DataWplyniecia", doc.Received.ToString("yyyy-MM-ddTHH:mm:ss")),
                    new XElement("NazwaPliku", doc.NazwaPliku),
                    new XElement("AdresEmail", doc.Email),
                    new XElement("SkrotDokumentu", new XAttribute("algorytm", "SHA-256"),
                        hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(doc.Xml)))),
                    new XElement("Podpisy", doc.Signatures.Select(s => new XElement("Plik", s)))));
            return x.Declaration + "\n" + x;
        }

        private static string hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }
    }
}
