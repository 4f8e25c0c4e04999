/*
 * Starts the application in a fixed order. It first moves any old data into the profile, then
 * opens the profile database, asks for a login when protection is on, and stops on an expired
 * trial until it is licensed or bypassed. After that it loads the company details from
 * configuration, shows a one-time welcome, and runs the main invoice window. Any exception
 * escaping these steps ends startup with a message box showing the error and its stack trace.
 */
using System;
using System.Windows.Forms;
using FacturationDZ.Models;
using FacturationDZ.Services;
using FacturationDZ.Forms;

namespace FacturationDZ
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for common dialogs and the clipboard.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, or WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // Option : copier l'ancienne base avant de pointer vers %AppData%
                AppPaths.MigrerAnciennesDonneesSiBesoin();

                // The data move must come before this line, because it copies only when no
                // database exists in the profile yet.
                var dbService = new DatabaseService(AppPaths.CheminBaseDeDonnees);

                var licenseService = new LicenseService(dbService);

                // Receives licenseService because it needs the machine id used to check password
                // reset codes.
                var authService = new AuthService(dbService, licenseService);
                if (authService.ProtectionActive)
                {
                    using var loginForm = new FormLogin(authService);
                    // Cancelling or closing the login window ends the program before anything else
                    // is loaded.
                    if (loginForm.ShowDialog() != DialogResult.OK)
                        return;
                }

                // Reached only after a successful login, or when protection is off. A licence, or
                // any trial days remaining, skips the dialog.
                if (!licenseService.IsLicensed() && licenseService.TrialDaysRemaining() <= 0)
                {
                    using var licenseForm = new FormLicense(licenseService, trialExpired: true);
                    var followupAction = licenseForm.ShowDialog();
                    // Both OK and Ignore let startup continue. Any other result, such as closing
                    // the window, exits.
                    if (followupAction != DialogResult.OK && followupAction != DialogResult.Ignore)
                        return;
                }

                // Each field takes its stored setting or a generic fallback. TVA and Timbre are
                // read as flags, so any stored value other than "1" reads as false.
                var entreprise = new Entreprise
                {
                    RaisonSociale       = dbService.GetConfig("RS",           "MON ENTREPRISE SARL"),
                    Adresse             = dbService.GetConfig("Adresse",      "Adresse complète"),
                    Wilaya              = dbService.GetConfig("Wilaya",       "Tlemcen"),
                    NIF                 = dbService.GetConfig("NIF",          "000000000000000"),
                    NIS                 = dbService.GetConfig("NIS",          "000000000000000"),
                    RC                  = dbService.GetConfig("RC",           "00/00-0000000B00"),
                    AI                  = dbService.GetConfig("AI",           "00000000000"),
                    NIN                 = dbService.GetConfig("NIN",          ""),
                    Telephone           = dbService.GetConfig("Tel",          ""),
                    Email               = dbService.GetConfig("Email",        ""),
                    SiteWeb             = dbService.GetConfig("Web",          ""),
                    IBAN                = dbService.GetConfig("IBAN",         ""),
                    Banque              = dbService.GetConfig("Banque",       ""),
                    AssujettieALaTVA    = dbService.GetConfig("TVA",          "1") == "1",
                    AssujettieAuTimbre  = dbService.GetConfig("Timbre",       "1") == "1",
                    LogoPath            = dbService.GetConfig("LogoPath",     ""),
                };

                // Premier démarrage : une seule fois, on informe l'utilisateur
                // que les paramètres n'ont pas été renseignés (ce qui entraîne des
                // impressions avec des valeurs génériques).
                if (dbService.GetConfig("PremierLancementVu", "0") != "1")
                {
                    MessageBox.Show(
                        "Bienvenue dans DigiFact !\n\n" +
                        "Renseignez vos informations via :\n" +
                        "Fichier → Paramètres entreprise",
                        "Premier lancement",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    // Written only after the message is dismissed, so the welcome appears once per
                    // database.
                    dbService.SetConfig("PremierLancementVu", "1");
                }

                // Blocks until the main window closes. The same service and company instances are
                // passed on, so the main window works on the state loaded here.
                Application.Run(new FormFacture(dbService, entreprise, licenseService, authService));
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Erreur au démarrage :\n\n{ex.Message}\n\n{ex.StackTrace}",
                    "Erreur critique",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
