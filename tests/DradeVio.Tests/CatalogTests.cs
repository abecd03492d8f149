using System;
using System.IO;
using System.Linq;
using System.Text;
using App.Invoicing;
using Xunit;

namespace DradeVio.Tests
{
    public class CatalogTests : IDisposable
    {
        public CatalogTests() { TestLicense.Grant(); }

        public void Dispose() { TestLicense.Grant(); }

        private static string Render(byte[] xslt, InvoiceTemplate template) =>
            Encoding.UTF8.GetString(XsltTransformer.Transform(xslt, TemplateCatalog.ReadResourceBytes(template.GetSampleFileName())));

        [Fact]
        public void GalleryFirstTemplateOpensWithItsSample()
        {
            InvoiceTemplate first = TemplateCatalog.GetAll()[0];
            string html = Render(TemplateDocument.FromTemplate(first).GetCurrentBytes(), first);
            Assert.Contains("NRX2024000000128", html);
            Assert.Contains("TR650001000012345678905001", html);
            Assert.Contains("TR780006200009876543210017", html);
        }

        [Theory]
        [InlineData("fatura")]
        [InlineData("arsiv")]
        public void InvoiceTemplatesShowEveryEditablePartAndTheQrLibrary(string id)
        {
            TemplateDocument document = TemplateDocument.FromTemplate(TemplateCatalog.GetAll().Single(template => template.GetId() == id));
            StylesheetInfo info = document.GetStyleSheetInfo();
            Assert.True(info.GetHasLogo());
            Assert.Equal(id == "arsiv", info.GetHasStamp());
            Assert.True(info.GetHasBankInfo());
            Assert.True(info.GetHasColorPalette());
            Assert.True(info.GetHasCustomFont());
            Assert.True(info.GetHasColumnSet());
            string library = document.GetCurrentDocument().Descendants("script").Select(script => script.Value.Trim())
                .Single(text => text.StartsWith("var QRCode;", StringComparison.Ordinal));
            Assert.All(new[] { "CorrectLevel", "makeCode", "makeImage", "getModuleCount", "isDark" }, name => Assert.Contains(name, library));
        }

        [Fact]
        public void GibEditableCopyBuildsAndCountsAsFromTheLibrary()
        {
            InvoiceTemplate gib = TemplateCatalog.GetAll().Single(template => template.IsGib());
            TemplateDocument copy = TemplateDocument.FromEditableCopy(gib);
            Assert.True(copy.IsFromLibrary());
            Assert.Same(gib, copy.GetTemplate());
            StylesheetInfo info = copy.GetStyleSheetInfo();
            Assert.True(info.GetHasLogo() && info.GetHasStamp() && info.GetHasBankInfo() && info.GetHasColorPalette());
            Assert.Contains("NRA2024000000457", Render(copy.GetCurrentBytes(), gib));
        }

        [Fact]
        public void AppearanceTabSetsColumnsAndColours()
        {
            InvoiceTemplate fatura = TemplateCatalog.GetAll().Single(template => template.GetId() == "fatura");
            TemplateDocument document = TemplateDocument.FromTemplate(fatura);
            document.ApplyEdit(xml =>
            {
                ColumnVisibility.SetColumnSelection(xml, "discount", false);
                ColumnVisibility.SetColumnSelection(xml, "gtip", true);
                ThemeStyler.ApplyPalette(xml, new[] { "#112233", null, null, null, "#AA0000" });
            });
            string html = Render(document.GetCurrentBytes(), fatura);
            Assert.DoesNotContain("İskonto</th>", html);
            Assert.Contains("GTİP</th>", html);
            Assert.Contains("color: #112233 !important;", html);
            Assert.Equal("• Renk paleti" + Environment.NewLine + "• Sütun görünürlüğü", document.DescribeChanges());
            var refused = Assert.Throws<InvalidDataException>(() => document.ApplyEdit(xml => ColumnVisibility.SetColumnSelection(xml, "code", false)));
            Assert.Equal("En az bir temel sütun görünür kalmalı.", refused.Message);
        }

        [Fact]
        public void MissingResourceIsNamed()
        {
            var error = Assert.Throws<FileNotFoundException>(() => TemplateCatalog.ReadResourceBytes("yok.xslt"));
            Assert.Equal("yok.xslt", error.FileName);
        }
    }
}
