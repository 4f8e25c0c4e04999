/*
 * Resolves the per-user folders under the roaming application data directory. It also copies an
 * older database and logo files from the executable's folder into them, once, at startup. Every
 * folder property creates its directory each time it is read, so callers always receive a path
 * that exists.
 */
using System;
using System.IO;

namespace FacturationDZ.Services
{
    /// <summary>Dossiers de données persistants pour DigiFact.</summary>
    public static class AppPaths
    {
        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so each read succeeds
        /// whether or not the folder was there.
        /// </summary>
        public static string DossierDonnees
        {
            get
            {
                string basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string dir = Path.Combine(basePath, "DigiFact");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Reading this creates the data folder but not the database file itself.
        /// </summary>
        public static string CheminBaseDeDonnees => Path.Combine(DossierDonnees, "facturation_dz.db");

        /// <summary>Dossier des fichiers de logo.</summary>
        public static string DossierLogo
        {
            get
            {
                string dir = Path.Combine(DossierDonnees, "Logo");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Où sont stockées les sauvegardes si le dossier configuré est vide.</summary>
        public static string DossierSauvegardesParDefaut =>
            Path.Combine(DossierDonnees, "Sauvegardes");

        /// <summary>
        /// Si l'utilisateur avait une version du logiciel qui écrivait dans le dossier de l'exe
        /// (et donc perdait ses données à chaque remplacement), on copie la base trouvée là-bas
        /// vers %AppData%\DigiFact afin qu'il ne perde pas ses factures.
        /// À n'appeler qu'une seule fois, avant toute ouverture de la base.
        /// </summary>
        public static void MigrerAnciennesDonneesSiBesoin()
        {
            // Any failure abandons the remaining steps without a message. For example, if the
            // database copy fails, the logo copy is skipped too.
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string ancienCheminDb = Path.Combine(baseDir, "facturation_dz.db");
                string nouveauCheminDb = CheminBaseDeDonnees;

                // Copies only while the profile has no database, so an existing profile database
                // is never overwritten and this branch runs at most once per profile.
                if (!File.Exists(nouveauCheminDb) && File.Exists(ancienCheminDb))
                {
                    // On copie aussi les fichiers au format journal si présents
                    File.Copy(ancienCheminDb, nouveauCheminDb);
                    // SQLite's write-ahead log and shared-memory files can hold committed changes
                    // not yet written to the main file. Copying them alongside it keeps those
                    // changes.
                    foreach (string suffix in new[] { "-wal", "-shm" })
                    {
                        string ancienCompl = ancienCheminDb + suffix;
                        if (File.Exists(ancienCompl))
                        {
                            try { File.Copy(ancienCompl, nouveauCheminDb + suffix, overwrite: true); }
                            catch { /* best-effort */ }
                        }
                    }
                }

                string ancienLogoDir = Path.Combine(baseDir, "Logo");
                if (Directory.Exists(ancienLogoDir))
                {
                    foreach (string fichier in Directory.GetFiles(ancienLogoDir))
                    {
                        // Logos are matched by file name. A file of the same name already in the
                        // profile is kept, not replaced.
                        string cible = Path.Combine(DossierLogo, Path.GetFileName(fichier));
                        if (!File.Exists(cible))
                        {
                            try { File.Copy(fichier, cible); }
                            catch { /* best-effort */ }
                        }
                    }
                }
            }
            catch
            {
                // La migration est un confort : elle ne doit jamais empêcher le démarrage.
            }
        }
    }
}
