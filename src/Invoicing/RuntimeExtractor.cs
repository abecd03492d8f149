/*
 * Copies the named embedded resources into a folder under baseDirectory/Runtime named after a
 * SHA-256 digest of their contents, and returns that folder. Each file is written only when the
 * copy on disk does not already hash to the resource's digest, via a temporary file that then
 * replaces or becomes the target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace App.Invoicing
{
    internal static class RuntimeExtractor
    {
        internal static string ExtractComponents(string baseDirectory, params string[] names)
        {
            var files = names.Select(name =>
            {
                var bytes = TemplateCatalog.ReadResourceBytes(name);
                return (name, bytes, hash: ComputeHash(bytes));
            }).ToArray();
            // One file uses its own digest as the folder name. Several files are hashed again over
            // their hex digests joined with "-" in argument order, so the same files in a
            // different order get a different folder.
            var hash = files.Length == 1 ?
                files[0].hash :
                ComputeHash(Encoding.ASCII.GetBytes(string.Join("-", files.Select(file => file.hash))));
            var dir = Path.Combine(baseDirectory, "Runtime", hash);

            Directory.CreateDirectory(dir);
            foreach (var file in files)
                WriteComponent(Path.Combine(dir, file.name), file.bytes, file.hash);

            return dir;
        }

        private static void WriteComponent(string path, byte[] content, string expectedHash)
        {
            if (MatchesHash(path, expectedHash))
                return;

            var temp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temp, content);
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
            catch (IOException) when (MatchesHash(path, expectedHash))
            {
                // Reached only when the write failed but the target now has the expected content,
                // so the error is logged and swallowed. Any other IOException propagates.
                Trace.TraceInformation("Yerel bileşen başka bir uygulama örneğinde hazırlandı.");
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
        }

        private static bool MatchesHash(string path, string expectedHash)
        {
            if (!File.Exists(path)) return false;
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return ToHex(sha256.ComputeHash(stream)) == expectedHash;
        }

        private static string ComputeHash(byte[] data)
        {
            using (var sha256 = SHA256.Create())
                return ToHex(sha256.ComputeHash(data));
        }

        private static string ToHex(byte[] data)
        {
            // Produces lowercase hex with no dashes, 64 characters for SHA-256, the same format
            // that MatchesHash compares against.
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }
    }
}
