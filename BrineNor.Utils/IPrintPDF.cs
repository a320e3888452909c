using System.Runtime.InteropServices;

namespace BrineNor.Utils
{
    /// <summary>
    /// Interface dla klasy PrintPDF
    /// </summary>
    [Guid("28C69D81-FC21-4C22-849A-5664408A31D5")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IPrintPDF
    {
        /// <summary>
        /// Tytuł wydruku
        /// </summary>
        string Title { get; set; }
        /// <summary>
        /// Nazwa drukarki (albo pdfa)
        /// </summary>
        string PrinterName { get; set; }
        /// <summary>
        /// Rozmiar strony
        /// </summary>
        string PageSize { get; set; }
        /// <summary>
        /// 1-portret 2-landscape
        /// </summary>
        int Orientation { get; set; }
        /// <summary>
        /// Wczytanie obiektow frx z pliku xml
        /// </summary>
        void LoadFile(string xmlFile);
        /// <summary>
        /// Loads the objects from XML text in memory instead of from a file, and replaces any
        /// earlier load.
        /// </summary>
        void LoadXml(string xmlData);
        /// <summary>
        /// W miejscu przekazanej nazwy wygenerownay plik pdf
        /// </summary>
        /// <param name="pdfFile">Nazwa pliku pdf</param>
        void PrintToPdf(string pdfFile);
        /// <summary>
        /// W miejscu przekazanej nazwy generowany plik prn
        /// </summary>
        void PrintToFile(string prnFile);
        /// <summary>
        /// Wysylanie na drukarke
        /// </summary>
        void PrintToPrinter();
    }
}
