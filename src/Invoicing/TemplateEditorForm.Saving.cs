/*
 * Saves the open template to a new XSLT file after validation, and exports the rendered preview as
 * a PDF. SaveAsync first folds any unapplied code-editor draft into the document and refuses
 * stylesheets newer than version three. It then picks a target path, forbids overwriting the
 * template's own source file, applies pending logo and bank input, and asks for confirmation. The
 * bytes then go to TemplateSaver while busy keeps other commands disabled. ExportPdfAsync renders
 * into a temporary folder and then copies the result into the chosen file.
 */
#nullable disable
namespace App.Invoicing;

using App.Diagnostics;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class TemplateEditorForm
{
    private async Task SaveAsync(bool saveAs)
    {
        // This guard runs before the try block, so returning here never touches busy or the
        // control state.
        if (document == null || busy) return;
        try
        {
            // If the draft does not parse, ApplyCodeDraft posts its own problem and rethrows.
            // HasCodeDraft then stays true, so the catch below only reports the error.
            if (HasCodeDraft) { ApplyCodeDraft(); RequestPreview(); }
            if (!document.GetStyleSheetInfo().IsVersionAtMostThree()) throw new InvalidDataException("Bu XSLT sürümü için doğrulanmış kaydetme kullanılamıyor.");
            // A null savePath means nothing has been saved since the document was shown, because
            // ShowDocument resets it; Save then behaves like Save As.
            string target = savePath;
            if (saveAs || target == null)
            {
                using (SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = "Şablonu farklı kaydet", AddExtension = true, DefaultExt = "xslt",
                    Filter = "XSLT şablonu (*.xslt)|*.xslt|XSL şablonu (*.xsl)|*.xsl",
                    FileName = Path.GetFileNameWithoutExtension(document.GetFilePath() ?? document.GetTemplate()?.GetId() ?? document.GetFileName()) + "-duzenlenmis.xslt",
                    OverwritePrompt = false
                })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    target = dialog.FileName;
                }
            }
            // The path is made absolute before the same-file check, and this normalised form is
            // what savePath remembers after a successful save.
            target = Path.GetFullPath(target);
            if (PathComparer.IsSamePath(document.GetFilePath(), target)) throw new InvalidOperationException("Kaynak dosyayı korumak için farklı bir ad seçin.");
            // Unapplied side-panel input is written into the document first. The target's current
            // bytes, or null for a new file, go to the saver and decide whether the overwrite line
            // is added to the prompt.
            ApplyPendingChanges(); byte[] existing = File.Exists(target) ? XmlDocuments.ReadFileBytes(target) : null;
            string overwriteWarning = existing == null ? "" : "\n\nSeçilen çıktı dosyasının üzerine yazılacak.";
            if (!Confirm("XSLT kaydet", TemplateSaver.DescribeSave(document) + overwriteWarning, "Doğrula ve kaydet")) return;
            // Busy is set only after the user confirms, so cancelling the dialog or the prompt
            // leaves the controls as they were.
            busy = true; SetControlsEnabled(false); SetStatus("");
            await saver.SaveAsync(document, target, documentXml, existing, GetLocalLinkFolder());
            // After a successful save, a plain Save reuses the remembered target without showing a
            // dialog.
            savePath = target; document.MarkSaved(); ClearProblem(); SetStatus("XSLT kaydedildi · " + Path.GetFileName(target));
        }
        catch (Exception ex)
        {
            if (!HasCodeDraft)
            {
                XsltError problem = XsltError.FromException(ex, XsltStage.Save);
                // The location names the invoice XML when the error was classified at the
                // DocumentXml stage, otherwise the template. The current bytes let "go to line"
                // work until the document changes.
                ShowProblem(problem, "Kaydetme doğrulaması", problem.Stage == XsltStage.DocumentXml ? documentLabel.Text : document.GetFileName(), document.GetCurrentBytes());
            }
            ShowError(ex);
        }
        finally { busy = false; SetControlsEnabled(true); UpdateCommands(); }
    }
    private async Task ExportPdfAsync(PageLayout layout)
    {
        using SaveFileDialog dialog=new SaveFileDialog{Title="Belgeyi PDF olarak kaydet",AddExtension=true,DefaultExt="pdf",Filter="PDF belgesi (*.pdf)|*.pdf",FileName="fatura.pdf",OverwritePrompt=false};
        // The one overwrite flag drives both the confirmation prompt and File.Copy's overwrite
        // argument. The dialog's own prompt is off so the user is asked only once.
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;string destination=dialog.FileName;bool overwrite=File.Exists(destination);
        if(overwrite && !Confirm("PDF kaydet","Seçilen PDF dosyasının üzerine yazılacak.","Kaydet"))return;
        // The PDF is written to a temporary folder first, so an export failure leaves the
        // destination untouched. The workspace is disposed after the copy.
        using (TempWorkspace workspace=new TempWorkspace()){string temp=Path.Combine(workspace.GetPath(),"fatura.pdf");await previewer.ExportPdfAsync(temp,layout);File.Copy(temp,destination,overwrite);}
        SetStatus("PDF kaydedildi · " + Path.GetFileName(destination));
    }
}
