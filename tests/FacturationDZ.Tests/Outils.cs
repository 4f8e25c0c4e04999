/*
 * Outils partagés par les tests : une base SQLite neuve par test, l'accès aux membres privés des
 * fenêtres (les tests passent par le code des écrans, comme l'utilisateur), et un répondeur qui,
 * pendant une action, lit chaque boîte de message ouverte et clique le bouton voulu. Les fenêtres
 * partagent un seul affichage : les tests ne tournent pas en parallèle.
 */
using System.Reflection;
using FacturationDZ.Models;
using FacturationDZ.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FacturationDZ.Tests;

internal static class Outils
{
    /// <summary>Base neuve dans un dossier temporaire (créée, tables et taxes comprises).</summary>
    public static DatabaseService NouvelleBase() =>
        new(Path.Combine(NouveauDossier(), "facturation_dz.db"));

    public static string NouveauDossier()
    {
        string d = Path.Combine(Path.GetTempPath(), "DigiFactTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static T Champ<T>(object o, string nom) =>
        (T)o.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    public static object? Appeler(object o, string methode, params object[] args) =>
        o.GetType().GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);

    /// <summary>
    /// Exécute l'action ; chaque boîte de message ouverte pendant ce temps est lue, puis fermée par
    /// le bouton que <paramref name="choix"/> donne pour son texte (« OK » par défaut). Une autre
    /// fenêtre qui s'affiche est passée une fois à <paramref name="autre"/>. Retourne les textes lus, dans l'ordre.
    /// </summary>
    public static List<string> Repondre(Action action, Func<string, string>? choix = null, Action<Form>? autre = null)
    {
        var textes = new List<string>();
        var vues = new HashSet<Form>();
        using var minuterie = new System.Windows.Forms.Timer { Interval = 50 };
        minuterie.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!f.Visible) continue;
                if (f.GetType().Name == "MessageBoxForm")
                {
                    string texte = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;
                    if (!vues.Add(f)) continue;
                    textes.Add(texte);
                    string bouton = choix?.Invoke(texte) ?? "OK";
                    f.Controls.OfType<Button>().First(b => b.Text == bouton).PerformClick();
                }
                else if (vues.Add(f) && autre != null)
                    // Hors du Tick : une action qui ouvre une boîte bloquerait la minuterie.
                    f.BeginInvoke(new Action(() => autre(f)));
            }
        };
        minuterie.Start();
        action();
        return textes;
    }

    /// <summary>Client enregistré, avec son Id.</summary>
    public static Client Client(DatabaseService db, string nom, string nif = "", bool exonereTimbre = false)
    {
        var c = new Client { Code = nom.Substring(0, 3).ToUpperInvariant(), RaisonSociale = nom, NIF = nif, ExonereDeTimbre = exonereTimbre };
        c.Id = db.AjouterClient(c);
        return c;
    }

    /// <summary>Document enregistré d'une ligne par taux donné (quantité 1, prix HT donné).</summary>
    public static Facture Document(DatabaseService db, Client client, TypeFacture type, StatutFacture statut,
        string mode = "Virement bancaire", params (decimal prix, decimal taux)[] lignes)
    {
        var f = new Facture { Numero = db.GenererNumeroFacture(type), Type = type, Statut = statut, Client = client, ModeReglement = mode };
        int ordre = 1;
        foreach (var (prix, taux) in lignes)
            f.Lignes.Add(new LigneFacture { Ordre = ordre++, Designation = "Ligne " + ordre, Unite = "U", Quantite = 1, PrixUnitaireHT = prix, TauxTVA = taux });
        db.SauvegarderFacture(f);
        return f;
    }
}

internal static class Controles
{
    /// <summary>Tous les contrôles de type T sous la racine, dans l'ordre de l'arbre.</summary>
    public static List<T> Tous<T>(Control racine) where T : Control
    {
        var liste = new List<T>();
        foreach (Control c in racine.Controls)
        {
            if (c is T t) liste.Add(t);
            liste.AddRange(Tous<T>(c));
        }
        return liste;
    }

    public static Button Bouton(Control racine, string debutTexte) =>
        Tous<Button>(racine).First(b => b.Text.Contains(debutTexte));
}
