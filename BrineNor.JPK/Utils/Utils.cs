/*
 * Provides three independent helpers: a static trace logger that appends the process working set
 * to each message and flushes after every event, a bounded stream copy, and a class that writes
 * authorization data as a UTF-8 XML string through XWriter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using BrineNor.Utils;

namespace BrineNor.JPK.Utils
{
	class JPKLogger
	{
		static private string sourceName;
		static private TraceSource tr;
		/// <summary>
		/// Creates the single shared "JPKLib" source at Verbose level, so LogInfo's verbose events
		/// pass the source's own filter.
		/// </summary>
		static JPKLogger()
		{
			sourceName = "JPKLib";
			tr = new TraceSource(sourceName, SourceLevels.Verbose);
		}
		static public void LogInfo(string message, int id = 0)
		{
			tr.TraceEvent(TraceEventType.Verbose, id, string.Format("{0}\n    WorkingSet: {1}", message, System.Diagnostics.Process.GetCurrentProcess().WorkingSet64));
			tr.Flush();
		}
		static public void LogWarning(string message, int id = 0)
		{
			tr.TraceEvent(TraceEventType.Warning, id, string.Format("{0}\n    WorkingSet: {1}", message, System.Diagnostics.Process.GetCurrentProcess().WorkingSet64));
			tr.Flush();
		}
		static public void LogError(string message, int id = 0)
		{
			tr.TraceEvent(TraceEventType.Error, id, string.Format("{0}\n    WorkingSet: {1}", message, System.Diagnostics.Process.GetCurrentProcess().WorkingSet64));
			tr.Flush();
		}

	}
	class CopyStream
	{
		public static int CopyToStream(Stream src, Stream dst, int length)
		{
			const int bufferSize = 8*1024;
			byte[] buffer = new byte[bufferSize];
			int read = 0;
			while (true)
			{
				// Each read asks for at most 8 KB and never more than what remains of length. For
				// example, length 20000 reads 8192, 8192, 3616, then a zero-byte request whose
				// zero result ends the loop. A source that ends early also returns zero, so the
				// result can be below length.
				int count = length - read > bufferSize ? bufferSize : (length - read);
				int bytesRead = src.Read(buffer, 0, count);
				if (bytesRead == 0) break;
				dst.Write(buffer, 0, bytesRead);
				read += bytesRead;
			}
			return read;
		}
	}


	internal class DaneAutoryzujace
	{
		public String NIP { get; set; }
		public String PESEL { get; set; }
		public string ImiePierwsze { get; set; }
		public string Nazwisko { get; set; }
		public DateTime DataUrodzenia { get; set; }
		public decimal Kwota { get; set; }
		public string ToXmlString()
		{
			var ns = "http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/";
			using (MemoryStream ms = new MemoryStream())
			{
				var dx = new XWriter();
				dx.OmitPI = true;
				dx.Encoding = "UTF-8";
				dx.CreateDocument(ms, "DaneAutoryzujace", ns);
				// At most one identifier is written: NIP when non-empty, otherwise PESEL when
				// non-empty, otherwise neither.
				if (!string.IsNullOrEmpty(NIP)) dx.AddTextElement("NIP", NIP);
				else if (!string.IsNullOrEmpty(PESEL)) dx.AddTextElement("PESEL", PESEL);
				dx.AddTextElement("ImiePierwsze", ImiePierwsze);
				dx.AddTextElement("Nazwisko", Nazwisko);
				dx.AddTextElement("DataUrodzenia", DataUrodzenia.ToString("yyyy-MM-dd"));
				dx.AddTextElement("Kwota", Kwota);
				dx.CloseDocument();
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

	}
}
