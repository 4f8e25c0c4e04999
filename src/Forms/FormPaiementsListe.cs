/*
 * Lists every payment received, all invoices together, in a grid rebuilt from the database
 * whenever a filter changes. The filters are a search text (client, invoice number, reference), a
 * client, a payment mode and a period whose two dates can each be left unset; a reset clears them
 * all. Charger hands them to DatabaseService.ListerReglementsTous, then refills the grid and the two
 * totals, the number of payments and their sum, so both always describe exactly the listed rows.
 */
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Forms
{
    /// <summary>Liste de tous les règlements reçus, filtrable par client, mode et période, avec les totaux.</summary>
    public class FormPaiementsListe : Form
    {
        private readonly DatabaseService _db;

        private Guna.UI2.WinForms.Guna2TextBox txtRecherche = null!;
        private Guna.UI2.WinForms.Guna2ComboBox cboClient = null!;
        private Guna.UI2.WinForms.Guna2ComboBox cboMode = null!;
        private Guna.UI2.WinForms.Guna2CheckBox chkDu = null!, chkAu = null!;
        private Guna.UI2.WinForms.Guna2DateTimePicker dtpDu = null!, dtpAu = null!;
        private DataGridView dgv = null!;
        private Label lblNbPaiements = null!;
        private Label lblTotal = null!;

        /// <summary>
        /// Same order as the client combo: index i (from 1) maps to _clients[i - 1], index 0 is
        /// "Tous les clients".
        /// </summary>
        private List<Client> _clients = new();

        /// <summary>
        /// Libellés de FormPaiement, dans l'ordre des valeurs de ModeReglement : l'index i (à partir
        /// de 1) du filtre correspond au mode i - 1.
        /// </summary>
        private static readonly string[] LibellesModes = { "Espèces", "Chèque", "Virement", "Effet de commerce" };

        public FormPaiementsListe(DatabaseService db)
        {
            _db = db;
            BuildUI();
            Charger();
        }

        // ── Construction ────────────────────────────────────────────────────

        private void BuildUI()
        {
            Text = "Paiements reçus";
            AutoScaleMode = AutoScaleMode.None;
            Size = new Size(1040, 660);
            MinimumSize = new Size(840, 500);
            StartPosition = FormStartPosition.CenterParent;
            Font = GunaTheme.F9;
            BackColor = GunaTheme.Bg;
            DoubleBuffered = true;

            var header = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = GunaTheme.Card };
            header.Paint += (s, e) => { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1); };
            header.Controls.Add(new Label { Text = "💰 Paiements reçus — tous les règlements", Font = GunaTheme.F13B, ForeColor = GunaTheme.Text, Left = 20, Top = 12, AutoSize = true });

            // ── Cartes des totaux ──────────────────────────────────────────
            var cartes = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = GunaTheme.Bg, Padding = new Padding(16, 12, 16, 0) };
            lblNbPaiements = CarteKPI(cartes, 0, "Paiements listés", "0", GunaTheme.Text);
            lblTotal = CarteKPI(cartes, 1, "Total encaissé", "0,00 DA", GunaTheme.Success);

            // ── Barre de filtres (deux rangées) ─────────────────────────────
            var barre = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = GunaTheme.Bg, Padding = new Padding(16, 10, 16, 6) };
            var filtres = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            txtRecherche = GunaTheme.MakeTextBox(260, 36, "Client, facture, référence...");
            txtRecherche.Margin = new Padding(0, 0, 8, 8);
            txtRecherche.TextChanged += (s, e) => Charger();

            cboClient = GunaTheme.MakeComboBox(220, 36);
            cboClient.Margin = new Padding(0, 0, 8, 8);
            cboClient.Items.Add("Tous les clients");
            _clients = _db.ListerClients("");
            foreach (var c in _clients)
                cboClient.Items.Add(c.RaisonSociale);
            cboClient.SelectedIndex = 0;
            cboClient.SelectedIndexChanged += (s, e) => Charger();

            cboMode = GunaTheme.MakeComboBox(180, 36);
            cboMode.Margin = new Padding(0, 0, 8, 8);
            cboMode.Items.Add("Tous les modes");
            cboMode.Items.AddRange(LibellesModes);
            cboMode.SelectedIndex = 0;
            cboMode.SelectedIndexChanged += (s, e) => Charger();

            var btnReinit = GunaTheme.MakeOutlineButton("↺ Réinitialiser", GunaTheme.Border, GunaTheme.Sub, 140, 36, 10);
            btnReinit.Margin = new Padding(0, 0, 8, 8);
            btnReinit.Click += (s, e) =>
            {
                txtRecherche.Text = "";
                cboClient.SelectedIndex = 0;
                cboMode.SelectedIndex = 0;
                chkDu.Checked = false;
                chkAu.Checked = false;
                Charger();
            };

            // Période : chaque date ne filtre que si sa case est cochée.
            chkDu = GunaTheme.MakeCheckBox("Du");
            chkDu.Margin = new Padding(0, 10, 4, 0);
            dtpDu = GunaTheme.MakeDatePicker(130, 36);
            dtpDu.Margin = new Padding(0, 0, 16, 0);
            dtpDu.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            chkAu = GunaTheme.MakeCheckBox("Au");
            chkAu.Margin = new Padding(0, 10, 4, 0);
            dtpAu = GunaTheme.MakeDatePicker(130, 36);
            dtpAu.Value = DateTime.Today;
            dtpDu.Enabled = dtpAu.Enabled = false;
            chkDu.CheckedChanged += (s, e) => { dtpDu.Enabled = chkDu.Checked; Charger(); };
            chkAu.CheckedChanged += (s, e) => { dtpAu.Enabled = chkAu.Checked; Charger(); };
            dtpDu.ValueChanged += (s, e) => { if (chkDu.Checked) Charger(); };
            dtpAu.ValueChanged += (s, e) => { if (chkAu.Checked) Charger(); };

            filtres.Controls.AddRange(new Control[] { txtRecherche, cboClient, cboMode, btnReinit, chkDu, dtpDu, chkAu, dtpAu });
            filtres.SetFlowBreak(btnReinit, true);
            barre.Controls.Add(filtres);

            // ── Grille ──────────────────────────────────────────────────────
            dgv = new DataGridView { Dock = DockStyle.Fill };
            GunaTheme.StyleDgv(dgv);
            dgv.ReadOnly = true;
            // The column order must match the order of values passed to Rows.Add in Charger.
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 10 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Facture", HeaderText = "Facture N°", FillWeight = 14 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Client", HeaderText = "Client", FillWeight = 24 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Mode", HeaderText = "Mode", FillWeight = 13 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ref", HeaderText = "Référence", FillWeight = 14 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Banque", HeaderText = "Banque", FillWeight = 14 });
            dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Montant", HeaderText = "Montant (DA)", FillWeight = 13, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = GunaTheme.F9B, ForeColor = GunaTheme.Success } });

            // Docking follows the reverse of this order: the grid, added first, fills what the
            // filter bar, cards and header leave.
            Controls.Add(dgv);
            Controls.Add(barre);
            Controls.Add(cartes);
            Controls.Add(header);
        }

        /// <summary>Carte de total (titre en haut, valeur en bas) ; retourne le Label de la valeur.</summary>
        private Label CarteKPI(Panel parent, int index, string titre, string valeur, Color couleur)
        {
            var carte = GunaTheme.MakeCard(10, 2);
            carte.Left = parent.Padding.Left + index * (260 + 28);
            carte.Top = parent.Padding.Top;
            carte.Width = 260;
            carte.Height = 68;
            carte.Controls.Add(new Label { Text = titre, ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, BackColor = GunaTheme.Card, TextAlign = ContentAlignment.MiddleCenter, Left = 6, Top = 8, Width = 248, AutoSize = false });
            var lbl = new Label { Text = valeur, ForeColor = couleur, Font = new Font("Segoe UI", 12f, FontStyle.Bold), BackColor = GunaTheme.Card, TextAlign = ContentAlignment.MiddleCenter, Left = 6, Top = 28, Width = 248, AutoSize = false };
            carte.Controls.Add(lbl);
            parent.Controls.Add(carte);
            return lbl;
        }

        // ── Chargement des données ──────────────────────────────────────────

        private void Charger()
        {
            // Index 0 of each combo means no filter on it.
            int? clientId = cboClient.SelectedIndex > 0 ? _clients[cboClient.SelectedIndex - 1].Id : null;
            ModeReglement? mode = cboMode.SelectedIndex > 0 ? (ModeReglement)(cboMode.SelectedIndex - 1) : null;
            DateTime? du = chkDu.Checked ? dtpDu.Value.Date : null;
            DateTime? au = chkAu.Checked ? dtpAu.Value.Date : null;

            var reglements = _db.ListerReglementsTous(txtRecherche.Text.Trim(), clientId, du, au, mode);

            dgv.Rows.Clear();
            foreach (var r in reglements)
                dgv.Rows.Add(r.Date.ToString("dd/MM/yyyy"), r.FactureNumero, r.ClientNom,
                    LibellesModes[(int)r.Mode], r.Reference, r.Banque, r.Montant.ToString("N2"));

            lblNbPaiements.Text = reglements.Count.ToString();
            lblTotal.Text = reglements.Sum(r => r.Montant).ToString("N2") + " DA";
        }
    }
}
