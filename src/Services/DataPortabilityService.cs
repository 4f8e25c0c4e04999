/*
 * Moves the app's data between machines by packing a copy of the SQLite database, the company logo
 * and a short manifest into a ZIP, and by unpacking such a ZIP back over the live database. Both
 * directions stage files in a temp folder with a unique name, and deleting it is attempted in a
 * finally block. Export and import each ask the database service for a WAL checkpoint first, so
 * the main .db file holds committed data before it is copied or overwritten. Import checks the
 * archive before touching anything, keeps a timestamped .bak of the current database, and reports
 * any failure through its out parameter instead of throwing.
 */
using System.Data.SQLite;
using System.IO.Compression;
using FacturationDZ.Models;

namespace FacturationDZ.Services;

/// <summary>
/// Portabilité des données : export (ZIP DB + logo) et import (restauration depuis un ZIP).
/// Permet de déménager DigiFact sur une autre machine en gardant tout l'historique.
/// </summary>
public class DataPortabilityService
{
    /// <summary>
    /// Supplies the live database path and the checkpoint call; _entreprise supplies the logo path
    /// and the company name for the manifest.
    /// </summary>
    private readonly DatabaseService _db;
    private readonly Entreprise _entreprise;

    public DataPortabilityService(DatabaseService db, Entreprise entreprise)
    {
        _db = db;
        _entreprise = entreprise;
    }

    /// <summary>
    /// Crée un ZIP contenant la base de données + le logo.
    /// Force d'abord un checkpoint WAL pour que toutes les données soient dans le .db.
    /// </summary>
    public void Exporter(string cheminZip)
    {
        var dbPath = _db.DbPath;
        // Only the .db file is archived, so pending write-ahead-log pages must be folded into it
        // first or recent writes would be missing from the copy.
        _db.CheckpointWal();

        // A new GUID in "N" format (32 hex digits, no dashes) gives each export its own staging
        // folder.
        var tempDir = Path.Combine(Path.GetTempPath(), "DigiFact_Export_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            // The copy is always stored under this fixed name, whatever the live file is called,
            // because Importer looks for exactly this name.
            File.Copy(dbPath, Path.Combine(tempDir, "facturation_dz.db"), overwrite: true);

            // The logo is optional: a blank or stale path just leaves it out. When present it is
            // renamed to "logo" plus its extension, e.g. marque.png becomes logo.png, which
            // Importer's "logo.*" search finds.
            if (!string.IsNullOrWhiteSpace(_entreprise.LogoPath) && File.Exists(_entreprise.LogoPath))
            {
                var ext = Path.GetExtension(_entreprise.LogoPath);
                File.Copy(_entreprise.LogoPath, Path.Combine(tempDir, "logo" + ext), overwrite: true);
            }

            // Plain key=value lines; Importer never reads them.
            var manifest = "Application=DigiFact" + Environment.NewLine +
                           "DateExport=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine +
                           "Entreprise=" + _entreprise.RaisonSociale + Environment.NewLine;
            File.WriteAllText(Path.Combine(tempDir, "manifest.txt"), manifest);

            // ZipFile.CreateFromDirectory throws if the target file already exists, so an archive
            // at that path is replaced.
            if (File.Exists(cheminZip))
                File.Delete(cheminZip);

            // With includeBaseDirectory false the files sit at the archive root, where Importer
            // expects them after extraction.
            ZipFile.CreateFromDirectory(tempDir, cheminZip, CompressionLevel.Optimal, includeBaseDirectory: false);
        }
        finally
        {
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Restaure la base de données et le logo depuis un ZIP DigiFact.
    /// L'application doit être redémarrée après l'import.
    /// </summary>
    public bool Importer(string cheminZip, out string erreur)
    {
        // An out parameter must be assigned on every path; it stays empty on success.
        erreur = "";
        var tempDir = Path.Combine(Path.GetTempPath(), "DigiFact_Import_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tempDir);
            ZipFile.ExtractToDirectory(cheminZip, tempDir);

            var dbSrc = Path.Combine(tempDir, "facturation_dz.db");
            if (!File.Exists(dbSrc))
            {
                erreur = "Le fichier sélectionné n'est pas une sauvegarde DigiFact valide (base de données introuvable dans l'archive).";
                return false;
            }

            // Vérifie que c'est une base SQLite valide avec les tables attendues
            using (var testConn = new SQLiteConnection($"Data Source={dbSrc};Version=3;"))
            {
                // A file that is not SQLite makes Open or the query throw, and the outer catch
                // turns that into a message; a valid database without a Factures table returns
                // null instead.
                testConn.Open();
                using var cmd = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name='Factures'", testConn);
                var result = cmd.ExecuteScalar();
                if (result == null)
                {
                    erreur = "Le fichier sélectionné ne semble pas être une base de données DigiFact valide.";
                    return false;
                }
            }

            // Everything below modifies the live database, so every check above must already have
            // passed.
            var dbDest = _db.DbPath;

            // Force encore un checkpoint pour vider le WAL avant le remplacement
            try { _db.CheckpointWal(); } catch { }

            // Sauvegarde de la base actuelle en .bak avant d'écraser (filet de sécurité)
            var backup = dbDest + ".avant_import_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";
            // The timestamp makes the backup name unique to the second; if the copy fails, the
            // import continues without a backup.
            try { File.Copy(dbDest, backup, overwrite: true); } catch { }

            // If this overwrite throws, the catch reports it and the .bak made above is the
            // remaining copy of the previous data.
            File.Copy(dbSrc, dbDest, overwrite: true);
            // Supprime les fichiers WAL/SHM orphelins qui pourraient corrompre la nouvelle base
            foreach (var ext in new[] { "-wal", "-shm" })
            {
                var f = dbDest + ext;
                try { if (File.Exists(f)) File.Delete(f); } catch { }
            }

            // Restaure le logo s'il est présent dans le ZIP
            var logoFiles = Directory.GetFiles(tempDir, "logo.*");
            // Only the first match is restored. It goes next to the database file, not to the path
            // held in the company record, which is not changed here.
            if (logoFiles.Length > 0)
            {
                // GetDirectoryName returns null for a root path; "." then means the current
                // directory.
                var appDir = Path.GetDirectoryName(dbDest) ?? ".";
                var logoDest = Path.Combine(appDir, Path.GetFileName(logoFiles[0]));
                try { File.Copy(logoFiles[0], logoDest, overwrite: true); } catch { }
            }

            return true;
        }
        catch (Exception ex)
        {
            erreur = "Échec de l'importation : " + ex.Message;
            return false;
        }
        finally
        {
            // A failed cleanup is ignored so it cannot replace the result or error already set.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }
}
