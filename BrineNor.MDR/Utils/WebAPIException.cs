/*
 * Exception carrying an HTTP reply that the client could not map to a contract object. MDRDoc and
 * MDRUpo format HTTPStatus, HTTPStatusDescription and HTTPContent into their status text.
 */
namespace BrineNor.MDR.Utils
{
    using System;

    public class WebAPIException : Exception
    {
        public WebAPIException(Exception innerException)
            : base("Błąd podczas analizy odpowiedzi serwera", innerException)
        {
        }

        public int HTTPStatus { get; set; }
        public string HTTPStatusDescription { get; set; }
        public string HTTPContentType { get; set; }
        public string HTTPContent { get; set; }
    }
}
