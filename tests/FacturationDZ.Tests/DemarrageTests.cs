/*
 * Démarrage du programme par Program.Main, dans un profil neuf (XDG_CONFIG_HOME) : création et
 * amorçage de la base, accueil unique, fenêtre principale sur le tableau de bord, et connexion
 * demandée quand la protection est active.
 */
using System.Reflection;
using FacturationDZ.Forms;
using FacturationDZ.Services;

namespace FacturationDZ.Tests;

public class DemarrageTests
{
    private static void Lancer() =>
        typeof(AppPaths).Assembly.GetType("FacturationDZ.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

    /// <summary>Lance le programme ; la fenêtre principale est notée puis fermée (« Yes » à la question).</summary>
    private static (List<string> textes, FormFacture? principale) Demarrer(Action<Form>? autre = null)
    {
        FormFacture? principale = null;
        var textes = Outils.Repondre(Lancer, t => t.StartsWith("Êtes-vous sûr") ? "Yes" : "OK", f =>
        {
            if (f is FormFacture ff) { principale = ff; ff.Close(); }
            else autre?.Invoke(f);
        });
        return (textes, principale);
    }

    [Fact]
    public void PremierDemarrage_CreeLaBase_AccueilleUneFoisEtOuvreLeTableauDeBord()
    {
        string profil = Outils.NouveauDossier();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profil);

        var (textes, principale) = Demarrer();

        Assert.Contains(textes, t => t.StartsWith("Bienvenue dans DigiFact !"));
        Assert.DoesNotContain(textes, t => t.StartsWith("Erreur au démarrage"));
        Assert.NotNull(principale);
        Assert.True(Outils.Champ<Panel>(principale!, "pnlDashboard").Visible);
        var db = new DatabaseService(Path.Combine(profil, "DigiFact", "facturation_dz.db"));
        Assert.Equal(new[] { 0m, 9m, 19m }, db.ListerTaxes().Select(t => t.Taux));
        Assert.Equal(19m, db.ListerTaxes().Single(t => t.EstParDefaut).Taux);

        // Second démarrage : plus d'accueil.
        (textes, principale) = Demarrer();
        Assert.DoesNotContain(textes, t => t.StartsWith("Bienvenue"));
        Assert.NotNull(principale);
    }

    [Fact]
    public void ProtectionActive_DemandeLaConnexion_AnnulerArreteLeProgramme()
    {
        string profil = Outils.NouveauDossier();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profil);
        var db = new DatabaseService(AppPaths.CheminBaseDeDonnees);
        db.SetConfig("PremierLancementVu", "1");
        new AuthService(db, new LicenseService(db)).DefinirIdentifiants("admin", "secret");

        // Annuler : le programme s'arrête sans fenêtre principale.
        var (_, principale) = Demarrer(f => { if (f is FormLogin) Controles.Bouton(f, "Annuler").PerformClick(); });
        Assert.Null(principale);

        // Mauvais mot de passe refusé, la fenêtre reste ; le bon ouvre le programme.
        int essais = 0;
        List<string> textes;
        (textes, principale) = Demarrer(f =>
        {
            if (f is not FormLogin) return;
            var mdp = Controles.Tous<TextBox>(f)[1];
            mdp.Text = "faux";
            Controles.Bouton(f, "Se connecter").PerformClick();
            essais++;
            Assert.True(f.Visible);
            mdp.Text = "secret";
            Controles.Bouton(f, "Se connecter").PerformClick();
        });
        Assert.Equal(1, essais);
        Assert.Contains("Identifiant ou mot de passe incorrect.", textes);
        Assert.NotNull(principale);
    }
}
