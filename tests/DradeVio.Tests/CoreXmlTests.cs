using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using App.Invoicing;
using Xunit;

namespace DradeVio.Tests
{
    public class CoreXmlTests
    {
        private const string Stylesheet = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">\n"
            + "<xsl:output method=\"html\"/><xsl:template match=\"/\"><p>Gömülü şablon</p></xsl:template></xsl:stylesheet>";

        internal static string PngBase64()
        {
            using (var bitmap = new Bitmap(4, 3))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        private static string Attachment(string type, string fileName, string base64) =>
            "<cac:AdditionalDocumentReference><cbc:ID>" + fileName + "</cbc:ID><cbc:DocumentType>" + type + "</cbc:DocumentType><cac:Attachment>"
            + "<cbc:EmbeddedDocumentBinaryObject mimeCode=\"application/xml\" encodingCode=\"Base64\" filename=\"" + fileName + "\">" + base64
            + "</cbc:EmbeddedDocumentBinaryObject></cac:Attachment></cac:AdditionalDocumentReference>";

        private static string WriteInvoice(string folder, params string[] attachments)
        {
            string path = Path.Combine(folder, "fatura.xml");
            File.WriteAllText(path, "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" "
                + "xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" "
                + "xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\"><cbc:ID>ABC2026000000001</cbc:ID>"
                + string.Concat(attachments) + "</Invoice>");
            return path;
        }

        [Fact]
        public void ExtractXsltSavesTheDecodedStylesheetAndCountsBrokenAttachments()
        {
            TestLicense.Grant();
            string folder = ProgramTests.NewFolder();
            string path = WriteInvoice(folder, Attachment("XSLT", "bozuk.xslt", "%%%"),
                Attachment("XSLT", "sablon.xslt", Convert.ToBase64String(Encoding.UTF8.GetBytes(Stylesheet))));
            XsltResource[] resources = EmbeddedXslt.ReadResources(XmlDocuments.LoadXmlBytes(XmlDocuments.ReadFileBytes(path)), path, out int failed);
            Assert.Equal(1, failed);
            XsltResource resource = Assert.Single(resources);
            Assert.Equal("sablon.xslt", resource.Name());
            string target = Path.Combine(folder, "cikti.xslt");
            TemplateSaver.Save(resource, path, target, null);
            Assert.Equal(Stylesheet, File.ReadAllText(target));
        }

        [Fact]
        public void ExtractLogoFindsTheLogoAttachmentAndKeepsItsFormat()
        {
            TestLicense.Grant();
            string folder = ProgramTests.NewFolder();
            string png = PngBase64();
            string path = WriteInvoice(folder, Attachment("LOGO", "logo.png", png));
            EmbeddedImage logo = Assert.Single(ImageExtractor.ExtractImages(path));
            Assert.Equal(".png", logo.Extension());
            Assert.Throws<InvalidDataException>(() => logo.SaveTo(path, Path.Combine(folder, "logo.jpg"), null));
            string target = Path.Combine(folder, "logo.png");
            logo.SaveTo(path, target, null);
            Assert.Equal(Convert.FromBase64String(png), File.ReadAllBytes(target));
        }

        [Fact]
        public void EditFromXmlOpensTheEmbeddedStylesheetUnderItsName()
        {
            TestLicense.Grant();
            string folder = ProgramTests.NewFolder();
            string path = WriteInvoice(folder, Attachment("XSLT", "gomulu.xslt", Convert.ToBase64String(Encoding.UTF8.GetBytes(Stylesheet))));
            using (var form = new TemplateEditorForm(folder))
            {
                form.OpenDocument(path);
                Assert.Equal("NORREMEX XSLT Editor — gomulu.xslt", form.Text);
            }
        }

        [Fact]
        public void EditsKeepByteOrderMarkAndDeclaredEncoding()
        {
            string folder = ProgramTests.NewFolder();
            string marked = Path.Combine(folder, "bom.xslt");
            File.WriteAllBytes(marked, new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(Stylesheet)).ToArray());
            TemplateDocument utf8 = TemplateDocument.FromFile(marked);
            utf8.ApplyEdit(xml => xml.Root.SetAttributeValue("id", "ş"));
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, utf8.GetCurrentBytes().Take(3));
            Assert.Contains("id=\"ş\"", utf8.GetXmlText());
            Assert.Equal('<', utf8.GetXmlText()[0]);

            Encoding turkish = Encoding.GetEncoding(1254);
            string legacy = Path.Combine(folder, "legacy.xslt");
            File.WriteAllBytes(legacy, turkish.GetBytes(Stylesheet.Replace("UTF-8", "windows-1254")));
            TemplateDocument document = TemplateDocument.FromFile(legacy);
            document.ApplyEdit(xml => xml.Root.SetAttributeValue("id", "ğ"));
            string text = turkish.GetString(document.GetCurrentBytes());
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"windows-1254\"?>", text);
            Assert.Contains("id=\"ğ\"", text);
            Assert.Contains("Gömülü şablon", text);

            byte[] before = document.GetCurrentBytes();
            document.LoadFromText(document.GetXmlText() + " ");
            Assert.Equal(before.Concat(turkish.GetBytes(" ")), document.GetCurrentBytes());
        }

        [Fact]
        public void LocalLinksResolveOnlyInsideTheSourceFolder()
        {
            string folder = ProgramTests.NewFolder();
            File.WriteAllText(Path.Combine(folder, "part.xsl"), "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
                + "<xsl:template name=\"part\"><b>Parça</b></xsl:template></xsl:stylesheet>");
            Func<string, byte[]> including = href => Encoding.UTF8.GetBytes("<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
                + "<xsl:include href=\"" + href + "\"/><xsl:template match=\"/\"><p><xsl:call-template name=\"part\"/></p></xsl:template></xsl:stylesheet>");
            byte[] xml = Encoding.UTF8.GetBytes("<r/>");

            Assert.Contains("Parça", Encoding.UTF8.GetString(XsltTransformer.Transform(including("part.xsl"), xml, folder)));
            var closed = Assert.Throws<InvalidDataException>(() => XsltTransformer.Transform(including("part.xsl"), xml));
            Assert.Contains("include/import erişimi kapalı", closed.Message);
            string inner = Path.Combine(folder, "ic");
            Directory.CreateDirectory(inner);
            Assert.ThrowsAny<Exception>(() => XsltTransformer.Transform(including("../part.xsl"), xml, inner));
        }
    }
}
