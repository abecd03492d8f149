/*
 * Holds shared XML plumbing: the XSLT and UBL namespaces used across the editor, loading from
 * bytes or text with one restrictive reader setup, and saving in the declared encoding. Loads keep
 * whitespace and line positions so a document can be written back closely. SaveXml writes the
 * declaration itself and passes the result to TextCodec so that an original byte order mark is
 * kept.
 */
namespace App.Invoicing
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    internal static class XmlDocuments
    {
        internal static readonly XNamespace XslNamespace = "http://www.w3.org/1999/XSL/Transform";

        internal static readonly XNamespace InvoiceNamespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";

        internal static readonly XNamespace CommonBasicNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        internal static readonly XNamespace CommonAggregateNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

        internal static Byte[] ReadFileBytes(String path)
        {
            return File.ReadAllBytes(path);
        }

        internal static XmlReader CreateReader(Stream stream, String baseUri)
        {
            return XmlReader.Create(stream, CreateSettings(), baseUri);
        }

        internal static XDocument LoadXmlBytes(Byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes, false))
            using (var reader = CreateReader(stream, ""))
            {
                // A reader over a byte stream finds the encoding from the mark or the declaration
                // itself, so no TextCodec step is needed here.
                return XDocument.Load(reader, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
            }
        }

        internal static XDocument LoadXml(String text)
        {
            // The text is already decoded, so the reader ignores any encoding named in the
            // declaration.
            using (var source = new StringReader(text))
            using (var reader = XmlReader.Create(source, CreateSettings()))
            {
                return XDocument.Load(reader, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
            }
        }

        /// <summary>
        ///   Yazılan bayt dizisi bildirimdeki kodlamayı kullanır; bayt sırası işareti yalnızca
        ///   özgün baytlarda varsa eklenir.
        /// </summary>
        internal static Byte[] SaveXml(XDocument document, Byte[] original)
        {
            // A missing declaration or encoding attribute gives UTF-8 without a mark.
            Encoding encoding = TextCodec.GetEncoding(document.Declaration?.Encoding);
            // The writer omits its own declaration so that the document's declaration, with its
            // exact spelling and standalone value, is written instead; NewLineHandling.None keeps
            // newlines in text as they are.
            var settings = new XmlWriterSettings { Encoding = encoding, OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.None };
            using (var stream = new MemoryStream())
            {
                if (document.Declaration != null)
                {
                    // The declaration is encoded like the body and written before the writer
                    // starts, so it appears once, as XDeclaration.ToString renders it.
                    Byte[] declaration = encoding.GetBytes(document.Declaration.ToString());
                    stream.Write(declaration, 0, declaration.Length);
                }
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    // Disposing the writer flushes it before stream.ToArray reads the bytes.
                    document.Save(writer);
                }
                return TextCodec.WithMark(stream.ToArray(), encoding, original);
            }
        }

        private static XmlReaderSettings CreateSettings()
        {
            // DTDs are refused and no resolver is set, so a document with a DOCTYPE fails with
            // XmlException; CloseInput false leaves the stream to the caller.
            return new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = false };
        }
    }
}
