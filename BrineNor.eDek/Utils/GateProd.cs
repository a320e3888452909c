/*
 * Sends documents to a SOAP gateway and requests UPO data through the GateService client from the
 * bramka namespace, as a concrete Gate. Connect must be called first. Each send or UPO call then
 * wraps the bytes or reference id in a request object, calls the service, and copies the returned
 * status, description and reference id or UPO into fields inherited from Gate.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

using BrineNor.eDek.e_deklaracje.bramka;

namespace BrineNor.eDek.Utils
{
    class GateProd : Gate
    {
        GateService gate = null;

        /// <summary>
        /// setupProxy runs on every call, but the client is created and passed to
        /// setupSoapHttpClient only the first time.
        /// </summary>
        public override void Connect(string addr = "", string usr = "", string pwd = "")
        {
            setupProxy(addr, usr, pwd);

            if (gate == null)
            {
                gate = new GateService();
                setupSoapHttpClient(gate);
            }
        }

        protected override void sendDocument(byte[] data)
        {
            sendDocument param = new sendDocument();
            param.document = data;

            // gate stays null until Connect has run, so any send before that throws
            // NullReferenceException.
            sendDocumentResponse resp = gate.sendDocument(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void sendUnsignDocument(byte[] data)
        {
            sendUnsignDocument param = new sendUnsignDocument();
            param.document = data;

            sendUnsignDocumentResponse resp = gate.sendUnsignDocument(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void sendDocumentWithAttachment(byte[] data, byte[] attach)
        {
            sendDocumentWithAttachment param = new sendDocumentWithAttachment();
            param.document = data;
            param.attachment = attach;

            sendDocumentWithAttachmentResponse resp = gate.sendDocumentWithAttachment(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }
        protected override void requestUpo(string refid)
        {
            requestUPO param = new requestUPO();
            param.refId = refid;

            requestUPOResponse resp = gate.requestUPO(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            // Only status, description and _upo change here; _refid keeps the value from the last
            // send.
            _upo = resp.upo;
        }

        protected override void sendUnsignVapDocument(byte[] data)
        {
            sendUnsignDocument param = new sendUnsignDocument();
            param.document = data;
            // The Specified flags must be set as well, because XmlSerializer leaves an optional
            // value-type member out of the request unless its Specified companion is true.
            param.language = sendUnsignDocumentLanguage.pl;
            param.languageSpecified = true;
            param.signatureType = sendUnsignDocumentSignatureType.MPO;
            param.signatureTypeSpecified = true;

            sendUnsignDocumentResponse resp = gate.sendUnsignDocument(param);

            _status = resp.status;
            _statusDescription = resp.statusOpis;
            _refid = resp.refId;
        }

        protected override void getServerCertificate()
        {
            string url = gate.Url;

            // Drops the last character of the service URL and appends ?wsdl, so a Url ending a/b/
            // becomes a/b?wsdl. An empty Url makes Substring throw.
            url = url.Substring(0, url.Length - 1) + "?wsdl";

            var request = WebRequest.Create(url);
            var response = request.GetResponse();
        }
    }
}
