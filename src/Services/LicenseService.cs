/*
 * Handles offline licensing and the trial period using values derived with HMAC-SHA256 keyed by
 * SECRET. A machine ID is hashed from hardware data read through WMI, falling back to environment
 * names; the licence key, trial-extension codes and auth-reset codes are all HMACs of that ID,
 * encoded in a custom Base32 alphabet and grouped with dashes, so checking a key means recomputing
 * it and comparing. The trial start date is XOR-encoded, Base64-encoded and stored twice, in the
 * config table through DatabaseService and under HKCU in the registry. TrialDaysRemaining calls
 * EnsureTrialStarted first, which aligns both copies on the earlier date, and it records the last
 * run time in the registry to detect a clock moved backwards.
 */
using System.Security.Cryptography;
using System.Text;
using FacturationDZ.Models;
using Microsoft.Win32;
using System.Management;

namespace FacturationDZ.Services;

/// <summary>
/// Système de licence offline : clé de 20 chars (format XXXXX-...) basée sur l'empreinte matérielle.
/// Période d'essai 7 jours tracée à la fois en BDD et en Registre HKCU, avec détection de recul d'horloge.
/// </summary>
public class LicenseService
{
    // Secret partagé — toute licence déjà fournie est invalidée si changé
    private const string SECRET = "CHANGE_ME_LICENSE_SECRET";

    /// <summary>
    /// TrialStart is written both to the config table and to the registry, LastRun only to the
    /// registry, LicenseKey only to the config table.
    /// </summary>
    private const string CFG_TRIAL_START = "TrialStart";      // date ISO obfuscée (XOR + Base64)
    private const string CFG_LAST_RUN    = "LastRun";          // dernière date de lancement (anti-rollback)
    private const string CFG_LICENSE_KEY = "LicenseKey";
    private const string REG_PATH        = @"Software\ZENTATIX\DigiFact";

    /// <summary>
    /// Also the number of days each trial extension shifts the start date.
    /// </summary>
    public const int TRIAL_DAYS = 7;

    // ── Prolongation de l'essai (3 extensions max, +7j chacune, code par machine) ──
    private const string CFG_TRIAL_EXT_COUNT = "TrialExtCount";
    /// <summary>
    /// Extensions are numbered 1 to MAX_TRIAL_EXTENSIONS, and each number has its own code.
    /// </summary>
    public  const int    MAX_TRIAL_EXTENSIONS = 3;

    private readonly DatabaseService _db;

    public LicenseService(DatabaseService db) => _db = db;

    /// <summary>Empreinte matérielle lisible (16 hex affichés en groupes de 4 : XXXX-XXXX-XXXX-XXXX).</summary>
    public string GetMachineId()
    {
        string raw;
        // When WMI returns neither UUID nor disk serial, GetHardwareFingerprint throws and the ID
        // is built from machine name, user name and OS version instead, so changing any of those
        // changes the ID.
        try { raw = GetHardwareFingerprint(); }
        catch { raw = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion; }
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
        // Keeps the first 16 hex digits of the SHA-256 hash (64 bits), e.g. A1B2C3D4E5F60718...
        // becomes A1B2-C3D4-E5F6-0718; BitConverter already writes hex in uppercase.
        var hex = BitConverter.ToString(hash).Replace("-", "")[..16];
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4))).ToUpperInvariant();
    }

    private string GetHardwareFingerprint()
    {
        // UUID de la carte mère + numéro série du disque
        string uuid = "", disk = "";
        try
        {
            using var s1 = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            // If several rows come back, the last UUID read is kept.
            foreach (var o in s1.Get()) uuid = o["UUID"]?.ToString() ?? "";
        }
        catch { }
        try
        {
            using var s2 = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
            // Only the first disk WMI returns is used; break stops after it.
            foreach (var o in s2.Get()) { disk = o["SerialNumber"]?.ToString() ?? ""; break; }
        }
        catch { }
        // The machine name is always part of the input, so renaming the computer changes the
        // machine ID and a stored key stops matching.
        var raw = uuid + "|" + disk + "|" + Environment.MachineName;
        // Throws only when both WMI values are empty, which sends GetMachineId to its fallback.
        if (string.IsNullOrWhiteSpace(uuid) && string.IsNullOrWhiteSpace(disk))
            throw new InvalidOperationException("WMI indisponible");
        return raw;
    }

    /// <summary>
    /// Calcule la clé attendue pour un MachineId donné.
    /// Format : XXXXX-XXXXX-XXXXX-XXXXX (20 chars Base32, sans ambiguïté 0/O 1/I).
    /// </summary>
    public static string ComputerExpectedKey(string machineId)
    {
        // Trimming and uppercasing make "a1b2-..." and "A1B2-..." give the same key; the dashes
        // stay in the HMAC input.
        var key = (machineId ?? "").Trim().ToUpperInvariant();
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SECRET));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(key));
        var b32 = ToBase32(hash);
        // The 32-byte hash yields 52 Base32 characters (256 bits / 5, rounded up); the first 20
        // carry 100 bits and are split into four groups of five.
        var cle20 = b32[..20];
        return string.Join("-", Enumerable.Range(0, 4).Select(i => cle20.Substring(i * 5, 5)));
    }

    // Alphabet Base32 sans caractères ambigus (0, 1, O, I)
    private static readonly char[] Base32Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".ToCharArray();

    /// <summary>
    /// Reads bits most significant first: each byte is shifted into value, and every complete 5-bit
    /// group becomes one character. Older bits pile up above the pending ones and may wrap, but
    /// only the lowest bits, at most 12, are ever read through the mask.
    /// </summary>
    private static string ToBase32(byte[] data)
    {
        var sb = new StringBuilder();
        int bits = 0, value = 0;
        foreach (var b in data)
        {
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                // E.g. after a first byte 0xFF, bits is 8 and (value >> 3) & 31 is 31, which
                // appends '9' and leaves 3 bits pending.
                sb.Append(Base32Chars[(value >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // Leftover bits are shifted to the top of a last 5-bit group and padded with zeros; no '='
        // padding is added.
        if (bits > 0)
            sb.Append(Base32Chars[(value << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public bool IsLicensed()
    {
        // The key is checked against one recomputed from the current machine ID on every call, so
        // a database moved to another machine reads as unlicensed.
        var saved = _db.GetConfig(CFG_LICENSE_KEY, "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(saved)) return false;
        var expected = ComputerExpectedKey(GetMachineId());
        return string.Equals(saved, expected, StringComparison.OrdinalIgnoreCase);
    }

    public bool TryActivate(string enteredKey)
    {
        // Spaces are removed but dashes are kept, so the key has to be entered with its dashes in
        // the same places.
        var key = (enteredKey ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        var expected = ComputerExpectedKey(GetMachineId());
        if (!string.Equals(key, expected, StringComparison.OrdinalIgnoreCase))
            return false;
        // Stores the normalised form, which IsLicensed recomputes and compares on later calls.
        _db.SetConfig(CFG_LICENSE_KEY, key);
        return true;
    }

    // ── Extensions de l'essai ──────────────────────────────────────────────────
    /// <summary>Nombre de prolongations déjà utilisées sur cette machine (0..3).</summary>
    public int TrialExtensionsUtilisees
    {
        get
        {
            // A missing or non-numeric stored value counts as zero extensions used.
            if (!int.TryParse(_db.GetConfig(CFG_TRIAL_EXT_COUNT, "0"), out var n)) return 0;
            return n;
        }
    }

    public bool PeutProlongerEssai => TrialExtensionsUtilisees < MAX_TRIAL_EXTENSIONS;

    /// <summary>Code attendu pour une prolongation donnée.</summary>
    public static string ComputeExpectedExtensionCode(string machineId, int numeroProlongation)
    {
        var id = (machineId ?? "").Trim().ToUpperInvariant();
        // The prefix and the number make each extension code differ from the licence key and from
        // the others, e.g. the second extension for ID X hashes "TRIAL-EXT-X-2".
        var data = "TRIAL-EXT-" + id + "-" + numeroProlongation;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SECRET));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        var b32 = ToBase32(hash);
        // Sixteen characters in four groups of four, unlike the licence key's four groups of five.
        var code16 = b32[..16];
        return string.Join("-", Enumerable.Range(0, 4).Select(i => code16.Substring(i * 4, 4)));
    }

    /// <summary>
    /// Tente une prolongation de l'essai. Code valide → date de début d'essai décalée de +7 jours, compteur incrémenté.
    /// </summary>
    public bool TryProlongerEssai(string codeSaisi)
    {
        if (!PeutProlongerEssai) return false;
        // Only the code for the next number is accepted, so codes must be used in order and a code
        // already used fails.
        var numero = TrialExtensionsUtilisees + 1;
        var expected = ComputeExpectedExtensionCode(GetMachineId(), numero);
        var saisi = (codeSaisi ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        if (!string.Equals(saisi, expected, StringComparison.OrdinalIgnoreCase))
            return false;

        // Moving the start forward by TRIAL_DAYS adds seven days: with a start six days ago (1 day
        // left), the new start is tomorrow and 7 − (−1) gives 8 days. With no stored start, now is
        // used, giving 14.
        var debutExistant = ReadTrialStart() ?? DateTime.Now;
        var nouveauDebut = debutExistant.AddDays(TRIAL_DAYS);

        // Both copies must get the new date, or EnsureTrialStarted would keep the earlier one and
        // cancel the extension; the counter is written only after the dates.
        WriteTrialStartToDb(nouveauDebut);
        WriteTrialStartToRegistry(nouveauDebut);
        _db.SetConfig(CFG_TRIAL_EXT_COUNT, numero.ToString());
        return true;
    }

    // ── Réinitialisation d'authentification ──
    /// <summary>Code attendu pour un reset N.</summary>
    public static string ComputeExpectedAuthResetCode(string machineId, int numeroReset)
    {
        var id = (machineId ?? "").Trim().ToUpperInvariant();
        // Same HMAC and Base32 steps as the extension code, with its own prefix so the two kinds
        // of code never coincide for the same number.
        var data = "AUTH-RESET-" + id + "-" + numeroReset;
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SECRET));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        var b32 = ToBase32(hash);
        var code16 = b32[..16];
        return string.Join("-", Enumerable.Range(0, 4).Select(i => code16.Substring(i * 4, 4)));
    }

    // ── Essai 7 jours ────────────────────────
    public int TrialDaysRemaining()
    {
        // Brings both stores to the same, earliest start before it is read.
        EnsureTrialStarted();
        var debut = ReadTrialStart() ?? DateTime.Now;
        var maintenant = DateTime.Now;
        // Détection rollback d'horloge : maintenant est antérieur au LastRun (avec marge tolérance 2h)
        var lastRun = ReadLastRun();
        // With the 2-hour margin, a clock set 3 hours before LastRun ends the trial, while 1 hour
        // does not.
        if (lastRun.HasValue && maintenant < lastRun.Value.AddHours(-2))
            return 0; // horloge reculée → essai considéré terminé
        // LastRun moves forward only when no rollback was seen, so the check stays active until
        // the clock comes back to within 2 hours of the recorded time.
        WriteLastRun(maintenant);
        // Counts calendar days, not elapsed hours: a start at 23:00 yesterday already counts as
        // one day, leaving 6.
        var daysSinceStart = (maintenant.Date - debut.Date).Days;
        var remaining = TRIAL_DAYS - daysSinceStart; // 7 le 1er jour, 0 à partir de J+7
        return Math.Max(0, remaining);
    }

    private void EnsureTrialStarted()
    {
        // Unifie : si l'un des caches existe → conserver la plus ancienne date, sinon créer
        var dbStart = ReadTrialStartFromDb();
        var regStart = ReadTrialStartFromRegistry();
        DateTime effective;
        // Keeping the earliest date means deleting one copy does not restart the trial, and
        // writing both below recreates the missing copy.
        if (dbStart.HasValue && regStart.HasValue)
            effective = dbStart.Value < regStart.Value ? dbStart.Value : regStart.Value;
        else if (dbStart.HasValue) effective = dbStart.Value;
        else if (regStart.HasValue) effective = regStart.Value;
        else effective = DateTime.Now;

        WriteTrialStartToDb(effective);
        WriteTrialStartToRegistry(effective);
    }

    /// <summary>
    /// The database copy wins; the registry is read only when the config value is missing or
    /// unreadable.
    /// </summary>
    private DateTime? ReadTrialStart()
    {
        var db = ReadTrialStartFromDb();
        if (db.HasValue) return db;
        return ReadTrialStartFromRegistry();
    }

    // ── Encodage XOR avec SECRET ──
    private static string Obfuscate(string plain)
    {
        var bytes = Encoding.UTF8.GetBytes(plain);
        var key = Encoding.UTF8.GetBytes(SECRET);
        for (int i = 0; i < bytes.Length; i++) bytes[i] ^= key[i % key.Length];
        return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Returns null when the text is not valid Base64, so callers treat the value as absent.
    /// </summary>
    private static string? Deobfuscate(string obf)
    {
        try
        {
            var bytes = Convert.FromBase64String(obf);
            var key = Encoding.UTF8.GetBytes(SECRET);
            for (int i = 0; i < bytes.Length; i++) bytes[i] ^= key[i % key.Length];
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    private DateTime? ReadTrialStartFromDb()
    {
        var raw = _db.GetConfig(CFG_TRIAL_START, "");
        if (string.IsNullOrEmpty(raw)) return null;
        var plain = Deobfuscate(raw);
        // A value that does not parse as a date also counts as absent, so EnsureTrialStarted falls
        // back to the other store or to now.
        if (plain == null || !DateTime.TryParse(plain, out var dt)) return null;
        return dt;
    }

    /// <summary>
    /// The "o" format writes the full ISO 8601 date and time with its offset, which
    /// DateTime.TryParse reads back.
    /// </summary>
    private void WriteTrialStartToDb(DateTime d) => _db.SetConfig(CFG_TRIAL_START, Obfuscate(d.ToString("o")));

    private DateTime? ReadTrialStartFromRegistry()
    {
        try
        {
            // OpenSubKey returns null when the key does not exist, which the null-conditional
            // turns into an absent value.
            using var k = Registry.CurrentUser.OpenSubKey(REG_PATH);
            var raw = k?.GetValue(CFG_TRIAL_START) as string;
            if (string.IsNullOrEmpty(raw)) return null;
            var plain = Deobfuscate(raw);
            if (plain == null || !DateTime.TryParse(plain, out var dt)) return null;
            return dt;
        }
        catch { return null; }
    }

    private void WriteTrialStartToRegistry(DateTime d)
    {
        try
        {
            // CreateSubKey opens or creates the key; a failure is ignored and the config-table
            // copy still holds the date.
            using var k = Registry.CurrentUser.CreateSubKey(REG_PATH);
            k?.SetValue(CFG_TRIAL_START, Obfuscate(d.ToString("o")));
        }
        catch { }
    }

    private DateTime? ReadLastRun()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(REG_PATH);
            var raw = k?.GetValue(CFG_LAST_RUN) as string;
            if (string.IsNullOrEmpty(raw)) return null;
            var plain = Deobfuscate(raw);
            if (plain == null || !DateTime.TryParse(plain, out var dt)) return null;
            return dt;
        }
        catch { return null; }
    }

    private void WriteLastRun(DateTime d)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(REG_PATH);
            k?.SetValue(CFG_LAST_RUN, Obfuscate(d.ToString("o")));
        }
        catch { }
    }
}
