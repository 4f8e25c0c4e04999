/*
 * Bank account whose details PdfFactureService prints in the page footer.
 */
#nullable disable
namespace FacturationDZ.Models
{
    public class CompteBancaire
    {
        public int    Id          { get; set; }
        public string Banque      { get; set; }
        public string Agence      { get; set; }
        public string RIB         { get; set; }
        public string IBAN        { get; set; }
        public string Swift       { get; set; }
        public bool   EstParDefaut { get; set; } = false;

        /// <summary>
        /// A blank Banque becomes (Compte sans nom), and a filled Agence follows after an em dash,
        /// so Banque X with Agence Y gives 'X — Y'.
        /// </summary>
        public override string ToString()
        {
            string nom = string.IsNullOrWhiteSpace(Banque) ? "(Compte sans nom)" : Banque;
            if (!string.IsNullOrWhiteSpace(Agence)) return $"{nom} — {Agence}";
            return nom;
        }
    }
}
