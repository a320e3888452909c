/*
 * Declares a COM-visible dual interface for requesting, loading and verifying receipts, with
 * status and verification results exposed as read-only properties.
 */
using System;
using System.Runtime.InteropServices;

namespace BrineNor.eDek
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("4F1E5F9C-F756-474B-999F-F2619E8E60F3")]
    public interface IeDekUpo
    {
        void Connect(string pxy = "", string usr = "", string pwd = "");
        /// <summary>
        /// Both request methods take the reference number as text and default typ to "T".
        /// </summary>
        void RequestGateUpo(string refid, string typ = "T");
        void RequestUbdUpo(string refid, string typ = "T");
        int Status { get; }
        String StatusDescription { get; }
        string GetSignedUpo();
        void LoadSignedUpo(String supo);
        Boolean VerifyUpo();
        string GetUpo();
        string GetSigningCertificate();
        bool VeryficationStatus { get; }
        string VeryficationStatusDescription { get; }
        DateTime SigningTime { get; }
        DateTime ConvertDate(string upoDataWplyniecia);
    }
}
