/*
 * Holds the fixed file names that the transform host and its worker exchange in a shared folder,
 * and writes one diagnostic XML element recording a failure's stage and position.
 */
using System.Xml.Linq;

namespace App.Diagnostics
{
    internal static class DiagnosticReport
    {
        internal const string StylesheetFileName = "style.xslt", InvoiceFileName = "invoice.xml",
            HtmlFileName = "invoice.html", LocalStylesheetFileName = "local-stylesheet-folder.txt",
            ErrorFileName = "error.txt", DiagnosticFileName = "diagnostic.xml";
        internal static void WriteDiagnostic(string path, XsltStage stage, int line, int column,
            bool editor, string file)
        {
            new XElement("diagnostic",
                new XAttribute("stage", (int)stage),
                new XAttribute("line", line), new XAttribute("column", column),
                new XAttribute("editor", editor && line > 0),
                new XAttribute("file", file ?? "")).Save(path);
        }
    }
}
