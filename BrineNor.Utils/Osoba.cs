/*
 * Turns a person entry from a WL search result into a read-only IOsoba and replaces every missing
 * field with an empty string, so callers never read null from it.
 */
using BrineNor.Utils.Interfaces;

namespace BrineNor.Utils
{
    public class Osoba : IOsoba
    {
        public Osoba(Contracts.FindResponse.EntityPerson item)
        {
            this.Nazwa = item.CompanyName ?? "";
            this.Nazwisko = item.LastName ?? "";
            this.Imie = item.FirstName ?? "";
            this.Nip = item.Nip ?? "";
            this.Pesel = item.Pesel ?? "";
        }

        /// <summary>
        /// This entry type has no company name, so Nazwa is always empty for it.
        /// </summary>
        public Osoba(Contracts.FindResponse.Person item)
        {
            this.Nazwa = "";
            this.Nazwisko = item.LastName ?? "";
            this.Imie = item.FirstName ?? "";
            this.Nip = item.Nip ?? "";
            this.Pesel = item.Pesel ?? "";
        }

        public string Nazwa { get; private set; }
        public string Nip { get; private set; }
        public string Nazwisko { get; private set; }
        public string Imie { get; private set; }
        public string Pesel { get; private set; }
    }
}
