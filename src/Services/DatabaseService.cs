/*
 * Keeps the whole invoicing store in one SQLite file: customers, items, tax rates, bank accounts,
 * invoice-type documents with their lines, payments and key/value settings. The constructor
 * creates the file and tables, seeds three tax rates and adds missing columns before any other
 * call, so every later method can assume the schema is in place. Each public method opens, uses
 * and disposes its own pooled connection. Reading a document builds its header row first, then
 * fetches its client, lines and bank account through further queries. Receivables and dashboard
 * figures are worked out in memory from ListerFactures and ListerReglementsTous, with credit notes
 * subtracted from the invoice named by their FactureOrigineId.
 */
using System.Data.SQLite;
using FacturationDZ.Models;
using System.Data;

namespace FacturationDZ.Services
{
    /// <summary>
    /// Only the file path and the connection string are kept between calls and no connection stays
    /// open, so each method stands on its own and leaves nothing half-open for the next one.
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// Used as given by File.Exists and by the connection string, so a relative value such as
        /// the default is resolved against the process's current directory; DbPath exposes that
        /// resolved absolute path.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Built once in the constructor and shared by every method, so changing an option here
        /// affects all reads and writes alike.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>Chemin absolu de la base de données actuellement utilisée.</summary>
        public string DbPath => Path.GetFullPath(_dbPath);

        /// <summary>
        /// Does file and schema work synchronously, so constructing the service can throw if the
        /// file cannot be created or opened; there is no separate initialisation step to call
        /// afterwards.
        /// </summary>
        public DatabaseService(string dbPath = "facturation_dz.db")
        {
            _dbPath = dbPath;
            // Pooling lets the many open-and-dispose pairs below reuse underlying connections
            // instead of reopening the file each time. Synchronous=Normal together with the WAL
            // journal set in InitialiserBase means fewer disk syncs; in SQLite this keeps the file
            // consistent after a crash, but the most recent commits can be lost on power failure.
            _connectionString = $"Data Source={_dbPath};Version=3;" +
                                "Pooling=True;Max Pool Size=100;" +
                                "Synchronous=Normal;";
            InitialiserBase();
        }

        /// <summary>
        /// Runs on every start and must stay repeatable: tables use IF NOT EXISTS, seeding checks
        /// for existing rows and column additions absorb the duplicate-column error.
        /// </summary>
        private void InitialiserBase()
        {
            // Creates the empty file only when it is absent, so an existing database is opened as
            // it is, with its data.
            if (!File.Exists(_dbPath))
                SQLiteConnection.CreateFile(_dbPath);

            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            // The WAL journal mode is stored in the database file, so once set it stays in effect
            // for the later connections of every method. The Factures definition here has no
            // CompteBancaireId column; that column comes only from MigrerColonnesManquantes, which
            // must therefore run after this script. SQLite checks FOREIGN KEY clauses only when
            // enforcement is switched on for a connection, which this connection string does not
            // request, so references are kept in step by hand, as in SupprimerCompteBancaire.
            using var cmd = new SQLiteCommand(@"
PRAGMA journal_mode=WAL;

CREATE TABLE IF NOT EXISTS Clients (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    Code            TEXT,
    RaisonSociale   TEXT NOT NULL,
    Adresse         TEXT,
    Wilaya          TEXT,
    NIF             TEXT,
    NIS             TEXT,
    RC              TEXT,
    AI              TEXT,
    NIN             TEXT,
    Telephone       TEXT,
    Email           TEXT,
    Type            INTEGER DEFAULT 0,
    ExonereDeTimbre INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Articles (
    Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    Code                TEXT,
    Designation         TEXT NOT NULL,
    Unite               TEXT,
    PrixUnitaireHT      REAL,
    TauxTVA             REAL DEFAULT 19,
    ExonereTVA          INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Factures (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    Numero          TEXT UNIQUE,
    Date            TEXT NOT NULL,
    DateEcheance    TEXT,
    ClientId        INTEGER,
    Type            INTEGER DEFAULT 0,
    Reference       TEXT,
    ModeReglement   TEXT,
    Observations    TEXT,
    Statut          INTEGER DEFAULT 0,
    DevisSourceId   INTEGER,
    FactureOrigineId INTEGER,
    FOREIGN KEY(ClientId) REFERENCES Clients(Id),
    FOREIGN KEY(DevisSourceId) REFERENCES Factures(Id),
    FOREIGN KEY(FactureOrigineId) REFERENCES Factures(Id)
);

CREATE TABLE IF NOT EXISTS LignesFacture (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    FactureId       INTEGER NOT NULL,
    Ordre           INTEGER,
    ArticleId       INTEGER,
    Designation     TEXT NOT NULL,
    Quantite        REAL,
    Unite           TEXT,
    PrixUnitaireHT  REAL,
    RemisePct       REAL DEFAULT 0,
    TauxTVA         REAL DEFAULT 19,
    FOREIGN KEY(FactureId) REFERENCES Factures(Id),
    FOREIGN KEY(ArticleId) REFERENCES Articles(Id)
);

CREATE TABLE IF NOT EXISTS Reglements (
    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
    FactureId   INTEGER NOT NULL,
    Date        TEXT NOT NULL,
    Montant     REAL,
    Mode        INTEGER DEFAULT 0,
    Reference   TEXT,
    Banque      TEXT,
    FOREIGN KEY(FactureId) REFERENCES Factures(Id)
);

CREATE TABLE IF NOT EXISTS Config (
    Cle     TEXT PRIMARY KEY,
    Valeur  TEXT
);

CREATE TABLE IF NOT EXISTS Taxes (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    Libelle         TEXT NOT NULL,
    Taux            REAL NOT NULL,
    Actif           INTEGER DEFAULT 1,
    EstParDefaut    INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ComptesBancaires (
    Id              INTEGER PRIMARY KEY AUTOINCREMENT,
    Banque          TEXT,
    Agence          TEXT,
    RIB             TEXT,
    IBAN            TEXT,
    Swift           TEXT,
    EstParDefaut    INTEGER DEFAULT 0
);
", conn);
            cmd.ExecuteNonQuery();
            // Seeding only reads and writes Taxes, so it does not depend on the columns that the
            // following migration adds.
            SeedTaxesParDefaut(conn);
            MigrerColonnesManquantes(conn);
        }

        /// <summary>Ajoute les colonnes qui peuvent manquer dans une base créée par une version antérieure de l'app.</summary>
        private void MigrerColonnesManquantes(SQLiteConnection conn)
        {
            // Factures.DevisSourceId (ajouté pour la fonctionnalité Devis → Facture)
            try
            {
                // SQLite has no ADD COLUMN IF NOT EXISTS form, so each column is simply attempted
                // and the error for an existing column is absorbed by the empty catch.
                // DevisSourceId, NIN and FactureOrigineId are already in the table script, so on a
                // freshly created file those three attempts always land in the catch. The catch is
                // untyped and absorbs any other exception from the statement as well.
                using var cmd = new SQLiteCommand("ALTER TABLE Factures ADD COLUMN DevisSourceId INTEGER", conn);
                cmd.ExecuteNonQuery();
            }
            catch { /* colonne déjà présente */ }

            // Clients.NIN (n° d'identification national — personnes physiques)
            try
            {
                using var cmd = new SQLiteCommand("ALTER TABLE Clients ADD COLUMN NIN TEXT", conn);
                cmd.ExecuteNonQuery();
            }
            catch { /* colonne déjà présente */ }

            // Factures.CompteBancaireId (RIB choisi pour édition de virement)
            try
            {
                // CompteBancaireId is absent from the table script, so this statement is what adds
                // it on every new database; the INSERT and UPDATE in SauvegarderFacture and the
                // detach step in SupprimerCompteBancaire name this column.
                using var cmd = new SQLiteCommand("ALTER TABLE Factures ADD COLUMN CompteBancaireId INTEGER", conn);
                cmd.ExecuteNonQuery();
            }
            catch { /* colonne déjà présente */ }

            // Factures.FactureOrigineId (Avoir Client → facture d'origine)
            try
            {
                using var cmd = new SQLiteCommand("ALTER TABLE Factures ADD COLUMN FactureOrigineId INTEGER", conn);
                cmd.ExecuteNonQuery();
            }
            catch { /* colonne déjà présente */ }
        }

        // ============================================================
        // TAXES / TVA
        // ============================================================

        private void SeedTaxesParDefaut(SQLiteConnection conn)
        {
            // Seeds only when the table is completely empty. SupprimerTaxe only deactivates rows,
            // so the count never falls back to zero through this class and the defaults are
            // inserted once per database.
            using var check = new SQLiteCommand("SELECT COUNT(*) FROM Taxes", conn);
            // COUNT(*) comes back as a boxed 64-bit integer, which is why it is unboxed to long
            // and not to int.
            long n = (long)check.ExecuteScalar()!;
            if (n > 0) return;

            // Three rates, 0, 9 and 19, with only 19 marked as default, so the single-default rule
            // kept by DefinirTaxeParDefaut holds from the start without calling it.
            var defauts = new (string Libelle, decimal Taux, bool Defaut)[]
            {
                ("Exonéré", 0m, false),
                ("Réduit",  9m, false),
                ("Normal",  19m, true),
            };
            foreach (var d in defauts)
            {
                using var ins = new SQLiteCommand(
                    "INSERT INTO Taxes (Libelle, Taux, Actif, EstParDefaut) VALUES (@l, @t, 1, @d)", conn);
                ins.Parameters.AddWithValue("@l", d.Libelle);
                // The decimal rate is bound directly and lands in the REAL column Taux, which is
                // why ListerTaxes reads it back through Convert.ToDecimal.
                ins.Parameters.AddWithValue("@t", d.Taux);
                ins.Parameters.AddWithValue("@d", d.Defaut ? 1 : 0);
                ins.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// By default returns only active rates, which hides those removed through SupprimerTaxe.
        /// Ordering by Taux gives the seeded set as 0, 9, 19; rows with equal rates come back in no
        /// defined order.
        /// </summary>
        public List<Taxe> ListerTaxes(bool actifSeulement = true)
        {
            var lst = new List<Taxe>();
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            string sql = actifSeulement
                ? "SELECT * FROM Taxes WHERE Actif = 1 ORDER BY Taux"
                : "SELECT * FROM Taxes ORDER BY Taux";
            using var cmd = new SQLiteCommand(sql, conn);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Only a stored 1 maps to true for Actif and EstParDefaut; any other number reads
                // as false.
                lst.Add(new Taxe
                {
                    Id           = Convert.ToInt32(r["Id"]),
                    Libelle      = r["Libelle"].ToString()!,
                    Taux         = Convert.ToDecimal(r["Taux"]),
                    Actif        = Convert.ToInt32(r["Actif"]) == 1,
                    EstParDefaut = Convert.ToInt32(r["EstParDefaut"]) == 1
                });
            }
            return lst;
        }

        /// <summary>
        /// The trailing SELECT last_insert_rowid() runs on the same connection right after the
        /// INSERT, so ExecuteScalar yields the new row's id.
        /// </summary>
        public int AjouterTaxe(Taxe t)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "INSERT INTO Taxes (Libelle, Taux, Actif, EstParDefaut) VALUES (@l, @t, @a, @d); SELECT last_insert_rowid();", conn);
            cmd.Parameters.AddWithValue("@l", t.Libelle);
            cmd.Parameters.AddWithValue("@t", t.Taux);
            cmd.Parameters.AddWithValue("@a", t.Actif ? 1 : 0);
            cmd.Parameters.AddWithValue("@d", t.EstParDefaut ? 1 : 0);
            int id = Convert.ToInt32(cmd.ExecuteScalar());
            // The insert already stored the flag; this call clears it on every other row so at
            // most one rate stays default. It reuses the open connection and runs outside any
            // transaction.
            if (t.EstParDefaut) DefinirTaxeParDefaut(id, conn);
            // The new id is written back to the caller's object as well as returned.
            t.Id = id;
            return id;
        }

        /// <summary>
        /// Rewrites every column of the row with the given Id. Setting EstParDefaut to false only
        /// clears this row and picks no replacement, so the table can end up with no default rate
        /// at all.
        /// </summary>
        public void ModifierTaxe(Taxe t)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "UPDATE Taxes SET Libelle=@l, Taux=@t, Actif=@a, EstParDefaut=@d WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@l",  t.Libelle);
            cmd.Parameters.AddWithValue("@t",  t.Taux);
            cmd.Parameters.AddWithValue("@a",  t.Actif ? 1 : 0);
            cmd.Parameters.AddWithValue("@d",  t.EstParDefaut ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", t.Id);
            cmd.ExecuteNonQuery();
            if (t.EstParDefaut) DefinirTaxeParDefaut(t.Id, conn);
        }

        /// <summary>
        /// Soft delete: the row stays with Actif = 0, so it still appears in ListerTaxes(false) and
        /// keeps its EstParDefaut flag. Invoice lines store the rate value itself, not a tax id, so
        /// existing documents are unaffected.
        /// </summary>
        public void SupprimerTaxe(int id)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("UPDATE Taxes SET Actif = 0 WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears the flag on all other rows first, then sets it on the target; after both
        /// statements exactly one row is default when the id exists, and none when it does not.
        /// </summary>
        private void DefinirTaxeParDefaut(int id, SQLiteConnection conn)
        {
            using var reset = new SQLiteCommand("UPDATE Taxes SET EstParDefaut = 0 WHERE Id <> @id", conn);
            reset.Parameters.AddWithValue("@id", id);
            reset.ExecuteNonQuery();
            using var set = new SQLiteCommand("UPDATE Taxes SET EstParDefaut = 1 WHERE Id = @id", conn);
            set.Parameters.AddWithValue("@id", id);
            set.ExecuteNonQuery();
        }

        // ============================================================
        // COMPTES BANCAIRES
        // ============================================================

        public List<CompteBancaire> ListerComptesBancaires()
        {
            // EstParDefaut DESC puts the default account (1) ahead of the others (0), then
            // accounts are sorted by bank name; GetCompteBancaireParDefaut relies on this order.
            var lst = new List<CompteBancaire>();
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "SELECT * FROM ComptesBancaires ORDER BY EstParDefaut DESC, Banque", conn);
            using var r = cmd.ExecuteReader();
            while (r.Read()) lst.Add(LireCompteBancaire(r));
            return lst;
        }

        /// <summary>
        /// Returns null when no row has that id, for example after the account was deleted.
        /// </summary>
        public CompteBancaire? GetCompteBancaireById(int id)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("SELECT * FROM ComptesBancaires WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? LireCompteBancaire(r) : null;
        }

        /// <summary>
        /// Returns the flagged account, else the first in list order, else null on an empty table.
        /// Example: with two unflagged accounts whose banks are B and A, A is returned because the
        /// list is sorted by Banque; if B were flagged it would sort first and be found.
        /// </summary>
        public CompteBancaire? GetCompteBancaireParDefaut()
        {
            var tous = ListerComptesBancaires();
            return tous.Find(c => c.EstParDefaut) ?? tous.FirstOrDefault();
        }

        /// <summary>
        /// A NULL column comes back from the reader as DBNull.Value, whose ToString() is an empty
        /// string, so unset fields arrive as "" rather than null; the ?. only guards against a null
        /// reference. The same holds for the other Lire* mappers.
        /// </summary>
        private static CompteBancaire LireCompteBancaire(SQLiteDataReader r) => new()
        {
            Id           = Convert.ToInt32(r["Id"]),
            Banque       = r["Banque"]?.ToString(),
            Agence       = r["Agence"]?.ToString(),
            RIB          = r["RIB"]?.ToString(),
            IBAN         = r["IBAN"]?.ToString(),
            Swift        = r["Swift"]?.ToString(),
            EstParDefaut = Convert.ToInt32(r["EstParDefaut"]) == 1
        };

        public int AjouterCompteBancaire(CompteBancaire cb)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            const string sql = @"INSERT INTO ComptesBancaires (Banque,Agence,RIB,IBAN,Swift,EstParDefaut)
                  VALUES (@b,@ag,@rib,@iban,@sw,@d); SELECT last_insert_rowid();";
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@b",   cb.Banque);
            cmd.Parameters.AddWithValue("@ag",  cb.Agence);
            cmd.Parameters.AddWithValue("@rib", cb.RIB);
            cmd.Parameters.AddWithValue("@iban",cb.IBAN);
            cmd.Parameters.AddWithValue("@sw",  cb.Swift);
            cmd.Parameters.AddWithValue("@d",   cb.EstParDefaut ? 1 : 0);
            // The id is written to the object before the default step, so the caller sees it even
            // if that later step throws.
            int newId = Convert.ToInt32(cmd.ExecuteScalar());
            cb.Id = newId;
            // Same single-default rule as for taxes: every other account loses the flag on the
            // same connection.
            if (cb.EstParDefaut) DefinirCompteBancaireParDefaut(newId, conn);
            return newId;
        }

        /// <summary>
        /// Rewrites every column by Id. Clearing EstParDefaut picks no replacement;
        /// GetCompteBancaireParDefaut then falls back to the first account by bank name.
        /// </summary>
        public void ModifierCompteBancaire(CompteBancaire cb)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            const string sql = @"UPDATE ComptesBancaires SET Banque=@b,Agence=@ag,RIB=@rib,IBAN=@iban,Swift=@sw,EstParDefaut=@d
                  WHERE Id=@id";
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@b",   cb.Banque);
            cmd.Parameters.AddWithValue("@ag",  cb.Agence);
            cmd.Parameters.AddWithValue("@rib", cb.RIB);
            cmd.Parameters.AddWithValue("@iban",cb.IBAN);
            cmd.Parameters.AddWithValue("@sw",  cb.Swift);
            cmd.Parameters.AddWithValue("@d",   cb.EstParDefaut ? 1 : 0);
            cmd.Parameters.AddWithValue("@id",  cb.Id);
            cmd.ExecuteNonQuery();
            if (cb.EstParDefaut) DefinirCompteBancaireParDefaut(cb.Id, conn);
        }

        /// <summary>
        /// Hard delete, unlike SupprimerTaxe. The delete and the detach below are two separate
        /// statements, not wrapped in a transaction.
        /// </summary>
        public void SupprimerCompteBancaire(int id)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("DELETE FROM ComptesBancaires WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            // Détacher les factures liées
            using var upd = new SQLiteCommand("UPDATE Factures SET CompteBancaireId = NULL WHERE CompteBancaireId=@id", conn);
            // Clears the link on invoices that used this account, so LireFactureBase returns a
            // null CompteBancaireId instead of an id whose lookup finds nothing. Bank names typed
            // on payments are free text in Reglements and are not touched.
            upd.Parameters.AddWithValue("@id", id);
            upd.ExecuteNonQuery();
        }

        private void DefinirCompteBancaireParDefaut(int id, SQLiteConnection conn)
        {
            using var reset = new SQLiteCommand("UPDATE ComptesBancaires SET EstParDefaut = 0 WHERE Id <> @id", conn);
            reset.Parameters.AddWithValue("@id", id);
            reset.ExecuteNonQuery();
            using var set = new SQLiteCommand("UPDATE ComptesBancaires SET EstParDefaut = 1 WHERE Id = @id", conn);
            set.Parameters.AddWithValue("@id", id);
            set.ExecuteNonQuery();
        }

        // ============================================================
        // CLIENTS
        // ============================================================


        public int AjouterClient(Client c)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            // Names NIN, which the table script creates or the migration adds, so this insert
            // needs the constructor to have run on the same file.
            const string sql = @"INSERT INTO Clients (Code,RaisonSociale,Adresse,Wilaya,NIF,NIS,RC,AI,NIN,Telephone,Email,Type,ExonereDeTimbre)
                        VALUES (@code,@rs,@adr,@wil,@nif,@nis,@rc,@ai,@nin,@tel,@email,@type,@timbre);
                        SELECT last_insert_rowid();";
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@code",   c.Code);
            cmd.Parameters.AddWithValue("@rs",     c.RaisonSociale);
            cmd.Parameters.AddWithValue("@adr",    c.Adresse);
            cmd.Parameters.AddWithValue("@wil",    c.Wilaya);
            cmd.Parameters.AddWithValue("@nif",    c.NIF);
            cmd.Parameters.AddWithValue("@nis",    c.NIS);
            cmd.Parameters.AddWithValue("@rc",     c.RC);
            cmd.Parameters.AddWithValue("@ai",     c.AI);
            cmd.Parameters.AddWithValue("@nin",    c.NIN);
            cmd.Parameters.AddWithValue("@tel",    c.Telephone);
            cmd.Parameters.AddWithValue("@email",  c.Email);
            // The enum is stored as its integer value and cast back in LireClient, so renumbering
            // TypeClient members would change how existing rows read.
            cmd.Parameters.AddWithValue("@type",   (int)c.Type);
            cmd.Parameters.AddWithValue("@timbre", c.ExonereDeTimbre ? 1 : 0);
            // The new id is only returned. Unlike AjouterTaxe and AjouterCompteBancaire it is not
            // written back to c.Id, so the caller must set it before calling ModifierClient with
            // the same object.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Overwrites every column of the row whose Id matches; an unknown Id updates nothing and
        /// raises no error.
        /// </summary>
        public void ModifierClient(Client c)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            const string sql = @"UPDATE Clients SET Code=@code,RaisonSociale=@rs,Adresse=@adr,Wilaya=@wil,
                        NIF=@nif,NIS=@nis,RC=@rc,AI=@ai,NIN=@nin,Telephone=@tel,Email=@email,
                        Type=@type,ExonereDeTimbre=@timbre WHERE Id=@id";
            using var cmd = new SQLiteCommand(sql, conn);
            // Parameters are matched by name, so adding @id before the others has no effect on
            // binding.
            cmd.Parameters.AddWithValue("@id", c.Id);
            cmd.Parameters.AddWithValue("@code",   c.Code);
            cmd.Parameters.AddWithValue("@rs",     c.RaisonSociale);
            cmd.Parameters.AddWithValue("@adr",    c.Adresse);
            cmd.Parameters.AddWithValue("@wil",    c.Wilaya);
            cmd.Parameters.AddWithValue("@nif",    c.NIF);
            cmd.Parameters.AddWithValue("@nis",    c.NIS);
            cmd.Parameters.AddWithValue("@rc",     c.RC);
            cmd.Parameters.AddWithValue("@ai",     c.AI);
            cmd.Parameters.AddWithValue("@nin",    c.NIN);
            cmd.Parameters.AddWithValue("@tel",    c.Telephone);
            cmd.Parameters.AddWithValue("@email",  c.Email);
            cmd.Parameters.AddWithValue("@type",   (int)c.Type);
            cmd.Parameters.AddWithValue("@timbre", c.ExonereDeTimbre ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the client row only. Invoices keep their ClientId and later reads find no client
        /// for them, so ListerCreances shows them with ClientId 0 and the placeholder name.
        /// </summary>
        public void SupprimerClient(int id)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("DELETE FROM Clients WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// An empty or whitespace-only search returns all clients. Otherwise the text is wrapped as
        /// %text%, so "ab" finds any client whose name, NIF, NIN or code contains ab. SQLite's LIKE
        /// ignores case for ASCII letters only, and % or _ typed by the user act as wildcards.
        /// </summary>
        public List<Client> ListerClients(string recherche = "")
        {
            var liste = new List<Client>();
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            string where = string.IsNullOrWhiteSpace(recherche) ? "" :
                "WHERE RaisonSociale LIKE @q OR NIF LIKE @q OR NIN LIKE @q OR Code LIKE @q";
            // The WHERE fragment is one of two fixed strings; the user text reaches the query only
            // through @q.
            using var cmd = new SQLiteCommand($"SELECT * FROM Clients {where} ORDER BY RaisonSociale", conn);
            if (!string.IsNullOrWhiteSpace(recherche))
                cmd.Parameters.AddWithValue("@q", $"%{recherche}%");
            using var r = cmd.ExecuteReader();
            while (r.Read()) liste.Add(LireClient(r));
            return liste;
        }

        public Client? GetClientById(int id)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("SELECT * FROM Clients WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? LireClient(r) : null;
        }

        /// <summary>
        /// Id is read by position, so it depends on Id being the first column of SELECT *, as the
        /// table script declares it. NIN is read only when the reader actually has that column,
        /// checked through HasColumn.
        /// </summary>
        private static Client LireClient(SQLiteDataReader r) => new()
        {
            Id              = r.GetInt32(0),
            Code            = r["Code"]?.ToString(),
            RaisonSociale   = r["RaisonSociale"]?.ToString(),
            Adresse         = r["Adresse"]?.ToString(),
            Wilaya          = r["Wilaya"]?.ToString(),
            NIF             = r["NIF"]?.ToString(),
            NIS             = r["NIS"]?.ToString(),
            RC              = r["RC"]?.ToString(),
            AI              = r["AI"]?.ToString(),
            NIN             = HasColumn(r, "NIN") ? r["NIN"]?.ToString() : null,
            Telephone       = r["Telephone"]?.ToString(),
            Email           = r["Email"]?.ToString(),
            Type            = (TypeClient)Convert.ToInt32(r["Type"]),
            ExonereDeTimbre = Convert.ToInt32(r["ExonereDeTimbre"]) == 1
        };

        /// <summary>Vérifie si une colonne existe dans un DataReader SQLite.</summary>
        private static bool HasColumn(SQLiteDataReader r, string columnName)
        {
            // Linear, case-insensitive scan of the reader's column names. It runs for every row
            // read, which is why it is used only for columns that may be missing.
            for (int i = 0; i < r.FieldCount; i++)
                if (r.GetName(i).Equals(columnName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ============================================================
        // ARTICLES
        // ============================================================

        public int AjouterArticle(Article a)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            // As in AjouterClient, the id from last_insert_rowid() is returned but not stored on
            // the Article.
            const string sql = @"INSERT INTO Articles (Code,Designation,Unite,PrixUnitaireHT,TauxTVA,ExonereTVA)
                        VALUES (@code,@des,@unit,@prix,@tva,@exo);
                        SELECT last_insert_rowid();";
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@code", a.Code);
            cmd.Parameters.AddWithValue("@des",  a.Designation);
            cmd.Parameters.AddWithValue("@unit", a.Unite);
            // The price is converted to double for the REAL column, while TauxTVA is bound as
            // decimal; both come back through Convert.ToDecimal in LireArticle.
            cmd.Parameters.AddWithValue("@prix", (double)a.PrixUnitaireHT);
            cmd.Parameters.AddWithValue("@tva",  a.TauxTVA);
            cmd.Parameters.AddWithValue("@exo",  a.ExonereTVA ? 1 : 0);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Full overwrite by Id; an unknown Id changes nothing. Invoice lines keep their own copy
        /// of designation, unit, price and rate, so editing an item does not alter saved documents.
        /// </summary>
        public void ModifierArticle(Article a)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            const string sql = @"UPDATE Articles SET Code=@code, Designation=@des, Unite=@unit,
                        PrixUnitaireHT=@prix, TauxTVA=@tva, ExonereTVA=@exo WHERE Id=@id";
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@code", a.Code);
            cmd.Parameters.AddWithValue("@des",  a.Designation);
            cmd.Parameters.AddWithValue("@unit", a.Unite);
            cmd.Parameters.AddWithValue("@prix", (double)a.PrixUnitaireHT);
            cmd.Parameters.AddWithValue("@tva",  a.TauxTVA);
            cmd.Parameters.AddWithValue("@exo",  a.ExonereTVA ? 1 : 0);
            cmd.Parameters.AddWithValue("@id",   a.Id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the article row only. Invoice lines keep their own copy of designation, unit,
        /// price and rate, so saved documents are unchanged.
        /// </summary>
        public void SupprimerArticle(int id)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("DELETE FROM Articles WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same search rules as ListerClients, applied to Designation and Code, with results sorted
        /// by Designation.
        /// </summary>
        public List<Article> ListerArticles(string recherche = "")
        {
            var liste = new List<Article>();
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            string where = string.IsNullOrWhiteSpace(recherche) ? "" :
                "WHERE Designation LIKE @q OR Code LIKE @q";
            using var cmd = new SQLiteCommand($"SELECT * FROM Articles {where} ORDER BY Designation", conn);
            if (!string.IsNullOrWhiteSpace(recherche))
                cmd.Parameters.AddWithValue("@q", $"%{recherche}%");
            using var r = cmd.ExecuteReader();
            while (r.Read()) liste.Add(LireArticle(r));
            return liste;
        }

        /// <summary>
        /// Convert.ToDecimal and Convert.ToInt32 throw on DBNull, so PrixUnitaireHT, TauxTVA and
        /// ExonereTVA must be non-NULL. AjouterArticle always writes them, and the table gives
        /// TauxTVA and ExonereTVA defaults.
        /// </summary>
        private static Article LireArticle(SQLiteDataReader r) => new()
        {
            Id            = r.GetInt32(0),
            Code          = r["Code"]?.ToString(),
            Designation   = r["Designation"]?.ToString(),
            Unite         = r["Unite"]?.ToString(),
            PrixUnitaireHT= Convert.ToDecimal(r["PrixUnitaireHT"]),
            TauxTVA       = Convert.ToDecimal(r["TauxTVA"]),
            ExonereTVA    = Convert.ToInt32(r["ExonereTVA"]) == 1
        };

        // ============================================================
        // FACTURES
        // ============================================================

        public string GenererNumeroFacture(TypeFacture type)
        {
            // Each document type gets its own prefix and therefore its own sequence; any type not
            // listed shares the DOC prefix.
            string prefix = type switch
            {
                TypeFacture.Facture => "FAC",
                TypeFacture.AvoirClient => "AVO",
                TypeFacture.ProForma => "PRO",
                TypeFacture.Devis => "DEV",
                _ => "DOC"
            };
            // The year comes from today's date, not from the document's Date, so a document dated
            // in another year still gets a number with the current year.
            int annee = DateTime.Today.Year;
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            // Counts rows whose number starts with the prefix and the current year, whatever their
            // stored Date, then adds one. Example: with 12 numbers FAC-<year>-… the result is
            // FAC-<year>-0013. D4 pads to four digits, and a 10000th number simply gets five.
            // Nothing is reserved here; because Numero is UNIQUE, a number that already exists
            // makes the insert in SauvegarderFacture fail and roll back.
            using var cmd = new SQLiteCommand("SELECT COUNT(*) FROM Factures WHERE Numero LIKE @motif", conn);
            cmd.Parameters.AddWithValue("@motif", $"{prefix}-{annee}-%");
            int seq = Convert.ToInt32(cmd.ExecuteScalar()) + 1;
            return $"{prefix}-{annee}-{seq:D4}";
        }

        /// <summary>
        /// Id 0 means a new document and any other value means an update. Header and lines are
        /// written in one transaction, so a failure leaves neither a header without lines nor a
        /// partial set of lines.
        /// </summary>
        public int SauvegarderFacture(Facture f)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var trans = conn.BeginTransaction();
            try
            {
                int factureId;
                if (f.Id == 0)
                {
                    const string insertSql = @"INSERT INTO Factures (Numero,Date,DateEcheance,ClientId,Type,Reference,ModeReglement,Observations,Statut,DevisSourceId,CompteBancaireId,FactureOrigineId)
                                VALUES (@num,@date,@ech,@cli,@type,@ref,@mode,@obs,@statut,@devis,@compte,@origine);
                                SELECT last_insert_rowid();";
                    using var cmd = new SQLiteCommand(insertSql, conn, trans);
                    BindFacture(cmd, f);
                    // f.Id is set only after the commit, so if a later line insert fails and the
                    // transaction rolls back, the object stays new and the next save inserts it.
                    factureId = Convert.ToInt32(cmd.ExecuteScalar());
                }
                else
                {
                    const string updateSql = @"UPDATE Factures SET Numero=@num,Date=@date,DateEcheance=@ech,ClientId=@cli,
                                Type=@type,Reference=@ref,ModeReglement=@mode,Observations=@obs,Statut=@statut,DevisSourceId=@devis,
                                CompteBancaireId=@compte,FactureOrigineId=@origine
                                WHERE Id=@id";
                    using var cmd = new SQLiteCommand(updateSql, conn, trans);
                    cmd.Parameters.AddWithValue("@id", f.Id);
                    BindFacture(cmd, f);
                    cmd.ExecuteNonQuery();
                    factureId = f.Id;
                    // Supprimer anciennes lignes
                    using var del = new SQLiteCommand("DELETE FROM LignesFacture WHERE FactureId=@id", conn, trans);
                    // On update all old lines are deleted and the current list is reinserted, so
                    // line row ids change on every save and lines removed from f.Lignes simply
                    // disappear.
                    del.Parameters.AddWithValue("@id", factureId);
                    del.ExecuteNonQuery();
                }

                // Insérer les lignes
                foreach (var l in f.Lignes)
                {
                    // Lines are written in list order with their own Ordre value; GetLignesFacture
                    // sorts by Ordre, not by insertion, when reading them back.
                    const string insertLigneSql = @"INSERT INTO LignesFacture (FactureId,Ordre,ArticleId,Designation,Quantite,Unite,PrixUnitaireHT,RemisePct,TauxTVA)
                                 VALUES (@fid,@ord,@artId,@des,@qty,@unit,@prix,@rem,@tva)";
                    using var cmdLigne = new SQLiteCommand(insertLigneSql, conn, trans);
                    cmdLigne.Parameters.AddWithValue("@fid", factureId);
                    cmdLigne.Parameters.AddWithValue("@ord", l.Ordre);
                    // A line without an Article is stored with a NULL ArticleId. GetLignesFacture
                    // does not map ArticleId back, so lines of a loaded document carry no Article
                    // and are written with NULL here when that document is saved again.
                    cmdLigne.Parameters.AddWithValue("@artId", (object?)l.Article?.Id ?? DBNull.Value);
                    cmdLigne.Parameters.AddWithValue("@des", l.Designation);
                    cmdLigne.Parameters.AddWithValue("@qty", (double)l.Quantite);
                    cmdLigne.Parameters.AddWithValue("@unit", l.Unite);
                    cmdLigne.Parameters.AddWithValue("@prix", (double)l.PrixUnitaireHT);
                    cmdLigne.Parameters.AddWithValue("@rem", (double)l.RemisePct);
                    cmdLigne.Parameters.AddWithValue("@tva", l.TauxTVA);
                    cmdLigne.ExecuteNonQuery();
                }

                // Commits only after every line insert has succeeded; the returned id equals f.Id.
                trans.Commit();
                f.Id = factureId;
                return factureId;
            }
            catch
            {
                // Any exception undoes the header and line changes together and is rethrown
                // unchanged to the caller.
                trans.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Fills every header parameter shared by the INSERT and the UPDATE statement, so both
        /// statements must keep using the same parameter names.
        /// </summary>
        private static void BindFacture(SQLiteCommand cmd, Facture f)
        {
            cmd.Parameters.AddWithValue("@num",  f.Numero);
            // Dates are stored as yyyy-MM-dd text, which sorts chronologically as plain text;
            // every ORDER BY Date clause relies on it.
            cmd.Parameters.AddWithValue("@date", f.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@ech",  f.DateEcheance?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            // A document without a client is stored with a NULL ClientId.
            cmd.Parameters.AddWithValue("@cli",  (object?)f.Client?.Id ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@type", (int)f.Type);
            cmd.Parameters.AddWithValue("@ref",  f.Reference);
            cmd.Parameters.AddWithValue("@mode", f.ModeReglement);
            cmd.Parameters.AddWithValue("@obs",  f.Observations);
            cmd.Parameters.AddWithValue("@statut",(int)f.Statut);
            cmd.Parameters.AddWithValue("@devis", (object?)f.DevisSourceId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@compte", (object?)f.CompteBancaireId ?? DBNull.Value);
            // The origin link is written only for client credit notes; for any other type it is
            // forced to NULL even when FactureOrigineId is set on the object, which keeps other
            // documents out of the credit sums in ListerCreances and GetStatsDashboard.
            cmd.Parameters.AddWithValue("@origine",
                (f.Type == TypeFacture.AvoirClient && f.FactureOrigineId.HasValue)
                    ? f.FactureOrigineId.Value : DBNull.Value);
        }

        public List<Facture> ListerFactures(string recherche = "", int? clientId = null, StatutFacture? statut = null)
        {
            var liste = new List<Facture>();
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            var filtres = new List<string>();
            if (!string.IsNullOrWhiteSpace(recherche))
                filtres.Add("f.Numero LIKE @q");
            if (clientId.HasValue)
                filtres.Add($"f.ClientId={clientId.Value}");
            if (statut.HasValue)
                filtres.Add($"f.Statut={(int)statut.Value}");

            string where = filtres.Count > 0 ? "WHERE " + string.Join(" AND ", filtres) : "";
            string sql = $@"SELECT f.* FROM Factures f {where} ORDER BY f.Date DESC, f.Id DESC";
            using var cmd = new SQLiteCommand(sql, conn);
            if (!string.IsNullOrWhiteSpace(recherche))
                cmd.Parameters.AddWithValue("@q", $"%{recherche}%");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var f = LireFactureBase(r);
                // For each row the client, the lines and, when set, the bank account are loaded by
                // further queries, so a list of n documents costs up to 3n + 1 queries; the client
                // and bank lookups each open another connection. A NULL ClientId leaves Client null.
                f.Client = r["ClientId"] != DBNull.Value ? GetClientById(Convert.ToInt32(r["ClientId"])) : null;
                // Lines are read on the same connection while the outer reader is still open,
                // which SQLite permits.
                f.Lignes = GetLignesFacture(f.Id, conn);
                if (f.CompteBancaireId.HasValue)
                    f.CompteBancaire = GetCompteBancaireById(f.CompteBancaireId.Value);
                liste.Add(f);
            }
            return liste;
        }

        /// <summary>
        /// Builds the full document like ListerFactures and, for a client credit note, also looks
        /// up the origin invoice's number; that number stays null when the origin row is gone.
        /// Returns null when no row has the id.
        /// </summary>
        public Facture? GetFactureById(int id)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("SELECT * FROM Factures WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            var f = LireFactureBase(r);
            f.Client = r["ClientId"] != DBNull.Value ? GetClientById(Convert.ToInt32(r["ClientId"])) : null;
            f.Lignes = GetLignesFacture(f.Id, conn);
            if (f.CompteBancaireId.HasValue)
                f.CompteBancaire = GetCompteBancaireById(f.CompteBancaireId.Value);
            if (f.Type == TypeFacture.AvoirClient && f.FactureOrigineId.HasValue)
            {
                using var cmdOrg = new SQLiteCommand(
                    "SELECT Numero FROM Factures WHERE Id=@id", conn);
                cmdOrg.Parameters.AddWithValue("@id", f.FactureOrigineId.Value);
                f.FactureOrigineNumero = cmdOrg.ExecuteScalar() as string;
            }
            return f;
        }

        /// <summary>
        /// Fills only the header columns; callers set Client, Lignes and CompteBancaire.
        /// CompteBancaireId and FactureOrigineId are guarded with HasColumn so a column list
        /// lacking them still maps, while DevisSourceId is read directly. Date is parsed from the
        /// stored text, which BindFacture always writes as yyyy-MM-dd.
        /// </summary>
        private static Facture LireFactureBase(SQLiteDataReader r) => new()
        {
            Id            = r.GetInt32(0),
            Numero        = r["Numero"]?.ToString(),
            Date          = DateTime.Parse(r["Date"].ToString()!),
            DateEcheance  = r["DateEcheance"] != DBNull.Value ? DateTime.Parse(r["DateEcheance"].ToString()!) : null,
            Type          = (TypeFacture)Convert.ToInt32(r["Type"]),
            Reference     = r["Reference"]?.ToString(),
            ModeReglement = r["ModeReglement"]?.ToString(),
            Observations  = r["Observations"]?.ToString(),
            Statut        = (StatutFacture)Convert.ToInt32(r["Statut"]),
            DevisSourceId = r["DevisSourceId"] != DBNull.Value ? Convert.ToInt32(r["DevisSourceId"]) : null,
            CompteBancaireId = HasColumn(r, "CompteBancaireId") && r["CompteBancaireId"] != DBNull.Value
                ? Convert.ToInt32(r["CompteBancaireId"]) : null,
            FactureOrigineId = HasColumn(r, "FactureOrigineId") && r["FactureOrigineId"] != DBNull.Value
                ? Convert.ToInt32(r["FactureOrigineId"]) : null
        };

        /// <summary>
        /// Liste tous les devis (Type = Devis) avec un filtre texte optionnel sur le numéro/client.
        /// </summary>
        public List<Facture> ListerDevis(string recherche = "")
        {
            // Devis are selected by the literal Type value 3, so this list agrees with the
            // TypeFacture.Devis checks elsewhere only while that member's value is 3. The search
            // text also matches the client name through the join.
            var liste = new List<Facture>();
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            string whereTexte = string.IsNullOrWhiteSpace(recherche) ? ""
                : "AND (f.Numero LIKE @q OR c.RaisonSociale LIKE @q)";
            // Client columns are aliased as CliId and CliNIF so they do not collide with f.Id in
            // the reader. The LEFT JOIN keeps devis whose client row was deleted; Client is then
            // left null.
            string sql = $@"
                SELECT f.*, c.Id AS CliId, c.RaisonSociale, c.NIF AS CliNIF
                FROM Factures f
                LEFT JOIN Clients c ON f.ClientId = c.Id
                WHERE f.Type = 3 {whereTexte}
                ORDER BY f.Date DESC, f.Id DESC";
            using var cmd = new SQLiteCommand(sql, conn);
            if (!string.IsNullOrWhiteSpace(recherche))
                cmd.Parameters.AddWithValue("@q", $"%{recherche}%");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var f = LireFactureBase(r);
                // Only the client's Id, name and NIF are filled; the lines are loaded as in
                // ListerFactures, so the list shows each devis's amounts. Code needing full client
                // data must reload through GetFactureById.
                f.Lignes = GetLignesFacture(f.Id, conn);
                if (r["CliId"] != DBNull.Value)
                {
                    f.Client = new Client
                    {
                        Id            = Convert.ToInt32(r["CliId"]),
                        RaisonSociale = r["RaisonSociale"]?.ToString(),
                        NIF           = r["CliNIF"]?.ToString()
                    };
                }
                liste.Add(f);
            }
            return liste;
        }

        /// <summary>
        /// Convertit un devis en facture (copie la structure et les lignes), l'enregistre
        /// et renvoie la nouvelle facture.
        /// </summary>
        public Facture ConvertirDevisEnFacture(int devisId)
        {
            // Loads the full devis, lines included. A missing id or a document of another type
            // raises a plain Exception with a French message.
            var devis = GetFactureById(devisId)
                        ?? throw new Exception("Devis introuvable.");
            if (devis.Type != TypeFacture.Devis)
                throw new Exception("Ce document n'est pas un devis.");

            // Builds a new draft invoice with a fresh FAC number and today's date; due date,
            // client, reference, payment mode and observations are copied, the bank account is
            // not, and DevisSourceId records the source devis. Lines are copied into new objects,
            // so the devis lines stay untouched, but Article is not copied and the new lines are
            // saved with a NULL ArticleId.
            var facture = new Facture
            {
                Numero          = GenererNumeroFacture(TypeFacture.Facture),
                Date            = DateTime.Today,
                DateEcheance    = devis.DateEcheance,
                Client          = devis.Client,
                Type            = TypeFacture.Facture,
                Reference       = devis.Reference,
                ModeReglement   = devis.ModeReglement,
                Observations    = devis.Observations,
                Statut          = StatutFacture.Brouillon,
                DevisSourceId   = devisId,
                Lignes          = devis.Lignes.Select(l => new LigneFacture
                {
                    Ordre           = l.Ordre,
                    Designation     = l.Designation,
                    Unite           = l.Unite,
                    Quantite        = l.Quantite,
                    PrixUnitaireHT  = l.PrixUnitaireHT,
                    RemisePct       = l.RemisePct,
                    TauxTVA         = l.TauxTVA
                }).ToList()
            };
            // The invoice is saved and committed in its own transaction. The status change that
            // follows runs on another connection outside that transaction, so if it fails the
            // invoice exists while the devis stays pending. The status is not checked beforehand,
            // so converting the same devis twice yields two invoices.
            SauvegarderFacture(facture);

            // Marquer le devis comme "Validé" (il a été converti)
            ModifierStatutFacture(devisId, StatutFacture.Validee);
            // Returns the saved object, whose Id was set by SauvegarderFacture.
            return facture;
        }

        /// <summary>
        /// Reads lines on the caller's connection, sorted by Ordre. Id, FactureId and ArticleId are
        /// not mapped. Convert.ToDecimal throws on a NULL Quantite, PrixUnitaireHT or RemisePct,
        /// none of which SauvegarderFacture ever writes as NULL.
        /// </summary>
        private List<LigneFacture> GetLignesFacture(int factureId, SQLiteConnection conn)
        {
            var lignes = new List<LigneFacture>();
            using var cmd = new SQLiteCommand("SELECT * FROM LignesFacture WHERE FactureId=@fid ORDER BY Ordre", conn);
            cmd.Parameters.AddWithValue("@fid", factureId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lignes.Add(new LigneFacture
                {
                    Ordre          = Convert.ToInt32(r["Ordre"]),
                    Designation    = r["Designation"]?.ToString(),
                    Quantite       = Convert.ToDecimal(r["Quantite"]),
                    Unite          = r["Unite"]?.ToString(),
                    PrixUnitaireHT = Convert.ToDecimal(r["PrixUnitaireHT"]),
                    RemisePct      = Convert.ToDecimal(r["RemisePct"]),
                    TauxTVA        = Convert.ToDecimal(r["TauxTVA"])
                });
            }
            return lignes;
        }

        // ============================================================
        // RÈGLEMENTS
        // ============================================================

        public int AjouterReglement(Reglement r)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            // Requires r.Facture to be set, since its Id becomes FactureId. The date is stored as
            // yyyy-MM-dd so the text comparisons in ListerReglementsTous work. Recording a payment
            // does not change the invoice's Statut, and the amount is not compared with what is
            // still owed.
            const string sql = @"INSERT INTO Reglements (FactureId,Date,Montant,Mode,Reference,Banque)
                        VALUES (@fid,@date,@mont,@mode,@ref,@banque);
                        SELECT last_insert_rowid();";
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@fid",  r.Facture.Id);
            cmd.Parameters.AddWithValue("@date", r.Date.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@mont", (double)r.Montant);
            cmd.Parameters.AddWithValue("@mode", (int)r.Mode);
            // A null reference or bank is stored as an empty string, so these columns never hold
            // NULL when written here; the dashboard's IsNullOrWhiteSpace test then treats such
            // payments as having no bank.
            cmd.Parameters.AddWithValue("@ref",  r.Reference ?? "");
            cmd.Parameters.AddWithValue("@banque",r.Banque   ?? "");
            int newId = Convert.ToInt32(cmd.ExecuteScalar());
            // The new id is written back to the caller's object, as in AjouterTaxe, and also
            // returned.
            r.Id = newId;
            return newId;
        }

        /// <summary>
        /// Hard delete by id; totals computed afterwards simply no longer include the amount.
        /// </summary>
        public void SupprimerReglement(int id)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("DELETE FROM Reglements WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Sorted by the stored date text, which is chronological for yyyy-MM-dd. The Facture
        /// property of each payment is not set.
        /// </summary>
        public List<Reglement> GetReglements(int factureId)
        {
            var liste = new List<Reglement>();
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("SELECT * FROM Reglements WHERE FactureId=@fid ORDER BY Date", conn);
            cmd.Parameters.AddWithValue("@fid", factureId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                liste.Add(new Reglement
                {
                    Id         = r.GetInt32(0),
                    Date       = DateTime.Parse(r["Date"].ToString()!),
                    Montant    = Convert.ToDecimal(r["Montant"]),
                    Mode       = (ModeReglement)Convert.ToInt32(r["Mode"]),
                    Reference  = r["Reference"]?.ToString(),
                    Banque     = r["Banque"]?.ToString()
                });
            }
            return liste;
        }

        /// <summary>
        /// COALESCE turns the NULL that SUM gives over no rows into 0. Example: payments of 3000
        /// and 2000 give 5000, and an invoice with no payment gives 0.
        /// </summary>
        public decimal GetTotalRegle(int factureId)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "SELECT COALESCE(SUM(Montant),0) FROM Reglements WHERE FactureId=@fid", conn);
            cmd.Parameters.AddWithValue("@fid", factureId);
            return Convert.ToDecimal(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Liste tous les règlements de toutes les factures, avec contexte (facture + client).
        /// Filtres optionnels.
        /// </summary>
        public List<ReglementDetail> ListerReglementsTous(string recherche = "",
                                                          int? clientId = null,
                                                          DateTime? dateDebut = null,
                                                          DateTime? dateFin = null,
                                                          ModeReglement? mode = null)
        {
            // Returns every payment with its invoice number and client name; each filter is
            // optional and they combine with AND.
            var liste = new List<ReglementDetail>();
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            var filtres = new List<string>();
            // Single quotes in the search text are doubled so the text stays inside the SQL string
            // literal; % and _ still act as wildcards. The same text is matched against client
            // name, invoice number and payment reference.
            if (!string.IsNullOrWhiteSpace(recherche))
                filtres.Add($"(c.RaisonSociale LIKE '%{recherche.Replace("'", "''")}%' OR f.Numero LIKE '%{recherche.Replace("'", "''")}%' OR r.Reference LIKE '%{recherche.Replace("'", "''")}%')");
            if (clientId.HasValue)          filtres.Add($"f.ClientId = {clientId.Value}");
            // Dates compare as yyyy-MM-dd text and stored payment dates carry no time, so both
            // bounds are inclusive: a dateFin set to a given day includes that day's payments.
            if (dateDebut.HasValue)         filtres.Add($"r.Date >= '{dateDebut.Value:yyyy-MM-dd}'");
            if (dateFin.HasValue)           filtres.Add($"r.Date <= '{dateFin.Value:yyyy-MM-dd}'");
            if (mode.HasValue)              filtres.Add($"r.Mode = {(int)mode.Value}");

            string where = filtres.Count > 0 ? "WHERE " + string.Join(" AND ", filtres) : "";
            // The inner JOIN drops payments whose invoice row no longer exists, while the LEFT
            // JOIN keeps payments whose client was deleted; ClientId then maps to 0.
            string sql = $@"
                SELECT r.Id, r.Date, r.Montant, r.Mode, r.Reference, r.Banque,
                       f.Id AS FactureId, f.Numero AS FactureNumero,
                       c.Id AS ClientId, c.RaisonSociale AS ClientNom
                FROM Reglements r
                JOIN Factures f ON r.FactureId = f.Id
                LEFT JOIN Clients c ON f.ClientId = c.Id
                {where}
                ORDER BY r.Date DESC, r.Id DESC";

            // No parameters are bound, because every filter value was written into the SQL text
            // above.
            using var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                liste.Add(new ReglementDetail
                {
                    Id             = Convert.ToInt32(reader["Id"]),
                    Date           = DateTime.Parse(reader["Date"].ToString()!),
                    Montant        = Convert.ToDecimal(reader["Montant"]),
                    Mode           = (ModeReglement)Convert.ToInt32(reader["Mode"]),
                    Reference      = reader["Reference"]?.ToString(),
                    Banque         = reader["Banque"]?.ToString(),
                    FactureId      = Convert.ToInt32(reader["FactureId"]),
                    FactureNumero  = reader["FactureNumero"]?.ToString(),
                    ClientId       = (reader["ClientId"] == DBNull.Value) ? 0 : Convert.ToInt32(reader["ClientId"]),
                    ClientNom      = reader["ClientNom"] as string ?? "(Client supprimé)"
                });
            }
            return liste;
        }

        /// <summary>
        /// Calcule les créances impayées (factures ni brouillon ni annulées avec solde > 0)
        /// Avoirs Client imputés sont déduits du montant net TTC.
        /// </summary>
        public List<LigneCreance> ListerCreances(int? clientId = null)
        {
            // Loads every document of the client, or of all clients when clientId is null, with
            // their lines, so credit notes can be matched to their origin in memory. Only real
            // invoices that are neither cancelled nor drafts are candidates.
            var toutesFactures = ListerFactures("", clientId, null);
            var factures = toutesFactures
                .Where(f => f.Type == TypeFacture.Facture
                         && f.Statut != StatutFacture.Annulee
                         && f.Statut != StatutFacture.Brouillon)
                .ToList();

            // With no candidate invoice, payments and credit notes are not even read.
            if (factures.Count == 0) return new();

            // Sums payments per invoice id; the clientId filter narrows the payments to invoices
            // of that client.
            var regleParFacture = ListerReglementsTous(
                "", clientId, null, null, null)
                .GroupBy(r => r.FactureId)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Montant));

            // Credit notes that are not cancelled and name an origin are summed per origin
            // invoice. Drafts are not excluded here, so a draft credit note already reduces the
            // balance. Their TotalTTC is positive and is recorded as the credited amount.
            var avoirParFacture = toutesFactures
                .Where(f => f.Type == TypeFacture.AvoirClient
                         && f.Statut != StatutFacture.Annulee
                         && f.FactureOrigineId.HasValue)
                .GroupBy(f => f.FactureOrigineId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(f => f.TotalTTC));

            // Rows whose Solde is 0.01 or less are dropped, which absorbs rounding on settled
            // invoices; the rest are ordered most overdue first, then oldest first.
            return factures
                .Select(f =>
                {
                    // A missing key means nothing paid or credited for that invoice, giving 0.
                    var regle = regleParFacture.TryGetValue(f.Id, out var r) ? r : 0;
                    var avoir = avoirParFacture.TryGetValue(f.Id, out var a) ? a : 0;
                    // Solde and JoursRetard are derived by LigneCreance from the values set here.
                    return new LigneCreance
                    {
                        FactureId      = f.Id,
                        FactureNumero  = f.Numero,
                        Date           = f.Date,
                        DateEcheance   = f.DateEcheance,
                        ClientId       = f.Client?.Id ?? 0,
                        ClientNom      = f.Client?.RaisonSociale ?? "(Client supprimé)",
                        TotalTTC       = f.TotalTTC,
                        TotalRegle     = regle,
                        TotalAvoir     = avoir
                    };
                })
                .Where(l => l.Solde > 0.01m)
                .OrderByDescending(l => l.JoursRetard)
                .ThenBy(l => l.Date)
                .ToList();
        }

        /// <summary>
        /// Retourne les factures FAC non annulées d'un client pour l'imputation d'un avoir.
        /// </summary>
        public List<Facture> GetFacturesEligiblesAvoir(int clientId)
        {
            // Same eligibility as ListerCreances, newest first. The remaining balance is not
            // checked, so fully paid or fully credited invoices are still offered.
            return ListerFactures("", clientId, null)
                .Where(f => f.Type == TypeFacture.Facture
                         && f.Statut != StatutFacture.Annulee
                         && f.Statut != StatutFacture.Brouillon)
                .OrderByDescending(f => f.Date)
                .ToList();
        }

        // ============================================================
        // STATISTIQUES DASHBOARD
        // ============================================================

        public DashboardStats GetStatsDashboard()
        {
            // Loads every document with its client and lines once and every payment once; all the
            // figures below are computed in memory from these two lists.
            var toutes = ListerFactures();
            // KPIs CA (mois, année, impayés) : Facture + AvoirClient (signés).
            var facturesEtAvoirs = toutes
                .Where(f => f.Type == TypeFacture.Facture || f.Type == TypeFacture.AvoirClient)
                .ToList();
            var tousReglements = ListerReglementsTous();
            // Payment totals per invoice, as in ListerCreances but with no client filter.
            var regleParFacture = tousReglements
                .GroupBy(r => r.FactureId)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Montant));

            // Montant TTC signé : négatif pour un avoir client.
            decimal GetTTCSigne(Facture f) =>
                f.Type == TypeFacture.AvoirClient ? -f.TotalTTC : f.TotalTTC;

            var aujourdHui = DateTime.Today;
            // Only cancelled documents are excluded, so drafts count. Example: this month, a
            // 119000 invoice and a 19000 credit note give a CaMois of 100000.
            decimal caMois   = facturesEtAvoirs
                .Where(f => f.Statut != StatutFacture.Annulee
                         && f.Date.Year  == aujourdHui.Year
                         && f.Date.Month == aujourdHui.Month)
                .Sum(GetTTCSigne);

            // Same signed sum over the whole current calendar year.
            decimal caAnnee  = facturesEtAvoirs
                .Where(f => f.Statut != StatutFacture.Annulee
                         && f.Date.Year == aujourdHui.Year)
                .Sum(GetTTCSigne);

            // Avoir déjà imputé sur chaque facture origine (pour le net impayé).
            var avoirParFacture = facturesEtAvoirs
                .Where(f => f.Type == TypeFacture.AvoirClient
                         && f.Statut != StatutFacture.Annulee
                         && f.FactureOrigineId.HasValue)
                .GroupBy(f => f.FactureOrigineId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(f => f.TotalTTC));

            // Unlike ListerCreances, draft invoices are included here and only cancelled ones are
            // left out. Example: an invoice of 119000 with 50000 paid and 19000 credited adds
            // 50000; with 130000 paid, Math.Max clamps it to 0, so an overpayment cannot offset
            // another invoice.
            decimal impayes = facturesEtAvoirs
                .Where(f => f.Type == TypeFacture.Facture && f.Statut != StatutFacture.Annulee)
                .Sum(f =>
                {
                    var regle = regleParFacture.TryGetValue(f.Id, out var r) ? r : 0;
                    var avoir = avoirParFacture.TryGetValue(f.Id, out var a) ? a : 0;
                    return Math.Max(0, f.TotalTTC - regle - avoir);
                });

            // All cash payments ever recorded, whatever the date, type or status of their invoice.
            decimal totalEspeces = tousReglements
                .Where(r => r.Mode == ModeReglement.Especes)
                .Sum(r => r.Montant);

            // Non-cash payments with a bank name, grouped by trimmed name. Grouping is
            // case-sensitive, so the same bank typed with different capitals gives separate
            // totals. The largest total comes first.
            var totalsParBanque = tousReglements
                .Where(r => r.Mode != ModeReglement.Especes && !string.IsNullOrWhiteSpace(r.Banque))
                .GroupBy(r => r.Banque!.Trim())
                .Select(g => new BanqueTotal
                {
                    Banque  = g.Key,
                    Montant = g.Sum(r => r.Montant)
                })
                .OrderByDescending(b => b.Montant)
                .ToList();

            // Invoice counts include every status, cancelled ones too. NbClients loads the full
            // client list just to count it. Pending devis are those neither cancelled nor Validee,
            // the status ConvertirDevisEnFacture sets. DernieresFactures keeps the six newest
            // invoices.
            return new DashboardStats
            {
                NbFacturesMois = facturesEtAvoirs.Count(f => f.Type == TypeFacture.Facture
                    && f.Date.Year  == aujourdHui.Year
                    && f.Date.Month == aujourdHui.Month),
                NbFacturesTotal = facturesEtAvoirs.Count(f => f.Type == TypeFacture.Facture),
                CaMois  = caMois,
                CaAnnee = caAnnee,
                MontantImpaye = impayes,
                NbClients = ListerClients().Count,
                NbDevisEnAttente = toutes.Count(f => f.Type == TypeFacture.Devis
                                                  && f.Statut != StatutFacture.Annulee
                                                  && f.Statut != StatutFacture.Validee),
                DernieresFactures = toutes
                    .Where(f => f.Type == TypeFacture.Facture)
                    .OrderByDescending(f => f.Date)
                    .ThenByDescending(f => f.Id)
                    .Take(6)
                    .ToList(),
                TotalEspeces = totalEspeces,
                TotalsParBanque = totalsParBanque
            };
        }

        /// <summary>
        /// Changes only Statut; an unknown id updates nothing and raises no error.
        /// </summary>
        public void ModifierStatutFacture(int id, StatutFacture statut)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("UPDATE Factures SET Statut=@s WHERE Id=@id", conn);
            cmd.Parameters.AddWithValue("@s",  (int)statut);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        // ============================================================
        // CONFIG
        // ============================================================

        public string GetConfig(string cle, string defaut = "")
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("SELECT Valeur FROM Config WHERE Cle=@cle", conn);
            cmd.Parameters.AddWithValue("@cle", cle);
            // ExecuteScalar gives null when the key has no row, so defaut is returned. A row whose
            // Valeur is NULL yields DBNull, whose text is empty, so "" is returned instead of
            // defaut.
            return cmd.ExecuteScalar()?.ToString() ?? defaut;
        }

        /// <summary>
        /// Cle is the primary key, so INSERT OR REPLACE either adds the key or replaces the
        /// existing row with the new value.
        /// </summary>
        public void SetConfig(string cle, string valeur)
        {
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand(
                "INSERT OR REPLACE INTO Config (Cle, Valeur) VALUES (@cle, @val)", conn);
            cmd.Parameters.AddWithValue("@cle", cle);
            cmd.Parameters.AddWithValue("@val", valeur);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Force SQLite à appliquer toutes les écritures en attente dans le WAL
        /// vers le fichier .db principal. À appeler AVANT une sauvegarde/copie.
        /// </summary>
        public void CheckpointWal()
        {
            // A FULL checkpoint copies committed changes from the -wal file into the main file, so
            // a copy of the .db file taken afterwards holds them; writes made after the call go to
            // the WAL again.
            using var conn = new SQLiteConnection(_connectionString);
            conn.Open();
            using var cmd = new SQLiteCommand("PRAGMA wal_checkpoint(FULL);", conn);
            cmd.ExecuteNonQuery();
        }

    }
}
