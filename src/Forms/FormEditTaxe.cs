/*
 * Edits the Taxe object it is given in place. The fields are prefilled from that object. On
 * Enregistrer the input is validated, copied back and saved with AjouterTaxe when Id is 0, or with
 * ModifierTaxe otherwise. The form closes with DialogResult.OK only after a save, and that result
 * is what makes the caller reload its list.
 */
using Guna.UI2.WinForms;
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Forms;

public class FormEditTaxe : Form
{
    private readonly Taxe _taxe;
    private readonly DatabaseService _db;

    public FormEditTaxe(Taxe taxe, DatabaseService db) { _taxe = taxe; _db = db; BuildUI(); }

    private void BuildUI()
    {
        Text = _taxe.Id == 0 ? "Nouvelle taxe" : "Modifier la taxe";
        Size = new Size(400, 320); StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        Font = GunaTheme.F9; BackColor = GunaTheme.Bg;

        int y = 20;
        var lblLib = new Label { Text = "Libellé *", Left = 20, Top = y, Width = 120, Height = 22, ForeColor = GunaTheme.Sub, Font = GunaTheme.F8 };
        var tbLib = GunaTheme.MakeTextBox(220, 36); tbLib.Text = _taxe.Libelle; tbLib.Left = 20; tbLib.Top = y + 18; y += 62;
        var lblTaux = new Label { Text = "Taux (%)*", Left = 20, Top = y, Width = 120, Height = 22, ForeColor = GunaTheme.Sub, Font = GunaTheme.F8 };
        var tbTaux = GunaTheme.MakeTextBox(220, 36); tbTaux.Text = _taxe.Taux.ToString("0.##"); tbTaux.Left = 20; tbTaux.Top = y + 18; y += 62;

        var chkDef = GunaTheme.MakeCheckBox("Taux par défaut (sélectionné automatiquement à la saisie)");
        chkDef.Left = 20; chkDef.Top = y; chkDef.Checked = _taxe.EstParDefaut; y += 34;
        var chkActif = GunaTheme.MakeCheckBox("Taux actif (proposé à la saisie)");
        // A new rate (Id 0) always starts checked as active, whatever its Actif value.
        chkActif.Left = 20; chkActif.Top = y; chkActif.Checked = _taxe.Id == 0 || _taxe.Actif;

        Controls.Add(lblLib); Controls.Add(tbLib); Controls.Add(lblTaux); Controls.Add(tbTaux); Controls.Add(chkDef); Controls.Add(chkActif);

        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = GunaTheme.Card };
        btnPanel.Paint += (s, e) => { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, 0, btnPanel.Width, 0); };
        var btnOk = GunaTheme.MakeButton("Enregistrer", GunaTheme.Primary, Color.White, 180, 40, 8);
        // Centres the 180-wide button on the nominal 400 form width: (400 - 180) / 2 - 8 = 102.
        btnOk.Left = (400 - btnOk.Width) / 2 - 8; btnOk.Top = 12;
        btnPanel.Controls.Add(btnOk);
        btnOk.Click += (s, e) => {
            if (string.IsNullOrWhiteSpace(tbLib.Text)) { MessageBox.Show("Le libellé est obligatoire.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Commas become dots before parsing with the invariant culture, so "9,5" and "9.5"
            // both give 9.5. The range check accepts 0 and 100 inclusive.
            if (!decimal.TryParse(tbTaux.Text.Replace(",", "."), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out decimal taux) || taux < 0 || taux > 100)
            { MessageBox.Show("Taux invalide (0 – 100).", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Fields are copied only after both checks pass, so a rejected entry leaves the Taxe
            // object unchanged.
            _taxe.Libelle = tbLib.Text.Trim(); _taxe.Taux = taux; _taxe.EstParDefaut = chkDef.Checked; _taxe.Actif = chkActif.Checked;
            if (_taxe.Id == 0) _db.AjouterTaxe(_taxe); else _db.ModifierTaxe(_taxe);
            DialogResult = DialogResult.OK; Close();
        };
        Controls.Add(btnPanel);
    }
}
