/*
 * Reads and rewrites a five-colour palette held in a template's single palette style element,
 * found by FindPaletteElement. Colours are stored twice: as data-exslt-color-N attributes, which
 * ReadColors reads back, and as CSS rules that ApplyPalette writes as the element's whole content.
 * Both methods rely on each index meaning the same slot in ColorLabels, DefaultColors and the
 * selector lists.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace App.Invoicing
{
    internal static class ThemeStyler
    {
        internal static readonly string[] ColorLabels =
        {
            "Ana renk", "İkincil renk", "Tablo başlığı", "Ayırıcı çizgiler", "Ödenecek tutar"
        };
        internal static readonly string[] DefaultColors = { "#12354C", "#007893", "#EDF5F6", "#D5E1E8", "#007893" };
        /// <summary>
        /// Returns the element only when exactly one element qualifies. With none or several,
        /// ApplyPalette throws and ReadColors returns all nulls.
        /// </summary>
        internal static XElement? FindPaletteElement(XDocument document) =>
            document.Descendants()
                .Where(IsPaletteStyle)
                .ToArray() is { Length: 1 } styles ? styles[0] : null;
        internal static string[] ReadColors(XDocument document)
        {
            // Always returns ColorLabels.Length entries, with null for a missing or malformed
            // attribute.
            return Enumerable.Range(0, ColorLabels.Length)
                .Select(index => (string?)FindPaletteElement(document)?.Attribute("data-exslt-color-" + index))
                .Select(color => IsValidColor(color) ? color : null)
                .ToArray()!;
        }
        internal static void ApplyPalette(XDocument document, string[] colors)
        {
            var style = FindPaletteElement(document) ?? throw new InvalidDataException("Renk alanı desteklenmiyor.");
            // Null entries pass validation and mean "no colour" for that slot.
            if (colors.Length != ColorLabels.Length || colors.Any(color => !IsValidColor(color))) throw new InvalidDataException("Renkler #RRGGBB biçiminde olmalı.");
            for (int index = 0; index < colors.Length; index++)
                style.SetAttributeValue("data-exslt-color-" + index, colors[index]);
            string[][] targets =
            {
                new[] { ".invoice", ".invoice-party-name", ".lineitem-product__name", ".bank-details h2" },
                new[] { ".party-caption", ".invoice-footer a", ".bank-details th" },
                new[] { ".lineitems > thead > tr > td", ".lineitems > thead > tr > th", ".bank-details thead th" },
                new[] { ".invoice-header-details", ".lineitems > tbody > tr > td", ".bank-details td" },
                new[] { ".totals .totals__payable", ".totals__payable td", ".totals__payable strong" }
            };
            var gibTargets = targets;
            // Templates marked as using the GIB layout get selectors scoped to their
            // data-exslt-gib markers. Otherwise the default selectors are used.
            if ((string?)style.Attribute("data-exslt-gib-palette") == "true")
            {
                gibTargets = new[]
                {
                    new[] { "[data-exslt-gib-document]", "[data-exslt-gib-document] td" },
                    new[] { "[data-exslt-gib-document] h1", "[data-exslt-gib-document] h2", "[data-exslt-gib-document] h3", "[data-exslt-gib-document] .bank-details th" },
                    new[] { "[data-exslt-gib-lines] > thead > tr > *", "[data-exslt-gib-lines] > tbody:first-of-type > tr:first-child > *", "[data-exslt-gib-document] .bank-details thead th" },
                    new[] { "[data-exslt-gib-lines] td", "[data-exslt-gib-document] .bank-details td" },
                    new[] { "[data-exslt-gib-document] [data-exslt-gib-payable] > td" }
                };
            }
            string[] properties = { "color", "color", "background-color", "border-color", "color" };
            // Example: slot 2 set to "#EDF5F6" yields its three header selectors joined by commas
            // with "{ background-color: #EDF5F6 !important; }". Null slots produce no rule.
            var rules = colors
                .Select((color, index) => color is null ? null : string.Join(", ", gibTargets[index]) + " { " + properties[index] + ": " + color + " !important; }")
                .Where(rule => rule is not null);
            // Replaces any earlier CSS entirely, and the CDATA section keeps the ">" in selectors
            // unescaped.
            style.ReplaceNodes(new XCData(string.Join(Environment.NewLine, rules)));
        }
        private static bool IsValidColor(string? value) => value is null || Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$");
        /// <summary>
        /// Qualifies only a childless "style" element directly under "head", marked
        /// data-exslt-palette="true" and outside the XSL namespace.
        /// </summary>
        private static bool IsPaletteStyle(XElement element) =>
            element.Name.LocalName == "style" &&
            element.Name.Namespace != XmlDocuments.XslNamespace &&
            (string?)element.Attribute("data-exslt-palette") == "true" &&
            element.Parent?.Name.LocalName == "head" && !element.HasElements;
    }
}
