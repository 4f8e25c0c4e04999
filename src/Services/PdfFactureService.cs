/*
 * Renders one invoice-type document to an in-memory A4 PDF and returns its bytes. GenererPdf opens
 * an iTextSharp document and stacks the blocks built by the Build methods from top to bottom, with
 * a blank line between each. A PiedDePage page event draws the legal and bank footer on every
 * page, outside that flow. The supplier Entreprise is fixed for each service instance, while the
 * Facture, with its client, lines, totals and bank account, comes in with each call. All blocks
 * share the fonts created once in the constructor and the HeaderCell and DataCell helpers, so
 * every table has the same look.
 */
#nullable disable
using iTextSharp.text;
using iTextSharp.text.pdf;
using Font = iTextSharp.text.Font;
using Rectangle = iTextSharp.text.Rectangle;
using FacturationDZ.Models;

namespace FacturationDZ.Services
{
    /// <summary>
    /// Besides the fonts and the supplier, it keeps no per-document state; each GenererPdf call
    /// creates its own stream, document and writer.
    /// </summary>
    public class PdfFactureService
    {
        /// <summary>
        /// Shared palette. CouleurPrimaire is used for the title font, header cells, the grand
        /// total row and the amount-in-words border. CouleurSecondaire shades the identity cards,
        /// the amount-in-words box and every even line row.
        /// </summary>
        private static readonly BaseColor CouleurPrimaire   = new BaseColor(30, 64, 175);
        private static readonly BaseColor CouleurSecondaire  = new BaseColor(241, 245, 249);
        private static readonly BaseColor CouleurTexte       = new BaseColor(30, 41, 59);
        private static readonly BaseColor CouleurGris        = new BaseColor(100, 116, 139);

        /// <summary>
        /// Set only by InitFonts, which the constructor calls. Every builder reads these fonts, and
        /// _fontSmall is also passed to the footer handler.
        /// </summary>
        private Font _fontTitre;
        private Font _fontSousTitre;
        private Font _fontNormal;
        private Font _fontNormalBold;
        private Font _fontSmall;
        private Font _fontSmallBold;
        private Font _fontWhiteBold;

        /// <summary>
        /// Supplier shown in the header, the FOURNISSEUR card and the footer. The constructor sets
        /// it once.
        /// </summary>
        private readonly Entreprise _entreprise;

        public PdfFactureService(Entreprise entreprise)
        {
            _entreprise = entreprise;
            InitFonts();
        }

        /// <summary>
        /// Builds seven fonts from two Helvetica base fonts that use CP1252 encoding and are not
        /// embedded. The fonts differ only in size, weight and colour.
        /// </summary>
        private void InitFonts()
        {
            var baseFont     = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
            var baseFontBold = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);

            // Boldness comes from the HELVETICA_BOLD base font, which is why every style argument
            // is NORMAL.
            _fontTitre       = new Font(baseFontBold, 20,  Font.NORMAL, CouleurPrimaire);
            _fontSousTitre   = new Font(baseFontBold, 11,  Font.NORMAL, CouleurTexte);
            _fontNormal      = new Font(baseFont,      9f,  Font.NORMAL, CouleurTexte);
            _fontNormalBold  = new Font(baseFontBold,  9f,  Font.NORMAL, CouleurTexte);
            _fontSmall       = new Font(baseFont,      7f,  Font.NORMAL, CouleurGris);
            _fontSmallBold   = new Font(baseFontBold,  7f,  Font.NORMAL, CouleurTexte);
            _fontWhiteBold   = new Font(baseFontBold,  9f,  Font.NORMAL, BaseColor.White);
        }

        // ─────────────────────────────────────────────────────
        // PDF GENERATION
        // ─────────────────────────────────────────────────────

        public byte[] GenererPdf(Facture facture)
        {
            // The whole PDF is built in memory. ToArray is read after doc.Close, so the bytes
            // include the finished file, and a MemoryStream still returns its content once closed.
            using var ms  = new MemoryStream();
            // Margins are 36 pt left and right, 40 pt top and 60 pt bottom. The larger bottom
            // margin keeps the body clear of the band where PiedDePage draws.
            var doc       = new Document(PageSize.A4, 36, 36, 40, 60);
            var writer    = PdfWriter.GetInstance(doc, ms);
            // The page event must be attached before doc.Open, or the first page would have no
            // footer. facture.CompteBancaire may be null, in which case the footer leaves out the
            // bank line.
            writer.PageEvent = new PiedDePage(_entreprise, facture.CompteBancaire, _fontSmall);

            doc.Open();
            // Blocks are added in reading order and flow onto new pages as needed.
            doc.Add(BuildEnTete(facture));
            doc.Add(Chunk.Newline);
            doc.Add(BuildBlocParties(facture));
            doc.Add(Chunk.Newline);
            doc.Add(BuildTableauLignes(facture));
            doc.Add(Chunk.Newline);
            doc.Add(BuildBlocTotaux(facture));
            doc.Add(Chunk.Newline);
            doc.Add(BuildMontantLettres(facture));
            // The observations block and its spacer are skipped when Observations is null, empty
            // or whitespace.
            if (!string.IsNullOrWhiteSpace(facture.Observations))
            {
                doc.Add(Chunk.Newline);
                doc.Add(BuildObservations(facture));
            }
            doc.Add(Chunk.Newline);
            doc.Add(BuildSignature());
            doc.Close();
            return ms.ToArray();
        }

        // ─────────────────────────────────────────────────────
        // EN-TÊTE
        // ─────────────────────────────────────────────────────
        private PdfPTable BuildEnTete(Facture facture)
        {
            // Two borderless columns: 60% for the supplier identity and 40% for the document
            // title, number and dates.
            var table = new PdfPTable(2) { WidthPercentage = 100 };
            table.SetWidths(new float[] { 60f, 40f });

            // Gauche : entreprise (avec logo PNG si défini)
            var gauche = new PdfPCell { Border = Rectangle.NO_BORDER, PaddingBottom = 4f };

            // Tentative d'insertion du logo PNG
            if (!string.IsNullOrWhiteSpace(_entreprise.LogoPath) && System.IO.File.Exists(_entreprise.LogoPath))
            {
                // The logo is tried only when LogoPath names an existing file. ScaleToFit fits it
                // into a 140 by 60 pt box and keeps its proportions, so a 400 by 100 image becomes
                // 140 by 35. Any exception while loading is swallowed, and the cell then shows
                // only the text lines.
                try
                {
                    var logo = iTextSharp.text.Image.GetInstance(_entreprise.LogoPath);
                    logo.ScaleToFit(140f, 60f);  // max 140 pt large, 60 pt haut
                    logo.SpacingAfter = 6f;
                    gauche.AddElement(logo);
                }
                catch { /* image invalide : on passe au texte */ }
            }

            // The company name is always added, even when blank. The other lines appear only when
            // filled, and the phone and email lines get a label in front.
            gauche.AddElement(new Paragraph(_entreprise.RaisonSociale, _fontTitre));
            if (!string.IsNullOrWhiteSpace(_entreprise.Adresse))
                gauche.AddElement(new Paragraph(_entreprise.Adresse, _fontSmall));
            if (!string.IsNullOrWhiteSpace(_entreprise.Wilaya))
                gauche.AddElement(new Paragraph(_entreprise.Wilaya, _fontSmall));
            if (!string.IsNullOrWhiteSpace(_entreprise.Telephone))
                gauche.AddElement(new Paragraph("Tél : " + _entreprise.Telephone, _fontSmall));
            if (!string.IsNullOrWhiteSpace(_entreprise.Email))
                gauche.AddElement(new Paragraph("Email : " + _entreprise.Email, _fontSmall));
            table.AddCell(gauche);

            // Droite : type + numéro + date
            string titre = facture.Type switch
            {
                TypeFacture.Facture    => "FACTURE",
                TypeFacture.AvoirClient=> "AVOIR",
                TypeFacture.ProForma   => "FACTURE PRO FORMA",
                TypeFacture.Devis      => "DEVIS",
                _                      => "DOCUMENT"
            };

            // Type values other than the four listed get the title DOCUMENT. Each paragraph sets
            // its own right alignment, because cells filled with AddElement ignore the cell's
            // HorizontalAlignment.
            var droite = new PdfPCell { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT };
            droite.AddElement(new Paragraph(titre, _fontTitre) { Alignment = Element.ALIGN_RIGHT });
            var pNum = new Paragraph { Alignment = Element.ALIGN_RIGHT };
            pNum.Add(new Chunk("N° ", _fontNormal));
            pNum.Add(new Chunk(facture.Numero, _fontNormalBold));
            droite.AddElement(pNum);
            var pDate = new Paragraph { Alignment = Element.ALIGN_RIGHT };
            pDate.Add(new Chunk("Date : ", _fontNormal));
            // The '/' in this custom pattern is replaced by the current culture's date separator.
            pDate.Add(new Chunk(facture.Date.ToString("dd/MM/yyyy"), _fontNormalBold));
            droite.AddElement(pDate);

            // The due-date line appears only when DateEcheance has a value.
            if (facture.DateEcheance.HasValue)
            {
                var pEch = new Paragraph { Alignment = Element.ALIGN_RIGHT };
                pEch.Add(new Chunk("Échéance : ", _fontNormal));
                pEch.Add(new Chunk(facture.DateEcheance.Value.ToString("dd/MM/yyyy"), _fontNormalBold));
                droite.AddElement(pEch);
            }

            // The reference to the credited invoice is printed only for AvoirClient documents that
            // carry a FactureOrigineNumero. Other types ignore that field.
            if (facture.Type == TypeFacture.AvoirClient && !string.IsNullOrWhiteSpace(facture.FactureOrigineNumero))
            {
                var pOrigine = new Paragraph { Alignment = Element.ALIGN_RIGHT };
                pOrigine.Add(new Chunk("Avoir sur facture N° ", _fontNormal));
                pOrigine.Add(new Chunk(facture.FactureOrigineNumero, _fontNormalBold));
                droite.AddElement(pOrigine);
            }

            table.AddCell(droite);
            return table;
        }

        // ─────────────────────────────────────────────────────
        // BLOC PARTIES
        // ─────────────────────────────────────────────────────
        private PdfPTable BuildBlocParties(Facture facture)
        {
            // Two equal columns, with the supplier card on the left and the client card on the
            // right.
            var table = new PdfPTable(2) { WidthPercentage = 100 };
            table.SetWidths(new float[] { 50f, 50f });

            // Fournisseur
            table.AddCell(BuildCarteIdentite("FOURNISSEUR",
                _entreprise.RaisonSociale, _entreprise.NIF, _entreprise.NIS,
                _entreprise.RC, _entreprise.AI, _entreprise.NIN));

            // Client
            var client = facture.Client ?? new Client { RaisonSociale = "(Client non défini)" };
            // A missing client is replaced by a placeholder that has only a name, so its card
            // shows just that name. The supplier card gets no address or wilaya, since the header
            // already prints them, while the client card passes both.
            table.AddCell(BuildCarteIdentite("CLIENT / ACHETEUR",
                client.RaisonSociale, client.NIF, client.NIS,
                client.RC, client.AI, client.NIN, client.Adresse, client.Wilaya));

            return table;
        }

        /// <summary>
        /// Builds one boxed, shaded identity card: a heading, the name, an optional address and
        /// wilaya, then one 'label : value' line per identifier in the fixed order NIF, NIS, RC,
        /// AI, NIN. Ligne is a local function that appends to the captured cell and skips null or
        /// whitespace values. For example, a client with only NIF and RC gets two identifier lines.
        /// </summary>
        private PdfPCell BuildCarteIdentite(string titre, string raisonSociale,
            string nif, string nis, string rc, string ai,
            string nin = null, string adresse = null, string wilaya = null)
        {
            var cell = new PdfPCell
            {
                Border = Rectangle.BOX,
                BorderColor = new BaseColor(203, 213, 225),
                Padding = 8f,
                BackgroundColor = CouleurSecondaire
            };

            cell.AddElement(new Paragraph(titre, _fontSmallBold) { SpacingAfter = 2f });
            // Unlike the optional lines that follow, the name line is always added.
            cell.AddElement(new Paragraph(raisonSociale, _fontNormalBold) { SpacingAfter = 2f });
            if (!string.IsNullOrWhiteSpace(adresse)) cell.AddElement(new Paragraph(adresse, _fontSmall));
            if (!string.IsNullOrWhiteSpace(wilaya))  cell.AddElement(new Paragraph(wilaya, _fontSmall));
            Ligne("NIF",  nif);
            Ligne("NIS",  nis);
            Ligne("RC",   rc);
            Ligne("AI",   ai);
            Ligne("NIN",  nin);
            return cell;

            void Ligne(string label, string val)
            {
                if (string.IsNullOrWhiteSpace(val)) return;
                var p = new Paragraph();
                p.Add(new Chunk(label + " : ", _fontSmall));
                p.Add(new Chunk(val, _fontSmallBold));
                cell.AddElement(p);
            }
        }

        // ─────────────────────────────────────────────────────
        // TABLEAU DES LIGNES
        // ─────────────────────────────────────────────────────
        private PdfPTable BuildTableauLignes(Facture facture)
        {
            // Seven columns. SetWidths takes relative weights, and these add up to 90, so the
            // Désignation column gets 30/90, one third of the width.
            var table = new PdfPTable(7)
            {
                WidthPercentage = 100,
                SpacingBefore = 6f
            };
            table.SetWidths(new float[] { 8f, 30f, 8f, 10f, 13f, 8f, 13f });

            // En-têtes
            foreach (var h in new[] { "N°", "Désignation", "Unité", "Qté", "P.U. HT", "TVA %", "Total HT" })
                table.AddCell(HeaderCell(h));

            // Row numbers start at 1 and follow the order of facture.Lignes, not
            // LigneFacture.Ordre. Even rows (2, 4, 6 and so on) are shaded. With no lines, the
            // table holds only its header row.
            int i = 1;
            foreach (var ligne in facture.Lignes)
            {
                var bgColor = i % 2 == 0 ? CouleurSecondaire : BaseColor.White;
                table.AddCell(DataCell(i.ToString(),              Element.ALIGN_CENTER, bgColor));
                table.AddCell(DataCell(ligne.Designation,          Element.ALIGN_LEFT,   bgColor));
                table.AddCell(DataCell(ligne.Unite,                Element.ALIGN_CENTER, bgColor));
                // N2 uses the current culture's group and decimal separators, so 1234.5 prints as
                // 1,234.50 under an English culture.
                table.AddCell(DataCell(ligne.Quantite.ToString("N2"),   Element.ALIGN_RIGHT, bgColor));
                table.AddCell(DataCell(ligne.PrixUnitaireHT.ToString("N2"), Element.ALIGN_RIGHT, bgColor));
                // A zero rate prints Exo. Other rates drop trailing zeros, so 19.00 gives 19% and
                // 9.50 gives 9.5%, with the current culture's decimal separator.
                table.AddCell(DataCell(ligne.TauxTVA == 0m ? "Exo" : ligne.TauxTVA.ToString("0.##") + "%", Element.ALIGN_CENTER, bgColor));
                // The last column is the net amount after the line's RemisePct discount. The
                // discount itself has no column.
                table.AddCell(DataCell(ligne.MontantNetHT.ToString("N2"), Element.ALIGN_RIGHT, bgColor));
                i++;
            }
            return table;
        }

        // ─────────────────────────────────────────────────────
        // BLOC TOTAUX (TVA + TTC)
        // ─────────────────────────────────────────────────────
        private PdfPTable BuildBlocTotaux(Facture facture)
        {
            // The left 55% holds the VAT breakdown and the right 45% the totals. Each is a nested
            // table inside a borderless cell.
            var wrapper = new PdfPTable(2) { WidthPercentage = 100 };
            wrapper.SetWidths(new float[] { 55f, 45f });

            // Tableau de ventilation TVA
            var tvaTable = new PdfPTable(3) { WidthPercentage = 100 };
            tvaTable.SetWidths(new float[] { 33f, 33f, 34f });
            tvaTable.AddCell(HeaderCell("Taux TVA"));
            tvaTable.AddCell(HeaderCell("Base HT"));
            tvaTable.AddCell(HeaderCell("Montant TVA"));

            // One row per VentilationTVA entry: the key is the rate, and the value carries BaseHT
            // and TVA. A zero key prints Exonéré.
            foreach (var kv in facture.VentilationTVA)
            {
                var taux = kv.Key == 0m ? "Exonéré" : kv.Key.ToString("0.##") + " %";
                tvaTable.AddCell(DataCell(taux, Element.ALIGN_CENTER, BaseColor.White));
                tvaTable.AddCell(DataCell(kv.Value.BaseHT.ToString("N2"),   Element.ALIGN_RIGHT, BaseColor.White));
                tvaTable.AddCell(DataCell(kv.Value.TVA.ToString("N2"), Element.ALIGN_RIGHT, BaseColor.White));
            }

            // PaddingRight keeps a gap between the breakdown and the totals column.
            var cellTVA = new PdfPCell(tvaTable) { Border = Rectangle.NO_BORDER, PaddingRight = 8f };
            wrapper.AddCell(cellTVA);

            // Totaux
            var tots = new PdfPTable(2) { WidthPercentage = 100 };
            tots.SetWidths(new float[] { 50f, 50f });

            // Local helper that appends one label/amount row to tots, adding the ' DA' suffix to
            // every amount. When grand is set, the row switches to white bold text on
            // CouleurPrimaire.
            void LigneTotal(string label, string val, bool grand = false)
            {
                var f  = grand ? _fontWhiteBold : _fontNormal;
                var f2 = grand ? _fontWhiteBold : _fontNormalBold;
                var bg = grand ? CouleurPrimaire : BaseColor.White;

                var c1 = new PdfPCell(new Phrase(label, f))
                    { BackgroundColor = bg, Border = Rectangle.BOX, BorderColor = new BaseColor(203,213,225), Padding = 4f };
                var c2 = new PdfPCell(new Phrase(val + " DA", f2))
                    { BackgroundColor = bg, Border = Rectangle.BOX, BorderColor = new BaseColor(203,213,225), Padding = 4f,
                      HorizontalAlignment = Element.ALIGN_RIGHT };
                tots.AddCell(c1);
                tots.AddCell(c2);
            }

            // The gross line rebuilds the pre-discount base: with TotalHT 9000 and TotalRemise
            // 1000, it shows 10000. Both discount rows appear only when TotalRemise is positive.
            if (facture.TotalRemise > 0)             LigneTotal("Total Brut HT", (facture.TotalHT + facture.TotalRemise).ToString("N2"));
            if (facture.TotalRemise > 0)             LigneTotal("Remise",        facture.TotalRemise.ToString("N2"));
            LigneTotal("Total HT",   facture.TotalHT.ToString("N2"));
            LigneTotal("Total TVA",  facture.TotalTVA.ToString("N2"));
            // The stamp row is shown only when MontantTimbre is positive. TotalTTC is printed as
            // it comes and is not recomputed from the rows above.
            if (facture.MontantTimbre > 0)           LigneTotal("Timbre fiscal", facture.MontantTimbre.ToString("N2"));
            LigneTotal("TOTAL TTC",  facture.TotalTTC.ToString("N2"), grand: true);

            // Wrapped without a border, so only the inner cells' borders show.
            var cellTots = new PdfPCell(tots) { Border = Rectangle.NO_BORDER };
            wrapper.AddCell(cellTots);

            return wrapper;
        }

        // ─────────────────────────────────────────────────────
        // MONTANT EN LETTRES
        // ─────────────────────────────────────────────────────
        private PdfPTable BuildMontantLettres(Facture facture)
        {
            var table = new PdfPTable(1) { WidthPercentage = 100 };
            // The words come from MontantEnLettres.Convertir applied to TotalTTC, so they follow
            // the grand total row. The caption text is the same for every document type.
            string lettres = MontantEnLettres.Convertir(facture.TotalTTC);
            var cell = new PdfPCell
            {
                Border = Rectangle.BOX,
                BorderColor = CouleurPrimaire,
                Padding = 6f,
                BackgroundColor = CouleurSecondaire
            };
            cell.AddElement(new Paragraph("Arrêtée la présente facture à la somme de :", _fontSmall));
            cell.AddElement(new Paragraph(lettres, _fontNormalBold));
            table.AddCell(cell);
            return table;
        }

        // ─────────────────────────────────────────────────────
        // OBSERVATIONS
        // ─────────────────────────────────────────────────────
        private PdfPTable BuildObservations(Facture facture)
        {
            // GenererPdf calls this only when Observations has non-blank text.
            var table = new PdfPTable(1) { WidthPercentage = 100 };
            var cell = new PdfPCell
            {
                Border = Rectangle.BOX,
                BorderColor = new BaseColor(203, 213, 225),
                Padding = 6f
            };
            cell.AddElement(new Paragraph("Observations / Mode de règlement :", _fontSmallBold));
            cell.AddElement(new Paragraph(facture.Observations, _fontNormal));
            table.AddCell(cell);
            return table;
        }

        // ─────────────────────────────────────────────────────
        // ZONE SIGNATURE
        // ─────────────────────────────────────────────────────
        private PdfPTable BuildSignature()
        {
            // SpacingBefore adds 20 pt above the boxes. Each box has a fixed height of 60 pt, left
            // empty below its caption. The client box sits on the left, the reverse of the parties
            // block.
            var table = new PdfPTable(2) { WidthPercentage = 100, SpacingBefore = 20f };
            table.SetWidths(new float[] { 50f, 50f });

            var cellClient = new PdfPCell
            {
                Border = Rectangle.BOX,
                BorderColor = new BaseColor(203, 213, 225),
                Padding = 6f,
                FixedHeight = 60f
            };
            cellClient.AddElement(new Paragraph("Cachet et signature du client", _fontSmall));
            table.AddCell(cellClient);

            var cellRight = new PdfPCell
            {
                Border = Rectangle.BOX,
                BorderColor = new BaseColor(203, 213, 225),
                Padding = 6f,
                FixedHeight = 60f
            };
            cellRight.AddElement(new Paragraph("Cachet et signature du fournisseur", _fontSmall));
            table.AddCell(cellRight);

            return table;
        }

        // ─────────────────────────────────────────────────────
        // HELPERS
        // ─────────────────────────────────────────────────────
        private PdfPCell HeaderCell(string text) =>
            new PdfPCell(new Phrase(text, _fontWhiteBold))
            {
                BackgroundColor     = CouleurPrimaire,
                Border              = Rectangle.BOX,
                BorderColor         = BaseColor.White,
                Padding             = 5f,
                HorizontalAlignment = Element.ALIGN_CENTER
            };

        /// <summary>
        /// Body cell in _fontNormal with the border colour used across the document. Callers pass
        /// the alignment constant and the background, which is how line rows get their alternate
        /// shading.
        /// </summary>
        private PdfPCell DataCell(string text, int align, BaseColor bg) =>
            new PdfPCell(new Phrase(text, _fontNormal))
            {
                BackgroundColor     = bg,
                Border              = Rectangle.BOX,
                BorderColor         = new BaseColor(203, 213, 225),
                Padding             = 4f,
                HorizontalAlignment = align
            };
    }

    // ─────────────────────────────────────────────────────
    // PIED DE PAGE
    // ─────────────────────────────────────────────────────
    internal class PiedDePage : PdfPageEventHelper
    {
        /// <summary>
        /// Supplier and account are read again on every page, so each page's footer is the same
        /// apart from the page number.
        /// </summary>
        private readonly Entreprise _ent;
        private readonly CompteBancaire _compte;
        private readonly Font _fontSmall;

        public PiedDePage(Entreprise ent, CompteBancaire compte, Font fontSmall)
        {
            _ent      = ent;
            _compte   = compte;
            _fontSmall = fontSmall;
        }

        /// <summary>
        /// iText calls this at the end of each page. It draws straight onto DirectContent, so the
        /// footer takes no space from the body. y sits 20 pt below the bottom margin: with Bottom
        /// at 60, y is 40, the rule is at 52, the legal line at 44, and the bank line and page
        /// number at 34.
        /// </summary>
        public override void OnEndPage(PdfWriter writer, Document document)
        {
            var cb = writer.DirectContent;
            float y = document.Bottom - 20f;

            // Ligne séparatrice
            cb.SetLineWidth(0.5f);
            // Same border colour as the table cells.
            cb.SetColorStroke(new BaseColor(203, 213, 225));
            cb.MoveTo(document.Left, y + 12f);
            cb.LineTo(document.Right, y + 12f);
            cb.Stroke();

            // Infos légales
            var info = new System.Text.StringBuilder();
            // Starts with the company name, then appends each filled identifier after ' | '. NIN
            // is not part of this line.
            info.Append(_ent.RaisonSociale);
            if (!string.IsNullOrWhiteSpace(_ent.NIF))  info.Append($" | NIF : {_ent.NIF}");
            if (!string.IsNullOrWhiteSpace(_ent.NIS))  info.Append($" | NIS : {_ent.NIS}");
            if (!string.IsNullOrWhiteSpace(_ent.RC))   info.Append($" | RC : {_ent.RC}");
            if (!string.IsNullOrWhiteSpace(_ent.AI))   info.Append($" | AI : {_ent.AI}");

            // Centred on the midpoint between the left and right margins, with no rotation.
            ColumnText.ShowTextAligned(cb, Element.ALIGN_CENTER,
                new Phrase(info.ToString(), _fontSmall),
                (document.Left + document.Right) / 2f, y + 4f, 0);

            // Infos banque (bas centre)
            if (_compte != null &&
                (!string.IsNullOrWhiteSpace(_compte.IBAN) || !string.IsNullOrWhiteSpace(_compte.RIB)))
            {
                // The bank line is drawn only when an account is set and has a RIB or an IBAN.
                // 'Banque : ' is followed by the bank name even if it is blank, then the agency in
                // parentheses, then each remaining filled identifier after ' | '.
                var banque = new System.Text.StringBuilder();
                banque.Append("Banque : ").Append(_compte.Banque);
                if (!string.IsNullOrWhiteSpace(_compte.Agence))
                    banque.Append(" (").Append(_compte.Agence).Append(')');
                if (!string.IsNullOrWhiteSpace(_compte.RIB))
                    banque.Append(" | RIB : ").Append(_compte.RIB);
                if (!string.IsNullOrWhiteSpace(_compte.IBAN))
                    banque.Append(" | IBAN : ").Append(_compte.IBAN);
                if (!string.IsNullOrWhiteSpace(_compte.Swift))
                    banque.Append(" | Swift : ").Append(_compte.Swift);

                // Shares the 34 pt baseline with the page number, which is right-aligned at the
                // right margin.
                ColumnText.ShowTextAligned(cb, Element.ALIGN_CENTER,
                    new Phrase(banque.ToString(), _fontSmall),
                    (document.Left + document.Right) / 2f, y - 6f, 0);
            }

            // Numéro de page (droite)
            ColumnText.ShowTextAligned(cb, Element.ALIGN_RIGHT,
                new Phrase($"Page {writer.PageNumber}", _fontSmall),
                document.Right, y - 6f, 0);
        }
    }
}
