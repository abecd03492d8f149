/*
 * Shows a fixed-size dialog with the product version, the preview engine version and the current
 * licence holder. Both buttons close through CloseWith: the change-licence button returns
 * DialogResult.Retry and the close button returns Cancel, and the caller acts on that result.
 */
namespace App.Invoicing
{
    using System.Drawing;
    using System.Windows.Forms;
    using App.Diagnostics;

    internal sealed class AboutForm : Form
    {
        internal AboutForm(string browserVersion)
        {
            Text = "Hakkında";
            Name = "AboutForm";
            Icon = AppInfo.GetIcon();
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 210);

            // The licence is read once, here, so the dialog does not update if
            // LicenseValidator.Current changes while it is open.
            License license = LicenseValidator.Current;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Controls.Add(layout);
            layout.Controls.Add(CreateLine("NORREMEX XSLT Editor", new Font(Font, FontStyle.Bold)));
            layout.Controls.Add(CreateLine("Sürüm " + VersionInfo.ProductVersion, Font));
            layout.Controls.Add(CreateLine(browserVersion == null ? "Önizleme motoru başlatılmadı." : "Önizleme motoru " + browserVersion, Font));
            layout.Controls.Add(CreateLine(license == null ? "Geçerli bir lisans yok." : "Lisans sahibi: " + license.Customer, Font));

            var change = TemplateEditorForm.CreateButton("Lisansı değiştir…", (_, _) => CloseWith(DialogResult.Retry));
            change.Name = "ChangeLicense";
            var close = TemplateEditorForm.CreateButton("Kapat", (_, _) => CloseWith(DialogResult.Cancel), true);
            close.Name = "CloseAbout";
            // With right-to-left flow the first control added, close, sits at the far right and
            // the change button sits to its left.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8), FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            actions.Controls.Add(close);
            actions.Controls.Add(change);
            Controls.Add(actions);
            // Enter and Escape both press the close button, so neither key can return Retry.
            AcceptButton = close;
            CancelButton = close;
            ActiveControl = close;
        }

        /// <summary>
        /// UseMnemonic is off so that an ampersand in a customer name or version is shown as is,
        /// not turned into an access-key underline.
        /// </summary>
        private static Label CreateLine(string text, Font font) => new Label { Text = text, Font = font, AutoSize = true, UseMnemonic = false, Margin = new Padding(3, 3, 3, 8) };

        private void CloseWith(DialogResult result)
        {
            DialogResult = result;
            // Setting DialogResult already ends a ShowDialog loop; Close is needed only when the
            // form was shown modelessly.
            if (!Modal) Close();
        }
    }
}
