/*
 * Main window of the invoicing tool. It builds four content panels (dashboard, document entry,
 * invoice list and quote list) up front and switches between them from the sidebar, the drop-down
 * menu and the list grids. One current document lives in _facture. LoadFacture copies it into the
 * entry controls, and LireVersFacture copies the controls back just before DatabaseService saves
 * it. Recalc derives the HT, VAT, stamp duty and TTC totals shown on screen. AppliquerVerrouillage
 * freezes a validated or paid document until the user switches it back to draft. Two Windows Forms
 * timers run the automatic backup check when the window opens and then once an hour.
 */
using System.Data;
using System.Diagnostics;
using FacturationDZ.Models;
using FacturationDZ.Services;
using System.Drawing.Drawing2D;

namespace FacturationDZ.Forms;

public class FormFacture : Form
{
    /// <summary>
    /// Single data gateway for this window; the same instance is handed to every child dialog
    /// opened from here.
    /// </summary>
    private readonly DatabaseService _db;
    private readonly Entreprise _entreprise;
    /// <summary>
    /// May be null. Each method that needs licence information then builds a new LicenseService
    /// over _db instead of using this field.
    /// </summary>
    private readonly LicenseService? _license;
    /// <summary>
    /// May be null. ActionSecurite then creates an AuthService from _db and a licence service.
    /// </summary>
    private readonly AuthService? _auth;
    /// <summary>
    /// Document currently shown in the entry panel. It is replaced as a whole by a new document, an
    /// opened invoice or quote, or a conversion result, and LoadFacture must run after every
    /// replacement so the controls match it.
    /// </summary>
    private Facture _facture;
    /// <summary>
    /// Set to true only by DgvCellChanged, that is by edits in the line grid. Saving and
    /// LoadFacture set it back to false. It decides whether auto-save runs and whether
    /// ActionNouvelle asks to save first. Changes to header fields alone do not set it, so
    /// ActionPdf saves every document that is still editable.
    /// </summary>
    private bool _modifie = false;

    // ── Contrôles saisie ───────────────────────────────────
    private Guna.UI2.WinForms.Guna2ComboBox cboClient = null!;
    /// <summary>
    /// Items are listed in the same order as the TypeFacture values, because the code casts
    /// SelectedIndex to TypeFacture and back.
    /// </summary>
    private Guna.UI2.WinForms.Guna2ComboBox cboType = null!;
    /// <summary>
    /// Recalc compares the selected text with "Espèces" to decide on stamp duty, and
    /// LireVersFacture stores the text as is in ModeReglement.
    /// </summary>
    private Guna.UI2.WinForms.Guna2ComboBox cboMode = null!;
    /// <summary>
    /// Item 0 is a plain string meaning the company default account; all later items are
    /// CompteBancaire objects.
    /// </summary>
    private Guna.UI2.WinForms.Guna2ComboBox cboCompteBancaire = null!;
    /// <summary>
    /// Holds FactureOrigineItem entries only while the type is a customer credit note; in every
    /// other case it is emptied.
    /// </summary>
    private Guna.UI2.WinForms.Guna2ComboBox cboFactureOrigine = null!;
    /// <summary>
    /// Wrapper panel around cboFactureOrigine; hiding it hides both the field and its caption.
    /// </summary>
    private Panel pnlFactureOrigine = null!;
    private Guna.UI2.WinForms.Guna2DateTimePicker dtpDate = null!, dtpEcheance = null!;
    private Guna.UI2.WinForms.Guna2TextBox txtNumero = null!, txtReference = null!, txtObservations = null!;
    private Guna.UI2.WinForms.Guna2CheckBox chkEcheance = null!;
    private Label lblStatutBadge = null!, lblDocNum = null!;
    private DataGridView dgvLignes = null!;
    private Label lblTotalHT = null!, lblTotalTVA = null!, lblTimbre = null!, lblTotalTTC = null!;
    // Bloc totaux et repère du libellé Timbre masqué selon le mode de règlement
    private Panel _totFrame = null!;
    /// <summary>
    /// These three controls are shifted vertically by Recalc so that TOTAL TTC moves up into the
    /// space left when the stamp row is hidden.
    /// </summary>
    private Panel _sepAvantTotalTTC = null!;
    private Label _lblTimbreCaption = null!;
    private Label _lblTotalTTCCaption = null!;
    /// <summary>
    /// True while the TOTAL TTC row is in its raised position. It starts false, which matches the
    /// layout built with the stamp row showing. Recalc compares against it so the 27-pixel shift is
    /// applied once per change of state and never adds up over repeated calls.
    /// </summary>
    private bool _timbreMasqueApplique;
    private Guna.UI2.WinForms.Guna2Button btnSave = null!, btnValider = null!, btnPdf = null!,
                           btnNouv = null!, btnAjoutLigne = null!, btnChoisirArticle = null!, btnAddCli = null!;

    // ── Liste ──────────────────────────────────────────────
    private DataGridView dgvFactures = null!;
    private Guna.UI2.WinForms.Guna2TextBox txtSearch = null!;
    private Guna.UI2.WinForms.Guna2ComboBox cboStatut = null!;
    private Panel pnlSaisie = null!, pnlListe = null!, pnlContent = null!, pnlDevis = null!, pnlDashboard = null!;
    private Label lblDashCaMois = null!, lblDashCaAnnee = null!, lblDashImpaye = null!, lblDashNbFactMois = null!, lblDashClients = null!, lblDashDevis = null!;
    private Label lblDashEspeces = null!;
    private DataGridView dgvDashBanques = null!, dgvDashRecentes = null!;

    /// <summary>
    /// Sidebar button currently highlighted. It is null after navigation through the menu, which
    /// has no matching sidebar button.
    /// </summary>
    private Guna.UI2.WinForms.Guna2Button? _activeNav;
    /// <summary>
    /// Hourly backup check timer; it is stopped when the form closes.
    /// </summary>
    private System.Windows.Forms.Timer? _timerSauvegarde;
    /// <summary>
    /// Set just before the restart that follows a data import, so that the quit confirmation in
    /// FormClosing is skipped.
    /// </summary>
    private bool _fermetureProgrammee;
    /// <summary>
    /// Created only when the product is not licensed at startup, so it stays null on a licensed
    /// installation.
    /// </summary>
    private Label? _lblTrial;

    // Liste devis
    private DataGridView dgvDevis = null!;
    private Guna.UI2.WinForms.Guna2TextBox txtSearchDevis = null!;

    /// <summary>
    /// Tax rates used to fill the TVA column and to convert between rates and display labels such
    /// as "19% - Normal".
    /// </summary>
    private List<Taxe> _taxes = new List<Taxe>();
    /// <summary>
    /// Catalogue used for autocompletion and for the article picker. It is refreshed only by
    /// RechargerArticles, after the articles dialog closes.
    /// </summary>
    private List<Article> _articlesCache = new List<Article>();

    public FormFacture(DatabaseService db, Entreprise entreprise, LicenseService? license = null, AuthService? auth = null)
    {
        _db = db;
        _entreprise = entreprise;
        _license = license;
        _auth = auth;
        // Taxes and articles must be loaded before BuildUI, because building the line grid reads
        // _taxes to fill the TVA column.
        _taxes  = _db.ListerTaxes();
        _articlesCache = _db.ListerArticles();
        // The first document must exist before BuildUI, because BuildContent ends by calling
        // LoadFacture on it.
        _facture = NouvelleFacture();
        BuildUI();
        // The timers start only once every control exists, since a backup check may show nothing
        // but runs on the UI thread.
        DemarrerSurveillanceSauvegarde();
    }

    /// <summary>
    /// Vérifie périodiquement si la sauvegarde automatique est due et la
    /// déclenche silencieusement en arrière-plan si besoin — la règle de
    /// récurrence (Quotidien / Hebdomadaire / Mensuel / date personnalisée)
    /// est portée par FormSauvegarde/BackupService, ce timer ne fait que
    /// vérifier régulièrement, sans intervention de l'utilisateur.
    /// </summary>
    private void DemarrerSurveillanceSauvegarde()
    {
        // Vérification à l'ouverture + une fois chaque heure d'utilisation
        _timerSauvegarde = new System.Windows.Forms.Timer { Interval = 3600000 };
        // Windows Forms timers raise Tick on the UI thread, so the backup check and any backup it
        // starts run there, between user actions.
        _timerSauvegarde.Tick += (_, _) => VerifierSauvegardeAutomatique();
        _timerSauvegarde.Start();

        // One-shot timer: the first check runs about five seconds after the window is created
        // instead of during construction. The handler stops and disposes the timer itself, so it
        // fires only once.
        System.Windows.Forms.Timer timerDemarrage = new System.Windows.Forms.Timer { Interval = 5000 };
        timerDemarrage.Tick += (_, _) =>
        {
            timerDemarrage.Stop();
            timerDemarrage.Dispose();
            VerifierSauvegardeAutomatique();
        };
        timerDemarrage.Start();
    }

    private void BuildUI()
    {
        Text = "DigiFact  ·  " + _entreprise.RaisonSociale;
        Size = new Size(1380, 880);
        MinimumSize = new Size(1100, 720);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        Font = GunaTheme.F9;
        BackColor = GunaTheme.Bg;
        DoubleBuffered = true;

        // The Fill content is added first, as the call comment says, so that the edge-docked
        // sidebar, top bar and menu added afterwards take their strips and the content keeps the
        // remaining area.
        BuildContent();       // contenu d'abord (Fill)
        BuildSidebar();       // Dock=Left
        BuildTopBar();        // Dock=Top
        BuildMenuStrip();     // menu déroulant visible de toutes les fonctions

        // ── Confirmation avant fermeture ─────────────────────────
        FormClosing += (_, e) =>
        {
            // A restart after import closes the form by program, so no question is asked.
            if (_fermetureProgrammee) return;
            // A system shutdown or a Task Manager kill is never held up by the dialog.
            if (e.CloseReason != CloseReason.WindowsShutDown &&
                e.CloseReason != CloseReason.TaskManagerClosing)
            {
                DialogResult r = MessageBox.Show(
                    "Êtes-vous sûr de vouloir quitter DigiFact ?",
                    "Quitter",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) e.Cancel = true;
            }
        };
        // Only the hourly timer needs stopping here; the startup timer has already disposed itself
        // after its single tick.
        FormClosed += (_, _) => { _timerSauvegarde?.Stop(); };
    }

    // ── Menu déroulant ───────────────────────────────────────
    private void BuildMenuStrip()
    {
        // Drop-down menu that repeats the sidebar and top-bar actions in one place.
        MenuStrip menu = new MenuStrip
        {
            Dock = DockStyle.Top,
            BackColor = GunaTheme.Card,
            ForeColor = GunaTheme.Text,
            Font = GunaTheme.F9,
            Renderer = new ToolStripProfessionalRenderer(new GunaMenuColors()),
            Padding = new Padding(6, 3, 0, 3)
        };

        // Menu Fichier
        ToolStripMenuItem mFichier = new ToolStripMenuItem("Fichier");
        // Goes through ActionNouvelle, so unsaved grid edits can still be saved before the new
        // invoice replaces them.
        mFichier.DropDownItems.Add("＋ Nouvelle facture", null, (_, _) => { ActionNouvelle(); ShowSaisie(); });
        mFichier.DropDownItems.Add("⚙ Paramètres entreprise", null, (_, _) => new FormEntreprise(_db, _entreprise).ShowDialog(this));
        mFichier.DropDownItems.Add(new ToolStripSeparator());
        mFichier.DropDownItems.Add("📤 Exporter les données...", null, (_, _) => ActionExporterDonnees());
        mFichier.DropDownItems.Add("📥 Importer les données...", null, (_, _) => ActionImporterDonnees());
        mFichier.DropDownItems.Add("🗄 Sauvegarde automatique...", null, (_, _) => ActionSauvegardeAutomatique());
        mFichier.DropDownItems.Add("🔒 Sécurité (mot de passe)...", null, (_, _) => ActionSecurite());
        mFichier.DropDownItems.Add(new ToolStripSeparator());
        mFichier.DropDownItems.Add("Quitter", null, (_, _) => Close());

        // Menu Facturation
        ToolStripMenuItem mFact = new ToolStripMenuItem("Facturation");
        // SetActiveFromMenu clears the sidebar highlight, because this navigation does not come
        // from a sidebar button.
        mFact.DropDownItems.Add("🏠 Tableau de bord", null, (_, _) => { SetActiveFromMenu(); ShowDashboard(); });
        mFact.DropDownItems.Add("✏ Saisie facture", null, (_, _) => { SetActiveFromMenu(); ShowSaisie(); });
        mFact.DropDownItems.Add("📋 Toutes les factures", null, (_, _) =>
            { SetActiveFromMenu(); ShowListe(); LoadDgvFactures(); });
        mFact.DropDownItems.Add("📄 Devis", null, (_, _) => { SetActiveFromMenu(); ShowDevis(); });

        // Menu Gestion
        ToolStripMenuItem mGest = new ToolStripMenuItem("Gestion");
        // Each management dialog is modal; when it closes, the cache it affects is reloaded so the
        // entry panel shows the edits.
        mGest.DropDownItems.Add("👥 Clients", null, (_, _) => { new FormClients(_db).ShowDialog(this); ReloadClients(); });
        mGest.DropDownItems.Add("📦 Articles", null, (_, _) => { new FormArticles(_db).ShowDialog(this); RechargerArticles(); });
        mGest.DropDownItems.Add("🏷 Taxes", null, (_, _) => { new FormTaxes(_db).ShowDialog(this); RechargerTaxes(); });
        mGest.DropDownItems.Add("🏦 Comptes bancaires", null, (_, _) => { new FormComptesBancaires(_db).ShowDialog(this); ReloadComptesBancaires(); });
        // Payments and receivables dialogs change no cached data in this window, so nothing is
        // reloaded after them.
        mGest.DropDownItems.Add("💰 Paiements", null, (_, _) => new FormPaiementsListe(_db).ShowDialog(this));
        mGest.DropDownItems.Add("📉 Créances", null, (_, _) => new FormCreances(_db, _entreprise).ShowDialog(this));

        // Menu Aide
        ToolStripMenuItem mAide = new ToolStripMenuItem("Aide");
        mAide.DropDownItems.Add("📘 Guide d'utilisation", null, (_, _) => new FormAide().ShowDialog(this));
        mAide.DropDownItems.Add("🔑 Licence...", null, (_, _) => ActionLicence());
        mAide.DropDownItems.Add(new ToolStripSeparator());
        mAide.DropDownItems.Add("🌐 Site web ZENTATIX (zentatix.example)", null, (_, _) => ActionSiteWeb());
        mAide.DropDownItems.Add("À propos", null, (_, _) => ActionAPropos());

        menu.Items.Add(mFichier);
        menu.Items.Add(mFact);
        menu.Items.Add(mGest);
        menu.Items.Add(mAide);

        Controls.Add(menu);
        MainMenuStrip = menu;
    }

    /// <summary>
    /// Un-highlights the active sidebar button with the same inactive colours SetActive uses, and
    /// leaves no button marked as active.
    /// </summary>
    private void SetActiveFromMenu()
    {
        if (_activeNav != null)
        {
            _activeNav.FillColor = Color.Transparent;
            _activeNav.ForeColor = Color.FromArgb(156, 163, 175);
            _activeNav = null;
        }
    }

    /// <summary>
    /// OuvertureExterne opens the web address in the default browser.
    /// </summary>
    private void ActionSiteWeb()
    {
        try
        {
            OuvertureExterne.Ouvrir("https://zentatix.example");
        }
        catch (Exception ex)
        {
            // If the shell cannot open it, the address is shown so the user can copy it by hand.
            MessageBox.Show($"Impossible d'ouvrir le site web automatiquement.\n\nMerci de le copier dans votre navigateur :\nhttps://zentatix.example\n\n{ex.Message}",
                "Ouverture impossible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void ActionAPropos()
    {
        MessageBox.Show(
            "DigiFact\nLogiciel de facturation – Norme Algérienne\n\n" +
            "Version : 2.0.0\n" +
            "Éditeur : ZENTATIX\n" +
            "Site web : https://zentatix.example\n" +
            "© 2024 ZENTATIX. Tous droits réservés.",
            "À propos de DigiFact", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ── Portabilité des données : menu Fichier ───────────────
    private void ActionExporterDonnees()
    {
        using SaveFileDialog sfd = new SaveFileDialog
        {
            Title = "Exporter les données DigiFact",
            Filter = "Archive DigiFact (*.zip)|*.zip",
            FileName = "DigiFact_Sauvegarde_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".zip"
        };
        // Cancelling the dialog ends the export with nothing written.
        if (sfd.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // The archive is produced by DataPortabilityService; any exception it throws is shown
            // to the user with its message.
            DataPortabilityService portabilite = new DataPortabilityService(_db, _entreprise);
            portabilite.Exporter(sfd.FileName);
            MessageBox.Show("Export réussi !\n\nLe fichier contient l'ensemble de vos données\n(clients, articles, factures, paiements, comptes bancaires, taxes, logo).",
                "Export terminé", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Échec de l'export :\n\n" + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ActionImporterDonnees()
    {
        // The import replaces all data, so the user must confirm first; the default answer is No.
        DialogResult avert = MessageBox.Show(
            "L'importation va REMPLACER toutes les données actuelles de DigiFact\n" +
            "par celles contenues dans le fichier de sauvegarde sélectionné.\n\n" +
            "Une copie de sécurité de la base actuelle sera conservée automatiquement.\n\n" +
            "Voulez-vous continuer ?",
            "Confirmer l'importation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (avert != DialogResult.Yes) return;

        using OpenFileDialog ofd = new OpenFileDialog
        {
            Title = "Importer une sauvegarde DigiFact",
            Filter = "Archive DigiFact (*.zip)|*.zip"
        };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;

        DataPortabilityService portabilite = new DataPortabilityService(_db, _entreprise);
        // Importer reports failure through its return value and gives the reason in message; no
        // exception is expected from here.
        if (portabilite.Importer(ofd.FileName, out string message))
        {
            MessageBox.Show("Importation réussie !\n\nDigiFact doit redémarrer pour charger les données importées.",
                "Import terminé", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The flag must be set before Restart, which closes the open forms and would otherwise
            // show the quit question.
            _fermetureProgrammee = true;
            Application.Restart();
            // Ends this process right away so that only the restarted instance, which loads the
            // imported data, remains.
            Environment.Exit(0);
        }
        else
        {
            MessageBox.Show(message, "Échec de l'importation", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ActionSauvegardeAutomatique()
    {
        using FormSauvegarde frm = new FormSauvegarde(_db, _entreprise);
        frm.ShowDialog(this);
        // Checks straight away, so a schedule just enabled or changed in the dialog can trigger a
        // backup without waiting for the next hourly tick.
        VerifierSauvegardeAutomatique();
    }

    /// <summary>
    /// Déclenche une sauvegarde silencieuse en arrière-plan si la
    /// sauvegarde automatique est activée et que sa récurrence (choisie
    /// par l'utilisateur dans FormSauvegarde) est atteinte.
    /// </summary>
    private void VerifierSauvegardeAutomatique()
    {
        try
        {
            // A new BackupService is built on every check. SauvegardeDue alone decides whether a
            // backup is due, and this method only runs it when it is.
            BackupService service = new BackupService(_db, _entreprise);
            if (!service.SauvegardeDue()) return;
            service.EffectuerSauvegarde();
        }
        catch
        {
            // Sauvegarde automatique silencieuse : ne doit jamais perturber l'utilisation
        }
    }

    /// <summary>
    /// Uses the services passed to the constructor when present, and otherwise builds new ones over
    /// the same database.
    /// </summary>
    private void ActionSecurite()
    {
        LicenseService lic = _license ?? new LicenseService(_db);
        using FormSecurite frm = new FormSecurite(_auth ?? new AuthService(_db, lic));
        frm.ShowDialog(this);
    }

    private void ActionLicence()
    {
        LicenseService lic = _license ?? new LicenseService(_db);
        using FormLicense frm = new FormLicense(lic, false);
        frm.ShowDialog(this);
        // A licence entered in the dialog takes effect on the trial label at once, without a
        // restart.
        RafraichirEtiquetteEssai();
    }

    /// <summary>Met à jour l'affichage du statut d'essai après une action sur la licence.</summary>
    private void RafraichirEtiquetteEssai()
    {
        // Nothing to update when the label was never created, that is when the product was already
        // licensed at startup.
        if (_lblTrial == null) return;
        LicenseService lic = _license ?? new LicenseService(_db);
        if (lic.IsLicensed())
        {
            _lblTrial.Visible = false;
            return;
        }
        int j = lic.TrialDaysRemaining();
        // Plurals follow the day count: 1 gives "1 jour restant", 5 gives "5 jours restants", and
        // 0 or less gives the expired text.
        _lblTrial.Text = j <= 0 ? "⏳ Essai expiré" : $"⏳ Version d'essai — {j} jour{(j > 1 ? "s" : "")} restant{(j > 1 ? "s" : "")}";
        // More than three days left gets the warning colour; three days or fewer, including
        // expiry, get the danger colour.
        _lblTrial.ForeColor = j > 3 ? GunaTheme.Warning : GunaTheme.Danger;
    }

    private void BuildTopBar()
    {
        Panel top = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = GunaTheme.Card };
        // Draws a one-pixel border along the bottom edge on every repaint.
        top.Paint += (_, e) =>
        {
            using var pen = new Pen(GunaTheme.Border);
            e.Graphics.DrawLine(pen, 0, top.Height - 1, top.Width, top.Height - 1);
        };

        Label lblLogo = new Label
        {
            BackColor = Color.Transparent,
            Text = "  ⬡  DigiFact",
            Font = GunaTheme.F13B,
            ForeColor = GunaTheme.Primary,
            Width = 240,
            Dock = DockStyle.Left,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0)
        };

        Label lblInfo = new Label
        {
            BackColor = Color.Transparent,
            Text = _entreprise.RaisonSociale + "   ·   NIF : " + _entreprise.NIF,
            ForeColor = GunaTheme.Sub,
            Font = GunaTheme.F8,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0)
        };

        // Boutons header droite
        FlowLayoutPanel flowR = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 820,
            WrapContents = false,
            AutoSize = false,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(6, 9, 10, 9),
            BackColor = Color.Transparent
        };

        // Helper that creates an outline button and appends it to the right-hand flow panel.
        // Because that panel flows right to left, the first button added sits at the far right.
        Action<string, Action, int> AddTop = (text, action, width) =>
        {
            Guna.UI2.WinForms.Guna2Button b = GunaTheme.MakeOutlineButton(text, GunaTheme.Border, GunaTheme.Sub, width, 34, 10);
            b.Margin = new Padding(4, 0, 0, 0);
            b.Click += (_, _) => action();
            flowR.Controls.Add(b);
        };

        AddTop("⚙ Paramètres", () => new FormEntreprise(_db, _entreprise).ShowDialog(this), 140);
        // The clients list is reloaded after the dialog so that newly created clients can be
        // picked at once.
        AddTop("👥 Clients", () => { new FormClients(_db).ShowDialog(this); ReloadClients(); }, 100);
        AddTop("📦 Articles", () => { new FormArticles(_db).ShowDialog(this); RechargerArticles(); }, 100);
        AddTop("🏷 Taxes", () => { new FormTaxes(_db).ShowDialog(this); RechargerTaxes(); }, 100);

        // Statut d'essai (cliquable → ouverture de la gestion de licence)
        LicenseService lic = _license ?? new LicenseService(_db);
        // The trial label is built with the same text and colour rules as
        // RafraichirEtiquetteEssai, and clicking it opens licence management.
        if (!lic.IsLicensed())
        {
            int j = lic.TrialDaysRemaining();
            _lblTrial = new Label
            {
                BackColor = Color.Transparent,
                Text = j <= 0 ? "⏳ Essai expiré" : $"⏳ Version d'essai — {j} jour{(j > 1 ? "s" : "")} restant{(j > 1 ? "s" : "")}",
                ForeColor = j > 3 ? GunaTheme.Warning : GunaTheme.Danger,
                Font = GunaTheme.F9B,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight,
                Margin = new Padding(10, 9, 4, 0),
                Cursor = Cursors.Hand,
                // Under Mono the GDI text path never paints the "⏳" glyph, which left the label blank.
                UseCompatibleTextRendering = true
            };
            _lblTrial.Click += (_, _) => ActionLicence();
            flowR.Controls.Add(_lblTrial);
        }

        top.Controls.Add(flowR);
        top.Controls.Add(lblInfo);
        top.Controls.Add(lblLogo);

        Controls.Add(top);
    }

    private void BuildSidebar()
    {
        // Sidebar navigation. The y variable is captured by the two helper lambdas and advanced by
        // each call, so the order of the calls sets the vertical layout.
        Panel sb = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = GunaTheme.Sidebar, AutoScroll = true };
        int y = 20;

        // A section caption takes 22 pixels of height.
        Action<string> AddSection = txt =>
        {
            Label s = new Label
            {
                BackColor = Color.Transparent,
                Text = txt, ForeColor = Color.FromArgb(75, 85, 99),
                Font = new Font("Segoe UI", 7f, FontStyle.Bold),
                Left = 16, Top = y, Width = 170, Height = 20
            };
            sb.Controls.Add(s);
            y += 22;
        };

        // A navigation button is 40 pixels high plus a 2-pixel gap. Trace: ACCUEIL at 20,
        // dashboard button at 42, FACTURATION at 84, the next button at 106.
        Func<string, string, Action, Guna.UI2.WinForms.Guna2Button> AddNav = (ico, txt, action) =>
        {
            Guna.UI2.WinForms.Guna2Button b = new Guna.UI2.WinForms.Guna2Button
            {
                Text = "  " + ico + "  " + txt,
                Left = 8, Top = y, Width = 184, Height = 40,
                FillColor = Color.Transparent,
                ForeColor = Color.FromArgb(156, 163, 175),
                Font = GunaTheme.F9,
                BorderRadius = 8,
                BorderThickness = 0,
                TextAlign = HorizontalAlignment.Left,
                Cursor = Cursors.Hand
            };
            b.HoverState.FillColor = GunaTheme.SidebarHover;
            // The highlight changes before the action runs, so the clicked entry is marked even
            // while a modal dialog it opens is showing.
            b.Click += (_, _) => { SetActive(b); action(); };
            sb.Controls.Add(b);
            y += 42;
            return b;
        };

        AddSection("ACCUEIL");
        Guna.UI2.WinForms.Guna2Button navDash = AddNav("🏠", "Tableau de bord", ShowDashboard);
        AddSection("FACTURATION");
        AddNav("✏", "Saisie facture", ShowSaisie);
        AddNav("📋", "Toutes factures", () => { ShowListe(); LoadDgvFactures(); });
        AddNav("📄", "Devis", () => ShowDevis());
        AddSection("GESTION");
        AddNav("👥", "Clients", () => { new FormClients(_db).ShowDialog(this); ReloadClients(); });
        AddNav("📦", "Articles", () => { new FormArticles(_db).ShowDialog(this); RechargerArticles(); });
        AddNav("🏷", "Taxes", () => { new FormTaxes(_db).ShowDialog(this); RechargerTaxes(); });
        AddNav("🏦", "Comptes bancaires", () => { new FormComptesBancaires(_db).ShowDialog(this); ReloadComptesBancaires(); });
        AddNav("💰", "Paiements", () => new FormPaiementsListe(_db).ShowDialog(this));
        AddNav("📉", "Créances", () => new FormCreances(_db, _entreprise).ShowDialog(this));

        // Starts with the dashboard entry highlighted, matching the panel BuildContent shows
        // first.
        SetActive(navDash);

        // Footer sidebar — logo DigiFact
        Panel sbFooter = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = GunaTheme.Sidebar };
        sbFooter.Paint += (_, e) =>
        {
            using var pen = new Pen(GunaTheme.SidebarHover);
            e.Graphics.DrawLine(pen, 0, 0, sbFooter.Width, 0);
        };

        // The logo is looked up in a Resources folder next to the executable; if the file is
        // absent, a text label is drawn instead.
        string logoPath = Path.Combine(AppContext.BaseDirectory, "Resources", "logo.png");
        if (File.Exists(logoPath))
        {
            Image logo = Image.FromFile(logoPath);
            PictureBox pb = new PictureBox
            {
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 12, 24, 12),
                BackColor = Color.Transparent
            };
            sbFooter.Controls.Add(pb);
        }
        else
        {
            Label lb = new Label
            {
                BackColor = Color.Transparent,
                Text = "⬡  DigiFact",
                Font = GunaTheme.F10B,
                ForeColor = Color.FromArgb(165, 180, 252),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            sbFooter.Controls.Add(lb);
        }

        sb.Controls.Add(sbFooter);

        Controls.Add(sb);
    }

    /// <summary>
    /// Moves the highlight: the previous button returns to the inactive grey, and the given one
    /// takes the hover fill with white text.
    /// </summary>
    private void SetActive(Guna.UI2.WinForms.Guna2Button b)
    {
        if (_activeNav != null)
        {
            _activeNav.FillColor = Color.Transparent;
            _activeNav.ForeColor = Color.FromArgb(156, 163, 175);
        }
        _activeNav = b;
        b.FillColor = GunaTheme.SidebarHover;
        b.ForeColor = Color.White;
    }

    private void BuildContent()
    {
        // All four panels are created once and kept in pnlContent; the Show methods only switch
        // which one is visible and on top.
        pnlContent = new Panel { Dock = DockStyle.Fill, BackColor = GunaTheme.Bg };
        pnlDashboard = BuildDashboard();
        pnlSaisie = BuildSaisie();
        pnlListe = BuildListe();
        pnlDevis = BuildListeDevis();

        pnlContent.Controls.Add(pnlDevis);
        pnlContent.Controls.Add(pnlListe);
        pnlContent.Controls.Add(pnlSaisie);
        pnlContent.Controls.Add(pnlDashboard);
        Controls.Add(pnlContent);
        // LoadFacture needs the entry controls, so it can only run after BuildSaisie has built
        // them.
        LoadFacture();
        // The window opens on the dashboard, which also queries the statistics once at startup.
        ShowDashboard();
    }

    private void ShowSaisie()
    {
        // Each Show method makes exactly one panel visible and hides the other three.
        pnlSaisie.Dock = DockStyle.Fill;
        pnlSaisie.BringToFront();
        pnlSaisie.Visible = true;
        pnlListe.Visible = false;
        pnlDevis.Visible = false;
        pnlDashboard.Visible = false;
    }

    private void ShowListe()
    {
        pnlListe.Dock = DockStyle.Fill;
        pnlListe.BringToFront();
        pnlListe.Visible = true;
        pnlSaisie.Visible = false;
        pnlDevis.Visible = false;
        pnlDashboard.Visible = false;
        // Reloads with no search text; the status filter chosen in cboStatut still applies.
        LoadDgvFactures();
    }

    private void ShowDevis()
    {
        pnlDevis.Dock = DockStyle.Fill;
        pnlDevis.BringToFront();
        pnlDevis.Visible = true;
        pnlSaisie.Visible = false;
        pnlListe.Visible = false;
        pnlDashboard.Visible = false;
        // Reloads every time the panel is shown, so conversions done elsewhere appear.
        LoadDgvDevis();
    }

    private void ShowDashboard()
    {
        pnlDashboard.Dock = DockStyle.Fill;
        pnlDashboard.BringToFront();
        pnlDashboard.Visible = true;
        pnlSaisie.Visible = false;
        pnlListe.Visible = false;
        pnlDevis.Visible = false;
        // Statistics are queried again every time the dashboard is shown and are not cached.
        RefreshDashboard();
    }

    // ══════════════════════ SAISIE ══════════════════════════
    private Panel BuildSaisie()
    {
        Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = GunaTheme.Bg };

        // ── Barre supérieure document ────────────────────────
        Panel docBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = GunaTheme.Card };
        // Bottom border of the document bar, drawn on every repaint.
        docBar.Paint += (_, e) => { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, docBar.Height - 1, docBar.Width, docBar.Height - 1); };

        // The initial text and colours are only placeholders; RefreshStatut overwrites them from
        // the document status.
        lblStatutBadge = new Label
        {
            Text = "● Brouillon",
            AutoSize = false, Width = 96, Height = 24, Left = 18, Top = 16,
            Font = GunaTheme.F8,
            ForeColor = Color.FromArgb(146, 64, 14),
            BackColor = Color.FromArgb(254, 243, 199),
            TextAlign = ContentAlignment.MiddleCenter,
            Padding = new Padding(4, 0, 4, 0)
        };

        // Placeholder number, replaced by LoadFacture and RefreshStatut with the number of the
        // current document.
        lblDocNum = new Label
        {
            BackColor = Color.Transparent,
            Text = "FAC-2024-0001",
            AutoSize = true, Left = 122, Top = 15,
            Font = GunaTheme.F11B,
            ForeColor = GunaTheme.Text
        };

        // Boutons document en FlowLayoutPanel — garanti de ne pas déborder
        FlowLayoutPanel flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 870,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = false,
            Padding = new Padding(0, 10, 14, 10),
            BackColor = Color.Transparent
        };

        btnSave = GunaTheme.MakeButton("💾 Enregistrer", GunaTheme.Primary, Color.White, 140, 34, 10);
        btnValider = GunaTheme.MakeButton("✔ Valider", GunaTheme.Success, Color.White, 130, 34, 10);
        btnPdf = GunaTheme.MakeOutlineButton("🖨 PDF", GunaTheme.Border, GunaTheme.Sub, 130, 34, 10);
        btnNouv = GunaTheme.MakeOutlineButton("＋ Nouveau", GunaTheme.Border, GunaTheme.Sub, 130, 34, 10);
        Guna.UI2.WinForms.Guna2Button btnPmt = GunaTheme.MakeButton("💳 Paiements", GunaTheme.Sidebar, Color.White, 140, 34, 10);

        btnSave.Click += (_, _) => ActionSauvegarder();
        // A single button with two roles: on a validated or paid document it unlocks through
        // ActionModifier, otherwise it validates. AppliquerVerrouillage switches its caption to
        // match.
        btnValider.Click += (_, _) => { if (_facture.Statut == StatutFacture.Validee || _facture.Statut == StatutFacture.Payee) ActionModifier(); else ActionValider(); };
        btnPdf.Click += (_, _) => ActionPdf();
        btnNouv.Click += (_, _) => ActionNouvelle();
        btnPmt.Click += (_, _) =>
        {
            // Payments need a database Id, which a document only has once it has been saved.
            if (_facture.Id == 0) { MessageBox.Show("Enregistrez d'abord la facture.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            new FormPaiement(_db, _facture).ShowDialog(this);
            // The badge is recomputed after the dialog, because the total paid decides whether the
            // document shows as "Ouvert".
            RefreshStatut();
        };

        // Ordre droite→gauche : Nouveau | PDF | Valider | Enregistrer | Paiements
        foreach (Guna.UI2.WinForms.Guna2Button b in new[] { btnNouv, btnPdf, btnValider, btnSave, btnPmt })
            flow.Controls.Add(b);

        docBar.Controls.Add(flow);
        docBar.Controls.Add(lblDocNum);
        docBar.Controls.Add(lblStatutBadge);

        // ── Scroll content ───────────────────────────────────
        Panel scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = GunaTheme.Bg,
            Padding = new Padding(20, 14, 20, 14)
        };

        // TableLayoutPanel pour un empilement propre — aucun chevauchement possible
        TableLayoutPanel tbl = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 5,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            BackColor = GunaTheme.Bg
        };
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 205f));  // Infos
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 12f));   // espace
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 300f));  // Lignes
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 12f));   // espace
        tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 160f));  // Totaux

        tbl.Controls.Add(BuildCarteInfos(), 0, 0);
        tbl.Controls.Add(new Panel { BackColor = GunaTheme.Bg }, 0, 1);
        tbl.Controls.Add(BuildCarteLignes(), 0, 2);
        tbl.Controls.Add(new Panel { BackColor = GunaTheme.Bg }, 0, 3);
        tbl.Controls.Add(BuildCarteTotaux(), 0, 4);

        scroll.Controls.Add(tbl);
        panel.Controls.Add(scroll);
        panel.Controls.Add(docBar);    // ajouté après Fill → se place en haut

        return panel;
    }

    // ── Carte infos ───────────────────────────────────────
    private Guna.UI2.WinForms.Guna2Panel BuildCarteInfos()
    {
        Guna.UI2.WinForms.Guna2Panel card = GunaTheme.MakeCard();
        card.Dock = DockStyle.Fill;
        card.Padding = new Padding(0);

        Label lbl = SectionTitle("Informations de la facture");
        lbl.Left = 20; lbl.Top = 16;
        card.Controls.Add(lbl);

        // Flow horizontal — tous les champs sur UNE ligne
        FlowLayoutPanel flow = new FlowLayoutPanel
        {
            Left = 20, Top = 48,
            Width = 1180, Height = 60,
            BackColor = Color.Transparent,
            WrapContents = false
        };

        // Read-only: the number always comes from the database through GenererNumeroFacture and is
        // never typed.
        txtNumero = GunaTheme.MakeTextBox(placeholder: "");
        txtNumero.Width = 130;
        txtNumero.ReadOnly = true;
        txtNumero.FillColor = GunaTheme.InputBg;
        txtNumero.ForeColor = GunaTheme.Sub;

        cboType = GunaTheme.MakeComboBox(width: 152);
        // This order must stay equal to the order of the TypeFacture values, because LoadFacture,
        // LireVersFacture, Valider and ActualiserNumero convert between index and enum directly.
        cboType.Items.AddRange(new object[] { "Facture", "Avoir client", "Pro Forma", "Devis" });
        cboType.SelectedIndex = 0;
        // Also raised when code sets SelectedIndex to a different value. The credit-note origin
        // selector is shown or hidden each time, and a number is generated only when the type
        // differs from the current document's.
        cboType.SelectedIndexChanged += (_, _) => { ActualiserNumero(); ActualiserVisibiliteFactureOrigine(); };

        dtpDate = GunaTheme.MakeDatePicker(width: 122);
        cboMode = GunaTheme.MakeComboBox(width: 186);
        cboMode.Items.AddRange(new object[] { "Virement bancaire", "Chèque", "Espèces", "Effet de commerce" });
        cboMode.SelectedIndex = 0;
        // Changing the payment mode recalculates, because stamp duty applies only to cash. This
        // does not set _modifie.
        cboMode.SelectedIndexChanged += (_, _) => Recalc();

        txtReference = GunaTheme.MakeTextBox(placeholder: "BC / BL");
        txtReference.Width = 144;

        flow.Controls.Add(FieldWrap("N° Facture", txtNumero));
        flow.Controls.Add(FieldWrap("Type", cboType));
        flow.Controls.Add(FieldWrap("Date", dtpDate));
        flow.Controls.Add(BuildEcheanceGroup());
        flow.Controls.Add(FieldWrap("Mode règlement", cboMode));
        flow.Controls.Add(FieldWrap("Réf. BC / BL", txtReference));

        card.Controls.Add(flow);

        // Ligne 2 : Client + Compte bancaire + Observations
        FlowLayoutPanel flow2 = new FlowLayoutPanel
        {
            Left = 20, Top = flow.Top + flow.Height + 12,
            Width = 1250, Height = 60,
            BackColor = Color.Transparent,
            WrapContents = false
        };

        Panel pnlCli = new Panel { Width = 500, Height = 58, BackColor = Color.Transparent };
        pnlCli.Controls.Add(FieldLabel("Client *"));
        cboClient = GunaTheme.MakeComboBox(width: 430);
        // DropDownList limits the choice to listed ClientItem entries, so SelectedItem is either a
        // ClientItem or null.
        cboClient.DropDownStyle = ComboBoxStyle.DropDownList;
        cboClient.Top = 20; cboClient.Left = 0;
        // The eligible origin invoices depend on the client, so the list is rebuilt whenever the
        // client changes.
        cboClient.SelectedIndexChanged += (_, _) => ActualiserVisibiliteFactureOrigine();
        ReloadClients();
        pnlCli.Controls.Add(cboClient);

        btnAddCli = GunaTheme.MakeButton("+", GunaTheme.Primary, Color.White, 36, 36, 6);
        btnAddCli.Left = 436; btnAddCli.Top = 20;
        btnAddCli.Click += (_, _) => { new FormClients(_db).ShowDialog(this); ReloadClients(); };
        pnlCli.Controls.Add(btnAddCli);

        flow2.Controls.Add(pnlCli);

        // Sélecteur de la facture d'origine, visible uniquement pour un avoir
        // (masqué par ActualiserVisibiliteFactureOrigine selon le type choisi)
        cboFactureOrigine = GunaTheme.MakeComboBox(width: 300);
        cboFactureOrigine.DropDownStyle = ComboBoxStyle.DropDownList;
        // FieldWrap places the caption above the combo box; hiding the wrapper hides both.
        pnlFactureOrigine = FieldWrap("Facture d'origine *", cboFactureOrigine);
        pnlFactureOrigine.Visible = false;
        flow2.Controls.Add(pnlFactureOrigine);

        // Compte bancaire (toujours visible, à côté du client)
        Panel pnlBanque = new Panel { Width = 340, Height = 58, BackColor = Color.Transparent, Margin = new Padding(20, 0, 0, 0) };
        pnlBanque.Controls.Add(FieldLabel("Compte bancaire (facture)"));
        cboCompteBancaire = GunaTheme.MakeComboBox(width: 340);
        cboCompteBancaire.DropDownStyle = ComboBoxStyle.DropDownList;
        cboCompteBancaire.Top = 20; cboCompteBancaire.Left = 0;
        // Fills the combo box and selects the default account entry or the remembered account.
        ReloadComptesBancaires();
        pnlBanque.Controls.Add(cboCompteBancaire);
        flow2.Controls.Add(pnlBanque);

        card.Controls.Add(flow2);

        // Bottom padding pour ne pas coller aux boutons
        card.MinimumSize = new Size(0, flow2.Top + flow2.Height + 20);
        return card;
    }

    private Panel BuildEcheanceGroup()
    {
        // Due-date group: the date picker is usable only while the box is ticked, and
        // LireVersFacture stores no due date when it is unticked.
        Panel p = new Panel { Width = 176, Height = 58, BackColor = Color.Transparent };
        chkEcheance = GunaTheme.MakeCheckBox("Échéance");
        chkEcheance.Left = 0; chkEcheance.Top = 2;
        dtpEcheance = GunaTheme.MakeDatePicker(width: 158);
        dtpEcheance.Left = 0; dtpEcheance.Top = 20;
        dtpEcheance.Enabled = false;
        chkEcheance.CheckedChanged += (_, _) => dtpEcheance.Enabled = chkEcheance.Checked;
        p.Controls.Add(chkEcheance);
        p.Controls.Add(dtpEcheance);
        return p;
    }

    // ── Carte lignes ──────────────────────────────────────
    private Guna.UI2.WinForms.Guna2Panel BuildCarteLignes()
    {
        Guna.UI2.WinForms.Guna2Panel card = GunaTheme.MakeCard();
        card.Dock = DockStyle.Fill;
        card.Padding = new Padding(0);

        Label lbl = SectionTitle("Lignes de facturation");
        lbl.Left = 20; lbl.Top = 16;
        card.Controls.Add(lbl);

        // The 46-pixel top padding leaves room for the section title, which sits outside the grid
        // area.
        Panel dgvPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20, 46, 20, 10),
            BackColor = GunaTheme.Card
        };
        card.Controls.Add(dgvPanel);
        // Keeps the title above the Fill panel, which would otherwise cover it.
        lbl.BringToFront();

        dgvLignes = new DataGridView { Dock = DockStyle.Fill };
        GunaTheme.StyleDgv(dgvLignes);

        // Désactiver l'ajout automatique par l'utilisateur (on gère manuellement)
        dgvLignes.AllowUserToAddRows = false;
        dgvLignes.AllowUserToDeleteRows = true;
        dgvLignes.MultiSelect = true;
        // Cells enter edit mode as soon as they get focus, so typing starts without a
        // double-click.
        dgvLignes.EditMode = DataGridViewEditMode.EditOnEnter;

        // Column names are used as keys all through the form. LoadFacture also adds rows by
        // position in this column order: designation, unit, quantity, price, discount, VAT, total.
        // Reordering the columns would break it.
        dgvLignes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Designation", HeaderText = "Désignation", FillWeight = 33 });
        dgvLignes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unite", HeaderText = "Unité", FillWeight = 7, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        dgvLignes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Quantite", HeaderText = "Qté", FillWeight = 7, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvLignes.Columns.Add(new DataGridViewTextBoxColumn { Name = "PrixHT", HeaderText = "P.U. HT (DA)", FillWeight = 13, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvLignes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Remise", HeaderText = "Remise %", FillWeight = 7, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });

        // TVA depuis la base de données
        DataGridViewComboBoxColumn colTVA = new DataGridViewComboBoxColumn { Name = "TVA", HeaderText = "TVA %", FillWeight = 8, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } };
        foreach (Taxe t in _taxes)
            colTVA.Items.Add(FormatTaxeLabel(t));
        dgvLignes.Columns.Add(colTVA);

        // Computed and never typed: DgvCellChanged, the article picker and the designation
        // autofill write it.
        dgvLignes.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "TotalHT", HeaderText = "Total HT (DA)", FillWeight = 13, ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = GunaTheme.F9B, ForeColor = GunaTheme.Primary, BackColor = Color.FromArgb(249, 250, 251) }
        });
        dgvLignes.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "Supprimer", HeaderText = "", Text = "🗑", UseColumnTextForButtonValue = true, FillWeight = 4,
            ReadOnly = false,
            DefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(254, 242, 242), ForeColor = Color.FromArgb(220, 38, 38), Alignment = DataGridViewContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10f) }
        });

        // Any cell change marks the document as modified and recomputes the row total and the
        // overall totals.
        dgvLignes.CellValueChanged += DgvCellChanged;
        dgvLignes.RowsAdded += (_, _) => Recalc();
        dgvLignes.RowsRemoved += (_, _) => Recalc();
        dgvLignes.EditingControlShowing += DgvEditingShowing;

        // Sauvegarde automatique : à la fin de l'édition d'une cellule
        // ou quand on quitte la grille.
        dgvLignes.CellEndEdit += (_, _) => SauvegarderSiPossible();
        dgvLignes.Leave += (_, _) => SauvegarderSiPossible();
        // MouseLeave fires each time the pointer leaves the grid, so save attempts are frequent;
        // the guards in SauvegarderSiPossible make most of them return without saving. Mono also
        // reports the editing box opening under the pointer as a leave: that one is ignored, so
        // the edit under way is not ended after its first keystroke.
        dgvLignes.MouseLeave += (_, _) =>
        {
            if (!dgvLignes.ClientRectangle.Contains(dgvLignes.PointToClient(Cursor.Position))) SauvegarderSiPossible();
        };

        // ── Clic cellule : bouton Supprimer OU saisie directe ──
        dgvLignes.CellClick += (_, e) =>
        {
            // Header clicks come with a negative row or column index and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            // Clic sur la colonne bouton 🗑 → supprimer la ligne
            if (dgvLignes.Columns[e.ColumnIndex].Name == "Supprimer")
            {
                // With user row adding turned off, no row is a new-row placeholder, so this test
                // always passes.
                if (!dgvLignes.Rows[e.RowIndex].IsNewRow)
                {
                    dgvLignes.Rows.RemoveAt(e.RowIndex);
                    Recalc();
                }
                return;
            }

            // Clic sur les autres colonnes → sélection unique + édition directe
            dgvLignes.CurrentCell = dgvLignes.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (!dgvLignes.IsCurrentCellInEditMode)
                dgvLignes.BeginEdit(true);
        };

        // Quand on entre en édition → tout sélectionner dans la cellule
        dgvLignes.CellEnter += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            // Deferred with BeginInvoke so that SelectAll runs after the editing control has been
            // shown and filled; called directly, it would run too early.
            dgvLignes.BeginInvoke(new Action(() =>
            {
                if (dgvLignes.EditingControl is TextBox etb)
                    etb.SelectAll();
            }));
        };

        // Touche Suppr → supprimer les lignes sélectionnées
        dgvLignes.KeyDown += (_, e) =>
        {
            // Only whole-row selections count; a single cell being edited does not trigger
            // deletion. The user must confirm before the rows are removed.
            if (e.KeyCode == Keys.Delete && dgvLignes.SelectedRows.Count > 0)
            {
                List<DataGridViewRow> toRemove = dgvLignes.SelectedRows.Cast<DataGridViewRow>()
                    .Where(r => !r.IsNewRow).ToList();
                if (toRemove.Count == 0) return;
                if (MessageBox.Show($"Supprimer {toRemove.Count} ligne(s) ?", "Confirmation",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    foreach (DataGridViewRow row in toRemove)
                        dgvLignes.Rows.Remove(row);
                    Recalc();
                }
                // Marks the key as handled so the grid does not apply its own handling of Delete
                // as well.
                e.Handled = true;
            }
        };

        // Menu contextuel clic droit
        ContextMenuStrip ctxMenu = new ContextMenuStrip();
        ToolStripMenuItem miDelRow = new ToolStripMenuItem("🗑  Supprimer la ligne");
        ToolStripMenuItem miChooseArt = new ToolStripMenuItem("📦  Choisir un article...");
        // Unlike the Delete key, the context menu removes the selected rows without asking.
        miDelRow.Click += (_, _) =>
        {
            List<DataGridViewRow> selected = dgvLignes.SelectedRows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow).ToList();
            foreach (DataGridViewRow r in selected) dgvLignes.Rows.Remove(r);
            Recalc();
        };
        miChooseArt.Click += (_, _) => OuvrirSelecteurArticle();
        ctxMenu.Items.Add(miChooseArt);
        ctxMenu.Items.Add(new ToolStripSeparator());
        ctxMenu.Items.Add(miDelRow);
        dgvLignes.ContextMenuStrip = ctxMenu;

        // Barre bas de la grille : boutons visibles pour ajouter / choisir
        Panel barBas = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 42,
            BackColor = Color.FromArgb(249, 250, 251)
        };
        barBas.Paint += (_, e) =>
            { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, 0, barBas.Width, 0); };

        // Kept in a field so AppliquerVerrouillage can hide it. A new row
        // gets the default tax label, quantity "1", discount "0" and unit "U", stored as strings
        // that ParseDec parses later.
        btnAjoutLigne = GunaTheme.MakeButton("+ Créer une ligne", GunaTheme.Primary, Color.White, 160, 34, 8);
        btnAjoutLigne.Dock = DockStyle.Left;
        btnAjoutLigne.Click += (_, _) =>
        {
            int rowIdx = dgvLignes.Rows.Add();
            // Définir la TVA par défaut
            dgvLignes.Rows[rowIdx].Cells["TVA"].Value = TaxeDefautLabel();
            dgvLignes.Rows[rowIdx].Cells["Quantite"].Value = "1";
            dgvLignes.Rows[rowIdx].Cells["Remise"].Value = "0";
            dgvLignes.Rows[rowIdx].Cells["Unite"].Value = "U";
            dgvLignes.ClearSelection();
            dgvLignes.Rows[rowIdx].Selected = true;
            dgvLignes.CurrentCell = dgvLignes.Rows[rowIdx].Cells["Designation"];
            dgvLignes.BeginEdit(true);
        };

        // Kept in a field so the lock can hide it.
        btnChoisirArticle = GunaTheme.MakeOutlineButton("📦 Choisir article", GunaTheme.Primary, GunaTheme.Primary, 160, 34, 8);
        btnChoisirArticle.Dock = DockStyle.Left;
        btnChoisirArticle.Click += (_, _) =>
        {
            // OuvrirSelecteurArticle does nothing without a current row, so an empty grid first
            // gets a row with the same defaults as the create-line button.
            if (dgvLignes.Rows.Count == 0 || dgvLignes.CurrentRow == null)
            {
                int rowIdx = dgvLignes.Rows.Add();
                dgvLignes.Rows[rowIdx].Cells["TVA"].Value = TaxeDefautLabel();
                dgvLignes.Rows[rowIdx].Cells["Quantite"].Value = "1";
                dgvLignes.Rows[rowIdx].Cells["Remise"].Value = "0";
                dgvLignes.Rows[rowIdx].Cells["Unite"].Value = "U";
                dgvLignes.CurrentCell = dgvLignes.Rows[rowIdx].Cells["Designation"];
            }
            OuvrirSelecteurArticle();
        };

        barBas.Controls.Add(btnChoisirArticle);
        barBas.Controls.Add(btnAjoutLigne);

        dgvPanel.Controls.Add(barBas);
        dgvPanel.Controls.Add(dgvLignes);
        return card;
    }

    // ── Carte totaux ──────────────────────────────────────
    private Guna.UI2.WinForms.Guna2Panel BuildCarteTotaux()
    {
        Guna.UI2.WinForms.Guna2Panel card = GunaTheme.MakeCard();
        card.Dock = DockStyle.Fill;
        card.Padding = new Padding(0);

        Label lblObs = FieldLabel("Observations");
        lblObs.Left = 20; lblObs.Top = 16;

        txtObservations = new Guna.UI2.WinForms.Guna2TextBox
        {
            Left = 20, Top = 36, Width = 420, Height = 94,
            Multiline = true, ScrollBars = ScrollBars.Vertical,
            FillColor = GunaTheme.InputBg,
            BorderColor = GunaTheme.Border, BorderThickness = 1, BorderRadius = 6,
            Font = GunaTheme.F9
        };

        card.Controls.Add(lblObs);
        card.Controls.Add(txtObservations);

        // The totals frame has a fixed width of 385 pixels; its height is set from the rows once
        // they are built.
        Panel totFrame = new Panel { Top = 16, Width = 385, Height = 10, BackColor = Color.Transparent };
        card.Controls.Add(totFrame);
        _totFrame = totFrame;

        // Running top offset shared by the AddRow local function.
        int ty = 0;

        // Le libellé Timbre et la ligne séparatrice du Total TTC sont mémorisés
        // pour être masqué / déplacée quand le règlement n'est pas en espèces.
        Dictionary<string, Panel> sepParLibelle = new Dictionary<string, Panel>();
        Dictionary<string, Label> captionParLibelle = new Dictionary<string, Label>();

        // A "grand" row is preceded by a 1-pixel separator and a 5-pixel gap and is 30 pixels high
        // instead of 22. Each row moves ty down by its height plus 5. Trace: HT at 0, TVA at 27,
        // stamp at 54, separator at 81, TOTAL TTC at 86, frame height 121.
        void AddRow(string lbl, out Label val, bool grand)
        {
            int h = grand ? 30 : 22;
            if (grand)
            {
                Panel sep = new Panel { Left = 0, Top = ty, Width = 385, Height = 1, BackColor = GunaTheme.Border };
                totFrame.Controls.Add(sep);
                ty += 5;
                sepParLibelle[lbl] = sep;
            }
            Label rowLbl = new Label
            {
                Text = lbl, Left = 0, Top = ty, Width = 200, Height = h,
                ForeColor = grand ? GunaTheme.Text : GunaTheme.Sub,
                Font = grand ? GunaTheme.F10B : GunaTheme.F9,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            val = new Label
            {
                Text = "0,00 DA", Left = 205, Top = ty, Width = 180, Height = h,
                ForeColor = grand ? GunaTheme.Primary : GunaTheme.Text,
                Font = grand ? new Font("Segoe UI", 13f, FontStyle.Bold) : GunaTheme.F9,
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent
            };
            totFrame.Controls.Add(rowLbl);
            totFrame.Controls.Add(val);
            captionParLibelle[lbl] = rowLbl;
            ty += h + 5;
        }

        AddRow("Total HT", out lblTotalHT, false);
        AddRow("Total TVA", out lblTotalTVA, false);
        AddRow("Timbre fiscal (1%)", out lblTimbre, false);
        AddRow("TOTAL TTC", out lblTotalTTC, true);

        // Looked up by caption text, so these strings must match the ones passed to AddRow
        // exactly.
        _sepAvantTotalTTC = sepParLibelle["TOTAL TTC"];
        _lblTimbreCaption = captionParLibelle["Timbre fiscal (1%)"];
        _lblTotalTTCCaption = captionParLibelle["TOTAL TTC"];

        // Gives 121 pixels with all four rows, as traced above. Recalc later removes 27 pixels
        // when the stamp row is hidden.
        totFrame.Height = ty;

        void CentrerBloc(object? s, EventArgs e)
            => CentrerTotFrame(card);
        // Keeps the totals block aligned to the right edge when the card is resized.
        card.Resize += CentrerBloc;
        CentrerTotFrame(card);

        // 16 + 121 gives 137, which is larger than the 130-pixel observations area, so the minimum
        // height becomes 153.
        int neededH = 16 + ty;
        int hauteurObservations = 130;
        card.MinimumSize = new Size(0, Math.Max(hauteurObservations, neededH) + 16);
        return card;
    }

    // ══════════════════════ DASHBOARD ═══════════════════════
    private Panel BuildDashboard()
    {
        // Starts hidden; ShowDashboard makes it visible.
        Panel pnl = new Panel { Dock = DockStyle.Fill, BackColor = GunaTheme.Bg, Visible = false };

        Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = GunaTheme.Bg };

        // Titre
        scroll.Controls.Add(new Label
        {
            BackColor = Color.Transparent,
            Text = "🏠 Tableau de bord",
            Font = GunaTheme.F13B, ForeColor = GunaTheme.Text,
            Left = 24, Top = 20, AutoSize = true
        });
        scroll.Controls.Add(new Label
        {
            BackColor = Color.Transparent,
            Text = "Vue d'ensemble de votre activité",
            Font = GunaTheme.F9, ForeColor = GunaTheme.Sub,
            Left = 24, Top = 50, AutoSize = true
        });

        // 6 cartes KPI — le conteneur épouse la largeur disponible ; ses enfants
        // se répartissent ensuite l'espace (recalcul au redimensionnement).
        Panel cartes = new Panel { Left = 24, Top = 86, Width = 760, Height = 92, BackColor = GunaTheme.Bg };
        lblDashCaMois = DashCarteKPI(cartes, 0, "CA du mois", "0,00 DA", GunaTheme.Success);
        lblDashCaAnnee = DashCarteKPI(cartes, 1, "CA de l'année", "0,00 DA", GunaTheme.Primary);
        lblDashImpaye = DashCarteKPI(cartes, 2, "Impayés", "0,00 DA", GunaTheme.Danger);
        lblDashNbFactMois = DashCarteKPI(cartes, 3, "Factures (mois)", "0", GunaTheme.Text);
        lblDashClients = DashCarteKPI(cartes, 4, "Clients", "0", GunaTheme.Text);
        lblDashDevis = DashCarteKPI(cartes, 5, "Devis en attente", "0", GunaTheme.Warning);

        // The parent of the value label is its card, so clicking the card area opens the
        // receivables dialog.
        if (lblDashImpaye.Parent != null)
        {
            lblDashImpaye.Parent.Cursor = Cursors.Hand;
            lblDashImpaye.Parent.Click += (_, _) =>
                new FormCreances(_db, _entreprise).ShowDialog(this);
        }

        cartes.Resize += (_, _) => RepartirCartesKpi(cartes);
        scroll.Controls.Add(cartes);

        // Encaissements
        Guna.UI2.WinForms.Guna2Panel carteEncaissements = GunaTheme.MakeCard();
        carteEncaissements.Left = 24; carteEncaissements.Top = 192;
        carteEncaissements.Width = 760; carteEncaissements.Height = 190;
        carteEncaissements.Controls.Add(new Label
        {
            BackColor = Color.Transparent,
            Text = "💵 Encaissements",
            Font = GunaTheme.F10B, ForeColor = GunaTheme.Text,
            Left = 16, Top = 12, AutoSize = true
        });

        // Bloc Espèces (toutes périodes confondues, hors comptes bancaires)
        Guna.UI2.WinForms.Guna2Panel blocEspeces = GunaTheme.MakeCard(10, 2);
        blocEspeces.Left = 16; blocEspeces.Top = 44;
        blocEspeces.Width = 220; blocEspeces.Height = 130;
        blocEspeces.Controls.Add(new Label
        {
            BackColor = Color.Transparent,
            Text = "Total Espèces",
            ForeColor = GunaTheme.Sub,
            Font = GunaTheme.F8,
            Left = 12, Top = 10, AutoSize = true
        });
        lblDashEspeces = new Label
        {
            BackColor = Color.Transparent,
            Text = "0,00 DA",
            ForeColor = GunaTheme.Success,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            Left = 12, Top = 34, AutoSize = true
        };
        blocEspeces.Controls.Add(lblDashEspeces);
        blocEspeces.Controls.Add(new Label
        {
            BackColor = Color.Transparent,
            Text = "Toutes périodes confondues",
            ForeColor = GunaTheme.Sub,
            Font = GunaTheme.F8,
            Left = 12, Top = 66, AutoSize = true,
            MaximumSize = new Size(196, 0)
        });
        carteEncaissements.Controls.Add(blocEspeces);

        // Bloc par banque
        carteEncaissements.Controls.Add(new Label
        {
            BackColor = Color.Transparent,
            Text = "Par banque",
            ForeColor = GunaTheme.Sub,
            Font = GunaTheme.F8,
            Left = 254, Top = 44, AutoSize = true
        });
        // Anchored on the right, so it stretches when reflowDash widens its card.
        dgvDashBanques = new DataGridView
        {
            Left = 254, Top = 66, Width = 490, Height = 110,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        GunaTheme.StyleDgv(dgvDashBanques);
        dgvDashBanques.ReadOnly = true;
        dgvDashBanques.ColumnHeadersVisible = false;
        dgvDashBanques.Columns.Add(new DataGridViewTextBoxColumn { Name = "Banque", FillWeight = 70 });
        dgvDashBanques.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Montant", FillWeight = 30,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = GunaTheme.F9B, ForeColor = GunaTheme.Success }
        });
        carteEncaissements.Controls.Add(dgvDashBanques);
        scroll.Controls.Add(carteEncaissements);

        // Dernières factures
        Guna.UI2.WinForms.Guna2Panel carteRecentes = GunaTheme.MakeCard();
        carteRecentes.Left = 24; carteRecentes.Top = 398;
        carteRecentes.Width = 760; carteRecentes.Height = 420;
        carteRecentes.Controls.Add(new Label
        {
            BackColor = Color.Transparent,
            Text = "Dernières factures",
            Font = GunaTheme.F10B, ForeColor = GunaTheme.Text,
            Left = 16, Top = 12, AutoSize = true
        });
        dgvDashRecentes = new DataGridView
        {
            Left = 12, Top = 44, Width = 736, Height = 364,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
        };
        GunaTheme.StyleDgv(dgvDashRecentes);
        dgvDashRecentes.ReadOnly = true;
        // Hidden column holding the invoice Id that OuvrirFactureDepuisDashboard reads.
        dgvDashRecentes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        dgvDashRecentes.Columns.Add("Numero", "N° Facture");
        dgvDashRecentes.Columns.Add("Client", "Client");
        dgvDashRecentes.Columns.Add("Date", "Date");
        dgvDashRecentes.Columns.Add("Montant", "Montant TTC");
        dgvDashRecentes.Columns.Add("Statut", "Statut");
        dgvDashRecentes.DoubleClick += (_, _) => OuvrirFactureDepuisDashboard();
        carteRecentes.Controls.Add(dgvDashRecentes);
        scroll.Controls.Add(carteRecentes);

        pnl.Controls.Add(scroll);

        // Reflow on resize
        Action<object?, EventArgs> reflowDash = (_, _) =>
        {
            int w = Math.Max(760, pnl.ClientSize.Width - 48);
            cartes.Width = w;
            carteEncaissements.Width = w;
            carteRecentes.Width = w;
            RepartirCartesKpi(cartes);
        };
        pnl.Resize += (_, _) => reflowDash(null, EventArgs.Empty);
        reflowDash(null, EventArgs.Empty);

        return pnl;
    }

    /// <summary>
    /// Répartit les cartes KPI sur toute la largeur disponible du conteneur,
    /// avec un espacement constant entre chaque carte.
    /// </summary>
    private void RepartirCartesKpi(Panel parent)
    {
        // Card width is the space left after the gaps, split evenly, with a floor of 150. At a
        // width of 1152 with six cards: (1152 − 60) / 6 = 182, placed at 0, 194, 388 and so on. At
        // 760 the floor applies and the row becomes 960 pixels wide.
        const int gap = 12;
        int n = parent.Controls.Count;
        if (n == 0) return;
        int cardW = Math.Max(150, (parent.Width - gap * (n - 1)) / n);
        int x = 0;
        foreach (Control c in parent.Controls)
        {
            c.Left = x;
            c.Width = cardW;
            x += cardW + gap;
        }
    }

    /// <summary>
    /// The initial position uses index × 192; the returned value label is the one RefreshDashboard
    /// writes to.
    /// </summary>
    private Label DashCarteKPI(Panel parent, int index, string titre, string valeur, Color couleur)
    {
        const int cardW = 180;
        const int spacing = 12;
        Guna.UI2.WinForms.Guna2Panel card = GunaTheme.MakeCard(10, 2);
        card.Left = index * (cardW + spacing);
        card.Top = 0;
        card.Width = cardW; card.Height = 88;
        // Titre : orientation gauche
        card.Controls.Add(new Label
        {
            Text = titre, ForeColor = GunaTheme.Sub, Font = GunaTheme.F8,
            Left = 12, Top = 10, AutoSize = true, BackColor = Color.Transparent
        });
        // Valeur : centrée horizontalement et verticalement
        Label val = new Label
        {
            Text = valeur, ForeColor = couleur,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold),
            Left = 0, Top = 32, Width = cardW, Height = 34,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false,
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        // The value label is anchored left and right, so it stays centred as RepartirCartesKpi
        // changes the card width.
        card.Controls.Add(val);
        parent.Controls.Add(card);
        return val;
    }

    private void RefreshDashboard()
    {
        // All figures come from a single GetStatsDashboard call. Amounts are shown with two
        // decimals and the "DA" suffix.
        DashboardStats s = _db.GetStatsDashboard();
        lblDashCaMois.Text = s.CaMois.ToString("N2") + " DA";
        lblDashCaAnnee.Text = s.CaAnnee.ToString("N2") + " DA";
        lblDashImpaye.Text = s.MontantImpaye.ToString("N2") + " DA";
        lblDashNbFactMois.Text = s.NbFacturesMois.ToString();
        lblDashClients.Text = s.NbClients.ToString();
        lblDashDevis.Text = s.NbDevisEnAttente.ToString();
        lblDashEspeces.Text = s.TotalEspeces.ToString("N2") + " DA";

        dgvDashBanques.Rows.Clear();
        // With no bank totals, one explanatory row is shown instead of an empty grid.
        if (s.TotalsParBanque.Count == 0)
        {
            dgvDashBanques.Rows.Add("Aucun encaissement bancaire enregistré", "");
        }
        else
        {
            foreach (BanqueTotal b in s.TotalsParBanque)
                dgvDashBanques.Rows.Add(b.Banque, b.Montant.ToString("N2") + " DA");
        }

        dgvDashRecentes.Rows.Clear();
        foreach (Facture f in s.DernieresFactures)
        {
            // Statuses without a label here are shown by their enum name.
            string statut = f.Statut switch
            {
                StatutFacture.Brouillon => "Brouillon",
                StatutFacture.Validee => "Validée",
                StatutFacture.Envoyee => "Envoyée",
                StatutFacture.Payee => "Payée",
                StatutFacture.Annulee => "Annulée",
                _ => f.Statut.ToString()
            };
            dgvDashRecentes.Rows.Add(f.Id, f.Numero, f.Client?.RaisonSociale ?? "", f.Date.ToString("dd/MM/yyyy"), f.TotalTTC.ToString("N2") + " DA", statut);
        }
    }

    private void OuvrirFactureDepuisDashboard()
    {
        // A double-click with nothing selected does nothing.
        if (dgvDashRecentes.SelectedRows.Count == 0) return;
        int id = Convert.ToInt32(dgvDashRecentes.SelectedRows[0].Cells["Id"].Value);
        Facture? f = _db.GetFactureById(id);
        if (f == null) return;
        // The selected invoice replaces the current document, then goes through the usual
        // load-and-show path.
        _facture = f;
        LoadFacture();
        ShowSaisie();
    }

    // ══════════════════════ LISTE ═══════════════════════════
    private Panel BuildListe()
    {
        Panel pnl = new Panel { Dock = DockStyle.Fill, BackColor = GunaTheme.Bg, Visible = false };

        // Grille en Dock=Fill — le bouton Ouvrir est dans la barre du haut
        dgvFactures = new DataGridView { Dock = DockStyle.Fill };
        GunaTheme.StyleDgv(dgvFactures);
        dgvFactures.ReadOnly = true;
        dgvFactures.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        dgvFactures.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "N° Facture", FillWeight = 14 });
        dgvFactures.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 10 });
        dgvFactures.Columns.Add(new DataGridViewTextBoxColumn { Name = "Client", HeaderText = "Client", FillWeight = 32 });
        dgvFactures.Columns.Add(new DataGridViewTextBoxColumn { Name = "HT", HeaderText = "Montant HT", FillWeight = 13, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvFactures.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "TTC", HeaderText = "Total TTC", FillWeight = 13,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = GunaTheme.F9B, ForeColor = GunaTheme.Primary }
        });
        dgvFactures.Columns.Add(new DataGridViewTextBoxColumn { Name = "Statut", HeaderText = "Statut", FillWeight = 10, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        // Colours the status text. The mapping uses the display strings written by
        // LoadDgvFactures, so the two must stay in sync; "Envoyée" falls to the default colour.
        dgvFactures.CellFormatting += (_, e) =>
        {
            if (e.ColumnIndex < 0 || dgvFactures.Columns[e.ColumnIndex].Name != "Statut" || e.Value == null) return;
            e.CellStyle!.ForeColor = e.Value.ToString() switch
            {
                "Brouillon" => GunaTheme.Warning,
                "Validée" => GunaTheme.Primary,
                "Payée" => GunaTheme.Success,
                "Annulée" => GunaTheme.Danger,
                _ => GunaTheme.Sub
            };
        };
        dgvFactures.DoubleClick += (_, _) => OuvrirDepuisListe();

        pnl.Controls.Add(dgvFactures);

        Panel bar = new Panel
        {
            Dock = DockStyle.Top, Height = 58,
            BackColor = GunaTheme.Card,
            Padding = new Padding(20, 10, 20, 10)
        };
        bar.Paint += (_, e) =>
            { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1); };

        FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent };

        Label lblSearch = new Label { BackColor = Color.Transparent, Text = "🔍", Width = 26, TextAlign = ContentAlignment.MiddleCenter, Font = GunaTheme.F9 };
        txtSearch = GunaTheme.MakeTextBox(placeholder: "Rechercher...");
        txtSearch.Width = 280;
        // Reloads on every keystroke, combining the search text with the selected status filter.
        txtSearch.TextChanged += (_, _) => LoadDgvFactures(txtSearch.Text);

        Label lblFilter = new Label { BackColor = Color.Transparent, Text = "  Statut : ", Width = 60, TextAlign = ContentAlignment.MiddleCenter, Font = GunaTheme.F9 };
        cboStatut = GunaTheme.MakeComboBox(width: 150);
        // LoadDgvFactures maps these exact texts to StatutFacture values; "Tous statuts" maps to
        // no filter.
        cboStatut.Items.AddRange(new object[] { "Tous statuts", "Brouillon", "Validée", "Envoyée", "Payée", "Annulée" });
        cboStatut.SelectedIndex = 0;
        cboStatut.SelectedIndexChanged += (_, _) => LoadDgvFactures(txtSearch.Text);

        Guna.UI2.WinForms.Guna2Button btnOpenList = GunaTheme.MakeButton("✏  Ouvrir", GunaTheme.Primary, Color.White, 110, 36, 10);
        btnOpenList.Click += (_, _) => OuvrirDepuisListe();

        flow.Controls.Add(lblSearch);
        flow.Controls.Add(txtSearch);
        flow.Controls.Add(lblFilter);
        flow.Controls.Add(cboStatut);
        flow.Controls.Add(new Label { BackColor = Color.Transparent, Width = 10 });
        flow.Controls.Add(btnOpenList);

        bar.Controls.Add(flow);
        pnl.Controls.Add(bar);

        // Titre
        Panel titleBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = GunaTheme.Bg, Padding = new Padding(20, 14, 0, 0) };
        titleBar.Controls.Add(new Label { BackColor = Color.Transparent, Text = "Toutes les factures", Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = GunaTheme.Text, AutoSize = true });
        pnl.Controls.Add(titleBar);

        return pnl;
    }

    // ══════════════════════ LISTE DEVIS ═════════════════════
    private Panel BuildListeDevis()
    {
        Panel pnl = new Panel { Dock = DockStyle.Fill, BackColor = GunaTheme.Bg, Visible = false };

        dgvDevis = new DataGridView { Dock = DockStyle.Fill };
        GunaTheme.StyleDgv(dgvDevis);
        dgvDevis.ReadOnly = true;
        dgvDevis.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        dgvDevis.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "N° Devis", FillWeight = 14 });
        dgvDevis.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "Date", FillWeight = 10 });
        dgvDevis.Columns.Add(new DataGridViewTextBoxColumn { Name = "Client", HeaderText = "Client", FillWeight = 28 });
        dgvDevis.Columns.Add(new DataGridViewTextBoxColumn { Name = "HT", HeaderText = "Montant HT", FillWeight = 12, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvDevis.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "TTC", HeaderText = "Total TTC", FillWeight = 12,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = GunaTheme.F9B, ForeColor = GunaTheme.Primary }
        });
        dgvDevis.Columns.Add(new DataGridViewTextBoxColumn { Name = "Statut", HeaderText = "Statut", FillWeight = 10, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        dgvDevis.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "FactureLiee", HeaderText = "Facture liée", FillWeight = 14,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, ForeColor = GunaTheme.Success }
        });
        // Quote statuses use their own labels, "Converti" and "Annulé", matching those written by
        // LoadDgvDevis.
        dgvDevis.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || dgvDevis.Columns[e.ColumnIndex].Name != "Statut" || e.Value == null) return;
            e.CellStyle!.ForeColor = e.Value.ToString() switch
            {
                "Brouillon" => GunaTheme.Warning,
                "Converti" => GunaTheme.Success,
                "Annulé" => GunaTheme.Danger,
                _ => GunaTheme.Sub
            };
        };
        dgvDevis.DoubleClick += (_, _) => OuvrirDevis();
        pnl.Controls.Add(dgvDevis);

        // Barre haut
        Panel bar = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = GunaTheme.Card, Padding = new Padding(16, 10, 16, 10) };
        bar.Paint += (_, e) =>
            { using var pen = new Pen(GunaTheme.Border); e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1); };

        FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, WrapContents = false };

        Guna.UI2.WinForms.Guna2Button btnNvDevis = GunaTheme.MakeButton("+ Nouveau devis", GunaTheme.Primary, Color.White, 150, 36, 10);
        // Starts a blank quote and shows it in the entry panel.
        btnNvDevis.Click += (_, _) => { ActionNouveauDevis(); ShowSaisie(); };

        Guna.UI2.WinForms.Guna2Button btnOuvrirDevis = GunaTheme.MakeOutlineButton("✏ Ouvrir", GunaTheme.Primary, GunaTheme.Primary, 100, 36, 10);
        btnOuvrirDevis.Margin = new Padding(6, 0, 0, 0);
        btnOuvrirDevis.Click += (_, _) => OuvrirDevis();

        Guna.UI2.WinForms.Guna2Button btnConvertir = GunaTheme.MakeButton("📄 Créer facture", GunaTheme.Success, Color.White, 155, 36, 10);
        btnConvertir.Margin = new Padding(6, 0, 0, 0);
        btnConvertir.Click += (_, _) => ActionConvertirDevis();

        Label lblSearch = new Label { BackColor = Color.Transparent, Text = "  Rechercher :", Width = 90, TextAlign = ContentAlignment.MiddleRight, Margin = new Padding(20, 8, 0, 0) };
        txtSearchDevis = GunaTheme.MakeTextBox(placeholder: "N° devis, client...");
        txtSearchDevis.Width = 220;
        txtSearchDevis.Margin = new Padding(4, 0, 0, 0);
        txtSearchDevis.TextChanged += (_, _) => LoadDgvDevis(txtSearchDevis.Text);

        flow.Controls.Add(btnNvDevis);
        flow.Controls.Add(btnOuvrirDevis);
        flow.Controls.Add(btnConvertir);
        flow.Controls.Add(lblSearch);
        flow.Controls.Add(txtSearchDevis);

        bar.Controls.Add(flow);
        pnl.Controls.Add(bar);

        // Titre
        Panel titleBar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = GunaTheme.Bg, Padding = new Padding(20, 14, 0, 0) };
        titleBar.Controls.Add(new Label { BackColor = Color.Transparent, Text = "Devis", Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = GunaTheme.Text, AutoSize = true });
        pnl.Controls.Add(titleBar);

        return pnl;
    }

    private void LoadDgvDevis(string filtre = "")
    {
        if (dgvDevis == null) return;
        dgvDevis.Rows.Clear();
        List<Facture> devis = _db.ListerDevis(filtre ?? "");
        foreach (Facture f in devis)
        {
            // For a quote, the validated status is shown as "Converti", the label
            // ActionConvertirDevis checks to warn about an earlier conversion.
            string statut = f.Statut switch
            {
                StatutFacture.Brouillon => "Brouillon",
                StatutFacture.Validee => "Converti",
                StatutFacture.Annulee => "Annulé",
                _ => "—"
            };

            // Cherche si ce devis a une facture liée
            string factLiee = "";
            // Finds the linked invoice by scanning all invoices for one whose DevisSourceId equals
            // this quote's Id, which costs one full invoice query per listed quote. Only the first
            // match is shown.
            Facture? facture = _db.ListerFactures().FirstOrDefault(x => x.DevisSourceId == f.Id);
            if (facture != null) factLiee = "→ " + facture.Numero;

            dgvDevis.Rows.Add(
                f.Id, f.Numero,
                f.Date.ToString("dd/MM/yyyy"),
                f.Client?.RaisonSociale ?? "—",
                f.TotalHT.ToString("N2") + " DA",
                f.TotalTTC.ToString("N2") + " DA",
                statut, factLiee
            );
        }
    }

    private void OuvrirDevis()
    {
        if (dgvDevis?.SelectedRows.Count == 0) return;
        // The quote is reloaded from the database by the hidden Id and becomes the current
        // document.
        int id = Convert.ToInt32(dgvDevis!.SelectedRows[0].Cells["Id"].Value);
        _facture = _db.GetFactureById(id)!;
        LoadFacture();
        ShowSaisie();
    }

    private void ActionConvertirDevis()
    {
        if (dgvDevis?.SelectedRows.Count == 0)
        { MessageBox.Show("Sélectionnez un devis à convertir.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        int id = Convert.ToInt32(dgvDevis!.SelectedRows[0].Cells["Id"].Value);
        string statut = dgvDevis.SelectedRows[0].Cells["Statut"].Value?.ToString() ?? "";

        // The check relies on the status label in the grid. A quote already converted can still be
        // converted again into a further invoice once the user agrees.
        if (statut == "Converti")
        {
            string factLiee = dgvDevis.SelectedRows[0].Cells["FactureLiee"].Value?.ToString() ?? "";
            DialogResult r = MessageBox.Show($"Ce devis a déjà été converti en facture {factLiee}.\nVoulez-vous en créer une nouvelle copie ?",
                "Déjà converti", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
        }

        try
        {
            // The database layer creates the invoice and returns it; it then becomes the current
            // document and is shown for editing.
            _facture = _db.ConvertirDevisEnFacture(id);
            LoadFacture();
            ShowSaisie();
            MessageBox.Show($"Facture {_facture.Numero} créée avec succès depuis le devis !\n\nLes deux documents sont maintenant liés.",
                "Conversion réussie", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erreur lors de la conversion :\n{ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void LoadDgvFactures(string filtre = "")
    {
        if (dgvFactures == null) return;
        // Maps the filter combo text to a status; any other text, including "Tous statuts", gives
        // null, meaning no status filter.
        StatutFacture? statutFiltre = cboStatut?.Text switch
        {
            "Brouillon" => StatutFacture.Brouillon,
            "Validée" => StatutFacture.Validee,
            "Envoyée" => StatutFacture.Envoyee,
            "Payée" => StatutFacture.Payee,
            "Annulée" => StatutFacture.Annulee,
            _ => null
        };
        dgvFactures.Rows.Clear();
        foreach (Facture f in _db.ListerFactures(filtre ?? "", null, statutFiltre))
        {
            string statut = f.Statut switch
            {
                StatutFacture.Brouillon => "Brouillon",
                StatutFacture.Validee => "Validée",
                StatutFacture.Envoyee => "Envoyée",
                StatutFacture.Payee => "Payée",
                StatutFacture.Annulee => "Annulée",
                _ => "—"
            };
            dgvFactures.Rows.Add(f.Id, f.Numero, f.Date.ToString("dd/MM/yyyy"), f.Client?.RaisonSociale ?? "—",
                f.TotalHT.ToString("N2") + " DA", f.TotalTTC.ToString("N2") + " DA", statut);
        }
    }

    private void OuvrirDepuisListe()
    {
        if (dgvFactures?.SelectedRows.Count == 0) return;
        // Opens the selected row by its hidden Id, like the dashboard and quote lists do.
        int id = Convert.ToInt32(dgvFactures!.SelectedRows[0].Cells["Id"].Value);
        _facture = _db.GetFactureById(id)!;
        LoadFacture();
        ShowSaisie();
    }

    // ══════════════════════ HELPERS UI ══════════════════════
    private Label SectionTitle(string text)
        => new Label
        {
            BackColor = Color.Transparent,
            Text = text, Font = GunaTheme.F9B, ForeColor = GunaTheme.Text,
            Left = 0, Top = 2, Width = 600, Height = 28, AutoSize = false
        };

    private Label FieldLabel(string text)
        => new Label { BackColor = Color.Transparent, Text = text, ForeColor = GunaTheme.Sub, Font = GunaTheme.F8, Top = 2, Width = 300, Height = 16 };

    /// <summary>
    /// Wraps a control with a caption above it: the caption sits at the top and the control at 20
    /// pixels down, in a panel 18 pixels wider than the control.
    /// </summary>
    private Panel FieldWrap(string lbl, Control ctrl)
    {
        int w = ctrl.Width + 18;
        Panel p = new Panel { Width = w, Height = 58, BackColor = Color.Transparent };
        Label l = FieldLabel(lbl);
        l.Left = 0;
        ctrl.Left = 0; ctrl.Top = 20;
        p.Controls.Add(l);
        p.Controls.Add(ctrl);
        return p;
    }

    private Button ABtn(string text, Color bg, Color fg)
        => new Button { Text = text, Width = 120, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = bg, ForeColor = fg, Font = GunaTheme.F9B, Cursor = Cursors.Hand, FlatAppearance = { BorderSize = 0 } };

    // ══════════════════════ LOGIQUE ═════════════════════════
    private Facture NouvelleFacture(TypeFacture t = TypeFacture.Facture)
        => new Facture
        {
            Type = t, Date = DateTime.Today,
            Numero = _db.GenererNumeroFacture(t),
            Statut = StatutFacture.Brouillon
        };

    /// <summary>
    /// Asks to save only when the grid has been edited. A new invoice, always of type Facture, then
    /// replaces the current document.
    /// </summary>
    private void ActionNouvelle()
    {
        if (_modifie && MessageBox.Show("Sauvegarder avant ?", "Attention", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            ActionSauvegarder();
        _facture = NouvelleFacture();
        LoadFacture();
    }

    private void ActionNouveauDevis()
    {
        // No unsaved-changes prompt here, unlike ActionNouvelle.
        _facture = NouvelleFacture(TypeFacture.Devis);
        LoadFacture();
    }

    private void ActionSauvegarder()
    {
        // Steps in order: check the form, copy the controls into _facture, persist, clear the
        // modified flag, refresh the badge. ActionValider and ActionPdf then read _facture.Id to
        // tell whether a save has ever happened.
        if (!Valider()) return;
        LireVersFacture();
        _db.SauvegarderFacture(_facture);
        _modifie = false;
        RefreshStatut();
    }

    /// <summary>
    /// Sauvegarde silencieuse : enregistre la facture si elle a été modifiée
    /// et qu'elle est encore saisissable (pas validée/payée).
    /// Déclenchée automatiquement à la sortie d'une cellule ou de la grille.
    /// </summary>
    private void SauvegarderSiPossible()
    {
        // Forcer la validation de la cellule éditée avant d'enregistrer
        if (dgvLignes.IsCurrentCellInEditMode) dgvLignes.EndEdit();

        // Runs silently: each unmet condition returns without a message, unlike Valider, which
        // warns the user.
        if (!_modifie) return;
        if (cboClient.SelectedItem == null) return;
        if (!dgvLignes.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && !string.IsNullOrWhiteSpace(r.Cells["Designation"].Value?.ToString()))) return;
        // A locked document is never saved automatically.
        if (_facture.Statut == StatutFacture.Validee || _facture.Statut == StatutFacture.Payee) return;

        LireVersFacture();
        _db.SauvegarderFacture(_facture);
        _modifie = false;
        RefreshStatut();
    }

    private void ActionValider()
    {
        // Validating always saves first. An Id still at 0 means the save did not happen, and
        // nothing is validated.
        ActionSauvegarder();
        if (_facture.Id == 0) return;
        // The status is changed in memory and in the database, so the badge and the lock reflect
        // it without reloading.
        _facture.Statut = StatutFacture.Validee;
        _db.ModifierStatutFacture(_facture.Id, StatutFacture.Validee);
        RefreshStatut();
        AppliquerVerrouillage();
        MessageBox.Show("Facture validée.", "Validée", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ActionModifier()
    {
        // The amount already paid is fetched only for a saved document, to warn that changing the
        // total may no longer match the recorded payments.
        decimal regle = _facture.Id > 0 ? _db.GetTotalRegle(_facture.Id) : decimal.Zero;
        string avertissement = regle > decimal.Zero
            ? $"Attention : {regle:N2} DA ont déjà été réglés sur cette facture.\n" +
              "Modifier son montant total pourra créer un écart avec les règlements déjà enregistrés.\n\n"
            : "";
        DialogResult r = MessageBox.Show(
            avertissement +
            "Repasser cette facture en modification ?\n" +
            "Son statut redeviendra \"Brouillon\" jusqu'à une nouvelle validation.",
            "Modifier la facture", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (r != DialogResult.Yes) return;

        // Back to draft; the database is updated only when the document has been saved.
        _facture.Statut = StatutFacture.Brouillon;
        if (_facture.Id > 0)
            _db.ModifierStatutFacture(_facture.Id, StatutFacture.Brouillon);
        RefreshStatut();
        AppliquerVerrouillage();
    }

    /// <summary>
    /// Active ou désactive l'édition de la facture en cours, selon son
    /// statut : une facture validée ou payée ne peut plus être modifiée
    /// directement (seul le bouton "Modifier" permet de repasser en mode
    /// édition, après avertissement).
    /// </summary>
    private void AppliquerVerrouillage()
    {
        // Only the Validee and Payee statuses lock editing; every other status leaves the document
        // editable.
        bool verrouille = _facture.Statut == StatutFacture.Validee || _facture.Statut == StatutFacture.Payee;

        dgvLignes.ReadOnly = verrouille;
        btnSave.Enabled = !verrouille;
        btnAjoutLigne.Visible = !verrouille;
        btnChoisirArticle.Visible = !verrouille;
        cboClient.Enabled = !verrouille;
        btnAddCli.Enabled = !verrouille;
        cboType.Enabled = !verrouille;
        cboMode.Enabled = !verrouille;
        dtpDate.Enabled = !verrouille;
        chkEcheance.Enabled = !verrouille;
        // Same rule as the checkbox handler: the date picker stays off while the due-date box is
        // unticked.
        dtpEcheance.Enabled = !verrouille && chkEcheance.Checked;
        txtReference.ReadOnly = verrouille;
        txtObservations.ReadOnly = verrouille;
        cboCompteBancaire.Enabled = !verrouille;
        cboFactureOrigine.Enabled = !verrouille;

        // Le bouton "Valider" devient "Modifier" sur une facture déjà validée
        btnValider.Text = verrouille ? "✏ Modifier" : "✔ Valider";
        btnValider.FillColor = verrouille ? GunaTheme.Warning : GunaTheme.Success;
        // Always enabled, because on a locked document this button is the only way to unlock it.
        btnValider.Enabled = true;
    }

    private void ActionPdf()
    {
        // Exports what is on screen: a document never saved, edited since its last save or still
        // editable (its header may have changed) is saved first. If validation fails, Id stays 0
        // and the export stops.
        bool verrouille = _facture.Statut == StatutFacture.Validee || _facture.Statut == StatutFacture.Payee;
        if (_facture.Id == 0 || _modifie || !verrouille) ActionSauvegarder();
        if (_facture.Id == 0) return;
        try
        {
            // The PDF needs the full account object: the chosen account, or the company default
            // when item 0 was stored as no account.
            _facture.CompteBancaire = _facture.CompteBancaireId.HasValue
                ? _db.GetCompteBancaireById(_facture.CompteBancaireId.Value)
                : _db.GetCompteBancaireParDefaut();

            PdfFactureService pdf = new PdfFactureService(_entreprise);
            byte[] bytes = pdf.GenererPdf(_facture);
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Factures_DZ");
            Directory.CreateDirectory(folder);
            // Written to a Factures_DZ folder in the user's Documents, named after the number with
            // slashes replaced by dashes. A file of the same name is overwritten.
            string path = Path.Combine(folder, _facture.Numero.Replace("/", "-") + ".pdf");
            File.WriteAllBytes(path, bytes);
            // Opens the file with the program the system associates with PDF files.
            OuvertureExterne.Ouvrir(path);
        }
        catch (Exception ex) { MessageBox.Show("Erreur PDF :\n" + ex.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private bool Valider()
    {
        if (cboClient.SelectedItem == null) { MessageBox.Show("Sélectionnez un client.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        // Only real rows count; lines with an empty designation still pass here but are skipped
        // later by LireVersFacture.
        if (dgvLignes.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow) == 0) { MessageBox.Show("Ajoutez au moins une ligne.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        // A credit note must name the invoice it corrects. The message explains that otherwise it
        // is not deducted from what the client owes.
        if (cboType.SelectedIndex == (int)TypeFacture.AvoirClient && cboFactureOrigine.SelectedItem == null)
        { MessageBox.Show("Sélectionnez la facture d'origine que cet avoir corrige : sans cela, il ne sera pas déduit de la créance du client.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        return true;
    }

    private void LireVersFacture()
    {
        _facture.Date = dtpDate.Value;
        _facture.DateEcheance = chkEcheance.Checked ? dtpEcheance.Value : null;
        // Works because the items of cboType follow the order of the TypeFacture values.
        _facture.Type = (TypeFacture)cboType.SelectedIndex;
        _facture.ModeReglement = cboMode.Text;
        _facture.Reference = txtReference.Text;
        _facture.Observations = txtObservations.Text;
        if (cboClient.SelectedItem is ClientItem ci)
            _facture.Client = _db.GetClientById(ci.Id);
        // Item 0 is a string, so the cast gives null and the document stores no account, which
        // later means the company default.
        _facture.CompteBancaireId = (cboCompteBancaire.SelectedItem as CompteBancaire)?.Id;
        // The origin invoice is kept only for credit notes and cleared for every other type.
        _facture.FactureOrigineId = _facture.Type == TypeFacture.AvoirClient
            ? (cboFactureOrigine.SelectedItem as FactureOrigineItem)?.Id
            : null;
        // Lines are rebuilt from the grid each time. Rows with a blank designation are dropped,
        // and Ordre is renumbered from 1 with no gaps.
        _facture.Lignes.Clear();
        int order = 1;
        foreach (DataGridViewRow row in dgvLignes.Rows)
        {
            if (row.IsNewRow) continue;
            if (string.IsNullOrWhiteSpace(row.Cells["Designation"].Value?.ToString())) continue;
            // A row with no tax chosen takes the default tax label; ParseTaxeLabel then turns the
            // label into a rate.
            string tvaLabel = row.Cells["TVA"].Value?.ToString() ?? TaxeDefautLabel();
            _facture.Lignes.Add(new LigneFacture
            {
                Ordre = order++,
                Designation = row.Cells["Designation"].Value?.ToString(),
                Unite = row.Cells["Unite"].Value?.ToString() ?? "U",
                Quantite = ParseDec(row.Cells["Quantite"].Value),
                PrixUnitaireHT = ParseDec(row.Cells["PrixHT"].Value),
                RemisePct = ParseDec(row.Cells["Remise"].Value),
                TauxTVA = ParseTaxeLabel(tvaLabel)
            });
        }
    }

    private void LoadFacture()
    {
        txtNumero.Text = _facture.Numero;
        lblDocNum.Text = _facture.Numero;
        dtpDate.Value = _facture.Date;
        // Changing the index runs the cboType handler, which refreshes the origin selector; the
        // document keeps its number, since the index matches its own type.
        cboType.SelectedIndex = (int)_facture.Type;
        txtReference.Text = _facture.Reference ?? "";
        txtObservations.Text = _facture.Observations ?? "";
        cboMode.Text = _facture.ModeReglement ?? "Virement bancaire";
        chkEcheance.Checked = _facture.DateEcheance.HasValue;
        if (_facture.DateEcheance.HasValue) dtpEcheance.Value = _facture.DateEcheance.Value;
        if (_facture.Client != null)
        {
            for (int i = 0; i < cboClient.Items.Count; i++)
            {
                if (cboClient.Items[i] is ClientItem ci && ci.Id == _facture.Client.Id) { cboClient.SelectedIndex = i; break; }
                cboClient.SelectedIndex = -1;
            }
        }
        // Compte bancaire : index 0 = "compte par défaut", les comptes suivent
        cboCompteBancaire.SelectedIndex = 0;
        if (_facture.CompteBancaireId.HasValue)
        {
            for (int i = 1; i < cboCompteBancaire.Items.Count; i++)
            {
                if (cboCompteBancaire.Items[i] is CompteBancaire cb && cb.Id == _facture.CompteBancaireId.Value)
                { cboCompteBancaire.SelectedIndex = i; break; }
            }
        }
        // Must run after the client is selected and before the origin invoice is looked up,
        // because the list of eligible invoices depends on that client.
        ActualiserVisibiliteFactureOrigine();
        if (_facture.FactureOrigineId.HasValue)
        {
            for (int i = 0; i < cboFactureOrigine.Items.Count; i++)
            {
                if (cboFactureOrigine.Items[i] is FactureOrigineItem fi && fi.Id == _facture.FactureOrigineId.Value)
                { cboFactureOrigine.SelectedIndex = i; break; }
            }
        }
        // An edit still open in the grid is dropped first: ending it while the rows are cleared
        // would auto-save the previous document's lines into the one being loaded.
        dgvLignes.CancelEdit();
        dgvLignes.Rows.Clear();
        foreach (LigneFacture l in _facture.Lignes)
        {
            string tvaLabel = TaxeLabelFromTaux(l.TauxTVA);
            // Values follow the grid column order, and the rate is turned back into one of the
            // combo labels.
            dgvLignes.Rows.Add(l.Designation, l.Unite, l.Quantite, l.PrixUnitaireHT, l.RemisePct, tvaLabel, l.MontantNetHT.ToString("N2"));
        }
        // The first row added can start an edit (EditOnEnter) before its values are set; the
        // editing box is refilled from the cell so that ending the edit does not blank it.
        dgvLignes.RefreshEdit();
        Recalc();
        RefreshStatut();
        // Cleared after the grid has been filled, so that loading itself does not count as a user
        // edit.
        _modifie = false;
        // Applied last, so that a validated or paid document opens already locked.
        AppliquerVerrouillage();
    }

    private void RefreshStatut()
    {
        lblDocNum.Text = _facture.Numero;

        // Devis converti : affiche le lien vers la facture générée (ex: DV-2024-0001  →  FAC-2024-0002)
        if (_facture.Type == TypeFacture.Devis && _facture.Statut == StatutFacture.Validee)
        {
            Facture? facCree = _db.ListerFactures().FirstOrDefault(x => x.DevisSourceId == _facture.Id);
            if (facCree != null)
                lblDocNum.Text = $"{_facture.Numero}  →  {facCree.Numero}";
        }
        // Facture issue d'un devis : affiche le numéro du devis d'origine
        if (_facture.DevisSourceId.HasValue)
        {
            Facture? devisOrigine = _db.GetFactureById(_facture.DevisSourceId.Value);
            if (devisOrigine != null)
                lblDocNum.Text = $"{_facture.Numero}  (devis : {devisOrigine.Numero})";
        }
        // Le statut d'affichage dérive aussi du règlement : une facture validée
        // dont le montant n'est que partiellement réglé prend le statut "Ouvert",
        // distinct d'un simple brouillon.
        lblStatutBadge.Tag = null;
        // "Ouvert" means partly paid: for example, TotalTTC 10 000 with 4 000 paid on a validated
        // invoice. With nothing paid, or with the full 10 000 paid, the plain status label is used
        // instead. Quotes, drafts, cancelled and paid documents never show "Ouvert".
        decimal regle = _facture.Id > 0 ? _db.GetTotalRegle(_facture.Id) : decimal.Zero;
        bool ouvert = _facture.Type != TypeFacture.Devis
            && _facture.Statut != StatutFacture.Annulee
            && _facture.Statut != StatutFacture.Brouillon
            && _facture.Statut != StatutFacture.Payee
            && regle > decimal.Zero
            && regle < _facture.TotalTTC;

        Color fg, bg;
        string text;
        // Order of precedence: converted quote first, then the partly-paid state, then the plain
        // status.
        if (_facture.Type == TypeFacture.Devis && _facture.Statut == StatutFacture.Validee)
        {
            // Devis converti en facture : affiche "Converti" au lieu de "Validée"
            fg = Color.FromArgb(6, 78, 59); bg = Color.FromArgb(209, 250, 229); text = "✔ Converti";
        }
        else
        {
            (text, fg, bg) = ouvert
                ? ("◐ Ouvert", Color.FromArgb(30, 64, 175), Color.FromArgb(219, 234, 254))
                : _facture.Statut switch
                {
                    StatutFacture.Brouillon => ("● Brouillon", Color.FromArgb(146, 64, 14), Color.FromArgb(254, 243, 199)),
                    StatutFacture.Validee => ("✔ Validée", Color.FromArgb(55, 48, 163), Color.FromArgb(237, 233, 254)),
                    StatutFacture.Payee => ("✔ Payée", Color.FromArgb(6, 78, 59), Color.FromArgb(209, 250, 229)),
                    StatutFacture.Annulee => ("✖ Annulée", Color.FromArgb(127, 29, 29), Color.FromArgb(254, 226, 226)),
                    _ => ("● " + _facture.Statut, GunaTheme.Sub, Color.FromArgb(243, 244, 246))
                };
        }
        lblStatutBadge.ForeColor = fg;
        lblStatutBadge.BackColor = bg;
        lblStatutBadge.Text = text;
        // Forces a repaint so the new colours appear immediately.
        lblStatutBadge.Invalidate();
    }

    private void Recalc()
    {
        decimal ht = 0, tva = 0, timbre = 0;
        // The stamp exemption belongs to the client, so the selected client is read again from the
        // database on every recalculation. The document's own client is used when none is
        // selected.
        Client? cli = cboClient.SelectedItem is ClientItem ci ? _db.GetClientById(ci.Id) : _facture.Client;
        foreach (DataGridViewRow row in dgvLignes.Rows)
        {
            if (row.IsNewRow) continue;
            // Lines without a designation add nothing, consistent with LireVersFacture, which does
            // not save them.
            if (string.IsNullOrWhiteSpace(row.Cells["Designation"].Value?.ToString())) continue;
            decimal qte = ParseDec(row.Cells["Quantite"].Value);
            decimal pu = ParseDec(row.Cells["PrixHT"].Value);
            decimal rem = ParseDec(row.Cells["Remise"].Value);
            decimal tx = ParseTaxeLabel(row.Cells["TVA"].Value?.ToString());
            // Line HT = quantity × unit price × (1 − discount / 100). For example, 3 × 200 with
            // 10% gives 540, and 19% VAT on it adds 102.60.
            decimal lht = qte * pu * (1 - rem / 100m);
            ht += lht;
            tva += lht * tx / 100;
        }

        // Timbre fiscal : 1% du HT pour les espèces, plafonné à 20 000 DA,
        // sauf pour un client exonéré du timbre.
        bool exonere = cli?.ExonereDeTimbre == true;
        bool especes = cboMode.Text == "Espèces";
        // Stamp duty applies only to cash payment by a client who is not exempt: 1% of HT, rounded
        // to two decimals. HT 540 gives 5.40; HT 3 000 000 would give 30 000, which is capped at
        // 20 000.
        if (!exonere && especes)
            timbre = Math.Min(Math.Round(ht * Facture.TauxTimbre, 2), Facture.PlafondTimbre);

        // Hiding depends only on the payment mode. An exempt client paying cash still sees the
        // stamp row, at 0.
        bool masquerTimbre = !especes;
        if (masquerTimbre != _timbreMasqueApplique)
        {
            // Timbre masqué : la ligne TOTAL TTC remonte pour combler l'espace libéré
            int dy = masquerTimbre ? -27 : 27;
            _sepAvantTotalTTC.Top += dy;
            _lblTotalTTCCaption.Top += dy;
            lblTotalTTC.Top += dy;
            _totFrame.Height += dy;
            _timbreMasqueApplique = masquerTimbre;
        }

        _lblTimbreCaption.Visible = !masquerTimbre;
        lblTimbre.Visible = !masquerTimbre;

        lblTotalHT.Text = ht.ToString("N2") + " DA";
        lblTotalTVA.Text = tva.ToString("N2") + " DA";
        lblTimbre.Text = timbre.ToString("N2") + " DA";
        // TTC is the sum of HT, VAT and stamp duty as computed here, not a value read back from
        // the database.
        lblTotalTTC.Text = (ht + tva + timbre).ToString("N2") + " DA";
    }

    private void ActualiserNumero()
    {
        TypeFacture t = (TypeFacture)cboType.SelectedIndex;
        // A document opened or converted keeps its number: only a change to another type asks
        // the database for a new number, stored on _facture together with the type.
        if (t == _facture.Type) return;
        _facture.Numero = _db.GenererNumeroFacture(t);
        txtNumero.Text = _facture.Numero;
        lblDocNum.Text = _facture.Numero;
        _facture.Type = t;
    }

    /// <summary>
    /// Affiche le sélecteur de facture d'origine uniquement pour un avoir
    /// client, et le restreint aux factures éligibles du client choisi.
    /// La liste est rechargée et la sélection existante, si possible,
    /// préservée (utile lors d'un changement de client ou de type).
    /// </summary>
    private void ActualiserVisibiliteFactureOrigine()
    {
        // Shown only when the type index matches TypeFacture.AvoirClient; in every other case the
        // list is emptied.
        bool afficher = cboType.SelectedIndex == (int)TypeFacture.AvoirClient;
        pnlFactureOrigine.Visible = afficher;
        if (!afficher)
        {
            cboFactureOrigine.Items.Clear();
            return;
        }

        // The selected invoice Id is kept before clearing, so a rebuild caused by a type or client
        // change keeps the choice when that invoice is still eligible.
        int? selectionConservee = (cboFactureOrigine.SelectedItem as FactureOrigineItem)?.Id;
        cboFactureOrigine.Items.Clear();

        // Without a selected client, the list stays empty.
        if (cboClient.SelectedItem is ClientItem ci)
        {
            foreach (Facture f in _db.GetFacturesEligiblesAvoir(ci.Id))
            {
                if (f.Id == _facture.Id) continue; // l'avoir lui-même est exclu
                cboFactureOrigine.Items.Add(new FactureOrigineItem(f.Id, f.Numero, f.TotalTTC));
            }
        }

        if (selectionConservee.HasValue)
        {
            for (int i = 0; i < cboFactureOrigine.Items.Count; i++)
            {
                if (cboFactureOrigine.Items[i] is FactureOrigineItem fi && fi.Id == selectionConservee.Value)
                { cboFactureOrigine.SelectedIndex = i; break; }
            }
        }
    }

    private void DgvCellChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Header row changes come with a negative row index and are ignored, and so is the
        // computed TotalHT cell written below: Mono raises this event again for it, endlessly.
        if (e.RowIndex < 0 || dgvLignes.Columns[e.ColumnIndex].Name == "TotalHT") return;
        _modifie = true;
        DataGridViewRow row = dgvLignes.Rows[e.RowIndex];
        decimal qte = ParseDec(row.Cells["Quantite"].Value);
        decimal pu = ParseDec(row.Cells["PrixHT"].Value);
        decimal rem = ParseDec(row.Cells["Remise"].Value);
        // Same line formula as Recalc, stored as text with two decimals in the read-only TotalHT
        // cell.
        decimal ht = qte * pu * (1 - rem / 100m);
        row.Cells["TotalHT"].Value = ht.ToString("N2");
        Recalc();
    }

    /// <summary>Active l'autocomplétion sur la colonne Désignation.</summary>
    private void DgvEditingShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        // Autocompletion applies only to the Designation column and only when the editing control
        // is a TextBox.
        if (dgvLignes.CurrentCell?.OwningColumn.Name != "Designation") return;
        if (e.Control is not TextBox tb) return;

        tb.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        tb.AutoCompleteSource = AutoCompleteSource.CustomSource;
        AutoCompleteStringCollection col = new AutoCompleteStringCollection();
        // The suggestion list is rebuilt from the article cache each time editing starts in this
        // column.
        col.AddRange(_articlesCache.Select(a => a.Designation).ToArray());
        tb.AutoCompleteCustomSource = col;

        // Quand l'utilisateur quitte la cellule avec une désignation reconnue
        // → remplissage automatique du prix, de l'unité et de la TVA
        tb.Leave -= DesignationTextBox_Leave;
        tb.Leave += DesignationTextBox_Leave;
    }

    private void DesignationTextBox_Leave(object? sender, EventArgs e)
    {
        if (sender is not TextBox tb) return;
        // Only an exact designation match, ignoring case, fills the row; partial text fills
        // nothing.
        Article? found = _articlesCache.FirstOrDefault(a =>
            string.Equals(a.Designation, tb.Text, StringComparison.OrdinalIgnoreCase));
        if (found == null) return;

        int rowIdx = dgvLignes.CurrentCell?.RowIndex ?? -1;
        if (rowIdx < 0) return;
        DataGridViewRow row = dgvLignes.Rows[rowIdx];

        // Unit and price are filled only when empty or zero, so values typed by the user are kept.
        // The VAT rate is always replaced by the article's rate.
        if (string.IsNullOrWhiteSpace(row.Cells["Unite"].Value?.ToString()))
            row.Cells["Unite"].Value = found.Unite ?? "U";

        // Written without group separators, which ParseDec could not read back (2 500,00 gave 0).
        if (ParseDec(row.Cells["PrixHT"].Value) == 0)
            row.Cells["PrixHT"].Value = found.PrixUnitaireHT.ToString("0.00");

        row.Cells["TVA"].Value = TaxeLabelFromTaux(found.TauxTVA);

        decimal qte = ParseDec(row.Cells["Quantite"].Value);
        decimal rem = ParseDec(row.Cells["Remise"].Value);
        // The row total is computed from the quantity, the discount and the article's own price.
        decimal ht = qte * found.PrixUnitaireHT * (1 - rem / 100m);
        row.Cells["TotalHT"].Value = ht.ToString("N2");
        Recalc();
    }

    private void OuvrirSelecteurArticle()
    {
        // Needs a current row to write into; the callers create one when the grid is empty.
        if (dgvLignes.CurrentRow == null || dgvLignes.CurrentRow.IsNewRow) return;

        List<Article> articles = _articlesCache;
        if (articles.Count == 0)
        { MessageBox.Show("Aucun article dans le catalogue.", "Info"); return; }

        // Modal picker built in code; choosing an article writes it into the current row of the
        // line grid. It is disposed when this method returns.
        using Form dlg = new Form
        {
            Text = "Choisir un article",
            Size = new Size(640, 440),
            StartPosition = FormStartPosition.CenterParent,
            Font = GunaTheme.F9,
            BackColor = GunaTheme.Bg
        };

        DataGridView dgv = new DataGridView { Dock = DockStyle.Fill };
        GunaTheme.StyleDgv(dgv);
        dgv.ReadOnly = true;
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Code", HeaderText = "Code", FillWeight = 12 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Des", HeaderText = "Désignation", FillWeight = 45 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "Unité", FillWeight = 10 });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "Prix", HeaderText = "P.U. HT (DA)", FillWeight = 17, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgv.Columns.Add(new DataGridViewTextBoxColumn { Name = "TVA", HeaderText = "TVA %", FillWeight = 10, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });

        foreach (Article a in articles)
            dgv.Rows.Add(a.Id, a.Code, a.Designation, a.Unite, a.PrixUnitaireHT.ToString("N2"), ((int)a.TauxTVA) + " %");

        Guna.UI2.WinForms.Guna2Button btnOk = GunaTheme.MakeButton("✔  Insérer", GunaTheme.Primary, Color.White, 140, 40, 0);
        btnOk.Dock = DockStyle.Bottom;
        btnOk.Click += (_, _) =>
        {
            if (dgv.SelectedRows.Count == 0) return;
            int id = Convert.ToInt32(dgv.SelectedRows[0].Cells["Id"].Value);
            // The article is found in the same cached list the grid was filled from, by the hidden
            // Id column.
            Article art = articles.First(a => a.Id == id);
            // A cell still in edit mode would write its editor's text back over the values set
            // here once the edit ends (seen under Mono), so the edit is closed first.
            dgvLignes.EndEdit();
            int rowIdx = dgvLignes.CurrentRow.Index;
            DataGridViewRow row = dgvLignes.Rows[rowIdx];
            row.Cells["Designation"].Value = art.Designation;
            // Inserting replaces designation, unit, price and VAT. The quantity becomes 1 only
            // when it was empty or zero.
            row.Cells["Unite"].Value = art.Unite ?? "U";
            row.Cells["PrixHT"].Value = art.PrixUnitaireHT.ToString("0.00");
            row.Cells["TVA"].Value = TaxeLabelFromTaux(art.TauxTVA);
            if (ParseDec(row.Cells["Quantite"].Value) == 0)
                row.Cells["Quantite"].Value = "1";
            decimal qte = ParseDec(row.Cells["Quantite"].Value);
            decimal ht = qte * art.PrixUnitaireHT * (1 - ParseDec(row.Cells["Remise"].Value) / 100m);
            row.Cells["TotalHT"].Value = ht.ToString("N2");
            Recalc();
            dlg.Close();
        };

        // A double-click on a row has the same effect as the Insert button.
        dgv.DoubleClick += (_, _) => btnOk.PerformClick();
        dlg.Controls.Add(dgv);
        dlg.Controls.Add(btnOk);
        dlg.ShowDialog(this);
    }

    private void ReloadClients()
    {
        if (cboClient == null) return;
        // The selection is restored by display text after the reload. A client whose name or NIF
        // changed in the dialog may therefore end up unselected.
        object? cur = cboClient.SelectedItem;
        cboClient.Items.Clear();
        foreach (Client c in _db.ListerClients())
            cboClient.Items.Add(new ClientItem(c.Id, c.RaisonSociale, c.NIF));
        if (cur != null) cboClient.Text = cur.ToString();
    }

    /// <summary>Remplit le sélecteur de compte bancaire : premier choix = compte par défaut de l'entreprise.</summary>
    private void ReloadComptesBancaires()
    {
        if (cboCompteBancaire == null) return;
        // The Id of the selected account is remembered, so the same account is selected again
        // after the list is rebuilt.
        int? selectionneeId = (cboCompteBancaire.SelectedItem as CompteBancaire)?.Id;
        cboCompteBancaire.Items.Clear();
        // A plain string at index 0 stands for the company default account; callers rely on that
        // position.
        cboCompteBancaire.Items.Add("Compte par défaut de l'entreprise");
        foreach (CompteBancaire c in _db.ListerComptesBancaires())
            cboCompteBancaire.Items.Add(c);
        if (selectionneeId.HasValue)
        {
            for (int i = 1; i < cboCompteBancaire.Items.Count; i++)
            {
                if (cboCompteBancaire.Items[i] is CompteBancaire cb && cb.Id == selectionneeId.Value)
                { cboCompteBancaire.SelectedIndex = i; return; }
            }
        }
        // Reached when nothing was selected or the remembered account is gone, so the default
        // entry is selected.
        cboCompteBancaire.SelectedIndex = 0;
    }

    /// <summary>
    /// Lenient number reader for grid cells. Null gives 0, a comma becomes a dot, and the invariant
    /// culture parses the result. For example, "12,5" gives 12.5. Unreadable text such as "abc"
    /// also gives 0 and never throws.
    /// </summary>
    private static decimal ParseDec(object? v)
    {
        if (v == null) return 0m;
        if (!decimal.TryParse(v.ToString()!.Replace(",", "."), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out decimal r)) return 0m;
        return r;
    }

    // ── Taxes dynamiques ────────────────────────────────────

    /// <summary>Recharge la liste des taxes depuis la base et met à jour la colonne.</summary>
    private void RechargerTaxes()
    {
        // Only the combo items are rebuilt; cells already holding a label keep their text, which
        // stays among the items.
        _taxes = _db.ListerTaxes();
        DataGridViewComboBoxColumn? col = dgvLignes?.Columns["TVA"] as DataGridViewComboBoxColumn;
        if (col != null)
        {
            col.Items.Clear();
            foreach (Taxe t in _taxes)
                col.Items.Add(FormatTaxeLabel(t));
            foreach (DataGridViewRow row in dgvLignes!.Rows)
                if (row.Cells["TVA"].Value is string label && !col.Items.Contains(label)) col.Items.Add(label);
        }
    }

    private void RechargerArticles()
    {
        _articlesCache = _db.ListerArticles();
    }

    /// <summary>Retourne le label de la taxe par défaut (taux standard en priorité).</summary>
    private string TaxeDefautLabel()
    {
        // Prefers the tax flagged as default, then the first tax. With no taxes at all, a fixed
        // 19% label is used.
        Taxe? def = _taxes.FirstOrDefault(t => t.EstParDefaut) ?? _taxes.FirstOrDefault();
        if (def == null) return "19% - Normal";
        return FormatTaxeLabel(def);
    }

    /// <summary>Formate un label de taxe comme "19% - Normal".</summary>
    private static string FormatTaxeLabel(Taxe t) => $"{t.Taux:0.##}% - {t.Libelle}";

    /// <summary>Extrait le taux depuis un label "19% - Normal" ou "19.5% - Personnalisé".</summary>
    private static decimal ParseTaxeLabel(string? label)
    {
        // Everything before the first '%' is parsed, a decimal comma (labels follow the regional
        // settings) read as a point. A blank or unreadable label gives 19.
        if (string.IsNullOrWhiteSpace(label)) return 19m;
        string[] parts = label.Split('%');
        if (decimal.TryParse(parts[0].Trim().Replace(",", "."), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out decimal r))
            return r;
        return 19m;
    }

    /// <summary>Retourne le label d'affichage pour un taux donné.</summary>
    private string TaxeLabelFromTaux(decimal taux)
    {
        // Looks for an exact rate match in the current taxes. A rate with no match gets a
        // "Personnalisé" label built from the rate itself, added to the column's choices: a combo
        // cell whose value is not among them is blanked, and its rate lost, once it is edited.
        Taxe? t = _taxes.FirstOrDefault(x => x.Taux == taux);
        if (t == null)
        {
            string perso = $"{taux:0.##}% - Personnalisé";
            if (dgvLignes?.Columns["TVA"] is DataGridViewComboBoxColumn col && !col.Items.Contains(perso)) col.Items.Add(perso);
            return perso;
        }
        return FormatTaxeLabel(t);
    }

    // ── Helpers visuels ─────────────────────────────────────
    private static System.Drawing.Drawing2D.GraphicsPath RoundedRect(Rectangle r, int radius)
    {
        System.Drawing.Drawing2D.GraphicsPath p = new System.Drawing.Drawing2D.GraphicsPath();
        p.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
        p.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
        p.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        p.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        p.CloseFigure();
        return p;
    }

    private void CentrerTotFrame(Control card)
    {
        const int totalW = 385;
        const int rightMargin = 20;
        // Places the 385-pixel totals block 20 pixels from the right edge, but never less than 20
        // from the left. A card 900 wide gives x = 900 − 385 − 20 = 495.
        int x = Math.Max(20, card.ClientSize.Width - totalW - rightMargin);
        _totFrame.Left = x;
    }
}

/// <summary>
/// Client proposé dans cboClient. Son texte, nom et NIF, est aussi celui par lequel ReloadClients
/// retrouve la sélection.
/// </summary>
internal sealed record ClientItem(int Id, string? RaisonSociale, string? NIF)
{
    public override string ToString() =>
        string.IsNullOrWhiteSpace(NIF) ? RaisonSociale ?? "" : $"{RaisonSociale}   ·   NIF : {NIF}";
}

/// <summary>Facture d'origine proposée pour un avoir : son numéro et son montant TTC.</summary>
internal sealed record FactureOrigineItem(int Id, string Numero, decimal TotalTTC)
{
    public override string ToString() => $"{Numero}   ·   {TotalTTC:N2} DA TTC";
}
