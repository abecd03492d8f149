/*
 * Edits two kinds of user-adjustable settings inside an XSLT template held as an XDocument.
 * ColumnVisibility finds toggleable table columns: top-level xsl:param switches whose select is
 * literally true() or false() and which are tested by xsl:if blocks wrapping header and body
 * cells. It rewrites their select attribute, refusing to leave no non-export column visible.
 * FontFamilyStyle manages one marked style element in the single html head and fills it with a CSS
 * rule that forces a validated font family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace App.Invoicing
{
    internal static class ColumnVisibility
    {
        /// <summary>
        /// Wraps one switch parameter together with the trimmed header text that GetShowColumns
        /// found for it. The wrapper reads and writes through the live element.
        /// </summary>
        internal sealed class ColumnInfo
        {
            private readonly XElement element;

            private readonly string name;

            private readonly string displayName;

            internal ColumnInfo(XElement parameter, string header)
            {
                this.element = parameter;
                // Strips the prefix, so "exslt-show-gtip" becomes "gtip". This relies on
                // GetShowColumns having filtered by that prefix.
                this.name = ((string)parameter.Attribute("name")).Substring(ShowPrefix.Length);
                this.displayName = header;
            }

            internal XElement Element()
            {
                return this.element;
            }

            internal string Name()
            {
                return this.name;
            }

            internal string DisplayName()
            {
                return this.displayName;
            }

            /// <summary>
            /// Columns named "gtip", "shipping" and "delivery" are export-only. They are exempt
            /// from the keep-one-visible rule and get a suffix in ToString.
            /// </summary>
            internal bool IsExportOnly()
            {
                if (!(this.Name() == "gtip") && !(this.Name() == "shipping"))
                {
                    return this.Name() == "delivery";
                }
                return true;
            }

            internal bool IsSelected()
            {
                // Reads the attribute each time, so it reflects writes made by the setters.
                return (string)this.Element().Attribute("select") == "true()";
            }

            public override string ToString()
            {
                string text = this.DisplayName();
                if (!this.IsExportOnly())
                {
                    return text;
                }
                return text + " (İhracat)";
            }
        }

        private const string ShowPrefix = "exslt-show-";

        private static readonly XNamespace Xsl = XmlDocuments.XslNamespace;

        internal static ColumnInfo[] GetShowColumns(XDocument document)
        {
            // Considers only direct children of the root. A name that appears more than once is
            // dropped entirely. A select other than the exact text "true()" or "false()" also
            // excludes the parameter.
            XElement[] parameters = document.Root.Elements(Xsl + "param").Where((XElement element) => ((string)element.Attribute("name") ?? "").StartsWith(ShowPrefix, StringComparison.Ordinal)).GroupBy((XElement element) => (string)element.Attribute("name"), StringComparer.Ordinal)
                .Where((IGrouping<string, XElement> group) => group.Count() == 1)
                .Select((IGrouping<string, XElement> group) => group.Single())
                .Where(delegate(XElement element)
                {
                    string text = (string)element.Attribute("select");
                    if (text != "true()")
                    {
                        return text == "false()";
                    }
                    return true;
                })
                .ToArray();
            if (parameters.Length == 0)
            {
                return System.Array.Empty<ColumnInfo>();
            }
            // Groups xsl:if elements by their exact test text, so a switch is found only through a
            // test written as "$exslt-show-name" with nothing else.
            ILookup<string, XElement> conditions = document.Descendants(Xsl + "if").ToLookup((XElement element) => (string)element.Attribute("test"), StringComparer.Ordinal);
            // Takes direct td/th children of the matching xsl:if blocks. The header is the first
            // such cell inside a thead. A column is kept only if the header has non-blank text and
            // at least one cell lies outside any thead.
            return parameters
                .Select((XElement parameter) => (Parameter: parameter, Cells: conditions["$" + (string)parameter.Attribute("name")].SelectMany((XElement condition) => condition.Elements()).Where(IsCell).ToArray()))
                .Select(entry => (entry.Parameter, entry.Cells, Header: entry.Cells.FirstOrDefault(IsInsideThead)))
                .Where(entry => entry.Header != null && !string.IsNullOrWhiteSpace(entry.Header.Value) && entry.Cells.Any((XElement cell) => !IsInsideThead(cell)))
                .Select(entry => new ColumnInfo(entry.Parameter, entry.Header.Value.Trim()))
                .ToArray();
        }

        private static bool IsCell(XElement element)
        {
            // Any non-XSL element counts by local name, whether in the XHTML namespace or none.
            if (element.Name.Namespace != Xsl)
            {
                string localName = element.Name.LocalName;
                return localName == "td" || localName == "th";
            }
            return false;
        }

        private static bool IsInsideThead(XElement element)
        {
            // Matches thead by local name in any namespace, at any depth above the cell.
            return element.Ancestors().Any((XElement ancestor) => ancestor.Name.LocalName == "thead");
        }

        internal static void SetColumnSelection(XDocument document, string columnName, bool visible)
        {
            // Rescans the document, so a name that no longer qualifies raises the "not found"
            // error.
            ColumnInfo[] columns = GetShowColumns(document);
            ColumnInfo column = columns.SingleOrDefault((ColumnInfo entry) => entry.Name() == columnName) ?? throw new System.IO.InvalidDataException("Bu sütun artık şablonda bulunamadı.");
            // Hiding a non-export column needs another non-export column that is already selected.
            // With a and b shown, hiding a succeeds, then hiding b throws. Showing a column, or
            // hiding an export-only one, always passes.
            if (!visible && !column.IsExportOnly() && !columns.Any((ColumnInfo entry) => entry != column && !entry.IsExportOnly() && entry.IsSelected()))
            {
                throw new System.IO.InvalidDataException("En az bir temel sütun görünür kalmalı.");
            }
            column.Element().SetAttributeValue("select", visible ? "true()" : "false()");
        }

        internal static void SetColumnSelections(XDocument document, ColumnInfo[] columns)
        {
            // Visibility comes from each passed element's own select attribute. Duplicate names
            // make ToDictionary throw. Names absent from the argument keep the document's current
            // state, and passed names the document lacks are ignored.
            Dictionary<string, bool> visibilityByName = columns.ToDictionary((ColumnInfo entry) => entry.Name(), (ColumnInfo entry) => entry.IsSelected(), StringComparer.Ordinal);
            (ColumnInfo Column, bool Visible)[] selections = GetShowColumns(document).Select((ColumnInfo entry) => (entry, visibilityByName.TryGetValue(entry.Name(), out var value) ? value : entry.IsSelected())).ToArray();
            // Validation runs before any write, so a failing call leaves the document untouched. A
            // template with no columns also throws here.
            if (!selections.Any(delegate((ColumnInfo Column, bool Visible) entry)
            {
                if (!entry.Column.IsExportOnly())
                {
                    return entry.Visible;
                }
                return false;
            }))
            {
                throw new System.IO.InvalidDataException("En az bir temel sütun görünür kalmalı.");
            }
            // Writes every column, including unchanged ones.
            foreach (var item in selections)
            {
                item.Column.Element().SetAttributeValue("select", item.Visible ? "true()" : "false()");
            }
        }
    }
    internal static class FontFamilyStyle
    {
        /// <summary>
        /// Marks the one style element this class owns. Unmarked style elements are never touched.
        /// </summary>
        private const string FontFamilyAttribute = "data-exslt-font-family";

        private static readonly XNamespace XhtmlNamespace = "http://www.w3.org/1999/xhtml";

        /// <summary>
        /// Accepts 1 to 128 letters, marks, digits, spaces, dots, underscores, apostrophes,
        /// parentheses or hyphens. Double quotes, braces and semicolons are excluded, so the name
        /// cannot close the quoted CSS string built in SetFontFamily.
        /// </summary>
        private static readonly Regex FontFamilyPattern = new Regex("\\A[\\p{L}\\p{M}\\p{N} ._'()\\-]{1,128}\\z", RegexOptions.CultureInvariant);

        internal static bool HasFontFamily(XDocument document)
        {
            return FindHead(document) != null;
        }

        internal static bool IsValidFontFamily(string fontFamily)
        {
            // Leading or trailing whitespace fails, so "Arial " is rejected instead of trimmed.
            if (!string.IsNullOrWhiteSpace(fontFamily) && fontFamily == fontFamily.Trim())
            {
                return FontFamilyPattern.IsMatch(fontFamily);
            }
            return false;
        }

        internal static string GetFontFamily(XDocument document)
        {
            // No usable head gives a null style and so a null value. A stored value that fails
            // validation is also reported as null.
            string value = (string)FindStyle(FindHead(document))?.Attribute(FontFamilyAttribute);
            if (!IsValidFontFamily(value))
            {
                return null;
            }
            return value;
        }

        internal static void SetFontFamily(XDocument document, string fontFamily)
        {
            XElement head = FindHead(document) ?? throw new System.IO.InvalidDataException("Bu şablonda yazı tipi ayarı için tek bir HTML başlığı bulunmalı.");
            XElement style = FindStyle(head);
            // Null or empty clears the setting. Whitespace-only is not empty, so it goes on to
            // validation and throws.
            if (string.IsNullOrEmpty(fontFamily))
            {
                style?.Remove();
                return;
            }
            if (!IsValidFontFamily(fontFamily))
            {
                throw new System.IO.InvalidDataException("Yazı tipi ailesinin adı geçersiz.");
            }
            if (style == null)
            {
                // A new style takes the head's namespace and is appended as its last child.
                style = new XElement(head.Name.Namespace + "style");
                head.Add(style);
            }
            style.SetAttributeValue(FontFamilyAttribute, fontFamily);
            // ReplaceNodes discards the old content. "Open Sans" yields body, body * {
            // font-family: "Open Sans", sans-serif !important; }.
            style.ReplaceNodes(new XCData("body, body * { font-family: \"" + fontFamily + "\", sans-serif !important; }"));
        }

        private static XElement FindHead(XDocument document)
        {
            // Two results are enough to tell exactly one head from none or several, and both of
            // those cases return null.
            XElement[] heads = (from element in document.Descendants()
                                where IsHeadUnderHtml(element)
                                select element).Take(2).ToArray();
            if (heads.Length != 1)
            {
                return null;
            }
            // Rejects the head when it has two marked styles or the marked style contains
            // elements, so ReplaceNodes only ever replaces text.
            XElement[] styles = (from element in heads[0].Elements(heads[0].Name.Namespace + "style")
                                 where element.Attribute(FontFamilyAttribute) != null
                                 select element).Take(2).ToArray();
            if (styles.Length <= 1 && !styles.Any((XElement element) => element.HasElements))
            {
                return heads[0];
            }
            return null;
        }

        private static bool IsHeadUnderHtml(XElement element)
        {
            // Accepts a head with no namespace or in XHTML, whose parent is html in that same
            // namespace.
            if (element.Name == "head" || element.Name == XhtmlNamespace + "head")
            {
                return element.Parent?.Name == element.Name.Namespace + "html";
            }
            return false;
        }

        private static XElement FindStyle(XElement head)
        {
            // FindHead has already ensured at most one marked style exists.
            return head?.Elements(head.Name.Namespace + "style").FirstOrDefault((XElement element) => element.Attribute(FontFamilyAttribute) != null);
        }
    }
}
