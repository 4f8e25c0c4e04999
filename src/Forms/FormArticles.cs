/*
 * Shows catalogue articles in a read-only grid, filtered live by the search box, and opens
 * FormEditArticle to add a new article or edit the selected one. Each load clears and rebuilds
 * both the columns and the rows from DatabaseService.ListerArticles with the current filter text.
 * After every keystroke, and after every dialog closed with OK, the grid matches the database
 * again. A hidden Id column ties a selected row back to its article.
 */
using FacturationDZ.Models;
using FacturationDZ.Services;
using Guna.UI2.WinForms;

namespace FacturationDZ.Forms
{
    public class FormArticles : Form
    {
        /// <summary>
        /// Passed in by the caller and handed on to every FormEditArticle opened from here.
        /// </summary>
        private readonly DatabaseService _db;
        private DataGridView dgv;
        private Guna2TextBox txtRecherche;

        public FormArticles(DatabaseService db)
        {
            _db = db;
            InitUI();
            Charger();
        }

        private void InitUI()
        {
            Text = "Gestion des articles / prestations";
            Size = new Size(860, 560);
            StartPosition = FormStartPosition.CenterParent;
            Font = GunaTheme.F9;
            BackColor = GunaTheme.Bg;

            var toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                BackColor = GunaTheme.Card,
                Padding = new Padding(16, 10, 16, 10)
            };
            toolbar.Paint += (s, e) =>
            {
                using var pen = new Pen(GunaTheme.Border);
                e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1);
            };

            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent };

            var btnNew = GunaTheme.MakeButton("+ Nouveau", GunaTheme.Primary, Color.White, 120, 36, 10);
            btnNew.Click += (s, e) => ActionAjouter();

            var btnEdit = GunaTheme.MakeOutlineButton("✏ Modifier", GunaTheme.Primary, GunaTheme.Primary, 110, 36, 10);
            btnEdit.Margin = new Padding(8, 0, 0, 0);
            btnEdit.Click += (s, e) => ActionModifier();

            var btnDel = GunaTheme.MakeOutlineButton("🗑 Supprimer", GunaTheme.Danger, GunaTheme.Danger, 120, 36, 10);
            btnDel.Margin = new Padding(8, 0, 0, 0);
            btnDel.Click += (s, e) => ActionSupprimer();

            var lbR = new Label
            {
                Text = "  Rechercher :",
                Width = 90,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(20, 8, 0, 0)
            };
            txtRecherche = GunaTheme.MakeTextBox(220, 36, "Code, désignation...");
            txtRecherche.Margin = new Padding(4, 0, 0, 0);
            // Every change of text, each keystroke included, reloads the list from the database
            // with the new filter.
            txtRecherche.TextChanged += (s, e) => Charger(txtRecherche.Text);

            flow.Controls.Add(btnNew);
            flow.Controls.Add(btnEdit);
            flow.Controls.Add(btnDel);
            flow.Controls.Add(lbR);
            flow.Controls.Add(txtRecherche);

            toolbar.Controls.Add(flow);

            dgv = new DataGridView { Dock = DockStyle.Fill };
            GunaTheme.StyleDgv(dgv);
            dgv.ReadOnly = true;
            dgv.DoubleClick += (s, e) => ActionModifier();

            Controls.Add(dgv);
            Controls.Add(toolbar);
        }

        /// <summary>
        /// Columns are cleared as well as rows, so repeated calls never duplicate columns. Prices
        /// use N2 in the current culture, and rates use "0.##": 19.00 shows as "19 %" and 9.5 as
        /// "9,5 %" in French settings.
        /// </summary>
        private void Charger(string filtre = "")
        {
            dgv.Rows.Clear();
            dgv.Columns.Clear();
            dgv.Columns.Add("Id", "ID");
            dgv.Columns.Add("Code", "Code");
            dgv.Columns.Add("Designation", "Désignation");
            dgv.Columns.Add("Unite", "Unité");
            dgv.Columns.Add("Prix", "Prix HT (DA)");
            dgv.Columns.Add("TVA", "TVA %");
            dgv.Columns["Id"].Visible = false;

            foreach (var a in _db.ListerArticles(filtre))
                dgv.Rows.Add(a.Id, a.Code, a.Designation, a.Unite,
                             a.PrixUnitaireHT.ToString("N2"),
                             a.TauxTVA.ToString("0.##") + " %");
        }

        /// <summary>
        /// Returns -1 when no row is selected, which callers treat as no selection. The cast relies
        /// on the Id cell holding the int that Charger put there.
        /// </summary>
        private int GetSelectedId()
        {
            if (dgv.SelectedRows.Count == 0) return -1;
            return (int)dgv.SelectedRows[0].Cells["Id"].Value;
        }

        private void ActionAjouter()
        {
            // A blank Article is edited. The grid reloads only on OK, with the current search
            // text, so the filter stays in place.
            var frm = new FormEditArticle(new Article(), _db);
            if (frm.ShowDialog(this) == DialogResult.OK) Charger(txtRecherche.Text);
        }

        private void ActionModifier()
        {
            int id = GetSelectedId();
            if (id < 0) return;
            // The article is looked up again in the unfiltered list so the dialog gets a full
            // Article object rather than the formatted grid strings. If it no longer exists,
            // nothing happens.
            var a = _db.ListerArticles("").Find(x => x.Id == id);
            if (a == null) return;
            var frm = new FormEditArticle(a, _db);
            if (frm.ShowDialog(this) == DialogResult.OK) Charger(txtRecherche.Text);
        }

        private void ActionSupprimer()
        {
            int id = GetSelectedId();
            if (id < 0) return;
            // Deletion happens only after Yes; invoice lines keep their own copy of the article.
            if (MessageBox.Show("Supprimer cet article ?", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { _db.SupprimerArticle(id); Charger(txtRecherche.Text); }
        }

    }
}
