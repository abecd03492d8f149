/*
 * Maps an XML document to a short kind string. DetectDocumentKind checks the root element's
 * qualified name and, for credit notes and invoices, a trimmed type-code child.
 * NormalizeDocumentKind and ReadDocumentAttribute accept only "irsaliye", "smm" and "mustahsil":
 * the first falls back to "fatura" and the second to null. LoadDocumentBytes reads the file once
 * and detects the kind from those same bytes.
 */
using System;
using System.Xml.Linq;

namespace App.Invoicing
{
    internal static class DocumentKind
    {
        /// <summary>
        /// Qualifies the "document" attribute that ReadDocumentAttribute reads from the root
        /// element.
        /// </summary>
        internal static readonly XNamespace EditorNamespace = "urn:norremex:xslt-editor";

        private static readonly XNamespace DespatchAdviceNamespace = "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2";

        private static readonly XNamespace CreditNoteNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";

        private static readonly XNamespace ReceiptAdviceNamespace = "urn:oasis:names:specification:ubl:schema:xsd:ReceiptAdvice-2";

        private static readonly XNamespace ApplicationResponseNamespace = "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2";

        internal static string NormalizeDocumentKind(string kind)
        {
            // Any other value collapses to "fatura", including null, empty and the detected kinds
            // "irsaliye-yaniti" and "uygulama-yaniti".
            if (!(kind == "irsaliye") && !(kind == "smm") && !(kind == "mustahsil"))
            {
                return "fatura";
            }
            return kind;
        }

        internal static string ReadDocumentAttribute(XDocument document)
        {
            // The null-conditional chain yields null when the document, the root or the attribute
            // is missing, and null fails all three checks. "fatura" also comes back as null.
            string text = (string)document?.Root?.Attribute(EditorNamespace + "document");
            if (!(text == "irsaliye") && !(text == "smm") && !(text == "mustahsil"))
            {
                return null;
            }
            return text;
        }

        internal static byte[] LoadDocumentBytes(string path, out string kind)
        {
            // The returned array is the one that was parsed, so the caller gets both the bytes and
            // their kind from a single read.
            byte[] bytes = XmlDocuments.ReadFileBytes(path);
            kind = DetectDocumentKind(XmlDocuments.LoadXmlBytes(bytes));
            return bytes;
        }

        internal static string DetectDocumentKind(XDocument document)
        {
            XElement root = document.Root;
            // A missing root gives a null name, which matches none of the checks and ends at the
            // throw. A null document is not guarded.
            if (root?.Name == DespatchAdviceNamespace + "DespatchAdvice")
            {
                return "irsaliye";
            }
            if (root?.Name == ReceiptAdviceNamespace + "ReceiptAdvice")
            {
                return "irsaliye-yaniti";
            }
            if (root?.Name == ApplicationResponseNamespace + "ApplicationResponse")
            {
                return "uygulama-yaniti";
            }
            // A credit note counts only when its type code is exactly "MUSTAHSILMAKBUZ" after
            // trimming, compared case-sensitively. Other credit notes reach the throw.
            if (root?.Name == CreditNoteNamespace + "CreditNote" && ((string)root.Element(XmlDocuments.CommonBasicNamespace + "CreditNoteTypeCode"))?.Trim() == "MUSTAHSILMAKBUZ")
            {
                return "mustahsil";
            }
            if (root?.Name == XmlDocuments.InvoiceNamespace + "Invoice")
            {
                // A missing InvoiceTypeCode gives null, which differs from the marker, so such an
                // invoice is "fatura".
                if (((string)root.Element(XmlDocuments.CommonBasicNamespace + "InvoiceTypeCode"))?.Trim() != "SERBESTMESLEKMAKBUZU")
                {
                    return "fatura";
                }
                return "smm";
            }
            throw new System.IO.InvalidDataException("Fatura, irsaliye, irsaliye yanıtı, uygulama yanıtı veya makbuz XML'i seçin.");
        }
    }
}
