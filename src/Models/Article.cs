/*
 * Catalogue item that an invoice line can reference next to its own designation, unit, price and
 * rate.
 */
#nullable disable
namespace FacturationDZ.Models
{
    public class Article
    {
        public int    Id            { get; set; }
        public string Code          { get; set; }
        public string Designation   { get; set; }
        public string Unite         { get; set; }
        public decimal PrixUnitaireHT { get; set; }
        /// <summary>
        /// New articles start at a 19% rate. ExonereTVA is a flag separate from TauxTVA.
        /// </summary>
        public decimal TauxTVA      { get; set; } = 19m;
        public bool   ExonereTVA    { get; set; }
    }
}
