/*
 * Tests the editor window and the command-line paths. The editor tests open TemplateEditorForm on
 * temporary data folders and check the title, gallery, recent files and document switching. Other
 * tests start the executable as a render worker under mono, call XsltTransformer.TransformFolder
 * directly, and validate the print dialog. PumpedContext and WaitFor let asynchronous form code
 * finish on the test thread. ShowEditor ties the two together by installing the context before
 * building the form and then waiting for its preview.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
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
    public class ProgramTests
    {
        /// <summary>
        /// Prints the text of /r/n into a paragraph; the whole stylesheet sits on one line, which
        /// the error-line check further down depends on.
        /// </summary>
        private const string Style = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
            + "<xsl:output method=\"html\"/><xsl:template match=\"/\"><p><xsl:value-of select=\"/r/n\"/></p></xsl:template></xsl:stylesheet>";

        /// <summary>
        /// Shared with the other tests; the folders are left behind afterwards.
        /// </summary>
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dradevio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Mono posts every WinForms continuation to the thread that first made a control; the tests have no
        /// message loop there, so a form's awaits run on this test thread while WaitFor pumps.
        /// </summary>
        internal sealed class PumpedContext : SynchronizationContext
        {
            /// <summary>
            /// Posted callbacks wait here until Drain runs them on whichever thread calls it.
            /// </summary>
            private readonly ConcurrentQueue<Tuple<SendOrPostCallback, object>> queue = new ConcurrentQueue<Tuple<SendOrPostCallback, object>>();

            internal static void Install()
            {
                // Stops WinForms from replacing this context with its own when the first control
                // is created.
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SetSynchronizationContext(new PumpedContext());
            }

            /// <summary>
            /// Posting only enqueues; nothing runs until Drain is called.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => queue.Enqueue(Tuple.Create(callback, state));

            internal void Drain()
            {
                while (queue.TryDequeue(out var item)) item.Item1(item.Item2);
            }
        }

        /// <summary>
        /// Alternates WinForms message processing with draining the installed PumpedContext every
        /// 20 ms until the condition holds. After the given number of seconds, 60 by default, it
        /// throws a TimeoutException.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Koşul zamanında sağlanmadı.");
                Application.DoEvents();
                (SynchronizationContext.Current as PumpedContext)?.Drain();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Searches the whole control tree by name; Single throws when no control or more than one
        /// has that name, and the cast throws on a wrong type.
        /// </summary>
        internal static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

        [Fact]
        public void EditorOpensWithLicensedGalleryAndFirstTemplateOnItsSample()
        {
            TestLicense.Grant("standart");
            using (TemplateEditorForm form = ShowEditor(NewFolder()))
            {
                var gallery = Find<ListBox>(form, "TemplateGallery");
                InvoiceTemplate[] licensed = TemplateCatalog.GetAll();
                // The gallery lists exactly the licensed templates in catalog order. The window
                // opens on the first one with its sample document, which the footer shows.
                Assert.Equal(licensed, gallery.Items.Cast<InvoiceTemplate>());
                Assert.DoesNotContain(licensed, template => template.GetFolderName() != "standart");
                Assert.Equal("NORREMEX XSLT Editor — " + licensed[0].GetDisplayName(), form.Text);
                Assert.Contains(form.Controls.Find("DocumentFooter", true).Single().Controls.OfType<Label>(), label => label.Text.StartsWith("Örnek · "));
                form.Hide();
            }
        }

        internal static TemplateEditorForm ShowEditor(string data, string startupPath = null)
        {
            // The context must be in place before the form is constructed, so the form's
            // continuations are queued where WaitFor can run them.
            PumpedContext.Install();
            var form = new TemplateEditorForm(data, startupPath);
            form.Show();
            Task<bool> ready = form.PreviewReadyTask;
            // Waits up to 120 seconds, twice the default, for the form's first preview to become
            // ready.
            WaitFor(() => ready.IsCompleted, 120);
            return form;
        }

        [Fact]
        public void TemplateFileOpensAndJoinsTheRecentFiles()
        {
            TestLicense.Grant();
            string data = NewFolder(), path = Path.Combine(data, "benim.xslt");
            File.WriteAllBytes(path, TemplateCatalog.ReadResourceBytes("fatura.xslt"));
            using (TemplateEditorForm form = ShowEditor(data, path))
            {
                Assert.Equal("NORREMEX XSLT Editor — benim.xslt", form.Text);
                // The recent list shows only the file name, while the stored list keeps the full
                // path.
                Assert.Equal(new[] { "benim.xslt" }, Find<ListBox>(form, "RecentTemplates").Items.Cast<object>().Select(item => item.ToString()));
                form.Hide();
            }
            Assert.Equal(new[] { path }, new RecentFiles(data).Load());
        }

        [Fact]
        public void DocumentOfAnotherKindSwitchesToItsTemplate()
        {
            TestLicense.Grant();
            string data = NewFolder(), path = Path.Combine(data, "sevk.xml");
            File.WriteAllBytes(path, TemplateCatalog.ReadResourceBytes("irsaliye-ornek.xml"));
            using (TemplateEditorForm form = ShowEditor(data))
            {
                // LoadDocument is private, so it is called through reflection. Opening the
                // despatch sample switches the editor to the matching template, shown in the
                // title, and the footer shows the file name.
                typeof(TemplateEditorForm).GetMethod("LoadDocument", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { path });
                Assert.Equal("NORREMEX XSLT Editor — e-İrsaliye · Standart", form.Text);
                Assert.Contains(form.Controls.Find("DocumentFooter", true).Single().Controls.OfType<Label>(), label => label.Text == "sevk.xml");
                form.Hide();
            }
        }

        [Fact]
        public void RenderWorkerExitsThreeWithoutStoredActivation()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "style.xslt"), Style);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DradeVio.exe") + "\" --render-worker \"" + folder + "\"")
            { UseShellExecute = false };
            // HOME and XDG_DATA_HOME point at a new empty folder, so the worker finds no stored
            // activation.
            start.EnvironmentVariables["HOME"] = NewFolder();
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(start.EnvironmentVariables["HOME"], "data");
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000));
                // The worker ends with exit code 3, and no output file is written.
                Assert.Equal(3, process.ExitCode);
            }
            Assert.False(File.Exists(Path.Combine(folder, "invoice.html")));
        }

        [Fact]
        public void TransformFolderWritesHtmlOrTheErrorAndItsDiagnostic()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "style.xslt"), Style);
            File.WriteAllText(Path.Combine(folder, "invoice.xml"), "<r><n>FTR2026000000001</n></r>");
            // 0 means the HTML was written to invoice.html next to the input.
            Assert.Equal(0, XsltTransformer.TransformFolder(folder));
            Assert.Contains("FTR2026000000001", File.ReadAllText(Path.Combine(folder, "invoice.html")));

            string broken = NewFolder();
            File.WriteAllText(Path.Combine(broken, "style.xslt"), Style.Replace("<xsl:template match=\"/\">", "\n\n<xsl:template match=\"/\"><xsl:value-of select=\"((\"/>"));
            Assert.Equal(1, XsltTransformer.TransformFolder(broken));
            string message = File.ReadAllText(Path.Combine(broken, "error.txt"), Encoding.UTF8);
            XsltError error = XsltError.FromXml(Path.Combine(broken, "diagnostic.xml"), message);
            Assert.Equal(XsltStage.Compilation, error.Stage);
            Assert.Equal(3, error.Line);
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void PrintDialogChecksPrinterAndPageRange()
        {
            using (var dialog = new PrintDialogForm(new PageLayout("A4", false, 10, 10, 10, 10), true))
            {
                dialog.Show();
                var accept = Find<Button>(dialog, "AcceptPrint");
                var status = Find<Label>(dialog, "PrintStatus");
                var printers = Find<ComboBox>(dialog, "PrinterName");
                // With the printer list emptied, the dialog refuses to accept and asks for a
                // printer.
                printers.Items.Clear();
                accept.PerformClick();
                Assert.Equal("Bir yazıcı seçin.", status.Text);
                printers.Items.Add("Ofis");
                printers.SelectedIndex = 0;
                // A descending range such as 3-1 is rejected, and the dialog stays open with no
                // result.
                Find<TextBox>(dialog, "PageRange").Text = "3-1";
                accept.PerformClick();
                Assert.Equal("Sayfa aralığını kontrol edin. Örnek 1-3,5", status.Text);
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                // "1-3,5" is accepted, and the chosen A5 paper replaces the A4 the dialog was
                // opened with.
                Find<TextBox>(dialog, "PageRange").Text = "1-3,5";
                Find<ComboBox>(dialog, "PaperSize").SelectedItem = "A5";
                accept.PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal("A5", dialog.SelectedLayout.PaperName);
                Assert.Equal("1-3,5", dialog.PageRange);
            }
        }
    }
}
