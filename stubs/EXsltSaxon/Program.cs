// Stand-in for EXsltSaxon.exe, DradeVio's XSLT 2.0/3.0 worker, which runs SaxonCS-HE.
// It runs the stylesheet with the framework's XslCompiledTransform instead. That engine knows XSLT 1.0 only and
// loads a 2.0/3.0 stylesheet in forwards-compatible mode, so whatever needs XSLT 2.0/3.0 (XPath 2.0 functions,
// xsl:function, xsl:for-each-group, sequences, character maps, …) fails with the engine's own message.
// Command line: EXsltSaxon.exe WORKING-FOLDER. Reads style.xslt, invoice.xml when present and
// local-stylesheet-folder.txt when present (xsl:include/import then resolve to files in that folder only,
// otherwise to nothing); writes invoice.html and exits 0, or writes the message to error.txt and exits 1. An error
// with a line also gets diagnostic.xml, in the form of DradeVio's own worker (DiagnosticReport.WriteDiagnostic).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

internal static class Program
{
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    // The values of App.Diagnostics.XsltStage that this worker's errors fall in.
    private const int XmlStructure = 0, Compilation = 1, DocumentXml = 4, Transform = 5;

    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Kullanım: EXsltSaxon.exe ÇALIŞMA-KLASÖRÜ");
            return 2;
        }
        string folder = args[0], inputPath = Path.Combine(folder, "invoice.xml"), linkPath = Path.Combine(folder, "local-stylesheet-folder.txt");
        FolderResolver resolver = null;
        XDocument stylesheet = null;
        int stage = XmlStructure;
        try
        {
            resolver = new FolderResolver(File.Exists(linkPath) ? File.ReadAllText(linkPath, Utf8).Trim() : null);
            // Parsed before compiling: Mono's XslCompiledTransform loses the message of an XML error in the stylesheet.
            using (FileStream source = File.OpenRead(Path.Combine(folder, "style.xslt")))
            using (XmlReader reader = XmlReader.Create(source, CreateReaderSettings(), resolver.GetBaseUri()))
                stylesheet = XDocument.Load(reader, LoadOptions.SetLineInfo | LoadOptions.SetBaseUri | LoadOptions.PreserveWhitespace);
            stage = Compilation;
            XslCompiledTransform style = Compile(stylesheet, resolver);
            if (!File.Exists(inputPath)) return 0;
            stage = Transform;
            XmlWriterSettings settings = style.OutputSettings.Clone();
            settings.Encoding = Utf8;
            using (MemoryStream output = new MemoryStream())
            {
                using (XmlReader input = XmlReader.Create(inputPath, CreateReaderSettings()))
                using (XmlWriter writer = XmlWriter.Create(output, settings))
                    style.Transform(input, null, writer, null);
                File.WriteAllBytes(Path.Combine(folder, "invoice.html"), output.ToArray());
            }
            return 0;
        }
        catch (Exception exception)
        {
            if (IsUnformattedXsltError(exception))
            {
                exception = resolver?.GetFailure() ?? Diagnose(stylesheet, resolver);
                stage = Compilation;
            }
            File.WriteAllText(Path.Combine(folder, "error.txt"), Describe(exception), Utf8);
            WriteDiagnostic(folder, stage, exception, resolver?.GetBaseUri());
            return 1;
        }
    }

    private static XmlReaderSettings CreateReaderSettings() => new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

    private static XslCompiledTransform Compile(XDocument stylesheet, XmlResolver resolver)
    {
        XslCompiledTransform style = new XslCompiledTransform();
        using (XmlReader reader = stylesheet.CreateReader())
            style.Load(reader, XsltSettings.Default, resolver);
        return style;
    }

    // Mono formats the message of XslTransformException with null arguments and throws ArgumentNullException
    // instead; that hits every error a forwards-compatible stylesheet defers to run time.
    private static bool IsUnformattedXsltError(Exception exception) => exception is ArgumentNullException
        && new StackTrace(exception).GetFrames()?.Any(frame => typeof(XsltException).IsAssignableFrom(frame.GetMethod()?.DeclaringType)) == true;

    // Compiled as XSLT 1.0, the stylesheet names the first construct this engine cannot run, with its line.
    private static Exception Diagnose(XDocument stylesheet, XmlResolver resolver)
    {
        Exception unknown = new InvalidOperationException("XSLT dönüşümü durdu; dönüşüm motoru hatanın iletisini veremedi.");
        if (stylesheet?.Root == null) return unknown;
        stylesheet.Root.SetAttributeValue("version", "1.0");
        try { Compile(stylesheet, resolver); }
        catch (XsltException exception) { return exception; }
        catch (ArgumentNullException exception) when (IsUnformattedXsltError(exception)) { }
        return unknown;
    }

    private static string Describe(Exception exception)
    {
        string message = exception.Message.Split('\r', '\n')[0];
        if (exception is XsltException xslt && xslt.LineNumber > 0) return "XSLT satır " + xslt.LineNumber + ": " + message;
        if (exception is XmlException xml && xml.LineNumber > 0) return "XML satır " + xml.LineNumber + ": " + message;
        return message;
    }

    // An XML error while transforming lies in invoice.xml; the line is the editor's only where it is in style.xslt.
    private static void WriteDiagnostic(string folder, int stage, Exception exception, string baseUri)
    {
        int line = 0, column = 0;
        string source = null;
        if (exception is XsltException xslt) { line = xslt.LineNumber; column = xslt.LinePosition; source = xslt.SourceUri; }
        if (exception is XmlException xml)
        {
            line = xml.LineNumber; column = xml.LinePosition; source = xml.SourceUri;
            if (stage == Transform) stage = DocumentXml;
        }
        if (line <= 0) return;
        bool editor = stage != DocumentXml && (string.IsNullOrEmpty(source) || source == baseUri);
        string file = editor || stage == DocumentXml ? "" : Path.GetFileName(new Uri(source).LocalPath);
        new XElement("diagnostic", new XAttribute("stage", stage), new XAttribute("line", line), new XAttribute("column", column),
            new XAttribute("editor", editor), new XAttribute("file", file)).Save(Path.Combine(folder, "diagnostic.xml"));
    }

    private sealed class FolderResolver : XmlUrlResolver
    {
        private readonly string folder;
        private Exception failure;

        internal FolderResolver(string folder)
        {
            if (folder != null) this.folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        internal string GetBaseUri() => folder == null ? "" : new Uri(folder).AbsoluteUri;

        // Mono's XslCompiledTransform loses the exception a resolver throws; the worker reports it from here.
        internal Exception GetFailure() => failure;

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            try
            {
                if (folder == null)
                    throw new UnauthorizedAccessException("XSLT include/import erişimi kapalı: " + absoluteUri);
                if (!absoluteUri.IsFile || !Path.GetFullPath(absoluteUri.LocalPath).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("XSLT bağımlılığı yerel şablon klasörünün dışında: " + absoluteUri);
                return base.GetEntity(absoluteUri, role, ofObjectToReturn);
            }
            catch (Exception exception)
            {
                failure = exception;
                throw;
            }
        }
    }
}
