/*
 * Builds and runs a fixed-size dialog that edits a client: each field of the Client passed in is
 * shown in a two-column label/textbox grid, and the stamp-duty exemption is a checkbox. Nothing is
 * written back until "Enregistrer" is clicked. Then the raison sociale is checked, every input is
 * copied into the same Client object, and it is saved through DatabaseService as a new or an
 * existing record depending on its Id. The dialog closes with DialogResult.OK so the caller can
 * tell that a save happened.
 */
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Forms
{
    public class FormEditClient : Form
    {
        /// <summary>
        /// The record being edited. The window title and the save path both read its Id, and its
        /// properties are overwritten in place on save.
        /// </summary>
        private readonly Client _client;
        private readonly DatabaseService _db;

        public FormEditClient(Client client, DatabaseService db)
        {
            _client = client;
            _db     = db;
            BuildUI();
        }

        private void BuildUI()
        {
            // ── Fenêtre ───────────────────────────────────────────────────
            Text                 = _client.Id == 0 ? "Nouveau client" : "Modifier client";
            Size                 = new Size(560, 560);
            StartPosition        = FormStartPosition.CenterParent;
            FormBorderStyle      = FormBorderStyle.FixedDialog;
            MaximizeBox          = false;
            Font                 = GunaTheme.F9;
            BackColor            = GunaTheme.Bg;

            // ── Zone scroll ───────────────────────────────────────────────
            var mainPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                                        Padding = new Padding(20), BackColor = GunaTheme.Bg };

            // ── Layout 2 colonnes label|input ─────────────────────────────
            var layout = new TableLayoutPanel
            {
                Dock        = DockStyle.Top,
                ColumnCount = 2,
                AutoSize    = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor   = GunaTheme.Bg
            };
            // Labels get a fixed 150-pixel column and the inputs take all the remaining width.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Helpers inline pour ajouter rows
            void Row(string label, out Guna.UI2.WinForms.Guna2TextBox tb, string val = "")
            {
                // A TableLayoutPanel fills its cells left to right, so adding the label and then
                // the textbox puts each pair on its own row. Adding an extra control would shift
                // every later pair out of line.
                layout.Controls.Add(MkLabel(label));
                tb = MkTb(val);
                layout.Controls.Add(tb);
            }

            // The ?? "" fallbacks mean null properties show as empty boxes rather than reaching
            // the textbox as null.
            Row("Code *",           out var tbCode,    _client.Code ?? "");
            Row("Raison sociale *", out var tbRS,      _client.RaisonSociale ?? "");
            Row("Adresse",          out var tbAdresse, _client.Adresse ?? "");
            Row("Wilaya",           out var tbWilaya,  _client.Wilaya ?? "");
            Row("NIF",              out var tbNIF,     _client.NIF ?? "");
            Row("NIS",              out var tbNIS,     _client.NIS ?? "");
            Row("RC",               out var tbRC,      _client.RC ?? "");
            Row("AI",               out var tbAI,      _client.AI ?? "");
            Row("NIN",              out var tbNIN,     _client.NIN ?? "");
            Row("Téléphone",        out var tbTel,     _client.Telephone ?? "");
            Row("Email",            out var tbEmail,   _client.Email ?? "");

            // The checkbox row follows the same label-then-control order so it stays in the
            // two-column grid.
            layout.Controls.Add(MkLabel("Exonéré de timbre"));
            var chkTimbre = GunaTheme.MakeCheckBox("");
            chkTimbre.Checked = _client.ExonereDeTimbre;
            chkTimbre.Margin  = new Padding(0, 10, 0, 6);
            layout.Controls.Add(chkTimbre);

            mainPanel.Controls.Add(layout);

            // ── Panel boutons bas ─────────────────────────────────────────
            var btnPanel = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 64,
                BackColor = GunaTheme.Card,
                Padding   = new Padding(0, 12, 0, 12)
            };
            btnPanel.Paint += (s, e) =>
                { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, 0, btnPanel.Width, 0); };

            var btnSave = GunaTheme.MakeButton("Enregistrer",
                              GunaTheme.Primary, Color.White, 200, 40, 8);
            btnSave.Anchor = AnchorStyles.None;
            // The position comes from the form width and the button's actual width. For a
            // 200-pixel button, (560 − 200) / 2 − 16 = 164.
            btnSave.Left   = (560 - btnSave.Width) / 2 - 16;
            btnPanel.Controls.Add(btnSave);

            btnSave.Click += (s, e) =>
            {
                // Only the raison sociale is checked here. If it is empty or whitespace, the
                // dialog stays open and _client is left untouched.
                if (string.IsNullOrWhiteSpace(tbRS.Text))
                {
                    MessageBox.Show("La raison sociale est obligatoire.");
                    return;
                }
                // Text is copied exactly as typed, with no trimming, so surrounding spaces are
                // saved too.
                _client.Code            = tbCode.Text;
                _client.RaisonSociale   = tbRS.Text;
                _client.Adresse         = tbAdresse.Text;
                _client.Wilaya          = tbWilaya.Text;
                _client.NIF             = tbNIF.Text;
                _client.NIS             = tbNIS.Text;
                _client.RC              = tbRC.Text;
                _client.AI              = tbAI.Text;
                _client.NIN             = tbNIN.Text;
                _client.Telephone       = tbTel.Text;
                _client.Email           = tbEmail.Text;
                _client.ExonereDeTimbre = chkTimbre.Checked;

                // An Id of 0 marks a record that was never saved, so it is added. Any other Id
                // updates the existing row.
                if (_client.Id == 0) _db.AjouterClient(_client);
                else                 _db.ModifierClient(_client);

                // Setting OK before Close is what a caller checks for. Closing the window any
                // other way returns a different result.
                DialogResult = DialogResult.OK;
                Close();
            };

            // The fill panel is added before the bottom-docked panel. Later-added controls are
            // docked first, so the button bar claims the bottom edge and the scroll area fills the
            // rest.
            Controls.Add(mainPanel);
            Controls.Add(btnPanel);
        }

        // ── Helpers statiques ─────────────────────────────────────────────
        private static Guna.UI2.WinForms.Guna2TextBox MkTb(string val = "")
        {
            // All inputs share one fixed size and vertical margin so every row in the grid has the
            // same height.
            var tb = GunaTheme.MakeTextBox(320, 36, "");
            tb.Text   = val;
            tb.Margin = new Padding(0, 6, 0, 6);
            return tb;
        }

        private static Label MkLabel(string text) => new Label
        {
            Text      = text,
            TextAlign = ContentAlignment.MiddleRight,
            Dock      = DockStyle.Fill,
            Margin    = new Padding(0, 6, 8, 6)
        };
    }
}
