using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Diagnostics;
using App.Invoicing;
using Xunit;

namespace DradeVio.Tests
{
    public class CodeEditorTests
    {
        private const string Version2Style = "<xsl:stylesheet version=\"2.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\""
            + " xmlns:n1=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\" exclude-result-prefixes=\"n1 cbc\">"
            + "<xsl:output method=\"html\"/><xsl:template match=\"/\"><p><xsl:value-of select=\"/n1:Invoice/cbc:ID\"/></p></xsl:template></xsl:stylesheet>";

        [Fact]
        public void CodeTabEditsAppliesReportsTheLineAndUndoes()
        {
            TestLicense.Grant();
            using (TemplateEditorForm form = ProgramTests.ShowEditor(ProgramTests.NewFolder()))
            {
                var tabs = ProgramTests.Find<TabControl>(form, "DocumentTabs");
                tabs.SelectedIndex = 1;
                Application.DoEvents();
                var editor = ProgramTests.Find<ScintillaNET.Scintilla>(form, "XsltCodeEditor");
                var apply = ProgramTests.Find<Button>(form, "ApplyXsltCode");
                TemplateDocument document = GetDocument(form);
                string original = document.GetXmlText();
                Assert.Equal(original, editor.Text);
                Assert.False(form.Text.EndsWith(" *"));
                Assert.False(apply.Enabled);

                int line = editor.Lines.Count / 2;
                int at = editor.Lines[line - 1].Position;
                editor.Text = original.Insert(at, "<p class=>\n");
                Assert.EndsWith(" *", form.Text);
                Assert.True(apply.Enabled);
                apply.PerformClick();
                Assert.Equal(original, document.GetXmlText());
                Assert.Equal("XSLT dosyasının XML yapısı", ProgramTests.Find<Label>(form, "XsltProblemTitle").Text);
                Assert.Contains("Satır " + line + ",", ProgramTests.Find<Label>(form, "XsltProblemLocation").Text);
                editor.GotoPosition(0);
                tabs.SelectedIndex = 2;
                Application.DoEvents();
                ProgramTests.Find<Button>(form, "GoToXsltProblem").PerformClick();
                Application.DoEvents();
                int caret = editor.Controls.OfType<TextBox>().Single().SelectionStart;
                Assert.InRange(caret, editor.Lines[line - 1].Position, editor.Lines[line - 1].EndPosition);

                string edited = original.Insert(at, "<!-- elle -->\n");
                editor.Text = edited;
                apply.PerformClick();
                Application.DoEvents();
                Assert.Equal(edited, document.GetXmlText());
                Assert.Contains("XSLT kodunda elle yapılan düzenlemeler", document.DescribeChanges());
                Assert.False(apply.Enabled);
                ProgramTests.Find<Button>(form, "UndoTemplate").PerformClick();
                Application.DoEvents();
                Assert.Equal(original, editor.Text);
                form.Hide();
            }
        }

        [Fact]
        public async Task Xslt2StylesheetRunsInTheWorkerAndReportsItsErrors()
        {
            TestLicense.Grant();
            byte[] xml = TemplateCatalog.ReadResourceBytes("efatura-ornek.xml");
            byte[] html = await XsltTransformer.TransformAsync(Encoding.UTF8.GetBytes(Version2Style), xml);
            Assert.Matches("<p>[^<]+</p>", Encoding.UTF8.GetString(html));

            byte[] broken = Encoding.UTF8.GetBytes(Version2Style.Replace("<p>", "\n<p><xsl:bogus/>"));
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => XsltTransformer.TransformAsync(broken, xml));
            Assert.Equal("XSLT satır 2: 'xsl:bogus' cannot be a child of the 'p' element.", error.Message);
        }

        [Fact]
        public async Task Xslt2ErrorCarriesItsLineIntoTheEditor()
        {
            TestLicense.Grant();
            byte[] broken = Encoding.UTF8.GetBytes(Version2Style.Replace("select=\"/n1:Invoice/cbc:ID\"", "select=\"upper-case(/n1:Invoice/cbc:ID)\"")
                .Replace("<p>", "\n\n<p>"));
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => XsltTransformer.TransformAsync(broken,
                TemplateCatalog.ReadResourceBytes("efatura-ornek.xml")));
            XsltError problem = XsltError.FromException(error, XsltStage.Transform);
            Assert.Equal(3, problem.Line);
            Assert.True(problem.IsEditor);
            Assert.Equal(XsltStage.Compilation, problem.Stage);
        }

        [Fact]
        public async Task SaveWritesOnlyAStylesheetThatTransformsAndNeverOverTheSource()
        {
            TestLicense.Grant();
            string folder = ProgramTests.NewFolder(), source = Path.Combine(folder, "kaynak.xslt"), target = Path.Combine(folder, "yeni.xslt");
            File.WriteAllText(source, Version2Style);
            TemplateDocument document = TemplateDocument.FromFile(source);
            byte[] xml = TemplateCatalog.ReadResourceBytes("efatura-ornek.xml");
            var saver = new TemplateSaver();
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => saver.SaveAsync(document, source, xml, null));
            Assert.Equal("Kaynak dosyanın üzerine kaydedilemez. Yeni bir ad seçin.", refused.Message);

            document.LoadFromText(Version2Style.Replace("<p>", "<p><xsl:bogus/>"));
            await Assert.ThrowsAsync<InvalidDataException>(() => saver.SaveAsync(document, target, xml, null));
            Assert.False(File.Exists(target));
            document.Undo();
            await saver.SaveAsync(document, target, xml, null);
            Assert.Equal(document.GetCurrentBytes(), File.ReadAllBytes(target));
            Assert.Equal(new[] { "kaynak.xslt", "yeni.xslt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public async Task BatchConversionChecksTheDocumentAndItsKind()
        {
            TestLicense.Grant();
            string folder = ProgramTests.NewFolder();
            byte[] style = Encoding.UTF8.GetBytes(Version2Style);
            string good = Path.Combine(folder, "fatura.xml"), broken = Path.Combine(folder, "bozuk.xml"), despatch = Path.Combine(folder, "irsaliye.xml");
            File.WriteAllBytes(good, TemplateCatalog.ReadResourceBytes("efatura-ornek.xml"));
            File.WriteAllText(broken, "<Invoice>\n<ID>\n</Invoice>");
            File.WriteAllBytes(despatch, TemplateCatalog.ReadResourceBytes("irsaliye-ornek.xml"));

            Assert.Null(await InvoiceConverter.ConvertAsync(style, good, "fatura", null, CancellationToken.None));
            XsltError error = await InvoiceConverter.ConvertAsync(style, broken, "fatura", null, CancellationToken.None);
            Assert.Equal(XsltStage.DocumentXml, error.Stage);
            Assert.Equal(3, error.Line);
            error = await InvoiceConverter.ConvertAsync(style, despatch, "fatura", null, CancellationToken.None);
            Assert.Equal("Bu belgenin türü seçilen şablonla eşleşmiyor.", error.Message);
        }

        private static TemplateDocument GetDocument(TemplateEditorForm form) =>
            (TemplateDocument)typeof(TemplateEditorForm).GetField("document", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
    }
}
