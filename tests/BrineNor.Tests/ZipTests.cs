/*
 * Exercises the Zip archive object, which holds entries in memory. It can be saved to or read from
 * Base64 text or a file. Single entries can be extracted to a folder or opened, and whole files
 * can be zipped by a pattern or unzipped into a folder. The checks cover Polish file names,
 * pattern matching that stays in one folder, and entries whose names point outside the target
 * folder.
 */
using System;
using System.IO;
using BrineNor.Utils;
using Xunit;

namespace BrineNor.Tests
{
    public class ZipTests
    {
        [Fact]
        public void ArchiveRoundTripsThroughBase64AndFile()
        {
            string d = Stub.TempDir();
            File.WriteAllText(Path.Combine(d, "żółw.txt"), "treść");
            Directory.CreateDirectory(Path.Combine(d, "out"));
            // SaveFile takes the entry name and a target folder, writing out/żółw.txt. DeleteFile
            // and SaveToFile act on the archive loaded from Base64, and CloseZip comes before
            // ReadFromFile reloads it.
            string outp = Script.Run(
                "z = CREATEOBJECT(\"BrineNor.Utils.Zip\")",
                $"z.AddFile(\"{d}/żółw.txt\")",
                "z.AddFileAsBase64(\"dane.txt\", \"QUJD\")",
                "? z.GetFileCount(), z.GetFileList()",
                "b = z.ToBase64()",
                "r = CREATEOBJECT(\"BrineNor.Utils.Zip\")",
                "r.ReadFromBase64(b)",
                $"r.SaveFile(\"żółw.txt\", \"{d}/out\")",
                "r.DeleteFile(\"dane.txt\")",
                $"r.SaveToFile(\"{d}/z.zip\")",
                "r.CloseZip()",
                $"r.ReadFromFile(\"{d}/z.zip\")",
                "? r.GetFileList(), r.GetZipSize()");
            Assert.Equal($"2\nżółw.txt\ndane.txt\nżółw.txt\n{new FileInfo(Path.Combine(d, "z.zip")).Length}\n", outp);
            Assert.Equal("treść", File.ReadAllText(Path.Combine(d, "out/żółw.txt")));
        }

        [Fact]
        public void EntryOutsideTheFolderIsRefused()
        {
            string d = Stub.TempDir();
            var z = new Zip();
            z.AddFileAsBase64("../evil.txt", "QUJD");
            z.AddFileAsBase64("ok.txt", "QUJD");
            // An entry named ../evil.txt would land outside the target folder, so both SaveFile
            // and UnzipFiles throw IOException.
            Assert.Throws<IOException>(() => z.SaveFile("../evil.txt", Path.Combine(d, "out")));
            z.SaveToFile(Path.Combine(d, "bad.zip"));
            Assert.Throws<IOException>(() => z.UnzipFiles(Path.Combine(d, "bad.zip"), Path.Combine(d, "out")));
            Assert.False(File.Exists(Path.Combine(d, "evil.txt")));
            // ok.txt must not be written either, so a single bad entry fails the whole extraction.
            Assert.False(File.Exists(Path.Combine(d, "out/ok.txt")));
        }

        [Fact]
        public void FilesOfAPatternAreZippedAndUnzipped()
        {
            string d = Stub.TempDir();
            Directory.CreateDirectory(Path.Combine(d, "src/sub"));
            File.WriteAllText(Path.Combine(d, "src/a.txt"), "a");
            File.WriteAllText(Path.Combine(d, "src/b.xml"), "b");
            File.WriteAllText(Path.Combine(d, "src/sub/c.txt"), "c");
            var z = new Zip();
            // The *.txt pattern matches only the top folder: b.xml is skipped by extension and
            // sub/c.txt by depth, leaving a.txt alone.
            z.ZipFiles(Path.Combine(d, "p.zip"), Path.Combine(d, "src/*.txt"));
            z.UnzipFiles(Path.Combine(d, "p.zip"), Path.Combine(d, "dst"));
            Assert.Equal(new[] { "a.txt" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(d, "dst"), "*", SearchOption.AllDirectories), Path.GetFileName));
        }

        [Fact]
        public void OpenFileExtractsTheEntry()
        {
            string d = Stub.TempDir();
            string cwd = Environment.CurrentDirectory;
            var z = new Zip();
            z.AddFileAsBase64("a.txt", "QUJD");
            z.ReadFromBase64(z.ToBase64());
            // OpenFile writes relative to the current directory, which is changed for this call
            // and restored in finally so other tests are not affected.
            try
            {
                Environment.CurrentDirectory = d;
                z.OpenFile("a.txt");
            }
            finally { Environment.CurrentDirectory = cwd; }
            // The entry is extracted under a folder named "skąd?" in the current directory, and it
            // holds ABC, the decoded form of QUJD.
            Assert.Equal("ABC", File.ReadAllText(Path.Combine(d, "skąd?", "a.txt")));
        }
    }
}
