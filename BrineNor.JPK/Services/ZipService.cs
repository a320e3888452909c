/*
 * Writes the whole input, rewound first so it must be seekable, as one named zip entry on the
 * output stream, which stays open afterwards.
 */
using System.IO;
using System.IO.Compression;

namespace BrineNor.JPK.Services
{
  public class ZipService
  {
    internal void CompressZip(Stream input, string inputFileName, Stream output)
    {
      using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
      using (var itemDest = archive.CreateEntry(inputFileName).Open())
      {
        input.Seek(0, SeekOrigin.Begin);
        input.CopyTo(itemDest);
      }
    }
  }
}
