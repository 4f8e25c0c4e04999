/*
 * Lets the user edit the automatic backup settings held by a BackupService, which is built from
 * the given DatabaseService and Entreprise, and run a backup at once. The constructor builds the
 * controls. ChargerValeurs then copies the service's current values into them and calls
 * RafraichirStatut, which fills the last and next backup labels and the list of backup files
 * found. The settings are written back to the service only in EnregistrerEtFermer, so while the
 * window is open the on-screen values stay unsaved. The on-demand backup uses the folder in the
 * text box as it stands.
 */
using FacturationDZ.Models;
using FacturationDZ.Services;
using Guna.UI2.WinForms;

namespace FacturationDZ.Forms
{
    public class FormSauvegarde : Form
    {
        private readonly DatabaseService _db;
        private readonly Entreprise _entreprise;
        /// <summary>
        /// Created in the constructor from the same db and entreprise; every value this window
        /// shows or saves goes through this one instance.
        /// </summary>
        private readonly BackupService _backup;

        private Guna2CheckBox chkActif = null!;
        private Guna2ComboBox cboFrequence = null!;
        private Guna2TextBox txtDossier = null!;
        private NumericUpDown nudMax = null!;
        private Label lblDerniere = null!;
        private Label lblProchaine = null!;
        private ListBox lstHistorique = null!;

        public FormSauvegarde(DatabaseService db, Entreprise entreprise)
        {
            _db = db;
            _entreprise = entreprise;
            _backup = new BackupService(db, entreprise);
            // The controls must exist before ChargerValeurs writes into them; the control fields
            // are declared null! because they are assigned only in BuildUI.
            BuildUI();
            ChargerValeurs();
        }

        private void BuildUI()
        {
            Text = "Sauvegarde automatique";
            Size = new Size(680, 660);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = GunaTheme.F9;
            BackColor = GunaTheme.Bg;

            // Ajuster si l'écran est petit
            var workingArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1366, 768);
            // With the 1366x768 fallback, maxH is 728, which is above the 660 default, so the
            // height is kept; a 600-pixel working area would cut it to 560, and the AutoScroll
            // panel below lets the content scroll.
            int maxH = workingArea.Height - 40;
            if (Height > maxH) Height = maxH;

            var main = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24), BackColor = GunaTheme.Bg };

            var lblTitre = new Label { Text = "🗄  Sauvegarde automatique locale", Font = GunaTheme.F13B, ForeColor = GunaTheme.Text, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 4) };
            var lblInfo = new Label { Text = "Protégez vos données en programmant des sauvegardes régulières sur ce poste (ou un lecteur réseau/USB).", Font = GunaTheme.F9, ForeColor = GunaTheme.Sub, AutoSize = false, Dock = DockStyle.Top, Height = 40, Margin = new Padding(0, 0, 0, 12) };

            chkActif = GunaTheme.MakeCheckBox("Activer la sauvegarde automatique");
            chkActif.Dock = DockStyle.Top; chkActif.Margin = new Padding(0, 0, 0, 16);
            chkActif.Font = GunaTheme.F10B;

            var lblFreq = new Label { Text = "Fréquence", Font = GunaTheme.F9B, ForeColor = GunaTheme.Text, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 6) };
            cboFrequence = GunaTheme.MakeComboBox(240, 36);
            cboFrequence.Dock = DockStyle.Top;
            // These three strings are the values saved and reloaded through Frequence by Text, so
            // renaming one here must stay in step with what the service stores.
            cboFrequence.Items.AddRange(new object[] { "Quotidienne", "Hebdomadaire", "Mensuelle" });
            var pnlFreq = new Panel { Dock = DockStyle.Top, Height = 44, Margin = new Padding(0, 0, 0, 16) };
            pnlFreq.Controls.Add(cboFrequence);

            var lblDossier = new Label { Text = "Dossier de destination", Font = GunaTheme.F9B, ForeColor = GunaTheme.Text, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 6) };
            txtDossier = GunaTheme.MakeTextBox(350, 36, "");
            txtDossier.Left = 0; txtDossier.Top = 0;
            // Read-only, so the folder changes only through the Parcourir dialog or the value
            // loaded from the service.
            txtDossier.ReadOnly = true;
            var btnParcourir = GunaTheme.MakeOutlineButton("Parcourir...", GunaTheme.Primary, GunaTheme.Primary, 110, 36, 10);
            btnParcourir.Left = 362; btnParcourir.Top = 0;
            var btnOuvrir = GunaTheme.MakeOutlineButton("Ouvrir", GunaTheme.Sub, GunaTheme.Sub, 100, 36, 10);
            btnOuvrir.Left = 482; btnOuvrir.Top = 0;
            var pnlDossier = new Panel { Dock = DockStyle.Top, Height = 44, Margin = new Padding(0, 0, 0, 16) };
            pnlDossier.Controls.Add(txtDossier); pnlDossier.Controls.Add(btnParcourir); pnlDossier.Controls.Add(btnOuvrir);
            btnParcourir.Click += (s, e) => {
                using var dlg = new FolderBrowserDialog { Description = "Choisir le dossier où enregistrer les sauvegardes DigiFact" };
                // Opens the browser in the current folder when it exists, otherwise in
                // BackupService.DossierParDefaut.
                dlg.SelectedPath = Directory.Exists(txtDossier.Text) ? txtDossier.Text : BackupService.DossierParDefaut;
                if (dlg.ShowDialog(this) == DialogResult.OK) txtDossier.Text = dlg.SelectedPath;
            };
            btnOuvrir.Click += (s, e) => {
                // Creates the folder first, so the shell can open a path that does not exist yet;
                // an empty or invalid path throws and ends in the warning box below.
                try { Directory.CreateDirectory(txtDossier.Text); OuvertureExterne.Ouvrir(txtDossier.Text); }
                catch (Exception ex) { MessageBox.Show("Impossible d'ouvrir ce dossier :\n" + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };

            var lblMax = new Label { Text = "Nombre de sauvegardes à conserver (0 = illimité)", Font = GunaTheme.F9B, ForeColor = GunaTheme.Text, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 6) };
            // 0 stands for no limit, as the label says; 365 is also the upper bound that
            // ChargerValeurs clamps the stored value to.
            nudMax = new NumericUpDown { Minimum = 0, Maximum = 365, Width = 100, Height = 32, Font = GunaTheme.F9 };
            var pnlMax = new Panel { Dock = DockStyle.Top, Height = 40, Margin = new Padding(0, 0, 0, 16) };
            pnlMax.Controls.Add(nudMax);

            // Statut / résumé
            var pnlStatut = GunaTheme.MakeCard(10, 3);
            pnlStatut.Dock = DockStyle.Top; pnlStatut.Height = 90; pnlStatut.Padding = new Padding(16, 12, 16, 12); pnlStatut.Margin = new Padding(0, 0, 0, 20);
            lblDerniere = new Label { Text = "Dernière sauvegarde : —", Font = GunaTheme.F9, ForeColor = GunaTheme.Text, AutoSize = true, Top = 8, Left = 0 };
            lblProchaine = new Label { Text = "Prochaine sauvegarde prévue : —", Font = GunaTheme.F9, ForeColor = GunaTheme.Sub, AutoSize = true, Top = 34, Left = 0 };
            var btnMaintenant = GunaTheme.MakeButton("Sauvegarder maintenant", GunaTheme.Success, Color.White, 200, 36, 10);
            btnMaintenant.Left = 380; btnMaintenant.Top = 24;
            pnlStatut.Controls.Add(lblDerniere); pnlStatut.Controls.Add(lblProchaine); pnlStatut.Controls.Add(btnMaintenant);
            btnMaintenant.Click += (s, e) => SauvegarderMaintenant();

            // Historique des sauvegardes présentes
            var lblHist = new Label { Text = "Sauvegardes existantes dans ce dossier", Font = GunaTheme.F9B, ForeColor = GunaTheme.Text, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 6) };
            lstHistorique = new ListBox { Dock = DockStyle.Top, Height = 150, Font = GunaTheme.F9, BackColor = GunaTheme.Card, BorderStyle = BorderStyle.FixedSingle };

            // Ordre d'empilement Dock (du bas vers le haut dans la ligne d'ajout)
            main.Controls.Add(lstHistorique);
            main.Controls.Add(lblHist);
            main.Controls.Add(pnlStatut);
            main.Controls.Add(pnlMax);
            main.Controls.Add(lblMax);
            main.Controls.Add(pnlDossier);
            main.Controls.Add(lblDossier);
            main.Controls.Add(pnlFreq);
            main.Controls.Add(lblFreq);
            main.Controls.Add(chkActif);
            main.Controls.Add(lblInfo);
            main.Controls.Add(lblTitre);

            // Boutons bas
            var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = GunaTheme.Card, Padding = new Padding(0, 12, 0, 12) };
            // Draws a one-pixel line along the top edge of the button bar to separate it from the
            // scrolling content.
            btnPanel.Paint += (s, e) => { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, 0, btnPanel.Width, 0); };
            var btnSave = GunaTheme.MakeButton("Enregistrer", GunaTheme.Primary, Color.White, 200, 40, 8);
            // Centres on the form width of 680 rather than the panel's width: (680 - 200) / 2 - 16
            // places the button at x 224.
            btnSave.Left = (680 - btnSave.Width) / 2 - 16;
            btnPanel.Controls.Add(btnSave);
            btnSave.Click += (s, e) => EnregistrerEtFermer();

            // main is added before btnPanel, so the Bottom-docked bar is laid out first and the
            // Fill panel takes only the space left above it.
            Controls.Add(main);
            Controls.Add(btnPanel);
        }

        private void ChargerValeurs()
        {
            chkActif.Checked = _backup.Active;
            // Set by Text rather than by index, because the service keeps the label string.
            cboFrequence.Text = _backup.Frequence;
            // A stored value that matches none of the items leaves SelectedIndex at -1, so the
            // first item, Quotidienne, is selected instead.
            if (cboFrequence.SelectedIndex < 0) cboFrequence.SelectedIndex = 0;
            txtDossier.Text = _backup.Dossier;
            // Clamps the stored count into 0..365 before assigning, because NumericUpDown.Value
            // throws outside its range: 500 becomes 365 and -3 becomes 0.
            nudMax.Value = Math.Min(nudMax.Maximum, Math.Max(nudMax.Minimum, _backup.MaxFichiers));
            RafraichirStatut();
        }

        /// <summary>
        /// Reads the on-screen checkbox rather than _backup.Active, so it must be called after
        /// chkActif has been set.
        /// </summary>
        private void RafraichirStatut()
        {
            var derniere = _backup.DerniereSauvegarde;
            lblDerniere.Text = derniere == null ? "Dernière sauvegarde : jamais effectuée" : "Dernière sauvegarde : " + derniere.Value.ToString("dd/MM/yyyy à HH:mm");
            if (!chkActif.Checked)
                lblProchaine.Text = "Prochaine sauvegarde prévue : sauvegarde automatique désactivée";
            else
            {
                // A null result is shown as a backup at the next opening of the program.
                var prochaine = _backup.ProchaineSauvegardePrevue();
                lblProchaine.Text = prochaine == null ? "Prochaine sauvegarde prévue : dès la prochaine ouverture de DigiFact" : "Prochaine sauvegarde prévue : " + prochaine.Value.ToString("dd/MM/yyyy à HH:mm");
            }

            lstHistorique.Items.Clear();
            var liste = _backup.ListerSauvegardes();
            // An empty list shows a single placeholder line and returns early, so the loop never
            // runs.
            if (liste.Count == 0) { lstHistorique.Items.Add("Aucune sauvegarde trouvée dans ce dossier."); return; }
            foreach (var f in liste)
            {
                // Length is taken as bytes: 5,242,880 gives 5.0 Mo with the one-decimal format.
                double tailleMo = f.Length / 1024.0 / 1024.0;
                lstHistorique.Items.Add($"{f.Name}   —   {f.CreationTime:dd/MM/yyyy HH:mm}   —   {tailleMo:0.0} Mo");
            }
        }

        private void SauvegarderMaintenant()
        {
            // Uses the typed folder, or the default when it is blank, without saving that folder
            // as the setting.
            string dossier = string.IsNullOrWhiteSpace(txtDossier.Text) ? BackupService.DossierParDefaut : txtDossier.Text;
            try
            {
                // Any exception from here or from EffectuerSauvegarde ends in the error box, and
                // the status is then left as it was.
                Directory.CreateDirectory(dossier);
                string chemin = _backup.EffectuerSauvegarde(dossier);
                MessageBox.Show("Sauvegarde effectuée avec succès :\n\n" + chemin, "Sauvegarde terminée", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Runs only on success, so the labels and list reload from the service after the
                // new backup.
                RafraichirStatut();
            }
            catch (Exception ex) { MessageBox.Show("Échec de la sauvegarde :\n\n" + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void EnregistrerEtFermer()
        {
            // A blank folder blocks saving only when automatic backup is on; when it is off, the
            // default folder is stored instead.
            if (chkActif.Checked && string.IsNullOrWhiteSpace(txtDossier.Text))
            {
                MessageBox.Show("Merci de choisir un dossier de destination pour activer la sauvegarde automatique.", "Dossier manquant", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _backup.Active = chkActif.Checked;
            // Saved as the display text, the same string that ChargerValeurs reads back.
            _backup.Frequence = cboFrequence.Text;
            _backup.Dossier = string.IsNullOrWhiteSpace(txtDossier.Text) ? BackupService.DossierParDefaut : txtDossier.Text;
            _backup.MaxFichiers = (int)nudMax.Value;
            MessageBox.Show("Paramètres de sauvegarde enregistrés.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
