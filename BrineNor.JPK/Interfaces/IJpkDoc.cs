using System;
using System.Runtime.InteropServices;

namespace BrineNor.JPK.Interfaces
{
    /// <summary>
    /// Fixed COM identity; COM clients bind to this GUID and to the member order, so changing
    /// either breaks existing callers.
    /// </summary>
    [Guid("2A598B2D-D649-E611-9BFD-9C2A70829EDB")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IJpkDoc
    {
        /// <summary>
        /// Przypisuje plik JPK do obiektu.
        /// </summary>
        /// <param name="xdata">Dane xml</param>
        void LoadXml(string xdata);
        /// <summary>
        /// Przypisuje plik JPK do obiektu.
        /// </summary>
        /// <param name="file">Ścieżka dostępu do pliku XML lub zip</param>
        /// <param name="encoding">Kodowanie pliku XML: domyślnie UTF-8</param>
        void LoadFile(string file, string encoding);
        /// <summary>
        /// Type of file: JPK_FA, JPK_MAG, JPK_WB
        /// </summary>
        string JpkType { get; }
        /// <summary>
        /// KodFormularza of file
        /// </summary>
        string KodFormularza { get; }
        /// <summary>
        /// KodSystemowy of file
        /// </summary>
        string KodSystemowy { get; }
        /// <summary>
        /// WersjaSchemy of file
        /// </summary>
        string WersjaSchemy { get; }
        /// <summary>
        /// Returns InitUpload for signing
        /// </summary>
        string GetInit();

        /// <summary>
        /// Result of send operation.
        /// </summary>
        int Code { get; }
        /// <summary>
        /// Description of result.
        /// </summary>
        string Description { get; }
        /// <summary>
        /// Reference id.
        /// </summary>
        string RefId { get; }
        /// <summary>
        /// Full signed SOAP envelope sending, suitable for manual using.
        /// </summary>
        /// <param name="data_urodzenia">yyyy-MM-dd</param>
        [Obsolete("use SetDA()")]
        string SendJpkWithDA(string imie, string nazwisko, string data_urodzenia, string pesel, string email, string kwota, string fileName);
        /// <summary>
        /// Kept for existing COM callers; new code passes the same DA values through SetDA() and
        /// SendJpk().
        /// </summary>
        [Obsolete("use SetDA()")]
        bool SendJpkDA(string imie, string nazwisko, DateTime data_urodzenia, string nip, string email, decimal kwota, string fileName);
        /// <summary>
        /// Sets DA parameters
        /// </summary>
        /// <param name="nip">required</param>
        /// <param name="data_urodzenia">yyyy-MM-dd</param>
        void SetDA(string nip, string pesel,string imie, string nazwisko, DateTime data_urodzenia, decimal kwota);
        /// <summary>
        /// Resets what SetDA() stored, so a later SendJpk() does not reuse the previous DA values.
        /// </summary>
        void ClearDA();
        /// <summary>
        /// Initializes connection parameters
        /// </summary>
        /// <param name="gate">TEST or PROD</param>
        void Connect(string gate);
        /// <summary>
        /// Sends JPK in V2 protocol, DA needs to be passed via SetDA()
        /// </summary>
        /// <param name="signedInit">Use GetInit() for signing</param>
        bool SendJpk(string signedInit);


        /// <summary>
        /// Dual interface: members are dispatched by position as well as by name, so new members go
        /// at the end and none are reordered.
        /// </summary>
        void SetCertificate(string cert);

        void SetJpkType(string jpkType);
        /// <summary>
        /// Part of the COM contract; callers end their use of the object through this call.
        /// </summary>
        void Close();
    }
}
