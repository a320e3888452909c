/*
 * Collects the document, its signatures and the metadata for one upload, and computes the
 * document's MD5 and SHA-256 digests as uppercase hex. SendUploadRequest reads GetMeta, MDRDoc and
 * MDRSig to build the multipart body. LoadDocument must run before GetMeta, or the checksums are
 * written as empty values.
 */
namespace BrineNor.MDR.Contracts
{
    using System.Text;
    using System.Web;
    using BrineNor.MDR.Services;
    using System.Collections.Generic;

    public class UploadRequest
    {
        public string Email { get; set; }
        public string NazwaPliku { get; set; }
        public string MD5 { get; private set; }
        public string SHA2 { get; private set; }
        public string MDRDoc { get; private set; }
        public List<string> MDRSig { get; private set; } = new List<string>();

        /// <summary>
        /// Hashes the UTF-8 bytes of doc. BitConverter gives dash-separated uppercase pairs: for
        /// example, the bytes 0x0A 0xFF become "0A-FF", and stripping the dashes yields "0AFF".
        /// </summary>
        public void LoadDocument(string doc)
        {
            MDRDoc = doc;
            byte[] docBytes = Encoding.UTF8.GetBytes(doc);
            CryptoService cs = new CryptoService();
            byte[] md5 = cs.GetMD5Hash(docBytes);
            byte[] sh2 = cs.GetSHA256Hash(docBytes);
            MD5 = System.BitConverter.ToString(md5).Replace("-", "");
            SHA2 = System.BitConverter.ToString(sh2).Replace("-", "");
        }

        public void LoadSignature(string sig)
        {
            MDRSig.Add(sig);
        }

        public string GetMeta()
        {
            // Email and NazwaPliku are escaped for JSON string literals; the hex digests contain
            // only 0-9 and A-F, so they need no escaping.
            return $"{{\"email\":\"{HttpUtility.JavaScriptStringEncode(Email)}\",\"nazwaPliku\":\"{HttpUtility.JavaScriptStringEncode(NazwaPliku)}\",\"sumaKontrolna\":{{\"md5\":\"{MD5}\",\"sha\":\"{SHA2}\"}}}}";
        }
    }
}
