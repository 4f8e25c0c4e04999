/*
 * Stores an optional user name and a salted PBKDF2 (HMAC-SHA-256) password hash in the
 * configuration table, through DatabaseService, and checks login attempts against them; a hash in
 * the former single SHA-256 form still matches and is replaced at that login. It also lets the
 * credentials be replaced with a reset code computed from the machine id and a counter. Protection
 * counts as on only when the active flag is "1" and a hash is stored. Turning it off leaves the user
 * name, hash and salt in place.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FacturationDZ.Services
{
    /// <summary>
    /// Protection optionnelle d'accès à DigiFact par utilisateur + mot de passe.
    /// 
    /// Le mot de passe n'est jamais stocké en clair : seul un hash PBKDF2 (HMAC-SHA-256) salé
    /// est persisté dans la table Config (clés AuthActif, AuthUser, AuthHash, AuthSalt).
    /// 
    /// Si le mot de passe est oublié, un code de réinitialisation peut être saisi
    /// (voir LicenseService.ComputeExpectedAuthResetCode).
    /// Désactiver la protection rend l'accès au logiciel à nouveau libre.
    /// </summary>
    public class AuthService
    {
        /// <summary>
        /// These are keys in the configuration table. Renaming one would orphan the value already
        /// stored under the old key.
        /// </summary>
        private const string CFG_ACTIF     = "AuthActif";
        private const string CFG_USER      = "AuthUser";
        private const string CFG_HASH      = "AuthHash";
        private const string CFG_SALT      = "AuthSalt";
        private const string CFG_RESET_CNT = "AuthResetCount";

        /// <summary>
        /// Marks a hash computed with PBKDF2; a stored hash without it is the former single SHA-256
        /// round, still accepted at login and then replaced.
        /// </summary>
        private const string PREFIXE_PBKDF2 = "PBKDF2$";
        private const int ITERATIONS_PBKDF2 = 100000;

        private readonly DatabaseService _db;
        private readonly LicenseService _license;

        public AuthService(DatabaseService db, LicenseService license)
        {
            _db = db;
            _license = license;
        }

        /// <summary>
        /// Returns the same id that TryReinitialiserAvecCode feeds into the expected reset code.
        /// </summary>
        public string GetMachineId() => _license.GetMachineId();

        /// <summary>True si un utilisateur a été configuré ET si la protection est active.</summary>
        public bool ProtectionActive =>
            _db.GetConfig(CFG_ACTIF, "0") == "1"
            && !string.IsNullOrEmpty(_db.GetConfig(CFG_HASH, ""));

        /// <summary>Nom d'utilisateur actuellement enregistré (peut être vide avant toute configuration).</summary>
        public string UtilisateurConfigure => _db.GetConfig(CFG_USER, "");

        /// <summary>
        /// Vérifie utilisateur + mot de passe. Retourne toujours true si la protection n'est pas active
        /// (accès libre).
        /// </summary>
        public bool VerifierIdentifiants(string utilisateur, string motDePasse)
        {
            // With protection off, any name and password are accepted, including null.
            if (!ProtectionActive)
                return true;

            string userConfig = _db.GetConfig(CFG_USER, "");
            // The name comparison trims the input and ignores case, so " Admin " matches a stored
            // "admin". Stored names are trimmed when they are saved.
            if (!string.Equals((utilisateur ?? "").Trim(), userConfig, StringComparison.OrdinalIgnoreCase))
                return false;

            string saltB64 = _db.GetConfig(CFG_SALT, "");
            string hashStocke = _db.GetConfig(CFG_HASH, "");
            // The hash is recomputed with the stored salt, in the form the stored hash has. A null
            // password is hashed as empty, the same way DefinirIdentifiants handles it.
            bool pbkdf2 = hashStocke.StartsWith(PREFIXE_PBKDF2, StringComparison.Ordinal);
            string hashCalcule = CalculerHash(motDePasse ?? "", saltB64, pbkdf2);
            bool valide = string.Equals(hashCalcule, hashStocke, StringComparison.Ordinal);
            // A hash in the former single-round form is stored again in the PBKDF2 form.
            if (valide && !pbkdf2) DefinirIdentifiants(userConfig, motDePasse ?? "");
            return valide;
        }

        /// <summary>
        /// Enregistre un nouvel identifiant + mot de passe et active la protection.
        /// </summary>
        public void DefinirIdentifiants(string utilisateur, string motDePasse)
        {
            // Sel aléatoire (16 octets) puis hash PBKDF2 salé : même un accès brut à la base
            // de données ne permet pas de retrouver le mot de passe en clair.
            byte[] sel = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(sel);
            string saltB64 = Convert.ToBase64String(sel);
            // A fresh salt is drawn on every call, so setting the same password twice stores a
            // different hash each time.
            _db.SetConfig(CFG_SALT, saltB64);
            _db.SetConfig(CFG_HASH, CalculerHash(motDePasse ?? "", saltB64));
            _db.SetConfig(CFG_USER, (utilisateur ?? "").Trim());
            // The active flag is written last, so it is set only after the user, hash and salt
            // have been saved.
            _db.SetConfig(CFG_ACTIF, "1");
        }

        /// <summary>Modifie le nom d'utilisateur seul (mot de passe conservé).</summary>
        public void RenommerUtilisateur(string nouvelUtilisateur)
        {
            // The hash does not include the user name, so renaming leaves the current password
            // valid.
            _db.SetConfig(CFG_USER, (nouvelUtilisateur ?? "").Trim());
        }

        /// <summary>Désactive complètement la protection (l'utilisateur pourra rouvrir sans mot de passe).</summary>
        public void DesactiverProtection()
        {
            // Only the flag changes. ProtectionActive then reads false, and VerifierIdentifiants
            // accepts anything.
            _db.SetConfig(CFG_ACTIF, "0");
        }

        private static string CalculerHash(string motDePasse, string saltBase64, bool pbkdf2 = true)
        {
            if (pbkdf2)
            {
                // PBKDF2-HMAC-SHA-256 over the salt's bytes: every guess of an offline attack costs
                // ITERATIONS_PBKDF2 rounds instead of one.
                using var kdf = new Rfc2898DeriveBytes(motDePasse, Convert.FromBase64String(saltBase64),
                    ITERATIONS_PBKDF2, HashAlgorithmName.SHA256);
                return PREFIXE_PBKDF2 + Convert.ToBase64String(kdf.GetBytes(32));
            }
            // Former form, read only to check a hash stored before PBKDF2.
            using var sha = SHA256.Create();
            // The salt's base64 text, not its raw bytes, is joined to the password with "|" and
            // hashed as UTF-8. For example, salt "abc=" and password "x" hash the text "abc=|x".
            byte[] entree = Encoding.UTF8.GetBytes(saltBase64 + "|" + motDePasse);
            return Convert.ToBase64String(sha.ComputeHash(entree));
        }

        // ── Réinitialisation via code ─────────────────────────────────────

        /// <summary>
        /// Numéro du prochain code de réinitialisation qui sera accepté. Incrémenté à chaque
        /// réinitialisation réussie pour qu'un même code ne puisse être rejoué.
        /// </summary>
        public int ProchainNumeroReset
        {
            get
            {
                // A missing or unreadable counter parses as 0, so the first code accepted is
                // number 1.
                int.TryParse(_db.GetConfig(CFG_RESET_CNT, "0"), out int n);
                return n + 1;
            }
        }

        /// <summary>
        /// Tente de réinitialiser les identifiants avec le code saisi. En cas de succès,
        /// enregistre le nouvel utilisateur/mot de passe (protection activée) et consomme
        /// le code (incrémente le compteur).
        /// </summary>
        public bool TryReinitialiserAvecCode(string codeSaisi, string nouvelUtilisateur, string nouveauMotDePasse)
        {
            int n = ProchainNumeroReset;
            string attendu = LicenseService.ComputeExpectedAuthResetCode(_license.GetMachineId(), n);

            // The input is trimmed, upper-cased and stripped of spaces, then compared without
            // regard to case. So "ab 12" and "AB12" are treated as the same code.
            if (!string.Equals((codeSaisi ?? "").Trim().ToUpperInvariant().Replace(" ", ""),
                               attendu, StringComparison.OrdinalIgnoreCase))
                return false;

            DefinirIdentifiants(nouvelUtilisateur, nouveauMotDePasse);
            // The counter is saved only after a success, so a wrong code can be retried. A code
            // that has been used stops matching, because the next expected number is n+1.
            _db.SetConfig(CFG_RESET_CNT, n.ToString());
            return true;
        }
    }
}
