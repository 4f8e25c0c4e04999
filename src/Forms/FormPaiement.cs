/*
 * Lists the payments recorded against one invoice in a grid, shows four summary cards (status,
 * total, paid, remaining), and lets the user add or delete a payment or force the invoice to paid.
 * The constructor builds the controls and then calls Charger, which refills the grid from the
 * database and refreshes both the totals and the status card. Every change goes to DatabaseService
 * first and is followed by Charger and MettreAJourStatutFacture, so the screen is always redrawn
 * from stored payments rather than patched in place. The amount paid is re-queried through
 * GetTotalRegle on each refresh instead of being summed from the grid rows.
 */
using FacturationDZ.Models;
using FacturationDZ.Services;
namespace FacturationDZ.Forms
{
    public class FormPaiement : Form
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// The invoice being followed; its Statut is written here after each status change so the
        /// status card matches what was stored.
        /// </summary>
        private readonly Facture _facture;
        private DataGridView dgv;
        /// <summary>
        /// Value labels returned by CarteKPI; they exist only after BuildUI runs, which is why the
        /// constructor calls BuildUI before Charger.
        /// </summary>
        private Label lblTTC, lblRegle, lblReste;
        private Label lblStatutPaiement;
        public FormPaiement(DatabaseService db, Facture facture)
        { _db = db; _facture = facture; BuildUI(); Charger(); }
        private void BuildUI()
        {
            Text = $"Paiements — {_facture.Numero}";
            Size = new Size(860, 640); MinimumSize = new Size(700, 500);
            StartPosition = FormStartPosition.CenterParent;
            Font = GunaTheme.F9; BackColor = GunaTheme.Bg; DoubleBuffered = true;

            var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = GunaTheme.Card };
            header.Paint += (s, e) => { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1); };
            var lblT = new Label { Text = $"Suivi des paiements  ·  {_facture.Numero}", Font = GunaTheme.F13B, ForeColor = GunaTheme.Text, Left = 20, Top = 10, AutoSize = true };
            var lblC = new Label { Text = _facture.Client?.RaisonSociale ?? "", Font = GunaTheme.F9, ForeColor = GunaTheme.Sub, Left = 20, Top = 36, AutoSize = true };
            header.Controls.Add(lblT); header.Controls.Add(lblC);

            var kpiPanel = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = GunaTheme.Bg, Padding = new Padding(16, 12, 16, 0) };
            // Four cards are placed left to right by index, and their value labels are kept in
            // fields and rewritten by MettreAJourTotaux and MettreAJourStatutLabel; Réglé and
            // Reste show zero text until Charger runs.
            lblStatutPaiement = CarteKPI(kpiPanel, 0, "Statut", "—", GunaTheme.Sub);
            lblTTC  = CarteKPI(kpiPanel, 1, "Total TTC",       _facture.TotalTTC.ToString("N2") + " DA", GunaTheme.Text);
            lblRegle = CarteKPI(kpiPanel, 2, "Réglé",          "0,00 DA",     GunaTheme.Success);
            lblReste = CarteKPI(kpiPanel, 3, "Reste à payer",  "0,00 DA",     GunaTheme.Danger);

            // ── Grille ───────────────────────────────────────────────────────
            dgv = new DataGridView { Dock = DockStyle.Fill };
            GunaTheme.StyleDgv(dgv);
            dgv.ReadOnly = true;
            // Hidden column holding the payment's database id, read back by the delete handler; it
            // must stay first because Charger adds row values in column order.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date",    HeaderText = "Date",       FillWeight = 14 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Mode",    HeaderText = "Mode",       FillWeight = 16 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ref",     HeaderText = "Référence",  FillWeight = 18 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Banque", HeaderText = "Banque",      FillWeight = 18 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Montant", HeaderText = "Montant (DA)", FillWeight = 16,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = GunaTheme.F9B, ForeColor = GunaTheme.Success } });
            dgv.Columns.Add(new DataGridViewButtonColumn { Name = "Suppr", HeaderText = "", Text = "🗑",
                UseColumnTextForButtonValue = true, FillWeight = 5,
                DefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(254, 242, 242), ForeColor = GunaTheme.Danger, Alignment = DataGridViewContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10F) } });
            dgv.CellClick += (s, e) =>
            {
                // A negative RowIndex is the header row, and clicks on any column other than the
                // bin button are ignored.
                if (e.RowIndex < 0 || dgv.Columns[e.ColumnIndex].Name != "Suppr") return;
                int id = Convert.ToInt32(dgv.Rows[e.RowIndex].Cells["Id"].Value);
                if (MessageBox.Show("Supprimer ce règlement ?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    _db.SupprimerReglement(id);
                    // Reloading before the status check makes the totals reflect the deleted
                    // payment; MettreAJourStatutFacture only ever promotes to paid, so removing a
                    // payment does not move a paid invoice back.
                    Charger();
                    MettreAJourStatutFacture();
                }
            };

            var barAction = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = GunaTheme.Card, Padding = new Padding(16, 12, 16, 12) };
            barAction.Paint += (s, e) => { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, 0, barAction.Width, 0); };
            var btnNew = GunaTheme.MakeButton("+ Enregistrer un paiement", GunaTheme.Primary, Color.White, 220, 36, 10);
            btnNew.Click += (s, e) => ActionAjouterPaiement();
            var btnFacturePayee = GunaTheme.MakeButton("✔ Marquer Payée", GunaTheme.Success, Color.White, 160, 36, 10);
            btnFacturePayee.Left = 232;
            // Forces paid status whatever the amounts, writing to the database first and then to
            // the in-memory invoice so the label reads the new value.
            btnFacturePayee.Click += (s, e) =>
            {
                _db.ModifierStatutFacture(_facture.Id, StatutFacture.Payee);
                _facture.Statut = StatutFacture.Payee;
                MettreAJourStatutLabel();
                MessageBox.Show("Facture marquée comme payée.", "Payée", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            barAction.Controls.Add(btnNew); barAction.Controls.Add(btnFacturePayee);
            
            // WinForms docks controls in reverse order of addition, so the header is placed first
            // at the top, the card panel under it and the action bar at the bottom, while the
            // grid, added first, fills the space that remains.
            Controls.Add(dgv);
            Controls.Add(barAction);
            Controls.Add(kpiPanel);
            Controls.Add(header);
        }
        private Label CarteKPI(Panel parent, int index, string titre, string valeur, Color couleur)
        {
            var card = GunaTheme.MakeCard(10, 2);
            // Cards are 190 px wide on a 204 px pitch, leaving a 14 px gap; index 3 starts at 612
            // px.
            card.Left = index * 204; card.Top = 0; card.Width = 190; card.Height = 68;
            card.Controls.Add(new Label { Text = titre, ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, Left = 12, Top = 8, AutoSize = true });
            var lbl = new Label { Text = valeur, ForeColor = couleur, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Left = 12, Top = 28, AutoSize = true };
            card.Controls.Add(lbl); parent.Controls.Add(card);
            // Only the value label is returned, so callers can update the figure later without
            // touching the card.
            return lbl;
        }
        private void Charger()
        {
            dgv.Rows.Clear();
            var liste = _db.GetReglements(_facture.Id);
            foreach (var r in liste)
            {
                // Enum values become the same labels used in the add dialog, and any other value
                // falls back to its enum name.
                string m = r.Mode switch { ModeReglement.Virement => "Virement", ModeReglement.Cheque => "Chèque", ModeReglement.Especes => "Espèces", ModeReglement.EffetDeCommerce => "Effet", _ => r.Mode.ToString() };
                dgv.Rows.Add(r.Id, r.Date.ToString("dd/MM/yyyy"), m, r.Reference, r.Banque, r.Montant.ToString("N2"));
            }
            // Totals and status are refreshed from the database after the grid is filled, not
            // summed from the rows.
            MettreAJourTotaux();
            MettreAJourStatutLabel();
        }
        private void MettreAJourTotaux()
        {
            decimal regle = _db.GetTotalRegle(_facture.Id);
            // A negative remainder means overpayment: a TTC of 10 000 with 12 000 paid gives −2
            // 000, shown as 0,00 DA in the success colour, while any positive remainder stays in
            // the danger colour.
            decimal reste = _facture.TotalTTC - regle;
            lblRegle.Text = regle.ToString("N2") + " DA";
            lblReste.Text = (reste < 0 ? 0 : reste).ToString("N2") + " DA";
            lblReste.ForeColor = reste <= 0 ? GunaTheme.Success : GunaTheme.Danger;
        }
        private void MettreAJourStatutLabel()
        {
            decimal regle = _db.GetTotalRegle(_facture.Id);
            // Open means partly paid: with a validated invoice of 10 000 and 4 000 paid, regle
            // lies strictly between 0 and the total, so OUVERT is shown. Cancelled, draft and paid
            // invoices skip this and show their own status even when partly paid.
            bool isOuverte = _facture.Statut != StatutFacture.Annulee
                          && _facture.Statut != StatutFacture.Brouillon
                          && _facture.Statut != StatutFacture.Payee
                          && regle > 0 && regle < _facture.TotalTTC;

            if (isOuverte)
            {
                lblStatutPaiement.Text = "◐ OUVERT";
                lblStatutPaiement.ForeColor = System.Drawing.Color.FromArgb(37, 99, 235);
                return;
            }
            // Reached when nothing is paid, the full total is paid, or the status is one of those
            // excluded above; the label then mirrors the stored status.
            var (txt, col) = _facture.Statut switch
            {
                StatutFacture.Payee    => ("✔ PAYÉE",    GunaTheme.Success),
                StatutFacture.Validee  => ("● VALIDÉE",  GunaTheme.Primary),
                StatutFacture.Brouillon => ("● BROUILLON", GunaTheme.Warning),
                StatutFacture.Annulee  => ("✖ ANNULÉE",  GunaTheme.Danger),
                _                      => ("—",           GunaTheme.Sub)
            };
            lblStatutPaiement.Text = txt;
            lblStatutPaiement.ForeColor = col;
        }
        private void MettreAJourStatutFacture()
        {
            decimal regle = _db.GetTotalRegle(_facture.Id);
            // This applies to any current status, so a draft or cancelled invoice whose payments
            // reach the total is also set to paid, and a zero total meets the test with no
            // payments at all.
            if (regle >= _facture.TotalTTC)
            {
                _db.ModifierStatutFacture(_facture.Id, StatutFacture.Payee);
                _facture.Statut = StatutFacture.Payee;
            }
            MettreAJourStatutLabel();
        }
        private void ActionAjouterPaiement()
        {
            // Computed once when the dialog opens; it prefills the amount and is shown as a
            // reminder but does not cap what can be entered.
            decimal resteAPayer = _facture.TotalTTC - _db.GetTotalRegle(_facture.Id);
            using var dlg = new Form
            {
                Text = "Enregistrer un paiement",
                Size = new Size(460, 400),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                Font = GunaTheme.F9,
                BackColor = GunaTheme.Bg
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Padding = new Padding(20, 16, 20, 10),
                BackColor = Color.Transparent
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            Label L(string t) => new() { Text = t, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, Font = GunaTheme.F9, Margin = new Padding(0, 8, 8, 8) };

            layout.Controls.Add(L("Date *"));
            var dtpDate = GunaTheme.MakeDatePicker(220, 36);
            dtpDate.Value = DateTime.Today;
            dtpDate.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(dtpDate);

            layout.Controls.Add(L("Montant (DA) *"));
            var txtMontant = GunaTheme.MakeTextBox(220, 36, "");
            // With nothing left to pay, the prefilled 0,00 fails the amount check on save until
            // the user types a positive value.
            txtMontant.Text = resteAPayer > 0 ? resteAPayer.ToString("0.00") : "0,00";
            txtMontant.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(txtMontant);

            layout.Controls.Add(L("Mode *"));
            var cboMode = GunaTheme.MakeComboBox(220, 36);
            cboMode.Items.AddRange(new object[] { "Espèces", "Chèque", "Virement", "Effet de commerce" });
            cboMode.SelectedIndex = 0;
            cboMode.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(cboMode);

            layout.Controls.Add(L("Référence"));
            var txtRef = GunaTheme.MakeTextBox(220, 36, "");
            txtRef.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(txtRef);

            var lblBanque = L("Banque");
            layout.Controls.Add(lblBanque);
            var cboBanque = GunaTheme.MakeComboBox(220, 36);
            // DropDown style lets the user type a bank that is not in the list of accounts.
            cboBanque.DropDownStyle = ComboBoxStyle.DropDown;
            var comptes = _db.ListerComptesBancaires();
            foreach (var c in comptes) cboBanque.Items.Add(c.Banque);
            var defautCompte = comptes.FirstOrDefault(c => c.EstParDefaut);
            // The default account's bank is preselected, but majBanque runs right after with the
            // mode still on Espèces and clears it, so the field stays empty until the user picks
            // or types a bank.
            if (defautCompte != null) cboBanque.Text = defautCompte.Banque;
            cboBanque.Margin = new Padding(0, 4, 0, 4);
            layout.Controls.Add(cboBanque);

            // Cash disables and clears the bank, cheque and transfer mark it required to match the
            // check done on save, and Effet de commerce leaves it optional.
            Action majBanque = () =>
            {
                bool activeBanque = cboMode.Text != "Espèces";
                cboBanque.Enabled = activeBanque;
                if (!activeBanque) cboBanque.Text = "";
                bool isRequired = (cboMode.Text == "Chèque" || cboMode.Text == "Virement");
                lblBanque.Text = isRequired ? "Banque *" : "Banque";
            };
            cboMode.SelectedIndexChanged += (s, e) => majBanque();
            // Called once directly because SelectedIndex was set before the handler was attached,
            // so the initial Espèces state would otherwise not be applied.
            majBanque();

            layout.Controls.Add(new Label { Text = "Reste à payer :", TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, ForeColor = GunaTheme.Sub, Margin = new Padding(0, 8, 8, 8) });
            layout.Controls.Add(new Label { Text = resteAPayer.ToString("N2") + " DA", Font = GunaTheme.F9B, ForeColor = GunaTheme.Danger, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Margin = new Padding(0, 8, 0, 8) });

            var btnValider = GunaTheme.MakeButton("💾  Enregistrer", GunaTheme.Primary, Color.White, 200, 42, 8);
            btnValider.Dock = DockStyle.Bottom;
            btnValider.Margin = new Padding(0, 10, 0, 16);
            btnValider.Click += (s, e) =>
            {
                // Spaces, non-breaking and narrow non-breaking spaces used as group separators are
                // removed and the comma becomes a point before an invariant parse, so 1 234,50
                // becomes 1234.50. Zero and negative amounts are rejected.
                if (!decimal.TryParse(txtMontant.Text.Replace("\u00A0","").Replace("\u202F","").Replace(" ","").Replace(",", "."),
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal montant) || montant <= 0)
                { MessageBox.Show("Montant invalide.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if ((cboMode.Text == "Chèque" || cboMode.Text == "Virement") && string.IsNullOrWhiteSpace(cboBanque.Text))
                { MessageBox.Show("Le champ Banque est obligatoire pour un paiement par chèque ou virement.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning); cboBanque.Focus(); return; }

                // The cast takes the combo's position as the enum's numeric value, so the item
                // order Espèces, Chèque, Virement, Effet de commerce must follow ModeReglement's
                // numbering.
                var regl = new Reglement
                {
                    Facture = _facture, Date = dtpDate.Value,
                    Montant = montant, Mode = (ModeReglement)cboMode.SelectedIndex,
                    Reference = txtRef.Text, Banque = cboBanque.Text
                };
                _db.AjouterReglement(regl);
                // Setting OK tells the caller below to reload; closing the window any other way
                // leaves the grid and status untouched.
                dlg.DialogResult = DialogResult.OK; dlg.Close();
            };

            // The button is added after the fill layout, so it is docked first along the bottom
            // and the layout takes the rest.
            dlg.Controls.Add(layout); dlg.Controls.Add(btnValider);
            if (dlg.ShowDialog(this) == DialogResult.OK) { Charger(); MettreAJourStatutFacture(); }
        }
    }
}
