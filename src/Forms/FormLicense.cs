/*
 * Shows the licence status through a LicenseService: licensed, trial with the days left, or trial
 * ended. Until the product is licensed it also shows the machine id, which the user sends to the
 * publisher in one click by e-mail or WhatsApp through the shell, a licence key field checked by
 * TryActivate, and, while extensions remain, a free extension code field checked by
 * TryProlongerEssai. A valid key closes with OK and a valid extension code with Ignore, the two
 * results that let startup go on; closing the window any other way returns Cancel, so an expired
 * trial cannot be passed without a valid key or code.
 */
using FacturationDZ.Services;
using Guna.UI2.WinForms;

namespace FacturationDZ.Forms
{
    public class FormLicense : Form
    {
        // Contact de l'éditeur, le même que celui qu'affiche FormAide.
        private const string EMAIL_CONTACT = "contact@editeur-facturation.example";
        private const string WHATSAPP_CONTACT = "213555000000";

        private readonly LicenseService _license;
        /// <summary>
        /// True when startup opened the window because no trial day is left; the close button then
        /// quits the program.
        /// </summary>
        private readonly bool _essaiExpire;

        private Label lblStatut = null!;
        private Guna2TextBox txtCle = null!;
        private Guna2TextBox txtCodeProlongation = null!;

        public FormLicense(LicenseService license, bool trialExpired)
        {
            _license = license;
            _essaiExpire = trialExpired;
            BuildUI();
        }

        private void BuildUI()
        {
            Text = "Licence DigiFact";
            StartPosition = _essaiExpire ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = GunaTheme.Bg;
            Font = GunaTheme.F9;

            var lblTitre = new Label { Text = "🔑 Licence et essai gratuit", Font = GunaTheme.F13B, ForeColor = GunaTheme.Text, AutoSize = true, Location = new Point(24, 20) };
            lblStatut = new Label { Font = GunaTheme.F10B, UseCompatibleTextRendering = true, AutoSize = false, Size = new Size(460, 24), Location = new Point(24, 56) };
            Controls.Add(lblTitre); Controls.Add(lblStatut);
            AfficherStatut();

            int y = 92;
            // Une fois la licence activée, la fenêtre n'affiche que le statut.
            if (!_license.IsLicensed())
            {
                var lblMachine = new Label { Text = "Identifiant machine (à transmettre à ZENTATIX pour recevoir votre clé) :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, y) };
                var txtMachine = GunaTheme.MakeTextBox(460, 36, "");
                txtMachine.Location = new Point(24, y + 20); txtMachine.ReadOnly = true; txtMachine.FillColor = GunaTheme.InputBg;
                txtMachine.Text = _license.GetMachineId();
                var btnEmail = GunaTheme.MakeOutlineButton("✉ Envoyer par e-mail", GunaTheme.Primary, GunaTheme.Primary, 226, 36, 10);
                btnEmail.Location = new Point(24, y + 66);
                btnEmail.Click += (s, e) => OuvrirLien($"mailto:{EMAIL_CONTACT}?subject={Uri.EscapeDataString("Demande de licence DigiFact")}&body={Uri.EscapeDataString(MessageDemande())}");
                var btnWhatsApp = GunaTheme.MakeOutlineButton("💬 Envoyer par WhatsApp", GunaTheme.Success, GunaTheme.Success, 226, 36, 10);
                btnWhatsApp.Location = new Point(258, y + 66);
                btnWhatsApp.Click += (s, e) => OuvrirLien($"https://wa.me/{WHATSAPP_CONTACT}?text={Uri.EscapeDataString(MessageDemande())}");
                Controls.AddRange(new Control[] { lblMachine, txtMachine, btnEmail, btnWhatsApp });
                y += 118;

                var lblCle = new Label { Text = "Clé de licence :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, y) };
                txtCle = GunaTheme.MakeTextBox(320, 36, "XXXXX-XXXXX-XXXXX-XXXXX");
                txtCle.Location = new Point(24, y + 20);
                var btnActiver = GunaTheme.MakeButton("Activer", GunaTheme.Primary, Color.White, 132, 36, 10);
                btnActiver.Location = new Point(352, y + 20);
                btnActiver.Click += (s, e) => ActionActiver();
                Controls.AddRange(new Control[] { lblCle, txtCle, btnActiver });
                y += 70;

                if (_license.PeutProlongerEssai)
                {
                    var lblProlong = new Label
                    {
                        Text = $"Code de prolongation gratuite (+{LicenseService.TRIAL_DAYS} jours) — {_license.TrialExtensionsUtilisees}/{LicenseService.MAX_TRIAL_EXTENSIONS} utilisées :",
                        ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, y)
                    };
                    txtCodeProlongation = GunaTheme.MakeTextBox(320, 36, "XXXX-XXXX-XXXX-XXXX");
                    txtCodeProlongation.Location = new Point(24, y + 20);
                    var btnProlonger = GunaTheme.MakeOutlineButton("Prolonger", GunaTheme.Warning, GunaTheme.Warning, 132, 36, 10);
                    btnProlonger.Location = new Point(352, y + 20);
                    btnProlonger.Click += (s, e) => ActionProlonger();
                    Controls.AddRange(new Control[] { lblProlong, txtCodeProlongation, btnProlonger });
                    y += 70;
                }
            }

            var btnFermer = GunaTheme.MakeOutlineButton(_essaiExpire ? "Quitter DigiFact" : "Fermer", GunaTheme.Sub, GunaTheme.Sub, 160, 40, 10);
            btnFermer.Location = new Point(24, y + 10);
            btnFermer.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnFermer);
            CancelButton = btnFermer;
            ClientSize = new Size(508, y + 66);
        }

        /// <summary>Statut courant : licence valide, jours d'essai restants ou essai terminé.</summary>
        private void AfficherStatut()
        {
            if (_license.IsLicensed())
            {
                lblStatut.Text = "✔ DigiFact est activé : licence valide sur ce poste.";
                lblStatut.ForeColor = GunaTheme.Success;
                return;
            }
            int j = _license.TrialDaysRemaining();
            lblStatut.Text = j <= 0
                ? "⛔ La période d'essai est terminée."
                : $"⏳ Version d'essai — {j} jour{(j > 1 ? "s" : "")} restant{(j > 1 ? "s" : "")}";
            lblStatut.ForeColor = j > 3 ? GunaTheme.Warning : GunaTheme.Danger;
        }

        private string MessageDemande() =>
            "Bonjour, je souhaite obtenir une licence DigiFact.\nIdentifiant machine : " + _license.GetMachineId();

        private void ActionActiver()
        {
            if (!_license.TryActivate(txtCle.Text))
            {
                MessageBox.Show("Clé de licence invalide pour ce poste.", "Activation refusée", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            AfficherStatut();
            MessageBox.Show("DigiFact est maintenant activé. Merci !", "Licence activée", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ActionProlonger()
        {
            if (!_license.TryProlongerEssai(txtCodeProlongation.Text))
            {
                MessageBox.Show("Code de prolongation invalide.", "Prolongation refusée", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            AfficherStatut();
            int j = _license.TrialDaysRemaining();
            MessageBox.Show($"Essai prolongé : {j} jour{(j > 1 ? "s" : "")} restant{(j > 1 ? "s" : "")}.", "Essai prolongé", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.Ignore;
            Close();
        }

        /// <summary>Ouvre le lien par le shell, comme FormAide ; en cas d'échec, il est affiché.</summary>
        private void OuvrirLien(string url)
        {
            try
            {
                OuvertureExterne.Ouvrir(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Impossible d'ouvrir le lien automatiquement.\n\nIdentifiant machine : {_license.GetMachineId()}\n\n{ex.Message}",
                    "Ouverture impossible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
