/*
 * Saves XSLT templates to a new .xslt or .xsl path and never over the source file. Each save
 * stages the bytes in a hidden temporary file beside the target. Write then checks that the
 * destination still matches the caller's baseline bytes, or is still absent when the baseline is
 * null, before it replaces or moves the file into place. SaveAsync also test-runs the staged
 * stylesheet through XsltTransformer first, so if that run throws, nothing is written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace App.Invoicing
{
    internal sealed class TemplateSaver
    {
        internal static string DescribeSave(TemplateDocument document)
        {
            var dependencies = document.GetStyleSheetInfo().GetExternalReferences();
            // With no external references, the text reports a standalone stylesheet; otherwise a
            // header is followed by each reference on its own line.
            string sources = dependencies.Length == 0
                ? "Bağımsız XSLT · dış bağımlılık tespit edilmedi."
                : "Dış bağımlılıklar · bağımsız kullanım doğrulanamadı." + "\n" + string.Join("\n", dependencies);
            return document.DescribeChanges() + "\n\n" + sources;
        }

        internal async Task SaveAsync(TemplateDocument document, string path, byte[] documentXml, byte[] baseline, string localFolder = null)
        {
            LicenseManager.EnsureLicensed();
            path = ValidateOutputPath(document.GetFilePath(), path);
            if (document.IsFromLibrary() && baseline != null)
            {
                // If the baseline equals the embedded resource bytes of any template whose IsGib
                // is true, overwriting would replace that sample, so the save is refused and a
                // different name is demanded.
                if (TemplateCatalog.Filter(null).Where(template => template.IsGib())
                    .Any(template => baseline.SequenceEqual(TemplateCatalog.ReadResourceBytes(template.GetId() + ".xslt"))))
                    throw new InvalidOperationException("Özgün GİB örneğini korumak için farklı bir dosya adı seçin.");
            }
            string directory = Path.GetDirectoryName(path);
            // When the stylesheet has includes and a local folder is given, the output must go
            // into that same folder, compared case-insensitively after normalization, so relative
            // include references still resolve.
            if (document.GetStyleSheetInfo().GetHasIncludes()
                && localFolder != null
                && !string.Equals(Path.GetFullPath(localFolder), directory, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Göreli XSLT bağlantılarını korumak için çıktıyı kaynak klasöründe farklı adla kaydedin.");
            // Keeping the temporary file in the target folder keeps the final File.Replace or
            // File.Move on one volume.
            string temporaryInput = TemporaryPath(path);
            try
            {
                File.WriteAllBytes(temporaryInput, document.GetCurrentBytes());
                // The bytes read back from the staged file are the ones validated, so the file
                // that is committed is the one that transformed successfully.
                await XsltTransformer.TransformAsync(XmlDocuments.ReadFileBytes(temporaryInput), documentXml, localFolder);
                Write(temporaryInput, document.GetFilePath(), path, baseline);
            }
            finally
            {
                if (File.Exists(temporaryInput)) File.Delete(temporaryInput);
            }
        }

        internal static void Save(XsltResource resource, string sourcePath, string path, byte[] baseline)
        {
            SaveBytes(resource.Content(), sourcePath, ValidateOutputPath(sourcePath, path), baseline);
        }

        /// <summary>
        /// Normalizes to a full path, refuses the source path, and accepts only .xslt or .xsl
        /// extensions in any letter case.
        /// </summary>
        internal static string ValidateOutputPath(string sourcePath, string path)
        {
            path = Path.GetFullPath(path);
            RejectSourcePath(sourcePath, path);
            string extension = Path.GetExtension(path);
            if (!string.Equals(extension, ".xslt", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(extension, ".xsl", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Çıktı uzantısı .xslt veya .xsl olmalı.");
            return path;
        }

        static void RejectSourcePath(string sourcePath, string path)
        {
            if (PathComparer.IsSamePath(sourcePath, path))
                throw new InvalidOperationException("Kaynak dosyanın üzerine kaydedilemez. Yeni bir ad seçin.");
        }

        static string TemporaryPath(string path)
        {
            string directory = Path.GetDirectoryName(path);
            return Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".tmp");
        }


        /// <summary>
        /// Unlike Save, this performs no extension check; it only normalizes the path and refuses
        /// the source path.
        /// </summary>
        internal static void SaveBytes(byte[] data, string sourcePath,
            string path, byte[] baseline)
        {
            LicenseManager.EnsureLicensed();
            path = Path.GetFullPath(path);
            RejectSourcePath(sourcePath, path);
            string temporary = TemporaryPath(path);
            try
            {
                File.WriteAllBytes(temporary, data);
                Write(temporary, sourcePath, path, baseline);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        static void Write(string temporary, string sourcePath, string path, byte[] baseline)
        {
            // This is checked again just before committing, because callers supply sourcePath and
            // path separately.
            if (PathComparer.IsSamePath(sourcePath, path))
                throw new IOException("Çıktı yolu kaynak dosyaya yönleniyor.");
            bool exists = File.Exists(path);
            // If the baseline is null but the file now exists, or the file's bytes differ from the
            // baseline, the target changed since it was read, so the save aborts instead of
            // overwriting it.
            if (exists != (baseline != null)
                || exists && !XmlDocuments.ReadFileBytes(path).SequenceEqual(baseline))
                throw new IOException("Hedef dosya doğrulama sırasında değişti. Yeniden kaydedin.");
            if (exists) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
