/*
 * Runs one template against several invoice XML files, one file at a time, and shows each file's
 * outcome in a grid with a running summary. Each grid row's Tag holds a BatchTestItem with the
 * file path, a completion flag and the XsltError result, where null means the conversion
 * succeeded. TestCancellation is non-null only while a run is in progress, and adding, starting,
 * enabling buttons, choosing a row and closing all check it. A close request during a run only
 * cancels the run, and the form closes when the run ends. Choosing preview or the problem panel
 * closes the dialog with OK or Retry, and the caller then reads the chosen path and result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App.Diagnostics;

namespace App.Invoicing
{
    /// <summary>Şablonu birden fazla fatura XML'iyle sırayla dönüştürerek test eder.</summary>
    internal sealed class BatchTestForm : Form
    {
        private readonly DataGridView DocumentGrid;
        private readonly Label SummaryLabel;
        private readonly TextBox ResultText;
        private readonly Button AddButton;
        private readonly Button RemoveButton;
        private readonly Button StartButton;
        private readonly Button StopButton;
        private readonly Button PreviewButton;
        private readonly Button ProblemButton;
        private readonly string SourceName;
        private readonly byte[] TemplateBytes;
        private readonly string ExpectedKind;
        private readonly string LocalDependencyDirectory;
        /// <summary>
        /// Non-null exactly while StartButton_Click is running, so it serves as the busy flag that
        /// most handlers check.
        /// </summary>
        private CancellationTokenSource? TestCancellation;
        /// <summary>
        /// Set when the user closes the form mid-run, so that the run's finally block closes the
        /// form once cancellation has finished.
        /// </summary>
        private bool ClosePending;
        /// <summary>
        /// Written only by CloseWith, just before it sets DialogResult, so it is meaningful only
        /// after the dialog returns OK or Retry.
        /// </summary>
        private string? SelectedXmlPath;
        private XsltError? SelectedResult;
        internal BatchTestForm(
            string sourceName,
            string sourceLabel,
            bool hasPendingEdits,
            byte[] templateBytes,
            string expectedKind,
            string localDependencyDirectory)
        {
            // The template bytes, expected kind and dependency directory are passed unchanged to
            // every conversion, while sourceName is used only as the display name for errors.
            SourceName = sourceName;
            TemplateBytes = templateBytes;
            ExpectedKind = expectedKind;
            LocalDependencyDirectory = localDependencyDirectory;
            Text = "Birden fazla faturayla şablon testi";
            Name = "BatchTestForm";
            Icon = AppInfo.GetIcon();
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(790, 500);
            MinimumSize = new Size(610, 385);

            // Six rows from top to bottom: source label, action buttons, summary, grid (takes all
            // spare height), fixed 86-pixel detail box and dialog buttons.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 6 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            var source = new Label
            {
                Text = sourceName + " · " + sourceLabel + (hasPendingEdits ? "\nBekleyen düzenlemeleri test etmek için önce uygulayın." : ""),
                AutoSize = true,
                UseMnemonic = false,
                Margin = new Padding(3, 3, 3, 8)
            };
            layout.Controls.Add(source, 0, 0);

            AddButton = TemplateEditorForm.CreateButton("XML ekle…", AddButton_Click, false);
            RemoveButton = TemplateEditorForm.CreateButton("Seçileni çıkar", RemoveButton_Click, false);
            StartButton = TemplateEditorForm.CreateButton("Testi başlat", StartButton_Click, true);
            StartButton.Name = "StartBatchTest";
            StopButton = TemplateEditorForm.CreateButton("Durdur", StopButton_Click, false);
            StopButton.Name = "StopBatchTest";
            layout.Controls.Add(ButtonRow(AddButton, RemoveButton, StartButton, StopButton), 0, 1);
            layout.Controls.Add(SummaryLabel = new Label { Name = "BatchTestSummary", AutoSize = true, UseMnemonic = false, Margin = new Padding(3, 5, 3, 8) }, 0, 2);

            DocumentGrid = new DataGridView
            {
                Name = "BatchTestDocuments",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White
            };
            // Column order matters: SetRow and the "Bekliyor" check in StartButton_Click read
            // cells 1 and 2 by index.
            AddGridColumn("Belge XML’i", DataGridViewAutoSizeColumnMode.Fill, 35);
            AddGridColumn("Sonuç", DataGridViewAutoSizeColumnMode.None, 108);
            AddGridColumn("Açıklama", DataGridViewAutoSizeColumnMode.Fill, 65);
            layout.Controls.Add(DocumentGrid, 0, 3);

            ResultText = new TextBox
            {
                Name = "BatchTestDetail",
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                BackColor = Color.White,
                ScrollBars = ScrollBars.Vertical
            };
            layout.Controls.Add(ResultText, 0, 4);

            // Neither button closes the form directly, because CloseWith first checks that the
            // selected row has the matching kind of result.
            PreviewButton = TemplateEditorForm.CreateButton("Belgeyi önizle", (_, _) => CloseWith(DialogResult.OK), false);
            PreviewButton.Name = "PreviewBatchDocument";
            ProblemButton = TemplateEditorForm.CreateButton("Hata panelinde aç", (_, _) => CloseWith(DialogResult.Retry), false);
            ProblemButton.Name = "OpenBatchProblem";
            var closeButton = TemplateEditorForm.CreateButton("Kapat", (_, _) => Close(), false);
            // Escape closes through Close as well, so it also goes through the mid-run guard in
            // OnFormClosing.
            CancelButton = closeButton;
            layout.Controls.Add(ButtonRow(PreviewButton, ProblemButton, closeButton), 0, 5);

            // Changing the selection refreshes which buttons are enabled and the detail text shown
            // for the selected row.
            DocumentGrid.SelectionChanged += (_, _) => UpdateControls();
            RefreshSummary();
            UpdateControls();
        }
        internal string? GetSelectedXmlPath() => SelectedXmlPath;
        internal XsltError? GetSelectedResult() => SelectedResult;
        private static Control ButtonRow(params Button[] buttons)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
            row.Controls.AddRange(buttons);
            return row;
        }
        private void AddGridColumn(string title, DataGridViewAutoSizeColumnMode mode, int size)
        {
            var column = new DataGridViewTextBoxColumn { HeaderText = title, AutoSizeMode = mode, SortMode = DataGridViewColumnSortMode.NotSortable };
            // Fill columns split the spare width by weight, 35 to 65 between file name and
            // description, while the result column stays a fixed 108 pixels.
            if (mode == DataGridViewAutoSizeColumnMode.Fill) column.FillWeight = size; else column.Width = size;
            DocumentGrid.Columns.Add(column);
        }
        private void AddButton_Click(object? sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Test edilecek belge XML’lerini seç",
                Filter = "e-Belge XML dosyaları (*.xml)|*.xml",
                Multiselect = true,
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) == DialogResult.OK) AddDocuments(dialog.FileNames);
        }
        internal void AddDocuments(IEnumerable<string> paths)
        {
            // Adding is ignored while a run is in progress, because the run iterates a snapshot of
            // the rows taken at start.
            if (TestCancellation is not null) return;
            // Paths are compared case-insensitively, so "C:\a.xml" and "c:\A.XML" count as the
            // same file. Because Add updates the set, duplicates within one selection are skipped
            // too.
            var existing = new HashSet<string>(Rows().Select(row => RowState(row).GetFilePath()), StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                if (!existing.Add(path)) continue;
                int index = DocumentGrid.Rows.Add(Path.GetFileName(path), "Bekliyor", "");
                var row = DocumentGrid.Rows[index];
                // Every row gets its state object here, and RowState relies on that when it casts
                // Tag.
                row.Tag = new BatchTestItem(path);
                row.Cells[0].ToolTipText = path;
            }
            RefreshSummary();
            UpdateControls();
        }
        private void RemoveButton_Click(object? sender, EventArgs e)
        {
            // The selection is copied first because removing rows changes SelectedRows while it is
            // being iterated.
            foreach (DataGridViewRow row in DocumentGrid.SelectedRows.Cast<DataGridViewRow>().ToArray()) DocumentGrid.Rows.Remove(row);
            RefreshSummary();
            UpdateControls();
        }
        private async void StartButton_Click(object? sender, EventArgs e)
        {
            if (TestCancellation is not null || DocumentGrid.Rows.Count == 0) return;
            var rows = Rows().ToArray();
            foreach (DataGridViewRow row in rows)
            {
                // Every row is reset, so a rerun never shows results from an earlier run.
                RowState(row).SetCompleted(false);
                RowState(row).SetResult(null);
                SetRow(row, "Bekliyor", "");
            }
            var cancellation = new CancellationTokenSource();
            TestCancellation = cancellation;
            UpdateControls();
            int success = 0, failure = 0;
            bool stopped = false;
            DataGridViewRow? currentRow = null;
            try
            {
                // Shows the total with nothing done yet, so every file is counted as untested
                // until its conversion finishes.
                RefreshSummary(rows.Length, success, failure);
                foreach (var row in rows)
                {
                    // Checked before each file. A cancellation raised inside ConvertAsync also
                    // ends up in the cancellation handler below.
                    cancellation.Token.ThrowIfCancellationRequested();
                    currentRow = row;
                    SetRow(row, "Test ediliyor…", "");
                    var state = RowState(row);
                    var result = await InvoiceConverter.ConvertAsync(TemplateBytes, state.GetFilePath(), ExpectedKind, LocalDependencyDirectory, cancellation.Token);
                    state.SetResult(result);
                    state.SetCompleted(true);
                    // A null result means the conversion produced output, and a non-null XsltError
                    // carries the failure message.
                    if (state.GetResult() is null)
                    {
                        success++; SetRow(row, "Başarılı", "Dönüşüm çıktısı üretildi.");
                    }
                    else
                    {
                        failure++; SetRow(row, "Hata", state.GetResult()!.Message);
                    }
                    currentRow = null;
                    // The detail box is redrawn only when the finished row is the selected one.
                    if (row.Selected) UpdateControls();
                    RefreshSummary(rows.Length, success, failure);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                stopped = true;
                if (currentRow is not null) SetRow(currentRow, "Durduruldu", "");
            }
            catch (Exception exception)
            {
                EditorLog.WriteLog("", exception);
                stopped = true;
                if (currentRow is not null)
                {
                    var state = RowState(currentRow);
                    state.SetResult(XsltError.FromException(exception, XsltStage.Transform, false, null, null));
                    state.SetCompleted(true);
                    failure++;
                    SetRow(currentRow, "Hata", state.GetResult()!.Message);
                }
            }
            finally
            {
                // Cleared before UpdateControls runs, so the buttons are enabled again for the
                // idle state.
                TestCancellation = null; cancellation.Dispose();
                // Rows the loop never reached still read "Bekliyor". For example, with five files
                // and a stop during the third, rows 1–2 keep their results, row 3 shows
                // "Durduruldu" and rows 4–5 become "Test edilmedi".
                foreach (var row in rows) if (!RowState(row).IsCompleted() && (string?)row.Cells[1].Value == "Bekliyor") SetRow(row, "Test edilmedi", "");
                RefreshSummary(rows.Length, success, failure, stopped);
                UpdateControls();
                // Completes a close that OnFormClosing deferred while the run was still going.
                if (ClosePending) Close();
            }
        }
        private void StopButton_Click(object? sender, EventArgs e)
        {
            if (TestCancellation is null) return;
            // Stop is disabled at once so it cannot be pressed again. The summary text stays until
            // the run's finally block rewrites it.
            TestCancellation.Cancel(); StopButton.Enabled = false; SummaryLabel.Text = "Test durduruluyor…";
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancels this close and asks the run to stop. StartButton_Click closes the form
            // afterwards because ClosePending is set.
            if (TestCancellation is not null) { e.Cancel = true; ClosePending = true; StopButton_Click(null, EventArgs.Empty); }
            base.OnFormClosing(e);
        }
        private void CloseWith(DialogResult result)
        {
            var state = SelectedState();
            // Returns without closing if a run is active or there is no single completed row. It
            // also returns if OK is asked for on a failed row or Retry on a successful one.
            if (TestCancellation is not null || state?.IsCompleted() != true ||
                (result == DialogResult.OK && state.GetResult() is not null) ||
                (result == DialogResult.Retry && state.GetResult() is null)) return;
            SelectedXmlPath = state.GetFilePath();
            SelectedResult = state.GetResult();
            DialogResult = result;
        }
        private void RefreshSummary(int total, int success, int failure, bool stopped = false)
        {
            // Example: total 4, success 1, failure 1 gives "4 belge · 1 başarılı · 1 hata · 2 test
            // edilmedi". A stopped run adds "Test durdu · " in front.
            SummaryLabel.Text = (stopped ? "Test durdu · " : "") + total + " belge · " + success + " başarılı · " + failure + " hata" + (success + failure == total ? "" : " · " + (total - success - failure) + " test edilmedi");
        }
        private void RefreshSummary()
        {
            // Recounts from the rows' stored states, used outside a run after rows are added or
            // removed.
            var states = Rows().Select(RowState).ToArray();
            RefreshSummary(states.Length, states.Count(state => state.IsCompleted() && state.GetResult() is null), states.Count(state => state.IsCompleted() && state.GetResult() is not null));
        }
        private void UpdateControls()
        {
            var state = SelectedState();
            bool idle = TestCancellation is null;
            AddButton.Enabled = idle;
            RemoveButton.Enabled = idle && DocumentGrid.SelectedRows.Count > 0;
            StartButton.Enabled = idle && DocumentGrid.Rows.Count > 0;
            // Enabled only during a run and only until cancellation has been requested.
            StopButton.Enabled = !idle && TestCancellation?.IsCancellationRequested == false;
            PreviewButton.Enabled = idle && state?.IsCompleted() == true && state.GetResult() is null;
            // Only completed rows ever hold a result, so this needs no separate completion check.
            ProblemButton.Enabled = idle && state?.GetResult() is not null;
            var result = state?.GetResult();
            // Errors raised while reading the document XML are attributed to that file's name, and
            // all other errors to the template's source name.
            string displaySourceName = result?.Stage == XsltStage.DocumentXml ? Path.GetFileName(state!.GetFilePath()) : SourceName;
            ResultText.Text = result is null ? "" : result.FormatMessage(displaySourceName) + Environment.NewLine + result.StageDescription + Environment.NewLine + result.Message;
        }
        private IEnumerable<DataGridViewRow> Rows() => DocumentGrid.Rows.Cast<DataGridViewRow>();
        /// <summary>
        /// A multi-row selection gives null, which disables preview and the problem button and
        /// clears the detail box.
        /// </summary>
        private BatchTestItem? SelectedState() => DocumentGrid.SelectedRows.Count == 1 ? RowState(DocumentGrid.SelectedRows[0]) : null;
        private static BatchTestItem RowState(DataGridViewRow row) => (BatchTestItem)row.Tag;
        private static void SetRow(DataGridViewRow row, string result, string details)
        {
            row.Cells[1].Value = result;
            row.Cells[2].Value = details;
            // Colours the result cell by its text: red for errors, green for success and the
            // default colour for every other state.
            row.Cells[1].Style.ForeColor = result == "Hata" ? Color.Firebrick : result == "Başarılı" ? Color.DarkGreen : SystemColors.ControlText;
        }
        /// <summary>
        /// Per-row state. Completed separates "not run yet" from "succeeded", because both have a
        /// null Result.
        /// </summary>
        private sealed class BatchTestItem
        {
            private readonly string FilePath;
            private bool Completed;
            private XsltError? Result;
            internal BatchTestItem(string path) { FilePath = path; }
            internal string GetFilePath() => FilePath;
            internal bool IsCompleted() => Completed;
            internal void SetCompleted(bool value) { Completed = value; }
            internal XsltError? GetResult() => Result;
            internal void SetResult(XsltError? value) { Result = value; }
        }
    }

}
