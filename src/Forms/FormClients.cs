/*
 * Shows the customer list with a search box and buttons to add, edit and delete. Charger rebuilds
 * the grid from ListerClients with the current filter. It runs when the form is built, on every
 * change of the search text, and after each successful add, edit or delete, always with the search
 * box text so the filter is kept. Edit and delete read the selected client's Id from a hidden grid
 * column.
 */
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Forms
{
    public class FormClients : Form
    {
        private readonly DatabaseService _db;
        private DataGridView dgv = null!;
        private Guna.UI2.WinForms.Guna2TextBox txtRecherche = null!;

        /// <summary>
        /// InitUI must run first because Charger writes into the grid it creates.
        /// </summary>
        public FormClients(DatabaseService db) { _db = db; InitUI(); Charger(); }

        private void InitUI()
        {
            Text = "Gestion des clients"; Size = new Size(940, 620); StartPosition = FormStartPosition.CenterParent;
            Font = GunaTheme.F9; BackColor = GunaTheme.Bg;

            var toolbar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = GunaTheme.Card, Padding = new Padding(16, 10, 16, 10) };
            toolbar.Paint += (s, e) => { using var pen = new System.Drawing.Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1); };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Transparent };
            var btnAjouter = GunaTheme.MakeButton("+ Nouveau client", GunaTheme.Primary, System.Drawing.Color.White, 150, 36, 10);
            btnAjouter.Click += (s, e) => ActionAjouter();
            var btnModifier = GunaTheme.MakeOutlineButton("✏ Modifier", GunaTheme.Primary, GunaTheme.Primary, 110, 36, 10);
            btnModifier.Margin = new Padding(8, 0, 0, 0);
            btnModifier.Click += (s, e) => ActionModifier();
            var btnSup = GunaTheme.MakeOutlineButton("🗑 Supprimer", GunaTheme.Danger, GunaTheme.Danger, 120, 36, 10);
            btnSup.Margin = new Padding(8, 0, 0, 0);
            btnSup.Click += (s, e) => ActionSupprimer();
            var lblR = new Label { Text = "  Rechercher :", Width = 90, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Margin = new Padding(20, 8, 0, 0) };
            txtRecherche = GunaTheme.MakeTextBox(220, 36, "Nom, NIF, code...");
            txtRecherche.Margin = new Padding(4, 0, 0, 0);
            // Each keystroke queries the database again with the full search text.
            txtRecherche.TextChanged += (s, e) => Charger(txtRecherche.Text);
            flow.Controls.Add(btnAjouter); flow.Controls.Add(btnModifier); flow.Controls.Add(btnSup);
            flow.Controls.Add(lblR); flow.Controls.Add(txtRecherche);
            toolbar.Controls.Add(flow);

            dgv = new DataGridView { Dock = DockStyle.Fill };
            GunaTheme.StyleDgv(dgv);
            // Double-clicking the read-only grid opens the same edit action as the Modifier
            // button.
            dgv.ReadOnly = true; dgv.DoubleClick += (s, e) => ActionModifier();

            // The toolbar is added after the grid, so it is docked first and takes the top strip;
            // the grid fills what is left.
            Controls.Add(dgv); Controls.Add(toolbar);
        }

        private void Charger(string filtre = "")
        {
            var liste = _db.ListerClients(filtre);
            // The data source is cleared before the rows, because rows of a bound grid cannot be
            // cleared directly; the columns are then recreated on every load.
            dgv.DataSource = null;
            dgv.Rows.Clear();
            dgv.Columns.Clear();
            dgv.Columns.Add("Id", "ID");
            dgv.Columns.Add("Code", "Code");
            dgv.Columns.Add("RaisonSociale", "Raison Sociale");
            dgv.Columns.Add("NIF", "NIF");
            dgv.Columns.Add("NIS", "NIS");
            dgv.Columns.Add("RC", "RC");
            dgv.Columns.Add("NIN", "NIN");
            dgv.Columns.Add("Wilaya", "Wilaya");
            dgv.Columns.Add("Telephone", "Téléphone");
            // The Id column is kept but hidden, since GetSelectedId reads it by name.
            dgv.Columns["Id"].Visible = false;
            foreach (var c in liste)
                dgv.Rows.Add(c.Id, c.Code, c.RaisonSociale, c.NIF, c.NIS, c.RC, c.NIN, c.Wilaya, c.Telephone);
        }

        /// <summary>
        /// Returns -1 when no row is selected, which the edit and delete actions treat as nothing
        /// to do.
        /// </summary>
        private int GetSelectedId() { if (dgv.SelectedRows.Count == 0) return -1; return (int)dgv.SelectedRows[0].Cells["Id"].Value!; }

        private void ActionAjouter()
        { if (new FormEditClient(new Client(), _db).ShowDialog(this) == DialogResult.OK) Charger(txtRecherche.Text); }

        private void ActionModifier()
        { int id = GetSelectedId(); if (id < 0) return; if (new FormEditClient(_db.GetClientById(id)!, _db).ShowDialog(this) == DialogResult.OK) Charger(txtRecherche.Text); }

        private void ActionSupprimer()
        {
            int id = GetSelectedId(); if (id < 0) return;
            // Deletion happens only after the user answers Yes, and the list is then reloaded with
            // the current search text.
            if (MessageBox.Show("Supprimer ce client ?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { _db.SupprimerClient(id); Charger(txtRecherche.Text); }
        }
    }
}
