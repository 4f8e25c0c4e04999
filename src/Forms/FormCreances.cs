/*
 * Lists outstanding invoices in a grid, rebuilt from the database whenever a filter changes, and
 * exports the same filtered set to Excel or PDF. The constructor builds the controls and then
 * calls Charger once. After that, every search keystroke, client choice, overdue toggle and reset
 * calls Charger again. Charger queries by client, filters by text and overdue days in memory, and
 * refills the grid and the three KPI labels. It also keeps the filtered list in _lignesActuelles,
 * which both exports read so the files match what is on screen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Forms
{
    /// <summary>Rapport de créances : factures impayées (ou partiellement réglées), avec solde dû et âge.</summary>
    public class FormCreances : Form
    {
        /// <summary>
        /// Source of the clients, receivables and invoices, and also handed to the payment dialog
        /// opened from this screen.
        /// </summary>
        private readonly DatabaseService _db;
        /// <summary>
        /// May be null; the PDF export then falls back to a new, default Entreprise.
        /// </summary>
        private readonly Entreprise? _entreprise;

        /// <summary>
        /// Control fields are marked null! because BuildUI assigns them all before Charger first
        /// reads them.
        /// </summary>
        private Guna.UI2.WinForms.Guna2TextBox txtRecherche = null!;
        private Guna.UI2.WinForms.Guna2ComboBox cboClient = null!;
        private Guna.UI2.WinForms.Guna2CheckBox chkUniquementRetard = null!;
        private DataGridView dgv = null!;
        private Label lblTotalCreance = null!;
        private Label lblNbFactures = null!;
        private Label lblMontantRetard = null!;

        /// <summary>
        /// Kept in the same order as the client combo: combo index i (from 1) maps to _clients[i -
        /// 1], and index 0 is the all-clients entry.
        /// </summary>
        private List<Client> _clients = new();
        /// <summary>
        /// Last filtered result shown in the grid; the exports read this list instead of querying
        /// again.
        /// </summary>
        private List<LigneCreance> _lignesActuelles = new();
        /// <summary>
        /// Filled by CarteKPI in creation order, so CentrerCartesKpi lays the cards out left to
        /// right in that order.
        /// </summary>
        private readonly List<Guna.UI2.WinForms.Guna2Panel> _cartesKpi = new();

        public FormCreances(DatabaseService db, Entreprise? entreprise = null)
        {
            _db = db;
            _entreprise = entreprise;
            // BuildUI must run first, because Charger reads the filter controls and writes to the
            // grid and labels it creates.
            BuildUI();
            Charger();
        }

        // ── Construction ────────────────────────────────────────────────────

        private void BuildUI()
        {
            Text = "Rapport de créances";
            AutoScaleMode = AutoScaleMode.None;
            Size = new Size(1040, 660);
            MinimumSize = new Size(840, 500);
            StartPosition = FormStartPosition.CenterParent;
            Font = GunaTheme.F9;
            BackColor = GunaTheme.Bg;
            DoubleBuffered = true;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = GunaTheme.Card };
            header.Paint += (s, e) =>
            {
                using var pen = new Pen(GunaTheme.Border);
                e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
            };
            header.Controls.Add(new Label { Text = "📉 Rapport de créances — factures impayées", Font = GunaTheme.F13B, ForeColor = GunaTheme.Text, Left = 20, Top = 12, AutoSize = true });

            // ── Cartes KPI ──────────────────────────────────────────────────
            var cartes = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = GunaTheme.Bg, Padding = new Padding(16, 12, 16, 0) };
            // Each call returns the value label of its card; Charger later overwrites these
            // starting texts.
            lblTotalCreance = CarteKPI(cartes, 0, "Total des créances", "0,00 DA", GunaTheme.Danger);
            lblNbFactures = CarteKPI(cartes, 1, "Factures concernées", "0", GunaTheme.Text);
            lblMontantRetard = CarteKPI(cartes, 2, "Dont en retard d'échéance", "0,00 DA", GunaTheme.Warning);
            // Cards are recentred on every resize and once at Load, when the panel has its final
            // width; the positions set in CarteKPI are only provisional.
            cartes.Resize += (s, e) => CentrerCartesKpi(cartes);
            Load += (s, e) => CentrerCartesKpi(cartes);

            // ── Barre de recherche et filtres ───────────────────────────────
            var barre = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = GunaTheme.Bg, Padding = new Padding(16, 10, 16, 10) };
            var filtres = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            txtRecherche = GunaTheme.MakeTextBox(220, 36, "Client, facture...");
            txtRecherche.Margin = new Padding(0, 0, 8, 0);
            // Every keystroke triggers a full reload, including a new database query.
            txtRecherche.TextChanged += (s, e) => Charger();
            cboClient = GunaTheme.MakeComboBox(200, 36);
            cboClient.Margin = new Padding(0, 0, 8, 0);
            cboClient.Items.Add("Tous les clients");
            // Fetched only here, so clients added while the screen is open do not appear in the
            // combo.
            _clients = _db.ListerClients("");
            foreach (var c in _clients)
                cboClient.Items.Add(c.RaisonSociale);
            // Set before the SelectedIndexChanged handler is attached, so no reload runs while
            // chkUniquementRetard is still unassigned.
            cboClient.SelectedIndex = 0;
            cboClient.SelectedIndexChanged += (s, e) => Charger();
            chkUniquementRetard = GunaTheme.MakeCheckBox("Uniquement les factures en retard");
            chkUniquementRetard.Margin = new Padding(4, 10, 8, 0);
            chkUniquementRetard.CheckedChanged += (s, e) => Charger();
            var btnReinit = GunaTheme.MakeOutlineButton("↺ Réinitialiser", GunaTheme.Border, GunaTheme.Sub, 140, 36, 10);
            btnReinit.Margin = new Padding(0, 0, 8, 0);
            // Each reset below may already fire its own change handler; the final Charger
            // guarantees a reload even when no filter was active.
            btnReinit.Click += (s, e) =>
            {
                txtRecherche.Text = "";
                cboClient.SelectedIndex = 0;
                chkUniquementRetard.Checked = false;
                Charger();
            };
            filtres.Controls.AddRange(new Control[] { txtRecherche, cboClient, chkUniquementRetard, btnReinit });
            barre.Controls.Add(filtres);

            // ── Grille ──────────────────────────────────────────────────────
            dgv = new DataGridView { Dock = DockStyle.Fill };
            GunaTheme.StyleDgv(dgv);
            dgv.ReadOnly = true;
            // The hidden first column holds the invoice id that OuvrirFacture reads back; the
            // column order must match the order of values passed to Rows.Add in Charger.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "FactureId", Visible = false });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Facture", HeaderText = "Facture N°", FillWeight = 14 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Client", HeaderText = "Client", FillWeight = 24 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 10 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Echeance", HeaderText = "Échéance", FillWeight = 10 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "TotalTTC", HeaderText = "Total TTC (DA)", FillWeight = 13, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Regle", HeaderText = "Réglé (DA)", FillWeight = 13, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, ForeColor = GunaTheme.Success } });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Avoir", HeaderText = "Avoir (DA)", FillWeight = 12, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, ForeColor = GunaTheme.Warning } });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Solde", HeaderText = "Solde dû (DA)", FillWeight = 13, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = GunaTheme.F9B, ForeColor = GunaTheme.Danger } });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Retard", HeaderText = "Retard", FillWeight = 8, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
            dgv.DoubleClick += (s, e) => OuvrirFacture();

            // ── Barre d'actions (fixée en bas) ─────────────────────────────
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = GunaTheme.Card };
            footer.Paint += (s, e) =>
            {
                using var pen = new Pen(GunaTheme.Border);
                e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            // A left padding of 534 keeps the hint text clear of the three buttons, the last of
            // which ends at 352 + 150 = 502 pixels.
            var lblHint = new Label
            {
                Text = "Double-cliquez une ligne pour ouvrir la facture et enregistrer un paiement.",
                Font = GunaTheme.F8,
                ForeColor = GunaTheme.Sub,
                BackColor = Color.Transparent,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(534, 0, 16, 0)
            };
            footer.Controls.Add(lblHint);
            // The fill-docked label is sent behind the absolutely placed buttons, which are each
            // brought to the front, so it does not cover them.
            lblHint.SendToBack();

            var btnOuvrir = GunaTheme.MakeButton("Ouvrir la facture", GunaTheme.Primary, Color.White, 160, 34, 10);
            btnOuvrir.Location = new Point(16, 8);
            btnOuvrir.Click += (s, e) => OuvrirFacture();
            footer.Controls.Add(btnOuvrir);
            btnOuvrir.BringToFront();

            var btnExcel = GunaTheme.MakeOutlineButton("📊 Exporter Excel", GunaTheme.Success, GunaTheme.Success, 160, 34, 10);
            btnExcel.FillColor = GunaTheme.Card;
            btnExcel.Location = new Point(184, 8);
            btnExcel.Click += (s, e) => ExporterExcel();
            footer.Controls.Add(btnExcel);
            btnExcel.BringToFront();

            var btnPdf = GunaTheme.MakeOutlineButton("📄 Exporter PDF", GunaTheme.Danger, GunaTheme.Danger, 150, 34, 10);
            btnPdf.FillColor = GunaTheme.Card;
            btnPdf.Location = new Point(352, 8);
            btnPdf.Click += (s, e) => ExporterPdf();
            footer.Controls.Add(btnPdf);
            btnPdf.BringToFront();

            // Docking follows the reverse of this order. The grid is added first, so it is laid
            // out last and fills whatever the footer, filter bar, cards and header leave. The
            // header is added last and sits at the very top.
            Controls.Add(dgv);
            Controls.Add(footer);
            Controls.Add(barre);
            Controls.Add(cartes);
            Controls.Add(header);
        }

        // Espacement (px) entre deux cartes KPI consécutives.
        private const int KpiGap = 28;

        /// <summary>
        /// Ajoute une carte KPI (titre en haut, valeur en bas) sur le panneau des
        /// cartes. Retourne le Label de la valeur, pour la mettre à jour par la suite.
        /// </summary>
        private Label CarteKPI(Panel parent, int index, string titre, string valeur, Color couleur)
        {
            // Left is only a starting value of index times 288, which CentrerCartesKpi replaces;
            // the card top follows the panel's top padding of 12.
            const int hauteur = 68;
            var carte = GunaTheme.MakeCard(10, 2);
            carte.Left = index * (260 + KpiGap);
            carte.Top = parent.Padding.Top;
            carte.Width = 260;
            carte.Height = hauteur;
            carte.Controls.Add(new Label { Text = titre, ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, BackColor = GunaTheme.Card, TextAlign = ContentAlignment.MiddleCenter, Left = 6, Top = 8, Width = 248, AutoSize = false });
            var lbl = new Label { Text = valeur, ForeColor = couleur, Font = new Font("Segoe UI", 12f, FontStyle.Bold), BackColor = GunaTheme.Card, TextAlign = ContentAlignment.MiddleCenter, Left = 6, Top = 28, Width = 248, AutoSize = false };
            carte.Controls.Add(lbl);
            parent.Controls.Add(carte);
            _cartesKpi.Add(carte);
            return lbl;
        }

        /// <summary>
        /// Recalcule la position X de chaque carte KPI, de façon à les placer
        /// côte à côte avec un petit écart, centrées dans le panneau, même quand
        /// la fenêtre est redimensionnée.
        /// </summary>
        private void CentrerCartesKpi(Panel parent)
        {
            if (_cartesKpi.Count == 0)
                return;

            // Example: three 260-pixel cards with 28-pixel gaps give 3 × 260 + 2 × 28 = 836. In a
            // 1008-pixel panel, x starts at (1008 - 836) / 2 = 86, which gives lefts of 86, 374
            // and 662.
            int largeurTotale = _cartesKpi.Sum(c => c.Width) + (_cartesKpi.Count - 1) * KpiGap;
            // When the panel is narrower than the row of cards, x is clamped to 0 and the cards
            // run past the right edge instead of starting at a negative position.
            int x = Math.Max(0, (parent.ClientSize.Width - largeurTotale) / 2);

            foreach (var carte in _cartesKpi)
            {
                carte.Left = x;
                x += carte.Width + KpiGap;
            }
        }

        // ── Chargement des données ──────────────────────────────────────────

        private void Charger()
        {
            // Index 0 is the all-clients entry and yields null; index 3, for example, maps to
            // _clients[2].Id. The bound check stops a combo with extra items from indexing past
            // the list.
            int? clientId = cboClient.SelectedIndex > 0 && cboClient.SelectedIndex - 1 < _clients.Count
                ? _clients[cboClient.SelectedIndex - 1].Id
                : null;

            // Only the client filter reaches the database; the text and overdue filters run in
            // memory on the returned list.
            var lignes = _db.ListerCreances(clientId);

            if (!string.IsNullOrWhiteSpace(txtRecherche.Text))
            {
                var filtre = txtRecherche.Text.Trim();
                // Trimmed, case-insensitive substring match on either the invoice number or the
                // client name.
                lignes = lignes.Where(l => l.FactureNumero.Contains(filtre, StringComparison.OrdinalIgnoreCase) ||
                                          l.ClientNom.Contains(filtre, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            if (chkUniquementRetard.Checked)
                lignes = lignes.Where(l => l.JoursRetard > 0).ToList();

            // Saved before the grid is filled, so the exports always see exactly the rows
            // displayed.
            _lignesActuelles = lignes;

            // Rows are cleared and rebuilt on each call, so the current selection does not survive
            // a reload.
            dgv.Rows.Clear();
            decimal totalCreance = 0;
            decimal montantRetard = 0;
            foreach (var l in lignes)
            {
                // Both totals come from the filtered rows. Example: balances of 1000 (5 days late)
                // and 500 (not late) give a total of 1500 and an overdue amount of 1000.
                totalCreance += l.Solde;
                if (l.JoursRetard > 0)
                    montantRetard += l.Solde;

                // Amounts go in as N2-formatted text in the current culture, so grid cells hold
                // strings, not numbers. A missing due date or a row that is not overdue shows a
                // dash.
                int ri = dgv.Rows.Add(l.FactureId, l.FactureNumero, l.ClientNom,
                    l.Date.ToString("dd/MM/yyyy"),
                    l.DateEcheance?.ToString("dd/MM/yyyy") ?? "—",
                    l.TotalTTC.ToString("N2"), l.TotalRegle.ToString("N2"), l.TotalAvoir.ToString("N2"),
                    l.Solde.ToString("N2"),
                    l.JoursRetard > 0 ? $"{l.JoursRetard} j" : "—");

                if (l.JoursRetard > 0)
                {
                    dgv.Rows[ri].Cells["Retard"].Style.ForeColor = GunaTheme.Danger;
                    dgv.Rows[ri].Cells["Retard"].Style.Font = GunaTheme.F9B;
                }
            }

            lblTotalCreance.Text = totalCreance.ToString("N2") + " DA";
            lblNbFactures.Text = lignes.Count.ToString();
            lblMontantRetard.Text = montantRetard.ToString("N2") + " DA";
        }

        // ── Actions ─────────────────────────────────────────────────────────

        private void OuvrirFacture()
        {
            // Works on the first selected row; with nothing selected the call does nothing.
            if (dgv.SelectedRows.Count == 0) return;
            int factureId = Convert.ToInt32(dgv.SelectedRows[0].Cells["FactureId"].Value);
            // Re-reads the invoice by id, since the grid row only carries text; a null result
            // means it no longer exists.
            var facture = _db.GetFactureById(factureId);
            if (facture == null)
            {
                MessageBox.Show("Facture introuvable (peut-être supprimée).");
                return;
            }
            using var frm = new FormPaiement(_db, facture);
            frm.ShowDialog(this);
            Charger(); // rafraîchir les soldes dus après enregistrement ou annulation
        }

        /// <summary>
        /// Returns a one-line summary of the active filters, joined by bullets, or an empty string
        /// when none is set; the PDF generator receives it.
        /// </summary>
        private string DecrireFiltresActifs()
        {
            var filtres = new List<string>();
            // cboClient.Text is the displayed company name of the chosen client.
            if (cboClient.SelectedIndex > 0)
                filtres.Add("Client : " + cboClient.Text);
            if (!string.IsNullOrWhiteSpace(txtRecherche.Text))
                filtres.Add("Recherche : \"" + txtRecherche.Text.Trim() + "\"");
            if (chkUniquementRetard.Checked)
                filtres.Add("Uniquement les factures en retard");
            return filtres.Count == 0 ? "" : string.Join("   •   ", filtres);
        }

        private void ExporterPdf()
        {
            // Checks the filtered list rather than the database, so filters that match nothing
            // block the export.
            if (_lignesActuelles.Count == 0)
            {
                MessageBox.Show("Aucune créance à exporter avec les filtres actuels.", "Rien à exporter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Filter = "Fichier PDF (*.pdf)|*.pdf",
                FileName = "Creances_" + DateTime.Now.ToString("yyyy-MM-dd") + ".pdf"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // The report is built in memory as bytes before anything is written, so a
                // generation failure leaves the chosen path untouched.
                var pdfService = new PdfCreancesService(_entreprise ?? new Entreprise());
                byte[] pdf = pdfService.Generer(_lignesActuelles, DecrireFiltresActifs());
                System.IO.File.WriteAllBytes(dlg.FileName, pdf);
                if (MessageBox.Show("Rapport PDF exporté avec succès.\n\nVoulez-vous l'ouvrir maintenant ?",
                    "Export réussi", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // Opens the document with its associated program.
                    OuvertureExterne.Ouvrir(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                // Any failure in generating, writing or opening the file ends here, showing only
                // the exception message.
                MessageBox.Show("Échec de l'export PDF :\n\n" + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExporterExcel()
        {
            if (_lignesActuelles.Count == 0)
            {
                MessageBox.Show("Aucune créance à exporter avec les filtres actuels.", "Rien à exporter", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dlg = new SaveFileDialog
            {
                Filter = "Classeur Excel (*.xlsx)|*.xlsx",
                FileName = "Creances_" + DateTime.Now.ToString("yyyy-MM-dd") + ".xlsx"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            try
            {
                // The workbook is disposed when the method exits, after SaveAs has written the
                // file.
                using var wb = new ClosedXML.Excel.XLWorkbook();
                var ws = wb.Worksheets.Add("Créances");

                // Same columns as the grid without the hidden id; row 1 holds these bold headers.
                string[] headers = { "Facture N°", "Client", "Date", "Échéance", "Total TTC (DA)", "Réglé (DA)", "Avoir (DA)", "Solde dû (DA)", "Retard (jours)" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = ws.Cell(1, i + 1);
                    cell.Value = headers[i];
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                    cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#1E40AF");
                }

                int row = 2;
                // The exported order differs from the grid: most overdue first, then the oldest
                // invoice date among ties.
                foreach (var l in _lignesActuelles.OrderByDescending(x => x.JoursRetard).ThenBy(x => x.Date))
                {
                    ws.Cell(row, 1).Value = l.FactureNumero;
                    ws.Cell(row, 2).Value = l.ClientNom;
                    // Dates and amounts are written as typed values with display formats, so the
                    // spreadsheet can sort and sum them.
                    ws.Cell(row, 3).Value = l.Date;
                    ws.Cell(row, 3).Style.DateFormat.Format = "dd/MM/yyyy";
                    // A missing due date leaves the cell empty, instead of the dash the grid
                    // shows.
                    if (l.DateEcheance.HasValue)
                    {
                        ws.Cell(row, 4).Value = l.DateEcheance.Value;
                        ws.Cell(row, 4).Style.DateFormat.Format = "dd/MM/yyyy";
                    }
                    ws.Cell(row, 5).Value = l.TotalTTC;
                    ws.Cell(row, 6).Value = l.TotalRegle;
                    ws.Cell(row, 7).Value = l.TotalAvoir;
                    ws.Cell(row, 8).Value = l.Solde;
                    // Column 9 stays empty for invoices that are not overdue.
                    if (l.JoursRetard > 0)
                        ws.Cell(row, 9).Value = l.JoursRetard;

                    for (int c = 5; c <= 8; c++)
                        ws.Cell(row, c).Style.NumberFormat.Format = "#,##0.00";
                    if (l.JoursRetard > 0)
                        ws.Cell(row, 9).Style.Font.FontColor = ClosedXML.Excel.XLColor.Red;
                    row++;
                }

                // row already points one past the last data row. With three invoices, the data
                // fills rows 2 to 4 and the total lands on row 5, labelled in column 6 beside the
                // balance sum in column 8.
                ws.Cell(row, 6).Value = "TOTAL";
                ws.Cell(row, 6).Style.Font.Bold = true;
                // Only the balance column gets a total; the TTC, paid and credit columns have
                // none.
                ws.Cell(row, 8).Value = _lignesActuelles.Sum(l => l.Solde);
                ws.Cell(row, 8).Style.Font.Bold = true;
                ws.Cell(row, 8).Style.NumberFormat.Format = "#,##0.00";

                ws.Columns().AdjustToContents();
                // Keeps the header row visible while scrolling.
                ws.SheetView.FreezeRows(1);

                wb.SaveAs(dlg.FileName);
                if (MessageBox.Show("Rapport Excel exporté avec succès.\n\nVoulez-vous l'ouvrir maintenant ?",
                    "Export réussi", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    OuvertureExterne.Ouvrir(dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                // Errors from building, saving or opening the workbook are reported here, and no
                // partial success message is shown.
                MessageBox.Show("Échec de l'export Excel :\n\n" + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
