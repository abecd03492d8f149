/*
 * Exercises logo, bank-image, profile and archive-stamp editing end to end. Each test builds a
 * TemplateDocument from a catalog template or from a small generated XSLT, and changes it only
 * through ApplyEdit callbacks on the XML. It then checks both the edited XML and the HTML produced
 * by transforming the template's sample invoice. Images come from 40×16 PNG files drawn into a
 * per-instance temporary folder, and ImageLoader.ReadImageFile turns each into the string that
 * later appears as an img src. The constructor grants the licence because loading and transforming
 * templates are licence-gated.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using App.Invoicing;
using Xunit;

namespace DradeVio.Tests
{
    public sealed class ImageTests : IDisposable
    {
        private const string Iban = "TR330006100519786457841326";

        /// <summary>
        /// A fresh GUID-named folder per instance; xUnit builds a new instance for each test, so
        /// tests never share files, and Dispose removes it recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dradevio-images-" + Guid.NewGuid().ToString("N"));

        public ImageTests()
        {
            // Granted before any template is opened or rendered, since those calls refuse to run
            // without a licence.
            TestLicense.Grant();
            Directory.CreateDirectory(folder);
        }

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void LogoTabAppliesHidesAndRestoresTheLogo()
        {
            InvoiceTemplate template = Template("fatura");
            TemplateDocument document = TemplateDocument.FromTemplate(template);
            // Captured before any edit, so the restore step at the end can be compared with the
            // exact untouched tag.
            string originalLogo = LogoTag(Render(document, template));
            string image = ImageLoader.ReadImageFile(WritePng("logo.png", Color.SteelBlue), "Logo");
            // The preview keeps the pixel size of the file drawn by WritePng, 40 by 16.
            using (Image preview = ImageLoader.LoadPreview(image, "Logo")) Assert.Equal(new Size(40, 16), preview.Size);

            document.ApplyEdit(xml => ImageLoader.Find(xml).Apply(new LogoSettings { ImageData = image, Width = 200, Height = 80, KeepAspectRatio = true, Alignment = "center" }));
            string logo = LogoTag(Render(document, template));
            Assert.Contains("src=\"" + image + "\"", logo);
            // Each setting maps to an inline declaration: the 200×80 size to width and height,
            // KeepAspectRatio to object-fit:contain, and the "center" alignment to automatic left
            // and right margins on a block element.
            foreach (string declaration in new[] { "display:block", "width:200px", "height:80px", "object-fit:contain", "margin-left:auto", "margin-right:auto" }) Assert.Contains(declaration, logo);
            LogoSettings settings = ImageLoader.Find(document.GetCurrentDocument()).ReadSettings();
            Assert.Equal((image, 200, 80, true, "center", false), (settings.ImageData, settings.Width, settings.Height, settings.KeepAspectRatio, settings.Alignment, settings.Hidden));
            Assert.Contains("Logo ve yerleşim", document.DescribeChanges());

            // ImageData is left unset here, yet the tag below still carries the earlier image, so
            // hiding keeps the stored source instead of clearing it.
            document.ApplyEdit(xml => ImageLoader.Find(xml).Apply(new LogoSettings { Width = 200, Height = 80, KeepAspectRatio = true, Alignment = "center", Hidden = true }));
            logo = LogoTag(Render(document, template));
            Assert.Contains("data-exslt-logo-hidden=\"true\"", logo);
            Assert.Contains("display:none", logo);
            Assert.Contains(image, logo);

            // Restoring reads the logo from the document's original bytes. Afterwards the tag
            // matches the first render, and the logo change no longer appears in DescribeChanges.
            XDocument source = XmlDocuments.LoadXmlBytes(document.GetOriginalBytes());
            document.ApplyEdit(xml => ImageLoader.Find(xml).RestoreFrom(source));
            Assert.Equal(originalLogo, LogoTag(Render(document, template)));
            Assert.DoesNotContain("Logo ve yerleşim", document.DescribeChanges());

            // A text file with a .png name is refused, so the check looks at the content rather
            // than the extension; the "Logo" label passed in becomes the start of the message.
            string text = Path.Combine(folder, "not-an-image.png");
            File.WriteAllText(text, "Bu bir görsel değil.");
            Assert.Equal("Logo geçerli bir PNG veya JPEG olmalı.", Assert.Throws<InvalidDataException>(() => ImageLoader.ReadImageFile(text, "Logo")).Message);
        }

        [Fact]
        public void TemplateImageCanBeMarkedAsTheLogo()
        {
            string first = ImageLoader.ReadImageFile(WritePng("first.png", Color.Red), "Logo");
            string second = ImageLoader.ReadImageFile(WritePng("second.png", Color.Green), "Logo");
            // Five img elements: the two embedded images in plain positions, a second copy of the
            // first image with a different alt, one inside the qrcode div, and one pointing at a
            // plain file name.
            TemplateDocument document = TemplateDocument.FromFile(WriteTemplate(
                "<img src='" + first + "' alt='Üst görsel'/><div><img src='" + second + "' alt='Firma' width='120' height='40'/></div>" +
                "<img src='" + first + "' alt='GİB Logo'/><div id='qrcode'><img src='" + second + "'/></div><img src='logo.png'/>"));
            Assert.False(document.GetStyleSheetInfo().GetHasLogo());
            // Only two candidates come back, in document order, so three images are not offered:
            // the qrcode image, the file-name image and one of the two copies of the first image.
            // The generated template has no logo yet.
            Assert.Equal(new[] { first, second }, ImageLoader.FindCandidates(document.GetCurrentDocument()).Select(image => image.GetSource()));

            document.ApplyEdit(xml => ImageLoader.FindCandidates(xml)[1].MarkAsLogo());
            ImageLoader logo = ImageLoader.Find(document.GetCurrentDocument());
            Assert.Equal("Firma", (string)logo.GetElement().Attribute("alt"));
            // Marking an img as the logo carries over its own src and its width and height
            // attributes as the logo settings.
            Assert.Equal((second, 120, 40), (logo.ReadSettings().ImageData, logo.ReadSettings().Width, logo.ReadSettings().Height));
            Assert.True(document.GetStyleSheetInfo().GetHasLogo());
        }

        [Fact]
        public void BankImageIsReplacedByTheBankTable()
        {
            string image = ImageLoader.ReadImageFile(WritePng("bank.png", Color.Gray), "Logo");
            // The first image is already marked as the logo, and the last one follows the
            // line-items table; neither is offered as a bank image, which leaves only the one with
            // alt "Banka".
            TemplateDocument document = TemplateDocument.FromFile(WriteTemplate(
                "<img src='" + image + "' alt='Logo' data-exslt-logo='true'/><img src='" + image + "' alt='Banka'/>" +
                "<table class='lineitems'><tr><td>Satır</td></tr></table><img src='" + image + "' alt='Alt bilgi'/>"));
            Assert.Equal(new[] { "Banka" }, BankStyling.FindBankImageCandidates(document.GetCurrentDocument()).Select(section => (string)section.GetElement().Attribute("alt")));

            // Index 0 selects the single candidate found above. The bank section takes the image's
            // place, so no img with that alt remains and the rendered page carries the
            // bank-details block.
            document.ApplyEdit(xml => BankStyling.InsertInto(xml, 0));
            Assert.NotNull(BankSection.FindBankSection(document.GetCurrentDocument()));
            Assert.DoesNotContain(document.GetCurrentDocument().Descendants("img"), img => (string)img.Attribute("alt") == "Banka");
            Assert.Contains("data-role=\"bank-details\"", Render(document, Template("fatura")));
        }

        [Fact]
        public void ProfileCarriesLogoBankColoursAndFont()
        {
            string image = ImageLoader.ReadImageFile(WritePng("profile.png", Color.Navy), "Logo");
            string[] colors = { "#112233", "#445566", "#778899", "#AABBCC", "#DDEEFF" };
            TemplateDocument source = TemplateDocument.FromTemplate(Template("fatura"));
            source.ApplyEdit(xml =>
            {
                // Logo, bank account, palette and font are all edited in one ApplyEdit, so the
                // profile read afterwards captures them together.
                ImageLoader.Find(xml).Apply(new LogoSettings { ImageData = image, Width = 180, Height = 60, KeepAspectRatio = false, Alignment = "right" });
                BankSection bank = BankSection.FindBankSection(xml);
                // The XPath is copied from the existing bank configuration, so only the account
                // list is switched to a manual entry.
                bank.ApplyBankSection(new AccountGroup { IsManual = true, XPath = bank.ReadConfig().XPath, Accounts = { new BankAccount { BankName = "Örnek Bankası", Branch = "Merkez", Iban = Iban, Currency = "TRY" } } });
                ThemeStyler.ApplyPalette(xml, colors);
                FontFamilyStyle.SetFontFamily(xml, "DejaVu Sans");
            });
            var store = new ProfileStore(folder);
            // The profile goes through the store on disk and is loaded back by name before it is
            // applied to a different catalog template.
            store.SaveProfile(ProfileStore.ReadProfile("Kurumsal", source));
            EditorProfile profile = store.LoadProfile("Kurumsal");

            TemplateDocument target = TemplateDocument.FromTemplate(Template("arsiv"));
            Assert.Equal("Profil uygulandı.", ProfileStore.ApplyProfile(profile, target));
            XDocument applied = target.GetCurrentDocument();
            LogoSettings logo = ImageLoader.Find(applied).ReadSettings();
            Assert.Equal((image, 180, 60, false, "right"), (logo.ImageData, logo.Width, logo.Height, logo.KeepAspectRatio, logo.Alignment));
            Assert.Equal(Iban, BankSection.FindBankSection(applied).ReadConfig().Accounts.Single().Iban);
            Assert.Equal(colors, ThemeStyler.ReadColors(applied));
            Assert.Equal("DejaVu Sans", FontFamilyStyle.GetFontFamily(applied));

            TemplateDocument withoutLogo = TemplateDocument.FromFile(WriteTemplate("<p>Logosuz</p>"));
            // A template without a logo still accepts the profile, but the returned message lists
            // the logo among the parts it reports.
            Assert.Contains("alanlar · logo", ProfileStore.ApplyProfile(profile, withoutLogo));
            // A name containing a path separator or ending in a dot is refused when saving.
            foreach (string name in new[] { "Kurum/Şube", "Kurumsal." })
                Assert.Throws<InvalidDataException>(() => store.SaveProfile(new EditorProfile { Name = name }));
        }

        [Fact]
        public void ArchiveStampTakesOnlyAnImage()
        {
            InvoiceTemplate template = Template("arsiv");
            TemplateDocument document = TemplateDocument.FromTemplate(template);
            string image = ImageLoader.ReadImageFile(WritePng("stamp.png", Color.DarkRed), "Kaşe-imza görseli");

            document.ApplyEdit(xml => ArchiveStampImage.Detect(xml).SetImage(image));
            Assert.Equal(image, ArchiveStampImage.Detect(document.GetCurrentDocument()).SelectValue);
            Assert.Contains("src=\"" + image + "\"", Render(document, template));

            string text = "data:image/png;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes("kaşe"));
            // Plain text wrapped in a PNG data URI is refused, and the message starts with the
            // stamp's label. The failed edit leaves the earlier image in place, so ApplyEdit keeps
            // no change from a callback that throws.
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => document.ApplyEdit(xml => ArchiveStampImage.Detect(xml).SetImage(text)));
            Assert.Equal("Kaşe-imza görseli geçerli bir PNG veya JPEG olmalı.", error.Message);
            Assert.Equal(image, ArchiveStampImage.Detect(document.GetCurrentDocument()).SelectValue);
        }

        /// <summary>
        /// Takes the first catalog entry with the given id; First throws if the current licence
        /// hides it.
        /// </summary>
        private static InvoiceTemplate Template(string id) => TemplateCatalog.GetAll().First(template => template.GetId() == id);

        /// <summary>
        /// Transforms the document's current stylesheet bytes against the template's bundled sample
        /// invoice and decodes the resulting HTML as UTF-8.
        /// </summary>
        private static string Render(TemplateDocument document, InvoiceTemplate sample) =>
            Encoding.UTF8.GetString(XsltTransformer.Transform(document.GetCurrentBytes(), TemplateCatalog.ReadResourceBytes(sample.GetSampleFileName())));

        /// <summary>
        /// Matches each img start tag up to its first closing bracket; Single demands exactly one
        /// tag marked as the logo and throws on none or on several.
        /// </summary>
        private static string LogoTag(string html) => Regex.Matches(html, "<img\\b[^>]*>").Cast<Match>().Single(match => match.Value.Contains("data-exslt-logo=\"true\"")).Value;

        private string WritePng(string name, Color color)
        {
            string path = Path.Combine(folder, name);
            // The 40×16 size is what the preview-size assertion in the first test expects.
            using (var bitmap = new Bitmap(40, 16))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private string WriteTemplate(string body)
        {
            // A random file name lets one test write several templates into the same folder
            // without overwriting any of them.
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xslt");
            // Wraps the body in a minimal XSLT 1.0 stylesheet whose single root template emits a
            // complete HTML page, so the body's img elements are what the editor code searches.
            File.WriteAllText(path, "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:output method='html'/>" +
                "<xsl:template match='/'><html><head><title>Örnek</title></head><body>" + body + "</body></html></xsl:template></xsl:stylesheet>");
            return path;
        }
    }
}
