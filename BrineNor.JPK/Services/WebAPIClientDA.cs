/*
 * Talks to the jpkmicro endpoints with HttpWebRequest. UploadJPK posts a two-part
 * multipart/related body, and GetStatus fetches a status by reference number; each parses the JSON
 * reply into a contract type. The constructor changes process-wide ServicePointManager settings
 * and hooks the certificate check, so creating an instance affects every HttpWebRequest in the
 * application. ServiceBaseUrl is prefixed to each endpoint path, so it must be set before either
 * call. HTTP error statuses still yield a parsed body; only failures with no response reach the
 * caller as WebException.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

using BrineNor.JPK.Contracts;

namespace BrineNor.JPK.Services
{
    internal class WebAPIClientDA
    {
        string userAgent = "eDek JPK Client 1.0";

        public WebAPIClientDA()
        {
            // Because this uses +=, each new instance registers one more handler on the static
            // ServicePointManager.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += localSslCertificatePolicy;
            // With this off, a POST body is sent at once instead of waiting for a 100 Continue
            // reply.
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }


        /// <summary>
        /// Accepts a certificate only in three cases: there are no errors and ignoring is off; the
        /// name mismatches for the one listed serial and ignoring is off; or ignoring is on and the
        /// errors are None or chain errors. Combined flags such as chain errors plus a name
        /// mismatch equal no tested value, so they are rejected in every mode.
        /// </summary>
        bool localSslCertificatePolicy(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (!this.IgnoreSslCertificateErrors && sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            // The serial-number exception applies only when ignoring is off.
            if (!this.IgnoreSslCertificateErrors && sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch && certificate.GetSerialNumberString() == "5A0003D9F180EC48518D6DC57D00010003D9F1")
            {
                return true;
            }

            // With ignoring on, a name mismatch or a missing certificate is still rejected.
            if (this.IgnoreSslCertificateErrors)
            {
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None || sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    return true;
                }
            }

            return false;
        }   // localSslCertificatePolicy

        public string ServiceBaseUrl
        {
            get; set;
        }


        public bool IgnoreSslCertificateErrors { get; set; }


        public UploadJPKResponse UploadJPK(UploadJPKRequest req, string jpk)
        {
            string serviceUrl = "/jpkmicro/UploadJPK";
            string boundary = "jpkmicro";

            // Create compound web request using url
            HttpWebRequest request = WebRequest.Create(this.ServiceBaseUrl + serviceUrl) as HttpWebRequest;
            request.Method = "POST";
            // UserAgent and Accept are stored in Headers, so the headers are cleared first;
            // clearing afterwards would drop them.
            request.Headers.Clear();
            request.UserAgent = this.userAgent;
            request.Accept = "application/json";

            request.ContentType = "multipart/related;boundary=" + boundary;
            StringBuilder sb = new StringBuilder();

            // Each part is a boundary line, its headers, a blank line and the content. The final
            // boundary ends with "--".
            sb.AppendLine("--" + boundary);
            sb.AppendLine("Content-Type: text/xml;name=JPKMicro;charset=UTF-8");
            sb.AppendLine("Content-ID: <JPKMicro>");
            sb.AppendLine();
            sb.AppendLine(req.ToXmlString());
            sb.AppendLine();

            sb.AppendLine("--" + boundary);
            sb.AppendLine("Content-Type: text/xml;name=DokumentJPK;charset=UTF-8");
            sb.AppendLine("Content-ID: <DokumentJPK>");
            sb.AppendLine();
            // jpk is inserted as given. A line "--jpkmicro" inside it would split the body.
            sb.AppendLine(jpk);
            sb.AppendLine();

            sb.AppendLine("--" + boundary + "--");
            var s = sb.ToString();
            // UTF8Encoding(false) writes no byte order mark. Because leaveOpen is false, disposing
            // the writer closes the request stream, which has to happen before GetResponse.
            using (var strm = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false), 8192, false))
            {
                strm.Write(s);
            }

            HttpWebResponse response = null;

            try
            {
                response = request.GetResponse() as HttpWebResponse;
            }
            catch (WebException we)
            {
                // With no response, for example a connection failure, there is no body to parse,
                // so the exception propagates.
                if (we.Response == null)
                {
                    throw;
                }

                // An HTTP error status still carries a JSON body, which is read and parsed like a
                // success.
                response = we.Response as HttpWebResponse;
            }
            string resp;
            using (StreamReader sr1 = new StreamReader(response.GetResponseStream()))
            {
                resp = sr1.ReadToEnd();
            }

            // Closing the response releases its connection for reuse.
            response.Close();

            return UploadJPKResponse.ParseJsonString(resp);
        }   // UploadJPK


        public GetStatusResponse GetStatus(GetStatusRequest req)
        {
            // ReferenceNumber is appended unencoded as the last path segment, for example base +
            // /jpkmicro/Status/ABC123.
            string serviceUrl = "/jpkmicro/Status";

            // Create compound web request using url
            HttpWebRequest request = WebRequest.Create(this.ServiceBaseUrl + serviceUrl + "/" + req.ReferenceNumber) as HttpWebRequest;
            request.Method = "GET";
            request.Headers.Clear();
            request.UserAgent = this.userAgent;
            request.Accept = "application/json";

            HttpWebResponse response = null;

            try
            {
                response = request.GetResponse() as HttpWebResponse;
            }
            catch (WebException we)
            {
                if (we.Response == null)
                {
                    throw;
                }

                response = we.Response as HttpWebResponse;
            }
            string resp;
            using (StreamReader sr1 = new StreamReader(response.GetResponseStream()))
            {
                resp = sr1.ReadToEnd();
            }

            response.Close();

            return GetStatusResponse.ParseJsonString(resp);
        }   // GetStatus


        /// <summary>
        /// There are three cases. Address, user and password together set explicit credentials. An
        /// address alone, or with only one credential, uses default credentials. An empty address
        /// leaves the current default proxy unchanged. Local addresses bypass the proxy.
        /// </summary>
        public void SetProxy(string addr = "", string user = "", string pass = "")
        {
            if (addr != "" && user != "" && pass != "")
            {
                WebRequest.DefaultWebProxy = new WebProxy(addr, true)
                {
                    Credentials = new System.Net.NetworkCredential(user, pass)
                };
            }
            else
            {
                if (addr != "")
                {
                    WebRequest.DefaultWebProxy = new WebProxy(addr, true)
                    {
                        UseDefaultCredentials = true
                    };
                }
            }
        }   // SetProxy
    }
}
