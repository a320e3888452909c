// Stand-in for the UBD document services UslugiUBD (hosts bramka.e-deklaracje.mf.gov.pl and
// test-bramka.edeklaracje.gov.pl, path /uslugi/ubd/), SOAP 1.1 document/literal as BrineNor.eDek's UslugiUBD
// proxies send it (SOAPAction urn:<operation>, messages in https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd):
// WyslijDokument, WyslijDokumentZbiorczy, WyslijPismoOgolne (signed), WyslijNiepodpisanyDokument,
// WyslijNiepodpisanyDokumentZbiorczy (with authorising data) and PobierzUpo; the production host offers only
// the collective ones and PobierzUpo. Validating, keeping and the UPO are the gateway stand-in's (Gateway.cs).
namespace BrineNor.Stubs
{
    public class Ubd : Gateway
    {
        public Ubd(bool production) : base("/uslugi/ubd", "https://bramka.e-deklaracje.mf.gov.pl/ubd/xsd", "Dokument", null, "NumerReferencyjny", "Upo", "Status", "StatusOpis")
        {
            if (!production) Add("WyslijDokument", "DokumentPytanie", "DokumentOdpowiedz", Kind.Signed);
            Add("WyslijDokumentZbiorczy", "DokumentPytanie", "DokumentOdpowiedz", Kind.Signed);
            if (!production) Add("WyslijNiepodpisanyDokument", "DokumentPytanie", "DokumentOdpowiedz", Kind.Unsigned);
            Add("WyslijNiepodpisanyDokumentZbiorczy", "DokumentPytanie", "DokumentOdpowiedz", Kind.Unsigned);
            if (!production) Add("WyslijPismoOgolne", "DokumentPytanie", "DokumentOdpowiedz", Kind.Signed);
            Add("PobierzUpo", "PobierzUpoPytanie", "PobierzUpoOdpowiedz", Kind.Upo);
        }
    }
}
