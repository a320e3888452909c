using System.IO;
using BrineNor.Stubs;

namespace BrineNor.Tests
{
    /// <summary>The in-process stand-in server on a free port, with the redirect to it registered once.</summary>
    public static class Stub
    {
        public static readonly StubServer Server = start();

        private static StubServer start()
        {
            var s = new StubServer();
            s.Start();
            Redirect.Register(s.Address);
            return s;
        }

        /// <summary>A new empty folder for one test's files.</summary>
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "brinenor-" + Path.GetRandomFileName());
            Directory.CreateDirectory(d);
            return d;
        }
    }
}
