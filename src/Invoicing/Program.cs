/*
 * Runs in one of two modes. With exactly --render-worker and a folder it transforms that folder
 * without UI, returning 3 when no stored activation validates and TransformFolder's result
 * otherwise. Otherwise it starts the UI: without a valid stored licence it shows ActivationForm
 * first and exits with 0 if that is not completed. It then sets LicenseValidator.Current and opens
 * the editor with the first argument, if any.
 */
namespace App.Invoicing
{
    using System;
    using System.Windows.Forms;

    internal static class Program
    {
        /// <summary>
        /// Mixed into the installation-code hash, so changing it changes the code every
        /// installation reports.
        /// </summary>
        private const String InstallationName = "Norremex.DradeVio.Installation.v1";

        [STAThread]
        private static Int32 Main(String[] args)
        {
            var installation = new Installation(AppPaths.EditorDataFolder, InstallationName);

            if (args.Length == 2 && args[0] == "--render-worker")
            {
                installation.ReadActivation(out License workerLicense, out _, out _);
                if (workerLicense == null)
                {
                    return 3;
                }

                return XsltTransformer.TransformFolder(args[1]);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            installation.ReadActivation(out License license, out String code, out ActivationInfo info);

            if (license == null)
            {
                using (var activation = new ActivationForm(installation, info, code, _ => true))
                {
                    if (activation.ShowDialog() != DialogResult.OK)
                    {
                        return 0;
                    }

                    license = activation.ActivatedLicense;
                }
            }

            LicenseValidator.Current = license;
            Application.Run(new TemplateEditorForm(null, args.Length > 0 ? args[0] : null, installation));
            return 0;
        }
    }
}
