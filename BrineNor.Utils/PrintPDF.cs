/*
 * Draws positioned text, line and rectangle objects read from XML onto printed pages with
 * System.Drawing printing, and exposes this to COM through IPrintPDF. A caller sets Title,
 * PrinterName, PageSize and Orientation, loads objects with LoadFile or LoadXml, and then calls
 * PrintToPdf, PrintToFile or PrintToPrinter. Loading rescales coordinates, decodes content and
 * resets the font, pen and brush caches. Each print call resets the page counter, and
 * PrintDocument then raises PrintPage once per page, which draws the objects with the matching
 * PagNo through DrawObj.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using BrineNor.Utils.PrintLib.Models;

namespace BrineNor.Utils
{
    /// <summary>
    /// Klasa do generowania plików PDF na podstawie plików frx
    /// </summary>
    [Guid("2862AE81-0D60-4B4D-A584-4DC9CAAB0AF8")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("BrineNor.Utils.PrintPDF")]
    [ComVisible(true)]
    public class PrintPDF : IPrintPDF
    {
        private string printerName; //nazwa drukarki
        /// <summary>
        /// Taken from the paper sizes of the printer that was current when it was set; it is not
        /// checked again when PrinterName changes later.
        /// </summary>
        private PaperSize paperSize;  //A4
        private bool landscape;//true dla orientacji poziomej, false dla pionowej
        private string docTitle; //tytuł wydruku
        /// <summary>
        /// Highest PagNo among the loaded objects; PrintPage stops asking for more pages once
        /// currentPage reaches it.
        /// </summary>
        private int pageCount = 1; //numer wszystkich stron w wydruku
        /// <summary>
        /// One-based page being printed; each print method sets it to 0, and PrintPage increments
        /// it before drawing.
        /// </summary>
        private int currentPage; //wydruk bieżącej strony
        private List<frxObj> lista; //lista wszystkich elementów frx
        /// <summary>
        /// Caches filled on demand by the GetOrCreate methods and shared by all objects with
        /// matching attributes until the next load.
        /// </summary>
        private List<Font> fonts; //lista zdefiniowanych czcionek
        private List<Pen> pens; //lista zdefiniowanych pens
        private List<SolidBrush> brushes; //lista zdefiniowanych brushes

        /// <summary>
        /// Konstruktor
        /// </summary>
        public PrintPDF()
        {
            docTitle = "Dokument PDF";
            printerName = "Microsoft Print to PDF";
            PrinterSettings ps = new PrinterSettings() { PrinterName = printerName };
            // The A4 entry is looked up among the paper sizes of the PDF printer; FirstOrDefault
            // yields null if that printer lists no paper named exactly A4.
            paperSize = ps
                .PaperSizes
                .Cast<PaperSize>()
                .FirstOrDefault(p => p.PaperName == "A4");
            landscape = false;
        }

        /// <summary>
        /// Tytuł wydruku
        /// </summary>
        public string Title
        {
            get
            {
                return this.docTitle;
            }
            set
            {
                this.docTitle = value;
            }
        }

        /// <summary>
        /// Dotychczasowa odpowiednia wartość z vfp nie działała
        /// </summary>
        public string PrinterName
        {
            get
            {
                return this.printerName;
            }
            set
            {
                // Only an exact, case-sensitive match with an installed printer name is accepted;
                // any other value keeps the previous printer and raises no error.
                var installedPrinter = PrinterSettings
                    .InstalledPrinters
                    .Cast<string>()
                    .FirstOrDefault(p => p == value);
                if (installedPrinter != null)
                {
                    this.printerName = installedPrinter;
                }
            }
        }

        public string PageSize
        {
            get
            {
                return this.paperSize.PaperName;
            }
            set
            {
                // Paper names are looked up on the current printer, so PrinterName should be set
                // before PageSize; an unknown name keeps the previous paper size.
                var item = new PrinterSettings() { PrinterName = this.printerName }.PaperSizes.Cast<PaperSize>().FirstOrDefault(s => s.PaperName == value);
                if (item != null) this.paperSize = item;
            }
        }

        public int Orientation
        {
            get
            {
                if (this.landscape) return 2;
                else return 1;
            }
            set
            {
                // Only 1 means portrait; any other value, including 0, selects landscape, and the
                // getter then reports 2.
                if (value == 1) this.landscape = false;
                else this.landscape = true;
            }
        }

        //odczyt wszystkich elementów frx z pliku xml
        public void LoadFile(string xmlFile)
        {
            // The reader is disposed when deserialization ends, so the whole file is read and
            // closed inside this call.
            using (XmlReader xr = XmlReader.Create(xmlFile))
            {
                preparePrint(xr);
            }
        }

        public void LoadXml(string xmlData)
        {
            // The string is encoded as UTF-8 into a memory stream, and the Seek rewinds it to
            // position 0; without the rewind the reader would start at the end and find no XML.
            byte[] byteArray = Encoding.UTF8.GetBytes(xmlData);
            MemoryStream stream = new MemoryStream();
            stream.Write(byteArray, 0, byteArray.Length);
            stream.Seek(0, SeekOrigin.Begin);
            XmlReader xr = XmlReader.Create(stream);
            preparePrint(xr);
        }

        /// <summary>
        /// W miejscu przekazanej nazwy pliku zostanie wygenerownay plik pdf
        /// </summary>
        /// <param name="pdfFile"></param>
        public void PrintToPdf(string pdfFile)
        {
            try
            {
                // A leftover file with this name is removed before printing starts.
                if (File.Exists(pdfFile)) File.Delete(pdfFile);
                using (PrintDocument pd = new PrintDocument())
                {
                    pd.DocumentName = this.docTitle;
                    // StandardPrintController prints without showing a status dialog.
                    pd.PrintController = new StandardPrintController();
                    pd.PrintPage += new PrintPageEventHandler(this.PrintPage);
                    // The PDF printer is fixed here, so PrinterName has no effect on this method.
                    pd.PrinterSettings.PrinterName = "Microsoft Print to PDF"; //Dla tej drukarki generujemy pliki pdf
                    pd.DefaultPageSettings.PaperSize = this.paperSize;
                    pd.DefaultPageSettings.Landscape = this.landscape;
                    // With PrintToFile set, the driver writes its output to PrintFileName and not
                    // to the printer port.
                    pd.PrinterSettings.PrintFileName = pdfFile;
                    pd.PrinterSettings.PrintToFile = true;
                    // Reset so that PrintPage starts at page 1 even after an earlier print on the
                    // same instance.
                    this.currentPage = 0;
                    pd.Print();
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so exceptions from DrawObj or the
                // printer reach the COM caller unchanged.
                throw;
            }
        }

        /// <summary>
        /// W miejscu przekazanej nazwy pliku zostanie wygenerowany plik prn
        /// </summary>
        public void PrintToFile(string prnFile)
        {
            try
            {
                if (File.Exists(prnFile)) File.Delete(prnFile);
                using (PrintDocument pd = new PrintDocument())
                {
                    pd.DocumentName = this.docTitle;
                    pd.PrintController = new StandardPrintController();
                    pd.PrintPage += new PrintPageEventHandler(this.PrintPage);
                    // Unlike PrintToPdf, this uses the configured printer, so the file holds that
                    // printer's own output format.
                    pd.PrinterSettings.PrinterName = this.printerName;
                    pd.DefaultPageSettings.PaperSize = this.paperSize;
                    pd.DefaultPageSettings.Landscape = this.landscape;
                    pd.PrinterSettings.PrintFileName = prnFile;
                    pd.PrinterSettings.PrintToFile = true;
                    this.currentPage = 0;
                    pd.Print();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void PrintToPrinter()
        {
            try
            {
                using (PrintDocument pd = new PrintDocument())
                {
                    pd.DocumentName = this.docTitle;
                    pd.PrintController = new StandardPrintController();
                    pd.PrintPage += new PrintPageEventHandler(this.PrintPage);
                    pd.PrinterSettings.PrinterName = this.printerName;
                    pd.DefaultPageSettings.PaperSize = this.paperSize;
                    pd.DefaultPageSettings.Landscape = this.landscape;
                    // PrintToFile is set to false explicitly so that the output goes to the
                    // printer itself.
                    pd.PrinterSettings.PrintToFile = false;
                    this.currentPage = 0;
                    pd.Print();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Zapełnia wszystkie dane potrzebne do wydruku na papier na podstawie pliku wygenerowanego przez PrintFRX w VFP
        /// </summary>
        /// <param name="xr"></param>
        private void preparePrint(XmlReader xr)
        {
            // XmlSerializer maps each gdi element to an frxObj through the element names on its
            // properties.
            XmlSerializer xserializer = new XmlSerializer(typeof(VFPData));
            VFPData vfpdata = xserializer.Deserialize(xr) as VFPData;
            foreach (frxObj obj in vfpdata.lista)
            {
                // Each coordinate is multiplied by 10 and then divided by 96, so a left of 960
                // becomes 100 and 48 becomes 5.
                obj.Left = obj.Left * 10 / 96;
                obj.Top = obj.Top * 10 / 96;
                obj.Width = obj.Width * 10 / 96;
                obj.Height = obj.Height * 10 / 96;
                // Content arrives as Base64 of UTF-16LE bytes; invalid Base64 throws
                // FormatException, which stops the load before any field of this object changes.
                obj.Content = Encoding.Unicode.GetString(Convert.FromBase64String(obj.Content));
                // Each colour channel of -1 becomes 0 for pens and 255 for fills, so a pen with
                // all channels at -1 is black and such a fill is white, and every value stays in
                // range for Color.FromArgb.
                if (obj.PenRed == -1) obj.PenRed = 0;
                if (obj.PenGreen == -1) obj.PenGreen = 0;
                if (obj.PenBlue == -1) obj.PenBlue = 0;
                if (obj.FillRed == -1) obj.FillRed = 255;
                if (obj.FillGreen == -1) obj.FillGreen = 255;
                if (obj.FillBlue == -1) obj.FillBlue = 255;
            }
            this.lista = vfpdata.lista;
            // For example, objects on pages 1, 1 and 3 give 3, and page 2 then prints blank; an
            // empty list makes Max throw InvalidOperationException.
            this.pageCount = vfpdata.lista.Select(o => o.PagNo).Max();
            // The caches are emptied on each load. Fonts, pens and brushes from an earlier file
            // are disposed, not reused for the next one.
            this.fonts?.ForEach(f => f.Dispose());
            this.pens?.ForEach(p => p.Dispose());
            this.brushes?.ForEach(b => b.Dispose());
            this.fonts = new List<Font>();
            this.pens = new List<Pen>();
            this.brushes = new List<SolidBrush>();
        }

        /// <summary>
        /// Builds the same list from an XmlDocument by reading each child element by name; a
        /// missing element makes SelectSingleNode return null so that InnerText throws, and numbers
        /// are parsed with the current culture's separators.
        /// </summary>
        private void preparePrint(XmlDocument xd)
        {
            this.lista = new List<frxObj>();
            string sContent;
            frxObj obj;
            XmlNodeList nodes = xd.SelectNodes("/VFPData/gdi");
            foreach (XmlNode node in nodes)
            {
                obj = new frxObj();
                sContent = node.SelectSingleNode("pagno").InnerText;
                obj.PagNo = int.Parse(sContent);
                sContent = node.SelectSingleNode("left").InnerText;
                obj.Left = float.Parse(sContent) * 10 / 96;
                sContent = node.SelectSingleNode("top").InnerText;
                obj.Top = float.Parse(sContent) * 10 / 96;
                sContent = node.SelectSingleNode("width").InnerText;
                obj.Width = float.Parse(sContent) * 10 / 96;
                sContent = node.SelectSingleNode("height").InnerText;
                obj.Height = float.Parse(sContent) * 10 / 96;
                sContent = node.SelectSingleNode("cont").InnerText;
                obj.Continue = int.Parse(sContent);
                sContent = node.SelectSingleNode("content").InnerText;
                obj.Content = Encoding.Unicode.GetString(Convert.FromBase64String(sContent));
                sContent = node.SelectSingleNode("img").InnerText;
                obj.Img = int.Parse(sContent);
                sContent = node.SelectSingleNode("objtype").InnerText;
                obj.ObjType = int.Parse(sContent);
                sContent = node.SelectSingleNode("objcode").InnerText;
                obj.ObjCode = int.Parse(sContent);
                sContent = node.SelectSingleNode("fontface").InnerText;
                obj.FontFace = sContent;
                sContent = node.SelectSingleNode("fontsize").InnerText;
                obj.FontSize = float.Parse(sContent);
                sContent = node.SelectSingleNode("fontstyle").InnerText;
                obj.FontStyle = int.Parse(sContent);
                sContent = node.SelectSingleNode("penred").InnerText;
                obj.PenRed = int.Parse(sContent); if (obj.PenRed == -1) obj.PenRed = 0;
                sContent = node.SelectSingleNode("pengreen").InnerText;
                obj.PenGreen = int.Parse(sContent); if (obj.PenGreen == -1) obj.PenGreen = 0;
                sContent = node.SelectSingleNode("penblue").InnerText;
                obj.PenBlue = int.Parse(sContent); if (obj.PenBlue == -1) obj.PenBlue = 0;
                sContent = node.SelectSingleNode("pensize").InnerText;
                obj.PenSize = int.Parse(sContent);
                sContent = node.SelectSingleNode("penpat").InnerText;
                obj.PenPat = int.Parse(sContent);
                sContent = node.SelectSingleNode("fillred").InnerText;
                obj.FillRed = int.Parse(sContent);
                sContent = node.SelectSingleNode("fillgreen").InnerText;
                obj.FillGreen = int.Parse(sContent);
                sContent = node.SelectSingleNode("fillblue").InnerText;
                obj.FillBlue = int.Parse(sContent);
                sContent = node.SelectSingleNode("fillpat").InnerText;
                obj.FillPat = int.Parse(sContent);
                sContent = node.SelectSingleNode("mode").InnerText;
                obj.Mode = int.Parse(sContent);
                sContent = node.SelectSingleNode("fillchar").InnerText;
                obj.FillChar = sContent;
                sContent = node.SelectSingleNode("offset").InnerText;
                obj.Offset = int.Parse(sContent);
                sContent = node.SelectSingleNode("rulerlines").InnerText;
                obj.RulerLines = int.Parse(sContent);
                this.lista.Add(obj);
            }
            // Computes the page count and resets the caches in the same way as the XmlReader
            // overload.
            this.pageCount = this.lista.Select(o => o.PagNo).Max();
            this.fonts?.ForEach(f => f.Dispose());
            this.pens?.ForEach(p => p.Dispose());
            this.brushes?.ForEach(b => b.Dispose());
            this.fonts = new List<Font>();
            this.pens = new List<Pen>();
            this.brushes = new List<SolidBrush>();
        }

        /// <summary>
        /// Called by PrintDocument once per page; the counter is incremented first, so the first
        /// call draws the objects with PagNo 1, and objects with a PagNo below 1 are never drawn.
        /// </summary>
        private void PrintPage(object sender, PrintPageEventArgs ev)
        {
            this.currentPage++;
            foreach (frxObj obj in this.lista.Where(obj => obj.PagNo == this.currentPage))
            {
                if (obj.Rotation != 0)
                {
                    int rotation = obj.Rotation;
                    float x = obj.Left;
                    float y = obj.Top;
                    // The object is rotated by Rotation degrees around its top-left corner: the
                    // code translates there, rotates and translates back. Saving and then
                    // restoring the graphics state keeps the rotation from affecting later
                    // objects.
                    GraphicsState gs = ev.Graphics.Save();
                    ev.Graphics.TranslateTransform(x, y);
                    ev.Graphics.RotateTransform(rotation);
                    ev.Graphics.TranslateTransform(-x, -y);
                    this.DrawObj(obj, ev.Graphics);
                    ev.Graphics.Restore(gs);
                }
                else this.DrawObj(obj, ev.Graphics);
            }
            // Returning false here ends the document after page pageCount.
            if (this.currentPage == this.pageCount) ev.HasMorePages = false;
            else ev.HasMorePages = true;
        }

        private void DrawObj(frxObj obj, Graphics g)
        {
            Font font;
            Pen pen;
            Brush brush;
            // Type 5 draws single-line text at a point; the Picture code shifts the start so that
            // the measured text is centred in the object's width or right-aligned to it.
            if (obj.ObjType == 5)
            {
                font = GetOrCreateFont(obj.FontFace, obj.FontSize, obj.FontStyle);
                brush = GetOrCreateBrush(obj.PenRed, obj.PenGreen, obj.PenBlue);
                var objContentWidth = g.MeasureString(obj.Content, font).Width;
                float left = obj.Left;
                if(obj.Picture == "\"@I\"")
                {
                    left = obj.Left - (objContentWidth - obj.Width) / 2;
                }
                else if(obj.Picture == "\"@J\"")
                {
                    left = obj.Left - (objContentWidth - obj.Width);
                }
                g.DrawString(obj.Content, font, brush, left, obj.Top);
            }
            else if (obj.ObjType == 8)
            {
                // Type 8 draws text wrapped inside a rectangle; Convert.ToInt32 rounds each bound
                // to a whole unit, with halves going to the even number, so 10.5 becomes 10 and
                // 11.5 becomes 12.
                font = GetOrCreateFont(obj.FontFace, obj.FontSize, obj.FontStyle);
                brush = GetOrCreateBrush(obj.PenRed, obj.PenGreen, obj.PenBlue);
                Rectangle r = new Rectangle(
                    Convert.ToInt32(obj.Left),
                    Convert.ToInt32(obj.Top),
                    Convert.ToInt32(obj.Width),
                    Convert.ToInt32(obj.Height)
                );
                StringFormat drawFormat = new StringFormat();
                // Unknown Offset values fall back to left alignment.
                switch (obj.Offset)
                {
                    case 0:
                        drawFormat.Alignment = StringAlignment.Near; //do lewej
                        break;
                    case 1:
                        drawFormat.Alignment = StringAlignment.Far; //do prawej
                        break;
                    case 2:
                        drawFormat.Alignment = StringAlignment.Center; //wyśrodkowany
                        break;
                    default:
                        drawFormat.Alignment = StringAlignment.Near; //do lewej
                        break;
                }
                // RulerLines values 0 to 5 follow the StringTrimming order from None to
                // EllipsisPath and decide how text that overflows the rectangle is cut; unknown
                // values mean no trimming.
                switch (obj.RulerLines)
                {
                    case 0:
                        drawFormat.Trimming = StringTrimming.None;
                        break;
                    case 1:
                        drawFormat.Trimming = StringTrimming.Character;
                        break;
                    case 2:
                        drawFormat.Trimming = StringTrimming.Word;
                        break;
                    case 3:
                        drawFormat.Trimming = StringTrimming.EllipsisCharacter;
                        break;
                    case 4:
                        drawFormat.Trimming = StringTrimming.EllipsisWord;
                        break;
                    case 5:
                        drawFormat.Trimming = StringTrimming.EllipsisPath;
                        break;
                    default:
                        drawFormat.Trimming = StringTrimming.None;
                        break;
                }
                g.DrawString(obj.Content, font, brush, r, drawFormat);
            }
            else if (obj.ObjType == 6)
            {
                // Type 6 draws a line from (Left, Top) to (Left+Width, Top+Height), so a negative
                // Height slopes it upward; a PenPat of 0 draws nothing.
                if (obj.PenPat != 0)
                {
                    pen = GetOrCreatePen(obj.PenRed, obj.PenGreen, obj.PenBlue, obj.PenSize);
                    g.DrawLine(pen, obj.Left, obj.Top, obj.Left + obj.Width, obj.Top + obj.Height);
                }
            }
            else if (obj.ObjType == 7)
            {
                // Type 7 paints the fill before the outline so that the border stays on top; a
                // FillPat or PenPat of 0 skips that step.
                if (obj.FillPat != 0)
                {
                    brush = GetOrCreateBrush(obj.FillRed, obj.FillGreen, obj.FillBlue);
                    g.FillRectangle(brush, obj.Left, obj.Top, obj.Width, obj.Height);
                }
                if (obj.PenPat != 0)
                {
                    pen = GetOrCreatePen(obj.PenRed, obj.PenGreen, obj.PenBlue, obj.PenSize);

                    g.DrawRectangle(pen, obj.Left, obj.Top, obj.Width, obj.Height);
                }
            }
            else throw new Exception(string.Format("Nieznany ObjType {0}", obj.ObjType));
        }

        /// <summary>
        /// Brushes are matched on red, green and blue only; every cached brush is fully opaque, so
        /// alpha needs no comparison. Channels outside 0 to 255 make Color.FromArgb throw
        /// ArgumentException.
        /// </summary>
        private SolidBrush GetOrCreateBrush(int R, int G, int B)
        {
            var brush = this.brushes.FirstOrDefault(b => b.Color.R == R && b.Color.G == G && b.Color.B == B);
            if (brush == null)
            {
                brush = new SolidBrush(Color.FromArgb(R, G, B));
                this.brushes.Add(brush);
            }
            return brush;
        }

        private Font GetOrCreateFont(string fontFace, float fontSize, int fontStyle)
        {
            // Style bit 128 is mapped to Strikeout, so 129 becomes 1 + 8, which is Bold with
            // Strikeout; the lower bits are cast to FontStyle unchanged.
            if (fontStyle >= 128) fontStyle = fontStyle - 128 + (int)FontStyle.Strikeout;
            // Cached fonts are matched on name, size and style; the Font returned is shared with
            // other objects, so callers must not dispose it.
            var font = this.fonts
                .FirstOrDefault(f => f.Name == fontFace && f.Size == fontSize && (int)f.Style == fontStyle);
            if (font == null)
            {
                font = new Font(fontFace, fontSize, (FontStyle)fontStyle);
                this.fonts.Add(font);
            }
            return font;
        }

        private Pen GetOrCreatePen(int R, int G, int B, int size)
        {
            // Pens are matched on colour and width; the int size is compared with the float
            // Pen.Width and is also used as the width of a new pen.
            var pen = this.pens.FirstOrDefault(p => p.Color.R == R && p.Color.G == G && p.Color.B == B && p.Width == size);
            if (pen == null)
            {
                pen = new Pen(Color.FromArgb(R, G, B), size);
                this.pens.Add(pen);
            }
            return pen;
        }
    }
}
