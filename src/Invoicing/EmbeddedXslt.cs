/*
 * Extracts XSLT stylesheets carried as base64 attachments inside a UBL document. FindBinaryObjects
 * walks AdditionalDocumentReference, then Attachment, then EmbeddedDocumentBinaryObject elements.
 * ReadResources keeps the attachments whose filename ends in .xslt or .xsl, then decodes, parses
 * and checks each one. Bad ones are logged and counted in failed instead of thrown.
 */
namespace App.Invoicing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;

    internal static class EmbeddedXslt
    {
        internal static IEnumerable<XElement> FindBinaryObjects(XDocument document)
        {
            return document.Descendants(XmlDocuments.CommonAggregateNamespace + "AdditionalDocumentReference")
                .Elements(XmlDocuments.CommonAggregateNamespace + "Attachment")
                .Elements(XmlDocuments.CommonBasicNamespace + "EmbeddedDocumentBinaryObject");
        }

        internal static XsltResource[] ReadResources(XDocument document, String path, out Int32 failed)
        {
            var resources = new List<XsltResource>();
            failed = 0;

            foreach (XElement attachment in FindBinaryObjects(document))
            {
                // A missing filename attribute becomes an empty name, which fails the extension
                // test and is skipped without counting as a failure.
                String name = ((String)attachment.Attribute("filename") ?? "").Trim();

                if (!name.EndsWith(".xslt", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".xsl", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    Byte[] content = Convert.FromBase64String(attachment.Value);
                    XElement root = XmlDocuments.LoadXmlBytes(content).Root;

                    // Only the root element is checked; a parsed file whose root is not an XSL
                    // stylesheet or transform counts as a failure, not as a skip.
                    if (root.Name != XmlDocuments.XslNamespace + "stylesheet" && root.Name != XmlDocuments.XslNamespace + "transform")
                    {
                        throw new InvalidDataException("xsl:stylesheet veya xsl:transform bekleniyor.");
                    }

                    // A missing version attribute is stored as a fixed placeholder text instead of
                    // null.
                    resources.Add(new XsltResource(name, (String)root.Attribute("version") ?? "belirtilmedi", content));
                }
                catch (Exception error) when (error is FormatException || error is XmlException || error is InvalidDataException)
                {
                    // The document path is used only to name the source in the log line.
                    EditorLog.WriteLog("Gömülü XSLT eki okunamadı · " + Path.GetFileName(path) + " · " + name, error);
                    failed++;
                }
            }

            return resources.ToArray();
        }
    }
}
