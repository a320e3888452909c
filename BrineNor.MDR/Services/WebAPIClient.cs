/*
 * Sends the upload, status, UPO and NSP requests with HttpWebRequest and turns the replies into
 * contract objects. Each Send method builds its URL from ServiceBaseUrl plus a fixed path and
 * installs localSslCertificatePolicy as the certificate callback. Each one takes an HTTP error
 * response from WebException.Response and handles it like a normal reply. Only a failure with no
 * response at all rethrows the original WebException. Replies that cannot be mapped become a
 * WebAPIException carrying the status, content type and body. ServiceBaseUrl and
 * IgnoreSslCertificateErrors must be set before any Send call.
 */
namespace BrineNor.MDR.Services
{
    using BrineNor.MDR.Contracts;
    using BrineNor.MDR.Utils;
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    public class WebAPIClient
    {
        /// <summary>
        /// Sent as the User-Agent header of every request from this client.
        /// </summary>
        string userAgent = "eDek MDR Client 1.0";

        /// <summary>
        /// Changes process-wide ServicePointManager settings, so creating any instance affects all
        /// later HttpWebRequest traffic in the process. It turns off the Expect: 100-continue
        /// handshake and allows TLS 1.0 through 1.3.
        /// </summary>
        public WebAPIClient()
        {
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }

        /// <summary>
        /// With checks on, a certificate is accepted when there is no policy error, or when the
        /// only error is a name mismatch and the serial number equals the fixed value. With checks
        /// off, it is accepted when there is no error or only chain errors. Every other combination
        /// is rejected; for example, a name mismatch with checks off, or chain errors combined with
        /// a name mismatch, returns false.
        /// </summary>
        private bool localSslCertificatePolicy(object sender,
         X509Certificate certificate, X509Chain chain,
         SslPolicyErrors sslPolicyErrors)
        {
            if ((!IgnoreSslCertificateErrors) && (sslPolicyErrors == SslPolicyErrors.None)) return true;
            if ((!IgnoreSslCertificateErrors) && (sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
                && (certificate.GetSerialNumberString() == "5A0003D9F180EC48518D6DC57D00010003D9F1")) return true;   // TPEonetSSL.cer
            if (IgnoreSslCertificateErrors && ((sslPolicyErrors == SslPolicyErrors.None) || (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors))) return true;
            return false;
        }

        public string ServiceBaseUrl { get; set; }
        public bool IgnoreSslCertificateErrors { get; set; }

        /// <summary>
        /// Posts a multipart/form-data body with a meta part, the document part and one part per
        /// signature. A 200 or 201 reply is parsed as UploadResponse. A 400 or 500 reply is parsed
        /// as an error array, and the first element is copied into a new UploadResponse, so callers
        /// see a nonzero KodBledu instead of an exception. Any other status throws WebAPIException.
        /// </summary>
        public UploadResponse SendUploadRequest(UploadRequest req)
        {
            string urlApi = "/api/mdr/upload";
            // The fixed boundary must not occur inside the meta JSON, the document or any
            // signature, or the receiver splits the body at the wrong place.
            string boundary = "mdrdata";
            HttpWebRequest wr = WebRequest.Create(ServiceBaseUrl + urlApi) as HttpWebRequest;
            wr.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(localSslCertificatePolicy);
            wr.Method = "POST";
            // Headers are cleared before the typed properties below are set, so only UserAgent,
            // Accept and Content-Type are set explicitly.
            wr.Headers.Clear();
            wr.UserAgent = userAgent;
            wr.Accept = "application/json";
            wr.ContentType = "multipart/form-data; boundary=" + boundary;
            StringBuilder sb = new StringBuilder();
            // AppendLine ends each line with Environment.NewLine. This first empty line sits
            // before the first boundary as a multipart preamble.
            sb.AppendLine();
            sb.AppendLine("--" + boundary);
            sb.AppendLine(@"Content-Disposition: form-data; name=""meta""");
            sb.AppendLine();
            sb.AppendLine(req.GetMeta());
            sb.AppendLine("--" + boundary);
            // The document part's filename comes from NazwaPliku; the signature parts get
            // generated names below.
            sb.AppendLine(@"Content-Disposition: form-data; name=""xml""; filename=""" + req.NazwaPliku + @"""; type=""text/xml""");
            sb.AppendLine();
            sb.AppendLine(req.MDRDoc);
            int i = 1;
            foreach (string sig in req.MDRSig)
            {
                sb.AppendLine("--" + boundary);
                // i++ numbers the signatures from 1 with two digits; for example, three signatures
                // become mdrsig01.xml, mdrsig02.xml and mdrsig03.xml.
                sb.AppendLine(@"Content-Disposition: form-data; name=""signature""; filename=""mdrsig" + (i++).ToString("D2") + @".xml""; type=""text/xml""");
                sb.AppendLine();
                sb.AppendLine(sig);
            }
            // The closing delimiter adds "--" after the boundary to mark the end of the body.
            sb.AppendLine("--" + boundary + "--");
            // Disposing the writer closes the request stream, which has to happen before
            // GetResponse is called.
            using (StreamWriter writer = new StreamWriter(wr.GetRequestStream(), Encoding.UTF8))
            {
                string txt = sb.ToString();
                Encoding.ASCII.GetBytes(txt);
                writer.Write(txt);
            }

            // Executes the HttpWebRequest.
            HttpWebResponse response = null;
            // GetResponse throws WebException for HTTP error statuses; the catch recovers that
            // response so its status and body can be examined.
            try { response = wr.GetResponse() as HttpWebResponse; }
            catch (WebException wex)
            {
                if (wex.Response == null) throw;    // Communication Error
                response = wex.Response as HttpWebResponse;  // received error 404/500
            }
            // The whole body is read before the response is closed, because every branch below
            // needs content.
            StreamReader reader = new StreamReader(response.GetResponseStream());
            string content = reader.ReadToEnd();
            response.Close();
            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)   // 200 - OK; 201 - Created
            {
                return UploadResponse.ParseJsonString(content);
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.InternalServerError)   // !!400!! - Bad Request / 500 InternalServerError
            {
                // Takes the first error in the array. For example, a body holding one error object
                // with kodBledu 12 yields an UploadResponse whose KodBledu is 12 and whose Kod is
                // 0.
                ErrorResponse[] err = ErrorResponse.ParseJsonString(content);
                return new UploadResponse()
                {
                    KodBledu = err[0].KodBledu,
                    OpisBledu = err[0].OpisBledu,
                    DodatkoweInformacje = err[0].DodatkoweInformacje,
                    RequestId = err[0].RequestId
                };
            }
            else
            {
                // Statuses other than 200, 201, 400 and 500, such as 401 or 404, end here, with no
                // inner exception.
                throw (new WebAPIException(null)
                {
                    HTTPStatus = (int)response.StatusCode,
                    HTTPStatusDescription = response.StatusDescription,
                    HTTPContentType = response.ContentType,
                    HTTPContent = content,
                });
            }
        }

        /// <summary>
        /// Gets the status for a request id that is inserted into the path as given. Every response
        /// body, whether the status is success or error, goes through
        /// StatusResponse.ParseJsonString. Only a parse failure becomes a WebAPIException, so a
        /// JSON error body with status 400 returns normally with KodBledu set.
        /// </summary>
        public StatusResponse SendStatusRequest(StatusRequest req)
        {
            string urlApi = "/api/mdr/" + req.RequestId + "/status";
            HttpWebRequest wr = WebRequest.Create(ServiceBaseUrl + urlApi) as HttpWebRequest;
            wr.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(localSslCertificatePolicy);
            wr.Method = "GET";
            wr.Headers.Clear();
            wr.UserAgent = userAgent;
            wr.Accept = "application/json";
            // Executes the HttpWebRequest.
            HttpWebResponse response = null;
            try { response = wr.GetResponse() as HttpWebResponse; }
            catch (WebException wex)
            {
                if (wex.Response == null) throw;    // Communication Error
                response = wex.Response as HttpWebResponse;  // received error 404/500
            }
            StreamReader reader = new StreamReader(response.GetResponseStream());
            string content = reader.ReadToEnd();
            response.Close();
            try
            {
                return StatusResponse.ParseJsonString(content);
            }
            catch (Exception ee)
            {
                // Wraps the parse exception and keeps the status code and body, so callers such as
                // MDRDoc can format them into StatusDescription.
                throw (new WebAPIException(ee)
                {
                    HTTPStatus = (int)response.StatusCode,
                    HTTPStatusDescription = response.StatusDescription,
                    HTTPContentType = response.ContentType,
                    HTTPContent = content,
                });
            }
        }

        /// <summary>
        /// Asks for XML. A 200 reply's body is returned verbatim as Upo and is never parsed. Other
        /// statuses are parsed as a JSON error, and a parse failure becomes a WebAPIException.
        /// </summary>
        public UpoResponse SendUpoRequest(UpoRequest req)
        {
            string urlApi = "/api/mdr/" + req.RequestId + "/upo";
            HttpWebRequest wr = WebRequest.Create(ServiceBaseUrl + urlApi) as HttpWebRequest;
            wr.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(localSslCertificatePolicy);
            wr.Method = "GET";
            wr.Headers.Clear();
            wr.UserAgent = userAgent;
            wr.Accept = "application/xml";
            // Executes the HttpWebRequest.
            HttpWebResponse response = null;
            try { response = wr.GetResponse() as HttpWebResponse; }
            catch (WebException wex)
            {
                if (wex.Response == null) throw;    // Communication Error
                response = wex.Response as HttpWebResponse;  // received error 404/500
            }
            StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
            string content = reader.ReadToEnd();
            response.Close();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                return new UpoResponse()
                {
                    Upo = content,
                };
            }
            else
            {
                try
                {
                    return UpoResponse.ParseJsonString(content);
                }
                catch (Exception ee)
                {
                    throw (new WebAPIException(ee)
                    {
                        HTTPStatus = (int)response.StatusCode,
                        HTTPStatusDescription = response.StatusDescription,
                        HTTPContentType = response.ContentType,
                        HTTPContent = content,
                    });
                }
            }
        }

        /// <summary>
        /// Queries an NSP status. Unlike the other paths, the id is percent-escaped with
        /// Uri.EscapeDataString; for example, "a/b" becomes "a%2Fb". Parsing follows
        /// SendStatusRequest: any body is parsed as NspResponse, and only a parse failure throws
        /// WebAPIException.
        /// </summary>
        public NspResponse SendNspRequest(NspRequest req)
        {
            string urlApi = "/api/nsp/" + Uri.EscapeDataString(req.NspId) + "/status";
            HttpWebRequest wr = WebRequest.Create(ServiceBaseUrl + urlApi) as HttpWebRequest;
            wr.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(localSslCertificatePolicy);
            wr.Method = "GET";
            wr.Headers.Clear();
            wr.UserAgent = userAgent;
            wr.Accept = "application/json";
            // Executes the HttpWebRequest.
            HttpWebResponse response = null;
            try { response = wr.GetResponse() as HttpWebResponse; }
            catch (WebException wex)
            {
                if (wex.Response == null) throw;    // Communication Error
                response = wex.Response as HttpWebResponse;  // received error 404/500
            }
            StreamReader reader = new StreamReader(response.GetResponseStream());
            string content = reader.ReadToEnd();
            response.Close();
            try
            {
                return NspResponse.ParseJsonString(content);
            }
            catch (Exception ee)
            {
                throw (new WebAPIException(ee)
                {
                    HTTPStatus = (int)response.StatusCode,
                    HTTPStatusDescription = response.StatusDescription,
                    HTTPContentType = response.ContentType,
                    HTTPContent = content,
                });
            }
        }

        /// <summary>
        /// Sets the process-wide WebRequest.DefaultWebProxy, so it affects every request that does
        /// not set its own proxy, not only this client's requests. With address, user and password
        /// all non-empty, the proxy uses those credentials. With only an address, it uses the
        /// default credentials. With an empty address, the current proxy is left unchanged. The
        /// true argument bypasses the proxy for local addresses.
        /// </summary>
        public void SetProxy(string addr = "", string user = "", string pass = "")
        {
            if (addr != "" && user != "" && pass != "")
            {
                WebRequest.DefaultWebProxy = new WebProxy(addr, true) { Credentials = new NetworkCredential(user, pass) };
            }
            else
            {
                if (addr != "")
                {
                    WebRequest.DefaultWebProxy = new WebProxy(addr, true) { UseDefaultCredentials = true };
                }
            }
        }
    }
}
