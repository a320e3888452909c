/*
 * Gathers the fields of an upload-initialization request and writes them as a Windows-1250 XML
 * document in one fixed namespace. The constructors take raw key bytes and store them as Base64.
 * The factory methods build documents and file-part signatures with their hashes and IV
 * Base64-encoded, but the caller must add them to DocumentList and FileSignatureList itself.
 * ToXmlString then walks every document and its parts in list order, wrapping the stored values in
 * fixed algorithm attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrineNor.Utils;

namespace BrineNor.JPK.Contracts
{
  internal class InitRequest
  {
    public string DocumentType { get; set; }
    public string Version { get; set; }
    public string EncryptionKey { get; set; }
    public List<Document> DocumentList { get; } = new List<Document>();
    public string AuthData { get; set; }

    /// <summary>
    /// HashValue is written with a SHA-256 label and part hashes with an MD5 label, so the bytes
    /// passed in must come from those algorithms.
    /// </summary>
    public class Document
    {
      public string FormCode { get; set; }
      public string systemCode { get; set; }
      public string schemaVersion { get; set; }
      public string FileName { get; set; }
      public long ContentLength { get; set; }
      public string HashValue { get; set; }

      public string IV { get; set; }

      public List<FileSignature> FileSignatureList { get; } = new List<FileSignature>();

      public class FileSignature
      {
        public int OrdinalNumber { get; set; }
        public string FileName { get; set; }
        public long ContentLength { get; set; }
        public string HashValue { get; set; }
      }
    }

    public InitRequest() { }
    /// <summary>
    /// Both constructors Base64-encode encryptionKey, and a null key throws ArgumentNullException
    /// from Convert.ToBase64String.
    /// </summary>
    public InitRequest(string docType, string version, byte[] encryptionKey)
    {
      DocumentType = docType;
      Version = version;
      EncryptionKey = Convert.ToBase64String(encryptionKey);
    }

    public InitRequest(string docType, string version, byte[] encryptionKey, string authData)
    {
      DocumentType = docType;
      Version = version;
      EncryptionKey = Convert.ToBase64String(encryptionKey);
      AuthData = authData;
    }

    /// <summary>
    /// Sets only the form code fields, so FileName, HashValue and IV are still null when the XML is
    /// written unless the caller sets them first.
    /// </summary>
    public Document CreateDocument(
      string formCode, string systemCode, string schemaVersion)
    {
      return new Document()
      {
        FormCode = formCode,
        systemCode = systemCode,
        schemaVersion = schemaVersion
      };
    }

    /// <summary>
    /// Returns the Document without adding it to DocumentList. The XML declares 16 bytes for the
    /// IV, so iv is expected to be 16 bytes long.
    /// </summary>
    public Document CreateDocument(
      string formCode, string systemCode, string schemaVersion, string fileName, long fileSize, byte[] fileHash, byte[] iv)
    {
      return new Document()
      {
        FormCode = formCode,
        systemCode = systemCode,
        schemaVersion = schemaVersion,
        FileName = fileName,
        ContentLength = fileSize,
        HashValue = Convert.ToBase64String(fileHash),
        IV = Convert.ToBase64String(iv)
      };
    }

    /// <summary>
    /// OrdinalNumber is not set here, because ToXmlString numbers the parts by their list position
    /// instead.
    /// </summary>
    public Document.FileSignature CreateFileSignature(string partName, long partSize, byte[] partHash)
    {
      return new Document.FileSignature()
      {
        FileName = partName,
        ContentLength = partSize,
        HashValue = Convert.ToBase64String(partHash)
      };
    }

    /// <summary>
    /// Each AddElement is paired with a later CloseElement. The nesting is InitUpload, then
    /// DocumentList, then one Document per entry holding FormCode, FileName, ContentLength,
    /// HashValue and FileSignatureList.
    /// </summary>
    public string ToXmlString()
    {
      var ns = "http://e-dokumenty.mf.gov.pl";
      var res = "";
      using (MemoryStream ms = new MemoryStream())
      {
        XWriter xml = new XWriter();
        xml.OmitPI = true;
        // The output bytes are Windows-1250, and the result string is decoded with the same
        // encoding at the end.
        xml.Encoding = "Windows-1250";
        xml.CreateDocument(ms, "InitUpload", ns);
        xml.AddTextElement("DocumentType", DocumentType);
        xml.AddTextElement("Version", Version);
        xml.AddElement("EncryptionKey");
        xml.AddAttribute("algorithm", "RSA");
        xml.AddAttribute("encoding", "Base64");
        xml.AddAttribute("mode", "ECB");
        xml.AddAttribute("padding", "PKCS#1");
        xml.AddText(EncryptionKey);
        xml.CloseElement();
        xml.AddElement("DocumentList");
        foreach (var d in DocumentList)
        {
          xml.AddElement("Document");
          xml.AddElement("FormCode");
          xml.AddAttribute("systemCode", d.systemCode);
          xml.AddAttribute("schemaVersion", d.schemaVersion);
          xml.AddText(d.FormCode);
          xml.CloseElement();
          xml.AddTextElement("FileName", d.FileName);
          xml.AddTextElement("ContentLength", d.ContentLength);
          xml.AddElement("HashValue");
          xml.AddAttribute("algorithm", "SHA-256");
          xml.AddAttribute("encoding", "Base64");
          xml.AddText(d.HashValue);
          xml.CloseElement();
          xml.AddElement("FileSignatureList");
          // filesNumber is the count of parts, so it matches the number of FileSignature elements
          // written below.
          xml.AddAttribute("filesNumber", d.FileSignatureList.Count.ToString());
          // Packaging and Encryption hold only fixed attribute values plus the document's IV; the
          // two closes that follow end SplitZip and then Packaging.
          xml.AddElement("Packaging");
          xml.AddElement("SplitZip");
          xml.AddAttribute("mode", "zip");
          xml.AddAttribute("type", "split");
          xml.CloseElement();
          xml.CloseElement();
          xml.AddElement("Encryption");
          xml.AddElement("AES");
          xml.AddAttribute("padding", "PKCS#7");
          xml.AddAttribute("mode", "CBC");
          xml.AddAttribute("size", "256");
          xml.AddAttribute("block", "16");
          xml.AddElement("IV");
          xml.AddAttribute("encoding", "Base64");
          xml.AddAttribute("bytes", "16");
          xml.AddText(d.IV);
          xml.CloseElement();
          xml.CloseElement();
          xml.CloseElement();
          // Parts are numbered by list order starting at 1, so three parts get OrdinalNumber 1, 2
          // and 3 whatever their stored OrdinalNumber values are.
          int n = 1;
          foreach (var part in d.FileSignatureList)
          {
            xml.AddElement("FileSignature");
            xml.AddTextElement("OrdinalNumber", n++);
            xml.AddTextElement("FileName", part.FileName);
            xml.AddTextElement("ContentLength", part.ContentLength);
            xml.AddElement("HashValue");
            xml.AddAttribute("encoding", "Base64");
            xml.AddAttribute("algorithm", "MD5");
            xml.AddText(part.HashValue);
            xml.CloseElement();
            xml.CloseElement();
          }
          xml.CloseElement();
          xml.CloseElement();
        }
        // Closes DocumentList; AuthData, when it is non-empty, follows directly inside InitUpload.
        xml.CloseElement();
        if (!string.IsNullOrEmpty(AuthData))
          xml.AddTextElement("AuthData", AuthData);
        xml.CloseDocument();
        // Decodes the whole buffer as Windows-1250, the encoding it was written with, so non-ASCII
        // text comes back as the same characters.
        res = Encoding.GetEncoding(xml.Encoding).GetString(ms.ToArray());
      }

      return res;
    }
  }
}
