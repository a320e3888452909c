/*
 * Tests the PrintPDF utility using page data in the XML form that gdi() builds, one element per
 * drawing object. The pages go to the system printer, whose spool folder is polled for the PDF and
 * checked with pdfinfo, and to a PDF and a print file whose page count and paper size are read
 * from their text. Other tests check that unknown printer and paper names are ignored and that an
 * unknown object type aborts printing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BrineNor.Utils;
using Xunit;

namespace BrineNor.Tests
{
    public class PrintPdfTests
    {
        private static string gdi(int page, int objtype, string text = "", int rotation = 0)
        {
            // Every object has the same position and size. Its text goes in as Base64 of UTF-16, a
            // pen colour of -1 and only the red fill set.
            return "<gdi><pagno>" + page + "</pagno><left>960</left><top>960</top><width>2880</width><height>960</height>"
                + "<content>" + Convert.ToBase64String(Encoding.Unicode.GetBytes(text)) + "</content><objtype>" + objtype + "</objtype>"
                + "<fontface>DejaVu Sans</fontface><fontsize>12</fontsize><penred>-1</penred><pengreen>-1</pengreen><penblue>-1</penblue>"
                + "<pensize>1</pensize><penpat>1</penpat><fillred>200</fillred><fillgreen>-1</fillgreen><fillblue>-1</fillblue><fillpat>1</fillpat>"
                + "<offset>2</offset><rotation>" + rotation + "</rotation></gdi>";
        }

        /// <summary>Two pages: text at a point, text in a box, a line, a rectangle, a rotated text.</summary>
        public static readonly string Pages = "<VFPData>" + gdi(1, 5, "Raport zażółć") + gdi(1, 8, "W ramce") + gdi(1, 6)
            + gdi(1, 7) + gdi(1, 5, "Obrócony", 45) + gdi(2, 5, "Strona 2") + "</VFPData>";

        [Fact]
        public void PagesArePrintedToThePrinter()
        {
            // The printer's output appears under /root/PDF. Files there before the run are
            // excluded.
            string spool = "/root/PDF";
            var before = Directory.Exists(spool) ? Directory.GetFiles(spool) : new string[0];
            string d = Stub.TempDir();
            File.WriteAllText(Path.Combine(d, "pages.xml"), Pages);
            Script.Run(
                "p = CREATEOBJECT(\"BrineNor.Utils.PrintPDF\")",
                "p.Title = \"Raport\"",
                $"p.LoadFile(\"{d}/pages.xml\")",
                "p.PrintToPrinter()");
            string pdf = null;
            // Polls up to 100 times at 200 ms, about 20 seconds, for a new file over 5000 bytes,
            // so a file still being written is not taken.
            for (int i = 0; i < 100 && pdf == null; i++)
            {
                Thread.Sleep(200);
                pdf = Directory.Exists(spool) ? Directory.GetFiles(spool).Except(before).FirstOrDefault(f => new FileInfo(f).Length > 5000) : null;
            }
            Assert.NotNull(pdf);
            var info = Process.Start(new ProcessStartInfo("pdfinfo", "\"" + pdf + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
            // pdfinfo must report the two pages.
            Assert.Contains("Pages:           2", info.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void PdfAndPrintFileFollowPageSettings()
        {
            string d = Stub.TempDir();
            var p = new PrintPDF();
            p.LoadXml(Pages);
            p.PrintToPdf(Path.Combine(d, "a.pdf"));
            // The orientation is changed after the PDF is written, so only the print file is
            // landscape.
            p.Orientation = 2;
            p.PrintToFile(Path.Combine(d, "a.prn"));
            // Under Mono the print file is PostScript (see README).
            string pdf = File.ReadAllText(Path.Combine(d, "a.pdf")), prn = File.ReadAllText(Path.Combine(d, "a.prn"));
            Assert.Contains("%%Pages: 2", pdf);
            Assert.Contains("%%DocumentMedia: A4 595 842", pdf);
            Assert.Contains("%%Pages: 2", prn);
            // The landscape print file shows A4 with width and height swapped against the PDF's
            // 595 842.
            Assert.Contains(" 841 594 ", prn);
        }

        [Fact]
        public void OnlyInstalledPrintersAndKnownPapersAreTaken()
        {
            var p = new PrintPDF();
            p.PrinterName = "Nie ma takiej";
            p.PageSize = "Nie ma takiego";
            // Unknown printer and paper names are ignored, and the properties keep their defaults.
            Assert.Equal("Microsoft Print to PDF", p.PrinterName);
            Assert.Equal("A4", p.PageSize);
            p.PageSize = "A5";
            Assert.Equal("A5", p.PageSize);
            p.Orientation = 3;
            // 3 is read back as 2.
            Assert.Equal(2, p.Orientation);
        }

        [Fact]
        public void UnknownObjectTypeStopsThePrint()
        {
            var p = new PrintPDF();
            // Type 9 is outside the types in Pages, and printing stops with an Exception naming
            // it.
            p.LoadXml("<VFPData>" + gdi(1, 9) + "</VFPData>");
            var ex = Assert.Throws<Exception>(() => p.PrintToFile(Path.Combine(Stub.TempDir(), "x.prn")));
            Assert.Equal("Nieznany ObjType 9", ex.Message);
        }
    }
}
