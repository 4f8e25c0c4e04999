/*
 * Customer record shown on the CLIENT / ACHETEUR card. A document without a client gets a
 * placeholder instead.
 */
#nullable disable
namespace FacturationDZ.Models
{
    public class Client
    {
        public int Id              { get; set; }
        public string Code         { get; set; }
        /// <summary>
        /// The PDF prints only the name, address, wilaya and the five identifiers. Code, phone and
        /// email do not appear on it.
        /// </summary>
        public string RaisonSociale { get; set; }
        public string Adresse      { get; set; }
        public string Wilaya       { get; set; }
        public string NIF          { get; set; }
        public string NIS          { get; set; }
        public string RC           { get; set; }
        public string AI           { get; set; }
        public string NIN          { get; set; }
        public string Telephone    { get; set; }
        public string Email        { get; set; }
        public TypeClient Type     { get; set; }
        /// <summary>
        /// Indique que la facture pour ce client ne doit pas inclure le timbre fiscal.
        /// </summary>
        public bool ExonereDeTimbre { get; set; } = false;
    }
}
