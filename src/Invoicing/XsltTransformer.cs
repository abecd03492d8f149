/*
 * Runs an XSLT stylesheet against optional XML in a child process, with a 15-second limit and
 * cancellation. TransformAsync writes the stylesheet, the input and an optional dependency-folder
 * name into a temporary workspace under the DiagnosticReport file names. It then starts either a
 * bundled worker executable, for roots declaring 2.0/3.0, or this application with
 * --render-worker. TransformFolder consumes that same folder layout: it runs Transform and writes
 * back either the HTML, or error.txt and diagnostic.xml with exit code 1, which TransformAsync
 * turns into an exception. DescribeError maps failures to user messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Xml.XPath;
using App.Diagnostics;

namespace App.Invoicing
{
    static class XsltTransformer
    {
        /// <summary>
        /// UTF-8 without a byte-order mark, used for the dependency-folder text, the error text and
        /// the transform output.
        /// </summary>
        internal static readonly UTF8Encoding OutputEncoding = new UTF8Encoding(false);
        const int TimeoutMilliseconds = 15000;
        const string WorkerExecutable = "EXsltSaxon.exe";
        /// <summary>
        /// Computed on the first read of Value; PublicationOnly may let concurrent first callers
        /// each run the extraction, but all of them see one stored result.
        /// </summary>
        static readonly Lazy<string> DeploymentDirectory = new Lazy<string>(()
            => RuntimeExtractor.ExtractComponents(AppPaths.EditorDataFolder, new[] { WorkerExecutable }), LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// The characters produced by decoding bytes 0x80 to 0x9F in code page 1252, plus no-break
        /// space; IsIllFormedMapping treats an empty mapping of any of them as removable.
        /// </summary>
        static readonly string Whitespace = Encoding.GetEncoding(1252).GetString(
            Enumerable.Range(0x80, 0x20).Select(value => (byte)value).ToArray()) + "\u00A0";

        /// <summary>
        /// Returns the output bytes, or null when no HTML file was produced. The work runs on the
        /// thread pool, and the workspace is deleted whether the run succeeds or throws.
        /// </summary>
        internal static async Task<byte[]> TransformAsync(byte[] xslt, byte[] xml, string localDependencyDirectory = null, System.Threading.CancellationToken cancellation = default)
        {
            LicenseManager.EnsureLicensed();
            return await Task.Run(() =>
            {
                using (var workingDirectory = new TempWorkspace())
                {
                    string path = Path.Combine(workingDirectory.GetPath(), DiagnosticReport.StylesheetFileName),
                        inputPath = Path.Combine(workingDirectory.GetPath(), DiagnosticReport.InvoiceFileName),
                        outputPath = Path.Combine(workingDirectory.GetPath(), DiagnosticReport.HtmlFileName),
                        errorPath = Path.Combine(workingDirectory.GetPath(), DiagnosticReport.ErrorFileName);
                    File.WriteAllBytes(path, xslt);
                    if (localDependencyDirectory != null)
                    {
                        // The dependency folder reaches the worker as a text file, because only
                        // the workspace path is passed on the command line.
                        File.WriteAllText(Path.Combine(workingDirectory.GetPath(), DiagnosticReport.LocalStylesheetFileName), localDependencyDirectory, OutputEncoding);
                    }
                    if (xml != null) File.WriteAllBytes(inputPath, xml);
                    cancellation.ThrowIfCancellationRequested();
                    // Only the root element is inspected; if the stylesheet cannot be parsed, the
                    // check returns false and the --render-worker path is used.
                    bool useSaxonWorker = DeclaresXslt2Or3(xslt);
                    using (var process = Process.Start(Start(workingDirectory.GetPath(), useSaxonWorker)))
                    {
                        if (process == null)
                            throw new InvalidOperationException("Dönüşüm işlemi başlatılamadı.");
                        WaitForExit(process, cancellation);
                        // Exit code 3 from this application's own worker is reported as a licence
                        // failure; any other non-zero code uses error.txt as the message when that
                        // file exists.
                        if (!useSaxonWorker && process.ExitCode == 3)
                            throw new InvalidDataException("Dönüşüm için geçerli bir DradeVio lisansı gerekiyor.");
                        if (process.ExitCode != 0)
                        {
                            var error = new InvalidDataException(File.Exists(errorPath)
                                ? File.ReadAllText(errorPath, OutputEncoding)
                                : "XSLT dönüşümü beklenmedik şekilde durdu.");
                            string diagnostic = Path.Combine(workingDirectory.GetPath(), DiagnosticReport.DiagnosticFileName);
                            if (File.Exists(diagnostic))
                            {
                                // Position details from diagnostic.xml are attached when readable;
                                // the listed read and parse failures are only logged, so the
                                // original message still surfaces.
                                try { XsltError.FromXml(diagnostic, error.Message).AttachTo(error); }
                                catch (Exception exception) when (exception is IOException || exception is XmlException
                                    || exception is ArgumentException || exception is InvalidDataException
                                    || exception is UnauthorizedAccessException || exception is FormatException
                                    || exception is OverflowException)
                                { EditorLog.WriteLog("", exception); }
                            }
                            throw error;
                        }
                    }
                    return File.Exists(outputPath) ? XmlDocuments.ReadFileBytes(outputPath) : null;
                }
            }, cancellation);
        }

        /// <summary>
        /// True only when the root element is in the XSL namespace and StylesheetInfo.IsXslt2Or3
        /// accepts its version attribute; an XmlException yields false.
        /// </summary>
        static bool DeclaresXslt2Or3(byte[] xslt)
        {
            using (var source = new MemoryStream(xslt, writable: false))
            using (var reader = XmlDocuments.CreateReader(source, ""))
            {
                try
                {
                    reader.MoveToContent();
                    return reader.NamespaceURI == XmlDocuments.XslNamespace.NamespaceName
                        && StylesheetInfo.IsXslt2Or3(reader.GetAttribute("version"));
                }
                catch (XmlException) { return false; }
            }
        }

        static ProcessStartInfo Start(string workingDirectory, bool useSaxonWorker)
        {
            // Reading DeploymentDirectory.Value here triggers the extraction only when the bundled
            // worker is actually needed.
            string executable = useSaxonWorker ? Path.Combine(DeploymentDirectory.Value, WorkerExecutable) : Application.ExecutablePath;
            var startInfo = new ProcessStartInfo(executable)
            {
                Arguments = useSaxonWorker
                    ? Quote(workingDirectory)
                    : "--render-worker " + Quote(workingDirectory),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            if (useSaxonWorker)
            {
                // The bundled worker starts from an emptied environment holding only the Windows
                // folder, the temp paths, a bundle folder under the deployment directory, and
                // diagnostics switched off.
                startInfo.EnvironmentVariables.Clear();
                startInfo.EnvironmentVariables["SystemRoot"] = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                startInfo.EnvironmentVariables["TEMP"] = Path.GetTempPath();
                startInfo.EnvironmentVariables["TMP"] = Path.GetTempPath();
                startInfo.EnvironmentVariables["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = Path.Combine(DeploymentDirectory.Value, "Bundle");
                startInfo.EnvironmentVariables["DOTNET_EnableDiagnostics"] = "0";
            }
            return startInfo;
        }

        static void WaitForExit(Process process, System.Threading.CancellationToken cancellation)
        {
            var ageTimer = Stopwatch.StartNew();
            // Without a cancellable token, one call waits the full 15 seconds; otherwise it polls
            // every 100 ms so a cancellation request is noticed quickly.
            int slice = cancellation.CanBeCanceled ? 100 : TimeoutMilliseconds;
            while (!process.WaitForExit(slice))
            {
                // For example, with a token, the loop keeps waiting until 15,000 ms have elapsed
                // or cancellation is requested, then falls through to kill the process.
                if (cancellation.CanBeCanceled && ageTimer.ElapsedMilliseconds < TimeoutMilliseconds && !cancellation.IsCancellationRequested)
                    continue;
                // If the process exits between the HasExited check and Kill, the resulting
                // InvalidOperationException is traced and ignored.
                try { if (!process.HasExited) process.Kill(); }
                catch (InvalidOperationException) when (process.HasExited) { Trace.TraceInformation("XSLT dönüşüm süreci durdurulmadan önce tamamlandı."); }
                process.WaitForExit();
                // Cancellation takes precedence: a requested cancel throws
                // OperationCanceledException; otherwise the kill is reported as a timeout.
                cancellation.ThrowIfCancellationRequested();
                throw new TimeoutException("XSLT dönüşümü 15 saniyede tamamlanamadı.");
            }
            cancellation.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Returns 0 on success; any exception yields 1, after error.txt is written with the
        /// message and an attempt is made to save diagnostic.xml. A missing input or dependency
        /// file is passed on as null.
        /// </summary>
        internal static int TransformFolder(string workingDirectory)
        {
            try
            {
                var xslt = XmlDocuments.ReadFileBytes(Path.Combine(workingDirectory, DiagnosticReport.StylesheetFileName));
                string inputPath = Path.Combine(workingDirectory, DiagnosticReport.InvoiceFileName);
                string localDependencies = Path.Combine(workingDirectory, DiagnosticReport.LocalStylesheetFileName);
                var output = Transform(xslt, File.Exists(inputPath) ? XmlDocuments.ReadFileBytes(inputPath) : null,
                    File.Exists(localDependencies) ? File.ReadAllText(localDependencies, OutputEncoding) : null);
                if (output != null)
                    File.WriteAllBytes(Path.Combine(workingDirectory, DiagnosticReport.HtmlFileName), output);
                return 0;
            }
            catch (Exception exception)
            {
                EditorLog.WriteLog("", exception);
                var diagnostic = XsltError.FromException(exception, XsltStage.Transform, false, null, null);
                File.WriteAllText(Path.Combine(workingDirectory, DiagnosticReport.ErrorFileName), diagnostic.Message, OutputEncoding);
                // A failure to save the diagnostic is logged, not rethrown, so the error text and
                // exit code 1 are still produced.
                try { diagnostic.WriteLog(Path.Combine(workingDirectory, DiagnosticReport.DiagnosticFileName)); }
                catch (Exception saveException) when (saveException is IOException || saveException is UnauthorizedAccessException
                    || saveException is ArgumentException || saveException is XmlException)
                { EditorLog.WriteLog("", saveException); }
                return 1;
            }
        }

        internal static byte[] Transform(byte[] xslt, byte[] xml, string localDependencyFolder = null)
        {
            // The stage advances after each completed step, so an exception is tagged with the
            // step that failed: structure, dependency, compilation or transform.
            XsltStage stage = XsltStage.XmlStructure;
            bool isEditorDocument = true;
            string baseUri = null;
            try
            {
                var prepared = PrepareStylesheet(xslt, out var info, false);
                // Reference equality is true when PrepareStylesheet handed back the input array
                // itself, meaning error positions refer to the user's unmodified text.
                isEditorDocument = prepared == xslt;
                stage = XsltStage.Dependency;
                // Includes or imports are refused unless a local folder is supplied; only then is
                // a resolver created and its base URI used for loading.
                if (info.GetHasIncludes() && localDependencyFolder == null)
                    throw new InvalidDataException("XSLT include/import erişimi kapalı. Yerel bağımlılıklar için Genel Ayarlar'ı kullanın.");
                var localResolver = localDependencyFolder == null
                    ? null : new LocalFileResolver(localDependencyFolder);
                baseUri = localResolver?.BaseUri() ?? "";
                stage = XsltStage.Compilation;
                var style = new XslCompiledTransform();
                using (var source = new MemoryStream(prepared, writable: false))
                using (var reader = XmlDocuments.CreateReader(source, baseUri))
                    style.Load(reader, XsltSettings.Default, localResolver);
                // With no input XML, the call only checks that the stylesheet compiles.
                if (xml == null) return null;
                stage = XsltStage.Transform;
                using (var input = new MemoryStream(xml, writable: false))
                using (var reader = XmlDocuments.CreateReader(input, ""))
                using (var output = new LimitedStream())
                {
                    // Settings come from the stylesheet's xsl:output but are forced to UTF-8
                    // without a BOM; CloseOutput false keeps the stream open for ToArray after the
                    // writer is disposed.
                    var settings = style.OutputSettings.Clone();
                    settings.Encoding = OutputEncoding;
                    settings.CloseOutput = false;
                    using (var writer = XmlWriter.Create(output, settings))
                        style.Transform(reader, null, writer, null);
                    return output.ToArray();
                }
            }
            catch (Exception exception)
            {
                // Attaches the stage, editor flag and base URI to the exception, then rethrows it
                // with its original stack trace.
                XsltError.FromException(exception, stage, isEditorDocument, baseUri, null).AttachTo(exception);
                throw;
            }
        }

        /// <summary>
        /// A memory buffer that throws once a write would pass 24 MB; for example, at position 24
        /// MB minus 10, a 20-byte write is refused before any byte is stored.
        /// </summary>
        private sealed class LimitedStream : MemoryStream
        {
            const long OutputLimit = 24 * 1024 * 1024;

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (Position + count > OutputLimit)
                    throw new InvalidDataException("HTML çıktısı 24 MB sınırını aşıyor.");
                base.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Rejects versions above 3.0 and inline scripts, and rejects a 2.0/3.0 version unless
        /// allowXslt2 is true and IsXslt2Version holds. A non-2.0/3.0 stylesheet is returned as the
        /// same array; an accepted 2.0 stylesheet is cleaned up, relabelled 1.0 and re-serialized.
        /// </summary>
        internal static byte[] PrepareStylesheet(byte[] xslt, out StylesheetInfo info, bool allowXslt2 = false)
        {
            var xdocument = XmlDocuments.LoadXmlBytes(xslt);
            info = new StylesheetInfo(xdocument);
            if (!info.IsVersionAtMostThree() || info.IsXslt2Or3Version() && !(allowXslt2 && info.IsXslt2Version()))
            {
                var exception = new InvalidDataException("XSLT " + info.GetVersion() + " bu dönüşüm motoruyla çalıştırılamıyor. Desteklenen sürümler 1.0, 2.0 ve 3.0.");
                XsltError.FromException(exception, XsltStage.VersionCompatibility, false, null, null).AttachTo(exception);
                throw exception;
            }
            if (info.GetHasInlineScript())
                throw new InvalidDataException("XSLT içindeki .NET betikleri güvenli dönüşüm modunda çalıştırılmaz.");
            if (!info.IsXslt2Or3Version())
                return xslt;

            // The root version and every xsl:version attribute on descendants are set to 1.0 so
            // the whole document claims 1.0.
            xdocument.Root.SetAttributeValue(XNamespace.None + "version", "1.0");
            ConvertIllFormedOutput(xdocument.Root);
            EnableExpressionFallbacks(xdocument.Root);
            foreach (var attribute in xdocument.Descendants().Attributes(XmlDocuments.XslNamespace + "version"))
                attribute.Value = "1.0";
            return XmlDocuments.SaveXml(xdocument, xslt);
        }

        /// <summary>
        /// Rewrites one specific exists(...) test inside xsl:when and xsl:if into boolean(...),
        /// which gives the same result for a node-set.
        /// </summary>
        static void EnableExpressionFallbacks(XElement root)
        {
            var xsl = XmlDocuments.XslNamespace;
            foreach (var attribute in root.Descendants()
                .Where(element => element.Name == xsl + "when" || element.Name == xsl + "if")
                .Attributes("test"))
                attribute.Value = attribute.Value.Replace(
                    "exists(//n1:Invoice/cac:AdditionalDocumentReference/cbc:DocumentType[text()='KARSIBELGENO'])",
                    "boolean(//n1:Invoice/cac:AdditionalDocumentReference/cbc:DocumentType[text()='KARSIBELGENO'])");
        }

        /// <summary>
        /// Removes the character map named 'a' and its use-character-maps references only when it
        /// is the single such map, carries no other attributes, and every mapping passes
        /// IsIllFormedMapping; otherwise nothing changes.
        /// </summary>
        static void ConvertIllFormedOutput(XElement root)
        {
            var xsl = XmlDocuments.XslNamespace;
            var characterMaps = root.Elements(xsl + "character-map")
                .Where(element => (string)element.Attribute("name") == "a").ToArray();
            if (characterMaps.Length != 1) return;
            var map = characterMaps[0];
            if (map.Attributes().Any(attribute => !attribute.IsNamespaceDeclaration && attribute.Name != "name")) return;
            var mappings = map.Elements().ToArray();
            if (mappings.Length == 0 || mappings.Any(element => !IsIllFormedMapping(element))) return;
            root.Elements(xsl + "output").Attributes("use-character-maps").Where(attribute => attribute.Value.Trim() == "a").Remove();
            map.Remove();
        }

        /// <summary>
        /// A mapping qualifies only as an empty xsl:output-character with a single-character
        /// character attribute and no attributes besides character and string. For example, '&lt;'
        /// mapped to '&lt;' is an identity escape, and a character in 0x80 to 0x9F mapped to an
        /// empty string also qualifies.
        /// </summary>
        static bool IsIllFormedMapping(XElement element)
        {
            string name = (string)element.Attribute("character");
            if (element.Name != XmlDocuments.XslNamespace + "output-character"
                || name?.Length != 1 || element.HasElements || !string.IsNullOrWhiteSpace(element.Value)
                || element.Attributes().Any(attribute => !attribute.IsNamespaceDeclaration
                    && attribute.Name != "character" && attribute.Name != "string")) return false;
            string replacement = (string)element.Attribute("string");
            char character = name[0];
            bool ill = replacement == "" && (character >= 0x80 && character <= 0x9F || Whitespace.Contains(name));
            bool escaped = replacement == name && "&\"<>\'".IndexOf(character) >= 0;
            return ill || escaped;
        }

        /// <summary>
        /// Checks types in order: access and not-found errors, then an XsltException whose inner
        /// chain holds one of those, then XSLT or XML errors with line numbers, then the listed
        /// types by message; anything else gets a generic message.
        /// </summary>
        internal static string DescribeError(Exception exception)
        {
            if (exception is UnauthorizedAccessException) return "Dosyaya erişim reddedildi. Klasör ve dosya izinlerini kontrol edin.";
            if (exception is FileNotFoundException || exception is DirectoryNotFoundException) return "Dosya veya gerekli bağımlılık bulunamadı.";
            if (exception is XsltException xslt)
            {
                for (Exception inner = xslt.InnerException; inner != null; inner = inner.InnerException)
                {
                    if (inner is FileNotFoundException || inner is DirectoryNotFoundException)
                        return "Gerekli XSLT bağımlılığı bulunamadı.";
                    if (inner is UnauthorizedAccessException)
                        return "XSLT bağımlılığına erişim reddedildi. Dosya izinlerini kontrol edin.";
                }
                return "XSLT · " + (xslt.LineNumber > 0 ? "Satır " + xslt.LineNumber + " · " : "")
                    + MessageText(xslt.Message);
            }
            if (exception is XmlException xml)
                return "XML · Satır " + xml.LineNumber + " · " + MessageText(xml.Message);
            if (exception is InvalidDataException || exception is ArgumentException || exception is IOException
                || exception is InvalidOperationException || exception is TimeoutException || exception is XPathException
                || exception is FormatException)
                return MessageText(exception.Message);
            return "İşlem tamamlanamadı. Teknik ayrıntılar uygulama günlüğüne kaydedildi.";
        }

        static string MessageText(string message)
        {
            // Keeps only the first line, cut to 400 characters plus an ellipsis; for example, a
            // 500-character line becomes 400 characters and '…'.
            string text = message.Split('\r', '\n')[0];
            return text.Length > 400 ? text.Substring(0, 400) + "…" : text;
        }

        static string Quote(string value) => "\"" + value + "\"";
    }

    /// <summary>
    /// A uniquely named folder under the system temp path, created on construction and deleted
    /// recursively on dispose; IO and access failures during deletion are only traced.
    /// </summary>
    internal sealed class TempWorkspace : IDisposable
    {
        readonly string path = Path.Combine(Path.GetTempPath(),
            "DradeVio-" + Guid.NewGuid().ToString("N"));

        internal TempWorkspace()
        {
            Directory.CreateDirectory(GetPath());
        }

        internal string GetPath() { return path; }

        public void Dispose()
        {
            try { Directory.Delete(GetPath(), true); }
            catch (IOException exception) { Trace.TraceWarning("Geçici klasör temizlenemedi ({0}).", exception.GetType().Name); }
            catch (UnauthorizedAccessException exception) { Trace.TraceWarning("Geçici klasör temizlenemedi ({0}).", exception.GetType().Name); }
        }
    }
}
