using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace BrineNor.Utils
{
    /// <summary>
    /// Prosty zapis dokumentu XML do strumienia, element po elemencie.
    /// Nazwa "p:Nazwa" trafia do przestrzeni nazw zadeklarowanej dla prefiksu p,
    /// nazwa bez prefiksu do przestrzeni nazw korzenia.
    /// </summary>
    public class XWriter
    {
        private XmlWriter writer = null;
        private string rootNamespace = "";
        private readonly Dictionary<string, string> prefixes = new Dictionary<string, string>();

        /// <summary>
        /// Pominięcie deklaracji XML (&lt;?xml ...?&gt;).
        /// </summary>
        public bool OmitPI { get; set; }

        /// <summary>
        /// Nazwa kodowania dokumentu, np. "Windows-1250", "utf-8".
        /// </summary>
        public string Encoding { get; set; } = "utf-8";

        /// <summary>
        /// Rozpoczęcie dokumentu: element główny w podanej przestrzeni nazw.
        /// </summary>
        public void CreateDocument(Stream stream, string rootName, string ns)
        {
            Encoding enc = System.Text.Encoding.GetEncoding(this.Encoding);
            if (enc is UTF8Encoding) enc = new UTF8Encoding(false);
            writer = XmlWriter.Create(stream, new XmlWriterSettings
            {
                Encoding = enc,
                OmitXmlDeclaration = this.OmitPI,
                CloseOutput = false
            });
            rootNamespace = ns ?? "";
            prefixes.Clear();
            writer.WriteStartDocument();
            writer.WriteStartElement(rootName, rootNamespace);
        }

        /// <summary>
        /// Deklaracja prefiksu przestrzeni nazw w bieżącym elemencie.
        /// </summary>
        public void AddXmlnsAttribute(string prefix, string ns)
        {
            prefixes[prefix] = ns;
            writer.WriteAttributeString("xmlns", prefix, "http://www.w3.org/2000/xmlns/", ns);
        }

        public void AddElement(string name)
        {
            int i = name.IndexOf(':');
            if (i < 0)
                writer.WriteStartElement(name, rootNamespace);
            else
                writer.WriteStartElement(name.Substring(0, i), name.Substring(i + 1), prefixes[name.Substring(0, i)]);
        }

        public void AddAttribute(string name, string value)
        {
            writer.WriteAttributeString(name, value);
        }

        public void AddText(string text)
        {
            writer.WriteString(text);
        }

        public void AddTextElement(string name, string value)
        {
            AddElement(name);
            AddText(value);
            CloseElement();
        }

        public void AddTextElement(string name, int value)
        {
            AddTextElement(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public void AddTextElement(string name, decimal value)
        {
            AddTextElement(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public void CloseElement()
        {
            writer.WriteEndElement();
        }

        /// <summary>
        /// Zamknięcie wszystkich otwartych elementów i zapis do strumienia.
        /// </summary>
        public void CloseDocument()
        {
            writer.WriteEndDocument();
            writer.Flush();
            writer.Dispose();
            writer = null;
        }
    }
}
