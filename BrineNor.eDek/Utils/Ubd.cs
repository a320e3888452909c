/*
 * Client for the UslugiUBD SOAP service in production and test forms, chosen through Ubd.Create.
 * Callers pick a variant with Create and call Connect. They then use the public Send* methods,
 * which encode the document string as UTF-8 and pass the bytes to a variant-specific override, or
 * GetUpo with a reference id. Each override that reaches the service builds its request object,
 * calls the matching operation and stores status, description and either reference id or UPO text
 * in fields exposed as read-only properties.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

using ProdService = BrineNor.eDek.ubd.bramka;
using TestService = BrineNor.eDek.ubd.test;

namespace BrineNor.eDek.Utils
{
    /// <summary>
    /// The public methods perform the string-to-bytes step once, so subclasses only map bytes onto
    /// service operations.
    /// </summary>
    abstract class Ubd : GateBase
    {
        /// <summary>
        /// Protected, so instances come only from subclasses, normally through Create.
        /// </summary>
        protected Ubd() { }

        /// <summary>
        /// Returns UbdTest for GateType.Test and UbdProd for GateType.Production. Any other value
        /// returns null, so check the result before calling Connect.
        /// </summary>
        public static Ubd Create(GateType type)
        {
            Ubd ubd = null;

            if (type == GateType.Test)
                ubd = new UbdTest();
            if (type == GateType.Production)
                ubd = new UbdProd();

            return ubd;
        }

        public void SendDokument(string dok)
        {
            // The string is sent as its UTF-8 bytes, with no byte order mark added.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(dok);

            sendDokument(data);
        }
        public void SendDokumentZbiorczy(string dok)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(dok);

            sendDokumentZbiorczy(data);
        }

        public void SendNiepodpisanyDokument(string dok)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(dok);

            sendNiepodpisanyDokument(data);
        }

        public void SendNiepodpisanyDokumentZbiorczy(string dok)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(dok);

            sendNiepodpisanyDokumentZbiorczy(data);
        }

        public void SendPismoOgolne(string dok)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(dok);

            sendPismoOgolne(data);
        }

        /// <summary>
        /// No encoding step here; the reference id is passed straight through to the override.
        /// </summary>
        public void GetUpo(string refid)
        {
            getUpo(refid);
        }

        protected abstract void sendDokument(byte[] data);
        protected abstract void sendDokumentZbiorczy(byte[] data);

        protected abstract void sendNiepodpisanyDokument(byte[] data);
        protected abstract void sendNiepodpisanyDokumentZbiorczy(byte[] data);

        protected abstract void sendPismoOgolne(byte[] data);

        protected abstract void getUpo(string refid);

        /// <summary>
        /// Before any call these hold 0 and empty strings. A send that reaches the service sets
        /// _status, _statusDescription and _refid, while getUpo sets _status, _statusDescription
        /// and _upo. So _refid survives a UPO request, and _upo survives a send.
        /// </summary>
        protected int _status = 0;
        protected string _statusDescription = "";

        protected string _refid = "";
        protected string _upo = "";

        public int Status
        {
            get { return _status; }
        }
        public string StatusDescription
        {
            get { return _statusDescription; }
        }

        public string RefId
        {
            get { return _refid; }
        }

        public string Upo
        {
            get { return _upo; }
        }
    }

    /// <summary>
    /// Production variant bound to the UslugiUBD client from the bramka namespace.
    /// </summary>
    class UbdProd : Ubd
    {
        ProdService.UslugiUBD ubd = null;

        /// <summary>
        /// setupProxy runs on every call; the client is created and configured with
        /// setupSoapHttpClient only the first time.
        /// </summary>
        public override void Connect(string addr = "", string usr = "", string pwd = "")
        {
            setupProxy(addr, usr, pwd);

            if (this.ubd == null)
            {
                this.ubd = new ProdService.UslugiUBD();
                setupSoapHttpClient(this.ubd);
            }
        }

        protected override void sendDokument(byte[] data)
        {
            throw new NotImplementedException("Bramka produkcyjna UBD jeszcze nie obsługuje takich doumentów");
        }

        protected override void sendDokumentZbiorczy(byte[] data)
        {
            ProdService.DokumentPytanie param = new ProdService.DokumentPytanie();
            param.Dokument = data;

            // this.ubd stays null until Connect runs, so a send made first throws
            // NullReferenceException.
            ProdService.DokumentOdpowiedz resp = this.ubd.WyslijDokumentZbiorczy(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void sendNiepodpisanyDokument(byte[] data)
        {
            throw new NotImplementedException("Bramka produkcyjna UBD jeszcze nie obsługuje takich doumentów");
        }

        protected override void sendNiepodpisanyDokumentZbiorczy(byte[] data)
        {
            ProdService.DokumentPytanie param = new ProdService.DokumentPytanie();
            param.Dokument = data;

            ProdService.DokumentOdpowiedz resp = this.ubd.WyslijNiepodpisanyDokumentZbiorczy(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void sendPismoOgolne(byte[] data)
        {
            throw new NotImplementedException("Bramka produkcyjna UBD jeszcze nie obsługuje takich doumentów");
        }

        protected override void getUpo(string refid)
        {
            ProdService.PobierzUpoPytanie param = new ProdService.PobierzUpoPytanie();
            param.NumerReferencyjny = refid;

            // The UPO response type uses capitalised Status, StatusOpis and Upo, unlike the
            // lowercase status, statusOpis and refId of the send responses.
            ProdService.PobierzUpoOdpowiedz resp = this.ubd.PobierzUpo(param);

            _status = resp.Status;
            _statusDescription = resp.StatusOpis;
            _upo = resp.Upo;
        }

        protected override void getServerCertificate()
        {
            string url = ubd.Url;

            // Replaces the last character of the URL with ?wsdl, so a/b/ becomes a/b?wsdl; an
            // empty Url makes Substring throw.
            url = url.Substring(0, url.Length - 1) + "?wsdl";

            var request = WebRequest.Create(url);
            var response = request.GetResponse();
        }
    }
    /// <summary>
    /// Test variant bound to the test UslugiUBD client. Each of the five send kinds calls its own
    /// service operation, and all take a DokumentPytanie and return a DokumentOdpowiedz.
    /// </summary>
    class UbdTest : Ubd
    {
        TestService.UslugiUBD ubd = null;

        public override void Connect(string addr = "", string usr = "", string pwd = "")
        {
            setupProxy(addr, usr, pwd);

            // Only the first Connect creates the client; later calls just reapply the proxy
            // settings.
            if (this.ubd == null)
            {
                this.ubd = new TestService.UslugiUBD();
                setupSoapHttpClient(this.ubd);
            }
        }

        protected override void sendDokument(byte[] data)
        {
            TestService.DokumentPytanie param = new TestService.DokumentPytanie();
            param.Dokument = data;

            TestService.DokumentOdpowiedz resp = this.ubd.WyslijDokument(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void sendDokumentZbiorczy(byte[] data)
        {
            TestService.DokumentPytanie param = new TestService.DokumentPytanie();
            param.Dokument = data;

            TestService.DokumentOdpowiedz resp = this.ubd.WyslijDokumentZbiorczy(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void sendNiepodpisanyDokument(byte[] data)
        {
            TestService.DokumentPytanie param = new TestService.DokumentPytanie();
            param.Dokument = data;

            TestService.DokumentOdpowiedz resp = this.ubd.WyslijNiepodpisanyDokument(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void sendNiepodpisanyDokumentZbiorczy(byte[] data)
        {
            TestService.DokumentPytanie param = new TestService.DokumentPytanie();
            param.Dokument = data;

            TestService.DokumentOdpowiedz resp = this.ubd.WyslijNiepodpisanyDokumentZbiorczy(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void sendPismoOgolne(byte[] data)
        {
            TestService.DokumentPytanie param = new TestService.DokumentPytanie();
            param.Dokument = data;

            // Same request and response pair as the other sends, so the same three result fields
            // are updated.
            TestService.DokumentOdpowiedz resp = this.ubd.WyslijPismoOgolne(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void getUpo(string refid)
        {
            TestService.PobierzUpoPytanie param = new TestService.PobierzUpoPytanie();
            param.NumerReferencyjny = refid;

            TestService.PobierzUpoOdpowiedz resp = this.ubd.PobierzUpo(param);

            _status = resp.Status;
            _statusDescription = resp.StatusOpis;
            _upo = resp.Upo;
        }

        protected override void getServerCertificate()
        {
            string url = ubd.Url;

            // Same WSDL URL derivation as UbdProd: a/b/ becomes a/b?wsdl.
            url = url.Substring(0, url.Length - 1) + "?wsdl";

            var request = WebRequest.Create(url);
            var response = request.GetResponse();
        }
    }
}
