using System.IO;
using BrineNor.Host;

namespace BrineNor.Tests
{
    /// <summary>Runs script lines through the example host, as the desktop program would.</summary>
    public static class Script
    {
        public static string Run(params string[] lines)
        {
            var sw = new StringWriter();
            var host = new Program(sw);
            foreach (var l in lines) host.Run(l);
            return sw.ToString().Replace("\r", "");
        }
    }
}
