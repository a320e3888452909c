/*
 * Adds identifying data to XML documents and collects XML digital signatures from signed
 * documents. SignDaneAutoryzujace has two paths. The SignDaAsXml and SignDaAsVap methods copy the
 * input element into a new document and append a data block to its root. The SignDaAs*Base64
 * methods turn the element into UTF-8 bytes, optionally deflate or zip them, Base64-encode the
 * result and pass the text to signDaneAutoryzujace, which builds a separate PodpisDaneAutoryzujace
 * document holding the fields, an MD5 hex digest of that text and the text itself. Signer keeps
 * one loaded document and the ds:Signature elements found in it; LoadSignedDocument must run
 * before SelectSignature.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

namespace BrineNor.eDek.Signing
{
    /// <summary>
    /// Static helpers only. Every public method returns the root of a newly created XmlDocument and
    /// never alters the element it was given.
    /// </summary>
    class SignDaneAutoryzujace
    {
        /// <summary>
        /// Returns the root of a copy of xdoc with an unqualified DaneAutoryzujace block appended
        /// as its last child. Unlike _v2, its elements have no namespace, NIP is always written,
        /// and PESEL is added after DataUrodzenia only when pesel is not an empty string.
        /// </summary>
        public static XmlElement SignDaAsXml_v1(XmlElement xdoc,
                                                string nip,
                                                string imie,
                                                string nazwisko,
                                                string dataur,
                                                string pesel,
                                                string kwota)
        {
            XmlDocument xsig = new XmlDocument();

            // Must be set before LoadXml: whitespace text nodes are kept only if the flag is on
            // while parsing, so the copy keeps the whitespace between the source's elements.
            xsig.PreserveWhitespace = true;
            // Reparsing OuterXml gives an independent document, so appending to it leaves the
            // caller's tree unchanged. An element's OuterXml carries no XML declaration, so the
            // copy has none either.
            xsig.LoadXml(xdoc.OuterXml);

            addDaneAutoryzujace_v1(ref xsig, nip, imie, nazwisko, dataur, pesel, kwota);

            return xsig.DocumentElement;
        }
        /// <summary>
        /// Same copy-and-append as SignDaAsXml_v1, but addDaneAutoryzujace_v2 builds the block in
        /// the Podpis namespace, and PESEL takes the place of NIP when pesel is non-empty.
        /// </summary>
        public static XmlElement SignDaAsXml_v2(XmlElement xdoc,
                                                string nip,
                                                string imie,
                                                string nazwisko,
                                                string dataur,
                                                string pesel,
                                                string kwota)
        {
            XmlDocument xsig = new XmlDocument();

            xsig.PreserveWhitespace = true;
            xsig.LoadXml(xdoc.OuterXml);

            addDaneAutoryzujace_v2(ref xsig, nip, imie, nazwisko, dataur, pesel, kwota);

            return xsig.DocumentElement;
        }

        /// <summary>
        /// Same copy-and-append, with a DaneAutoryzujaceVAP block holding numer, podstawa and
        /// podatek in that order.
        /// </summary>
        public static XmlElement SignDaAsVap_v1(XmlElement xdoc,
                                                string numer,
                                                string podstawa,
                                                string podatek)
        {
            XmlDocument xsig = new XmlDocument();

            xsig.PreserveWhitespace = true;
            xsig.LoadXml(xdoc.OuterXml);

            addDaneAutoryzujaceVap_v1(ref xsig, numer, podstawa, podatek);

            return xsig.DocumentElement;
        }

        /// <summary>
        /// The input is not extended here but embedded as text: its UTF-8 bytes are Base64-encoded
        /// and wrapped by signDaneAutoryzujace in a new document.
        /// </summary>
        public static XmlElement SignDaAsBase64(XmlElement xdoc,
                                                string nip,
                                                string imie,
                                                string nazwisko,
                                                string dataur,
                                                string pesel,
                                                string kwota)
        {
            // InsertLineBreaks splits the Base64 text into 76-character lines separated by CRLF.
            // Those breaks become part of the Dokument text and of the bytes that are hashed, so
            // changing this option changes SkrotDokumentu.
            string pzd = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xdoc.OuterXml), Base64FormattingOptions.InsertLineBreaks);

            return signDaneAutoryzujace(pzd, nip, imie, nazwisko, dataur, pesel, kwota);
        }

        /// <summary>
        /// Raw DEFLATE variant: the bytes go through compressAsDeflate before Base64, so a reader
        /// must inflate the decoded Dokument without expecting a zlib header.
        /// </summary>
        public static XmlElement SignDaAsDefBase64(XmlElement xdoc,
                                                string nip,
                                                string imie,
                                                string nazwisko,
                                                string dataur,
                                                string pesel,
                                                string kwota)
        {
            byte[] dok = compressAsDeflate(System.Text.Encoding.UTF8.GetBytes(xdoc.OuterXml));
            string pzd = Convert.ToBase64String(dok, Base64FormattingOptions.InsertLineBreaks);

            return signDaneAutoryzujace(pzd, nip, imie, nazwisko, dataur, pesel, kwota);
        }

        /// <summary>
        /// ZIP variant: the Base64 text decodes to a whole ZIP archive with one entry named
        /// data.xml.
        /// </summary>
        public static XmlElement SignDaAsZipBase64(XmlElement xdoc,
                                                string nip,
                                                string imie,
                                                string nazwisko,
                                                string dataur,
                                                string pesel,
                                                string kwota)
        {
            byte[] dok = compressAsZip(System.Text.Encoding.UTF8.GetBytes(xdoc.OuterXml));
            string pzd = Convert.ToBase64String(dok, Base64FormattingOptions.InsertLineBreaks);

            return signDaneAutoryzujace(pzd, nip, imie, nazwisko, dataur, pesel, kwota);
        }

        /// <summary>
        /// Builds a standalone PodpisDaneAutoryzujace document in the Podpis namespace from the
        /// Base64 text dok and the personal fields, and returns its root. The child order is fixed:
        /// PESEL or NIP, Nazwisko, ImiePierwsze, DataUrodzenia, Kwota, FunkcjaSkrotu,
        /// SkrotDokumentu, Dokument. Nazwisko comes before ImiePierwsze here, the reverse of
        /// addDaneAutoryzujace_v2. The returned element belongs to a local XmlDocument, so another
        /// document must ImportNode it before appending.
        /// </summary>
        static XmlElement signDaneAutoryzujace(string dok,
                                               string nip,
                                               string imie,
                                               string nazwisko,
                                               string dataur,
                                               string pesel,
                                               string kwota)
        {
            // This value is written into FunkcjaSkrotu and names the algorithm used just below, so
            // the two must change together.
            string hashm = "MD5";
            string hashd = "";

            // The digest covers the ASCII bytes of the Base64 text itself, CRLFs included, and not
            // the decoded document. Base64 output is pure ASCII, so this encoding loses nothing.
            using (MD5 md5Hash = MD5.Create())
            {
                // Convert the input string to a byte array and compute the hash. 
                byte[] data = md5Hash.ComputeHash(Encoding.ASCII.GetBytes(dok));

                // Create a new Stringbuilder to collect the bytes 
                // and create a string.
                StringBuilder sBuilder = new StringBuilder();

                // Loop through each byte of the hashed data  
                // and format each one as a hexadecimal string. 
                for (int i = 0; i < data.Length; i++)
                {
                    // X2 gives two upper-case hex digits per byte, zero-padded: byte 10 becomes
                    // 0A. The 16-byte MD5 result therefore yields a 32-character string.
                    sBuilder.Append(data[i].ToString("X2"));
                }

                hashd = sBuilder.ToString();
            }

            string ns = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/";

            XmlDocument xsig = new XmlDocument();
            // The root and every child are created with the same ns, so the children share the
            // root's default namespace and serialise without their own xmlns.
            xsig.AppendChild(xsig.CreateElement("PodpisDaneAutoryzujace", ns));

            XmlElement peselElement = xsig.CreateElement("PESEL", ns);
            XmlElement nipElement = xsig.CreateElement("NIP", ns);
            XmlElement nameElement = xsig.CreateElement("ImiePierwsze", ns);
            XmlElement surnameElement = xsig.CreateElement("Nazwisko", ns);
            XmlElement borndateElement = xsig.CreateElement("DataUrodzenia", ns);
            XmlElement amountElement = xsig.CreateElement("Kwota", ns);
            XmlElement hashmElement = xsig.CreateElement("FunkcjaSkrotu", ns);
            XmlElement hashdElement = xsig.CreateElement("SkrotDokumentu", ns);
            XmlElement docElement = xsig.CreateElement("Dokument", ns);

            peselElement.InnerText = pesel;
            nipElement.InnerText = nip;
            nameElement.InnerText = imie;
            surnameElement.InnerText = nazwisko;
            borndateElement.InnerText = dataur;
            amountElement.InnerText = kwota;
            hashmElement.InnerText = hashm;
            hashdElement.InnerText = hashd;
            docElement.InnerText = dok;

            // XSD: jeżeli występuje pesel to jest to wymieniane przed imieniem i nazwiskiem
            if (pesel != "")
                xsig.DocumentElement.AppendChild(peselElement);
            else
                xsig.DocumentElement.AppendChild(nipElement);

            xsig.DocumentElement.AppendChild(surnameElement);
            xsig.DocumentElement.AppendChild(nameElement);
            xsig.DocumentElement.AppendChild(borndateElement);
            xsig.DocumentElement.AppendChild(amountElement);
            xsig.DocumentElement.AppendChild(hashmElement);
            xsig.DocumentElement.AppendChild(hashdElement);
            xsig.DocumentElement.AppendChild(docElement);
            
            return xsig.DocumentElement;
        }
        /// <summary>
        /// Overload for the numer/podstawa/podatek data. It uses the same MD5-over-Base64 digest
        /// and the same root. NumerIdentyfikacyjny, PodstawaObliczeniaPodatku and KwotaPodatku
        /// replace the personal fields and are followed by FunkcjaSkrotu, SkrotDokumentu and
        /// Dokument.
        /// </summary>
        static XmlElement signDaneAutoryzujace(string dok,
                                                string numer,
                                                string podstawa,
                                                string podatek)
        {
            string hashm = "MD5";
            string hashd = "";

            // These digest steps are identical to the overload above; change both together so both
            // wrappers hash the same way.
            using (MD5 md5Hash = MD5.Create())
            {
                // Convert the input string to a byte array and compute the hash. 
                byte[] data = md5Hash.ComputeHash(Encoding.ASCII.GetBytes(dok));

                // Create a new Stringbuilder to collect the bytes 
                // and create a string.
                StringBuilder sBuilder = new StringBuilder();

                // Loop through each byte of the hashed data  
                // and format each one as a hexadecimal string. 
                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("X2"));
                }

                hashd = sBuilder.ToString();
            }

            string ns = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/";

            XmlDocument xsig = new XmlDocument();
            xsig.AppendChild(xsig.CreateElement("PodpisDaneAutoryzujace", ns));

            XmlElement numerElement = xsig.CreateElement("NumerIdentyfikacyjny", ns);
            XmlElement podstElement = xsig.CreateElement("PodstawaObliczeniaPodatku", ns);
            XmlElement podatElement = xsig.CreateElement("KwotaPodatku", ns);
            XmlElement hashmElement = xsig.CreateElement("FunkcjaSkrotu", ns);
            XmlElement hashdElement = xsig.CreateElement("SkrotDokumentu", ns);
            XmlElement docElement = xsig.CreateElement("Dokument", ns);

            numerElement.InnerText = numer;
            podstElement.InnerText = podstawa;
            podatElement.InnerText = podatek;
            hashmElement.InnerText = hashm;
            hashdElement.InnerText = hashd;
            docElement.InnerText = dok;

            xsig.DocumentElement.AppendChild(numerElement);
            xsig.DocumentElement.AppendChild(podstElement);
            xsig.DocumentElement.AppendChild(podatElement);
            xsig.DocumentElement.AppendChild(hashmElement);
            xsig.DocumentElement.AppendChild(hashdElement);
            xsig.DocumentElement.AppendChild(docElement);
            
            return xsig.DocumentElement;
        }

        /// <summary>
        /// Returns the bytes of a complete in-memory ZIP archive that holds data under the entry
        /// name data.xml.
        /// </summary>
        static byte[] compressAsZip(byte[] data)
        {
            var compressedStream = new MemoryStream();

            // leaveOpen is true so the MemoryStream survives disposal of the archive. The archive
            // writes its central directory only when disposed, so ToArray must come after this
            // block to get a complete archive.
            using (var archive = new ZipArchive(compressedStream, ZipArchiveMode.Create, true))
            {
                var zipEntry = archive.CreateEntry("data.xml");
                
                // In Create mode the entry stream must be disposed, finishing the entry, before
                // the archive itself is disposed.
                using (var stream = zipEntry.Open())
                {
                    stream.Write(data, 0, data.Length);
                }
            }

            return compressedStream.ToArray();
        }

        /// <summary>
        /// Returns raw DEFLATE-compressed data with no zlib or gzip header around it.
        /// </summary>
        static byte[] compressAsDeflate(byte[] data)
        {
            var compressedStream = new MemoryStream();
            var deflateStream = new DeflateStream(compressedStream, CompressionMode.Compress, true);
            
            deflateStream.Write(data, 0, data.Length);
            // Close flushes the final compressed block, so reading the MemoryStream before this
            // would give truncated output. Because leaveOpen is true, compressedStream stays
            // readable afterwards.
            deflateStream.Close();

            byte[] cdata = compressedStream.ToArray();

            compressedStream.Close();

            return cdata;
        }

        /// <summary>
        /// Changes xsig in place by appending DaneAutoryzujace to its root. xsig must already have
        /// a root element, since DocumentElement is used directly. The children follow the order
        /// NIP, ImiePierwsze, Nazwisko, DataUrodzenia, optional PESEL, Kwota.
        /// </summary>
        static void addDaneAutoryzujace_v1(ref XmlDocument xsig,
                                        string nip,
                                        string imie,
                                        string nazwisko,
                                        string dataur,
                                        string pesel,
                                        string kwota)
        {
            // CreateElement without a namespace puts these elements in no namespace. If the root
            // declares a default namespace, they serialise with xmlns="" to undo it.
            XmlElement daElement = xsig.CreateElement("DaneAutoryzujace");

            XmlElement nipElement = xsig.CreateElement("NIP");
            XmlElement nameElement = xsig.CreateElement("ImiePierwsze");
            XmlElement surnameElement = xsig.CreateElement("Nazwisko");
            XmlElement borndateElement = xsig.CreateElement("DataUrodzenia");
            XmlElement peselElement = xsig.CreateElement("PESEL");
            XmlElement amountElement = xsig.CreateElement("Kwota");

            nipElement.InnerText = nip;
            nameElement.InnerText = imie;
            surnameElement.InnerText = nazwisko;
            borndateElement.InnerText = dataur;
            peselElement.InnerText = pesel;
            amountElement.InnerText = kwota;

            daElement.AppendChild(nipElement);
            daElement.AppendChild(nameElement);
            daElement.AppendChild(surnameElement);
            daElement.AppendChild(borndateElement);

            // Only an exact empty string leaves PESEL out. For example, pesel "" gives NIP,
            // ImiePierwsze, Nazwisko, DataUrodzenia, Kwota; any other value adds PESEL before
            // Kwota.
            if (pesel != "")
                daElement.AppendChild(peselElement);

            daElement.AppendChild(amountElement);
            
            xsig.DocumentElement.AppendChild(daElement);
        }

        /// <summary>
        /// Namespaced variant: DaneAutoryzujace and its children are in the Podpis namespace. The
        /// first child is PESEL when pesel is non-empty and NIP otherwise, so exactly one
        /// identifier is written, followed by ImiePierwsze, Nazwisko, DataUrodzenia and Kwota.
        /// </summary>
        static void addDaneAutoryzujace_v2(ref XmlDocument xsig,
                                        string nip,
                                        string imie,
                                        string nazwisko,
                                        string dataur,
                                        string pesel,
                                        string kwota)
        {
            string ns = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/";

            XmlElement daElement = xsig.CreateElement("DaneAutoryzujace", ns);

            XmlElement peselElement = xsig.CreateElement("PESEL", ns);
            XmlElement nipElement = xsig.CreateElement("NIP", ns);
            XmlElement nameElement = xsig.CreateElement("ImiePierwsze", ns);
            XmlElement surnameElement = xsig.CreateElement("Nazwisko", ns);
            XmlElement borndateElement = xsig.CreateElement("DataUrodzenia", ns);
            XmlElement amountElement = xsig.CreateElement("Kwota", ns);

            peselElement.InnerText = pesel;
            nipElement.InnerText = nip;
            nameElement.InnerText = imie;
            surnameElement.InnerText = nazwisko;
            borndateElement.InnerText = dataur;
            amountElement.InnerText = kwota;

            // XSD: jeżeli występuje pesel to jest to wymieniane przed imieniem i nazwiskiem
            if (pesel != "")
                daElement.AppendChild(peselElement);
            else
                daElement.AppendChild(nipElement);

            daElement.AppendChild(nameElement);
            daElement.AppendChild(surnameElement);
            daElement.AppendChild(borndateElement);

            daElement.AppendChild(amountElement);

            xsig.DocumentElement.AppendChild(daElement);
        }

        /// <summary>
        /// Appends DaneAutoryzujaceVAP in the Podpis namespace to the root of xsig, with
        /// NumerIdentyfikacyjny, PodstawaObliczeniaPodatku and KwotaPodatku in that order.
        /// </summary>
        static void addDaneAutoryzujaceVap_v1(ref XmlDocument xsig,
                                        string numer,
                                        string podstawa,
                                        string podatek)
        {
            string ns = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/";

            XmlElement daElement = xsig.CreateElement("DaneAutoryzujaceVAP", ns);

            XmlElement numerElement = xsig.CreateElement("NumerIdentyfikacyjny", ns);
            XmlElement podstElement = xsig.CreateElement("PodstawaObliczeniaPodatku", ns);
            XmlElement podatElement = xsig.CreateElement("KwotaPodatku", ns);

            numerElement.InnerText = numer;
            podstElement.InnerText = podstawa;
            podatElement.InnerText = podatek;

            daElement.AppendChild(numerElement);
            daElement.AppendChild(podstElement);
            daElement.AppendChild(podatElement);

            xsig.DocumentElement.AppendChild(daElement);
        }
    }
    
    /// <summary>
    /// Holds one loaded document and the ds:Signature elements found in it; SelectSignature makes
    /// one of them the current signature.
    /// </summary>
    class Signer
    {
        // oryginalny dokument z podpisem. Nie modyfikowane
        XmlElement signedDocument;

        // oryginalny podpis. Nie modyfikowane
        XmlElement signatureElement;

        // lista wszystkich podpisow (Signature element)
        XmlNodeList signatureList;

        /// <summary>
        /// Loads from a file with PreserveWhitespace on, because XML signature digests cover
        /// whitespace text nodes; dropping them would stop a signed document from matching its
        /// digests. The XmlDocument overload keeps whatever setting its caller used.
        /// </summary>
        public void LoadSignedDocument(string filename)
        {
            XmlDocument xdoc = new XmlDocument();
            xdoc.PreserveWhitespace = true;
            xdoc.Load(filename);

            LoadSignedDocument(xdoc.DocumentElement);
        }
        public void LoadSignedDocument(XmlDocument xd)
        {
            LoadSignedDocument(xd.DocumentElement);
        }
        public void LoadSignedDocument(XmlElement xe)
        {
            InitSignature(xe);
        }
        /// <summary>
        /// Replaces earlier state: signedDocument and signatureList are set anew, while
        /// signatureElement keeps its previous selection until SelectSignature runs again.
        /// </summary>
        void InitSignature(XmlElement xdoc)
        {
            signedDocument = xdoc;

            // The XPath needs a prefix, because unprefixed names there match only elements in no
            // namespace; ds is bound to the XML-DSig namespace constant.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

            // A path starting with // is evaluated from the root of the owning document and not
            // from xdoc, so signatures anywhere in that document are found, in document order.
            signatureList = xdoc.SelectNodes("//ds:Signature", nsmgr);
        }

        public void LoadSignature(XmlElement xe)
        {
            throw new NotImplementedException();
        }
        public void LoadSignature(string filename)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Call this after a LoadSignedDocument overload; idx is zero-based and should lie between
        /// 0 and SignatureCount - 1.
        /// </summary>
        public void SelectSignature(int idx)
        {
            signatureElement = signatureList[idx] as XmlElement;
        }

        /// <summary>
        /// Reports 0 before any document is loaded, while signatureList is still null.
        /// </summary>
        public int SignatureCount
        {
            get
            {
                if (signatureList != null)
                    return signatureList.Count;

                return 0;
            }
        }
        public void ValidateSignature()
        {

        }
    }
}
