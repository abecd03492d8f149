/*
 * Drives WebViewPreviewer with a real WebView2 control. The fatura template is rendered against
 * its sample invoice and the HTML is loaded into the previewer. The tests then check script
 * evaluation, page-layout reading, PDF export, printing and handing the page to the desktop
 * browser. The previewer and control are created lazily per test and disposed together with the
 * temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using App.Invoicing;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace DradeVio.Tests
{
    public sealed class PreviewTests : IDisposable
    {
        /// <summary>
        /// Passed to the previewer as its folder; Dispose removes it only if something created it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dradevio-preview-" + Guid.NewGuid().ToString("N"));
        private WebView2 webView;
        private WebViewPreviewer previewer;

        public PreviewTests()
        {
            TestLicense.Grant();
        }

        public void Dispose()
        {
            // The previewer is disposed before the control it wraps.
            previewer?.Dispose();
            webView?.Dispose();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private WebViewPreviewer CreatePreviewer()
        {
            // Mono's Control installs a WinForms context on this thread; no message loop runs in the tests.
            SynchronizationContext context = SynchronizationContext.Current;
            webView = new WebView2();
            // Restoring the saved context keeps the test's own awaits continuing as they did
            // before the control existed.
            SynchronizationContext.SetSynchronizationContext(context);
            return previewer = new WebViewPreviewer(webView, folder);
        }

        private static InvoiceTemplate Fatura() => TemplateCatalog.GetAll().Single(template => template.GetId() == "fatura");

        private async Task<WebViewPreviewer> PreviewSampleAsync()
        {
            InvoiceTemplate template = Fatura();
            // Transforms the unedited template with its sample data, so the tests see the same
            // page the editor shows first.
            byte[] html = XsltTransformer.Transform(TemplateDocument.FromTemplate(template).GetCurrentBytes(),
                TemplateCatalog.ReadResourceBytes(template.GetSampleFileName()));
            WebViewPreviewer preview = CreatePreviewer();
            await preview.InitializeAsync();
            await preview.LoadHtmlAsync(html, false);
            return preview;
        }

        [Fact]
        public async Task PreviewShowsSampleWithQrCodeWhileScriptsAreOff()
        {
            WebViewPreviewer preview = await PreviewSampleAsync();

            Assert.True(preview.IsReady);
            // Optional chaining turns a missing image into undefined, and undefined > 0 is false,
            // so "true" means the QR image exists and has decoded pixels.
            Assert.Equal("true", await preview.RunScriptAsync(
                "document.querySelector('#qrcode img[data-exslt-preview-qr]')?.naturalWidth > 0"));
        }

        [Fact]
        public async Task ReadPageLayoutTakesTheTemplatePageRule()
        {
            PageLayout layout = await (await PreviewSampleAsync()).ReadPageLayoutAsync();

            // The template's own page rule gives A4 portrait with 10 on every side, read in the
            // order top, right, bottom, left.
            Assert.Equal("A4", layout.PaperName);
            Assert.False(layout.IsLandscape);
            Assert.Equal(new[] { 10d, 10d, 10d, 10d },
                new[] { layout.MarginTop, layout.MarginRight, layout.MarginBottom, layout.MarginLeft });
        }

        [Fact]
        public async Task ExportPdfWritesA5LandscapeWithTheInvoiceNumber()
        {
            WebViewPreviewer preview = await PreviewSampleAsync();
            string pdf = Path.Combine(folder, "fatura.pdf");

            await preview.ExportPdfAsync(pdf, new PageLayout("A5", true, 10, 10, 10, 10));

            Match box = Regex.Match(Encoding.ASCII.GetString(File.ReadAllBytes(pdf)),
                @"/MediaBox\s*\[\s*0\s+0\s+([\d.]+)\s+([\d.]+)\s*\]");
            Assert.True(box.Success);
            // A5 is 148 × 210 mm, so landscape at 72 points per inch is about 595.3 wide and 419.5
            // high; the ranges allow for rounding. The numbers are parsed with the invariant
            // culture because the PDF writes a dot as its decimal separator.
            Assert.InRange(double.Parse(box.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 594, 597);
            Assert.InRange(double.Parse(box.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 419, 421);
            // The invoice number is the cbc ID element directly under the sample's root.
            string number = XDocument.Load(new MemoryStream(TemplateCatalog.ReadResourceBytes(Fatura().GetSampleFileName())))
                .Root.Element(XmlDocuments.CommonBasicNamespace + "ID").Value;
            // pdftotext with "-" as its output argument writes the extracted text to standard
            // output.
            using (Process text = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -")
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child process.
                Assert.Contains(number, text.StandardOutput.ReadToEnd());
                text.WaitForExit();
            }
        }

        [Fact]
        public async Task PrintToAnUnknownPrinterIsRefused()
        {
            WebViewPreviewer preview = await PreviewSampleAsync();

            IOException error = await Assert.ThrowsAsync<IOException>(() => preview.PrintAsync(
                new PageLayout("A4", false, 10, 10, 10, 10), "DradeVio-yok-" + Guid.NewGuid().ToString("N"), 1, ""));
            Assert.Equal("Seçili yazıcı kullanılamıyor.", error.Message);
        }

        [Fact]
        public async Task OpenInBrowserHandsThePageToTheDesktopBrowser()
        {
            // The desktop's text/html default is a command of this test's own that keeps the page it is given.
            Directory.CreateDirectory(Path.Combine(folder, "applications"));
            File.WriteAllText(Path.Combine(folder, "mimeapps.list"), "[Default Applications]\ntext/html=dradevio-test.desktop\n");
            File.WriteAllText(Path.Combine(folder, "applications", "dradevio-test.desktop"),
                "[Desktop Entry]\nType=Application\nName=Test\nExec=sh " + folder + "/record.sh %f\n");
            // The script copies the page it receives next to itself as opened.html, which the test
            // then reads.
            File.WriteAllText(Path.Combine(folder, "record.sh"), "cp \"$1\" \"$(dirname \"$0\")/opened.html\"\n");
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                InvoiceTemplate template = Fatura();
                byte[] xml = TemplateCatalog.ReadResourceBytes(template.GetSampleFileName());
                WebViewPreviewer preview = CreatePreviewer();
                // No InitializeAsync here: opening in the browser needs only the loaded HTML.
                await preview.LoadHtmlAsync(XsltTransformer.Transform(TemplateDocument.FromTemplate(template).GetCurrentBytes(), xml), true);
                preview.OpenInBrowser();

                string opened = Path.Combine(folder, "opened.html");
                // Polls up to 100 times at 100 ms, about ten seconds, for the launched script to
                // finish.
                for (int wait = 0; wait < 100 && !File.Exists(opened); wait++) await Task.Delay(100);
                string page = File.ReadAllText(opened);
                // The page handed over still carries a Content-Security-Policy meta element and
                // the sample invoice number.
                Assert.Contains("http-equiv=\"Content-Security-Policy\"", page);
                Assert.Contains(XDocument.Load(new MemoryStream(xml)).Root.Element(XmlDocuments.CommonBasicNamespace + "ID").Value, page);
            }
            finally
            {
                // The original variables are put back even when the test fails, since other tests
                // in the process read them.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
        }

        [Fact]
        public void OpenInBrowserNeedsAPreview()
        {
            // A previewer that has never loaded HTML refuses to open the browser.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => CreatePreviewer().OpenInBrowser());
            Assert.Equal("Önce belge önizlemesini oluşturun.", error.Message);
        }
    }
}
