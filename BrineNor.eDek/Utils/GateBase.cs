/*
 * Shared setup for SOAP gateway clients: setupProxy builds an optional proxy, and
 * setupSoapHttpClient applies it to a client and installs the certificate callback.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;

namespace BrineNor.eDek.Utils
{
    abstract class GateBase
    {
        protected WebProxy proxy = null;
        protected X509Certificate serverCertificate = null;

        public abstract void Connect(string addr = "", string usr = "", string pwd = "");

        protected void setupProxy(string addr, string usr, string pwd)
        {
            // Credentials are used only when address, user and password are all non-empty; an
            // address alone uses default credentials; an empty address leaves proxy as it was.
            if (addr != "" && usr != "" && pwd != "")
            {
                proxy = new WebProxy(addr, true) { Credentials = new NetworkCredential(usr, pwd) };
            }
            else if (addr != "")
            {
                proxy = new WebProxy(addr, true) { UseDefaultCredentials = true };
            }
        }

        protected void setupSoapHttpClient(SoapHttpClientProtocol client)
        {
            if (proxy != null)
            {
                client.Proxy = proxy;
            }
            // ServicePointManager's callback is global to the application domain, so it covers
            // HTTPS connections opened by other code too.
            ServicePointManager.ServerCertificateValidationCallback = ServerCertificateValidation;
        }

        protected abstract void getServerCertificate();

        protected virtual bool ServerCertificateValidation(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // The certificate is copied before the result is decided, so it is kept even when
            // validation fails; any SSL policy error rejects the connection.
            serverCertificate = new X509Certificate(certificate.GetRawCertData());

            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
