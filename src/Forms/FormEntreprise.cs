/*
 * Shows the company settings dialog: one tab edits the identity, tax flags and invoice logo, and
 * another hosts the bank account panel. Field values are read from the given Entreprise when the
 * form is built, and the logo path lives in a local variable that the choose and remove buttons
 * change. Only the save button copies the fields and that path back into the Entreprise object and
 * writes each one to the configuration store under a short key. Closing the dialog any other way
 * leaves both unchanged, although a chosen logo file has already been copied by then.
 */
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Forms
{
    public class FormEntreprise : Form
    {
        private readonly DatabaseService _db;
        private readonly Entreprise _ent;

        public FormEntreprise(DatabaseService db, Entreprise ent)
        { _db = db; _ent = ent; BuildUI(); }

        private void BuildUI()
        {
            Text = "Paramètres de l'entreprise"; Size = new Size(820, 680);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            Font = GunaTheme.F9; BackColor = GunaTheme.Bg;

            // Ajuster à la zone de travail si l'écran est trop petit
            var screen = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1366, 768);
            // Keeps the dialog 40 pixels shorter than the working area: with a 600-pixel working
            // area, the 680-pixel height is cut to 560. The 1366 by 768 rectangle is used when
            // PrimaryScreen is null.
            int maxH = screen.Height - 40;
            if (Height > maxH) Height = maxH;

            var tabs = new TabControl { Dock = DockStyle.Fill, Font = GunaTheme.F9 };
            var tabEnt = new TabPage("Entreprise") { BackColor = GunaTheme.Bg };
            var tabBanque = new TabPage("Comptes bancaires") { BackColor = GunaTheme.Bg };
            tabs.TabPages.Add(tabEnt); tabs.TabPages.Add(tabBanque);

            // The bank account panel is given the database service itself; the save button below
            // writes none of its data.
            tabBanque.Controls.Add(new ComptesBancairesPanel(_db));

            // Contenu onglet Entreprise (scrollable)
            var scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20), BackColor = GunaTheme.Bg };
            tabEnt.Controls.Add(scrollPanel);

            // Added to the tab after the scrolling panel, so it is docked first and keeps the
            // bottom strip while the scrolling panel fills the rest.
            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = GunaTheme.Card, Padding = new Padding(0, 12, 0, 12) };
            btnPanel.Paint += (s, e) => { using var pen = new System.Drawing.Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, 0, btnPanel.Width, 0); };
            var btnSave = GunaTheme.MakeButton("Enregistrer", GunaTheme.Primary, System.Drawing.Color.White, 200, 40, 8);
            // (820 - 200) / 2 - 16 = 294 pixels from the left.
            btnSave.Left = (820 - btnSave.Width) / 2 - 16;
            btnPanel.Controls.Add(btnSave);

            var logoPanel = new Panel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(0, 0, 0, 10), BackColor = GunaTheme.Bg };
            var picLogo = new PictureBox
            {
                Left = 0, Top = 0, Width = 100, Height = 100,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = System.Drawing.Color.White
            };
            // Local copy of the logo path, captured by the button handlers below; it reaches
            // _ent.LogoPath only when the save button is clicked.
            string? logoPath = _ent.LogoPath;
            if (!string.IsNullOrWhiteSpace(logoPath) && System.IO.File.Exists(logoPath))
            {
                // An image that cannot be read leaves the picture box empty instead of failing the
                // dialog.
                try { picLogo.Image = System.Drawing.Image.FromFile(logoPath); } catch { }
            }
            logoPanel.Controls.Add(picLogo);
            // The preview keeps its file locked while it lives, so it is released when the dialog
            // closes: a later dialog can then overwrite that logo file.
            FormClosed += (s, e) => picLogo.Image?.Dispose();

            var btnChoisirLogo = GunaTheme.MakeButton("Choisir un logo...", GunaTheme.Primary, System.Drawing.Color.White, 160, 34, 10);
            btnChoisirLogo.Left = 116; btnChoisirLogo.Top = 8;
            var btnSupprLogo = GunaTheme.MakeOutlineButton("Supprimer", GunaTheme.Danger, GunaTheme.Danger, 160, 34, 10);
            btnSupprLogo.Left = 116; btnSupprLogo.Top = 48;
            var lblLogoInfo = new Label { Text = "PNG ou JPG, affiché en haut de vos factures.", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, Left = 116, Top = 88, AutoSize = true };

            btnChoisirLogo.Click += (s, e) =>
            {
                using var dlg = new OpenFileDialog { Title = "Choisir le logo de l'entreprise", Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The copy is always named logo plus the source extension, for example
                    // logo.png, inside the logo folder, and overwriting replaces an earlier copy
                    // with the same name.
                    var dest = System.IO.Path.Combine(AppPaths.DossierLogo, "logo" + System.IO.Path.GetExtension(dlg.FileName));
                    // Image.FromFile keeps its file locked while the image lives, so the current
                    // image is disposed before copying; otherwise overwriting that same logo file
                    // would fail.
                    picLogo.Image?.Dispose();
                    picLogo.Image = null;
                    System.IO.File.Copy(dlg.FileName, dest, true);
                    picLogo.Image = System.Drawing.Image.FromFile(dest);
                    logoPath = dest;
                }
                catch (Exception ex) { MessageBox.Show("Impossible de charger ce logo :\n" + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            // Removing only clears the preview and sets the path to an empty string, which saving
            // then stores; the copied file stays on disk.
            btnSupprLogo.Click += (s, e) => { picLogo.Image?.Dispose(); picLogo.Image = null; logoPath = ""; };

            logoPanel.Controls.Add(btnChoisirLogo);
            logoPanel.Controls.Add(btnSupprLogo);
            logoPanel.Controls.Add(lblLogoInfo);

            var lay = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = GunaTheme.Bg };
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            Label Lbl(string t) => new Label { Text = t, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 8, 6) };

            lay.Controls.Add(Lbl("Raison sociale *")); var tbRS = MakeChamp(_ent.RaisonSociale ?? ""); lay.Controls.Add(tbRS);
            lay.Controls.Add(Lbl("Adresse"));          var tbAdr = MakeChamp(_ent.Adresse ?? ""); lay.Controls.Add(tbAdr);
            lay.Controls.Add(Lbl("Wilaya"));           var tbWil = MakeChamp(_ent.Wilaya ?? ""); lay.Controls.Add(tbWil);
            lay.Controls.Add(Lbl("NIF *"));            var tbNIF = MakeChamp(_ent.NIF ?? ""); lay.Controls.Add(tbNIF);
            lay.Controls.Add(Lbl("NIS *"));            var tbNIS = MakeChamp(_ent.NIS ?? ""); lay.Controls.Add(tbNIS);
            lay.Controls.Add(Lbl("RC *"));             var tbRC = MakeChamp(_ent.RC ?? ""); lay.Controls.Add(tbRC);
            lay.Controls.Add(Lbl("AI *"));             var tbAI = MakeChamp(_ent.AI ?? ""); lay.Controls.Add(tbAI);
            lay.Controls.Add(Lbl("NIN"));              var tbNIN = MakeChamp(_ent.NIN ?? ""); lay.Controls.Add(tbNIN);
            lay.Controls.Add(Lbl("Téléphone"));        var tbTel = MakeChamp(_ent.Telephone ?? ""); lay.Controls.Add(tbTel);
            lay.Controls.Add(Lbl("Email"));            var tbEmail = MakeChamp(_ent.Email ?? ""); lay.Controls.Add(tbEmail);
            lay.Controls.Add(Lbl("Site web"));         var tbWeb = MakeChamp(_ent.SiteWeb ?? ""); lay.Controls.Add(tbWeb);
            lay.Controls.Add(Lbl("Assujettie TVA"));   var chkTVA = GunaTheme.MakeCheckBox(""); chkTVA.Checked = _ent.AssujettieALaTVA; chkTVA.Margin = new Padding(0, 10, 0, 6); lay.Controls.Add(chkTVA);
            lay.Controls.Add(Lbl("Timbre fiscal"));    var chkTimbre = GunaTheme.MakeCheckBox(""); chkTimbre.Checked = _ent.AssujettieAuTimbre; chkTimbre.Margin = new Padding(0, 10, 0, 6); lay.Controls.Add(chkTimbre);

            // Logo en premier
            scrollPanel.Controls.Add(lay);
            // Both panels dock to the top, and the one added last is docked first, so the logo
            // panel ends up above the field table.
            scrollPanel.Controls.Add(logoPanel);

            btnSave.Click += (s, e) =>
            {
                // The Entreprise object is updated first and each value is then written from it,
                // so the caller's object and the stored configuration hold the same values.
                _ent.RaisonSociale = tbRS.Text; _ent.Adresse = tbAdr.Text; _ent.Wilaya = tbWil.Text;
                _ent.NIF = tbNIF.Text; _ent.NIS = tbNIS.Text; _ent.RC = tbRC.Text; _ent.AI = tbAI.Text;
                _ent.NIN = tbNIN.Text; _ent.Telephone = tbTel.Text; _ent.Email = tbEmail.Text; _ent.SiteWeb = tbWeb.Text;
                _ent.AssujettieALaTVA = chkTVA.Checked;
                _ent.AssujettieAuTimbre = chkTimbre.Checked;
                _ent.LogoPath = logoPath;
                _db.SetConfig("RS", _ent.RaisonSociale); _db.SetConfig("Adresse", _ent.Adresse);
                _db.SetConfig("Wilaya", _ent.Wilaya); _db.SetConfig("NIF", _ent.NIF); _db.SetConfig("NIS", _ent.NIS);
                _db.SetConfig("RC", _ent.RC); _db.SetConfig("AI", _ent.AI); _db.SetConfig("NIN", _ent.NIN);
                _db.SetConfig("Tel", _ent.Telephone); _db.SetConfig("Email", _ent.Email); _db.SetConfig("Web", _ent.SiteWeb);
                // Boolean flags are stored as "1" or "0".
                _db.SetConfig("TVA", _ent.AssujettieALaTVA ? "1" : "0");
                _db.SetConfig("Timbre", _ent.AssujettieAuTimbre ? "1" : "0");
                // A null path is stored as an empty string.
                _db.SetConfig("LogoPath", _ent.LogoPath ?? "");
                MessageBox.Show("Paramètres sauvegardés.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close();
            };
            tabEnt.Controls.Add(btnPanel);

            Controls.Add(tabs);
        }

        /// <summary>
        /// Builds a 320-pixel text box prefilled with the given value, with the same 6-pixel top
        /// and bottom margin as the labels so each row lines up.
        /// </summary>
        internal static Guna.UI2.WinForms.Guna2TextBox MakeChamp(string v = "") { var g = GunaTheme.MakeTextBox(320, 36, ""); g.Text = v; g.Margin = new Padding(0, 6, 0, 6); return g; }
    }
}
