/*
 * Shows the company's bank accounts in a read-only grid and opens an edit dialog to add or change
 * one. After any dialog returns OK, and after a confirmed delete, the grid is reloaded from
 * DatabaseService. The grid keeps each account's Id in a hidden column, and every action reads the
 * selected Id from it. A default account is shown in the grid as the text "⭐ Défaut", which the
 * cell formatter matches to colour it. FormComptesBancaires hosts the panel in its own window.
 * FormEditCompteBancaire saves through AjouterCompteBancaire or ModifierCompteBancaire depending
 * on whether the Id is 0.
 */
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Forms
{
    // =========================================================================
    // PANEL : Comptes bancaires de l'entreprise (multi-comptes)
    // =========================================================================
    public class ComptesBancairesPanel : Panel
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// The grid's columns and rows are rebuilt from scratch by Charger on every load.
        /// </summary>
        private DataGridView dgv;

        public ComptesBancairesPanel(DatabaseService db)
        {
            _db  = db;
            Dock = DockStyle.Fill;
            BuildUI();
            // The data loads at construction time, so the panel is filled as soon as it is
            // created.
            Charger();
        }

        private void BuildUI()
        {
            BackColor = GunaTheme.Bg;

            var toolbar = new Panel
            {
                Dock = DockStyle.Top, Height = 56, BackColor = GunaTheme.Card
            };
            // The one-pixel line on the toolbar's last row separates it from the grid.
            toolbar.Paint += (s, e) =>
                { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1); };

            var fl = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, BackColor = Color.Transparent,
                Padding = new Padding(12, 10, 12, 10)
            };

            var btnAjouter = GunaTheme.MakeButton("+ Nouveau compte", GunaTheme.Primary, Color.White, 160, 36, 10);
            btnAjouter.Click += (s, e) => ActionAjouter();

            var btnModifier = GunaTheme.MakeOutlineButton("✏ Modifier", GunaTheme.Primary, GunaTheme.Primary, 110, 36, 10);
            btnModifier.Margin = new Padding(8, 0, 0, 0);
            btnModifier.Click += (s, e) => ActionModifier();

            var btnSupprimer = GunaTheme.MakeOutlineButton("🗑 Supprimer", GunaTheme.Danger, GunaTheme.Danger, 120, 36, 10);
            btnSupprimer.Margin = new Padding(8, 0, 0, 0);
            btnSupprimer.Click += (s, e) => ActionSupprimer();

            var lblInfo = new Label
            {
                Text = "ℹ Le compte \"par défaut\" est proposé automatiquement à la saisie d'une nouvelle facture.",
                ForeColor = GunaTheme.Sub, Font = GunaTheme.F8,
                AutoSize = false, Width = 420, Height = 36,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(20, 8, 0, 0)
            };

            fl.Controls.Add(btnAjouter);
            fl.Controls.Add(btnModifier);
            fl.Controls.Add(btnSupprimer);
            fl.Controls.Add(lblInfo);
            toolbar.Controls.Add(fl);

            dgv = new DataGridView { Dock = DockStyle.Fill };
            GunaTheme.StyleDgv(dgv);
            dgv.ReadOnly = true;
            // A double-click runs the same path as the Modifier button.
            dgv.DoubleClick += (s, e) => ActionModifier();

            dgv.CellFormatting += (s, e) =>
            {
                // A negative RowIndex is the header row, which has no account value to colour.
                if (e.RowIndex < 0) return;
                // This comparison must match the exact text Charger writes for a default account,
                // or the highlight colour is never applied.
                if (dgv.Columns[e.ColumnIndex].Name == "EstDefaut")
                    e.CellStyle.ForeColor = e.Value?.ToString() == "⭐ Défaut"
                        ? GunaTheme.Warning
                        : GunaTheme.Sub;
            };

            Controls.Add(dgv);
            Controls.Add(toolbar);
        }

        public void Charger()
        {
            // Columns are cleared as well as rows, so repeated calls never duplicate columns.
            dgv.Rows.Clear();
            dgv.Columns.Clear();
            dgv.Columns.Add("Id",        "ID");
            dgv.Columns.Add("Banque",    "Banque");
            dgv.Columns.Add("Agence",    "Agence");
            dgv.Columns.Add("RIB",       "RIB");
            dgv.Columns.Add("IBAN",      "IBAN");
            dgv.Columns.Add("Swift",     "Swift/BIC");
            dgv.Columns.Add("EstDefaut", "Par défaut");

            // The Id stays in the row but hidden, because GetSelectedId reads it back from here.
            dgv.Columns["Id"].Visible = false;
            dgv.Columns["EstDefaut"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // Each account becomes one row, with values in the same order as the columns above. A
            // non-default account gets an empty string in the last column.
            var liste = _db.ListerComptesBancaires();
            foreach (var c in liste)
                dgv.Rows.Add(c.Id, c.Banque, c.Agence, c.RIB, c.IBAN, c.Swift,
                    c.EstParDefaut ? "⭐ Défaut" : "");
        }

        private int GetSelectedId()
        {
            // Returns -1 when no row is selected, and every caller treats a negative value as "do
            // nothing".
            if (dgv.SelectedRows.Count == 0) return -1;
            return Convert.ToInt32(dgv.SelectedRows[0].Cells["Id"].Value);
        }

        private void ActionAjouter()
        {
            // A new CompteBancaire is passed, and the edit dialog treats an Id of 0 as a record to
            // add.
            var f = new FormEditCompteBancaire(new CompteBancaire(), _db);
            // The grid is reloaded only when the dialog reports OK, so a cancelled edit leaves it
            // as it was.
            if (f.ShowDialog(FindForm()) == DialogResult.OK) Charger();
        }

        private void ActionModifier()
        {
            int id = GetSelectedId();
            if (id < 0) return;
            // The account is read again from the database by Id rather than from the grid cells.
            // If it is not found, the method returns without opening the dialog.
            var c = _db.GetCompteBancaireById(id);
            if (c == null) return;
            var f = new FormEditCompteBancaire(c, _db);
            if (f.ShowDialog(FindForm()) == DialogResult.OK) Charger();
        }

        private void ActionSupprimer()
        {
            int id = GetSelectedId();
            if (id < 0) return;

            var r = MessageBox.Show(
                "Supprimer ce compte bancaire ?\n\nLes factures qui l'utilisaient reviendront au compte par défaut de l'entreprise.",
                "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer other than Yes leaves the account in place.
            if (r != DialogResult.Yes) return;

            _db.SupprimerCompteBancaire(id);
            Charger();
        }
    }

    // =========================================================================
    // FORM : Comptes bancaires (fenêtre dédiée)
    // =========================================================================
    public class FormComptesBancaires : Form
    {
        /// <summary>
        /// The window is resizable, and the panel inside docks to fill it.
        /// </summary>
        public FormComptesBancaires(DatabaseService db)
        {
            Text            = "Comptes bancaires de l'entreprise";
            Size            = new Size(820, 500);
            StartPosition   = FormStartPosition.CenterParent;
            Font            = GunaTheme.F9;
            BackColor       = GunaTheme.Bg;
            Controls.Add(new ComptesBancairesPanel(db));
        }
    }

    // =========================================================================
    // FORM : Edit compte bancaire
    // =========================================================================
    public class FormEditCompteBancaire : Form
    {
        private readonly CompteBancaire _compte;
        private readonly DatabaseService _db;

        public FormEditCompteBancaire(CompteBancaire compte, DatabaseService db)
        {
            _compte = compte;
            _db     = db;
            BuildUI();
        }

        private void BuildUI()
        {
            // An Id of 0 means a new account. The same test picks the title and, on save, whether
            // to add or update.
            Text             = _compte.Id == 0 ? "Nouveau compte bancaire" : "Modifier le compte bancaire";
            Size             = new Size(440, 480);
            StartPosition    = FormStartPosition.CenterParent;
            FormBorderStyle  = FormBorderStyle.FixedDialog;
            MaximizeBox      = false;
            Font             = GunaTheme.F9;
            BackColor        = GunaTheme.Bg;

            // This vertical cursor is shared with the Champ helper through its closure and advances
            // with each field.
            int y = 20;
            // Places a caption at y and its textbox 18 pixels lower, then moves y down 62. A null
            // value shows as an empty box.
            Guna.UI2.WinForms.Guna2TextBox Champ(string libelle, string valeur)
            {
                var lbl = new Label { Text = libelle, Left = 20, Top = y, Width = 240, Height = 20, ForeColor = GunaTheme.Sub, Font = GunaTheme.F8 };
                var tb  = GunaTheme.MakeTextBox(360, 36);
                tb.Text = valeur ?? "";
                tb.Left = 20; tb.Top = y + 18;
                Controls.Add(lbl); Controls.Add(tb);
                y += 62;
                return tb;
            }

            // The fields start at y = 20, 82, 144, 206 and 268, which leaves y at 330 for the
            // checkbox.
            var tbBanque = Champ("Banque *",      _compte.Banque);
            var tbAgence = Champ("Agence",        _compte.Agence);
            var tbRib    = Champ("RIB",           _compte.RIB);
            var tbIban   = Champ("IBAN",          _compte.IBAN);
            var tbSwift  = Champ("Swift / BIC",   _compte.Swift);

            var chkDef = GunaTheme.MakeCheckBox("Compte par défaut (proposé automatiquement à la saisie)");
            chkDef.Left    = 20;
            chkDef.Top     = y;
            chkDef.Checked = _compte.EstParDefaut;
            Controls.Add(chkDef);

            // Boutons
            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = GunaTheme.Card };
            btnPanel.Paint += (s, e) =>
                { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, 0, btnPanel.Width, 0); };

            var btnSave = GunaTheme.MakeButton("Enregistrer", GunaTheme.Primary, Color.White, 200, 40, 8);
            // For a 200-pixel button, (440 − 200) / 2 − 8 = 112.
            btnSave.Left = (440 - btnSave.Width) / 2 - 8;
            btnSave.Top  = 12;
            btnPanel.Controls.Add(btnSave);

            btnSave.Click += (s, e) =>
            {
                // Only the bank name is required. When it is empty or whitespace, a warning is
                // shown and nothing is copied to _compte.
                if (string.IsNullOrWhiteSpace(tbBanque.Text))
                {
                    MessageBox.Show("Le nom de la banque est obligatoire.", "Validation",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Values are trimmed before saving, so surrounding spaces are never stored.
                _compte.Banque      = tbBanque.Text.Trim();
                _compte.Agence      = tbAgence.Text.Trim();
                _compte.RIB         = tbRib.Text.Trim();
                _compte.IBAN        = tbIban.Text.Trim();
                _compte.Swift       = tbSwift.Text.Trim();
                _compte.EstParDefaut = chkDef.Checked;

                // This is the same rule as the title: an Id of 0 is added and any other Id is
                // updated.
                if (_compte.Id == 0) _db.AjouterCompteBancaire(_compte);
                else                 _db.ModifierCompteBancaire(_compte);

                DialogResult = DialogResult.OK;
                Close();
            };

            // Only the button bar is docked. Everything else uses the absolute positions set
            // above.
            Controls.Add(btnPanel);
        }
    }
}
