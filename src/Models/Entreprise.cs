/*
 * Supplier profile that PdfFactureService prints in the header, the FOURNISSEUR card and the
 * footer.
 */
#nullable disable
namespace FacturationDZ.Models
{
    public class Entreprise
    {
        public string RaisonSociale  { get; set; }
        public string Adresse        { get; set; }
        public string Wilaya         { get; set; }
        public string NIF            { get; set; }
        public string NIS            { get; set; }
        public string RC             { get; set; }
        public string AI             { get; set; }
        public string NIN            { get; set; }
        public string Telephone      { get; set; }
        public string Email          { get; set; }
        public string SiteWeb        { get; set; }
        /// <summary>
        /// The PDF footer takes its bank details from CompteBancaire, not from IBAN and Banque
        /// here.
        /// </summary>
        public string IBAN           { get; set; }
        public string Banque         { get; set; }
        public bool   AssujettieALaTVA { get; set; } = true;
        public bool   AssujettieAuTimbre { get; set; } = true;
        /// <summary>
        /// Printed as a logo only when this path points to an existing file that loads as an image.
        /// </summary>
        public string LogoPath       { get; set; }
    }
}
