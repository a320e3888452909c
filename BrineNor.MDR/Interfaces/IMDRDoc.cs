/*
 * Dual COM interface for sending a document. Set Email and NazwaPliku, load the document and
 * signatures, call Connect, then SendMdr, and afterwards read RefId, Status and StatusDescription.
 */
namespace BrineNor.MDR.Interfaces
{
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("A09FAF2E-1508-4048-B801-D817885FEA91")]
    public interface IMDRDoc
    {
        string Email { get; set; }
        string NazwaPliku { get; set; }

        string RefId { get; }
        string Status { get; }
        string StatusDescription { get; }

        void LoadDocument(string doc);
        void LoadSignature(string sig);
        void Connect(string gate);
        bool SendMdr();
    }
}
