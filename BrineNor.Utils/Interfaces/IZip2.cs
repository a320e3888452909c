using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BrineNor.Utils.Interfaces
{
    /// <summary>
    /// Interfejs używany do obsługi plików ZIP
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("39CD8543-51B9-4F25-9E8F-7C55C3552AB8")]
    public interface IZip2
    {
        /// <summary>
        /// Tworzenie nowego archiwum ZIP.
        /// </summary>
        /// <param name="zipFile">Nazwa archiwum ZIP.</param>
        [DispId(1)]
        void CreateZip(string zipFile);

        /// <summary>
        /// Otwieranie archiwum ZIP.
        /// </summary>
        /// <param name="zipFile">Nazwa archiwum ZIP.</param>
        /// <param name="mode">R - odczyt | W - zapis | Pusty - w zależności od atrybutów pliku</param>
        [DispId(2)]
        void OpenZip(string zipFile, string mode = "");

        /// <summary>
        /// Załadowanie zawartości archiwum ZIP
        /// </summary>
        /// <param name="zipContent">Zawartość ZIP</param>
        [DispId(3)]
        void LoadZipContent(string zipContent);
        
        /// <summary>
        /// Zapisanie archiwum ZIP.
        /// </summary>
        /// <param name="zipFile">Nazwa archiwum ZIP.</param>
        [DispId(4)]
        void SaveZip(string zipFile);

        /// <summary>
        /// Pobranie zawartości archiwum ZIP.
        /// </summary>
        /// <returns>Zawartość archiwum ZIP</returns>
        [DispId(5)]
        string GetZipContent();

        /// <summary>
        /// Zamknięcie archiwum ZIP.
        /// </summary>
        [DispId(6)]
        void CloseZip();
        
        /// <summary>
        /// Rozmiar archiwum ZIP w bajtach.
        /// </summary>
        [DispId(7)]
        int GetZipSize();

        /// <summary>
        /// Lista plików w archiwum ZIP.
        /// </summary>
        [DispId(8)]
        string[] GetFileList();

        /// <summary>
        /// Ilość plików w archiwum ZIP.
        /// </summary>
        [DispId(9)]
        int GetFileCount();
        
        /// <summary>
        /// Dodanie pliku strumieniowo do archiwum ZIP na podstawie ścieżki pliku.
        /// </summary>
        /// <param name="filePath">Ścieżka pliku</param>
        [DispId(10)]
        void AddFile(string filePath);

        /// <summary>
        /// Dodanie pliku do archiwum ZIP.
        /// </summary>
        /// <param name="fileName">Nazwa pliku</param>
        /// <param name="fileContent">Zawartość pliku</param>
        [DispId(11)]
        void AddFileContent(string fileName, string fileContent);

        /// <summary>
        /// Usuwanie pliku z archiwum ZIP.
        /// </summary>
        /// <param name="fileName">Nazwa pliku.</param>
        [DispId(12)]
        void DeleteFile(string fileName);

        /// <summary>
        /// Zapisuje plik do pliku wynikowego.
        /// </summary>
        /// <param name="fileName">Nazwa pliku.</param>
        /// <param name="filePath">Ścieżka pliku wynikowego.</param>
        [DispId(13)]
        void SaveFile(string fileName, string filePath);

        /// <summary>
        /// Pobieranie zawartości pliku.
        /// </summary>
        [DispId(14)]
        string GetFileContent(string fileName);
        
        /// <summary>
        /// Pakuje folder do pliku zip.
        /// </summary>
        /// <param name="folderName">Folder do spakowania.</param>
        /// <param name="zipFile">Plik zip z folderem.</param>
        [DispId(15)]
        void ZipFolder(string folderName, string zipFile);

        /// <summary>
        /// Rozpakowuje plik zip do folderu.
        /// </summary>
        /// <param name="zipFile">Plik do wypakowania.</param>
        /// <param name="folderName">Folder docelowy.</param>
        [DispId(16)]
        void UnzipFolder(string zipFile, string folderName);
    }
}
