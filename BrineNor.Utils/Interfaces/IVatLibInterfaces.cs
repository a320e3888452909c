/*
 * COM-exposed interfaces for a nip check, a VAT-number check and a lookup by account, nip or
 * regon, plus IOsoba for person entries. Each is a dual interface with a fixed Guid, so COM
 * clients can bind through the vtable or through IDispatch and stay bound across rebuilds. Results
 * come back through get-only properties: most methods return void, so a client calls one and then
 * reads its properties.
 */
using System;
using System.Runtime.InteropServices;

namespace BrineNor.Utils.Interfaces
{
    /// <summary>
    /// Changing this Guid changes the interface identity that registered COM clients use.
    /// </summary>
    [Guid("877A27CD-111A-4B68-BD9B-D216348E4222")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INIPChecker
    {
        void CheckNip(string nip);
        string Kod { get; }
        string Komunikat { get; }
    }


    [Guid("902BF38D-FEDC-4D1A-AA7B-23AC23BF31E9")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IOsoba
    {
        string Imie { get; }
        string Nazwa { get; }
        string Nazwisko { get; }
        string Nip { get; }
        string Pesel { get; }
    }

    [Guid("AC95F4CD-66F9-488E-86EB-ECEFAC32EFE2")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IVatUEChecker
    {
        /// <summary>
        /// Returns a bool and also exposes IsValid, Name, Address and the other outcome properties,
        /// which are read after the call.
        /// </summary>
        bool CheckVatID(string countryCode, string vatNumber);
        bool IsValid { get; }
        string Name { get; }
        string Address { get; }
        DateTime DateCheck { get; }
        string UserError { get; }
        string RequestIdentifier { get; }
        /// <summary>
        /// Same check with the requester's country code and VAT number added.
        /// </summary>
        bool CheckVatIDWithRequester(string countryCode, string vatNumber, string requesterCountryCode, string requesterVatNumber);
    }

    [Guid("70A5771D-C1FB-4A47-BAAC-0CD0E3896E91")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IWPChecker
    {
        string ErrCode { get; }
        string ErrMsg { get; }
        string RequestId { get; }
        string KontoPrzypisane { get; }
        string Nazwa { get; }
        string Adres { get; }
        string Nip { get; }
        string Regon { get; }
        string Krs { get; }
        string StatusVat { get; }
        DateTime DataRejestracji { get; }
        DateTime DataOdmowy { get; }
        string PodstawaOdmowy { get; }
        DateTime DataWykreslenia { get; }
        string PodstawaWykreslenia { get; }
        DateTime DataPrzywrocenia { get; }
        string PodstawaPrzywrocenia { get; }
        bool KontaWirtualne { get; }
        /// <summary>
        /// Arrays cross COM as SAFEARRAYs; IOsoba[] lets a client walk person entries one by one.
        /// </summary>
        string[] NumeryKont { get; }
        IOsoba[] Pelnomocnicy { get; }
        IOsoba[] Prokurenci { get; }
        IOsoba[] Wspolnicy { get; }
        void FindByBankAccount(string account, DateTime date);
        void FindByNip(string nip, DateTime date);
        void FindByRegon(string regon, DateTime date);
        void CheckByNip(string account, string nip, DateTime date);
        DateTime DataZwolnieniaSme { get; }
        DateTime DataZapytania { get; }
        void CheckByRegon(string account, string regon, DateTime date);
        void StatusByNip(string nip, DateTime date);
        /// <summary>
        /// Takes a gate string; none of the lookup methods above takes an address of its own.
        /// </summary>
        void Connect(string gate);
    }
}
