/*
 * Tax rate entry with a label and active and default flags.
 */
#nullable disable
namespace FacturationDZ.Models
{
    public class Taxe
    {
        public int    Id        { get; set; }
        public decimal Taux     { get; set; }
        /// <summary>Libellé court de la taxe.</summary>
        public string Libelle   { get; set; } = "";
        public bool   Actif     { get; set; } = true;
        public bool   EstParDefaut { get; set; } = false;

        /// <summary>
        /// The rate drops trailing zeros, so Libelle TVA with Taux 9.50 gives 'TVA (9.5 %)'.
        /// </summary>
        public override string ToString() => $"{Libelle} ({Taux:0.##} %)";
    }
}
