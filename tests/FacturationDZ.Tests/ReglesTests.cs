/*
 * Règles de calcul sur lesquelles reposent les documents : montant en lettres, timbre fiscal
 * (espèces seulement, client exonéré, plafond), ventilation de la TVA avec remise, numérotation
 * par type et par année du numéro, enregistrement refusé puis repris, et créances (brouillons et
 * avoirs annulés exclus, trop-perçu, document sans client).
 */
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Tests;

/// <summary>
/// Checks the business rules without any screens: amounts in words, stamp duty and VAT breakdown on
/// Facture, numbering by GenererNumeroFacture, a failed save retried, and the receivables listing.
/// Amount rules run on in-memory Facture objects. Numbering, saving and receivables use a fresh
/// database and the Outils helpers.
/// </summary>
public class ReglesTests
{
    /// <summary>
    /// Expected spellings cover French irregularities: lower-case "zéro", "et" in 71, "vingts"
    /// losing its s in 81, and "millions" followed directly by "dinars".
    /// </summary>
    [Theory]
    [InlineData(0, "zéro dinar")]
    [InlineData(1, "Un dinar")]
    [InlineData(71, "Soixante-et-onze dinars")]
    [InlineData(80, "Quatre-vingts dinars")]
    [InlineData(81, "Quatre-vingt-un dinars")]
    [InlineData(99, "Quatre-vingt-dix-neuf dinars")]
    [InlineData(1002, "Mille deux dinars")]
    [InlineData(2000000, "Deux millions dinars")]
    public void MontantEnLettres_EntiersEtCasParticuliers(int montant, string attendu) =>
        Assert.Equal(attendu, MontantEnLettres.Convertir(montant));

    /// <summary>
    /// The cents follow "et" in lower case, after the dinars.
    /// </summary>
    [Fact]
    public void MontantEnLettres_Centimes() =>
        Assert.Equal("Mille deux cent cinquante dinars et soixante-quinze centimes", MontantEnLettres.Convertir(1250.75m));

    [Fact]
    public void Timbre_UnPourCentDuHtEnEspeces_PlafonneEtPasPourUnClientExonere()
    {
        var f = new Facture { Client = new Client(), ModeReglement = "Espèces" };
        f.Lignes.Add(new LigneFacture { Quantite = 3, PrixUnitaireHT = 1000m, RemisePct = 10m, TauxTVA = 19m });
        f.Lignes.Add(new LigneFacture { Quantite = 1, PrixUnitaireHT = 300m, TauxTVA = 9m });
        Assert.Equal(3000m, f.TotalHT);
        Assert.Equal(30m, f.MontantTimbre);
        Assert.Equal((2700m, 513m), f.VentilationTVA[19m]);
        Assert.Equal((300m, 27m), f.VentilationTVA[9m]);
        Assert.Equal(3000m + 540m + 30m, f.TotalTTC);

        // A cheque removes the stamp, and so does cash with an exempt client.
        f.ModeReglement = "Chèque";
        Assert.Equal(0m, f.MontantTimbre);
        f.ModeReglement = "Espèces";
        f.Client.ExonereDeTimbre = true;
        Assert.Equal(0m, f.MontantTimbre);
        f.Client.ExonereDeTimbre = false;
        f.Lignes[1].PrixUnitaireHT = 3000000m;
        Assert.Equal(Facture.PlafondTimbre, f.MontantTimbre);
    }

    [Fact]
    public void Numerotation_SuitChaqueTypeSeparement()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA");
        Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Brouillon, lignes: (1m, 19m));
        var deuxieme = Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Brouillon, lignes: (1m, 19m));
        Outils.Document(db, client, TypeFacture.Devis, StatutFacture.Brouillon, lignes: (1m, 19m));
        int annee = DateTime.Today.Year;
        // Daté de l'année précédente, un numéro de l'année compte encore.
        deuxieme.Date = new DateTime(annee - 1, 12, 31);
        db.SauvegarderFacture(deuxieme);
        // Two invoices lead to FAC 0003, one quote to DEV 0002, and no credit note to AVO 0001,
        // all with the current year.
        Assert.Equal($"FAC-{annee}-0003", db.GenererNumeroFacture(TypeFacture.Facture));
        Assert.Equal($"DEV-{annee}-0002", db.GenererNumeroFacture(TypeFacture.Devis));
        Assert.Equal($"AVO-{annee}-0001", db.GenererNumeroFacture(TypeFacture.AvoirClient));
    }

    [Fact]
    public void Enregistrement_UneLigneRefuseeLaisseLeDocumentNouveau_EtLeSuivantLEnregistre()
    {
        var db = Outils.NouvelleBase();
        var f = new Facture { Numero = db.GenererNumeroFacture(TypeFacture.Facture), Client = Outils.Client(db, "SARL ALPHA") };
        f.Lignes.Add(new LigneFacture { Ordre = 1, Unite = "U", Quantite = 1, PrixUnitaireHT = 100m, TauxTVA = 19m });
        // A line with no Designation makes the save throw. Id stays 0, so the retry saves the
        // invoice as new and exactly one invoice of 100 HT is listed.
        Assert.ThrowsAny<Exception>(() => db.SauvegarderFacture(f));
        Assert.Equal(0, f.Id);
        f.Lignes[0].Designation = "Prestation";
        db.SauvegarderFacture(f);
        Assert.Equal(100m, Assert.Single(db.ListerFactures()).TotalHT);
    }

    [Fact]
    public void Creances_IgnorentBrouillonsEtAvoirsAnnules_EtRetirentLesFacturesSoldees()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA");
        var facture = Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Validee, lignes: (1000m, 19m));
        Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Brouillon, lignes: (5000m, 19m));
        var annule = Outils.Document(db, client, TypeFacture.AvoirClient, StatutFacture.Annulee, lignes: (100m, 19m));
        annule.FactureOrigineId = facture.Id;
        db.SauvegarderFacture(annule);
        // Only the validated 1000 invoice counts, at 1190 TTC. Neither the draft nor the cancelled
        // credit note linked to it adds to or subtracts from its balance.
        Assert.Equal(1190m, Assert.Single(db.ListerCreances()).Solde);

        db.AjouterReglement(new Reglement { Facture = facture, Montant = 1190m, Mode = ModeReglement.Virement, Banque = "BNA" });
        Assert.Empty(db.ListerCreances());
        // Le tableau de bord, lui, compte aussi les brouillons dans les impayés.
        Assert.Equal(5950m, db.GetStatsDashboard().MontantImpaye);

        // Un document sans client (devis d'un client supprimé, puis converti) se lit et se liste.
        var sansClient = Outils.Document(db, null!, TypeFacture.Facture, StatutFacture.Validee, lignes: (100m, 19m));
        // null! stands in for a missing client. The invoice reads back with a null Client and is
        // listed as "(Client supprimé)", adding 119 to the 5950 unpaid draft on the dashboard.
        Assert.Null(db.GetFactureById(sansClient.Id)!.Client);
        Assert.Equal("(Client supprimé)", Assert.Single(db.ListerCreances()).ClientNom);
        Assert.Equal(5950m + 119m, db.GetStatsDashboard().MontantImpaye);
    }
}
