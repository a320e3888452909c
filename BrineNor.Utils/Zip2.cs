using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using BrineNor.Utils.Interfaces;

namespace BrineNor.Utils
{
    /// <summary>
    /// Klasa używana do obsługi plików ZIP
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ProgId("BrineNor.Utils.Zip2")]
    [System.Runtime.InteropServices.Guid("89C9C91E-2927-4B55-A4E0-F65F01B5F288")]
    public class Zip2 : IZip2, IDisposable
    {
        private Stream zipStream = null;
        private ZipArchive zip = null;
        
        private bool disposed = false;
        
        /// <summary>
        /// Tworzenie nowego archiwum ZIP
        /// </summary>
        /// <param name="zipFile">Nazwa archiwum ZIP.</param>
        public void CreateZip(string zipFile = "")
        {
            if (string.IsNullOrEmpty(zipFile))
            {
                zipStream = new MemoryStream();
                // The archive is opened with leaveOpen true, so disposing it only finishes the ZIP
                // data and leaves zipStream readable; GetZipContent and SaveZip depend on that to
                // read the bytes back afterwards.
                zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true);
            }
            else
            {
                zipStream = new FileStream(zipFile, FileMode.Create);
                zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true);
            }
        }
        
        /// <summary>
        /// Załadowanie zawartości archiwum ZIP
        /// </summary>
        /// <param name="zipContent">Zawartość ZIP</param>
        public void LoadZipContent(string zipContent)
        {
            zipStream = new MemoryStream();
            // Binary ZIP bytes travel as a string through Encoding.Default, the ANSI code page;
            // GetZipContent must use the same encoding or the round trip changes bytes.
            byte[] zipBytes = System.Text.Encoding.Default.GetBytes(zipContent);
            zipStream.Write(zipBytes, 0, zipBytes.Length);
            zipStream.Flush();
            // ZipArchive in Update mode reads from the current position, so the stream must be
            // rewound after writing.
            zipStream.Position = 0; // Reset to beginning after writing
            zip = new ZipArchive(zipStream, ZipArchiveMode.Update, true);
        }

        /// <summary>
        /// Otwieranie archiwum ZIP.
        /// </summary>
        /// <param name="zipFile">Nazwa archiwum ZIP.</param>
        /// <param name="mode">R - odczyt | W - zapis | Pusty - w zależności od atrybutów pliku</param>
        public void OpenZip(string zipFile, string mode = "")
        {
            // Normalizacja trybu: odrzucamy puste wartości, porównujemy case-insensitive
            mode = (mode ?? "").Trim().ToUpperInvariant();
            if (mode != "" && mode != "R" && mode != "W")
            {
                // Mode is normalised above, so "r" and " w " are accepted and null counts as
                // empty.
                throw new ArgumentException($"Nieprawidłowy tryb otwarcia ZIP: '{mode}'. Dozwolone: R, W.", nameof(mode));
            }

            bool isZipReadOnly;

            if (mode == "R")
            {
                isZipReadOnly = true;

            }
            else if (mode == "W")
            {
                isZipReadOnly = false;

                zipStream = new FileStream(zipFile, FileMode.Open, FileAccess.ReadWrite);
            }
            else
            {
                // With no mode given, the file's ReadOnly attribute picks the mode; a missing file
                // throws here.
                isZipReadOnly = (File.GetAttributes(zipFile) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

                if (!isZipReadOnly)
                {
                    try
                    {
                        zipStream = new FileStream(zipFile, FileMode.Open, FileAccess.ReadWrite);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // atrybut FileAttributes.ReadOnly nie w pełni określa możliwość modyfikacji pliku.
                        // np.: plik nie jest oznaczony jako „readonly”, ale ACL blokuje zapis → fallback do trybu Read.
                        isZipReadOnly = true;
                    }
                }
            }

            // open in read only mode
            if (isZipReadOnly)
            {
                // In mode R nothing was opened before this; in the fallback after
                // UnauthorizedAccessException no stream was assigned either, so this is the only
                // open in both cases.
                zipStream = new FileStream(zipFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                zip = new ZipArchive(zipStream, ZipArchiveMode.Read, true);
            }
            else
            {
                // open in write mode
                zip = new ZipArchive(zipStream, ZipArchiveMode.Update, true);
            }
        }

        /// <summary>
        /// Pobranie zawartości archiwum ZIP.
        /// </summary>
        /// <returns>Zawartość archiwum ZIP</returns>
        public string GetZipContent()
        {
            // get content
            string content = "";
            // Disposing the archive first is required: in Create and Update mode the central
            // directory is written only on dispose, so reading zipStream before this yields an
            // incomplete archive.
            zip.Dispose();
            zip = null;

            // Disposing the reader also closes zipStream, so the Close below runs on an already
            // closed stream.
            using (StreamReader sr = new StreamReader(zipStream, System.Text.Encoding.Default))
            {
                // The archive dispose leaves the position at the end of the written data; without
                // rewinding ReadToEnd returns an empty string.
                sr.BaseStream.Position = 0;
                content = sr.ReadToEnd();
            }
            
            zipStream.Close();
            zipStream = null;

            return content;
        }

        /// <summary>
        /// Zamknięcie archiwum ZIP.
        /// </summary>
        public void CloseZip()
        {
            // Calling this when no archive is open throws NullReferenceException, since both
            // fields are null.
            zip.Dispose();
            zip = null;

            zipStream.Close();
            zipStream = null;
        }
        
        /// <summary>
        /// Zapisanie archiwum ZIP do pliku.
        /// </summary>
        /// <param name="zipFile">Nazwa archiwum ZIP.</param>
        public void SaveZip(string zipFile)
        {
            // As in GetZipContent, the dispose must come before the copy so the central directory
            // is in zipStream.
            zip.Dispose();
            zip = null;

            using (FileStream fs = new FileStream(zipFile, FileMode.Create))
            {
                zipStream.Flush();
                // Copying starts at the current position, so without the rewind the target file
                // would be empty.
                zipStream.Position = 0;
                zipStream.CopyTo(fs);
            }
            
            zipStream.Close();
            zipStream = null;
        }
        
        /// <summary>
        /// Rozmiar archiwum ZIP w bajtach.
        /// </summary>
        public int GetZipSize()
        {
            if (zip.Mode != ZipArchiveMode.Read)
            {
                // In Create and Update mode the entries and the central directory are written only
                // on dispose: the archive is finished and opened again for further changes.
                zip.Dispose();
                zipStream.Position = 0;
                zip = new ZipArchive(zipStream, ZipArchiveMode.Update, true);
            }
            zipStream.Flush();
            // The cast truncates archives larger than int.MaxValue bytes.
            return (int)zipStream.Length;
        }
        
        /// <summary>
        /// Ilość plików w archiwum ZIP.
        /// </summary>
        public int GetFileCount()
        {
            return zip.Entries.Count;
        }

        /// <summary>
        /// Lista plików w archiwum ZIP.
        /// </summary>
        public string[] GetFileList()
        {
            List<string> fileList = new List<string>();

            foreach (ZipArchiveEntry e in zip.Entries)
            {
                // Name is the last path segment only, so entries with the same name in different
                // folders give duplicates here, and lookups by name below match only the first of
                // them.
                fileList.Add(e.Name);
            }

            return fileList.ToArray();
        }

        /// <summary>
        /// Dodanie pliku strumieniowo do archiwum ZIP na podstawie ścieżki pliku.
        /// </summary>
        /// <param name="filePath">Ścieżka pliku</param>
        public void AddFile(string filePath)
        {
            // Only the file name is kept, so adding two files with the same name creates two
            // entries with that name.
            string entryName = Path.GetFileName(filePath);

            using (Stream zipEntryStream = zip.CreateEntry(entryName).Open())
            using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fileStream.CopyTo(zipEntryStream);
            }

            zipStream.Flush();
        }

        /// <summary>
        /// Dodanie pliku do archiwum ZIP.
        /// </summary>
        /// <param name="fileName">Nazwa pliku</param>
        /// <param name="fileContent">Zawartość pliku</param>
        public void AddFileContent(string fileName, string fileContent)
        {
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(fileName).Open(), System.Text.Encoding.Default))
            {
                writer.Write(fileContent);
            }
        }
        
        /// <summary>
        /// Usuwanie pliku z archiwum ZIP.
        /// </summary>
        /// <param name="fileName">Nazwa pliku.</param>
        public void DeleteFile(string fileName)
        {
            // FirstOrDefault returns null when no entry has that name, and the call then throws
            // NullReferenceException rather than a clearer error.
            zip.Entries.FirstOrDefault(e => e.Name == fileName).Delete();
        }
        
        /// <summary>
        /// Zapisuje plik do pliku wynikowego.
        /// </summary>
        /// <param name="fileName">Nazwa pliku.</param>
        /// <param name="filePath">Ścieżka pliku wynikowego.</param>
        public void SaveFile(string fileName, string filePath)
        {
            // ExtractToFile without overwrite throws IOException if filePath already exists.
            zip.Entries.FirstOrDefault(e => e.Name == fileName).ExtractToFile(filePath);
        }

        /// <summary>
        /// Pobieranie zawartości pliku.
        /// </summary>
        public string GetFileContent(string fileName)
        {
            string result = "";

            // get file content
            using (StreamReader sr = new StreamReader(zip.Entries.FirstOrDefault(e => e.Name == fileName).Open(), System.Text.Encoding.Default))
            {
                result = sr.ReadToEnd();
            }

            return result;
        }
        
        /// <summary>
        /// Pakuje folder do pliku zip.
        /// </summary>
        /// <param name="folderName">Folder do spakowania.</param>
        /// <param name="zipFile">Plik zip z folderem.</param>
        public void ZipFolder(string folderName, string zipFile)
        {
            // Throws IOException if zipFile already exists.
            ZipFile.CreateFromDirectory(folderName, zipFile);
        }
        
        /// <summary>
        /// Rozpakowuje plik zip do folderu.
        /// </summary>
        /// <param name="zipFile">Plik do wypakowania.</param>
        /// <param name="folderName">Folder docelowy.</param>
        public void UnzipFolder(string zipFile, string folderName)
        {
            // Throws IOException if any extracted file already exists in folderName.
            ZipFile.ExtractToDirectory(zipFile, folderName);
        }
        
        /// <summary>
        /// Zwalnia zasoby używane przez obiekt
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Zwalnia zasoby
        /// </summary>
        /// <param name="disposing">True jeśli zwalnianie jawne, false jeśli finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls are ignored; the finalizer path releases nothing because the streams
            // are managed objects with their own finalizers.
            if (!disposed)
            {
                if (disposing)
                {
                    // Zwalnianie zasobów zarządzanych
                    if (zip != null)
                    {
                        zip.Dispose();
                    }
                    if (zipStream != null)
                    {
                        zipStream.Dispose();
                    }
                }
                disposed = true;
            }
        }
        
        /// <summary>
        /// Finalizer
        /// </summary>
        ~Zip2()
        {
            Dispose(false);
        }

        [System.Runtime.InteropServices.ComVisible(false)]
        public override string ToString()
        {
            return base.ToString();
        }

        [System.Runtime.InteropServices.ComVisible(false)]
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
