/*
 * Renders a list of unpaid invoice lines into an in-memory landscape A4 PDF and returns its bytes.
 * The constructor builds the fonts once from the company and the shared colours, and `Generer`
 * then uses them throughout. `Generer` writes three blocks in a fixed order: a header table, a
 * three-card summary strip built by `CarteKpi`, and a nine-column data table. The data table gets
 * its header row from `CelluleEnTete`, its invoice rows from `CelluleDonnees`, and ends with a
 * total row.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Font = iTextSharp.text.Font;
using Rectangle = iTextSharp.text.Rectangle;
using FacturationDZ.Models;

namespace FacturationDZ.Services
{
    public class PdfCreancesService
    {
        /// <summary>
        /// May be null; the header then falls back to a fixed name instead of the company name.
        /// </summary>
        private readonly Entreprise? _entreprise;
        private readonly Font _fontTitre;
        private readonly Font _fontSousTitre;
        private readonly Font _fontNormal;
        private readonly Font _fontNormalBold;
        private readonly Font _fontSmall;
        private readonly Font _fontSmallBold;
        private readonly Font _fontWhiteBold;
        private readonly Font _fontDangerBold;

        public PdfCreancesService(Entreprise? entreprise)
        {
            _entreprise = entreprise;
            // Standard Helvetica with Windows-1252 encoding and no embedding. The accented letters
            // and the dash used in the labels are all in that code page.
            var bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
            var bfBold = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);

            // The static colours are initialised before any constructor runs, so they are already
            // set when these fonts are built.
            _fontTitre      = new Font(bfBold, 18f, Font.NORMAL, CouleurPrimaire);
            _fontSousTitre  = new Font(bf,     10f, Font.NORMAL, CouleurGris);
            _fontNormal     = new Font(bf,      9f, Font.NORMAL, CouleurTexte);
            _fontNormalBold = new Font(bfBold,  9f, Font.NORMAL, CouleurTexte);
            _fontSmall      = new Font(bf,      8f, Font.NORMAL, CouleurTexte);
            _fontSmallBold  = new Font(bfBold,  8f, Font.NORMAL, CouleurTexte);
            _fontWhiteBold  = new Font(bfBold,  9f, Font.NORMAL, BaseColor.White);
            _fontDangerBold = new Font(bfBold,  8f, Font.NORMAL, CouleurDanger);
        }

        public byte[] Generer(List<LigneCreance> lignes, string filtreDescription)
        {
            // Margins are in points: 30 left and right, 40 top and bottom. Rotating A4 gives
            // landscape orientation.
            using var ms   = new MemoryStream();
            var document   = new Document(PageSize.A4.Rotate(), 30, 30, 40, 40);
            PdfWriter.GetInstance(document, ms);
            document.Open();

            // ── En-tête ───────────────────────────────────────────────────────
            var table = new PdfPTable(1) { WidthPercentage = 100 };

            // The name comes from `RaisonSociale` when both the company and that property are
            // non-null.
            var cellNom = new PdfPCell(new Phrase(_entreprise?.RaisonSociale ?? "DigiFact", _fontTitre))
            { Border = 0, PaddingBottom = 2 };
            table.AddCell(cellNom);

            // Uses local time at the moment the report is generated.
            var cellDate = new PdfPCell(new Phrase(
                $"Rapport de créances — {DateTime.Now:dd/MM/yyyy à HH:mm}", _fontSousTitre))
            { Border = 0, PaddingBottom = 4 };
            table.AddCell(cellDate);

            // The filter row is only added for non-blank text, so the header has two or three
            // rows.
            if (!string.IsNullOrWhiteSpace(filtreDescription))
            {
                var cellFiltre = new PdfPCell(new Phrase(filtreDescription, _fontSousTitre))
                { Border = 0, PaddingBottom = 10 };
                table.AddCell(cellFiltre);
            }

            document.Add(table);

            // ── Bandeau KPI ───────────────────────────────────────────────────
            decimal total    = lignes.Sum(l => l.Solde);
            // Only lines with a positive `JoursRetard` count as overdue. For example, balances
            // 1000, 500 and 250 with 10, 0 and 3 days give total 1750, an overdue amount of 1250
            // and 2 overdue invoices. An empty list gives zeros everywhere.
            decimal enRetard = lignes.Where(l => l.JoursRetard > 0).Sum(l => l.Solde);
            int nbEnRetard   = lignes.Count(l => l.JoursRetard > 0);

            // Three cards fill exactly one row of this three-column strip.
            var bandeau = new PdfPTable(3) { WidthPercentage = 100, SpacingAfter = 14f };

            // "N2" formats with the current culture's separators, so 1234.5 may print as
            // "1,234.50" or "1 234,50".
            bandeau.AddCell(CarteKpi("Total des créances", total.ToString("N2") + " DA", CouleurPrimaire));
            bandeau.AddCell(CarteKpi("Factures concernées", $"{lignes.Count}  (dont {nbEnRetard} en retard)", CouleurTexte));
            bandeau.AddCell(CarteKpi("Montant en retard d'échéance", enRetard.ToString("N2") + " DA", CouleurDanger));

            document.Add(bandeau);

            // ── Tableau principal ─────────────────────────────────────────────
            var tblData = new PdfPTable(9) { WidthPercentage = 100 };
            // These widths are relative, not percentages. They add up to 102, so the client column
            // gets 20/102, about 19.6% of the width.
            tblData.SetWidths(new float[] { 11, 20, 9, 9, 12, 11, 11, 12, 7 });

            // The nine headers must stay in the same order as the widths and the row cells.
            CelluleEnTete("Facture N°",   Element.ALIGN_LEFT, tblData);
            CelluleEnTete("Client",       Element.ALIGN_LEFT, tblData);
            CelluleEnTete("Date",         Element.ALIGN_LEFT, tblData);
            CelluleEnTete("Échéance",     Element.ALIGN_LEFT, tblData);
            CelluleEnTete("Total TTC (DA)", Element.ALIGN_RIGHT, tblData);
            CelluleEnTete("Réglé (DA)",   Element.ALIGN_RIGHT, tblData);
            CelluleEnTete("Avoir (DA)",   Element.ALIGN_RIGHT, tblData);
            CelluleEnTete("Solde dû (DA)", Element.ALIGN_RIGHT, tblData);
            CelluleEnTete("Retard",       Element.ALIGN_CENTER, tblData);

            // The flag flips per row after sorting, so the first printed row is white and the rows
            // then alternate with the light fill.
            bool fond = false;
            // Sorts the most overdue invoices first, then the oldest invoice date first among
            // equal delays. The caller's list order is not used.
            foreach (var l in lignes.OrderByDescending(l => l.JoursRetard).ThenBy(l => l.Date))
            {
                var fondLigne = fond ? CouleurSecondaire : BaseColor.White;
                fond = !fond;

                tblData.AddCell(CelluleDonnees(l.FactureNumero,                        _fontSmall, Element.ALIGN_LEFT, fondLigne));
                tblData.AddCell(CelluleDonnees(l.ClientNom,                            _fontSmall, Element.ALIGN_LEFT, fondLigne));
                tblData.AddCell(CelluleDonnees(l.Date.ToString("dd/MM/yyyy"),          _fontSmall, Element.ALIGN_LEFT, fondLigne));
                // A missing due date prints a dash.
                tblData.AddCell(CelluleDonnees(l.DateEcheance?.ToString("dd/MM/yyyy") ?? "—", _fontSmall, Element.ALIGN_LEFT, fondLigne));
                tblData.AddCell(CelluleDonnees(l.TotalTTC.ToString("N2"),              _fontSmall, Element.ALIGN_RIGHT, fondLigne));
                tblData.AddCell(CelluleDonnees(l.TotalRegle.ToString("N2"),            _fontSmall, Element.ALIGN_RIGHT, fondLigne));
                tblData.AddCell(CelluleDonnees(l.TotalAvoir.ToString("N2"),            _fontSmall, Element.ALIGN_RIGHT, fondLigne));
                tblData.AddCell(CelluleDonnees(l.Solde.ToString("N2"),                 _fontSmallBold, Element.ALIGN_RIGHT, fondLigne));
                // Invoices with no positive delay show a dash in the normal font. Overdue ones
                // show the day count in red bold.
                tblData.AddCell(CelluleDonnees(
                    l.JoursRetard > 0 ? $"{l.JoursRetard} j" : "—",
                    l.JoursRetard > 0 ? _fontDangerBold : _fontSmall,
                    Element.ALIGN_CENTER, fondLigne));
            }

            // Ligne de total
            var cellLibelleTotal = new PdfPCell(new Phrase("TOTAL", _fontNormalBold))
            {
                Colspan = 7,
                BackgroundColor = CouleurSecondaire,
                Padding = 6,
                HorizontalAlignment = Element.ALIGN_RIGHT
            };
            // Spans the first seven columns so that the total lands under the balance column.
            tblData.AddCell(cellLibelleTotal);

            var cellTotal = new PdfPCell(new Phrase(total.ToString("N2") + " DA", _fontNormalBold))
            {
                BackgroundColor = CouleurSecondaire, Padding = 6,
                HorizontalAlignment = Element.ALIGN_RIGHT
            };
            tblData.AddCell(cellTotal);

            // Fills the ninth column so the total row is complete. iText leaves out an incomplete
            // last row, which would hide the total.
            var cellVide = new PdfPCell(new Phrase("", _fontNormal))
            {
                BackgroundColor = CouleurSecondaire, Padding = 6
            };
            tblData.AddCell(cellVide);

            document.Add(tblData);
            // Closing writes out the end of the PDF, so it must come before `ToArray`. `ToArray`
            // still works on a MemoryStream that has been closed.
            document.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Builds one summary card as a cell holding a one-column inner table: the title above, the
        /// value below.
        /// </summary>
        private PdfPCell CarteKpi(string titre, string valeur, BaseColor couleurValeur)
        {
            var inner = new PdfPTable(1) { WidthPercentage = 100 };
            inner.AddCell(new PdfPCell(new Phrase(titre,  _fontSousTitre)) { Border = 0, PaddingBottom = 4 });
            // A new 12-point font is made for each card so the value can take the caller's colour.
            inner.AddCell(new PdfPCell(new Phrase(valeur, new Font(_fontNormalBold.BaseFont, 12f, Font.NORMAL, couleurValeur))) { Border = 0 });
            var cell = new PdfPCell(inner)
            {
                BackgroundColor = CouleurSecondaire,
                Padding = 10,
                BorderColor = new BaseColor(226, 232, 240)
            };
            return cell;
        }

        private static readonly BaseColor CouleurPrimaire   = new BaseColor(30, 64, 175);
        private static readonly BaseColor CouleurSecondaire = new BaseColor(241, 245, 249);
        private static readonly BaseColor CouleurTexte      = new BaseColor(30, 41, 59);
        private static readonly BaseColor CouleurGris       = new BaseColor(100, 116, 139);
        private static readonly BaseColor CouleurDanger     = new BaseColor(220, 38, 38);

        /// <summary>
        /// Adds the cell straight to the table, unlike `CelluleDonnees`, which returns its cell to
        /// the caller.
        /// </summary>
        private void CelluleEnTete(string texte, int align, PdfPTable tbl)
        {
            var cell = new PdfPCell(new Phrase(texte, _fontWhiteBold))
            {
                BackgroundColor = CouleurPrimaire, Padding = 6,
                HorizontalAlignment = align, VerticalAlignment = Element.ALIGN_MIDDLE
            };
            tbl.AddCell(cell);
        }

        /// <summary>
        /// Static because the font and the background are passed in rather than read from instance
        /// fields.
        /// </summary>
        private static PdfPCell CelluleDonnees(string texte, Font police, int align, BaseColor fondLigne)
        {
            return new PdfPCell(new Phrase(texte, police))
            {
                BackgroundColor = fondLigne, Padding = 5,
                HorizontalAlignment = align, VerticalAlignment = Element.ALIGN_MIDDLE
            };
        }
    }
}
