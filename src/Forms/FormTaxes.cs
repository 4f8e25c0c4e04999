/*
 * Shows the VAT rates in a read-only grid. It opens FormEditTaxe to add or change a rate, or asks
 * for confirmation before calling SupprimerTaxe on the selected one. The constructor builds the
 * controls once and then calls Charger. Every action calls Charger again after a successful dialog
 * or deactivation. Each action starts from GetSelectedId, so nothing happens when no row is
 * selected. The status and default columns hold display text that the CellFormatting handler reads
 * back to style the rows.
 */
using Guna.UI2.WinForms;
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Forms;

public class FormTaxes : Form
{
    private readonly DatabaseService _db;
    private DataGridView dgv = null!;

    public FormTaxes(DatabaseService db)
    {
        _db = db;
        BuildUI();
        Charger();
    }

    private void BuildUI()
    {
        Text = "Gestion des taxes / taux de TVA"; Size = new Size(720, 500);
        StartPosition = FormStartPosition.CenterScreen; Font = GunaTheme.F9; BackColor = GunaTheme.Bg;

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = GunaTheme.Card };
        toolbar.Paint += (s, e) => { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, toolbar.Height - 1, toolbar.Width, toolbar.Height - 1); };
        var toolbarBtns = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(12, 10, 12, 10) };
        var btnN = GunaTheme.MakeButton("+ Nouvelle taxe", GunaTheme.Primary, Color.White, 150, 36, 10); btnN.Click += (s, e) => ActionAjouter();
        var btnE = GunaTheme.MakeOutlineButton("✏ Modifier", GunaTheme.Primary, GunaTheme.Primary, 110, 36, 10);
        btnE.Margin = new Padding(8, 0, 0, 0); btnE.Click += (s, e) => ActionModifier();
        var btnD = GunaTheme.MakeOutlineButton("⊘ Désactiver", GunaTheme.Warning, GunaTheme.Warning, 130, 36, 10);
        btnD.Margin = new Padding(8, 0, 0, 0); btnD.Click += (s, e) => ActionDesactiver();
        var lblInfo = new Label { Text = "ℹ Les taux désactivés ne sont plus proposés à la saisie, mais restent dans l'historique des factures.",
            ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = false, Width = 450, Height = 36, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(20, 8, 0, 0) };
        toolbarBtns.Controls.Add(btnN); toolbarBtns.Controls.Add(btnE); toolbarBtns.Controls.Add(btnD); toolbarBtns.Controls.Add(lblInfo);
        toolbar.Controls.Add(toolbarBtns);

        dgv = new DataGridView { Dock = DockStyle.Fill }; GunaTheme.StyleDgv(dgv); dgv.ReadOnly = true;
        dgv.DoubleClick += (s, e) => ActionModifier();
        // Styling depends on the exact strings written by Charger. Any row whose Actif cell is not
        // "✔ Actif" is greyed, and the default column takes the warning colour only for "⭐
        // Défaut". Changing those labels in Charger means changing them here too.
        dgv.CellFormatting += (s, e) =>
        {
            // Header cells arrive with RowIndex -1 and have no data row to read.
            if (e.RowIndex < 0) return;
            var row = dgv.Rows[e.RowIndex];
            var actif = row.Cells["Actif"].Value?.ToString();
            if (actif != "✔ Actif") { e.CellStyle.ForeColor = GunaTheme.Sub; e.CellStyle.BackColor = Color.FromArgb(248, 249, 250); }
            if (dgv.Columns[e.ColumnIndex].Name == "EstDefaut")
                e.CellStyle.ForeColor = e.Value?.ToString() == "⭐ Défaut" ? GunaTheme.Warning : GunaTheme.Sub;
        };

        // The grid is added before the toolbar so that WinForms docks the Top toolbar first and
        // the Fill grid takes only the space left below it.
        Controls.Add(dgv); Controls.Add(toolbar);
    }

    private void Charger()
    {
        // Columns are cleared and recreated on every reload, so the named lookups "Id", "Actif"
        // and "EstDefaut" used elsewhere always find these definitions.
        dgv.Rows.Clear();
        dgv.Columns.Clear();
        dgv.Columns.Add("Id", "ID");
        dgv.Columns.Add("Libelle", "Libellé");
        dgv.Columns.Add("Taux", "Taux (%)");
        dgv.Columns.Add("Actif", "Statut");
        dgv.Columns.Add("EstDefaut", "Par défaut");
        dgv.Columns["Id"].Visible = false;
        dgv.Columns["Taux"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        dgv.Columns["Actif"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        dgv.Columns["EstDefaut"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        var taux = _db.ListerTaxes(actifSeulement: false);
        // The "0.##" format drops trailing zeros, so 19.00 shows as "19 %" and 9.50 as "9.5 %",
        // using the current culture's decimal separator.
        foreach (var t in taux)
            dgv.Rows.Add(t.Id, t.Libelle, t.Taux.ToString("0.##") + " %", t.Actif ? "✔ Actif" : "✖ Désactivé", t.EstParDefaut ? "⭐ Défaut" : "");
    }

    private int GetSelectedId()
    {
        if (dgv.SelectedRows.Count == 0) return -1;
        return Convert.ToInt32(dgv.SelectedRows[0].Cells["Id"].Value);
    }

    private void ActionAjouter()
    {
        using var f = new FormEditTaxe(new Taxe { Actif = true }, _db);
        if (f.ShowDialog(this) == DialogResult.OK) Charger();
    }

    private void ActionModifier()
    {
        int id = GetSelectedId(); if (id < 0) return;
        // The rate is fetched again with the same list call rather than rebuilt from the grid
        // cells. The edit form opens only if the Id is still found there.
        var taux = _db.ListerTaxes(actifSeulement: false).Find(x => x.Id == id);
        if (taux == null) return;
        using var f = new FormEditTaxe(taux, _db);
        if (f.ShowDialog(this) == DialogResult.OK) Charger();
    }

    private void ActionDesactiver()
    {
        int id = GetSelectedId(); if (id < 0) return;
        var r = MessageBox.Show("Désactiver ce taux ?\n\nIl ne sera plus proposé à la saisie, mais restera dans l'historique des factures existantes.",
            "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // The grid reloads only after Yes; answering No changes nothing.
        if (r == DialogResult.Yes) { _db.SupprimerTaxe(id); Charger(); }
    }
}
