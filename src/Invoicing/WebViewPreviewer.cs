/*
 * Hosts a locked-down WebView2 preview of an HTML invoice held as bytes, and prints it, exports it
 * to PDF or hands a copy to the system browser. InitializeAsync must run first: it builds a
 * private-mode environment, turns off browser features and routes every request through
 * OnWebResourceRequested, which serves the stored bytes only at one fixed address and refuses
 * everything else. LoadHtmlAsync stores the bytes, the script flag and the hash list that the
 * request handler and the content security policy read, then navigates; when scripts are off, it
 * draws the QR code with injected script. ReadPageLayoutAsync merges the page's @page rules, and
 * ExportPdfAsync and PrintAsync force a chosen paper size and margins onto the page for the
 * duration of the output, then restore the original rules.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace App.Invoicing
{
    internal sealed class WebViewPreviewer : IDisposable
    {
        /// <summary>
        /// The .invalid domain never resolves, so only the request handler can answer this address,
        /// and NavigationStarting cancels any other main-frame target.
        /// </summary>
        private const string DocumentUri = "https://invoice-preview.invalid/document";
        private readonly WebView2 webView;
        private readonly string runtimeFolder;
        /// <summary>
        /// Built once on first use because it parses an embedded template resource, and shared by
        /// all instances.
        /// </summary>
        private static readonly Lazy<string> qrScript = new Lazy<string>(BuildQrScript);
        private CoreWebView2Environment environment;
        /// <summary>
        /// Bytes served for the document address and written out by OpenInBrowser; null until
        /// LoadHtmlAsync runs.
        /// </summary>
        private byte[] html;
        private bool scriptsEnabled;
        /// <summary>
        /// Base64 SHA-256 values that the policy accepts for inline scripts. Null with scripts
        /// enabled allows any inline script, and an empty array allows none.
        /// </summary>
        private string[] scriptHashes;
        /// <summary>
        /// Created on the first OpenInBrowser call and disposed along with this object.
        /// </summary>
        private TempWorkspace workspace;
        private const string PageRulesScript = @"
            function collectPageRules(defaults) {
                const pages = [];
                function permitsPrint(media) {
                    return !media || media.split(',').some(item =>
                        !/^\s*(?:only\s+)?screen\b|^\s*not\s+print\b/i.test(item));
                }
                function visit(rules) {
                    for (const rule of rules) {
                        if (rule.type === CSSRule.PAGE_RULE) {
                            if (!defaults || !rule.selectorText) pages.push(rule);
                        } else if (rule.cssRules &&
                            (!defaults || rule.type !== CSSRule.MEDIA_RULE || permitsPrint(rule.media.mediaText)) &&
                            (!defaults || rule.type !== CSSRule.SUPPORTS_RULE || CSS.supports(rule.conditionText))) {
                            visit(rule.cssRules);
                        }
                    }
                }
                for (const sheet of document.styleSheets) {
                    if (sheet.disabled || (defaults && !permitsPrint(sheet.media.mediaText))) continue;
                    try { visit(sheet.cssRules); }
                    catch (error) { if (error.name !== 'SecurityError') throw error; }
                }
                return pages;
            }
        ";
        internal WebViewPreviewer(WebView2 webView, string runtimeFolder = null)
        {
            this.webView = webView;
            this.runtimeFolder = runtimeFolder ?? AppPaths.EditorDataFolder;
        }
        internal bool IsReady
        {
            // Both the environment and the control's core must exist. Until InitializeAsync
            // finishes, LoadHtmlAsync only records content and SetZoomFactor does nothing.
            get { return environment != null && webView.CoreWebView2 != null; }
        }
        internal string BrowserVersion
        {
            get { return environment?.BrowserVersionString; }
        }
        internal void SetZoomFactor(double zoomFactor)
        {
            if (IsReady)
            {
                webView.ZoomFactor = zoomFactor;
            }
        }
        async internal Task InitializeAsync()
        {
            if (!IsReady)
            {
                // The loader DLL is extracted into the runtime folder and registered before the
                // environment is created, because creation needs the loader.
                CoreWebView2Environment.SetLoaderDllFolderPath(
                    RuntimeExtractor.ExtractComponents(runtimeFolder, new[] { "WebView2Loader.dll" }));
                string userDataFolder = Path.Combine(runtimeFolder, "WebView2");
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
                    "--disable-background-networking --disable-sync");
                // A null browser folder selects the installed runtime, and the user data lives
                // under the runtime folder.
                environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                CoreWebView2ControllerOptions controllerOptions = environment.CreateCoreWebView2ControllerOptions();
                controllerOptions.IsInPrivateModeEnabled = true;
                await webView.EnsureCoreWebView2Async(environment, controllerOptions);

                CoreWebView2 core = webView.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsBuiltInErrorPageEnabled = false;
                // Only the fixed document address may load in the main frame. Subframes, popups,
                // downloads and permission prompts are all refused.
                core.NavigationStarting += (sender, e) => e.Cancel = e.Uri != DocumentUri;
                core.FrameNavigationStarting += (sender, e) => e.Cancel = true;
                core.NewWindowRequested += (sender, e) => e.Handled = true;
                core.DownloadStarting += (sender, e) => e.Cancel = true;
                core.PermissionRequested += (sender, e) => e.State = CoreWebView2PermissionState.Deny;
                // The "*" filter with all contexts and source kinds sends every request, including
                // images, styles and fetches, to the handler, so none reaches the network.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
                    CoreWebView2WebResourceRequestSourceKinds.All);
                core.WebResourceRequested += OnWebResourceRequested;
            }
        }
        async internal Task LoadHtmlAsync(byte[] content, bool allowScripts, string[] allowedHashes = null)
        {
            // Stored before the IsReady check so the request handler and OpenInBrowser see the
            // newest content even when no navigation happens here.
            html = content;
            scriptsEnabled = allowScripts;
            scriptHashes = allowedHashes;
            if (IsReady)
            {
                CoreWebView2 core = webView.CoreWebView2;
                // Set before Navigate so the new document loads with the chosen script setting.
                core.Settings.IsScriptEnabled = scriptsEnabled;
                // Asynchronous continuations keep the code after the await from running inline
                // inside the NavigationCompleted event.
                TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<CoreWebView2NavigationCompletedEventArgs> completed
                    = (sender, e) => completion.TrySetResult(e.IsSuccess);
                core.NavigationCompleted += completed;
                try
                {
                    core.Navigate(DocumentUri);
                    // Waits at most 10 seconds. If the delay wins, a TimeoutException is thrown,
                    // and the finally block still detaches the handler.
                    if (await Task.WhenAny(completion.Task, Task.Delay(10000)) != completion.Task)
                    {
                        throw new TimeoutException("WebView2 önizlemesi zaman aşımına uğradı.");
                    }
                    if (!await completion.Task)
                    {
                        throw new InvalidOperationException("WebView2 belge sayfasını açamadı.");
                    }
                    // With template scripts disabled, the QR code is drawn by script injected from
                    // the host instead.
                    if (!scriptsEnabled) await RenderQrCodeAsync(core);
                }
                finally
                {
                    // Detached so that a later navigation cannot complete this call's finished
                    // task source.
                    core.NavigationCompleted -= completed;
                }
            }
        }
        internal void OpenInBrowser()
        {
            global::LicenseManager.EnsureLicensed();
            if (html == null)
                throw new InvalidOperationException("Önce belge önizlemesini oluşturun.");
            // Only previews with unrestricted scripts may leave the app, because the file copy's
            // policy allows all inline scripts and could not keep a hash list.
            if (!scriptsEnabled || scriptHashes != null)
                throw new InvalidOperationException("Bu önizleme yalnızca uygulama içinde açılabilir.");
            workspace = workspace ?? new TempWorkspace();
            string path = Path.Combine(workspace.GetPath(), Guid.NewGuid().ToString("N") + ".html");
            // A file opened locally gets no response headers, so the policy travels as a meta tag
            // placed at the start of the head.
            string meta = "<meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\""
                + BuildContentSecurityPolicy(true, null) + "\">";
            string content = XsltTransformer.OutputEncoding.GetString(html);
            // Matches only a literal "<head>", ignoring case. A head tag that carries attributes
            // is not found, and the method throws.
            int head = content.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            if (head < 0)
                throw new InvalidDataException(
                    "Güvenli tarayıcı önizlemesi için HTML başlığı bulunamadı.");
            File.WriteAllText(path, content.Insert(head + "<head>".Length, meta), XsltTransformer.OutputEncoding);
            // On Windows the shell opens the file with the default handler; elsewhere xdg-open
            // receives the quoted path.
            var startInfo = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(path) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false };
            // The process handle is released at once, and the browser is not waited for.
            using (Process.Start(startInfo)) { }
        }
        /// <summary>
        /// Has no IsReady check, so it is valid only after InitializeAsync. The result is the JSON
        /// encoding of the script's value.
        /// </summary>
        internal Task<string> RunScriptAsync(string script)
        {
            return webView.CoreWebView2.ExecuteScriptAsync(script);
        }
        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The address and the Document context must both match, so a subresource request that
            // names the document URI still gets 403.
            if (e.Request.Uri == DocumentUri
                && e.ResourceContext == CoreWebView2WebResourceContext.Document)
            {
                string headers = "Content-Type: text/html; charset=utf-8\r\n" +
                    "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n" +
                    "Referrer-Policy: no-referrer\r\n" +
                    "Content-Security-Policy: " + BuildContentSecurityPolicy(scriptsEnabled, scriptHashes);
                // Each request gets a new read-only stream over the stored bytes, so repeated
                // loads start from the beginning.
                e.Response = environment.CreateWebResourceResponse(
                    new MemoryStream(html, false), 200, "OK", headers);
            }
            else
            {
                e.Response = environment.CreateWebResourceResponse(Stream.Null, 403, "Forbidden", "");
            }
        }
        private static async Task RenderQrCodeAsync(CoreWebView2 core)
        {
            // ExecuteScriptAsync returns JSON, so a boolean true arrives as "true". Any other
            // result means the page had no valid slot or value, and there is no image to wait for.
            if (await core.ExecuteScriptAsync(qrScript.Value) != "true")
                return;
            // Polls up to 20 times at 25 ms intervals, about half a second, until the data-URL
            // image has decoded, so a print started right after loading includes it. When time
            // runs out, it gives up silently.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (await core.ExecuteScriptAsync(
                    "document.querySelector('#qrcode img[data-exslt-preview-qr]')?.naturalWidth > 0")
                    == "true")
                    break;
                await Task.Delay(25);
            }
        }
        private static string BuildContentSecurityPolicy(bool allowScripts, string[] hashes)
        {
            // Examples: scripts enabled with a null list give 'unsafe-inline'; a list {"abc="}
            // gives 'sha256-abc='; an empty list, or scripts off, gives 'none'.
            string scriptSource = allowScripts ? (hashes == null ? "'unsafe-inline'"
                : hashes.Length == 0 ? "'none'"
                : string.Join(" ", hashes.Select(hash => "'sha256-" + hash + "'"))) : "'none'";
            // Images may come only from data: URLs, which covers the generated QR image. Inline
            // styles are allowed, and every network, frame, form and object source is blocked.
            return "default-src 'none'; img-src data:; style-src 'unsafe-inline'; "
                + "script-src " + scriptSource + "; base-uri 'none'; form-action 'none'; "
                + "frame-src 'none'; object-src 'none'; connect-src 'none'";
        }
        public void Dispose()
        {
            // Detaches only when a core exists; otherwise the handler was never attached.
            if (IsReady) webView.CoreWebView2.WebResourceRequested -= OnWebResourceRequested;
            workspace?.Dispose();
        }
        private static string BuildQrScript()
        {
            // Takes the QR library from the embedded fatura.xslt: Single requires exactly one
            // script element whose trimmed text starts with "var QRCode;" and throws on none or
            // several.
            string qrLibrary = XmlDocuments.LoadXmlBytes(TemplateCatalog.ReadResourceBytes("fatura.xslt")).Descendants("script")
                .Select(element => element.Value.Trim()).Single(text => text.StartsWith("var QRCode;", StringComparison.Ordinal));
            // The injected script does nothing unless a div with id qrcode exists, the qrvalue
            // element lies outside it, and the slot holds no image, canvas, svg or table, so a
            // second run leaves the slot alone. The value must also be non-empty, at most 1800
            // UTF-8 bytes, and JSON with non-empty string fields no, ettn and senaryo. The canvas
            // side is (modules + 8) × 5 px: 33 modules give 205 px, shown at 160 px.
            return "(() => {" +
                "const slot = document.getElementById('qrcode');" +
                "const value = document.getElementById('qrvalue');" +
                "if (!slot || slot.tagName !== 'DIV' || !value || slot.contains(value) ||" +
                " slot.querySelector('img,canvas,svg,table')) return false;" +
                "const text = value.textContent.trim();" +
                "if (text.length === 0 || new TextEncoder().encode(text).length > 1800) return false;" +
                "let invoice; try { invoice = JSON.parse(text); }" +
                " catch (error) { return false; }" +
                "if (!invoice || !['no', 'ettn', 'senaryo'].every(key =>" +
                " Object.prototype.hasOwnProperty.call(invoice, key) &&" +
                " typeof invoice[key] === 'string' && invoice[key].trim().length > 0)) return false;" +
                "\n" + qrLibrary + "\n" +
                // Encode off-screen. The original library toggles its own canvas and image asynchronously.
                " const encoder = new QRCode(document.createElement('div'),{width:160,height:160," +
                "correctLevel:QRCode.CorrectLevel.M});" +
                " encoder.makeImage = () => undefined; encoder.makeCode(text);" +
                " const matrix = encoder._oQRCode, size = matrix.getModuleCount();" +
                " const cell = 5, quiet = 4, canvas = document.createElement('canvas');" +
                " canvas.width = canvas.height = (size + quiet * 2) * cell;" +
                " const context = canvas.getContext('2d'); context.fillStyle = '#fff';" +
                " context.fillRect(0, 0, canvas.width, canvas.height); context.fillStyle = '#000';" +
                " for (let row = 0; row < size; row++) for (let column = 0; column < size; column++)" +
                "  if (matrix.isDark(row, column)) context.fillRect((column + quiet) * cell," +
                "   (row + quiet) * cell, cell, cell);" +
                // Print and PDF use the same bitmap as preview, including when template scripts are disabled.
                " const image = document.createElement('img'); image.src = canvas.toDataURL('image/png');" +
                " image.alt = 'Fatura karekodu'; image.setAttribute('data-exslt-preview-qr', 'true');" +
                " image.style.display = 'block'; image.style.width = '160px';" +
                " image.style.maxWidth = '100%'; image.style.height = 'auto';" +
                " slot.style.width = '178px'; slot.style.boxSizing = 'border-box';" +
                " slot.replaceChildren(image); return true; })()";
        }
        async internal Task<PageLayout> ReadPageLayoutAsync(string paper = null, string margins = null)
        {
            global::LicenseManager.EnsureLicensed();
            // Merges the matching @page rules into a scratch declaration in stylesheet order. A
            // later value replaces an earlier one unless only the earlier one was !important. The
            // script returns five strings in the order of names, with an empty string where no
            // rule set a value, and the JSON is deserialized here.
            string[] values = new JavaScriptSerializer().Deserialize<string[]>(await RunScriptAsync(
                "(() => {" + PageRulesScript + @"
                const sheet = new CSSStyleSheet();
                sheet.insertRule('@page {}');
                const merged = sheet.cssRules[0].style;
                const names = ['size', 'margin-top', 'margin-right', 'margin-bottom', 'margin-left'];
                for (const page of collectPageRules(true)) {
                    for (const name of names) {
                        const value = page.style.getPropertyValue(name);
                        const priority = page.style.getPropertyPriority(name);
                        if (value && (priority || !merged.getPropertyPriority(name)))
                            merged.setProperty(name, value, priority);
                    }
                }
                return names.map(name => merged.getPropertyValue(name));
            })()"));
            return PageLayout.Parse(paper, values, margins);
        }
        async internal Task ExportPdfAsync(string pdfPath, PageLayout layout = null)
        {
            global::LicenseManager.EnsureLicensed();
            // Without a layout, the page's own @page rules decide the paper size and margins.
            layout = layout ?? await ReadPageLayoutAsync();
            await ApplyPrintLayoutAsync(layout, async settings =>
            {
                // PrintToPdfAsync reports failure as false, which becomes an IOException.
                if (!await webView.CoreWebView2.PrintToPdfAsync(pdfPath, settings))
                    throw new IOException("WebView2 PDF çıktısını oluşturamadı.");
            });
        }
        internal Task PrintAsync(PageLayout layout, string printerName, int copies, string pageRanges)
        {
            global::LicenseManager.EnsureLicensed();
            return ApplyPrintLayoutAsync(layout, async settings =>
            {
                settings.PrinterName = printerName;
                settings.Copies = copies;
                settings.PageRanges = pageRanges;
                CoreWebView2PrintStatus status = await webView.CoreWebView2.PrintAsync(settings);
                // An unavailable printer gets its own message; every other non-success status
                // shares a general one.
                if (status == CoreWebView2PrintStatus.PrinterUnavailable)
                    throw new IOException("Seçili yazıcı kullanılamıyor.");
                if (status != CoreWebView2PrintStatus.Succeeded)
                    throw new IOException("Belge yazıcıya gönderilemedi. Yazıcıyı ve sayfa ayarlarını kontrol edin.");
            });
        }
        async private Task ApplyPrintLayoutAsync(PageLayout layout, Func<CoreWebView2PrintSettings, Task> output)
        {
            CoreWebView2PrintSettings settings = environment.CreatePrintSettings();
            // A custom media size takes the portrait dimensions, and the orientation is set
            // separately. The page receives the same paper and margins, so the print settings and
            // the CSS agree.
            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
            settings.PageWidth = PageLayout.MillimetersToInches(layout.PortraitWidth);
            settings.PageHeight = PageLayout.MillimetersToInches(layout.PortraitHeight);
            settings.Orientation = layout.IsLandscape
                ? CoreWebView2PrintOrientation.Landscape
                : CoreWebView2PrintOrientation.Portrait;
            settings.MarginTop = PageLayout.MillimetersToInches(layout.MarginTop);
            settings.MarginRight = PageLayout.MillimetersToInches(layout.MarginRight);
            settings.MarginBottom = PageLayout.MillimetersToInches(layout.MarginBottom);
            settings.MarginLeft = PageLayout.MillimetersToInches(layout.MarginLeft);
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            // A fresh property name on window holds the original rule text and the added style, so
            // separate runs do not share state.
            string key = "'exsltPrint" + Guid.NewGuid().ToString("N") + "'";
            string paper = layout.PaperName + (layout.IsLandscape ? " landscape" : " portrait");
            string margin = layout.FormatMargins;
            bool failed = false;
            try
            {
                // Adds an !important @page style and also rewrites every existing @page rule,
                // including those with selectors, so all of them carry the forced size and margin.
                // The script returns true only when the added style produced a sheet.
                if (await RunScriptAsync("(() => {" + PageRulesScript + @"
                    const paper = '" + paper + @"';
                    const margin = '" + margin + @"';
                    const rules = collectPageRules(false);
                    const style = document.createElement('style');
                    const previous = rules.map(rule => [rule.style, rule.style.cssText]);
                    window[" + key + @"] = { previous, style };
                    style.textContent = '@page { size: ' + paper + ' !important; margin: ' + margin + ' !important; }';
                    (document.head || document.documentElement).appendChild(style);
                    for (const rule of rules) {
                        rule.style.setProperty('size', paper, 'important');
                        rule.style.setProperty('margin', margin, 'important');
                    }
                    return !!style.sheet;
                })()") != "true")
                    throw new InvalidOperationException("Baskı düzeni önizlemeye uygulanamadı.");

                // Output runs while the override is active.
                await output(settings);
            }
            catch
            {
                // Records that an exception is already propagating, so the cleanup can decide
                // whether to rethrow.
                failed = true;
                throw;
            }
            finally
            {
                try
                {
                    // Restores each rule's original cssText, removes the added style and deletes
                    // the window entry. Runs even when output failed.
                    if (await RunScriptAsync("(() => { const entry = window[" + key + @"];
                        if (entry) {
                            for (const [declaration, text] of entry.previous) declaration.cssText = text;
                            entry.style.remove();
                            delete window[" + key + @"];
                        }
                        return true;
                    })()") != "true")
                        throw new InvalidOperationException("Önizlemenin baskı ayarları geri yüklenemedi.");
                }
                catch (Exception error)
                {
                    EditorLog.WriteLog("", error);
                    // A restore failure is always logged, but it is rethrown only when the main
                    // work succeeded, so it never hides the first exception.
                    if (!failed) throw;
                }
            }
        }
    }
}
