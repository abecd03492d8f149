/*
 * Models a licence and the activation state of one installation. Installation keeps a random
 * identity in installation.id and derives from it the short installation code shown to the user.
 * ReadActivation loads the saved activation.code and passes it through LicenseValidator.Validate,
 * and SaveActivation writes a code back. LicenseValidator.Current holds the licence that the rest
 * of the program checks through LicenseManager.
 */
namespace App.Invoicing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using App.Diagnostics;

    internal sealed class License
    {
        private readonly string[] templateFolders;

        internal License(string customer, DateTime updatesThrough, string installation, IEnumerable<string> templateFolders)
        {
            Customer = customer;
            UpdatesThrough = updatesThrough;
            Installation = installation;
            // The folders are copied into an array, so later changes to the passed sequence do not
            // affect the licence; a null sequence throws here.
            this.templateFolders = templateFolders.ToArray();
        }

        internal string Customer { get; }

        internal DateTime UpdatesThrough { get; }

        internal string Installation { get; }

        /// <summary>
        /// Matches folder names with case-insensitive ordinal comparison, so a licence listing
        /// "Modern" allows "modern".
        /// </summary>
        internal bool AllowsTemplate(string folder) => templateFolders.Contains(folder, StringComparer.OrdinalIgnoreCase);
    }

    internal static class LicenseValidator
    {
        /// <summary>
        /// Program sets this after activation. Null means unlicensed: LicenseManager then allows no
        /// templates and EnsureLicensed throws.
        /// </summary>
        internal static License Current { get; set; }

        /// <summary>
        /// Activation codes are signed by the maker for one installation; the key that verifies the
        /// signature is not part of this build, so every code is refused.
        /// </summary>
        internal static License Validate(string code, ActivationInfo info)
        {
            // Empty or whitespace input gets its own message, which asks for a code instead of
            // reporting a bad one.
            if (string.IsNullOrWhiteSpace(code)) throw new InvalidDataException("Etkinleştirme kodunu girin.");
            throw new InvalidDataException("Etkinleştirme kodu doğrulanamadı.");
        }
    }

    internal sealed class ActivationInfo
    {
        private readonly string installationCode;

        internal ActivationInfo(string installationCode) { this.installationCode = installationCode; }

        internal string GetInstallationCode() => installationCode;

        internal string GetProductVersion() => VersionInfo.ProductVersion;
    }

    internal sealed class Installation
    {
        private readonly string root, name;

        /// <summary>
        /// root is the data folder that holds installation.id and activation.code. name is mixed
        /// into the installation-code hash, so the same identity file gives a different code under
        /// a different name.
        /// </summary>
        internal Installation(string root, string name) { this.root = root; this.name = name; }

        internal void ReadActivation(out License license, out string code, out ActivationInfo info)
        {
            info = new ActivationInfo(GetInstallationCode());
            string path = Path.Combine(root, "activation.code");
            // A missing file gives a null code; an existing file gives its trimmed text, which may
            // be empty.
            code = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            license = null;
            if (code == null) return;
            // A code that fails validation is swallowed: the licence stays null, but the code is
            // still returned so the activation form can show it again.
            try { license = LicenseValidator.Validate(code, info); }
            catch (InvalidDataException) { }
        }

        internal void SaveActivation(string code)
        {
            // Creates the folder if needed and overwrites any earlier code.
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "activation.code"), code);
        }

        private string GetInstallationCode()
        {
            string path = Path.Combine(root, "installation.id");
            // The first call writes a fresh GUID, so the code stays the same across runs until the
            // file is removed. A file that does not hold a GUID makes Guid.Parse throw
            // FormatException.
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(root);
                File.WriteAllText(path, Guid.NewGuid().ToString("D"));
            }
            Guid identity = Guid.Parse(File.ReadAllText(path).Trim());
            using (SHA256 sha = SHA256.Create())
            {
                // Hashes the name, a newline and the GUID in lowercase D form as UTF-8; only the
                // first 8 bytes of the SHA-256 digest are used.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(name + "\n" + identity.ToString("D")));
                // BitConverter gives uppercase hex pairs separated by dashes; removing the dashes
                // leaves 16 hex digits.
                string hex = BitConverter.ToString(hash, 0, 8).Replace("-", "");
                // The 16 digits are split into four groups of four, so 1A2B3C4D5E6F7081 becomes
                // 1A2B-3C4D-5E6F-7081.
                return string.Join("-", Enumerable.Range(0, 4).Select(group => hex.Substring(group * 4, 4)));
            }
        }
    }
}
