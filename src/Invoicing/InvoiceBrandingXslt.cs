/*
 * Builds a branded copy of a licensed GİB template's XSLT. The copy gets styles, a hidden logo
 * placeholder, a bank section and marker attributes on key tables; e-archive templates also get a
 * stamp image slot driven by a stylesheet parameter. The source template id is written onto the
 * stylesheet root so FindSource can map a branded stylesheet back to its catalog entry.
 */
namespace App.Invoicing
{
    #region Using

    using System;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    #endregion.

    internal static class InvoiceBrandingXslt
    {
        /// <summary>
        /// Editor-namespace attribute on the stylesheet root; BuildBrandedXslt writes it and
        /// FindSource reads it.
        /// </summary>
        private static readonly XName SourceAttribute = DocumentKind.EditorNamespace + "gib-source";

        private static readonly XNamespace Xsl = XmlDocuments.XslNamespace;

        /// <summary>
        /// Sizes the logo box to 160 by 56 pixels and hides it while it has no src or is flagged
        /// hidden. Bank details and stamp rules apply only under the body attribute set in
        /// BuildBrandedXslt.
        /// </summary>
        private const string BrandingStyles = @"
.exslt-gib-brand { max-width: 800px; }
.exslt-gib-brand > img { display: block; width: 160px; height: 56px; max-width: 100%; margin-bottom: 6px;
    object-fit: contain; object-position: left center; }
.exslt-gib-brand > img:not([src]), .exslt-gib-brand > img[data-exslt-logo-hidden=""true""] { display: none; }
[data-exslt-gib-document] .bank-details { max-width: 800px; margin-top: 12px; }
[data-exslt-gib-document] .bank-details h2 { font-size: 1em; margin: 0 0 4px; }
[data-exslt-gib-document] .bank-details table { width: 100%; border-collapse: collapse; }
[data-exslt-gib-document] .bank-details th, [data-exslt-gib-document] .bank-details td {
    padding: 4px 6px; border-bottom: 1px solid #d5e1e8; text-align: left; overflow-wrap: anywhere;
}
[data-exslt-gib-document] [data-role=""archive-stamp-image""] {
    display: block; width: 85px; height: 64px; object-fit: contain; margin: 0 auto;
}";

        internal static InvoiceTemplate FindSource(XDocument document)
        {
            // With no attribute the result is null. Otherwise it is the first GİB template in the
            // catalog with that id, or null.
            string sourceId = (string)document.Root.Attribute(SourceAttribute);

            return
                sourceId == null ?
                    null :
                    TemplateCatalog.GetAll().FirstOrDefault(template => template.IsGib() && template.GetId() == sourceId);
        }

        internal static Byte[] BuildBrandedXslt(InvoiceTemplate template)
        {
            // A null, non-GİB or unlicensed template throws before any resource is read.
            if (template?.IsGib() != true || !LicenseManager.IsLicensed(template.GetFolderName()))
            {
                throw new InvalidOperationException("Önce lisans kapsamındaki bir GİB örneğini açın.");
            }

            Byte[] original = TemplateCatalog.ReadResourceBytes(template.GetId() + ".xslt");
            XDocument document = XmlDocuments.LoadXmlBytes(original);
            XElement stylesheet = document.Root;
            // Single throws unless the stylesheet holds exactly one html element without a
            // namespace.
            XElement html = stylesheet.Descendants("html").Single();
            XElement head = html.Element("head");
            XElement body = html.Element("body");

            // The exslt prefix is declared and added to exclude-result-prefixes so the prefix does
            // not reach the output. For example, "a b" becomes "a b exslt", and a missing
            // attribute becomes "exslt" after Trim.
            stylesheet.SetAttributeValue(XNamespace.Xmlns + "exslt", DocumentKind.EditorNamespace.NamespaceName);
            stylesheet.SetAttributeValue("exclude-result-prefixes", ((String)stylesheet.Attribute("exclude-result-prefixes") + " exslt").Trim());
            stylesheet.SetAttributeValue(SourceAttribute, template.GetId());
            head.Add(new XElement("style", new XCData(BrandingStyles)));
            // Adds an empty style element that carries only the palette marker attributes.
            head.Add(
                new XElement("style",
                    new XAttribute("data-exslt-palette", "true"),
                    new XAttribute("data-exslt-gib-palette", "true")));
            body.SetAttributeValue("data-exslt-gib-document", "true");
            // The logo img goes first in the body with no src, so the CSS keeps it hidden. Its
            // data width and height match the 160 by 56 CSS box.
            body.AddFirst(new XElement("div", new XAttribute("class", "exslt-gib-brand"),
                new XElement("img", new XAttribute("alt", "Firma logosu"), new XAttribute("data-exslt-logo", "true"),
                    new XAttribute("data-exslt-logo-width", "160"), new XAttribute("data-exslt-logo-height", "56"))));
            BankSection.InsertSection(body, null);
            // Marking runs after the bank section is inserted, so the table search also sees any
            // tables that section added.
            MarkTables(body);

            if (template.GetDocumentType() == "EARSIVFATURA")
            {
                AddArchiveStamp(stylesheet, body);
            }

            // The original bytes are passed along with the changed document.
            return XmlDocuments.SaveXml(document, original);
        }

        private static void MarkTables(XElement body)
        {
            // The line table is the first table with id "lineTable" anywhere in the body, or else
            // the first table directly under the body. Without either, no table is marked.
            XElement[] tables = body.Descendants("table").ToArray();
            XElement lineTable =
                tables.FirstOrDefault(table => (String)table.Attribute("id") == "lineTable") ??
                body.Elements("table").FirstOrDefault();

            if (lineTable != null)
            {
                lineTable.SetAttributeValue("data-exslt-gib-lines", "true");
            }

            XElement budgetTable = tables.FirstOrDefault(table => (String)table.Attribute("id") == "budgetContainerTable");

            if (budgetTable == null)
            {
                return;
            }

            // Each cell whose trimmed text starts with "Ödenecek Tutar" marks its parent element
            // as the payable row.
            foreach (XElement cell in budgetTable.Descendants("td").Where(td => td.Value.Trim().StartsWith("Ödenecek Tutar", StringComparison.Ordinal)))
            {
                cell.Parent.SetAttributeValue("data-exslt-gib-payable", "true");
            }
        }

        private static void AddArchiveStamp(XElement stylesheet, XElement body)
        {
            const String parameterName = "archiveStampImage";
            // The stamp cell is the last td before the parent of the single div with id "qrcode".
            // Single and Last throw when that layout is absent.
            XElement stampCell =
                body.Descendants("div")
                  .Single(div => (String)div.Attribute("id") == "qrcode")
                  .Parent.ElementsBeforeSelf("td")
                  .Last();

            // The cell must have no child elements and only blank text; otherwise the template
            // cannot take a stamp and building stops.
            if (stampCell.HasElements || !String.IsNullOrWhiteSpace(stampCell.Value))
            {
                throw new System.IO.InvalidDataException("GİB e-Arşiv başlığında kaşe-imza için boş alan bulunamadı.");
            }

            // The parameter defaults to an empty string and is inserted before the first
            // xsl:template, which must exist.
            stylesheet.Elements(Xsl + "template")
              .First()
              .AddBeforeSelf(new XElement(Xsl + "param",
                  new XAttribute("name", parameterName), new XAttribute("select", "''")));
            // normalize-space makes the image render only when a non-blank value is passed. The
            // src uses an attribute value template. The data-role and alt text make
            // ImageExtractor.IsIgnoredImage skip this image.
            stampCell.Add(new XElement(Xsl + "if", new XAttribute("test", "normalize-space($" + parameterName + ")"),
                new XElement("div", new XAttribute("class", "invoice-brand__visuals"),
                    new XElement("img", new XAttribute("data-role", "archive-stamp-image"),
                        new XAttribute("src", "{$" + parameterName + "}"), new XAttribute("alt", "Kaşe ve imza")))));
        }
    }
}
