/*
 * Collects an activation code for this installation and shows the read-only installation code and
 * product version the user must send to get one. On activate, the trimmed code goes through
 * LicenseValidator.Validate and then the caller's canChange check. Only after both pass is it
 * saved through Installation.SaveActivation, exposed as ActivatedLicense and the form closed with
 * DialogResult.OK. A validation failure keeps the form open and shows the exception text in the
 * red status label; cancelling returns DialogResult.Cancel with ActivatedLicense left null.
 */
namespace App.Invoicing
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    internal sealed class ActivationForm : Form
    {
        private readonly Installation installation;
        private readonly ActivationInfo info;
        /// <summary>
        /// Gets the validated licence and returns false to keep the form open without saving;
        /// Program passes a function that accepts every licence.
        /// </summary>
        private readonly Func<License, bool> canChange;
        private readonly TextBox codeBox;
        private readonly Label statusLabel;

        /// <summary>
        /// Program passes the code read from activation.code, if any, so a stored code that failed
        /// validation is shown again; null gives an empty box.
        /// </summary>
        internal ActivationForm(Installation installation, ActivationInfo info, string code, Func<License, bool> canChange)
        {
            this.installation = installation;
            this.info = info;
            this.canChange = canChange;
            Text = "DradeVio etkinleştirme";
            Name = "ActivationForm";
            Icon = AppInfo.GetIcon();
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(500, 290);

            // Column 0 holds captions at a fixed 130 units and column 1 stretches. Rows 0 to 5
            // hold the intro, installation code, version, activation code, status and buttons.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Controls.Add(layout);
            var intro = new Label
            {
                Text = "Etkinleştirme kodu almak için kurulum kodunu ve sürümü NORREMEX'e iletin, gelen kodu aşağıya yapıştırın.",
                AutoSize = true,
                MaximumSize = new Size(470, 0),
                UseMnemonic = false,
                Margin = new Padding(3, 3, 3, 10)
            };
            layout.Controls.Add(intro, 0, 0);
            layout.SetColumnSpan(intro, 2);
            AddField(layout, 1, "Kurulum kodu", new TextBox { Name = "InstallationCode", Text = info.GetInstallationCode(), ReadOnly = true, BackColor = Color.White });
            AddField(layout, 2, "Sürüm", new TextBox { Name = "ProductVersion", Text = info.GetProductVersion(), ReadOnly = true, BackColor = Color.White });
            // The code box is multiline so long pasted codes wrap; the text is trimmed before
            // validation, so stray newlines at either end from pasting do no harm.
            codeBox = new TextBox { Name = "ActivationCode", Text = code ?? "", Multiline = true, Height = 70, ScrollBars = ScrollBars.Vertical };
            AddField(layout, 3, "Etkinleştirme kodu", codeBox);
            // The status label spans both columns and wraps at 470 pixels; each failed attempt
            // replaces its text rather than adding to it.
            statusLabel = new Label { Name = "ActivationStatus", AutoSize = true, MaximumSize = new Size(470, 0), UseMnemonic = false, ForeColor = Color.Firebrick, Margin = new Padding(3, 6, 3, 6) };
            layout.Controls.Add(statusLabel, 0, 4);
            layout.SetColumnSpan(statusLabel, 2);

            var activate = TemplateEditorForm.CreateButton("Etkinleştir", (_, _) => ActivateCode(), true);
            activate.Name = "Activate";
            var cancel = TemplateEditorForm.CreateButton("Vazgeç", (_, _) => CloseWith(DialogResult.Cancel));
            cancel.Name = "CancelActivation";
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            actions.Controls.Add(cancel);
            actions.Controls.Add(activate);
            layout.Controls.Add(actions, 0, 5);
            layout.SetColumnSpan(actions, 2);
            // A plain TextBox does not accept Return, so Enter inside the multiline code box still
            // runs activation.
            AcceptButton = activate;
            CancelButton = cancel;
            ActiveControl = codeBox;
        }

        /// <summary>
        /// Set only after the code validates and is saved; it stays null when the form is
        /// cancelled.
        /// </summary>
        internal License ActivatedLicense { get; private set; }

        private static void AddField(TableLayoutPanel layout, int row, string caption, TextBox input)
        {
            layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Margin = new Padding(3, 6, 3, 6) }, 0, row);
            input.Dock = DockStyle.Fill;
            layout.Controls.Add(input, 1, row);
        }

        private void ActivateCode()
        {
            string code = codeBox.Text.Trim();
            try
            {
                License license = LicenseValidator.Validate(code, info);
                // A veto returns quietly: nothing is saved, the status label is left as it was and
                // the form stays open.
                if (!canChange(license)) return;
                // The code is written to disk before the licence is exposed, so ActivatedLicense
                // is set only once the code is stored.
                installation.SaveActivation(code);
                ActivatedLicense = license;
                CloseWith(DialogResult.OK);
            }
            catch (InvalidDataException ex)
            {
                // The validator's message is shown to the user as is, for example the request to
                // enter a code when the box holds only whitespace.
                statusLabel.Text = ex.Message;
            }
        }

        private void CloseWith(DialogResult result)
        {
            // DialogResult ends ShowDialog by itself; Close covers a form shown with Show.
            DialogResult = result;
            if (!Modal) Close();
        }
    }
}
