/*
 * Plain data models for invoices and quotes, payments, dashboard figures and receivables. Facture
 * stores none of its totals: TotalHT, TVA, stamp duty, TTC and the VAT breakdown are recomputed on
 * every read from Lignes, Client and ModeReglement, so changing any of them changes every total at
 * once. Reglement points to its whole Facture object, while ReglementDetail and LigneCreance are
 * flat display rows that carry invoice and client numbers and names copied into them. LigneCreance
 * works out its balance and days overdue from the amounts it is given and today's date.
 */
namespace FacturationDZ.Models
{
    // ---------------------------------------------------------------
    // FACTURE / DEVIS
    public class Facture
    {
        public int      Id            { get; set; }
        public string   Numero        { get; set; }
        public DateTime Date          { get; set; } = DateTime.Today;
        /// <summary>
        /// Null means no due date, which LigneCreance turns into zero days overdue.
        /// </summary>
        public DateTime? DateEcheance { get; set; }      // échéance de règlement (→ impayés)
        public Client   Client        { get; set; }
        public TypeFacture Type       { get; set; }
        public string?  Reference     { get; set; }
        public string?  Observations  { get; set; }
        public List<LigneFacture> Lignes { get; set; } = new();
        public StatutFacture Statut   { get; set; }
        public int?     DevisSourceId { get; set; }  // si conversion depuis un devis
        public int?     FactureOrigineId { get; set; }
        public string?  FactureOrigineNumero { get; set; }
        /// <summary>
        /// With this default the stamp duty stays 0 until the mode is set to the exact string
        /// "Espèces".
        /// </summary>
        public string   ModeReglement { get; set; } = "Virement bancaire";
        public int?             CompteBancaireId { get; set; }
        public CompteBancaire?  CompteBancaire   { get; set; }

        // Totaux calcules
        public decimal TotalHT       => Lignes.Sum(l => l.MontantNetHT);
        public decimal TotalRemise   => Lignes.Sum(l => l.MontantRemise);
        public decimal TotalTVA      => Lignes.Sum(l => l.MontantTVA);
        /// <summary>
        /// The stamp itself depends on TotalHT. Example: HT 100 000, TVA 19 000, cash payment,
        /// client not exempt gives stamp 1 000 and TTC 120 000.
        /// </summary>
        public decimal TotalTTC      => TotalHT + TotalTVA + MontantTimbre;

        // Timbre fiscal DZ : 1 % de l'HT, plafonné à 20 000 DA
        // Règle : exonéré si le client est exonéré OU si le règlement n'est pas en espèces
        public static readonly decimal TauxTimbre    = 0.01m;
        public static readonly decimal PlafondTimbre = 20000m;

        public decimal MontantTimbre
        {
            get
            {
                // A null client, an exempt client, or any mode other than the exact,
                // case-sensitive "Espèces" gives no stamp.
                if (Client == null || Client.ExonereDeTimbre) return 0m;
                if (ModeReglement != "Espèces") return 0m;
                // The 1 % is rounded to two decimals before the cap, using Math.Round's default
                // round-half-to-even. Examples: HT 150 000 gives 1 500; HT 3 000 000 gives 30 000,
                // capped to 20 000.
                return Math.Min(Math.Round(TotalHT * TauxTimbre, 2), PlafondTimbre);
            }
        }

        // Ventilation TVA par taux
        public Dictionary<decimal, (decimal BaseHT, decimal TVA)> VentilationTVA
        {
            get
            {
                // A new dictionary is built on every read, and no lines gives an empty one.
                // Decimal keys compare by value, so 19 and 19.00 fall in the same bucket. Example:
                // lines at 19 % with net HT 1 000 and 500 plus one at 9 % with 200 give {19: (1
                // 500, sum of their TVA), 9: (200, its TVA)}.
                var dict = new Dictionary<decimal, (decimal, decimal)>();
                foreach (var l in Lignes)
                {
                    // The first line at a given rate seeds a zero pair so that the read on the
                    // next line always finds a key.
                    if (!dict.ContainsKey(l.TauxTVA))
                        dict[l.TauxTVA] = (0, 0);
                    var cur = dict[l.TauxTVA];
                    dict[l.TauxTVA] = (cur.Item1 + l.MontantNetHT, cur.Item2 + l.MontantTVA);
                }
                return dict;
            }
        }
    }

    // ---------------------------------------------------------------
    // RÈGLEMENTS
    public class Reglement
    {
        public int      Id        { get; set; }
        /// <summary>
        /// Holds the invoice object itself rather than an id, so the payment reaches the invoice's
        /// totals directly.
        /// </summary>
        public Facture  Facture   { get; set; }
        public decimal  Montant   { get; set; }
        public ModeReglement Mode { get; set; }
        public string?  Reference { get; set; }
        public string?  Banque    { get; set; }
        public DateTime Date      { get; set; } = DateTime.Today;
    }

    /// <summary>
    /// Vue aplatie d'un règlement, enrichie de la facture et du client —
    /// ne correspond pas directement à une table ; sert uniquement à l'affichage/état.
    /// </summary>
    public class ReglementDetail
    {
        public int      Id        { get; set; }
        public DateTime Date      { get; set; }
        public decimal  Montant   { get; set; }
        public ModeReglement Mode { get; set; }
        public string?  Reference { get; set; }
        public string?  Banque    { get; set; }
        public int      FactureId { get; set; }
        public string   FactureNumero { get; set; }
        public int      ClientId  { get; set; }
        public string   ClientNom { get; set; }
    }

    // ---------------------------------------------------------------
    // TABLEAU DE BORD / STATISTIQUES
    public class DashboardStats
    {
        public int         NbFacturesMois    { get; set; }
        public int         NbFacturesTotal   { get; set; }
        public decimal     CaMois            { get; set; }
        public decimal     CaAnnee           { get; set; }
        public decimal     MontantImpaye     { get; set; }       // solde restant total réellement dû
        public int         NbClients         { get; set; }
        public int         NbDevisEnAttente  { get; set; }
        public decimal     TotalEspeces      { get; set; }       // total des règlements en espèces sur la période filtrée
        public List<BanqueTotal> TotalsParBanque { get; set; } = new();
        public List<Facture> DernieresFactures { get; set; } = new();
    }

    /// <summary>
    /// One entry of DashboardStats.TotalsParBanque; Banque starts as an empty string, never null.
    /// </summary>
    public class BanqueTotal
    {
        public string  Banque   { get; set; } = "";
        public decimal Montant  { get; set; }
    }

    // ---------------------------------------------------------------
    // CRÉANCES / IMPAYÉS — une facture non entièrement réglée
    public class LigneCreance
    {
        public int       FactureId   { get; set; }
        public string    FactureNumero { get; set; } = "";
        public DateTime  Date        { get; set; }
        public DateTime? DateEcheance { get; set; }
        public string    ClientNom   { get; set; } = "";
        public int       ClientId    { get; set; }
        public decimal   TotalTTC    { get; set; }
        public decimal   TotalRegle  { get; set; }
        public decimal   TotalAvoir  { get; set; }
        /// <summary>
        /// The balance is not clamped. Example: TTC 119 000, paid 50 000, credit notes 9 000 gives
        /// 60 000, and overpayment gives a negative balance.
        /// </summary>
        public decimal   Solde       => Math.Round(TotalTTC - TotalRegle - TotalAvoir, 2);
        /// <summary>Jours de retard par rapport à l'échéance (0 si pas d'échéance ou pas encore échue).</summary>
        public int JoursRetard => (DateEcheance.HasValue && DateEcheance.Value.Date < DateTime.Today)
            ? (DateTime.Today - DateEcheance.Value.Date).Days
            : 0;
    }
}
