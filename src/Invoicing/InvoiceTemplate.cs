/*
 * Holds one entry of the embedded template catalogue, read once from the attributes and text of a
 * template element and exposed through getters. TemplateCatalog builds one per catalogue element,
 * and ToString gives the display name to any control or string conversion.
 */
using System.Xml.Linq;

namespace App.Invoicing
{
    internal sealed class InvoiceTemplate
    {
        private readonly string id;
        private readonly string folderName;
        private readonly string kind;
        private readonly string documentType;
        private readonly string displayName;
        private readonly string paperSize;
        private readonly string sampleFileName;
        private readonly string brand;
        private readonly bool paid;
        private readonly bool gib;
        private readonly string ublVersion;
        private readonly string description;

        /// <summary>
        /// Missing string attributes become null. The bool casts for paid and gib throw
        /// ArgumentNullException when the attribute is missing and FormatException when it is not a
        /// valid xs:boolean such as true, false, 1 or 0, so every entry must carry both.
        /// </summary>
        internal InvoiceTemplate(XElement entry)
        {
            id = (string)entry.Attribute("id");
            folderName = (string)entry.Attribute("folder");
            kind = (string)entry.Attribute("kind");
            documentType = (string)entry.Attribute("documentType");
            displayName = (string)entry.Attribute("name");
            paperSize = (string)entry.Attribute("paper");
            sampleFileName = (string)entry.Attribute("sample");
            brand = (string)entry.Attribute("brand");
            paid = (bool)entry.Attribute("paid");
            gib = (bool)entry.Attribute("gib");
            ublVersion = (string)entry.Attribute("ubl");
            // The description is the element's whole text content, including the text of any child
            // elements, trimmed.
            description = entry.Value.Trim();
        }

        internal string GetId() => id;
        internal string GetFolderName() => folderName;
        internal string GetKind() => kind;
        internal string GetDocumentType() => documentType;
        internal string GetDisplayName() => displayName;
        internal string GetPaperSize() => paperSize;
        internal string GetSampleFileName() => sampleFileName;
        internal string GetBrand() => brand;
        internal bool IsPaid() => paid;
        internal bool IsGib() => gib;
        internal string GetUblVersion() => ublVersion;
        internal string GetDescription() => description;
        public override string ToString() => displayName;
    }
}
