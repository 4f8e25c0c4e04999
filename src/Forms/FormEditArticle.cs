/*
 * Shows a modal form that edits one catalogue article in place, for both creation and
 * modification. BuildUI fills the fields from the article's current values and wires the save
 * button. On a valid save, the typed values are written back into the same Article object, and
 * whether Id is 0 decides between a database insert and an update. The dialog then closes with OK
 * so the caller can reload.
 */
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Forms
{
    public class FormEditArticle : Form
    {
        private readonly Article _article;
        private readonly DatabaseService _db;

        public FormEditArticle(Article article, DatabaseService db)
        {
            _article = article; _db = db;
            BuildUI();
        }

        private void BuildUI()
        {
            // An Id of 0 marks an article not yet stored; the same test at save time picks insert
            // over update.
            Text = _article.Id == 0 ? "Nouvel article" : "Modifier article";
            Size = new Size(440, 420);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            Font = GunaTheme.F9; BackColor = GunaTheme.Bg;

            var lay = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, Padding = new Padding(20), AutoSize = true, BackColor = GunaTheme.Bg };
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            Label Lbl(string t) => new Label { Text = t, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 8, 6) };
            Guna.UI2.WinForms.Guna2TextBox Txt(string v) { var g = GunaTheme.MakeTextBox(240, 36, ""); g.Text = v; g.Margin = new Padding(0, 6, 0, 6); return g; }

            lay.Controls.Add(Lbl("Code"));       var tbCode = Txt(_article.Code ?? ""); lay.Controls.Add(tbCode);
            lay.Controls.Add(Lbl("Désignation *"));  var tbDes = Txt(_article.Designation ?? ""); lay.Controls.Add(tbDes);
            lay.Controls.Add(Lbl("Unité"));          var tbUnit = Txt(_article.Unite ?? "U"); lay.Controls.Add(tbUnit);
            lay.Controls.Add(Lbl("Prix HT (DA)"));   var tbPrix = Txt(_article.PrixUnitaireHT.ToString("0.00")); lay.Controls.Add(tbPrix);
            lay.Controls.Add(Lbl("Taux TVA"));       var taxes = _db.ListerTaxes(true);
            var cboTVA = GunaTheme.MakeComboBox(240, 36); int selIdx = 0;
            // Preselects the tax whose rate equals the article's. With no match, selIdx stays 0
            // and the first listed rate is shown; if several rates match, the last one wins.
            for (int i = 0; i < taxes.Count; i++) { cboTVA.Items.Add(taxes[i].ToString()); if (taxes[i].Taux == _article.TauxTVA) selIdx = i; }
            if (cboTVA.Items.Count > 0) cboTVA.SelectedIndex = selIdx;
            lay.Controls.Add(cboTVA);

            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = GunaTheme.Card, Padding = new Padding(0, 12, 0, 12) };
            btnPanel.Paint += (s, e) => { using var pen = new System.Drawing.Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, 0, btnPanel.Width, 0); };
            var btnSave = GunaTheme.MakeButton("Enregistrer", GunaTheme.Primary, System.Drawing.Color.White, 180, 40, 8);
            // With the 180-pixel button this gives (440 - 180) / 2 - 16 = 114.
            btnSave.Left = (440 - btnSave.Width) / 2 - 16;
            btnPanel.Controls.Add(btnSave);
            btnSave.Click += (s, e) =>
            {
                // An empty or blank designation stops the save before anything is written, leaving
                // the article untouched.
                if (string.IsNullOrWhiteSpace(tbDes.Text)) { MessageBox.Show("La désignation est obligatoire."); return; }
                _article.Code = tbCode.Text; _article.Designation = tbDes.Text; _article.Unite = tbUnit.Text;
                _article.PrixUnitaireHT = ParseDec(tbPrix.Text);
                // When no tax is selected, for example because the tax list is empty, the rate
                // falls back to 19.
                _article.TauxTVA = cboTVA.SelectedIndex >= 0 ? taxes[cboTVA.SelectedIndex].Taux : 19;
                if (_article.Id == 0) _db.AjouterArticle(_article); else _db.ModifierArticle(_article);
                DialogResult = DialogResult.OK; Close();
            };
            Controls.Add(lay); Controls.Add(btnPanel);
        }

        /// <summary>
        /// Commas become dots before invariant parsing, so "12,50" gives 12.50; text that still
        /// fails to parse yields 0.
        /// </summary>
        private static decimal ParseDec(string s) { var ok = decimal.TryParse(s.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal v); return ok ? v : 0; }
    }
}
