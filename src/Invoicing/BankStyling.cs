/*
 * Adds a new bank-details section and its CSS to an XSLT template whose output is a single HTML
 * page, optionally in place of a chosen image. FindBody and FindBankImageCandidates decide where
 * insertion may go. InsertInto then passes the target parent and image to
 * BankSection.InsertSection and adds a style element to head.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace App.Invoicing
{
    internal static class BankStyling
    {
        private const string Styles =
            "\n[data-role=\"bank-details\"] { max-width: 800px; margin-top: 12px; }\n[data-role=\"bank-details\"] h2 { margin: 0 0 5px; font-size: 1em; }\n[data-role=\"bank-details\"] table { width: 100%; border-collapse: collapse; }\n[data-role=\"bank-details\"] th, [data-role=\"bank-details\"] td {\n    padding: 4px 6px; text-align: left; border-bottom: 1px solid #d5e1e8; overflow-wrap: anywhere;\n}";
        private static readonly XNamespace html =
            "http://www.w3.org/1999/xhtml";

        internal static bool HasSingleBankTarget(XDocument template)
        {
            // Any existing xsl:variable or xsl:param named bankAccounts anywhere makes the
            // template ineligible.
            return FindBody(template) != null && !template.Descendants().Any(e =>
                (e.Name == XmlDocuments.XslNamespace + "variable" || e.Name == XmlDocuments.XslNamespace + "param")
                && (string?) e.Attribute("name") == "bankAccounts");
        }

        internal static ImageLoader[] FindBankImageCandidates(XDocument template)
        {
            var body = FindBody(template);
            if (body == null)
                return Array.Empty<ImageLoader>();
            var excludedImage = ImageLoader.Find(template)?.GetElement();
            // Takes the first table marked as the line-item area by id or by a lineitems class
            // token; without one, every other image in body qualifies.
            var editableRegion = body
                .Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "table" && (
                    (string?) e.Attribute("id") == "lineTable"
                    || (string?) e.Attribute("id") == "budgetContainerTable"
                    || ((string?) e.Attribute("class") ?? "").Split(' ').Contains("lineitems")));
            // Otherwise an image must start before that table in document order, or sit inside an
            // element whose id is notesTable in any letter case.
            return ImageLoader.FindAll(template, e => e != excludedImage
                && e.Ancestors().Contains(body)
                && (editableRegion == null || IsBefore(e, editableRegion)
                    || e.Ancestors().Any(a => string.Equals((string?) a.Attribute("id"), "notesTable", StringComparison.OrdinalIgnoreCase))));
        }

        internal static void InsertInto(XDocument template, int? index = null)
        {
            if (!HasSingleBankTarget(template))
                throw new InvalidDataException("Bu şablonda yeni banka tablosu için uygun bir HTML belge alanı bulunamadı.");
            XElement body = FindBody(template)!;
            XElement? image = null;
            // The index follows the candidate order for the template as it is now, and a bad index
            // throws before any change.
            if (index.HasValue)
            {
                var all = FindBankImageCandidates(template);
                if (index.Value < 0 || index.Value >= all.Length)
                    throw new InvalidDataException("Seçilen banka görseli şablonda bulunamadı.");
                image = all[index.Value].GetElement();
            }
            BankSection.InsertSection(image?.Parent ?? body, image);
            var head = body.Parent!.Element(body.Name.Namespace + "head");
            // Without a head beside body in the same namespace, the section is inserted unstyled.
            if (head is { })
            {
                head.Add(new XElement(body.Name.Namespace + "style", new XCData(Styles)));
            }
        }

        private static XElement? FindBody(XDocument template)
        {
            var bodies = template.Descendants()
                .Where(e => (e.Name == "body" || e.Name == html + "body") && e.Parent?.Name == e.Name.Namespace + "html")
                .Take(2)
                .ToArray();
            return bodies.Length == 1 ? bodies[0] : null;
        }

        private static bool IsBefore(XElement reference, XElement candidate) =>
            XNode.DocumentOrderComparer.Compare(reference, candidate) < 0
            && !reference.Ancestors().Contains(candidate);
    }
}
