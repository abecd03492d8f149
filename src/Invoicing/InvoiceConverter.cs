/*
 * Runs an invoice document through an XSLT template to check that it yields output. It returns
 * null on success or an XsltError for an expected failure. The stage variable records whether
 * loading or transforming was under way when an exception arose, and the error carries that stage.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using App.Diagnostics;

namespace App.Invoicing
{
    internal static class InvoiceConverter
    {
        internal static async Task<XsltError> ConvertAsync(byte[] templateBytes, string documentXml, string expectedType, string localDependencyDirectory, CancellationToken cancellation)
        {
            var stage = XsltStage.DocumentXml;
            try
            {
                byte[] document = await Task.Run(() =>
                {
                    byte[] bytes = DocumentKind.LoadDocumentBytes(documentXml, out string kind);
                    // A null expectedType skips the check; otherwise the kinds must match exactly,
                    // case included.
                    if (expectedType != null && !string.Equals(expectedType, kind, StringComparison.Ordinal))
                        throw new InvalidDataException("Bu belgenin türü seçilen şablonla eşleşmiyor.");
                    return bytes;
                }, cancellation).ConfigureAwait(false);

                stage = XsltStage.Transform;
                byte[] output = await XsltTransformer.TransformAsync(templateBytes, document, localDependencyDirectory, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();

                // The BOM and XML declaration are removed before the emptiness test, so a bare
                // declaration followed by a newline counts as no output.
                string text = output == null ? "" : XsltTransformer.OutputEncoding.GetString(output).TrimStart('\uFEFF');
                if (text.StartsWith("<?xml ", StringComparison.Ordinal))
                {
                    int end = text.IndexOf("?>", StringComparison.Ordinal);
                    if (end >= 0)
                        text = text.Substring(end + 2);
                }
                if (string.IsNullOrWhiteSpace(text))
                    throw new InvalidDataException("Şablon bu belge için bir çıktı üretmedi.");
                return null;
            }
            catch (Exception error) when (error is XmlException || error is IOException || error is UnauthorizedAccessException
                                          || error is InvalidDataException || error is TimeoutException
                                          || error is InvalidOperationException || error is Win32Exception)
            {
                // Only the listed exception types reach here; others, including
                // OperationCanceledException, propagate. If cancellation was requested in the
                // meantime, the caller sees cancellation rather than a logged error.
                cancellation.ThrowIfCancellationRequested();
                EditorLog.WriteLog("", error);
                return XsltError.FromException(error, stage, false, null, null);
            }
        }
    }
}
