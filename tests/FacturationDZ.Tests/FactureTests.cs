/*
 * Saisie des documents par la fenêtre principale (FormFacture), comme l'utilisateur : numérotation,
 * totaux avec timbre, validation et déverrouillage, avoir sur facture d'origine, listes des
 * factures et des devis, conversion d'un devis, tableau de bord ; et le PDF d'un document.
 */
using System.Text;
using FacturationDZ.Forms;
using FacturationDZ.Models;
using FacturationDZ.Services;
using iTextSharp.text.pdf;

namespace FacturationDZ.Tests;

/// <summary>
/// Drives FormFacture as a user would: it sets controls found by their field names and invokes
/// private handlers by name, then checks what DatabaseService stored. Each test builds its own
/// fresh database, so every number series starts at 0001 for the current year. Messages raised by
/// handlers are gathered by Outils.Repondre, and the tests assert on the texts it returns.
/// Outils.Document seeds stored documents directly, bypassing the form. TextePdf turns PDF bytes
/// into searchable text, so printed labels and amounts can be checked.
/// </summary>
public class FactureTests
{
    /// <summary>
    /// Expected numbers take the form PREFIX-{Annee}-nnnn, so they embed the year of the run.
    /// </summary>
    private static readonly int Annee = DateTime.Today.Year;

    /// <summary>La fenêtre principale, affichée comme au démarrage.</summary>
    private static FormFacture Fenetre(DatabaseService db)
    {
        var f = new FormFacture(db, new Entreprise { RaisonSociale = "TEST SARL" }, new LicenseService(db));
        // The form is shown so that panel visibility and grid focus behave as they do at startup.
        f.Show();
        return f;
    }

    private static void ChoisirClient(FormFacture f, Client c)
    {
        var cbo = Outils.Champ<ComboBox>(f, "cboClient");
        // Items read like "SARL ALPHA   ·   NIF : 111", so the client is matched by a prefix on
        // its company name; if two names share that prefix, the first one wins.
        cbo.SelectedItem = cbo.Items.Cast<object>().First(i => i.ToString()!.StartsWith(c.RaisonSociale));
    }

    /// <summary>
    /// _facture is the document the form is currently editing, saved or not.
    /// </summary>
    private static Facture Courante(FormFacture f) => Outils.Champ<Facture>(f, "_facture");

    [Fact]
    public void SaisieFacture_NumeroteCalculeLeTimbreEnregistreValideEtDeverrouille()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA", "000111222333444");
        using var f = Fenetre(db);
        // A new window opens on an unsaved invoice that is already numbered.
        Assert.Equal($"FAC-{Annee}-0001", Courante(f).Numero);

        // La liste des clients montre le nom et le NIF.
        Assert.Contains(Outils.Champ<ComboBox>(f, "cboClient").Items.Cast<object>(), i => i.ToString()!.Contains("000111222333444"));
        ChoisirClient(f, client);
        Outils.Champ<ComboBox>(f, "cboMode").Text = "Espèces";
        var lignes = Outils.Champ<DataGridView>(f, "dgvLignes");
        // Cells are designation, unit, quantity, unit price, discount and the tax label; the rate
        // is read from the label text.
        lignes.Rows.Add("Prestation", "U", "2", "50000", "0", "19% - Normal");
        lignes.Rows.Add("Fourniture", "U", "1", "10000", "0", "9% - Réduit");
        // 2×50000 at 19% gives 100000 + 19000, and 10000 at 9% gives 10000 + 900, so 129900; the
        // 1100 stamp for cash payment brings it to 131000.
        Assert.Equal((131000m).ToString("N2") + " DA", Outils.Champ<Label>(f, "lblTotalTTC").Text);
        // Une cellule modifiée recalcule le total de la ligne et du document.
        lignes.Rows[1].Cells["Quantite"].Value = "2";
        // The line total is quantity × price: 2 × 10000 = 20000.
        Assert.Equal((20000m).ToString("N2"), lignes.Rows[1].Cells["TotalHT"].Value);
        // HT 120000 plus VAT 20800 makes 140800; the stamp has grown with the amount, from 1100 to
        // 1200.
        Assert.Equal((142000m).ToString("N2") + " DA", Outils.Champ<Label>(f, "lblTotalTTC").Text);
        // The quantity goes back to 1 so that the saved totals below are the 131000 case.
        lignes.Rows[1].Cells["Quantite"].Value = "1";

        Outils.Appeler(f, "ActionSauvegarder");
        // The invoice is reloaded by id, so the checks see the stored values rather than the
        // form's object.
        var enregistree = db.GetFactureById(Courante(f).Id)!;
        Assert.Equal($"FAC-{Annee}-0001", enregistree.Numero);
        Assert.Equal(1100m, enregistree.MontantTimbre);
        Assert.Equal(131000m, enregistree.TotalTTC);

        var textes = Outils.Repondre(() => Outils.Appeler(f, "ActionValider"));
        Assert.Contains("Facture validée.", textes);
        Assert.Equal(StatutFacture.Validee, db.GetFactureById(enregistree.Id)!.Statut);
        // Validation locks the lines grid.
        Assert.True(lignes.ReadOnly);

        // Unlocking asks for confirmation; answering Yes returns the invoice to draft and reopens
        // the grid.
        Outils.Repondre(() => Outils.Appeler(f, "ActionModifier"), _ => "Yes");
        Assert.Equal(StatutFacture.Brouillon, db.GetFactureById(enregistree.Id)!.Statut);
        Assert.False(lignes.ReadOnly);

        // Le type choisi donne un numéro de ce type ; le suivant de la série Facture est 0002.
        Outils.Appeler(f, "ActionNouvelle");
        // The index is cast from TypeFacture, so the combo items must follow the enum order.
        Outils.Champ<ComboBox>(f, "cboType").SelectedIndex = (int)TypeFacture.ProForma;
        Assert.Equal($"PRO-{Annee}-0001", Courante(f).Numero);
        Outils.Champ<ComboBox>(f, "cboType").SelectedIndex = (int)TypeFacture.Facture;
        // Each type has its own counter; 0001 is taken by the saved invoice, so the next one is
        // 0002.
        Assert.Equal($"FAC-{Annee}-0002", Courante(f).Numero);

        // Sous des réglages régionaux français, le taux « 2,5% » de la liste est lu 2,5.
        var culture = Thread.CurrentThread.CurrentCulture;
        // fr-FR uses a comma as decimal separator, the form in which the tax label is written.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
        // finally restores the thread culture even when an assertion fails, since the amounts in
        // later tests are formatted with the current culture.
        try
        {
            db.AjouterTaxe(new Taxe { Libelle = "Spécial", Taux = 2.5m, Actif = true });
            // A tax added to the database shows in the row choices only after RechargerTaxes.
            Outils.Appeler(f, "RechargerTaxes");
            lignes.Rows.Add("Service", "U", "1", "1000", "0", "2,5% - Spécial");
            Outils.Appeler(f, "ActionSauvegarder");
            Assert.Equal(2.5m, Assert.Single(db.GetFactureById(Courante(f).Id)!.Lignes).TauxTVA);
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void ClientCreeDepuisLaBarreLaterale_PeutEtreChoisi_EtLeChoixEnCoursReste()
    {
        var db = Outils.NouvelleBase();
        var alpha = Outils.Client(db, "SARL ALPHA", "111");
        using var f = Fenetre(db);
        ChoisirClient(f, alpha);
        // The sidebar button is the one whose text ends with Clients and that does not sit in a
        // FlowLayoutPanel.
        var bouton = Controles.Tous<Guna.UI2.WinForms.Guna2Button>(f).Single(b => b.Text.EndsWith("Clients") && b.Parent is not FlowLayoutPanel);
        // Two dialogs come in turn: the client list, where ActionAjouter opens the editor, and the
        // editor, handled by the second branch before the list closes.
        Outils.Repondre(bouton.PerformClick, autre: d =>
        {
            if (d is FormClients) { Outils.Appeler(d, "ActionAjouter"); d.Close(); return; }
            var champs = Controles.Tous<TextBox>(d);
            // Index 1 is the company name field in the client editor.
            champs[1].Text = "SARL GAMMA";
            Controles.Bouton(d, "Enregistrer").PerformClick();
        });
        var liste = Outils.Champ<ComboBox>(f, "cboClient");
        // A client without NIF is listed by name alone.
        Assert.Contains(liste.Items.Cast<object>(), i => i.ToString() == "SARL GAMMA");
        // Le client choisi avant reste choisi après le rechargement.
        Assert.Equal("SARL ALPHA   ·   NIF : 111", liste.SelectedItem?.ToString());
    }

    [Fact]
    public void Lignes_ArticleChoisiAutocompletionSuppressionEtSauvegardeAutomatique()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA");
        db.AjouterArticle(new Article { Code = "A01", Designation = "Cartouche", Unite = "Boîte", PrixUnitaireHT = 2500m, TauxTVA = 9m });
        db.AjouterArticle(new Article { Code = "A02", Designation = "Papier A4", Unite = "Rame", PrixUnitaireHT = 600m, TauxTVA = 19m });
        using var f = new FormFacture(db, new Entreprise(), new LicenseService(db));
        f.Show();
        // ShowSaisie shows the entry panel, whose grid and buttons are used below.
        Outils.Appeler(f, "ShowSaisie");
        ChoisirClient(f, client);
        var lignes = Outils.Champ<DataGridView>(f, "dgvLignes");

        // « Choisir article » : la ligne prend la désignation, l'unité, le prix et le taux.
        Outils.Repondre(() => Controles.Bouton(f, "Choisir article").PerformClick(), autre: d =>
        {
            var choix = Controles.Tous<DataGridView>(d).Single();
            choix.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Des"].Value == "Cartouche").Selected = true;
            Controles.Bouton(d, "Insérer").PerformClick();
        });
        // The tax cell takes the label matching the article's 9% rate.
        Assert.Equal(("Cartouche", "Boîte", "9% - Réduit"), ((string)lignes.Rows[0].Cells["Designation"].Value, (string)lignes.Rows[0].Cells["Unite"].Value, (string)lignes.Rows[0].Cells["TVA"].Value));

        // Une remise tapée, le pointeur restant sur la grille, est gardée entière ; le pointeur
        // qui quitte vraiment la grille termine la saisie et enregistre.
        Cursor.Position = lignes.PointToScreen(new Point(lignes.Width / 2, lignes.Height / 2));
        lignes.CurrentCell = lignes.Rows[0].Cells["Remise"];
        lignes.BeginEdit(true);
        lignes.EditingControl.Text = "1";
        // With the pointer still over the grid, a leave event keeps the edit open, so "1" is not
        // committed before the user finishes typing "10".
        Outils.Appeler(lignes, "OnMouseLeave", EventArgs.Empty);
        Assert.True(lignes.IsCurrentCellInEditMode);
        lignes.EditingControl.Text = "10";
        // The pointer is moved outside the grid so that the next leave event ends the edit.
        Cursor.Position = lignes.PointToScreen(new Point(-20, -20));
        Outils.Appeler(lignes, "OnMouseLeave", EventArgs.Empty);
        // The discount is a percentage: 2500 less 10% is 2250, so the full "10" was kept and the
        // invoice was saved.
        Assert.Equal(2250m, db.GetFactureById(Courante(f).Id)!.TotalHT);

        // Désignation saisie à l'identique d'un article : prix et taux complétés en quittant la cellule.
        Controles.Bouton(f, "Créer une ligne").PerformClick();
        // EndEdit closes any editor on the new row so that the cell value can be set directly.
        lignes.EndEdit();
        lignes.Rows[1].Cells["Designation"].Value = "Papier A4";
        using (var saisie = new TextBox { Text = "papier a4" })
            Outils.Appeler(f, "DesignationTextBox_Leave", saisie, EventArgs.Empty);
        // The price is written with two decimals in the current culture.
        Assert.Equal((600m).ToString("0.00"), lignes.Rows[1].Cells["PrixHT"].Value);
        Assert.Equal("19% - Normal", lignes.Rows[1].Cells["TVA"].Value);

        // Une modification dans la grille est enregistrée d'elle-même.
        lignes.Rows[1].Cells["Quantite"].Value = "2";
        Outils.Appeler(f, "SauvegarderSiPossible");
        var enregistree = db.GetFactureById(Courante(f).Id)!;
        // 2250 for the cartridge plus 2 × 600 for the paper gives 3450.
        Assert.Equal(2250m + 1200m, enregistree.TotalHT);

        // Le bouton 🗑 d'une ligne la retire.
        Outils.Appeler(lignes, "OnCellClick", new DataGridViewCellEventArgs(lignes.Columns["Supprimer"].Index, 0));
        Assert.Equal("Papier A4", Assert.Single(lignes.Rows.Cast<DataGridViewRow>()).Cells["Designation"].Value);
    }

    [Fact]
    public void Saisie_RefuseSansClientSansLigneEtAvoirSansOrigine()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA");
        using var f = Fenetre(db);
        // Each refused save yields one message, and the client is checked before the lines.
        var textes = Outils.Repondre(() => Outils.Appeler(f, "ActionSauvegarder"));
        ChoisirClient(f, client);
        textes.AddRange(Outils.Repondre(() => Outils.Appeler(f, "ActionSauvegarder")));
        // A credit note with a line but no origin invoice gives the third refusal.
        Outils.Champ<ComboBox>(f, "cboType").SelectedIndex = (int)TypeFacture.AvoirClient;
        Outils.Champ<DataGridView>(f, "dgvLignes").Rows.Add("Remise", "U", "1", "100", "0", "19% - Normal");
        textes.AddRange(Outils.Repondre(() => Outils.Appeler(f, "ActionSauvegarder")));

        Assert.Equal(new[] { "Sélectionnez un client.", "Ajoutez au moins une ligne." }, textes.Take(2));
        Assert.StartsWith("Sélectionnez la facture d'origine", textes[2]);
        // None of the three refused saves stored a document.
        Assert.Empty(db.ListerFactures());
    }

    [Fact]
    public void Avoir_ChoisitSaFactureDOrigine_EtSeDeduitDeLaCreance()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA");
        // 100000 HT at 19% gives 119000 TTC, the amount shown in the origin list.
        var origine = Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Validee, lignes: (100000m, 19m));
        using var f = Fenetre(db);
        Outils.Champ<ComboBox>(f, "cboType").SelectedIndex = (int)TypeFacture.AvoirClient;
        ChoisirClient(f, client);
        // Credit notes are numbered in their own AVO series.
        Assert.Equal($"AVO-{Annee}-0001", Courante(f).Numero);

        var cboOrigine = Outils.Champ<ComboBox>(f, "cboFactureOrigine");
        // For this client the origin list holds only the one invoice.
        var item = Assert.Single(cboOrigine.Items.Cast<object>());
        Assert.Contains(origine.Numero, item.ToString());
        Assert.Contains((119000m).ToString("N2"), item.ToString());
        cboOrigine.SelectedIndex = 0;
        Outils.Champ<DataGridView>(f, "dgvLignes").Rows.Add("Remise", "U", "1", "10000", "0", "19% - Normal");
        Outils.Appeler(f, "ActionSauvegarder");

        var avoir = db.GetFactureById(Courante(f).Id)!;
        Assert.Equal(origine.Id, avoir.FactureOrigineId);
        var creance = Assert.Single(db.ListerCreances());
        // The credit note is 10000 + 1900 = 11900, so the balance is 119000 − 11900 = 107100.
        Assert.Equal(11900m, creance.TotalAvoir);
        Assert.Equal(107100m, creance.Solde);
    }

    [Fact]
    public void Pdf_PorteLesPartiesLesLignesLaVentilationTvaEtLeMontantEnLettres()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA", "000111222333444");
        // VAT is 19000 at 19% and 900 at 9%; 110000 HT + 19900 VAT + 1100 stamp = 131000.
        var facture = Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Validee, "Espèces", (100000m, 19m), (10000m, 9m));
        // The bank account is set only on this object, and it prints as the RIB line.
        facture.CompteBancaire = new CompteBancaire { Banque = "BNA", RIB = "00100200300400500600" };
        var pdf = new PdfFactureService(new Entreprise { RaisonSociale = "TEST SARL", NIF = "099" }).GenererPdf(facture);

        // Texts are searched in the raw page content, so each expected string must be drawn as one
        // literal.
        string texte = TextePdf(pdf);
        foreach (var attendu in new[] { "FACTURE", facture.Numero, "TEST SARL", "SARL ALPHA", "000111222333444",
                     "19 %", "9 %", (19000m).ToString("N2"), (900m).ToString("N2"), "Timbre fiscal", (1100m).ToString("N2"),
                     "TOTAL TTC", (131000m).ToString("N2"), MontantEnLettres.Convertir(131000m), "RIB : 00100200300400500600" })
            Assert.Contains(attendu, texte);

        // Depuis la saisie, le PDF suit l'écran : le mode de règlement changé sur un brouillon ouvert
        // est enregistré, et le timbre imprimé.
        var brouillon = Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Brouillon, lignes: (1000m, 19m));
        using var f = Fenetre(db);
        Outils.Appeler(f, "ShowListe");
        // OuvrirDepuisListe opens the selected row, chosen here by its number.
        Outils.Champ<DataGridView>(f, "dgvFactures").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Numero"].Value == brouillon.Numero).Selected = true;
        Outils.Appeler(f, "OuvrirDepuisListe");
        Outils.Champ<ComboBox>(f, "cboMode").Text = "Espèces";
        // ActionPdf first saves the open draft, so the new payment mode reaches the database; it
        // then writes the file under MyDocuments/Factures_DZ, named after the number.
        Outils.Appeler(f, "ActionPdf");
        Assert.Equal("Espèces", db.GetFactureById(brouillon.Id)!.ModeReglement);
        string chemin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Factures_DZ", brouillon.Numero + ".pdf");
        Assert.Contains("Timbre fiscal", TextePdf(File.ReadAllBytes(chemin)));
    }

    /// <summary>Texte des flux de contenu de toutes les pages (chaînes littérales, CP1252).</summary>
    internal static string TextePdf(byte[] pdf)
    {
        var lecteur = new PdfReader(pdf);
        var sb = new StringBuilder();
        // iTextSharp numbers pages from 1.
        for (int p = 1; p <= lecteur.NumberOfPages; p++)
            sb.Append(Encoding.GetEncoding(1252).GetString(lecteur.GetPageContent(p)));
        return sb.ToString();
    }

    [Fact]
    public void ListeDesFactures_FiltreParNumeroEtStatut_EtOuvreLaFactureSansLaRenumeroter()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA");
        // The validated invoice takes 0001 and the draft takes 0002.
        Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Validee, lignes: (100m, 19m));
        var brouillon = Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Brouillon, lignes: new[] { (200m, 19m), (800m, 9m) });
        using var f = Fenetre(db);
        // La grille des lignes a le focus, comme après une saisie.
        Outils.Appeler(f, "ShowSaisie");
        var lignes = Outils.Champ<DataGridView>(f, "dgvLignes");
        lignes.Focus();
        Outils.Appeler(f, "ShowListe");
        var grille = Outils.Champ<DataGridView>(f, "dgvFactures");
        // With no filter, documents of both statuses are listed.
        Assert.Equal(2, grille.Rows.Count);

        // Setting the combo text filters the grid at once.
        Outils.Champ<ComboBox>(f, "cboStatut").Text = "Brouillon";
        Assert.Equal(brouillon.Numero, Assert.Single(grille.Rows.Cast<DataGridViewRow>()).Cells["Numero"].Value);
        Outils.Champ<ComboBox>(f, "cboStatut").Text = "Tous statuts";
        // Only the validated invoice's number contains 0001.
        Outils.Champ<TextBox>(f, "txtSearch").Text = "0001";
        Assert.Single(grille.Rows.Cast<DataGridViewRow>());

        Outils.Champ<TextBox>(f, "txtSearch").Text = "";
        grille.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["Numero"].Value == brouillon.Numero).Selected = true;
        Outils.Appeler(f, "OuvrirDepuisListe");
        // Opening keeps the stored number instead of taking the next free one.
        Assert.Equal(brouillon.Numero, Courante(f).Numero);
        Assert.Equal(brouillon.Numero, Outils.Champ<TextBox>(f, "txtNumero").Text);
        Assert.True(Outils.Champ<Panel>(f, "pnlSaisie").Visible);

        // Les deux lignes sont à l'écran et comptées ; l'enregistrement suivant les garde toutes.
        Outils.Appeler(f, "SauvegarderSiPossible");
        Assert.Equal(new[] { "Ligne 2", "Ligne 3" }, lignes.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Designation"].Value?.ToString()));
        // The two lines total 200 + 800 = 1000 HT.
        Assert.Equal((1000m).ToString("N2") + " DA", Outils.Champ<Label>(f, "lblTotalHT").Text);
        Outils.Appeler(f, "ActionSauvegarder");
        Assert.Equal(2, db.GetFactureById(brouillon.Id)!.Lignes.Count);

        // Un nouveau devis, une saisie restant ouverte dans la grille, part vide et n'est pas enregistré.
        lignes.BeginEdit(true);
        Outils.Appeler(f, "ActionNouveauDevis");
        Assert.Equal(0, lignes.Rows.Count);
        Assert.DoesNotContain(db.ListerFactures(), x => x.Type == TypeFacture.Devis);
    }

    [Fact]
    public void Devis_GardeSonNumeroALOuverture_EtSeConvertitEnFactureLiee()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA");
        using var f = Fenetre(db);
        // A new quote takes the DEV series.
        Outils.Appeler(f, "ActionNouveauDevis");
        ChoisirClient(f, client);
        Outils.Champ<DataGridView>(f, "dgvLignes").Rows.Add("Audit", "U", "1", "30000", "0", "19% - Normal");
        Outils.Appeler(f, "ActionSauvegarder");
        var devis = Courante(f);
        Assert.Equal($"DEV-{Annee}-0001", devis.Numero);

        // Une facture à l'écran, puis le devis rouvert depuis la liste : il garde son numéro.
        Outils.Appeler(f, "ActionNouvelle");
        Outils.Appeler(f, "ShowDevis");
        var grille = Outils.Champ<DataGridView>(f, "dgvDevis");
        // 30000 HT at 19% gives 35700 TTC.
        Assert.Equal(((30000m).ToString("N2") + " DA", (35700m).ToString("N2") + " DA"), (grille.Rows[0].Cells["HT"].Value, grille.Rows[0].Cells["TTC"].Value));
        grille.Rows[0].Selected = true;
        // Reopening must keep DEV-0001, not the number of the unsaved invoice that was on screen.
        Outils.Appeler(f, "OuvrirDevis");
        Assert.Equal($"DEV-{Annee}-0001", Courante(f).Numero);

        // Conversion, le devis étant à l'écran : le message et la saisie portent le même numéro.
        grille.Rows[0].Selected = true;
        var textes = Outils.Repondre(() => Outils.Appeler(f, "ActionConvertirDevis"));
        var facture = db.ListerFactures().Single(x => x.Type == TypeFacture.Facture);
        // The invoice opened by ActionNouvelle was never saved, so 0001 is still free.
        Assert.Equal($"FAC-{Annee}-0001", facture.Numero);
        Assert.StartsWith($"Facture {facture.Numero} créée", Assert.Single(textes));
        Assert.Equal(facture.Numero, Courante(f).Numero);
        Assert.Equal(devis.Id, facture.DevisSourceId);
        Assert.Equal(35700m, facture.TotalTTC);
        // Conversion marks the quote validated, and the quotes list shows it as Converti with a
        // link to the invoice.
        Assert.Equal(StatutFacture.Validee, db.GetFactureById(devis.Id)!.Statut);
        Outils.Appeler(f, "ShowDevis");
        Assert.Equal("Converti", grille.Rows[0].Cells["Statut"].Value);
        Assert.Equal("→ " + facture.Numero, grille.Rows[0].Cells["FactureLiee"].Value);
    }

    [Fact]
    public void TableauDeBord_AfficheLesChiffresEtOuvreUneFactureRecente()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA");
        var facture = Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Validee, lignes: (100000m, 19m));
        var avoir = Outils.Document(db, client, TypeFacture.AvoirClient, StatutFacture.Validee, lignes: (10000m, 19m));
        // The credit note is linked to the invoice, which makes it a deduction from that invoice.
        avoir.FactureOrigineId = facture.Id;
        db.SauvegarderFacture(avoir);
        Outils.Document(db, client, TypeFacture.Devis, StatutFacture.Brouillon, lignes: (500m, 19m));
        db.AjouterReglement(new Reglement { Facture = facture, Montant = 20000m, Mode = ModeReglement.Especes });
        // Payments total 20000 in cash and 50000 by cheque on BNA.
        db.AjouterReglement(new Reglement { Facture = facture, Montant = 50000m, Mode = ModeReglement.Cheque, Banque = "BNA" });

        using var f = Fenetre(db);
        // Month revenue is 119000 less the 11900 credit note.
        Assert.Equal((107100m).ToString("N2") + " DA", Outils.Champ<Label>(f, "lblDashCaMois").Text);
        // Unpaid is 107100 − 20000 − 50000 = 37100.
        Assert.Equal((37100m).ToString("N2") + " DA", Outils.Champ<Label>(f, "lblDashImpaye").Text);
        // Only the invoice is counted; the credit note and the quote are not.
        Assert.Equal("1", Outils.Champ<Label>(f, "lblDashNbFactMois").Text);
        Assert.Equal("1", Outils.Champ<Label>(f, "lblDashDevis").Text);
        // Only cash payments count here: 20000.
        Assert.Equal((20000m).ToString("N2") + " DA", Outils.Champ<Label>(f, "lblDashEspeces").Text);
        var banques = Outils.Champ<DataGridView>(f, "dgvDashBanques");
        Assert.Equal("BNA", banques.Rows[0].Cells["Banque"].Value);

        // La carte « Impayés » ouvre les créances.
        Form? ouverte = null;
        // The clickable card is the label's parent; the form it opens is recorded, then closed.
        Outils.Repondre(() => Outils.Appeler(Outils.Champ<Label>(f, "lblDashImpaye").Parent!, "OnClick", EventArgs.Empty), autre: d => { ouverte = d; d.Close(); });
        Assert.IsType<FormCreances>(ouverte);

        var recentes = Outils.Champ<DataGridView>(f, "dgvDashRecentes");
        recentes.Rows[0].Selected = true;
        // The first recent row is the invoice, which opens in the entry panel.
        Outils.Appeler(f, "OuvrirFactureDepuisDashboard");
        Assert.Equal(facture.Numero, Courante(f).Numero);
        Assert.True(Outils.Champ<Panel>(f, "pnlSaisie").Visible);
    }
}
