using System;
using System.Runtime.InteropServices;

namespace BrineNor.JPK.Interfaces
{
    /// <summary>
    /// Differs from IJpkDoc's GUID only in its first byte; each COM interface needs its own unique
    /// GUID.
    /// </summary>
    [Guid("2B598B2D-D649-E611-9BFD-9C2A70829EDB")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IJpkUpo
    {
        /// <summary>
        /// Result of GetUPO operation.
        /// </summary>
        int Code { get; }
        /// <summary>
        /// Description of result.
        /// </summary>
        string Description { get; }
        /// <summary>
        /// Parsed timestamp of UPO.
        /// </summary>
        DateTime Timestamp { get; }
        /// <summary>
        /// Full UPO document.
        /// </summary>
        string Upo { get; }
        /// <summary>
        /// Initializes connection parameters
        /// </summary>
        /// <param name="gate">TEST or PROD</param>
        void Connect(string gate);
        /// <summary>
        /// Results come back through Code, Description and the other properties, not through a
        /// return value.
        /// </summary>
        void GetStatus(string referenceNumber);
        /// <summary>
        /// Returns full unsigned SOAP envelope, suitable for manual using.
        /// </summary>
        string GetUpoDA(string refid);
        /// <summary>
        /// Like GetStatus, this reports through the properties rather than a return value.
        /// </summary>
        void GetStatusDA(string refid);
        /// <summary>
        /// Read after a status call, together with Code and Description.
        /// </summary>
        string Details { get; }
    }
}
