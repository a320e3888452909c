/*
 * Talks to an upload service over HTTP: it posts a signed init request, uploads parts with PUT,
 * posts a finish request and polls status by reference number. Init and finish replies are parsed
 * from JSON even when the server returns an error status, as long as a response body exists. The
 * constructor changes process-wide ServicePointManager settings, so they apply to every request in
 * the process, and SetProxy likewise replaces the process-wide default proxy. ServiceBaseUrl must
 * be set before the init, finish and status calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BrineNor.JPK.Contracts;
using BrineNor.JPK.Utils;

namespace BrineNor.JPK.Services
{
  internal class WebAPIClient
  {
    /// <summary>
    /// Each method clears the headers before setting UserAgent, so this value survives the clear.
    /// </summary>
    private string userAgent = "eDek JPK Client 1.0";

    /// <summary>
    /// Each construction adds the callback again, since += does not check for an existing handler.
    /// Turning off Expect100Continue sends request bodies without waiting for a 100 response.
    /// </summary>
    public WebAPIClient()
    {
      // Set the Remote Server Certificate Validation Callback
      ServicePointManager.ServerCertificateValidationCallback += localSslCertificatePolicy;
      ServicePointManager.Expect100Continue = false;
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
    }

    /// <summary>
    /// Without IgnoreSslCertificateErrors, it accepts only a clean certificate, or a name mismatch
    /// alone on the one certificate with the listed serial number. With the flag set, it accepts a
    /// clean certificate or chain errors alone. Combined error flags, such as a name mismatch plus
    /// chain errors, reach the final false.
    /// </summary>
    private bool localSslCertificatePolicy(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      //no errors
      if (!IgnoreSslCertificateErrors && sslPolicyErrors == SslPolicyErrors.None)
        return true;

      //name mismatch
      if (!IgnoreSslCertificateErrors && sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch
        && certificate.GetSerialNumberString() == "5A0003D9F180EC48518D6DC57D00010003D9F1")
      {
        return true;
      }

      //ignore certificate chain errors
      if (IgnoreSslCertificateErrors)
      {
        if (sslPolicyErrors == SslPolicyErrors.None || sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
          return true;
      }

      return false;
    }

    /// <summary>
    /// Endpoint paths that start with a slash are appended directly, so the base is used exactly as
    /// given.
    /// </summary>
    public string ServiceBaseUrl { get; set; }
    public bool IgnoreSslCertificateErrors { get; set; }

    /// <summary>
    /// Posts the signed XML as UTF-8 bytes with an XML content type and returns the parsed JSON
    /// reply.
    /// </summary>
    public InitResponse SendInitUploadRequest(string signedXml)
    {
      var ep = "/api/Storage/InitUploadSigned";

      // Create the web request
      HttpWebRequest request = WebRequest.Create(ServiceBaseUrl + ep) as HttpWebRequest;

      request.Method = "POST";
      request.Headers.Clear();
      request.UserAgent = userAgent;

      request.Accept = "application/json";
      request.ContentType = "application/xml";

      byte[] content = Encoding.UTF8.GetBytes(signedXml);
      Stream reqStream = request.GetRequestStream();
      reqStream.Write(content, 0, content.Length);
      reqStream.Close();

      HttpWebResponse response = null;
      try
      {
        response = request.GetResponse() as HttpWebResponse;
      }
      catch (WebException wex)
      {
        // A WebException without a response, for example a connection failure, is rethrown. One
        // that carries an error status falls through, so its body is still parsed.
        if (wex.Response == null)
          throw;

        response = wex.Response as HttpWebResponse;
      }
      var cont = new StreamReader(response.GetResponseStream()).ReadToEnd();
      response.Close();

      return InitResponse.ParseJsonString(cont);
    }

    /// <summary>
    /// Buffers the whole part in memory and PUTs it with the caller's headers. The response is
    /// closed unread, and an error status surfaces as a WebException from GetResponse.
    /// </summary>
    public void UploadBlob(string url, Dictionary<string, string> headers, int timeout, byte[] content)
    {
      // Create the web request
      HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
      request.Method = "PUT";
      request.Headers.Clear();
      request.UserAgent = userAgent;
      foreach (var kv in headers)
        request.Headers.Add(kv.Key, kv.Value);
      // timeout is in seconds, so 30 becomes 30000 milliseconds.
      request.Timeout = timeout * 1000;
      Stream reqStream = request.GetRequestStream();
      reqStream.Write(content, 0, content.Length);
      reqStream.Close();
      (request.GetResponse() as HttpWebResponse).Close();
    }

    /// <summary>
    /// Does the same PUT as UploadBlob, but copies the part from a file on disk, opened with
    /// FileShare.Read, instead of from a byte array.
    /// </summary>
    public void UploadFile(string url, Dictionary<string, string> headers, int timeout, string file)
    {
      JPKLogger.LogInfo("uploading - preparing webrequest", 0);
      // Create the web request
      var request = System.Net.WebRequest.CreateHttp(url);
      request.Method = "PUT";
      request.Headers.Clear();
      request.UserAgent = userAgent;
      foreach (var kv in headers)
        request.Headers.Add(kv.Key, kv.Value);
      request.Timeout = timeout * 1000;
      JPKLogger.LogInfo("uploading - copying part content", 0);
      using (Stream requestStream = request.GetRequestStream())
      using (Stream partStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        partStream.CopyTo(requestStream);
      JPKLogger.LogInfo("uploading - getting response", 0);
      (request.GetResponse() as HttpWebResponse).Close();
      JPKLogger.LogInfo("uploading - done", 0);
    }

    /// <summary>
    /// Posts the request as JSON and, as with init, parses the body of an error status instead of
    /// throwing.
    /// </summary>
    public FinishResponse SendFinishUploadRequest(FinishRequest req)
    {
      var ep = "/api/Storage/FinishUpload";

      // Create the web request
      HttpWebRequest request = WebRequest.Create(ServiceBaseUrl + ep) as HttpWebRequest;
      request.Method = "POST";
      request.Headers.Clear();
      request.UserAgent = userAgent;

      request.Accept = "application/json";
      request.ContentType = "application/json";

      byte[] content = Encoding.UTF8.GetBytes(req.ToJsonString());
      Stream reqStream = request.GetRequestStream();
      reqStream.Write(content, 0, content.Length);
      reqStream.Close();

      HttpWebResponse response = null;
      try
      {
        response = request.GetResponse() as HttpWebResponse;
      }
      catch (WebException wex)
      {
        if (wex.Response == null)
          throw;

        response = wex.Response as HttpWebResponse;
      }

      StreamReader sr = new StreamReader(response.GetResponseStream());
      var cont = sr.ReadToEnd();
      response.Close();

      return FinishResponse.ParseJsonString(cont);
    }

    /// <summary>
    /// The reference number becomes a path segment after the status endpoint. There is no catch
    /// here, so an error status throws WebException to the caller.
    /// </summary>
    public StatusResponse SendStatusRequest(StatusRequest req)
    {
      var ep = "/api/Storage/Status";

      // Create the web request
      HttpWebRequest request = WebRequest.Create(ServiceBaseUrl + ep + "/" + req.ReferenceNumber) as HttpWebRequest;
      request.Method = "GET";
      request.Headers.Clear();
      request.UserAgent = userAgent;

      request.Accept = "application/json";

      HttpWebResponse response = request.GetResponse() as HttpWebResponse;
      var cont = new StreamReader(response.GetResponseStream()).ReadToEnd();
      response.Close();

      return StatusResponse.ParseJsonString(cont);
    }

    /// <summary>
    /// With all three values set, the proxy uses those credentials. With only an address, or an
    /// address plus a missing user or password, it uses default credentials. An empty address
    /// leaves the current default proxy unchanged. The true argument bypasses the proxy for local
    /// addresses.
    /// </summary>
    public void SetProxy(string addr = "", string user = "", string pass = "")
    {
      if (addr != "" && user != "" && pass != "")
      {
        var proxy = new WebProxy(addr, true);
        proxy.Credentials = new System.Net.NetworkCredential(user, pass);

        WebRequest.DefaultWebProxy = proxy;
      }
      else if (addr != "")
      {
        var proxy = new WebProxy(addr, true);
        proxy.UseDefaultCredentials = true;

        WebRequest.DefaultWebProxy = proxy;
      }
    }
  }
}
