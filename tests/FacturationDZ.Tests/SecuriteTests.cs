/*
 * Protection par mot de passe (réglages, connexion, code de réinitialisation), licence et essai
 * (fenêtre de licence, essai expiré qui ne laisse pas passer), aide, « À propos » et confirmation
 * de sortie. Aucun test ne fabrique de clé de licence ni de code : seuls des codes faux sont saisis.
 */
using System.Security.Cryptography;
using System.Text;
using FacturationDZ.Forms;
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Tests;

/// <summary>
/// Exercises the security, login, licence, help and invoice forms, each test starting from a fresh
/// database from Outils.NouvelleBase and services built over it. Fields are filled through
/// Outils.Champ or Controles lookups, and private actions are run with Outils.Appeler.
/// Outils.Repondre runs an action and returns, in order, the text of each message shown meanwhile.
/// Its callbacks answer those messages or handle another form that opens. Only wrong codes and keys
/// are entered; the assertions check that they are refused and leave state unchanged.
/// </summary>
public class SecuriteTests
{
    /// <summary>
    /// The AuthService and its LicenseService share one database, so both read and write the same
    /// configuration.
    /// </summary>
    private static AuthService Auth(DatabaseService db) => new(db, new LicenseService(db));

    [Fact]
    public void Securite_ActiveChangeEtDesactiveLaProtection()
    {
        var db = Outils.NouvelleBase();
        var auth = Auth(db);
        // A new FormSecurite is opened on each call, so the only state carried between calls is
        // what auth saved in the database.
        void Regler(bool actif, string user, string actuel, string nouveau, string confirmation, List<string> textes)
        {
            using var f = new FormSecurite(auth);
            f.Show();
            Outils.Champ<CheckBox>(f, "chkActiver").Checked = actif;
            Outils.Champ<TextBox>(f, "txtUtilisateur").Text = user;
            Outils.Champ<TextBox>(f, "txtMdpActuel").Text = actuel;
            Outils.Champ<TextBox>(f, "txtNouveauMdp").Text = nouveau;
            Outils.Champ<TextBox>(f, "txtConfirmerMdp").Text = confirmation;
            textes.AddRange(Outils.Repondre(() => Outils.Appeler(f, "ActionEnregistrer")));
        }
        var textes = new List<string>();
        // "abc" has 3 characters and fails the 4-character minimum. The next call fails on "abcd"
        // against "abce", so protection is still off at the assertion.
        Regler(true, "admin", "", "abc", "abc", textes);
        Regler(true, "admin", "", "abcd", "abce", textes);
        Assert.False(auth.ProtectionActive);
        // The padded name and the check with "ADMIN" expect the user name to be trimmed and
        // compared without regard to case.
        Regler(true, " admin ", "", "abcd", "abcd", textes);
        Assert.True(auth.ProtectionActive);
        Assert.True(auth.VerifierIdentifiants("ADMIN", "abcd"));
        Assert.False(auth.VerifierIdentifiants("admin", "abce"));

        // Turning protection off needs the current password, so "faux" leaves it on.
        Regler(false, "admin", "faux", "", "", textes);
        Assert.True(auth.ProtectionActive);
        Regler(false, "admin", "abcd", "", "", textes);
        Assert.False(auth.ProtectionActive);
        // One message per Regler call, in call order: five calls, five texts.
        Assert.Equal(new[] { "Le mot de passe doit contenir au moins 4 caractères.", "Les deux mots de passe ne correspondent pas.",
            "Paramètres de sécurité enregistrés.", "Mot de passe actuel incorrect.", "Protection par mot de passe désactivée." }, textes);

        // Le hash n'est pas un simple SHA-256 ; un mot de passe enregistré sous cette ancienne forme
        // ouvre encore, et son hash est remplacé.
        using var sha = SHA256.Create();
        // Rebuilds the older stored form: base64 of SHA-256 over the salt, "|" and the password.
        string ancien = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(db.GetConfig("AuthSalt") + "|abcd")));
        Assert.NotEqual(ancien, db.GetConfig("AuthHash"));
        db.SetConfig("AuthHash", ancien);
        // Protection was switched off just above; "1" turns it back on so the legacy hash is
        // actually checked.
        db.SetConfig("AuthActif", "1");
        Assert.True(auth.VerifierIdentifiants("admin", "abcd"));
        // A successful login replaces the legacy hash. The following checks show the new hash
        // still accepts "abcd" and refuses "abce".
        Assert.NotEqual(ancien, db.GetConfig("AuthHash"));
        Assert.True(auth.VerifierIdentifiants("admin", "abcd"));
        Assert.False(auth.VerifierIdentifiants("admin", "abce"));
    }

    [Fact]
    public void Connexion_MotDePasseOublie_MontreLIdentifiantMachineEtRefuseUnFauxCode()
    {
        var db = Outils.NouvelleBase();
        var auth = Auth(db);
        auth.DefinirIdentifiants("admin", "secret");
        using var f = new FormLogin(auth);
        f.Show();
        // Set only if the reset dialog opens, which the later NotNull checks.
        Form? reinit = null;
        var textes = Outils.Repondre(() => Outils.Appeler(f, "ActionMotDePasseOublie"), autre: d =>
        {
            reinit = d;
            var champs = Controles.Tous<TextBox>(d);
            // Field 0 shows the machine ID, field 1 takes the code, and fields 3 and 4 take the
            // new password and its confirmation.
            Assert.Equal(auth.GetMachineId(), champs[0].Text);
            Assert.Contains(Controles.Tous<Label>(d), l => l.Text == "N° de réinitialisation : 1");
            champs[1].Text = "AAAA-BBBB-CCCC-DDDD";
            champs[3].Text = "neuf";
            champs[4].Text = "neux";
            // The first click stops on the mismatch. The second gets as far as the code and is
            // refused, so the dialog stays open.
            Controles.Bouton(d, "Réinitialiser").PerformClick();
            champs[4].Text = "neuf";
            Controles.Bouton(d, "Réinitialiser").PerformClick();
            Assert.True(d.Visible);
            Controles.Bouton(d, "Annuler").PerformClick();
        });
        Assert.NotNull(reinit);
        Assert.Equal(new[] { "Les deux mots de passe ne correspondent pas.", "Code de réinitialisation invalide." }, textes);
        Assert.NotEqual(DialogResult.OK, f.DialogResult);
        Assert.True(auth.VerifierIdentifiants("admin", "secret"));
        // The refused code does not use up the reset number shown as 1.
        Assert.Equal(1, auth.ProchainNumeroReset);
    }

    [Fact]
    public void Licence_EssaiDeSeptJours_FauxCodesRefuses_EssaiExpireNeLaissePasPasser()
    {
        var db = Outils.NouvelleBase();
        var licence = new LicenseService(db);
        using var f = new FormLicense(licence, trialExpired: false);
        f.Show();
        // A new database starts a 7-day trial with none of the 3 extensions used.
        Assert.Contains("7 jours restants", Outils.Champ<Label>(f, "lblStatut").Text);
        Assert.Contains(Controles.Tous<TextBox>(f), t => t.Text == licence.GetMachineId());
        Assert.Contains(Controles.Tous<Label>(f), l => l.Text.Contains("0/3 utilisées"));

        var textes = Outils.Repondre(() =>
        {
            Outils.Champ<TextBox>(f, "txtCle").Text = "ABCDE-FGHJK-LMNPQ-RSTUV";
            Controles.Bouton(f, "Activer").PerformClick();
            Outils.Champ<TextBox>(f, "txtCodeProlongation").Text = "ABCD-EFGH-JKLM-NPQR";
            Controles.Bouton(f, "Prolonger").PerformClick();
        });
        Assert.Equal(new[] { "Clé de licence invalide pour ce poste.", "Code de prolongation invalide." }, textes);
        // After both refusals there is no licence and no extension counted.
        Assert.False(licence.IsLicensed());
        Assert.Equal(0, licence.TrialExtensionsUtilisees);
        Assert.True(f.Visible);

        // Ouverte au démarrage sur un essai terminé : la fermer ne rend ni OK ni Ignore.
        using var expiree = new FormLicense(licence, trialExpired: true);
        DialogResult resultat = DialogResult.None;
        // The callback presses the quit button on the dialog; the modal result must be Cancel.
        Outils.Repondre(() => resultat = expiree.ShowDialog(), autre: d => Controles.Bouton(d, "Quitter DigiFact").PerformClick());
        Assert.Equal(DialogResult.Cancel, resultat);
    }

    [Fact]
    public void Aide_APropos_EtConfirmationDeSortie()
    {
        using (var aide = new FormAide())
        {
            // Single also asserts that the help form holds exactly one RichTextBox.
            var guide = Controles.Tous<RichTextBox>(aide).Single().Text;
            Assert.Contains("Gestion → Paiements", guide);
            Assert.Contains("Mot de passe oublié ?", guide);
        }

        var db = Outils.NouvelleBase();
        using var f = new FormFacture(db, new Entreprise { RaisonSociale = "TEST SARL" }, new LicenseService(db));
        f.Show();
        var textes = Outils.Repondre(() => Outils.Appeler(f, "ActionAPropos"));
        Assert.Contains("Version : 2.0.0", Assert.Single(textes));

        // L'étiquette d'essai de la barre du haut ouvre la fenêtre de licence.
        var essai = Outils.Champ<Label>(f, "_lblTrial");
        Assert.Equal("⏳ Version d'essai — 7 jours restants", essai.Text);
        Form? licence = null;
        // Calling the label's OnClick raises its Click event; the callback records the form that
        // opens and closes it.
        Outils.Repondre(() => Outils.Appeler(essai, "OnClick", EventArgs.Empty), autre: d => { licence = d; d.Close(); });
        Assert.IsType<FormLicense>(licence);

        // « No » garde la fenêtre ouverte, « Yes » la ferme.
        textes = Outils.Repondre(f.Close, _ => "No");
        Assert.Equal(new[] { "Êtes-vous sûr de vouloir quitter DigiFact ?" }, textes);
        Assert.True(f.Visible);
        Outils.Repondre(f.Close, _ => "Yes");
        Assert.False(f.Visible);
    }
}
