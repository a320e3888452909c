using System.IO;
using System.IO.Compression;

namespace BrineNor.JPK.Services
{
  public class ZipService
  {
    internal void CompressZip(Stream input, string inputFileName, Stream output)
    {
      using (var sarch = new ZipArchive(output, ZipArchiveMode.Create, true))
      using (var itemDest = sarch.CreateEntry(inputFileName).Open())
      {
        input.Seek(0, SeekOrigin.Begin);
        input.CopyTo(itemDest);
      }
    }
  }
}
