// Stand-in for the e-Deklaracje gateway's document service GateService (hosts bramka.e-deklaracje.mf.gov.pl
// and test-bramka.edeklaracje.gov.pl, path /uslugi/dokumenty/), SOAP 1.1 document/literal as BrineNor.eDek's
// GateService proxies send it (SOAPAction urn:<operation>, messages in https://bramka.e-deklaracje.mf.gov.pl/xsd):
// sendDocument, sendDocumentWithAttachment, sendUnsignDocument and requestUPO. It is also the
// base of the UBD stand-in (Ubd.cs), which shares the hosts. Each service on each host keeps the documents
// it accepted in memory under 32-hex reference numbers; the UPO is computed from the kept document.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace BrineNor.Stubs
{
    public class Gateway
    {
        protected enum Kind { Signed, Attachment, Unsigned, Upo }

        private class Op
        {
            public string Request, Response;
            public Kind Kind;
        }

        private class Doc
        {
            public string Id, Sha1;
            public DateTime Received;
            public XElement Form;
        }

        private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string Dsig = "http://www.w3.org/2000/09/xmldsig#";
        private const string Podpis = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/";

        private readonly string path;
        private readonly XNamespace ns;
        private readonly string document, signatureType;
        private readonly string[] upoNames;
        private readonly Dictionary<string, Op> ops = new Dictionary<string, Op>();
        /// <summary>
        /// Accepted documents live only in this dictionary, one per service and host, so they
        /// vanish when the process ends. The real gateway keeps them for later UPO requests.
        /// </summary>
        private readonly Dictionary<string, Doc> docs = new Dictionary<string, Doc>();

        public static void Register(StubServer server)
        {
            foreach (var host in new[] { "bramka.e-deklaracje.mf.gov.pl", "test-bramka.edeklaracje.gov.pl" })
            {
                var services = new[] { new Gateway(), new Ubd(host.StartsWith("bramka")) };
                server.Route(host, (ctx, path) =>
                {
                    var s = services.FirstOrDefault(x => x.path == path.TrimEnd('/'));
                    if (s != null) s.handle(ctx);
                    else StubServer.Reply(ctx, 404, "text/plain", "Unknown path " + path);
                });
            }
        }

        public Gateway() : this("/uslugi/dokumenty", "https://bramka.e-deklaracje.mf.gov.pl/xsd", "document", "PIT", "refId", "upo", "status", "statusOpis")
        {
            Add("sendDocument", "sendDocument", "sendDocumentResponse", Kind.Signed);
            Add("sendDocumentWithAttachment", "sendDocumentWithAttachment", "sendDocumentWithAttachmentResponse", Kind.Attachment);
            Add("sendUnsignDocument", "sendUnsignDocument", "sendUnsignDocumentResponse", Kind.Unsigned);
            Add("requestUPO", "requestUPO", "requestUPOResponse", Kind.Upo);
        }

        /// <summary>document: the sent document's element; signatureType: the default for unsigned ones (null: any form);
        /// upoNames: the UPO request's reference number element, then the answer's upo, status and text elements.</summary>
        protected Gateway(string path, string ns, string document, string signatureType, params string[] upoNames)
        {
            this.path = path;
            this.ns = ns;
            this.document = document;
            this.signatureType = signatureType;
            this.upoNames = upoNames;
        }

        protected void Add(string action, string request, string response, Kind kind)
        {
            ops["urn:" + action] = new Op { Request = request, Response = response, Kind = kind };
        }

        private void handle(HttpListenerContext ctx)
        {
            Op op;
            XElement body = null;
            try { body = XDocument.Parse(StubServer.ReadBody(ctx)).Root.Element(XName.Get("Body", Soap)).Elements().First(); }
            catch (Exception) { }
            if (body == null || ctx.Request.HttpMethod != "POST")
                fault(ctx, "Nieprawidłowe żądanie SOAP");
            else if (!ops.TryGetValue((ctx.Request.Headers["SOAPAction"] ?? "").Trim('"'), out op) || body.Name != ns + op.Request)
                fault(ctx, "Nieznana operacja " + ctx.Request.Headers["SOAPAction"] + " (" + body.Name.LocalName + ")");
            else if (op.Kind == Kind.Upo)
                upo(ctx, op, (string)body.Element(ns + upoNames[0]));
            else
                send(ctx, op, body);
        }

        private void send(HttpListenerContext ctx, Op op, XElement body)
        {
            int status = 301;
            string opis = "Dokument w trakcie przetwarzania, sprawdź wynik następnej weryfikacji dokumentu", id = null;
            byte[] data = null;
            XElement xml = null, form = null;
            try
            {
                data = Convert.FromBase64String((string)body.Element(ns + document));
                xml = XElement.Load(new MemoryStream(data));
                form = findForm(xml);
                if (op.Kind == Kind.Attachment)
                    new ZipArchive(new MemoryStream(Convert.FromBase64String((string)body.Element(ns + "attachment")))).Dispose();
            }
            catch (Exception)
            {
                status = 408;
                opis = "Dokument zawiera błędy uniemożliwiające jego przetworzenie";
            }
            // For signed kinds, this stub only looks for a ds:Signature element anywhere in the
            // document and never checks the signature value or certificate. The real gateway
            // verifies the signature and rejects a document whose signature fails.
            if (status == 301 && !(op.Kind == Kind.Unsigned ? authorised(xml, (string)body.Element(ns + "signatureType"))
                : xml.DescendantsAndSelf(XName.Get("Signature", Dsig)).Any()))
            {
                status = 409;
                opis = "Dokument zawiera niewłaściwą ilość i/lub rodzaj elementów";
            }
            if (status == 301)
            {
                id = Guid.NewGuid().ToString("N");
                lock (docs) docs[id] = new Doc { Id = id, Received = DateTime.Now, Form = form, Sha1 = BitConverter.ToString(SHA1.Create().ComputeHash(data)).Replace("-", "") };
            }
            reply(ctx, new XElement(ns + op.Response, id == null ? null : new XElement(ns + "refId", id),
                new XElement(ns + "status", status), new XElement(ns + "statusOpis", opis)));
        }

        /// <summary>Authorising data for an unsigned document: the PodpisDaneAutoryzujace wrapper, or DaneAutoryzujace
        /// (either namespace) / DaneAutoryzujaceVAP inside the document. signatureType MPO asks for the VAP form, PIT
        /// (the gateway's default) for the other; UBD has no signature type and takes either.</summary>
        private bool authorised(XElement xml, string signatureType)
        {
            bool? vap = null;
            if (xml.Name == XName.Get("PodpisDaneAutoryzujace", Podpis)) vap = xml.Element(XName.Get("NumerIdentyfikacyjny", Podpis)) != null;
            else if (xml.Elements(XName.Get("DaneAutoryzujaceVAP", Podpis)).Any()) vap = true;
            else if (xml.Elements().Any(e => e.Name.LocalName == "DaneAutoryzujace")) vap = false;
            signatureType = signatureType ?? this.signatureType;
            // Only the shape of the authorising data is checked here; the real gateway also
            // compares the data, including the stated income, with the tax administration's
            // records.
            return vap != null && (signatureType == null || vap == (signatureType == "MPO"));
        }

        private void upo(HttpListenerContext ctx, Op op, string refid)
        {
            Doc doc = null;
            if (refid != null) lock (docs) docs.TryGetValue(refid, out doc);
            XElement upo = null;
            if (doc != null)
            {
                var form = doc.Form ?? new XElement("KodFormularza");
                string kod = (string)form.Attribute("kodSystemowy"), wersja = (string)form.Attribute("wersjaSchemy");
                XNamespace p = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Potwierdzenie/";
                upo = new XElement(p + "Potwierdzenie",
                    new XElement(p + "NazwaPodmiotuPrzyjmujacego", "Ministerstwo Finansów"),
                    new XElement(p + "NumerReferencyjny", doc.Id),
                    new XElement(p + "SkrotDokumentu", new XAttribute("algorytm", "SHA-1"), doc.Sha1),
                    new XElement(p + "NazwaStrukturyLogicznej", kod == null ? "" : kod.Replace("-", "").Replace(" ", "") + "_v" + wersja + ".xsd"),
                    new XElement(p + "KodFormularza", form.Attributes(), form.Value),
                    new XElement(p + "DataWplyniecia", doc.Received.ToString("yyyy-MM-ddTHH:mm:sszzz")));
            }
            // A kept document gets status 200 and its UPO on the first request. The real gateway
            // verifies documents after accepting them and can report them as still in processing,
            // or rejected, before any UPO exists.
            reply(ctx, new XElement(ns + op.Response, upo == null ? null : new XElement(ns + upoNames[1], "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + upo),
                new XElement(ns + upoNames[2], upo == null ? 300 : 200),
                new XElement(ns + upoNames[3], upo == null ? "Brak dokumentu" : "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO")));
        }

        /// <summary>The form's KodFormularza in the document, also inside a signature's Base64 (or zipped Base64)
        /// ds:Object and inside PodpisDaneAutoryzujace's Dokument; throws when such content cannot be read.</summary>
        private static XElement findForm(XElement xml)
        {
            var kod = xml.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "KodFormularza");
            if (kod != null) return kod;
            foreach (var e in xml.DescendantsAndSelf().Where(e => !e.HasElements && (e.Name == XName.Get("Dokument", Podpis) ||
                e.Name == XName.Get("Object", Dsig) && (string)e.Attribute("Encoding") == Dsig + "base64")))
            {
                byte[] b = Convert.FromBase64String(e.Value);
                if (b.Length > 1 && b[0] == 'P' && b[1] == 'K')
                    return findForm(XElement.Load(new ZipArchive(new MemoryStream(b)).Entries[0].Open()));
                return findForm(XElement.Load(new MemoryStream(b)));
            }
            return null;
        }

        private static void reply(HttpListenerContext ctx, XElement body, int status = 200)
        {
            var env = new XElement(XName.Get("Envelope", Soap), new XAttribute(XNamespace.Xmlns + "soapenv", Soap), new XElement(XName.Get("Body", Soap), body));
            StubServer.Reply(ctx, status, "text/xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + env.ToString(SaveOptions.DisableFormatting));
        }

        private static void fault(HttpListenerContext ctx, string text)
        {
            reply(ctx, new XElement(XName.Get("Fault", Soap), new XElement("faultcode", "soapenv:Client"), new XElement("faultstring", text), new XElement("detail")), 500);
        }
    }
}
