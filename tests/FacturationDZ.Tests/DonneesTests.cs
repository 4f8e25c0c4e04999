/*
 * Portabilité des données (archive zip exportée puis restaurée) et sauvegarde automatique : écran
 * de réglages, sauvegarde immédiate, échéance et nombre de fichiers conservés (0 = illimité).
 */
using System.IO.Compression;
using FacturationDZ.Forms;
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Tests;

/// <summary>
/// Exports one fresh database to a zip and restores it into another, then checks that the client
/// and invoice read back from the restored file, and that an archive without the expected entries
/// is refused with a message. It also drives the backup settings form through its private handlers.
/// A separate BackupService on the same database then checks three things: the saved settings read
/// back, an immediate backup makes the next one no longer due, and retention keeps only the newest
/// files once a limit is set.
/// </summary>
public class DonneesTests
{
    [Fact]
    public void ExportPuisImport_RestaureLesDonnees_UneArchiveEtrangereEstRefusee()
    {
        var source = Outils.NouvelleBase();
        Outils.Document(source, Outils.Client(source, "SARL ALPHA"), TypeFacture.Facture, StatutFacture.Validee, lignes: (1000m, 19m));
        string zip = Path.Combine(Outils.NouveauDossier(), "export.zip");
        new DataPortabilityService(source, new Entreprise { RaisonSociale = "TEST SARL" }).Exporter(zip);
        // The archive must hold exactly these two entries; names are sorted first, so their order
        // in the zip does not matter.
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "facturation_dz.db", "manifest.txt" }, archive.Entries.Select(e => e.Name).OrderBy(n => n));

        var cible = Outils.NouvelleBase();
        var service = new DataPortabilityService(cible, new Entreprise());
        // The error text is the assertion message, so a failed import shows its reason.
        Assert.True(service.Importer(zip, out string erreur), erreur);
        // Le programme redémarre après un import : aucune connexion ouverte ne survit.
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        var relue = new DatabaseService(cible.DbPath);
        Assert.Equal("SARL ALPHA", Assert.Single(relue.ListerClients()).RaisonSociale);
        // The single line of 1000 HT at 19% gives 190 VAT, hence 1190 TTC.
        Assert.Equal(1190m, Assert.Single(relue.ListerFactures()).TotalTTC);

        string etranger = Path.Combine(Outils.NouveauDossier(), "autre.zip");
        using (var archive = ZipFile.Open(etranger, ZipArchiveMode.Create))
            archive.CreateEntry("notes.txt");
        // An archive holding only notes.txt lacks the expected entries and is rejected.
        Assert.False(service.Importer(etranger, out erreur));
        Assert.Contains("n'est pas une sauvegarde DigiFact valide", erreur);
    }

    [Fact]
    public void Sauvegarde_ReglagesSauvegardeImmediateEcheanceEtConservation()
    {
        var db = Outils.NouvelleBase();
        string dossier = Outils.NouveauDossier();
        using var f = new FormSauvegarde(db, new Entreprise());
        f.Show();
        Outils.Champ<CheckBox>(f, "chkActif").Checked = true;
        Outils.Champ<TextBox>(f, "txtDossier").Text = dossier;
        // A maximum of 0 means no backup file is ever purged.
        Outils.Champ<NumericUpDown>(f, "nudMax").Value = 0;
        Outils.Repondre(() => Outils.Appeler(f, "EnregistrerEtFermer"));

        var service = new BackupService(db, new Entreprise());
        Assert.Equal(0, service.MaxFichiers);
        // Backups are active and none has been made yet, so one is due.
        Assert.True(service.SauvegardeDue());

        // Sauvegarder maintenant : un zip de plus, et la sauvegarde n'est plus due.
        using var f2 = new FormSauvegarde(db, new Entreprise());
        f2.Show();
        Assert.Equal(0, Outils.Champ<NumericUpDown>(f2, "nudMax").Value);
        var textes = Outils.Repondre(() => Outils.Appeler(f2, "SauvegarderMaintenant"));
        Assert.StartsWith("Sauvegarde effectuée avec succès", Assert.Single(textes));
        Assert.False(service.SauvegardeDue());
        Assert.Single(service.ListerSauvegardes());

        // 0 : rien n'est purgé ; 2 : seuls les deux plus récents restent.
        for (int i = 0; i < 2; i++)
        {
            // Each backup is made more than a second after the previous one, so the files are told
            // apart and ordered by time.
            Thread.Sleep(1100);
            service.EffectuerSauvegarde();
        }
        // One from the form plus two from the loop makes three; none was purged under the 0 limit.
        Assert.Equal(3, service.ListerSauvegardes().Count);
        service.MaxFichiers = 2;
        Thread.Sleep(1100);
        string derniere = service.EffectuerSauvegarde();
        var restantes = service.ListerSauvegardes();
        Assert.Equal(2, restantes.Count);
        // The list comes newest first, so the file just written is at index 0.
        Assert.Equal(derniere, restantes[0].FullName);
    }
}
