using System.IO;
using Xunit;

namespace BrineNor.Tests
{
    public class Zip2Tests
    {
        [Fact]
        public void ContentRoundTrip()
        {
            string d = Stub.TempDir();
            string outp = Script.Run(
                "z = CREATEOBJECT(\"BrineNor.Utils.Zip2\")",
                "z.CreateZip(\"\")",
                "z.AddFileContent(\"a.txt\", \"zażółć\")",
                "c = z.GetZipContent()",
                "y = CREATEOBJECT(\"BrineNor.Utils.Zip2\")",
                "y.LoadZipContent(c)",
                "? y.GetFileCount(), y.GetFileContent(\"a.txt\")");
            Assert.Equal("1\nzażółć\n", outp);
        }
    }
}
