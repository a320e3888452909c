/*
 * Wraps a DotNetZip ZipFile for COM callers, keeping one current archive in the zip field that the
 * add, delete, list, extract and save calls act on. The archive starts empty in the constructor,
 * or is replaced by reading from base64 or a file, and entry names are written and read with code
 * page 852. Size and base64 export save the whole archive to a temp file created in the
 * constructor and read it back, and Dispose deletes that file. ZipFiles and UnzipFiles are
 * one-shot calls that replace the current archive and dispose it when finished.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace BrineNor.Utils
{
	/// <summary>
	/// Late-bound COM callers dispatch by each DispId number, so changing one breaks those callers
	/// even if the method name stays.
	/// </summary>
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
	[Guid("A2E2C2E0-543C-4449-8CCD-0C68FE7AAB45")]
	public interface IZip
	{
		[DispId(1)]
		void ReadFromBase64(String zipBase64);
		[DispId(2)]
		void ReadFromFile(String zipFile);
		[DispId(3)]
		void SaveToFile(String zipFile);
		[DispId(4)]
		void CloseZip();
		[DispId(5)]
		int GetZipSize();
		[DispId(6)]
		int GetFileCount();
		[DispId(7)]
		String[] GetFileList();
		[DispId(8)]
		String ToBase64();
		[DispId(9)]
		void AddFile(String fileName);
		[DispId(10)]
		void SaveFile(String fileName, String folderName);
		[DispId(11)]
		void OpenFile(String fileName);
		[DispId(12)]
		void DeleteFile(String fileName);
		[DispId(13)]
		void AddFileAsBase64(String fileName, String content);
		[DispId(15)]
		void ZipFiles(String zipFile, String files);
		[DispId(14)]
		void UnzipFiles(String zipFile, String folder);
	}

	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("2DAFE05B-F479-478E-9E60-80C4E8D707D3")]
	[ProgId("BrineNor.Utils.Zip")]
	public class Zip
		: IZip, IDisposable
	{
		#region fields
		/// <summary>
		/// Holds the current archive, and is null after CloseZip until a read call or ZipFiles
		/// assigns it again.
		/// </summary>
		private ZipFile zip;
		/// <summary>
		/// Created empty by GetTempFileName, then overwritten by each GetZipSize or ToBase64 call.
		/// </summary>
		private String tmpFile;
		#endregion
		public Zip()
		{
			createZip();
			tmpFile = Path.GetTempFileName();
		}
		void createZip()
		{
			zip = new ZipFile();
			zip.AlternateEncoding = Encoding.GetEncoding(852); //Europa Środkowa (DOS)
			// Names are always stored in code page 852 rather than the zip default, matching the
			// encoding the read methods use.
			zip.AlternateEncodingUsage = ZipOption.Always;
		}
		public void ReadFromBase64(String zipBase64)
		{
			var st = new MemoryStream(Convert.FromBase64String(zipBase64));
			var opts = new ReadOptions();
			opts.Encoding = Encoding.GetEncoding(852); //Europa Środkowa (DOS)
			zip = ZipFile.Read(st, opts);
		}
		public void ReadFromFile(String zipFile)
		{
			CloseZip(); // the archive read before keeps its file open until disposed
			var opts = new ReadOptions();
			opts.Encoding = Encoding.GetEncoding(852); //Europa Środkowa (DOS)
			zip = ZipFile.Read(zipFile, opts);
		}
		public void SaveToFile(String zipFile)
		{
			zip.Save(zipFile);
		}
		public void CloseZip()
		{
			if (zip != null)
			{
				zip.Dispose();
				zip = null;
			}
		}
		public int GetZipSize()
		{
			// The size of an unsaved archive is only known by writing it out in full.
			zip.Save(tmpFile);
			FileInfo fi = new FileInfo(tmpFile);
			return (int)fi.Length;
		}
		public int GetFileCount()
		{
			return zip.Count;
		}
		public String[] GetFileList()
		{
			var l = new List<string>();
			for (int i=0;i<zip.Count;i++)
			{
				l.Add(zip[i].FileName); 
			}
			return l.ToArray();
		}
		public String ToBase64()
		{
			zip.Save(tmpFile);
			return Convert.ToBase64String(File.ReadAllBytes(tmpFile));
		}
		public void AddFile(String fileName)
		{
			zip.AddFile(fileName, ""); //folder "" - w glownym katalogu archiwum
		}
		public void AddFileAsBase64(String fileName, String content)
		{
			zip.AddEntry(fileName, Convert.FromBase64String(content));
		}
		public void SaveFile(String fileName, String folderName)
		{
			var oFile = zip[fileName];  // file name as stored in the archive
			checkEntryInsideFolder(oFile, folderName);
			oFile.Extract(folderName);
		}

		/// <summary>
		/// Example: folder "out" resolves to C:\w\out\, and entry "..\x.txt" resolves to
		/// C:\w\x.txt, which does not start with that base, so the method throws. Adding the
		/// trailing separator keeps "out2" from passing as inside "out", and an empty or null
		/// folder means the current directory.
		/// </summary>
		private static void checkEntryInsideFolder(ZipEntry entry, String folder)
		{
			var baseDir = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				baseDir += Path.DirectorySeparatorChar;
			var target = Path.GetFullPath(Path.Combine(baseDir, entry.FileName));
			if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
				throw new IOException("Entry '" + entry.FileName + "' would be extracted outside the folder '" + folder + "'.");
		}

		public void OpenFile(String fileName)
		{
			var oFile = zip[fileName];  // file name as stored in the archive
			var path = "skąd?";
			oFile.Extract(path);
		}
		public void DeleteFile(String fileName)
		{
			zip.RemoveEntry(fileName);
		}

		public void ZipFiles(String zipFile, String files)
		{
			createZip();
			// Example: "C:\d\*.txt" splits into directory C:\d and pattern *.txt, and only that
			// directory is searched, not its subfolders.
			var matchingFiles = System.IO.Directory.GetFiles(Path.GetDirectoryName(files), Path.GetFileName(files));
			zip.AddFiles(matchingFiles, ""); //folder "" - w glownym katalogu archiwum
			zip.Save(zipFile);
			zip.Dispose();
		}

		public void UnzipFiles(string zipFile, String folder)
		{
			ReadFromFile(zipFile);
			try
			{
				// Every entry is checked before ExtractAll, so nothing is written if any single
				// entry would escape the folder.
				foreach (var entry in zip.Entries)
				{
					checkEntryInsideFolder(entry, folder);
				}
				zip.ExtractAll(folder);
			}
			finally
			{
				// Runs even when the check throws, releasing the file handle that ReadFromFile
				// opened.
				zip.Dispose();
			}
		}
		#region IDisposable
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		private bool disposed = false;
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// The zip object is only touched on an explicit Dispose, since during finalization
				// it may already have been finalized.
				if (disposing) CloseZip();
				try {
					// A failed delete is ignored so that Dispose and the finalizer never throw.
					File.Delete(tmpFile);
				} catch { }
				disposed = true;
			}
		}
		~Zip() 
		{
			Dispose(false);
		}
		#endregion
	}
}
