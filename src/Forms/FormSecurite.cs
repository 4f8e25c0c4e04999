/*
 * Lets the user turn startup password protection on or off, and change the user name or password,
 * through an AuthService. Whether protection was on when the window opened is read once, and that
 * value drives the whole form. It decides whether the current password is shown and checked, and
 * whether a blank new password means keeping the old one. MettreAJourVisibilite shows or hides
 * fields as the checkbox changes. ActionEnregistrer validates in a fixed order: the current
 * password first, then it either disables protection or sets or renames the credentials, and
 * closes with OK on success.
 */
using FacturationDZ.Services;
using Guna.UI2.WinForms;

namespace FacturationDZ.Forms
{
    public class FormSecurite : Form
    {
        private readonly AuthService _auth;
        /// <summary>
        /// Captured once in the constructor and never updated; ticking or unticking the checkbox
        /// leaves it unchanged, so it always describes the state before this window opened.
        /// </summary>
        private readonly bool _etaitActifAuDepart;

        private Guna2CheckBox chkActiver = null!;
        private Guna2TextBox txtUtilisateur = null!;
        private Guna2TextBox txtMdpActuel = null!;
        private Label lblMdpActuel = null!;
        private Guna2TextBox txtNouveauMdp = null!;
        private Guna2TextBox txtConfirmerMdp = null!;
        private Label lblNouveauMdp = null!;
        private Label lblConfirmerMdp = null!;
        private Label lblAide = null!;

        public FormSecurite(AuthService auth)
        {
            _auth = auth;
            // Read before BuildUI, which uses it for the checkbox's initial state and for the
            // field visibility.
            _etaitActifAuDepart = auth.ProtectionActive;
            BuildUI();
        }

        private void BuildUI()
        {
            Text = "Sécurité — Mot de passe";
            Size = new Size(460, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = GunaTheme.Bg;
            Font = GunaTheme.F9;

            var lblTitre = new Label { Text = "🔒 Protection par mot de passe", Font = GunaTheme.F13B, ForeColor = GunaTheme.Text, AutoSize = true, Location = new Point(24, 20) };
            var lblInfo = new Label { Text = "Exigez un identifiant et un mot de passe pour ouvrir DigiFact sur ce poste.", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = false, Size = new System.Drawing.Size(400, 36), Location = new Point(24, 52) };

            chkActiver = GunaTheme.MakeCheckBox("Activer la protection par mot de passe");
            chkActiver.Font = GunaTheme.F10B;
            chkActiver.Location = new Point(24, 96);
            chkActiver.Checked = _etaitActifAuDepart;
            // Attached after Checked is set, so that first assignment cannot call
            // MettreAJourVisibilite before the labels and text boxes it touches exist.
            chkActiver.CheckedChanged += (s, e) => MettreAJourVisibilite();

            var lblUser = new Label { Text = "Utilisateur :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 138) };
            txtUtilisateur = GunaTheme.MakeTextBox(400, 36, "");
            txtUtilisateur.Location = new Point(24, 158);
            // Prefilled with the configured name; on save, an edit here reaches
            // DefinirIdentifiants or RenommerUtilisateur.
            txtUtilisateur.Text = _auth.UtilisateurConfigure;

            lblMdpActuel = new Label { Text = "Mot de passe actuel (requis pour modifier) :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 204) };
            txtMdpActuel = GunaTheme.MakeTextBox(400, 36, "");
            txtMdpActuel.Location = new Point(24, 224); txtMdpActuel.PasswordChar = '●';

            lblNouveauMdp = new Label { Text = "Nouveau mot de passe :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 270) };
            txtNouveauMdp = GunaTheme.MakeTextBox(400, 36, "");
            txtNouveauMdp.Location = new Point(24, 290); txtNouveauMdp.PasswordChar = '●';

            lblConfirmerMdp = new Label { Text = "Confirmer le mot de passe :", ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = true, Location = new Point(24, 336) };
            txtConfirmerMdp = GunaTheme.MakeTextBox(400, 36, "");
            txtConfirmerMdp.Location = new Point(24, 356); txtConfirmerMdp.PasswordChar = '●';

            lblAide = new Label { ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, AutoSize = false, Size = new Size(400, 18), Location = new Point(24, 396) };

            var btnSave = GunaTheme.MakeButton("Enregistrer", GunaTheme.Primary, Color.White, 176, 40, 10);
            btnSave.Location = new Point(24, 430);
            btnSave.Click += (s, e) => ActionEnregistrer();

            var btnCancel = GunaTheme.MakeOutlineButton("Annuler", GunaTheme.Sub, GunaTheme.Sub, 160, 40, 10);
            btnCancel.Location = new Point(208, 430);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(lblTitre); Controls.Add(lblInfo);
            Controls.Add(chkActiver); Controls.Add(lblUser); Controls.Add(txtUtilisateur);
            Controls.Add(lblMdpActuel); Controls.Add(txtMdpActuel);
            Controls.Add(lblNouveauMdp); Controls.Add(txtNouveauMdp);
            Controls.Add(lblConfirmerMdp); Controls.Add(txtConfirmerMdp);
            Controls.Add(lblAide);
            Controls.Add(btnSave); Controls.Add(btnCancel);
            // Called once directly to set the initial visibility, because the handler was not
            // attached yet when Checked was assigned.
            MettreAJourVisibilite();
        }

        private void MettreAJourVisibilite()
        {
            // By case: on and staying on shows the current, new and confirm fields; on and
            // unticked shows only the current password plus a warning; off and ticked shows new
            // and confirm; off and unticked shows none of them.
            bool actif = chkActiver.Checked;
            // Le mot de passe actuel n'est demandé que si la protection était déjà active
            // (sinon, l'utilisateur n'a pas encore de mot de passe pour confirmer)
            lblMdpActuel.Visible = _etaitActifAuDepart;
            txtMdpActuel.Visible = _etaitActifAuDepart;
            lblNouveauMdp.Visible = actif;
            txtNouveauMdp.Visible = actif;
            lblConfirmerMdp.Visible = actif;
            txtConfirmerMdp.Visible = actif;
            // The label depends only on the starting state, matching changerMdp in
            // ActionEnregistrer, where a blank new password keeps the old one only if protection
            // was already on.
            lblNouveauMdp.Text = _etaitActifAuDepart
                ? "Nouveau mot de passe (laisser vide pour ne pas changer) :"
                : "Nouveau mot de passe :";
            lblAide.Text = actif
                ? ""
                : (_etaitActifAuDepart ? "La protection sera désactivée : DigiFact s'ouvrira sans connexion." : "");
        }

        private void ActionEnregistrer()
        {
            // Vérification du mot de passe actuel si nécessaire
            if (_etaitActifAuDepart)
            {
                // Checks against the stored user name, not the text box, so a pending rename
                // cannot make this check fail; it runs before every path, including disabling.
                if (!_auth.VerifierIdentifiants(_auth.UtilisateurConfigure, txtMdpActuel.Text))
                {
                    MessageBox.Show("Mot de passe actuel incorrect.", "Accès refusé",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            bool actif = chkActiver.Checked;
            // Disabling skips the user name and password checks, which apply only when protection
            // stays on or is being turned on.
            if (!actif)
            {
                _auth.DesactiverProtection();
                MessageBox.Show("Protection par mot de passe désactivée.", "Enregistré", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close(); return;
            }

            // Trimmed here, so " admin " is stored as "admin".
            string user = txtUtilisateur.Text.Trim();
            if (string.IsNullOrWhiteSpace(user))
            {
                MessageBox.Show("Veuillez saisir un nom d'utilisateur.", "Champ requis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // For example, when protection was already on and the new password is blank, this
            // gives false and only the name is updated; when it was off before, this is always
            // true.
            bool changerMdp = !string.IsNullOrEmpty(txtNouveauMdp.Text) || !_etaitActifAuDepart;
            // Turning protection on for the first time requires a password, because there is no
            // existing one to keep.
            if (!_etaitActifAuDepart && string.IsNullOrEmpty(txtNouveauMdp.Text))
            {
                MessageBox.Show("Veuillez définir un mot de passe pour activer la protection.", "Champ requis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (changerMdp)
            {
                // Counts characters, so "abc" is rejected and "abcd" is accepted.
                if (txtNouveauMdp.Text.Length < 4)
                {
                    MessageBox.Show("Le mot de passe doit contenir au moins 4 caractères.", "Mot de passe trop court",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // String != compares ordinally and case-sensitively, so "Abcd" and "abcd" do not
                // match.
                if (txtNouveauMdp.Text != txtConfirmerMdp.Text)
                {
                    MessageBox.Show("Les deux mots de passe ne correspondent pas.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _auth.DefinirIdentifiants(user, txtNouveauMdp.Text);
            }
            else
            {
                // Reached when protection was already on and the new password was left blank; only
                // the trimmed name is passed on.
                _auth.RenommerUtilisateur(user);
            }

            MessageBox.Show("Paramètres de sécurité enregistrés.", "Succès", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
