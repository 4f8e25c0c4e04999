/*
 * Keeps the backup settings in the configuration table and decides, from the last backup time and
 * the frequency, whether a backup is due. A backup is written as a timestamped zip through
 * DataPortabilityService, after which the oldest zips beyond the retention limit are deleted. The
 * service does no scheduling itself: a caller checks SauvegardeDue and then calls
 * EffectuerSauvegarde.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FacturationDZ.Models;

namespace FacturationDZ.Services
{
    /// <summary>
    /// Sauvegarde automatique de la base des factures sur un dossier local choisi par
    /// l'utilisateur (lecteur externe, dossier partagé, cloud synchronisé…).
    ///
    /// Le mécanisme est volontairement local-first : aucune donnée n'est envoyée sur
    /// Internet. La planification repose sur un déclenchement à l'ouverture du logiciel
    /// (si la sauvegarde est due selon la fréquence configurée). Les anciennes sauvegardes
    /// sont purgées automatiquement pour ne pas saturer le disque.
    /// </summary>
    public class BackupService
    {
        /// <summary>
        /// These strings are stored exactly as written. Any other stored value is treated as daily
        /// when the next due time is computed.
        /// </summary>
        public const string FrequenceQuotidienne  = "Quotidienne";
        public const string FrequenceHebdomadaire = "Hebdomadaire";
        public const string FrequenceMensuelle    = "Mensuelle";

        private readonly DatabaseService _db;
        /// <summary>
        /// Handed unchanged to the export that builds each backup.
        /// </summary>
        private readonly Entreprise _entreprise;

        public BackupService(DatabaseService db, Entreprise entreprise)
        {
            _db = db;
            _entreprise = entreprise;
        }

        /// <summary>Dossier suggéré par défaut (utilisé si l'utilisateur n'en a pas choisi).</summary>
        public static string DossierParDefaut => AppPaths.DossierSauvegardesParDefaut;

        /// <summary>Active ou désactive la sauvegarde automatique.</summary>
        public bool Active
        {
            get => _db.GetConfig("SauvegardeAuto", "0") == "1";
            set => _db.SetConfig("SauvegardeAuto", value ? "1" : "0");
        }

        /// <summary>Dossier où les sauvegardes sont déposées.</summary>
        public string Dossier
        {
            // Falls back to the profile's backup folder when nothing is stored. Assigning null
            // stores that default path.
            get => _db.GetConfig("SauvegardeDossier", DossierParDefaut);
            set => _db.SetConfig("SauvegardeDossier", value ?? DossierParDefaut);
        }

        /// <summary>Quotidienne, Hebdomadaire ou Mensuelle.</summary>
        public string Frequence
        {
            get => _db.GetConfig("SauvegardeFrequence", FrequenceQuotidienne);
            set => _db.SetConfig("SauvegardeFrequence", value ?? FrequenceQuotidienne);
        }

        /// <summary>Nombre maximum de fichiers de sauvegarde conservés (les plus anciens sont supprimés).</summary>
        public int MaxFichiers
        {
            get
            {
                // A stored value that is not a number, or is negative, reads as 10. A stored 0
                // reads back as 0, which means unlimited: NettoyerAnciennesSauvegardes then keeps
                // every file.
                if (!int.TryParse(_db.GetConfig("SauvegardeMaxFichiers", "10"), out int n) || n < 0)
                    return 10;
                return n;
            }
            set => _db.SetConfig("SauvegardeMaxFichiers", Math.Max(0, value).ToString());
        }

        /// <summary>Date de la dernière sauvegarde effectuée (null si jamais effectuée).</summary>
        public DateTime? DerniereSauvegarde
        {
            get
            {
                string raw = _db.GetConfig("SauvegardeDerniere", "");
                if (string.IsNullOrWhiteSpace(raw))
                    return null;
                // The value is stored in round-trip "o" format, so its Kind and offset survive the
                // round trip. An unreadable value reads as null, which makes a backup due at once.
                return DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out DateTime d) ? d : null;
            }
            private set => _db.SetConfig("SauvegardeDerniere",
                value?.ToString("o") ?? "");
        }

        /// <summary>
        /// Calcule la prochaine échéance selon la fréquence. Null si la sauvegarde
        /// n'a jamais été effectuée (la prochaine sauvegarde se fera alors immédiatement).
        /// </summary>
        public DateTime? ProchaineSauvegardePrevue()
        {
            DateTime? last = DerniereSauvegarde;
            if (!last.HasValue) return null;

            // AddMonths clamps to the last day of a shorter month, so a backup made on the 31st
            // falls due on the last day of the following month.
            return Frequence switch
            {
                FrequenceHebdomadaire => last.Value.AddDays(7),
                FrequenceMensuelle    => last.Value.AddMonths(1),
                _                     => last.Value.AddDays(1),  // Quotidienne par défaut
            };
        }

        /// <summary>
        /// Indique si une nouvelle sauvegarde doit être lancée maintenant
        /// (active + échéance atteinte). À appeler à l'ouverture du logiciel.
        /// </summary>
        public bool SauvegardeDue()
        {
            if (!Active)
                return false;

            DateTime? prochaine = ProchaineSauvegardePrevue();
            // Having no previous backup counts as due, so enabling the option triggers a backup at
            // the next check.
            return !prochaine.HasValue || DateTime.Now >= prochaine.Value;
        }

        /// <summary>
        /// Effectue une sauvegarde immédiate dans un dossier donné (utilise le dossier configuré
        /// si non précisé). Crée le dossier s'il n'existe pas, écrit un zip horodaté, met à jour
        /// la date de dernière sauvegarde et purge les anciens fichiers. Retourne le chemin
        /// du fichier créé.
        /// </summary>
        public string EffectuerSauvegarde(string? dossierCible = null)
        {
            // An explicit target is used only for this one backup and is not stored. Later backups
            // still go to Dossier, and the purge below applies to the folder actually used.
            string dossier = string.IsNullOrWhiteSpace(dossierCible) ? Dossier : dossierCible!;
            Directory.CreateDirectory(dossier);

            // The timestamp runs from year down to second, so file names sort in the order the
            // backups were made.
            string nom = "DigiFact_Sauvegarde_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".zip";
            string chemin = Path.Combine(dossier, nom);

            var donnees = new DataPortabilityService(_db, _entreprise);
            // If the export throws, the date is not updated and no purge runs, so the backup stays
            // due.
            donnees.Exporter(chemin);

            // Records the clock time after the export finishes, which can differ slightly from the
            // timestamp in the file name.
            DerniereSauvegarde = DateTime.Now;
            NettoyerAnciennesSauvegardes(dossier);

            return chemin;
        }

        private void NettoyerAnciennesSauvegardes(string dossier)
        {
            try
            {
                int max = MaxFichiers;
                if (max <= 0) return;

                // On ne touche QUE les fichiers créés par nous (motif de nom précis).
                var fichiers = Directory.GetFiles(dossier, "DigiFact_Sauvegarde_*.zip")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.CreationTime)
                    .ToList();

                // The list is ordered newest first, so the indexes from max onward are the oldest
                // files. For example, a limit of 10 with 12 zips deletes indexes 10 and 11.
                for (int i = max; i < fichiers.Count; i++)
                {
                    try { fichiers[i].Delete(); }
                    catch { /* best-effort : un fichier verrouillé ne doit pas faire échouer la sauvegarde */ }
                }
            }
            catch { /* nettoyage best-effort */ }
        }

        /// <summary>Liste les sauvegardes existantes dans le dossier configuré, plus récentes en premier.</summary>
        public List<FileInfo> ListerSauvegardes()
        {
            try
            {
                // Looks only at the configured folder, not at any folder passed to
                // EffectuerSauvegarde. Any error returns an empty list instead of throwing.
                if (!Directory.Exists(Dossier))
                    return new List<FileInfo>();

                return Directory.GetFiles(Dossier, "DigiFact_Sauvegarde_*.zip")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.CreationTime)
                    .ToList();
            }
            catch
            {
                return new List<FileInfo>();
            }
        }
    }
}
