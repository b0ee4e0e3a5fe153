using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ScanToTopo.Core
{
    public class LicenseInfo
    {
        public string CustomerName;
        public string LicenseId;
        public string IssueDate;
        public string LicenseType;
        public string ExpiryDate;
        public bool IsExpired;

        /// <summary>Identifiant matériel lu dans la 7e colonne de la licence -
        /// null sur les licences qui ne verrouillent aucune machine.</summary>
        public string MachineId;

        /// <summary>Vrai si la licence est verrouillée sur une autre machine
        /// que la machine actuelle, ou si le verrou d'activation local désigne
        /// une autre machine.</summary>
        public bool IsWrongMachine;
    }

    /// <summary>
    /// Vérifie la licence Scan to Topo. Une licence valide est acceptée si
    /// l'une des sources suivantes l'autorise :
    ///  - un fichier .lic signé déposé dans le dossier utilisateur du plugin ;
    ///  - un essai gratuit en cours ;
    ///  - un droit App Store.
    /// </summary>
    public static class LicenseValidator
    {
        // Clé publique RSA : vérifie les licences, ne peut PAS en signer.
        private const string ModulusB64 = "npBSJm78Vwy72OH1nHPljyLpsY+oj4cEnHvFw3pEq41HtRxgt1RXy3aQum+NLA0e/llaSOOUZl40AnvQ0a69FIBsi1ypYI4q3+PhG/rMZbNzfhuOLmwZi7bTEpIPaiBGWcG5mWzpvavSIfN4SKWH6RU0cvW8I56uJmAH2m0x6As0Km5/rG5qFa65XjCqCJDtZjTsIjg2oZ8Fm536eUZDhWjsvgvjHT7DbY51wxdbiRVndpfQfMdZ+kaSTADig2td4Gxfv1HlaTZAcdeasR+NwG8gtnryZKnZD0ZgWjLqWGtIIq4RgU0E8mb3FDCqErRYWo3Y8tMc+8nVMXN0Xla63Q==";
        private const string ExponentB64 = "AQAB";

        private static readonly string LicenseFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelmeTra", "license.lic");

        // Mémorise la machine de la 1re activation de chaque licence. Le
        // fichier .lic n'est jamais modifié ici.
        private static readonly string ActivationLockPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelmeTra", "activation_lock.txt");

        private static LicenseInfo _cached;
        private static bool _checked;

        public static bool IsLicenseValid()
        {
            LicenseInfo info;
            // Order matters: a valid, unexpired licence for this machine wins first, then an
            // active trial, then the store entitlement.
            bool hasLicenseFile = TryGetLicense(out info);

            if (hasLicenseFile && info != null && !info.IsExpired
                && !info.IsWrongMachine)
            {
                return true;
            }

            if (TrialState.IsTrialActive()) return true;

            return EntitlementValidator.IsAppStoreEntitled();
        }

        /// <summary>Vérifie la signature du fichier licence et retourne ses
        /// infos, y compris si elle est expirée. Le résultat est mis en cache
        /// pour la session Revit courante.</summary>
        public static bool TryGetLicense(out LicenseInfo info)
        {
            // After the first call the cached outcome is returned even when it was a failure,
            // until InvalidateCache resets it.
            if (_checked) { info = _cached; return _cached != null; }

            _checked = true;
            info = null;

            try
            {
                if (!File.Exists(LicenseFilePath)) return false;

                string payloadB64 = null, signatureB64 = null;
                foreach (var line in File.ReadAllLines(LicenseFilePath))
                {
                    // Prefix lengths 8 and 10 match "PAYLOAD=" and "SIGNATURE="; if a key appears
                    // twice, the last line wins.
                    if (line.StartsWith("PAYLOAD=")) payloadB64 = line.Substring(8);
                    if (line.StartsWith("SIGNATURE=")) signatureB64 = line.Substring(10);
                }

                if (payloadB64 == null || signatureB64 == null) return false;

                byte[] payloadBytes = Convert.FromBase64String(payloadB64);
                byte[] signatureBytes = Convert.FromBase64String(signatureB64);

                bool valid;
                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(ModulusB64),
                        Exponent = Convert.FromBase64String(ExponentB64)
                    });
                    // The signature covers the raw payload bytes, so any change to the decoded
                    // text invalidates the licence.
                    valid = rsa.VerifyData(payloadBytes, signatureBytes,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }

                if (!valid) return false;

                string[] parts = Encoding.UTF8.GetString(payloadBytes).Split('|');
                // 5 colonnes : licence permanente ; 6e colonne : date
                // d'expiration ; 7e colonne : identifiant matériel verrouillé.
                if (parts.Length < 5 || parts[0] != "MelmeTra") return false;

                string expiryStr = parts.Length >= 6 ? parts[5] : null;
                bool isExpired = false;
                if (!string.IsNullOrEmpty(expiryStr))
                {
                    DateTime expiryDate;
                    // An expiry that fails to parse leaves the licence treated as not expired.
                    if (DateTime.TryParse(expiryStr,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out expiryDate))
                    {
                        // Expire le lendemain de la date d'expiration (laisse
                        // toute la journée pour les utilisateurs en fuseau UTC+X).
                        isExpired = DateTime.Now.Date > expiryDate.Date;
                    }
                }

                string machineIdField = parts.Length >= 7 ? parts[6] : null;
                bool machineMismatch =
                    !string.IsNullOrEmpty(machineIdField) &&
                    !string.Equals(machineIdField, MachineId.GetCurrent(),
                        StringComparison.OrdinalIgnoreCase);
                // Runs for every signed licence, including expired ones, so the first machine that
                // opens a licence id becomes its recorded machine.
                bool autoLocked = CheckAndUpdateAutoLock(parts[2]);

                info = new LicenseInfo
                {
                    CustomerName = parts[1],
                    LicenseId = parts[2],
                    IssueDate = parts[3],
                    LicenseType = parts[4],
                    ExpiryDate = string.IsNullOrEmpty(expiryStr) ? null : expiryStr,
                    IsExpired = isExpired,
                    MachineId = string.IsNullOrEmpty(machineIdField) ? null : machineIdField,
                    IsWrongMachine = machineMismatch || autoLocked
                };

                _cached = info;
                return true;
            }
            catch
            {
                // Any failure, including bad Base64 or an unreadable file, counts as no licence;
                // the attempt is cached through _checked.
                return false;
            }
        }

        /// <summary>Verrou mémorisé à la première activation d'une licence :
        /// vrai si la machine courante diffère de celle enregistrée. Ne touche
        /// jamais au .lic.
        /// </summary>
        private static bool CheckAndUpdateAutoLock(string licenseId)
        {
            try
            {
                string current = MachineId.GetCurrent();
                string lockedLicenseId = null, lockedMachineId = null;

                if (File.Exists(ActivationLockPath))
                {
                    foreach (string line in File.ReadAllLines(ActivationLockPath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq);
                        string value = line.Substring(eq + 1);
                        if (key == "LicenseId") lockedLicenseId = value;
                        else if (key == "MachineId") lockedMachineId = value;
                    }
                }

                // A different licence id overwrites the lock, so only the most recently seen
                // licence is tracked on this machine.
                bool isNewLicense = lockedLicenseId != licenseId;
                if (isNewLicense)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ActivationLockPath));
                    File.WriteAllText(ActivationLockPath,
                        $"LicenseId={licenseId}\nMachineId={current}\n");
                    return false;
                }

                // A lock file with a matching id but no MachineId line compares null against the
                // current id and reports a mismatch.
                return !string.Equals(lockedMachineId, current,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If the lock cannot be read or written, the licence is not blocked on this
                // ground.
                return false;
            }
        }

        /// <summary>Force une re-lecture du .lic au prochain appel (après que
        /// l'utilisateur l'a déplacé ou remplacé).</summary>
        public static void InvalidateCache() { _checked = false; _cached = null; }

        public static string GetLicenseFilePath() => LicenseFilePath;

        /// <summary>Copie un fichier .lic dans le dossier utilisateur du
        /// plugin.</summary>
        public static void InstallLicenseFile(string sourcePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath));
            // Overwrites any existing licence; the cache is cleared afterwards so the next check
            // verifies the new file.
            File.Copy(sourcePath, LicenseFilePath, true);
            InvalidateCache();
        }
    }
}
