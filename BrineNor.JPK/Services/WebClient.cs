/*
 * Submits a form to a fixed service address as multipart/form-data, carrying seven text fields and
 * an XML file's text, and fetches a document by reference number with a GET. Both return the raw
 * response body. genContent builds the whole body as one string before it is written.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace BrineNor.JPK.Services
{
  internal class WebClient
  {
    public static string SendFile(string imie, string nazwisko, string data_urodzenia, string pesel, string email, string kwota, string fileName)
    {
      // The boundary is a run of dashes plus the first 8 characters of a new GUID, which makes it
      // unlikely to occur in the field values or the file.
      string boundary = "---------------------------" + Guid.NewGuid().ToString().Substring(0, 8);
      HttpWebRequest request = WebRequest.Create("https://mikro-jpk.mf.gov.pl/") as HttpWebRequest;
      request.Method = "POST";
      request.Accept = "text/html, application/xhtml+xml, image/jxr, */*";
      request.Headers.Add("Accept-Language", "pl,en-US;q=0.7,en;q=0.3");
      request.ContentType = "multipart/form-data; boundary=" + boundary;
      // Only this request's service point stops waiting for 100-continue.
      request.ServicePoint.Expect100Continue = false;

      string body = genContent(boundary, imie, nazwisko, data_urodzenia, pesel, email, kwota, fileName);
      // UTF8Encoding(false) writes no byte order mark, so the body starts directly with the first
      // boundary line.
      StreamWriter strm = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false));
      strm.Write(body);
      strm.Close();

      // An error status throws WebException from GetResponse, and nothing is caught here.
      StreamReader sr = new StreamReader((request.GetResponse() as HttpWebResponse).GetResponseStream());
      string resp = sr.ReadToEnd();
      sr.Close();

      return resp;
    }

    public static string GetUpo(string refid)
    {
      // refid is inserted into the query string as given, with no encoding.
      HttpWebRequest request = WebRequest.Create("https://mikro-jpk.mf.gov.pl/" + "?action=GetUpo&refno=" + refid) as HttpWebRequest;
      request.Method = "GET";
      request.Accept = "text/html, application/xhtml+xml, image/jxr, */*";

      StreamReader sr = new StreamReader((request.GetResponse() as HttpWebResponse).GetResponseStream());
      string resp = sr.ReadToEnd();
      sr.Close();

      return resp;
    }

    /// <summary>
    /// Each part is a separator line, a Content-Disposition header, an empty line and the value.
    /// AppendLine ends every line with Environment.NewLine.
    /// </summary>
    private static string genContent(string sep, string imie, string nazwisko, string data_urodzenia, string pesel, string email, string kwota, string fileName)
    {
      // Separators are the boundary with two leading dashes, and the closing one adds two trailing
      // dashes: for boundary B, each part starts with --B and the body ends with --B--.
      sep = "--" + sep;
      StringBuilder sb = new StringBuilder();

      sb.AppendLine(sep);
      sb.AppendLine("Content-Disposition: form-data; name=\"action\"");
      sb.AppendLine();
      sb.AppendLine("SendFile");

      sb.AppendLine(sep);
      sb.AppendLine("Content-Disposition: form-data; name=\"imie\"");
      sb.AppendLine();
      sb.AppendLine(imie);

      sb.AppendLine(sep);
      sb.AppendLine("Content-Disposition: form-data; name=\"nazwisko\"");
      sb.AppendLine();
      sb.AppendLine(nazwisko);

      sb.AppendLine(sep);
      sb.AppendLine("Content-Disposition: form-data; name=\"data_urodzenia\"");
      sb.AppendLine();
      sb.AppendLine(data_urodzenia.ToString());

      sb.AppendLine(sep);
      sb.AppendLine("Content-Disposition: form-data; name=\"pesel\"");
      sb.AppendLine();
      sb.AppendLine(pesel.ToString());

      sb.AppendLine(sep);
      sb.AppendLine("Content-Disposition: form-data; name=\"email\"");
      sb.AppendLine();
      sb.AppendLine(email);

      sb.AppendLine(sep);
      sb.AppendLine("Content-Disposition: form-data; name=\"kwota\"");
      sb.AppendLine();
      sb.AppendLine(kwota);

      sb.AppendLine(sep);
      // Only the file name, without directories, goes into the header, while the full path is used
      // to read the file.
      sb.AppendLine("Content-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(fileName) + "\"");
      sb.AppendLine("Content-Type: text/xml");
      sb.AppendLine();

      // The text is inserted unchanged and re-encoded as UTF-8 when the body is written.
      string fileContents = File.ReadAllText(fileName);
      sb.Append(fileContents);
      sb.AppendLine();

      sb.AppendLine(sep + "--");

      return sb.ToString();
    }
  }
}
