/*
 * Asks for the user name and password at startup when protection is on, through an AuthService.
 * "Se connecter" closes with OK only when VerifierIdentifiants accepts the pair; a wrong pair shows
 * a message and the window stays. Cancelling or closing returns Cancel, which ends the program.
 * The "Mot de passe oublié ?" link opens a reset dialog built in code: it shows the machine id and
 * the reset number to send to the publisher, takes the code and new credentials with the same
 * checks as FormSecurite, and lets the user in once TryReinitialiserAvecCode accepts the code.
 */
using FacturationDZ.Services;
using Guna.UI2.WinForms;

namespace FacturationDZ.Forms
{
    public class FormLogin : Form
    {
        private readonly AuthService _auth;

        private Guna2TextBox txtUtilisateur = null!;
        private Guna2TextBox txtMotDePasse = null!;

        public FormLogin(AuthService auth)
        {
            _auth = auth;
            BuildUI();
        }

        private void BuildUI()
        {
            Text = "Connexion — DigiFact";
            Size = new Size(460, 350);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = GunaTheme.Bg;
            Font = GunaTheme.F9;

            var lblTitre = new Label { Text = "🔒 Connexion", Font = GunaTheme.F13B, ForeColor = GunaTheme.Text, AutoSize = true, Location = new Point(24, 20) };
            var lblInfo = new Label { Text = "DigiFact est protégé par mot de passe sur ce poste.", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = false, Size = new Size(400, 20), Location = new Point(24, 52) };

            var lblUser = new Label { Text = "Utilisateur :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 86) };
            txtUtilisateur = GunaTheme.MakeTextBox(400, 36, "");
            txtUtilisateur.Location = new Point(24, 106);
            txtUtilisateur.Text = _auth.UtilisateurConfigure;

            var lblMdp = new Label { Text = "Mot de passe :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 152) };
            txtMotDePasse = GunaTheme.MakeTextBox(400, 36, "");
            txtMotDePasse.Location = new Point(24, 172); txtMotDePasse.PasswordChar = '●';

            var lnkOubli = new LinkLabel { Text = "Mot de passe oublié ?", Font = GunaTheme.F8, LinkColor = GunaTheme.Primary, AutoSize = true, Location = new Point(24, 218) };
            lnkOubli.LinkClicked += (s, e) => ActionMotDePasseOublie();

            var btnConnexion = GunaTheme.MakeButton("Se connecter", GunaTheme.Primary, Color.White, 176, 40, 10);
            btnConnexion.Location = new Point(24, 262);
            btnConnexion.Click += (s, e) => ActionConnexion();

            var btnCancel = GunaTheme.MakeOutlineButton("Annuler", GunaTheme.Sub, GunaTheme.Sub, 160, 40, 10);
            btnCancel.Location = new Point(208, 262);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // Entrée valide la connexion, Échap l'annule.
            AcceptButton = btnConnexion;
            CancelButton = btnCancel;

            Controls.Add(lblTitre); Controls.Add(lblInfo);
            Controls.Add(lblUser); Controls.Add(txtUtilisateur);
            Controls.Add(lblMdp); Controls.Add(txtMotDePasse);
            Controls.Add(lnkOubli);
            Controls.Add(btnConnexion); Controls.Add(btnCancel);
            // Le nom étant prérempli, le curseur attend le mot de passe.
            Shown += (s, e) => txtMotDePasse.Focus();
        }

        private void ActionConnexion()
        {
            if (_auth.VerifierIdentifiants(txtUtilisateur.Text, txtMotDePasse.Text))
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            MessageBox.Show("Identifiant ou mot de passe incorrect.", "Accès refusé", MessageBoxButtons.OK, MessageBoxIcon.Error);
            txtMotDePasse.Text = "";
            txtMotDePasse.Focus();
        }

        /// <summary>
        /// Fenêtre de réinitialisation : l'identifiant machine et le numéro de réinitialisation sont
        /// à transmettre à l'éditeur, qui renvoie le code à saisir ici.
        /// </summary>
        private void ActionMotDePasseOublie()
        {
            var dlg = new Form
            {
                Text = "Mot de passe oublié",
                Size = new Size(480, 520),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                Font = GunaTheme.F9,
                BackColor = GunaTheme.Bg
            };

            var lblInfo = new Label
            {
                Text = "Communiquez à ZENTATIX l'identifiant machine et le numéro ci-dessous : vous recevrez un code de réinitialisation.",
                ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = false, Size = new Size(420, 34), Location = new Point(24, 16)
            };
            var lblMachine = new Label { Text = "Identifiant machine :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 56) };
            // En lecture seule, mais sélectionnable pour être copié.
            var txtMachine = GunaTheme.MakeTextBox(300, 36, "");
            txtMachine.Location = new Point(24, 76); txtMachine.ReadOnly = true; txtMachine.FillColor = GunaTheme.InputBg;
            txtMachine.Text = _auth.GetMachineId();
            var lblNumero = new Label { Text = $"N° de réinitialisation : {_auth.ProchainNumeroReset}", Font = GunaTheme.F9B, ForeColor = GunaTheme.Text, AutoSize = true, Location = new Point(24, 122) };

            var lblCode = new Label { Text = "Code de réinitialisation :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 156) };
            var txtCode = GunaTheme.MakeTextBox(420, 36, "XXXX-XXXX-XXXX-XXXX");
            txtCode.Location = new Point(24, 176);
            var lblUser = new Label { Text = "Nouvel utilisateur :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 222) };
            var txtUser = GunaTheme.MakeTextBox(420, 36, "");
            txtUser.Location = new Point(24, 242); txtUser.Text = _auth.UtilisateurConfigure;
            var lblMdp = new Label { Text = "Nouveau mot de passe :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 288) };
            var txtMdp = GunaTheme.MakeTextBox(420, 36, "");
            txtMdp.Location = new Point(24, 308); txtMdp.PasswordChar = '●';
            var lblConfirmer = new Label { Text = "Confirmer le mot de passe :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 354) };
            var txtConfirmer = GunaTheme.MakeTextBox(420, 36, "");
            txtConfirmer.Location = new Point(24, 374); txtConfirmer.PasswordChar = '●';

            var btnReinit = GunaTheme.MakeButton("Réinitialiser", GunaTheme.Primary, Color.White, 176, 40, 10);
            btnReinit.Location = new Point(24, 428);
            btnReinit.Click += (s, e) =>
            {
                // Mêmes contrôles que FormSecurite, puis le code lui-même.
                string user = txtUser.Text.Trim();
                if (string.IsNullOrWhiteSpace(user))
                { MessageBox.Show("Veuillez saisir un nom d'utilisateur.", "Champ requis", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (txtMdp.Text.Length < 4)
                { MessageBox.Show("Le mot de passe doit contenir au moins 4 caractères.", "Mot de passe trop court", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (txtMdp.Text != txtConfirmer.Text)
                { MessageBox.Show("Les deux mots de passe ne correspondent pas.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (!_auth.TryReinitialiserAvecCode(txtCode.Text, user, txtMdp.Text))
                { MessageBox.Show("Code de réinitialisation invalide.", "Code refusé", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                MessageBox.Show("Identifiants réinitialisés.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
                dlg.DialogResult = DialogResult.OK; dlg.Close();
            };
            var btnCancel = GunaTheme.MakeOutlineButton("Annuler", GunaTheme.Sub, GunaTheme.Sub, 160, 40, 10);
            btnCancel.Location = new Point(208, 428);
            btnCancel.Click += (s, e) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };

            dlg.Controls.AddRange(new Control[] { lblInfo, lblMachine, txtMachine, lblNumero, lblCode, txtCode,
                lblUser, txtUser, lblMdp, txtMdp, lblConfirmer, txtConfirmer, btnReinit, btnCancel });
            // Un code accepté vaut connexion : les nouveaux identifiants sont déjà enregistrés.
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
