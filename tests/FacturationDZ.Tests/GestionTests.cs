/*
 * Écrans de gestion : clients, articles, taxes, comptes bancaires et paramètres de l'entreprise
 * (dont le logo imprimé sur le PDF), chacun par ses propres dialogues.
 */
using FacturationDZ.Forms;
using FacturationDZ.Models;
using FacturationDZ.Services;
using iTextSharp.text.pdf;

namespace FacturationDZ.Tests;

/// <summary>
/// Drives each management screen the way a user would. Each test builds a fresh database and shows
/// the form, then calls the form's private action methods by reflection through Outils.Appeler.
/// Meanwhile Outils.Repondre answers every message box and fills each dialog that opens. The tests
/// then check both the grid on screen and the database behind it, so they pass only if each form
/// reloads its grid after an action. Dialog fields are found by their position in the control tree,
/// so reordering a dialog's text boxes or check boxes changes which field a test fills.
/// </summary>
public class GestionTests
{
    /// <summary>
    /// Adds two clients, edits one and deletes the other. The grid checks rely on the search box
    /// filtering as soon as its text is set, with no button click.
    /// </summary>
    [Fact]
    public void Clients_AjoutModificationRechercheEtSuppression()
    {
        var db = Outils.NouvelleBase();
        using var f = new FormClients(db);
        f.Show();
        // Fills a client dialog and saves it. The raison sociale is the second text box and the
        // NIF the fifth, in tree order.
        void Remplir(Form d, string nom, string nif)
        {
            var champs = Controles.Tous<TextBox>(d);
            champs[1].Text = nom;
            champs[4].Text = nif;
            Controles.Bouton(d, "Enregistrer").PerformClick();
        }
        // Repondre hands the dialog to autre only once, so both attempts share one callback. The
        // single-space name is refused with one message and the dialog stays open, which lets the
        // second fill save SARL ALPHA.
        var textes = Outils.Repondre(() => Outils.Appeler(f, "ActionAjouter"), autre: d => { Remplir(d, " ", ""); Remplir(d, "SARL ALPHA", "111"); });
        Assert.Equal(new[] { "La raison sociale est obligatoire." }, textes);
        Outils.Repondre(() => Outils.Appeler(f, "ActionAjouter"), autre: d => Remplir(d, "EURL BETA", "222"));
        var grille = Outils.Champ<DataGridView>(f, "dgv");
        // Exactly two rows means the refused attempt added nothing.
        Assert.Equal(2, grille.Rows.Count);

        // Searching on 222, a NIF and not a name, leaves only EURL BETA, so the filter also looks
        // at the NIF column.
        Outils.Champ<TextBox>(f, "txtRecherche").Text = "222";
        Assert.Equal("EURL BETA", Assert.Single(grille.Rows.Cast<DataGridViewRow>()).Cells["RaisonSociale"].Value);
        // ActionModifier works on the selected row, and row 0 is the only one the search leaves
        // visible.
        grille.Rows[0].Selected = true;
        Outils.Repondre(() => Outils.Appeler(f, "ActionModifier"), autre: d => Remplir(d, "EURL BETA PLUS", "222"));
        Assert.Equal("EURL BETA PLUS", grille.Rows[0].Cells["RaisonSociale"].Value);

        // The search text is still 222, so row 0 is the edited client. Deleting it leaves only
        // SARL ALPHA in the database.
        grille.Rows[0].Selected = true;
        Outils.Repondre(() => Outils.Appeler(f, "ActionSupprimer"), _ => "Yes");
        Assert.Equal(new[] { "SARL ALPHA" }, db.ListerClients().Select(c => c.RaisonSociale));
    }

    /// <summary>
    /// Deleting an article asks for confirmation. No keeps it; Yes removes it from the database and
    /// the grid, and an invoice saved beforehand still reads back with its one line.
    /// </summary>
    [Fact]
    public void Articles_SuppressionApresConfirmation_LesFacturesGardentLeurLigne()
    {
        var db = Outils.NouvelleBase();
        var article = new Article { Code = "A01", Designation = "Cartouche", Unite = "U", PrixUnitaireHT = 2500m };
        article.Id = db.AjouterArticle(article);
        var facture = Outils.Document(db, Outils.Client(db, "SARL ALPHA"), TypeFacture.Facture, StatutFacture.Validee, lignes: (2500m, 19m));
        using var f = new FormArticles(db);
        f.Show();
        var grille = Outils.Champ<DataGridView>(f, "dgv");

        grille.Rows[0].Selected = true;
        // With the answer No, the question text is recorded but the article stays.
        var textes = Outils.Repondre(() => Outils.Appeler(f, "ActionSupprimer"), _ => "No");
        Assert.Equal(new[] { "Supprimer cet article ?" }, textes);
        Assert.Single(db.ListerArticles());

        grille.Rows[0].Selected = true;
        Outils.Repondre(() => Outils.Appeler(f, "ActionSupprimer"), _ => "Yes");
        Assert.Empty(db.ListerArticles());
        Assert.Equal(0, grille.Rows.Count);
        Assert.Single(db.GetFactureById(facture.Id)!.Lignes);

        // Ajout par le dialogue, puis recherche.
        Outils.Repondre(() => Outils.Appeler(f, "ActionAjouter"), autre: d =>
        {
            // Only the designation, the second text box, is filled; the test expects the dialog to
            // save with the other fields as they open.
            Controles.Tous<TextBox>(d)[1].Text = "Papier A4";
            Controles.Bouton(d, "Enregistrer").PerformClick();
        });
        // The lower-case "papier" still finds "Papier A4", so the search ignores case.
        Outils.Champ<TextBox>(f, "txtRecherche").Text = "papier";
        Assert.Equal("Papier A4", Assert.Single(grille.Rows.Cast<DataGridViewRow>()).Cells["Designation"].Value);
    }

    /// <summary>
    /// A deactivated tax stays in the screen's grid but drops out of db.ListerTaxes. Reactivating
    /// it as default must leave a single default tax. The test relies on the fresh base already
    /// holding taxes labelled Réduit and Normal.
    /// </summary>
    [Fact]
    public void Taxes_DesactiveeRestaListeeEtSeReactive_UnSeulTauxParDefaut()
    {
        var db = Outils.NouvelleBase();
        using var f = new FormTaxes(db);
        f.Show();
        var grille = Outils.Champ<DataGridView>(f, "dgv");
        // Rows are looked up by label, so the test does not depend on the order in which the grid
        // lists the taxes.
        DataGridViewRow Ligne(string libelle) => grille.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Libelle"].Value == libelle);

        Ligne("Réduit").Selected = true;
        Outils.Repondre(() => Outils.Appeler(f, "ActionDesactiver"), _ => "Yes");
        Assert.Equal("✖ Désactivé", Ligne("Réduit").Cells["Actif"].Value);
        Assert.DoesNotContain(db.ListerTaxes(), t => t.Libelle == "Réduit");

        Ligne("Réduit").Selected = true;
        Outils.Repondre(() => Outils.Appeler(f, "ActionModifier"), autre: d =>
        {
            var cases = Controles.Tous<CheckBox>(d);
            cases[0].Checked = true;   // par défaut
            cases[1].Checked = true;   // actif
            Controles.Bouton(d, "Enregistrer").PerformClick();
        });
        Assert.Equal("✔ Actif", Ligne("Réduit").Cells["Actif"].Value);
        // Single fails if more than one listed tax is default, so marking Réduit as default must
        // take the flag from the previous default.
        Assert.Equal("Réduit", db.ListerTaxes().Single(t => t.EstParDefaut).Libelle);
        Assert.Equal("⭐ Défaut", Ligne("Réduit").Cells["EstDefaut"].Value);
        // A non-default row shows an empty string in EstDefaut, not null.
        Assert.Equal("", Ligne("Normal").Cells["EstDefaut"].Value);
    }

    /// <summary>
    /// Two accounts, each added as default, leave only the last one default. Deleting that account
    /// sets CompteBancaireId to null on the invoice that used it, and the deletion still goes
    /// through.
    /// </summary>
    [Fact]
    public void ComptesBancaires_UnSeulParDefaut_EtSuppressionDetacheLesFactures()
    {
        var db = Outils.NouvelleBase();
        using var f = new FormComptesBancaires(db);
        f.Show();
        // The accounts screen lives in a ComptesBancairesPanel inside the form, so actions are
        // invoked on the panel and its grid is read from the panel.
        var panneau = Controles.Tous<ComptesBancairesPanel>(f).Single();
        void Ajouter(string banque, bool defaut) => Outils.Repondre(() => Outils.Appeler(panneau, "ActionAjouter"), autre: d =>
        {
            // In the account dialog, the bank name is the first text box and the default flag the
            // first check box.
            Controles.Tous<TextBox>(d)[0].Text = banque;
            Controles.Tous<CheckBox>(d)[0].Checked = defaut;
            Controles.Bouton(d, "Enregistrer").PerformClick();
        });
        Ajouter("BNA", true);
        Ajouter("CPA", true);
        // CPA, added second, takes the default from BNA.
        Assert.Equal("CPA", db.GetCompteBancaireParDefaut()!.Banque);
        Assert.Single(db.ListerComptesBancaires(), c => c.EstParDefaut);

        var cpa = db.GetCompteBancaireParDefaut()!;
        var facture = Outils.Document(db, Outils.Client(db, "SARL ALPHA"), TypeFacture.Facture, StatutFacture.Validee, lignes: (100m, 19m));
        facture.CompteBancaireId = cpa.Id;
        // The invoice is saved again so that it references CPA before the account is deleted.
        db.SauvegarderFacture(facture);

        var grille = Outils.Champ<DataGridView>(panneau, "dgv");
        // The row is found by its Id cell, not by position among the two accounts.
        grille.Rows.Cast<DataGridViewRow>().First(r => Convert.ToInt32(r.Cells["Id"].Value) == cpa.Id).Selected = true;
        Outils.Repondre(() => Outils.Appeler(panneau, "ActionSupprimer"), _ => "Yes");
        Assert.Equal(new[] { "BNA" }, db.ListerComptesBancaires().Select(c => c.Banque));
        Assert.Null(db.GetFactureById(facture.Id)!.CompteBancaireId);
    }

    /// <summary>
    /// Saves company settings through the form and checks them in the config store under the keys
    /// RS, NIF and LogoPath. It then builds a PDF and looks for an image on its first page.
    /// </summary>
    [Fact]
    public void ParametresEntreprise_EnregistrentLaConfigEtLeLogoSortSurLePdf()
    {
        var db = Outils.NouvelleBase();
        // A real 120 by 40 navy PNG is written to a fresh folder, so the PDF service has a file to
        // embed.
        string logo = Path.Combine(Outils.NouveauDossier(), "logo.png");
        using (var image = new Bitmap(120, 40))
        {
            using (var g = Graphics.FromImage(image)) g.Clear(Color.Navy);
            image.Save(logo, System.Drawing.Imaging.ImageFormat.Png);
        }
        var entreprise = new Entreprise { RaisonSociale = "ANCIEN NOM", LogoPath = logo };
        using var f = new FormEntreprise(db, entreprise);
        f.Show();
        // These fields sit on the form itself, not in a dialog, so Repondre only has to
        // acknowledge the confirmation message.
        var textes = Outils.Repondre(() =>
        {
            // The raison sociale is the first text box and the NIF the fourth.
            Controles.Tous<TextBox>(f)[0].Text = "NOUVELLE SARL";
            Controles.Tous<TextBox>(f)[3].Text = "001122334455667";
            Controles.Bouton(f, "Enregistrer").PerformClick();
        });
        Assert.Equal(new[] { "Paramètres sauvegardés." }, textes);
        Assert.Equal("NOUVELLE SARL", db.GetConfig("RS"));
        Assert.Equal("001122334455667", db.GetConfig("NIF"));
        Assert.Equal(logo, db.GetConfig("LogoPath"));

        // The PDF is built from the same Entreprise passed to the form. The new name appears in it
        // only if the form wrote its values back into that object as well as into the database.
        var pdf = new PdfFactureService(entreprise).GenererPdf(new Facture { Numero = "FAC-X" });
        Assert.Contains("NOUVELLE SARL", FactureTests.TextePdf(pdf));
        // Goes from page 1's Resources to its XObject dictionary, resolving each indirect
        // reference with PdfReader.GetPdfObject. At least one entry must have Subtype Image, which
        // is expected to be the logo.
        var page = new PdfReader(pdf).GetPageN(1);
        var objets = (PdfDictionary)PdfReader.GetPdfObject(((PdfDictionary)PdfReader.GetPdfObject(page.Get(PdfName.Resources))).Get(PdfName.Xobject));
        Assert.Contains(objets.Keys.Cast<PdfName>(), n => PdfName.Image.Equals(((PdfDictionary)PdfReader.GetPdfObject(objets.Get(n))).Get(PdfName.Subtype)));
    }
}
