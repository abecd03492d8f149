/*
 * Reads the template list from the embedded templates.xml once, on first use, and returns it
 * filtered by kind, by licence, or as the sample for a document. OpenResource and
 * ReadResourceBytes load manifest resources by exact name and throw FileNotFoundException when one
 * is missing.
 */
using System;
using System.IO;
using System.Linq;

namespace App.Invoicing
{
    internal static class TemplateCatalog
    {
        /// <summary>
        /// Parsing waits until first access. Lazy caches an exception thrown while parsing and
        /// rethrows it on every later access.
        /// </summary>
        private static readonly Lazy<InvoiceTemplate[]> templates = new Lazy<InvoiceTemplate[]>(() =>
            XmlDocuments.LoadXmlBytes(ReadResourceBytes("templates.xml")).Root.Elements("template").Select(entry => new InvoiceTemplate(entry)).ToArray());

        internal static Stream OpenResource(string name) =>
            typeof(TemplateCatalog).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Gömülü kaynak bulunamadı: " + name, name);

        internal static byte[] ReadResourceBytes(string name)
        {
            using (Stream stream = OpenResource(name))
            using (MemoryStream copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// A null kind returns every template, licensed or not.
        /// </summary>
        internal static InvoiceTemplate[] Filter(string kind) =>
            templates.Value.Where(template => kind == null || template.GetKind() == kind).ToArray();

        /// <summary>
        /// Checks the current licence on each call, so the result is empty while
        /// LicenseValidator.Current is null.
        /// </summary>
        internal static InvoiceTemplate[] GetAll() =>
            templates.Value.Where(template => LicenseManager.IsLicensed(template.GetFolderName())).ToArray();

        /// <summary>
        /// The sample is data, not a licensed template, so a document outside the licence still gets
        /// the sample of its kind.
        /// </summary>
        internal static InvoiceTemplate FindSampleTemplate(TemplateDocument document) =>
            document?.GetTemplate()
            ?? Filter(DocumentKind.NormalizeDocumentKind(DocumentKind.ReadDocumentAttribute(document?.GetCurrentDocument()))).FirstOrDefault()
            ?? throw new InvalidDataException("Bu belge türü için örnek belge bulunmuyor.");
    }
}
