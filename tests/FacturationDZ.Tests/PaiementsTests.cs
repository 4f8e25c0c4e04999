/*
 * Paiements d'une facture (FormPaiement et son dialogue de saisie), liste de tous les paiements
 * avec ses filtres et totaux (FormPaiementsListe), et créances avec leurs filtres et leur export
 * PDF.
 */
using FacturationDZ.Forms;
using FacturationDZ.Models;
using FacturationDZ.Services;

namespace FacturationDZ.Tests;

/// <summary>
/// Exercises the payment screens: FormPaiement for one invoice with its entry dialog,
/// FormPaiementsListe with its filters and totals, and FormCreances with its late-only filter and
/// PDF export. Invoices are seeded with Outils.Document and payments with db.AjouterReglement. The
/// forms are then driven through reflection and Outils.Repondre, and their private labels and grids
/// are read to check what a user would see. Expected amounts include 19 % VAT, so a 100000 HT line
/// gives a 119000 total.
/// </summary>
public class PaiementsTests
{
    /// <summary>Remplit le dialogue « Enregistrer un paiement » (montant null : celui proposé) puis clique Enregistrer.</summary>
    private static void Saisir(Form dialogue, string? montant, string mode, string banque)
    {
        // The amount is the first text box, and the mode and bank are the first and second combo
        // boxes. The combo values are set through Text rather than a selected index.
        if (montant != null) Controles.Tous<TextBox>(dialogue)[0].Text = montant;
        var listes = Controles.Tous<ComboBox>(dialogue);
        listes[0].Text = mode;
        listes[1].Text = banque;
        Controles.Bouton(dialogue, "Enregistrer").PerformClick();
    }

    [Fact]
    public void PaiementsDUneFacture_ControlentMontantEtBanque_OuvertPuisPayee()
    {
        var db = Outils.NouvelleBase();
        var facture = Outils.Document(db, Outils.Client(db, "SARL ALPHA"), TypeFacture.Facture, StatutFacture.Validee, lignes: (100000m, 19m));
        using var f = new FormPaiement(db, facture);

        // Montant nul refusé, chèque sans banque refusé : le dialogue reste ouvert ; puis accepté.
        var textes = Outils.Repondre(() => Outils.Appeler(f, "ActionAjouterPaiement"), autre: d =>
        {
            // Each refused entry shows one message and keeps the dialog open, so all three
            // attempts run in turn inside one callback.
            Saisir(d, "0", "Chèque", "BNA");
            Saisir(d, "50000", "Chèque", "");
            // Montant écrit comme Windows l'affiche en français : espace fine insécable, virgule.
            // Refusé, il laisserait le dialogue ouvert : il est alors fermé.
            Saisir(d, "50\u202F000,00", "Chèque", "BNA");
            if (d.Visible) d.Close();
        });
        Assert.Equal(new[] { "Montant invalide.", "Le champ Banque est obligatoire pour un paiement par chèque ou virement." }, textes);
        // Only the third entry is saved: "50 000,00" with a narrow no-break space reads as 50000.
        var r = Assert.Single(db.GetReglements(facture.Id));
        Assert.Equal((50000m, ModeReglement.Cheque, "BNA"), (r.Montant, r.Mode, r.Banque));
        // With 50000 paid out of 119000, the label shows the invoice as open and its status stays
        // Validee.
        Assert.Equal("◐ OUVERT", Outils.Champ<Label>(f, "lblStatutPaiement").Text);
        Assert.Equal(StatutFacture.Validee, db.GetFactureById(facture.Id)!.Statut);

        // Le solde, montant proposé tel quel, réglé en espèces : la facture passe payée. Un montant
        // refusé laisserait le dialogue ouvert : il est alors fermé, et le test échoue au lieu d'attendre.
        Outils.Repondre(() => Outils.Appeler(f, "ActionAjouterPaiement"), autre: d => { Saisir(d, null, "Espèces", ""); if (d.Visible) d.Close(); });
        // The proposed amount is the 69000 balance, bringing the total paid to 119000 and moving
        // the invoice to Payee.
        Assert.Equal(119000m, db.GetReglements(facture.Id).Sum(x => x.Montant));
        Assert.Equal(StatutFacture.Payee, db.GetFactureById(facture.Id)!.Statut);
        Assert.Equal("✔ PAYÉE", Outils.Champ<Label>(f, "lblStatutPaiement").Text);

        // Suppression d'un règlement après confirmation.
        var grille = Outils.Champ<DataGridView>(f, "dgv");
        // The delete column is handled through the grid's non-public OnCellClick, called with the
        // Suppr column index and row 0. Answering Yes leaves one payment.
        Outils.Repondre(() => Outils.Appeler(grille, "OnCellClick", new DataGridViewCellEventArgs(grille.Columns["Suppr"].Index, 0)), _ => "Yes");
        Assert.Single(db.GetReglements(facture.Id));
    }

    /// <summary>
    /// Two payments are narrowed by each filter in turn: 50000 by cheque ten days ago and 20000 in
    /// cash with no date set. Verifier checks the row count, the count label and the N2 total
    /// followed by "DA".
    /// </summary>
    [Fact]
    public void ListeDesPaiements_FiltreParTexteClientModeEtPeriode_AvecLesTotaux()
    {
        var db = Outils.NouvelleBase();
        var alpha = Outils.Client(db, "SARL ALPHA");
        var beta = Outils.Client(db, "EURL BETA");
        var fa = Outils.Document(db, alpha, TypeFacture.Facture, StatutFacture.Validee, lignes: (100000m, 19m));
        var fb = Outils.Document(db, beta, TypeFacture.Facture, StatutFacture.Validee, lignes: (20000m, 19m));
        var hier = DateTime.Today.AddDays(-10);
        db.AjouterReglement(new Reglement { Facture = fa, Montant = 50000m, Mode = ModeReglement.Cheque, Banque = "BNA", Reference = "CHQ-1", Date = hier });
        db.AjouterReglement(new Reglement { Facture = fb, Montant = 20000m, Mode = ModeReglement.Especes, Reference = "R-2" });

        using var f = new FormPaiementsListe(db);
        f.Show();
        var grille = Outils.Champ<DataGridView>(f, "dgv");
        var nb = Outils.Champ<Label>(f, "lblNbPaiements");
        var total = Outils.Champ<Label>(f, "lblTotal");
        void Verifier(int lignes, decimal somme)
        {
            Assert.Equal(lignes, grille.Rows.Count);
            Assert.Equal(lignes.ToString(), nb.Text);
            Assert.Equal(somme.ToString("N2") + " DA", total.Text);
        }
        Verifier(2, 70000m);
        // Row 1 holds the cheque, so the older payment is listed second.
        Assert.Equal("Chèque", grille.Rows[1].Cells["Mode"].Value);

        // The extra 1 skips the combo's first entry. EURL BETA sorts before SARL ALPHA, so index 2
        // is SARL ALPHA.
        Outils.Champ<ComboBox>(f, "cboClient").SelectedIndex = 1 + 1; // SARL ALPHA (clients triés par nom)
        Verifier(1, 50000m);
        // Mode entries follow the ModeReglement order after the same leading entry. Cash together
        // with ALPHA matches nothing, which shows that the filters combine.
        Outils.Champ<ComboBox>(f, "cboMode").SelectedIndex = 1 + (int)ModeReglement.Especes;
        Verifier(0, 0m);
        // Réinitialiser clears both combo filters, back to two rows and 70000.
        Controles.Bouton(f, "Réinitialiser").PerformClick();
        Verifier(2, 70000m);

        // The search also matches the payment reference R-2.
        Outils.Champ<TextBox>(f, "txtRecherche").Text = "R-2";
        Verifier(1, 20000m);
        Outils.Champ<TextBox>(f, "txtRecherche").Text = "";

        // Période qui ne tient que le paiement d'il y a dix jours.
        Outils.Champ<DateTimePicker>(f, "dtpDu").Value = hier.AddDays(-1);
        // The range from hier minus one day to hier holds only the cheque. The payment recorded
        // with no date must therefore fall outside it.
        Outils.Champ<DateTimePicker>(f, "dtpAu").Value = hier;
        Outils.Champ<CheckBox>(f, "chkDu").Checked = true;
        Outils.Champ<CheckBox>(f, "chkAu").Checked = true;
        Verifier(1, 50000m);
        Assert.Equal(fa.Numero, grille.Rows[0].Cells["Facture"].Value);
    }

    /// <summary>
    /// Of three invoices, only the two validated ones are receivables: 1190 plus 595 gives 1785,
    /// and the 700 draft is left out. The late-only filter keeps the one that was due five days
    /// ago.
    /// </summary>
    [Fact]
    public void Creances_FiltrentLesRetards_OuvrentLesPaiements_EtSExportentEnPdf()
    {
        var db = Outils.NouvelleBase();
        var client = Outils.Client(db, "SARL ALPHA");
        var enRetard = Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Validee, lignes: (1000m, 19m));
        enRetard.DateEcheance = DateTime.Today.AddDays(-5);
        db.SauvegarderFacture(enRetard);
        Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Validee, lignes: (500m, 19m));
        Outils.Document(db, client, TypeFacture.Facture, StatutFacture.Brouillon, lignes: (700m, 19m));

        // The form is never shown, yet its grid already has rows, so the data is loaded when the
        // form is built.
        using var f = new FormCreances(db, new Entreprise { RaisonSociale = "TEST SARL" });
        var grille = Outils.Champ<DataGridView>(f, "dgv");
        Assert.Equal(2, grille.Rows.Count);
        Assert.Equal((1785m).ToString("N2") + " DA", Outils.Champ<Label>(f, "lblTotalCreance").Text);
        Outils.Champ<CheckBox>(f, "chkUniquementRetard").Checked = true;
        Assert.Equal(enRetard.Numero, Assert.Single(grille.Rows.Cast<DataGridViewRow>()).Cells["Facture"].Value);
        Assert.Equal("5 j", grille.Rows[0].Cells["Retard"].Value);

        grille.Rows[0].Selected = true;
        Form? ouverte = null;
        // OuvrirFacture opens a window for the selected row. autre receives it once and closes it,
        // so its type can be checked afterwards.
        Outils.Repondre(() => Outils.Appeler(f, "OuvrirFacture"), autre: d => { ouverte = d; d.Close(); });
        Assert.IsType<FormPaiement>(ouverte);

        // The export reads the form's private _lignesActuelles, the rows left after the late-only
        // filter. The PDF must therefore show the overdue invoice's number and its 1190 total.
        var pdf = new PdfCreancesService(new Entreprise { RaisonSociale = "TEST SARL" })
            .Generer(Outils.Champ<List<LigneCreance>>(f, "_lignesActuelles"), "Uniquement les factures en retard");
        string texte = FactureTests.TextePdf(pdf);
        Assert.Contains(enRetard.Numero, texte);
        Assert.Contains((1190m).ToString("N2"), texte);
    }
}
