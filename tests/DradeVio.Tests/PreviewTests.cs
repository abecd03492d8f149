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
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dradevio-preview-" + Guid.NewGuid().ToString("N"));
        private WebView2 webView;
        private WebViewPreviewer previewer;

        public PreviewTests()
        {
            TestLicense.Grant();
        }

        public void Dispose()
        {
            previewer?.Dispose();
            webView?.Dispose();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private WebViewPreviewer CreatePreviewer()
        {
            // Mono's Control installs a WinForms context on this thread; no message loop runs in the tests.
            SynchronizationContext context = SynchronizationContext.Current;
            webView = new WebView2();
            SynchronizationContext.SetSynchronizationContext(context);
            return previewer = new WebViewPreviewer(webView, folder);
        }

        private static InvoiceTemplate Fatura() => TemplateCatalog.GetAll().Single(template => template.GetId() == "fatura");

        private async Task<WebViewPreviewer> PreviewSampleAsync()
        {
            InvoiceTemplate template = Fatura();
            byte[] html = XsltTransformer.Transform(TemplateDocument.FromTemplate(template).GetCurrentBytes(),
                TemplateCatalog.ReadResourceBytes(template.GetOutputFileName()));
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
            Assert.Equal("true", await preview.RunScriptAsync(
                "document.querySelector('#qrcode img[data-exslt-preview-qr]')?.naturalWidth > 0"));
        }

        [Fact]
        public async Task ReadPageLayoutTakesTheTemplatePageRule()
        {
            PageLayout layout = await (await PreviewSampleAsync()).ReadPageLayoutAsync();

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
            Assert.InRange(double.Parse(box.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 594, 597);
            Assert.InRange(double.Parse(box.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 419, 421);
            string number = XDocument.Load(new MemoryStream(TemplateCatalog.ReadResourceBytes(Fatura().GetOutputFileName())))
                .Root.Element(XmlDocuments.CommonBasicNamespace + "ID").Value;
            using (Process text = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -")
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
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
        public void OpenInBrowserNeedsAPreview()
        {
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => CreatePreviewer().OpenInBrowser());
            Assert.Equal("Önce belge önizlemesini oluşturun.", error.Message);
        }
    }
}
