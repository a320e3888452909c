// Stand-in for the ministry's (MF) and the EU's web services that the BrineNor libraries call
// (VAT white list, VIES, e-Deklaracje gateway, UBD, MDR, JPK). Not the real services: a small
// HttpListener on 127.0.0.1 that routes by the first path segment, the original host name
// (Redirect maps https://HOST/path to http://127.0.0.1:PORT/HOST/path), keeps what it receives
// in memory and answers from it and from the data files in data/.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrineNor.Stubs
{
    /// <summary>Handles one request; path is what follows the host segment, without the query.</summary>
    public delegate void Handler(HttpListenerContext ctx, string path);

    public class StubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Handler> routes = new Dictionary<string, Handler>(StringComparer.OrdinalIgnoreCase);

        public int Port { get; private set; }
        public string Address { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>Data files folder (data/ beside the program).</summary>
        public static string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        public StubServer(int port = 0)
        {
            Port = port != 0 ? port : FreePort();
            // each service adds its routes here
            WhiteList.Register(this);
            Vies.Register(this);
            Mdr.Register(this);
            Jpk.Register(this);
            Gateway.Register(this);
        }

        public void Route(string host, Handler handler)
        {
            routes[host] = handler;
        }

        public void Start()
        {
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            new Thread(loop) { IsBackground = true }.Start();
        }

        private void loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => handle(ctx));
            }
        }

        private void handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                int slash = path.IndexOf('/', 1);
                string host = slash < 0 ? path.Substring(1) : path.Substring(1, slash - 1);
                string rest = slash < 0 ? "/" : path.Substring(slash);
                Handler h;
                if (routes.TryGetValue(host, out h)) h(ctx, rest);
                else Reply(ctx, 404, "text/plain", "Unknown host " + host);
            }
            catch (Exception ex)
            {
                try { Reply(ctx, 500, "text/plain", ex.ToString()); } catch (Exception) { }
            }
        }

        public static string ReadBody(HttpListenerContext ctx)
        {
            using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                return sr.ReadToEnd();
        }

        public static byte[] ReadBytes(HttpListenerContext ctx)
        {
            using (var ms = new MemoryStream())
            {
                ctx.Request.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>The parts of a multipart body (form-data or related): (field name or Content-ID, filename,
        /// content). The clients end their lines with the platform's newline, so a line end is CRLF or LF.</summary>
        public static List<Tuple<string, string, string>> Multipart(HttpListenerContext ctx)
        {
            var list = new List<Tuple<string, string, string>>();
            var bm = Regex.Match(ctx.Request.ContentType ?? "", "boundary=\"?([^\";]+)");
            if (!bm.Success) return list;
            string body = ReadBody(ctx);
            string[] parts = Regex.Split(body, @"(?:\A|\r?\n)--" + Regex.Escape(bm.Groups[1].Value));
            for (int i = 1; i < parts.Length && !parts[i].StartsWith("--"); i++)
            {
                var pm = Regex.Match(parts[i], @"\A[ \t]*\r?\n(.*?)\r?\n\r?\n(.*)\z", RegexOptions.Singleline);
                if (!pm.Success) continue;
                var name = Regex.Match(pm.Groups[1].Value, "(?:^|;)\\s*name=\"([^\"]*)\"|^Content-ID:\\s*<([^>]*)>", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                var file = Regex.Match(pm.Groups[1].Value, "filename=\"([^\"]*)\"");
                list.Add(Tuple.Create(name.Groups[1].Value + name.Groups[2].Value, file.Groups[1].Value, pm.Groups[2].Value));
            }
            return list;
        }

        public static void Reply(HttpListenerContext ctx, int status, string contentType, string body)
        {
            byte[] b = Encoding.UTF8.GetBytes(body ?? "");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType + "; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.OutputStream.Close();
        }

        public static void Json(HttpListenerContext ctx, int status, string json)
        {
            Reply(ctx, status, "application/json", json);
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : int.Parse(ConfigurationManager.AppSettings["port"] ?? "8765");
            var server = new StubServer(port);
            server.Start();
            Console.WriteLine("Stand-in server listening on " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
