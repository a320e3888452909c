/*
 * Prepares and sends a JPK file to the e-document service. load keeps the raw bytes of an XML
 * text, an XML file or the first file inside a zip, and reads KodFormularza from them. GetInit
 * compresses the document and splits the zip into AES-256 encrypted parts in a temporary folder
 * owned by this instance. It returns the InitUpload XML, with the session key wrapped by the
 * certificate from SetCertificate. SendJpk sends that request, uploads from the same folder the
 * parts the service asks for and finishes the upload, so loading, SetCertificate, GetInit, Connect
 * and SendJpk must all run on one instance before Close deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using BrineNor.JPK.Contracts;
using BrineNor.JPK.Interfaces;
using BrineNor.JPK.Services;
using BrineNor.JPK.Utils;

namespace BrineNor.JPK
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrineNor.JPK.Doc.1")]
    [Guid("ACBFB284-0481-49C6-985A-7EDEABBC0ECC")]
    public class JpkDoc : IJpkDoc
    {
        /// <summary>
        /// Passed with jpkType to every InitRequest that GetInit builds.
        /// </summary>
        private const string InitVersion = "01.02.01.20160617";
        // Największa część pliku zip przed zaszyfrowaniem.
        private const int PartSize = 60 * 1024 * 1024;

        private WebAPIClient cli;
        private WebAPIClientDA cliDA;
        /// <summary>
        /// Raw bytes of the loaded document, kept unchanged so the size and SHA-256 in the request
        /// describe exactly what is zipped.
        /// </summary>
        private byte[] jpkData;
        /// <summary>
        /// Name of the entry inside the zip and the base of part names; it becomes KodFormularza +
        /// ".xml" when the XML came from a string.
        /// </summary>
        private string jpkName;
        private string jpkType = "JPK";
        private X509Certificate2 mfCertificate;
        private DaneAutoryzujace da;
        /// <summary>
        /// One folder per instance, named with a 32-hex-digit GUID, so parallel instances do not
        /// overwrite each other's parts; GetInit creates it, SendJpk reads from it, Close deletes
        /// it.
        /// </summary>
        private readonly string partDir = Path.Combine(Path.GetTempPath(), "BrineNorJPK-" + Guid.NewGuid().ToString("N"));

        #region IJpkDoc members

        public string JpkType { get { return jpkType; } }
        public string KodFormularza { get; private set; }
        public string KodSystemowy { get; private set; }
        public string WersjaSchemy { get; private set; }
        public int Code { get; private set; }
        public string Description { get; private set; }
        public string RefId { get; private set; }

        public void Connect(string gate)
        {
            Connect(gate, out cli, out cliDA);
        }

        /// <summary>Adresy usług JPK (API e-dokumentów i JPK micro) bramki TEST lub PROD.</summary>
        internal static void Connect(string gate, out WebAPIClient cli, out WebAPIClientDA cliDA)
        {
            cli = new WebAPIClient();
            cliDA = new WebAPIClientDA();
            // Only the exact, case-sensitive "PROD" selects production; any other value, null
            // included, falls to the test host, and both clients always get the same base address.
            switch (gate)
            {
                case "PROD":
                    cli.ServiceBaseUrl = cliDA.ServiceBaseUrl = "https://e-dokumenty.mf.gov.pl";
                    cli.IgnoreSslCertificateErrors = cliDA.IgnoreSslCertificateErrors = false;
                    break;
                default: // TEST
                    cli.ServiceBaseUrl = cliDA.ServiceBaseUrl = "https://test-e-dokumenty.mf.gov.pl";
                    cli.IgnoreSslCertificateErrors = cliDA.IgnoreSslCertificateErrors = true;
                    break;
            }
        }

        public void LoadXml(string xdata)
        {
            load(Encoding.UTF8.GetBytes(xdata), null, Encoding.UTF8);
        }

        public void LoadFile(string file, string encoding)
        {
            // A null or empty name means UTF-8; an unknown encoding name makes
            // Encoding.GetEncoding throw before the file is opened.
            Encoding enc = string.IsNullOrEmpty(encoding) ? Encoding.UTF8 : Encoding.GetEncoding(encoding);
            // The extension test ignores case, so "JPK.ZIP" is unpacked as well; any other
            // extension is read directly as XML.
            if (!Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                load(File.ReadAllBytes(file), Path.GetFileName(file), enc);
                return;
            }
            using (var zip = new ZipArchive(File.OpenRead(file), ZipArchiveMode.Read))
            using (var ms = new MemoryStream())
            {
                // Directory entries have an empty Name, so this takes the first real file; an
                // archive holding no files makes First throw, and any later files are ignored.
                ZipArchiveEntry entry = zip.Entries.First(e => e.Name != "");
                using (var s = entry.Open())
                    s.CopyTo(ms);
                load(ms.ToArray(), entry.Name, enc);
            }
        }

        public void SetJpkType(string jpkType)
        {
            this.jpkType = jpkType;
        }

        public void SetCertificate(string cert)
        {
            mfCertificate = new X509Certificate2(Convert.FromBase64String(cert));
        }

        public void SetDA(string nip, string pesel, string imie, string nazwisko, DateTime data_urodzenia, decimal kwota)
        {
            da = new DaneAutoryzujace { NIP = nip, PESEL = pesel, ImiePierwsze = imie, Nazwisko = nazwisko, DataUrodzenia = data_urodzenia, Kwota = kwota };
        }

        public void ClearDA()
        {
            da = null;
        }

        public string GetInit()
        {
            // A fresh random key and IV on each call, so calling GetInit again produces new parts
            // under a new key and overwrites same-named files.
            byte[] key = new byte[32], iv = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
                rng.GetBytes(iv);
            }
            using (var aes = Aes.Create())
            using (var zip = new MemoryStream())
            {
                aes.KeySize = 256;
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // The authorization data uses the same key and IV as the parts; without SetDA, or
                // after ClearDA, authData stays null.
                string authData = da == null ? null : Convert.ToBase64String(encrypt(aes, Encoding.UTF8.GetBytes(da.ToXmlString())));
                // The AES key is wrapped with the certificate's RSA public key using PKCS#1 v1.5
                // padding; without SetCertificate, mfCertificate is null and this line throws.
                var init = new InitRequest(jpkType, InitVersion, mfCertificate.GetRSAPublicKey().Encrypt(key, RSAEncryptionPadding.Pkcs1), authData);
                // Size and hash describe the uncompressed XML bytes, not the zip, so a document
                // must have been loaded first.
                var doc = init.CreateDocument(KodFormularza, KodSystemowy, WersjaSchemy, jpkName, jpkData.Length, SHA256.Create().ComputeHash(jpkData), iv);

                new ZipService().CompressZip(new MemoryStream(jpkData), jpkName, zip);
                // Rewinds after compressing so the part loop reads the zip from its start.
                zip.Position = 0;
                Directory.CreateDirectory(partDir);
                // The loop ends only when Position reaches Length, so each pass must consume bytes
                // from zip; n numbers the parts from 1.
                for (int n = 1; zip.Position < zip.Length; n++)
                {
                    // For jpkName "JPK_VAT.xml" the first part is "JPK_VAT.zip.001.aes"; three
                    // digits keep up to 999 parts in sorted order.
                    string partName = Path.GetFileNameWithoutExtension(jpkName) + ".zip." + n.ToString("000") + ".aes";
                    string partFile = Path.Combine(partDir, partName);
                    // A new encryptor per part restarts CBC from the same IV, so each part
                    // decrypts on its own and carries its own PKCS7 padding; disposing the
                    // CryptoStream writes that final block before the file is measured.
                    using (var fs = File.Create(partFile))
                    using (var cs = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        CopyStream.CopyToStream(zip, cs, PartSize);
                    // Length and MD5 come from the encrypted file as written, which is what gets
                    // uploaded.
                    using (var fs = File.OpenRead(partFile))
                        doc.FileSignatureList.Add(init.CreateFileSignature(partName, fs.Length, MD5.Create().ComputeHash(fs)));
                }
                init.DocumentList.Add(doc);
                JPKLogger.LogInfo("InitUpload prepared: " + jpkName + ", parts: " + doc.FileSignatureList.Count, 0);
                return init.ToXmlString();
            }
        }

        public bool SendJpk(string signedInit)
        {
            JPKLogger.LogInfo("sending InitUpload", 0);
            InitResponse init = cli.SendInitUploadRequest(signedInit);
            // On refusal nothing is uploaded, and Code, Description and RefId already hold the
            // service's answer.
            if (!result(init.Code, init.Message, init.Errors, init.ReferenceNumber))
            {
                JPKLogger.LogError("InitUpload refused: " + init.Raw, 0);
                return false;
            }
            var finish = new FinishRequest { ReferenceNumber = init.ReferenceNumber };
            // Parts are found in partDir by the names the service returns, so this needs GetInit
            // on this instance and no Close yet; blob names reach FinishUpload in the same order.
            foreach (var part in init.RequestToUploadFileList)
            {
                JPKLogger.LogInfo("uploading " + part.FileName, 0);
                cli.UploadFile(part.Url, part.HeaderList, init.TimeoutInSec, Path.Combine(partDir, part.FileName));
                finish.AzureBlobNameList.Add(part.BlobName);
            }
            JPKLogger.LogInfo("sending FinishUpload " + init.ReferenceNumber, 0);
            FinishResponse fin = cli.SendFinishUploadRequest(finish);
            // The InitUpload reference number stays in RefId even when FinishUpload fails.
            return result(fin.Code, fin.Message, fin.Errors, init.ReferenceNumber);
        }

        public bool SendJpkDA(string imie, string nazwisko, DateTime data_urodzenia, string nip, string email, decimal kwota, string fileName)
        {
            var req = new UploadJPKRequest { NIP = nip, ImiePierwsze = imie, Nazwisko = nazwisko, DataUrodzenia = data_urodzenia, Kwota = kwota, Email = email };
            // The whole file is read as text and sent with the authorization data, with no
            // splitting or encryption.
            UploadJPKResponse resp = cliDA.UploadJPK(req, File.ReadAllText(fileName));
            return result(resp.Code, resp.Message, resp.Errors, resp.ReferenceNumber);
        }

        public string SendJpkWithDA(string imie, string nazwisko, string data_urodzenia, string pesel, string email, string kwota, string fileName)
        {
            // Code, Description and RefId are left untouched; the result is only the returned
            // string.
            return WebClient.SendFile(imie, nazwisko, data_urodzenia, pesel, email, kwota, fileName);
        }

        public void Close()
        {
            // Does nothing if GetInit never created the folder; otherwise removes it with all
            // parts.
            if (Directory.Exists(partDir))
                Directory.Delete(partDir, true);
        }

        #endregion

        private void load(byte[] data, string name, Encoding enc)
        {
            var xml = new XmlDocument();
            using (var sr = new StreamReader(new MemoryStream(data), enc))
                xml.Load(sr);
            // Matches KodFormularza in any namespace and takes the first; if there is none, kod is
            // null, the next line throws, and the previously loaded document stays in place.
            var kod = xml.GetElementsByTagName("KodFormularza", "*").OfType<XmlElement>().FirstOrDefault();
            KodFormularza = kod.InnerText;
            // GetAttribute yields an empty string when the attribute is missing.
            KodSystemowy = kod.GetAttribute("kodSystemowy");
            WersjaSchemy = kod.GetAttribute("wersjaSchemy");
            jpkData = data;
            jpkName = name ?? KodFormularza + ".xml";
        }

        private static byte[] encrypt(Aes aes, byte[] data)
        {
            using (var enc = aes.CreateEncryptor())
                return enc.TransformFinalBlock(data, 0, data.Length);
        }

        private bool result(int code, string message, string[] errors, string refId)
        {
            Code = code;
            Description = Describe(message, errors);
            RefId = refId ?? "";
            // Only code 0 counts as success; a null reference number is stored as an empty string.
            return code == 0;
        }

        /// <summary>Komunikat usługi i lista jej błędów, wiersz po wierszu.</summary>
        internal static string Describe(string message, string[] errors)
        {
            // The message comes first, then the errors, with null or empty entries dropped:
            // "Error" with ["A", "", "B"] gives "Error\nA\nB", and null errors count as none.
            return string.Join("\n", new[] { message }.Concat(errors ?? new string[0]).Where(s => !string.IsNullOrEmpty(s)));
        }
    }
}
