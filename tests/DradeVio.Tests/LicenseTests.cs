/*
 * Checks the licence rules: activation-code validation, the installation code kept under a
 * temporary root, stored but invalid codes, package-limited template lists, and refusal of
 * transform and save without a licence. It also covers the activation and about dialogs. Tests
 * change the process-wide test licence through TestLicense, so Dispose grants it again and removes
 * the root folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Invoicing;
using Xunit;

namespace DradeVio.Tests
{
    public sealed class LicenseTests : IDisposable
    {
        private const string LicenceMessage = "Bu işlem için geçerli bir DradeVio lisansı gerekiyor.";
        /// <summary>
        /// Each instance gets its own GUID-named root, so stored activations never leak between
        /// tests.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "DradeVioLicenseTests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Restores the default test licence after tests that narrowed or revoked it, since
            // later tests expect licensed operations to work.
            TestLicense.Grant();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Two Installation objects built from the same root and key read the same stored state,
        /// which several tests below rely on.
        /// </summary>
        private Installation CreateInstallation() => new Installation(root, "Norremex.DradeVio.Installation.v1");

        [Fact]
        public void ValidateRefusesEmptyAndMadeUpCodes()
        {
            CreateInstallation().ReadActivation(out _, out _, out ActivationInfo info);
            // Whitespace-only input counts as empty, while a code with the right shape but no
            // valid content fails verification with a different message.
            Assert.Equal("Etkinleştirme kodunu girin.", Assert.Throws<InvalidDataException>(() => LicenseValidator.Validate("  ", info)).Message);
            Assert.Equal("Etkinleştirme kodu doğrulanamadı.", Assert.Throws<InvalidDataException>(() => LicenseValidator.Validate("A1B2-C3D4-E5F6-0718", info)).Message);
        }

        [Fact]
        public void NothingStoredGivesNoLicenceAndAKeptInstallationCode()
        {
            CreateInstallation().ReadActivation(out License license, out string code, out ActivationInfo info);
            Assert.Null(license);
            Assert.Null(code);
            // The installation code is four groups of four upper-case hex digits joined by
            // hyphens. A fresh Installation returns the same code, so it is stored on first read.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", info.GetInstallationCode());
            CreateInstallation().ReadActivation(out _, out _, out ActivationInfo again);
            Assert.Equal(info.GetInstallationCode(), again.GetInstallationCode());
        }

        [Fact]
        public void StoredMadeUpCodeGivesNoLicence()
        {
            // Saving does not validate: the code is stored and returned as is, but no licence is
            // built from it.
            CreateInstallation().SaveActivation("A1B2-C3D4-E5F6-0718");
            CreateInstallation().ReadActivation(out License license, out string code, out _);
            Assert.Equal("A1B2-C3D4-E5F6-0718", code);
            Assert.Null(license);
        }

        [Fact]
        public void LicenceLimitsTemplatesToItsPackages()
        {
            TestLicense.Grant("gib");
            LicenseManager.EnsureLicensed();
            InvoiceTemplate[] templates = TemplateCatalog.GetAll();
            Assert.NotEmpty(templates);
            Assert.All(templates, template => Assert.Equal("gib", template.GetFolderName()));
            // Filter(null) still lists templates outside the licence, unlike GetAll, and opening
            // one of them is refused.
            InvoiceTemplate standard = TemplateCatalog.Filter(null).First(template => template.GetFolderName() == "standart");
            Assert.Equal("Bu şablon lisans kapsamında değil.", Assert.Throws<InvalidOperationException>(() => TemplateDocument.FromTemplate(standard)).Message);
        }

        [Fact]
        public async Task NoLicenceStopsTransformAndSave()
        {
            TestLicense.Revoke();
            byte[] xml = Encoding.UTF8.GetBytes("<a/>");
            var transform = await Assert.ThrowsAsync<InvalidOperationException>(() => XsltTransformer.TransformAsync(xml, xml));
            Assert.Equal(LicenceMessage, transform.Message);
            string target = Path.Combine(root, "kayit.xslt");
            Directory.CreateDirectory(root);
            Assert.Equal(LicenceMessage, Assert.Throws<InvalidOperationException>(() => TemplateSaver.SaveBytes(xml, null, target, null)).Message);
            // The save is refused before anything is written, so the folder stays empty.
            Assert.Empty(Directory.GetFiles(root));
        }

        [Fact]
        public void ActivationFormShowsRefusalAndStaysOpen()
        {
            Installation installation = CreateInstallation();
            installation.ReadActivation(out _, out _, out ActivationInfo info);
            bool asked = false;
            using (var form = new ActivationForm(installation, info, "A1B2-C3D4-E5F6-0718", _ => asked = true))
            {
                form.Show();
                ((Button)form.Controls.Find("Activate", true).Single()).PerformClick();
                Assert.Equal("Etkinleştirme kodu doğrulanamadı.", form.Controls.Find("ActivationStatus", true).Single().Text);
                Assert.True(form.Visible);
                Assert.Null(form.ActivatedLicense);
                Assert.False(asked);
            }
            installation.ReadActivation(out _, out string stored, out _);
            // Nothing is stored when activation fails.
            Assert.Null(stored);
        }

        [Fact]
        public void AboutFormClosesWithRetryToChangeLicence()
        {
            TestLicense.Grant();
            using (var form = new AboutForm(null))
            {
                form.Show();
                Assert.Contains(Descendants(form), control => control.Text == "Lisans sahibi: Test Müşterisi");
                ((Button)form.Controls.Find("ChangeLicense", true).Single()).PerformClick();
                // Changing the licence closes and hides the about box with Retry as its dialog
                // result.
                Assert.Equal(DialogResult.Retry, form.DialogResult);
                Assert.False(form.Visible);
            }
        }

        /// <summary>
        /// Flattens the control tree depth-first, each control followed by its own descendants.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
    }
}
