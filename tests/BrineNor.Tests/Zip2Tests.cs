/*
 * Drives the Zip2 archive object through the script host and by direct calls. An archive is
 * created on disk or in memory, filled, closed, and reopened in a read, write or default mode. It
 * is then inspected, changed, or turned into a string and back. OpenZip rejects an unknown mode,
 * and in read mode a delete throws.
 */
using System;
using System.IO;
using BrineNor.Utils;
using Xunit;

namespace BrineNor.Tests
{
    public class Zip2Tests
    {
        [Fact]
        public void FileArchiveIsWrittenReadAndChanged()
        {
            string d = Stub.TempDir();
            File.WriteAllText(Path.Combine(d, "in.txt"), "plik");
            string zip = Path.Combine(d, "f.zip");
            // AddFile is given a full path, yet the listing shows in.txt, so only the file name
            // becomes the entry name. The archive has to be closed and reopened in mode W before
            // DeleteFile is allowed.
            string outp = Script.Run(
                "z = CREATEOBJECT(\"BrineNor.Utils.Zip2\")",
                $"z.CreateZip(\"{zip}\")",
                $"z.AddFile(\"{d}/in.txt\")",
                "z.AddFileContent(\"b.txt\", \"zażółć\")",
                "z.CloseZip()",
                $"z.OpenZip(\"{zip}\", \"R\")",
                "? z.GetFileCount(), z.GetFileList(), z.GetFileContent(\"b.txt\")",
                $"z.SaveFile(\"in.txt\", \"{d}/out.txt\")",
                "z.CloseZip()",
                $"z.OpenZip(\"{zip}\", \"W\")",
                "z.DeleteFile(\"in.txt\")",
                "z.CloseZip()",
                $"z.OpenZip(\"{zip}\")",
                "? z.GetFileList(), z.GetZipSize()",
                "z.CloseZip()");
            // GetFileList prints one name per line. After the delete only b.txt remains, and
            // GetZipSize equals the length of the file on disk.
            Assert.Equal($"2\nin.txt\nb.txt\nzażółć\nb.txt\n{new FileInfo(zip).Length}\n", outp);
            Assert.Equal("plik", File.ReadAllText(Path.Combine(d, "out.txt")));
        }

        [Fact]
        public void ContentInMemoryRoundTripsThroughText()
        {
            string d = Stub.TempDir();
            // CreateZip with an empty path keeps the archive in memory. The printed size must
            // equal the byte length of the file that STRTOFILE writes from GetZipContent, so the
            // string carries the archive bytes one for one. LoadZipContent rebuilds an archive
            // from that string that can still be added to.
            string outp = Script.Run(
                "z = CREATEOBJECT(\"BrineNor.Utils.Zip2\")",
                "z.CreateZip(\"\")",
                "z.AddFileContent(\"a.txt\", \"zażółć gęślą jaźń\")",
                "? z.GetZipSize()",
                "c = z.GetZipContent()",
                $"STRTOFILE(c, \"{d}/c.zip\")",
                "y = CREATEOBJECT(\"BrineNor.Utils.Zip2\")",
                "y.LoadZipContent(c)",
                "y.AddFileContent(\"b.txt\", \"drugi\")",
                $"y.SaveZip(\"{d}/m.zip\")",
                $"y.OpenZip(\"{d}/m.zip\", \"R\")",
                "? y.GetFileCount(), y.GetFileContent(\"a.txt\"), y.GetFileContent(\"b.txt\")");
            Assert.Equal($"{new FileInfo(Path.Combine(d, "c.zip")).Length}\n2\nzażółć gęślą jaźń\ndrugi\n", outp);
        }

        [Fact]
        public void ModeIsCheckedAndReadOnlyFileOpensForReading()
        {
            string d = Stub.TempDir();
            string zip = Path.Combine(d, "r.zip");
            var z = new Zip2();
            z.CreateZip(zip);
            z.AddFileContent("a.txt", "a");
            z.CloseZip();
            // An unknown mode letter throws ArgumentException before anything is opened.
            Assert.Throws<ArgumentException>(() => z.OpenZip(zip, "X"));
            File.SetAttributes(zip, FileAttributes.ReadOnly);
            // The mode is trimmed and case-insensitive, and opening for reading must succeed on a
            // read-only file.
            z.OpenZip(zip, " r ");
            Assert.Equal(1, z.GetFileCount());
            z.CloseZip();
            // An empty mode opens the archive for reading only, so DeleteFile throws
            // NotSupportedException.
            z.OpenZip(zip, "");
            Assert.Throws<NotSupportedException>(() => z.DeleteFile("a.txt"));
            z.CloseZip();
        }

        [Fact]
        public void FolderIsZippedAndUnzipped()
        {
            string d = Stub.TempDir();
            Directory.CreateDirectory(Path.Combine(d, "src/sub"));
            File.WriteAllText(Path.Combine(d, "src/sub/b.txt"), "beta");
            Script.Run(
                "z = CREATEOBJECT(\"BrineNor.Utils.Zip2\")",
                $"z.ZipFolder(\"{d}/src\", \"{d}/f.zip\")",
                $"z.UnzipFolder(\"{d}/f.zip\", \"{d}/dst\")");
            // The subfolder survives the round trip: src/sub/b.txt comes back as dst/sub/b.txt.
            Assert.Equal("beta", File.ReadAllText(Path.Combine(d, "dst/sub/b.txt")));
        }
    }
}
