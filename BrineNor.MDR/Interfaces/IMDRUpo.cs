/*
 * Dual COM interface for fetching a UPO. Set RefId, call Connect, then GetUpo, and read Upo or the
 * status fields.
 */
namespace BrineNor.MDR.Interfaces
{
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("CE60DC82-CBA6-47C0-84EB-301D6D5D6AF1")]
    public interface IMDRUpo
    {
        string RefId { get; set; }
        string Status { get; }
        string StatusDescription { get; }
        string Upo { get; }
        void Connect(string gate);
        bool GetUpo();
    }
}
