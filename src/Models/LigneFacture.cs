/*
 * One invoice line whose amounts are recomputed on every read from quantity, price, discount and
 * rate, without rounding.
 */
#nullable disable
namespace FacturationDZ.Models
{
    public class LigneFacture
    {
        public int    Ordre          { get; set; }
        public Article Article       { get; set; }
        public string Designation    { get; set; }
        public decimal Quantite      { get; set; }
        public string Unite          { get; set; }
        public decimal PrixUnitaireHT { get; set; }
        public decimal RemisePct     { get; set; } = 0m;
        public decimal TauxTVA       { get; set; }
        /// <summary>
        /// The discount applies before VAT. For example, 3 × 1000 at 10% off and 19% VAT gives 3000
        /// gross, 300 discount, 2700 net, 513 VAT and 3213 total.
        /// </summary>
        public decimal MontantBrutHT => Quantite * PrixUnitaireHT;
        public decimal MontantRemise => MontantBrutHT * RemisePct / 100m;
        public decimal MontantNetHT  => MontantBrutHT - MontantRemise;
        public decimal MontantTVA    => MontantNetHT * TauxTVA / 100m;
        public decimal MontantTTC    => MontantNetHT + MontantTVA;
    }
}
