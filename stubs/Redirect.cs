// Stand-in for the network route to the ministry's and the EU's hosts: maps
// https://HOST/path?query to http://127.0.0.1:PORT/HOST/path?query, where the stand-in server
// (StubServer) answers. Registered with WebRequest.RegisterPrefix for each host the libraries
// name, since Mono ignores <webRequestModules> in config.
using System;
using System.Net;

namespace BrineNor.Stubs
{
    public class Redirect : IWebRequestCreate
    {
        /// <summary>The https hosts the libraries call.</summary>
        public static readonly string[] Hosts =
        {
            "wl-api.mf.gov.pl", "wl-test.mf.gov.pl", "ec.europa.eu",
            "mdr.mf.gov.pl", "mdr-testte.mf.gov.pl",
            "e-dokumenty.mf.gov.pl", "test-e-dokumenty.mf.gov.pl", "mikro-jpk.mf.gov.pl",
            "bramka.e-deklaracje.mf.gov.pl", "test-bramka.edeklaracje.gov.pl",
        };

        private readonly string address;

        private Redirect(string address)
        {
            this.address = address.TrimEnd('/');
        }

        /// <summary>Sends every listed host to the stand-in server at address (http://127.0.0.1:PORT).</summary>
        public static void Register(string address)
        {
            var r = new Redirect(address);
            foreach (var host in Hosts)
                WebRequest.RegisterPrefix("https://" + host + "/", r);
        }

        public WebRequest Create(Uri uri)
        {
            return WebRequest.CreateDefault(new Uri(address + "/" + uri.Host + uri.PathAndQuery));
        }
    }
}
