/*
 * Finds, reads and rewrites the bank-account block of an XSLT invoice template. The block is an
 * xsl:variable named bankAccounts plus the element right after it. FindBankSection accepts two
 * forms: an automatic xsl:if that loops over the variable, or a manual xsl:choose tagged with a
 * marker comment. In the manual form, the false() branch keeps the automatic block and the
 * otherwise branch holds a fixed table. ReadConfig turns the found elements into an AccountGroup,
 * and ApplyBankSection validates one and rewrites the XML in place. Row and AccountFromRow share
 * the data-exslt-bank keys, so manual rows read back as written.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace App.Invoicing
{
    internal sealed class BankSection
    {
        /// <summary>
        /// A choose counts as the manual form only when it holds a comment with exactly this text.
        /// </summary>
        private const string MarkerValue = "DradeVio.Bank.1";
        private static readonly XNamespace Xsl = XmlDocuments.XslNamespace;
        private readonly XElement selectElement;
        private readonly XElement contentElement;
        private readonly XElement? chooseElement;

        private BankSection(XElement select, XElement content, XElement? choose) =>
            (selectElement, contentElement, chooseElement) = (select, content, choose);

        /// <summary>
        /// Builds its content from copies, so the result can be changed without touching the
        /// template; in manual form the whole choose is copied instead of the bare content.
        /// </summary>
        internal XElement BuildBankElement =>
            new XElement("bank", new XElement(selectElement), new XElement(chooseElement ?? contentElement));

        internal static BankSection? FindBankSection(XDocument document)
        {
            var declarations = document.Descendants(Xsl + "variable")
                .Where(e => (string?)e.Attribute("name") == "bankAccounts" && e.Attribute("select") != null)
                .ToArray();
            // Zero or several bankAccounts declarations with a select attribute both give null.
            if (declarations.Length != 1) return null;
            var select = declarations[0];
            // ElementsAfterSelf skips comments and text, so only the next sibling element is
            // examined.
            var chooseCandidate = select.ElementsAfterSelf().FirstOrDefault();
            var choose = chooseCandidate?.Name == Xsl + "choose"
                         && chooseCandidate.Nodes().OfType<XComment>().Any(c => c.Value == MarkerValue)
                ? chooseCandidate : null;
            var whens = choose?.Elements(Xsl + "when").Where(w => (string?)w.Attribute("test") == "false()").ToArray();
            // In manual form the content must be the first element of exactly one when whose test
            // is false(); zero or two such branches leave content null.
            var content = choose == null ? chooseCandidate
                          : whens is { Length: 1 } ? whens[0].Elements().FirstOrDefault() : null;
            // ApplyBankSection later relies on the bank-details child checked here to pick the
            // HTML namespace.
            if (content is not { Name: var name } || name != Xsl + "if"
                || (string?)content.Attribute("test") != "$bankAccounts"
                || !content.Elements().Any(n => (string?)n.Attribute("data-role") == "bank-details")
                || !content.Descendants(Xsl + "for-each").Any(e => (string?)e.Attribute("select") == "$bankAccounts"))
                return null;
            return new(select, content, choose);
        }

        internal static void InsertSection(XElement documentOrNode, XElement? beforeNode = null)
        {
            var template = XmlDocuments.LoadXmlBytes(TemplateCatalog.ReadResourceBytes("fatura.xslt"));
            var declaration = template.Descendants(Xsl + "variable")
                .Single(n => (string?)n.Attribute("name") == "bankAccounts");
            var select = new XElement(declaration);
            var content = new XElement(declaration.ElementsAfterSelf().First());
            // The copied select always becomes a path to each payee account whose cbc:ID has
            // non-whitespace text, whatever the resource declared.
            select.SetAttributeValue("select",
                "/*/cac:PaymentMeans/cac:PayeeFinancialAccount[cbc:ID[normalize-space()]]");
            foreach (var block in new[] { select, content })
            {
                // A prefix declaration is added to each block only when the target does not
                // already bind that prefix to the expected namespace.
                if (documentOrNode.GetNamespaceOfPrefix("cac") != XmlDocuments.CommonAggregateNamespace)
                    block.SetAttributeValue(XNamespace.Xmlns + "cac", XmlDocuments.CommonAggregateNamespace.NamespaceName);
                if (documentOrNode.GetNamespaceOfPrefix("cbc") != XmlDocuments.CommonBasicNamespace)
                    block.SetAttributeValue(XNamespace.Xmlns + "cbc", XmlDocuments.CommonBasicNamespace.NamespaceName);
            }
            // First throws InvalidOperationException when neither the target nor an ancestor is
            // named html. Only descendants are renamed, so the xsl:if root keeps the XSLT
            // namespace while, for example, a no-namespace div becomes an XHTML div in an XHTML
            // page.
            var targetNamespace = documentOrNode.AncestorsAndSelf().First(e => e.Name.LocalName == "html").Name.Namespace;
            foreach (var element in content.Descendants().Where(e => e.Name.Namespace == XNamespace.None))
                element.Name = targetNamespace + element.Name.LocalName;
            if (beforeNode == null)
                documentOrNode.Add(select, content);
            else beforeNode.ReplaceWith(select, content);
        }

        internal AccountGroup ReadConfig()
        {
            var settings = new AccountGroup();
            settings.IsManual = chooseElement != null;
            settings.XPath = (string?)selectElement.Attribute("select");
            // Rows come only from the otherwise branch, so the automatic copy in the when branch
            // adds no accounts; in automatic form the list is empty.
            settings.Accounts =
                chooseElement?.Element(Xsl + "otherwise")?.Descendants()
                    .Where(r => (string?)r.Attribute("data-exslt-bank-row") == "true")
                    .Select(AccountFromRow).ToList() ?? [];
            return settings;
        }

        internal string ValidateXPath(string text)
        {
            // Null input fails the blank check like whitespace does, and the length limit counts
            // the trimmed text.
            var value = text?.Trim();
            if (string.IsNullOrWhiteSpace(value) || value.Length > 2000)
                throw new InvalidDataException("Banka XPath ifadesi 1–2000 karakter olmalı.");
            var resolver = new XmlNamespaceManager(new NameTable());
            // Prefixes come from declarations on the select element and its ancestors, outermost
            // first. Default xmlns declarations are skipped, so an unprefixed name in the
            // expression matches only no-namespace elements.
            foreach (var element in selectElement.AncestorsAndSelf().Reverse())
                foreach (var attribute in element.Attributes().Where(a => a.IsNamespaceDeclaration))
                    if (attribute.Name.LocalName != "xmlns") resolver.AddNamespace(attribute.Name.LocalName, attribute.Value);
            var expression = XPathExpression.Compile(value, resolver);
            // For example, count(//cac:PaymentMeans) returns Number and is rejected, while a bare
            // variable reference returns Any and passes.
            if (expression.ReturnType != XPathResultType.NodeSet && expression.ReturnType != XPathResultType.Any)
                throw new InvalidDataException("Banka XPath ifadesi hesap düğümlerini döndürmeli.");
            return value;
        }

        internal void ApplyBankSection(AccountGroup settings)
        {
            // Every check runs before the first change to the XML, so invalid settings leave the
            // template untouched.
            string xpath = ValidateXPath(settings.XPath);
            if (settings.IsManual)
            {
                if (settings.Accounts.Count == 0 || settings.Accounts.Count > 100)
                    throw new InvalidDataException("1–100 banka hesabı girin.");
                // Positions are 1-based, so the third account is reported as row 3.
                for (int i = 0; i < settings.Accounts.Count; i++)
                    settings.Accounts[i].ValidateRow(i + 1);
            }
            selectElement.SetAttributeValue("select", xpath);
            // Switching to automatic restores a copy of the content kept in the false() branch.
            // The fields are not updated after any replacement, so the section must be found again
            // before another apply.
            if (!settings.IsManual) { chooseElement?.ReplaceWith(new XElement(contentElement)); return; }
            // The generated table takes the namespace of the existing bank-details element, XHTML
            // or none.
            var elementName = contentElement.Elements().First(n => (string?)n.Attribute("data-role") == "bank-details")
                .Name;
            var ns = elementName.Namespace;
            var rows = settings.Accounts
                .Select(row => Row(ns, row));
            var table = new XElement(ns + "table",
                new XAttribute("aria-label", "Banka Bilgileri"),
                new XElement(ns + "thead", new XElement(ns + "tr",
                    new XElement(ns + "th", new XAttribute("scope", "col"), "Banka / Şube"),
                    new XElement(ns + "th", new XAttribute("scope", "col"), "IBAN / Hesap No"))),
                new XElement(ns + "tbody", rows));
            // The false() branch never runs, but it preserves the automatic block so
            // FindBankSection still recognises the section.
            var choose = new XElement(Xsl + "choose",
                new XComment(MarkerValue),
                new XElement(Xsl + "when", new XAttribute("test", "false()"), new XElement(contentElement)),
                new XElement(Xsl + "otherwise",
                    new XElement(ns + "div", new XAttribute("class", "bank-details"),
                        new XAttribute("data-role", "bank-details"),
                        new XElement(ns + "h2", "Banka Bilgileri"), table)));
            (chooseElement ?? contentElement).ReplaceWith(choose);
        }

        private static XElement Row(XNamespace ns, BankAccount row) => new(ns + "tr",
            new XAttribute("data-exslt-bank-row", "true"),
            new XElement(ns + "td", Cell(ns + "strong", "bank", row.BankName.Trim()), Secondary(ns, "branch", row.Branch)),
            new XElement(ns + "td",
                Cell(ns + "strong", "iban", BankAccount.NormalizeCode(row.Iban), "bank-details__account"),
                Secondary(ns, "currency", BankAccount.NormalizeCode(row.Currency)), Secondary(ns, "account", row.AccountNumber),
                Secondary(ns, "swift", BankAccount.NormalizeCode(row.Swift)), Secondary(ns, "note", row.Description)));

        /// <summary>
        /// Blank values give null, which XElement ignores, so empty fields leave no span and read
        /// back as null. The key sits on the inner span, so the separator is not part of the value
        /// read.
        /// </summary>
        private static XElement? Secondary(XNamespace ns, string kind, string value) => string.IsNullOrWhiteSpace(value)
            ? null : new XElement(ns + "span", new XAttribute("class", "bank-details__secondary"), new XText(" · "),
                Cell(ns + "span", kind, value.Trim()));

        private static XElement Cell(XName name, string kind, string value, string? cssClass = null) =>
            new(name, new XAttribute("data-exslt-bank", kind), cssClass == null ? null : new XAttribute("class", cssClass), new XText(value));

        /// <summary>
        /// Value joins all text under the first descendant with that kind.
        /// </summary>
        private static string? Text(XElement row, string kind) =>
            row.Descendants().FirstOrDefault(e => (string?)e.Attribute("data-exslt-bank") == kind)?.Value;
        private static BankAccount AccountFromRow(XElement row) => new()
        {
            BankName = Text(row, "bank"), Branch = Text(row, "branch"), Iban = Text(row, "iban"),
            AccountNumber = Text(row, "account"), Currency = Text(row, "currency"), Swift = Text(row, "swift"), Description = Text(row, "note")
        };
    }
}
