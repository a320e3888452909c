/*
 * Sends GET and POST requests over HttpWebRequest to BaseUrl plus a path and turns any reply into
 * a RestResult with status, content type and body text; it also converts DataContract types to and
 * from JSON. The static constructor and SetProxy change process-wide network settings, so they
 * also affect every other client in the process. The service clients build a path, call Get or
 * Post, then check IsJson before calling Deserialize.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Runtime.Serialization.Json;

namespace BrineNor.Utils.Services
{
    /// <summary>Odpowiedź HTTP niezależna od kontraktu danej usługi (VAT WL / VIES).</summary>
    public class RestResult
    {
        public int StatusCode { get; set; }
        public string ContentType { get; set; }
        public string Content { get; set; }

        /// <summary>
        /// Only 2xx counts: 204 is a success, while 301 and 404 are not.
        /// </summary>
        public bool IsSuccess { get { return this.StatusCode >= 200 && this.StatusCode < 300; } }
        /// <summary>
        /// This is a substring match, so "application/json; charset=utf-8" counts, and a missing
        /// content type counts as not JSON.
        /// </summary>
        public bool IsJson { get { return (this.ContentType ?? "").IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0; } }
    }

    /// <summary>
    /// Klient HTTP(S) + serializacja DataContractJson.
    /// </summary>
    public class RestClient
    {
        /// <summary>
        /// Runs once, before the first use of the class. Turning off Expect: 100-continue makes
        /// POST send its body at once instead of waiting for the server's go-ahead.
        /// </summary>
        static RestClient()
        {
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
        }

        public string BaseUrl { get; set; }
        public bool IgnoreSslCertificateErrors { get; set; }
        public string UserAgent { get; set; } = "eDek REST Client 2.0";
        public int TimeoutMs { get; set; } = 30000;

        public RestClient(string baseUrl)
        {
            this.BaseUrl = baseUrl;
        }
        /// <summary>
        /// Sets the default proxy for all later requests, and local addresses bypass it. With an
        /// address, user and password it uses those credentials. With only an address, or with a
        /// user but no password, it uses the default system credentials. With an empty address it
        /// leaves the proxy as it was.
        /// </summary>
        public static void SetProxy(string addr = "", string user = "", string pass = "")
        {
            if (addr != "" && user != "" && pass != "")
            {
                WebRequest.DefaultWebProxy = new WebProxy(addr, true)
                {
                    Credentials = new NetworkCredential(user, pass)
                };
            }
            else if (addr != "")
            {
                WebRequest.DefaultWebProxy = new WebProxy(addr, true)
                {
                    UseDefaultCredentials = true
                };
            }
        }

        // ---------------------------------------------------------------- transport

        public RestResult Get(string path)
        {
            var req = this.createRequest("GET", path);
            return this.send(req);
        }

        public RestResult Post(string path, string jsonBody)
        {
            var req = this.createRequest("POST", path);
            req.ContentType = "application/json";
            // ContentLength must be the byte count and must be set before the request stream is
            // opened; a character such as ł takes two UTF-8 bytes, so the string length would be
            // too short.
            var body = new UTF8Encoding(false).GetBytes(jsonBody ?? "");
            req.ContentLength = body.Length;
            using (var stream = req.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            return this.send(req);
        }

        HttpWebRequest createRequest(string method, string path)
        {
            var req = WebRequest.Create(this.BaseUrl + path) as HttpWebRequest;
            req.Method = method;
            req.UserAgent = this.UserAgent;
            req.Accept = "application/json";
            req.Timeout = this.TimeoutMs;
            req.ReadWriteTimeout = this.TimeoutMs;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return req;
        }

        RestResult send(HttpWebRequest req)
        {
            HttpWebResponse resp;
            // HTTP error statuses arrive as a WebException with a response attached; that body is
            // read like a success so callers can parse the service's error JSON. Failures with no
            // response, such as a timeout or an unreachable host, are rethrown.
            try
            {
                resp = req.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                if (ex.Response == null) throw;
                resp = ex.Response as HttpWebResponse;                   // błędy HTTP niosą treść (JSON)
            }

            using (resp)
            {
                var result = new RestResult
                {
                    StatusCode = (int)resp.StatusCode,
                    ContentType = resp.ContentType
                };
                // The body is always read as UTF-8, whatever charset the header names.
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    result.Content = sr.ReadToEnd();
                }
                return result;
            }
        }

        // ---------------------------------------------------------------- serializacja

        public static T Deserialize<T>(string json) where T : class
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
            {
                return ser.ReadObject(ms) as T;
            }
        }

        public static string Serialize<T>(T obj)
        {
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, obj);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
