/*
 * Hosts the template editor window. It lists built-in and recent templates, loads one into a
 * TemplateDocument, renders it against an invoice XML in a WebView2 preview, and offers side tabs
 * for logo, stamp image, bank accounts, colours, font and columns, plus a Scintilla code tab.
 * Side-panel edits go through document.ApplyEdit, after which RefreshCustomization reloads the
 * controls from the document and RequestPreview queues a render. Shared flags keep this
 * consistent: suppressEvents and loadingControls mute change handlers while the code itself sets
 * controls, and logoDirty and bankDirty mark unapplied side-panel input. HasCodeDraft marks
 * unapplied editor text, busy blocks overlapping work, and diagnosticVersion tells a running
 * preview whether a newer problem was posted.
 */
#nullable disable
namespace App.Invoicing;

using App.Diagnostics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

internal sealed partial class TemplateEditorForm : Form
{
    /// <summary>
    /// These colours are static because the static control factories below, such as CreateLabel and
    /// CreateButton, use them.
    /// </summary>
    private static readonly Color InkColor = Color.FromArgb(16,45,68), MutedColor = Color.FromArgb(68,88,101), AccentColor = Color.FromArgb(0,110,126), SurfaceColor = Color.FromArgb(240,245,247);
    private readonly TabControl documentTabs = new TabControl{Dock=DockStyle.Fill,Name="DocumentTabs"};
    private readonly TabPage previewTab = new TabPage("Önizleme"), codeTab = new TabPage("XSLT Kodu");
    private readonly Label codeFeedback = CreateLabel("");
    private ScintillaNET.Scintilla codeEditor;
    private Button applyCodeButton, createCopyButton, selectLogoTargetButton, removeSignatureButton, resetColumnsButton, replaceBankImageButton;
    private Panel logoPanel, bankPanel, colorPanel;
    private Button addBankTableButton, saveButton, saveAsButton, undoButton, batchTestButton, printButton, pdfButton, browserButton;
    /// <summary>
    /// editorDocument and editorBytes record which document and which byte array the code editor's
    /// text was loaded from. LoadEditorText compares them to skip needless reloads.
    /// </summary>
    private TemplateDocument editorDocument, document;
    /// <summary>
    /// documentXml is the invoice XML the preview renders; until it is set, RefreshPreviewAsync
    /// returns at once.
    /// </summary>
    private byte[] editorBytes, documentXml;
    /// <summary>
    /// While this is true, code is setting the editor's text or save point: HasCodeDraft reads
    /// false, and the text and save-point handlers do nothing.
    /// </summary>
    private bool updatingEditor;
    private readonly ProfileStore profiles;
    private readonly RecentFiles recentFiles;
    private readonly TemplateSaver saver = new TemplateSaver();
    private readonly WebViewPreviewer previewer;
    /// <summary>
    /// Completed once at the end of OnShown with whether the first preview became ready.
    /// Asynchronous continuations keep awaiting code from running inside OnShown.
    /// </summary>
    private readonly TaskCompletionSource<bool> shownCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string dataDirectory, startupPath;
    private readonly Installation installation;
    /// <summary>
    /// pendingLogo holds an image string chosen by the user or taken from the embedded logo, and
    /// ReadLogoSettings writes it as ImageData. previewError replaces the generic preview message
    /// after WebView2 fails to start.
    /// </summary>
    private string documentKind, savePath, pendingLogo, previewError;
    /// <summary>
    /// previewRunning and previewRequested make RefreshPreviewAsync a single-runner loop.
    /// loadingControls mutes the dirty markers and the font and column handlers while controls are
    /// refilled. logoDirty and bankDirty mark side-panel input that has not yet been written into
    /// the document.
    /// </summary>
    private bool suppressEvents, shown, previewRunning, previewRequested, previewReady, busy, previewHasTemplate, loadingControls, logoDirty, bankDirty;
    private readonly ListBox templateList = new ListBox{Name="TemplateGallery"}, recentList = new ListBox{Name="RecentTemplates"};
    private readonly Label templateInfo = CreateLabel(""), documentLabel = CreateLabel("Belge XML'i seçilmedi."), statusLabel = CreateLabel(""), licenseLabel = CreateLabel(""), updatesLabel = CreateLabel(""), previewMessage = CreateLabel("Önizleme hazırlanıyor…");
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 webView = new Microsoft.Web.WebView2.WinForms.WebView2();
    private readonly ComboBox zoomBox = CreateChoice("60%","80%","100%","125%","150%"), logoAlignment = CreateChoice("Sol","Orta","Sağ"), bankSource = CreateChoice("Belge XML'inden","Sabit hesaplar");
    private readonly CheckBox originalCheck = new CheckBox { Text="Orijinal",AutoSize=true },
        keepAspectCheck = new CheckBox { Text="En-boy oranını koru",AutoSize=true },
        allowLocalLinks = new CheckBox { Text="Bu dosyanın yerel XSLT bağlantılarına izin ver",Height=35 };
    private readonly TabControl sideTabs = new TabControl();
    private TabPage signatureTab;
    private readonly PictureBox logoPreview = CreatePictureBox(92), signaturePreview = CreatePictureBox(120);
    private readonly NumericUpDown logoWidth = CreateNumber(20,600), logoHeight = CreateNumber(15,350);
    private readonly Label logoMessage = CreateLabel(""), signatureMessage = CreateLabel(""), bankMessage = CreateLabel(""), colorMessage = CreateLabel(""), fontMessage = CreateLabel("");
    private readonly TextBox bankXPath = new TextBox();
    private readonly DataGridView bankGrid = new DataGridView();
    /// <summary>
    /// There is one button per ThemeStyler.ColorLabels entry; the arrays from
    /// ThemeStyler.ReadColors are indexed the same way.
    /// </summary>
    private readonly Button[] colorButtons = new Button[ThemeStyler.ColorLabels.Length];
    private readonly ComboBox fontBox = new ComboBox {Name="DocumentFont",AccessibleName="Yazı tipi",DropDownStyle=ComboBoxStyle.DropDownList,MaxDropDownItems=16};
    private readonly CheckedListBox columnList = new CheckedListBox {Name="DocumentColumns",AccessibleName="Görünür sütunlar",CheckOnClick=true,IntegralHeight=false};
    private readonly Label columnMessage = CreateLabel("");
    /// <summary>
    /// Filled once in BuildAppearanceTab. RefreshFonts adds one to these indices because item 0 of
    /// fontBox is the template-default entry.
    /// </summary>
    private string[] installedFonts;
    private readonly ComboBox profileBox = new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList };
    private readonly TextBox profileName = new TextBox { MaxLength=70 };
    private readonly Label profileMessage = CreateLabel(""), problemTitle = CreateLabel(""), problemLocation = CreateLabel("");
    private readonly TabPage problemsTab = new TabPage("XSLT Hataları");
    private readonly TextBox problemText = new TextBox { Name="XsltProblemText",Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White,ForeColor=InkColor };
    /// <summary>
    /// The single problem currently shown on the problems tab, or null.
    /// </summary>
    private XsltError diagnostic;
    /// <summary>
    /// Incremented by every ShowProblem and ClearProblem, so a preview pass that took a snapshot
    /// can tell that the problem state changed while it awaited.
    /// </summary>
    private int diagnosticVersion;
    /// <summary>
    /// The XSLT bytes the problem refers to. CanGoToProblem compares them by reference with the
    /// current bytes.
    /// </summary>
    private byte[] diagnosticBytes;
    /// <summary>
    /// True when the problem came from parsing an unapplied editor draft rather than from the
    /// document's bytes.
    /// </summary>
    private bool diagnosticFromDraft;
    private Button goToProblemButton, copyProblemButton;
    /// <summary>
    /// The logo found in an invoice XML opened with "edit from XML". ShowDocument replaces it and
    /// RefreshLogo uses it as a fallback.
    /// </summary>
    private EmbeddedImage embeddedLogo;

    /// <summary>
    /// Stores are rooted in the given data folder, or the default editor folder. The layout is
    /// built here, but the WebView2 preview is only started in OnShown.
    /// </summary>
    internal TemplateEditorForm(string dataDirectory = null, string startupPath = null, Installation installation = null)
    {
        string root = dataDirectory ?? AppPaths.EditorDataFolder;
        this.dataDirectory = root;
        this.startupPath = startupPath;
        this.installation = installation ?? new Installation(root, "Norremex.DradeVio.Installation.v1");
        profiles = new ProfileStore(root);
        recentFiles = new RecentFiles(root);
        previewer = new WebViewPreviewer(webView, root);
        BuildLayout();
    }
    /// <summary>
    /// Editor text counts as a draft only once the editor exists, has been modified since its save
    /// point, and is not being set by code.
    /// </summary>
    private bool HasCodeDraft => !updatingEditor && (codeEditor?.Modified ?? false);
    internal Task<bool> PreviewReadyTask => shownCompletion.Task;
    internal WebViewPreviewer GetPreviewHost() => previewer;
    /// <summary>
    /// The code tab starts empty; OnTabSelected creates the editor the first time that tab is
    /// chosen.
    /// </summary>
    private Control BuildDocumentTabs()
    {
        previewTab.Controls.Add(BuildPreviewPanel());
        documentTabs.TabPages.Add(previewTab); documentTabs.TabPages.Add(codeTab);
        BuildProblemsTab();
        documentTabs.TabPages.Add(problemsTab);
        documentTabs.Selected += OnTabSelected;
        return documentTabs;
    }
    /// <summary>
    /// Creates the Scintilla editor lazily; on later calls it only reloads the text if needed. The
    /// native libraries are extracted and their folder set before the control is constructed, so it
    /// can load them.
    /// </summary>
    private void EnsureCodeEditor()
    {
        if (codeEditor != null) { LoadEditorText(false); return; }
        ScintillaNET.ScintillaNativeLibrary.SatelliteDirectory = RuntimeExtractor.ExtractComponents(dataDirectory, new[] { "Scintilla.dll", "Lexilla.dll" });
        ScintillaNET.Scintilla scintilla = new ScintillaNET.Scintilla
        {
            Dock = DockStyle.Fill, Name = "XsltCodeEditor", TabWidth = 2, UseTabs = false
        };
        try
        {
            scintilla.StyleResetDefault();
            scintilla.Styles[ScintillaNET.Style.Default].Font = "Consolas";
            scintilla.Styles[ScintillaNET.Style.Default].Size = 10;
            scintilla.Styles[ScintillaNET.Style.Default].BackColor = Color.White;
            scintilla.Styles[ScintillaNET.Style.Default].ForeColor = InkColor;
            // StyleClearAll copies the default style into every style, so the line-number and XML
            // colours must be set after it.
            scintilla.StyleClearAll();
            scintilla.LexerName = "xml";
            scintilla.Styles[ScintillaNET.Style.LineNumber].BackColor = SurfaceColor;
            scintilla.Styles[ScintillaNET.Style.LineNumber].ForeColor = MutedColor;
            scintilla.Margins[0].Type = ScintillaNET.MarginType.Number;
            // The line-number margin is sized to five digits in the line-number style, plus 12
            // pixels of padding.
            scintilla.Margins[0].Width = scintilla.TextWidth(ScintillaNET.Style.LineNumber,"99999") + 12;
            Color tagColor=Color.FromArgb(11,73,131), attributeColor=Color.FromArgb(115,45,132), stringColor=Color.FromArgb(153,51,29);
            scintilla.Styles[ScintillaNET.Style.Xml.Tag].ForeColor = tagColor;
            scintilla.Styles[ScintillaNET.Style.Xml.TagUnknown].ForeColor = tagColor;
            scintilla.Styles[ScintillaNET.Style.Xml.TagEnd].ForeColor = tagColor;
            scintilla.Styles[ScintillaNET.Style.Xml.Attribute].ForeColor = attributeColor;
            scintilla.Styles[ScintillaNET.Style.Xml.AttributeUnknown].ForeColor = attributeColor;
            scintilla.Styles[ScintillaNET.Style.Xml.DoubleString].ForeColor = stringColor;
            scintilla.Styles[ScintillaNET.Style.Xml.SingleString].ForeColor = stringColor;
            scintilla.Styles[ScintillaNET.Style.Xml.Comment].ForeColor = Color.FromArgb(32,110,73);
            scintilla.Styles[ScintillaNET.Style.Xml.CData].ForeColor = Color.FromArgb(44,102,104);
            scintilla.Styles[ScintillaNET.Style.Xml.Entity].ForeColor = attributeColor;
            scintilla.Styles[ScintillaNET.Style.Xml.XmlStart].ForeColor = tagColor;
            scintilla.Styles[ScintillaNET.Style.Xml.XmlEnd].ForeColor = tagColor;
        }
        catch { scintilla.Dispose(); throw; }
        codeEditor = scintilla;
        codeEditor.TextChanged += OnCodeTextChanged;
        codeEditor.SavePointLeft += OnSavePointLeft;
        codeEditor.SavePointReached += OnSavePointReached;
        codeEditor.KeyDown += OnCodeKeyDown;
        // Three rows: the apply button at 40 px, the editor filling the middle, and the feedback
        // label at 40 px.
        TableLayoutPanel host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        host.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
        host.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        host.RowStyles.Add(new RowStyle(SizeType.Absolute,40));
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(5,2,0,0) };
        applyCodeButton = CreateButton("Kodu uygula", OnApplyCode, true);
        applyCodeButton.Name = "ApplyXsltCode";
        actions.Controls.Add(applyCodeButton);
        host.Controls.Add(actions,0,0);
        host.Controls.Add(codeEditor,0,1);
        codeFeedback.Name = "XsltCodeFeedback";
        codeFeedback.Dock = DockStyle.Fill;
        codeFeedback.AutoSize=false;
        codeFeedback.Padding=new Padding(6,3,6,0);
        host.Controls.Add(codeFeedback,0,2);
        codeTab.Controls.Add(host);
        // The editor is filled only after it is placed, then UpdateCodeState applies read-only and
        // button state for the current flags.
        LoadEditorText(false);
        UpdateCodeState();
    }
    /// <summary>
    /// Skipped while code sets the text, so loading a document doesn't flash the draft hint.
    /// </summary>
    private void UpdateCodeFeedback()
    {
        if (updatingEditor) return;
        codeFeedback.ForeColor = MutedColor;
        codeFeedback.Text = HasCodeDraft ? "Kod taslağı hazır. Kodu uygula, Önizle veya Kaydet ile devam edin." : "";
        UpdateCommands();
    }
    private void LoadEditorText(bool force=false)
    {
        // Without force, a reload is skipped when the editor already shows this document and
        // either holds the user's draft or was filled from the same byte array. Array == compares
        // references, so any new array from GetCurrentBytes triggers a reload.
        if (codeEditor == null || document == null || (!force && editorDocument == document && (HasCodeDraft || editorBytes == document.GetCurrentBytes()))) return;
        updatingEditor = true;
        try
        {
            // Read-only is lifted so the text can be replaced; UpdateCodeState reapplies the lock
            // afterwards.
            codeEditor.ReadOnly = false;
            codeEditor.Text = document.GetXmlText();
            // Clearing undo history and setting a save point makes freshly loaded text count as no
            // draft, and stops Undo stepping back into the previous document's text.
            codeEditor.EmptyUndoBuffer();
            codeEditor.SetSavePoint();
            editorDocument = document; editorBytes = document.GetCurrentBytes();
            codeFeedback.Text = "";
        }
        finally { updatingEditor = false; }
    }
    /// <summary>
    /// Side tabs are disabled while a draft exists, so only one of the two editing routes changes
    /// the document at a time.
    /// </summary>
    private void UpdateCodeState()
    {
        LoadEditorText(false);
        sideTabs.Enabled = !HasCodeDraft;
        if (codeEditor == null) return;
        // The editor is locked while busy or while logo or bank input is unapplied; the user must
        // apply that input before editing code.
        bool locked = busy || logoDirty || bankDirty;
        codeEditor.ReadOnly = locked;
        applyCodeButton.Enabled = !locked && HasCodeDraft;
        if (!busy && (logoDirty || bankDirty))
        {
            codeFeedback.ForeColor = MutedColor;
            codeFeedback.Text = "Kod düzenlemeden önce bekleyen logo veya banka değişikliklerini uygulayın.";
        }
        else if (!HasCodeDraft && !busy && codeFeedback.Text.StartsWith("Kod düzenlemeden önce", StringComparison.Ordinal)) codeFeedback.Text = "";
    }
    /// <summary>
    /// Parses the editor text into the document. On failure it shows the problem marked as a draft
    /// problem, jumps to the line and rethrows, so callers such as SaveAsync stop.
    /// </summary>
    private void ApplyCodeDraft()
    {
        if (!HasCodeDraft) return;
        try { document.LoadFromText(codeEditor.Text); }
        catch(Exception ex) when (ex is XmlException || ex is InvalidDataException || ex is ArgumentException)
        {
            XsltError problem=XsltError.FromException(ex,XsltStage.XmlStructure,true);
            documentTabs.SelectedTab=codeTab; ShowProblem(problem,"Kod taslağı",document.GetFileName(),null,true); SelectProblemLine(problem); ShowCodeError(ex); throw;
        }
        // After a successful parse the editor's save point is moved, so the applied text is no
        // longer a draft, and editorBytes matches the new bytes.
        ClearProblem();
        updatingEditor = true;
        try { editorBytes=document.GetCurrentBytes(); codeEditor.SetSavePoint(); } finally { updatingEditor=false; }
        // Handlers are muted while Orijinal is unticked and the local-link option is reset, so
        // these changes don't each start their own preview.
        suppressEvents = true;
        originalCheck.Checked=false;
        // Local includes are allowed only for a template opened from a file that has includes; the
        // option is unticked otherwise.
        allowLocalLinks.Enabled = document.GetFilePath()!=null && document.GetStyleSheetInfo().GetHasIncludes();
        if(!allowLocalLinks.Enabled) allowLocalLinks.Checked=false;
        suppressEvents=false;
        // The side panels are rebuilt from the new XSLT and any unapplied logo or bank input is
        // discarded.
        RefreshCustomization(false,false);
        codeFeedback.ForeColor = AccentColor;
        codeFeedback.Text = "Kod uygulandı. Fatura önizlemesi yenileniyor.";
        SetStatus("XSLT kodu uygulandı.");
    }
    private void ShowCodeError(Exception error)
    {
        // Does nothing before the code editor exists, because the feedback label lives on the code
        // tab.
        if (codeEditor == null) return;
        codeFeedback.ForeColor = Color.Firebrick;
        codeFeedback.Text = XsltTransformer.DescribeError(error);
    }
    private async Task ApplyAndPreviewAsync()
    {
        try
        {
            // A parse error stops here, before the tab switch; the code tab stays selected, and
            // the status bar shows the error.
            ApplyCodeDraft(); documentTabs.SelectedTab = previewTab; await RefreshPreviewAsync();
        }
        catch (Exception ex) { ShowError(ex); }
    }
    /// <summary>
    /// Order matters. Lists are filled first, then selecting index 0 raises SelectedIndexChanged,
    /// which opens that template, and then any startup file is opened. Previews requested so far
    /// are ignored because shown is still false.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Run(LoadRecentTemplates); Run(LoadProfiles);
        templateList.SelectedIndex = 0;
        if (startupPath != null) OpenTemplate(startupPath);
        try
        {
            // WebView2 start-up failures are logged and kept in previewError; the form stays
            // usable and the preview shows that message.
            await previewer.InitializeAsync(); ApplyZoom();
        }
        catch (Exception ex) { EditorLog.WriteLog("", ex); previewError = ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException ? "Microsoft Edge WebView2 Runtime bulunamadı." : "WebView2 önizlemesi başlatılamadı. Teknik günlük klasörünü kontrol edin."; }
        // Only now can previews run; one render follows for whatever document the earlier steps
        // opened.
        shown = true;
        await RefreshPreviewAsync();
        shownCompletion.TrySetResult(previewReady);
    }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing is refused while a save, print or render runs or before OnShown has finished;
        // otherwise unsaved work needs confirmation.
        if (busy || previewRunning || !shown) { e.Cancel = true; SetStatus("İşlem tamamlandıktan sonra pencereyi kapatabilirsiniz.",false); }
        else if (!ConfirmDiscard()) e.Cancel = true;
        base.OnFormClosing(e);
    }
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The previewer and both preview images are released here; SetImage(null) disposes the
        // previous images.
        previewer.Dispose();
        SetImage(logoPreview,null); SetImage(signaturePreview,null);
        // The stamp tab is disposed by hand only when it is not in sideTabs, because a detached
        // tab is not disposed with the form.
        if(signatureTab.Parent==null) signatureTab.Dispose();
        base.OnFormClosed(e);
    }
    private void OnTemplateSelected()
    {
        // Selections made by code are ignored through suppressEvents.
        if (!suppressEvents && templateList.SelectedItem is InvoiceTemplate template) Run(() =>
        {
            // If the user keeps the current work, the list is pointed back at the open document's
            // template so that it matches what is shown.
            if(!ConfirmDiscard()){ suppressEvents=true; templateList.SelectedItem = document?.GetTemplate(); suppressEvents=false; return; }
            ShowDocument(TemplateDocument.FromTemplate(template),false);
        });
    }
    private void CreateEditableCopy() => Run(() =>
    {
        // Only a GİB template that is not already a library copy can be copied, and only after the
        // user agrees to discard unsaved work.
        if (document?.GetTemplate()?.IsGib() != true || document.IsFromLibrary() || !ConfirmDiscard()) return;
        ShowDocument(TemplateDocument.FromEditableCopy(document.GetTemplate()),false);
        SetStatus("Düzenlenebilir GİB kopyası hazır. Ayrı bir XSLT dosyası olarak kaydedebilirsiniz.");
    });

    private void ChooseTemplateFile()
    {
        using OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "XSLT şablonu aç", Filter = "XSLT şablonları (*.xslt;*.xsl)|*.xslt;*.xsl", CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) OpenTemplate(dialog.FileName);
    }
    private void OpenTemplate(string path) => Run(() =>
    {
        if (!ConfirmDiscard()) return;
        TemplateDocument opened;
        // Read and parse errors are shown at the XmlStructure stage, then rethrown so Run also
        // reports them and the current document stays open.
        try { opened = TemplateDocument.FromFile(path); }
        catch (Exception ex) when (ex is XmlException || ex is InvalidDataException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        { ShowProblem(XsltError.FromException(ex,XsltStage.XmlStructure),"Şablon açma",Path.GetFileName(path),null); throw; }
        ShowDocument(opened);
        // The file joins the recent list only after it opened successfully.
        recentFiles.Add(path);
        LoadRecentTemplates();
    });
    private void ShowDocument(TemplateDocument opened, bool fromXml=false, EmbeddedImage logo = null)
    {
        ArchiveStampImage stamp = ArchiveStampImage.Detect(opened.GetCurrentDocument());
        // For templates opened on their own (not from an invoice XML) with XSLT version three or
        // lower, a complete stamp image with a select is wrapped in a div as an edit to the
        // document.
        bool stampMoved = !fromXml && opened.GetStyleSheetInfo().IsVersionAtMostThree() && stamp?.HasSelect==true && stamp.IsComplete;
        if (stampMoved) opened.ApplyEdit(xml => ArchiveStampImage.Detect(xml).WrapInStampDiv());
        ClearProblem();
        if(documentTabs.SelectedTab==problemsTab) documentTabs.SelectedTab=previewTab;
        // savePath is cleared so the first Save asks for a new file name.
        document = opened; embeddedLogo=logo; savePath = null; suppressEvents = true;
        // Library copies leave the template list without a selection.
        templateList.SelectedItem = opened.IsFromLibrary() ? null : opened.GetTemplate();
        originalCheck.Checked=false; allowLocalLinks.Checked=false;
        allowLocalLinks.Enabled = opened.GetFilePath()!=null && opened.GetStyleSheetInfo().GetHasIncludes();
        suppressEvents=false;
        if (!fromXml)
        {
            bool keepDocument = false;
            // The current invoice XML is kept only if the user loaded it from a file (Tag is not a
            // template) and its kind matches the new template's, or the template's kind is
            // unknown. Otherwise a matching sample replaces it.
            if (documentXml!=null && !(documentLabel.Tag is InvoiceTemplate))
            {
                string kind = GetDocumentKind(opened);
                keepDocument = kind==null || documentKind==kind;
            }
            if (!keepDocument) UseSampleDocument();
        }
        RefreshCustomization(false,false);
        StylesheetInfo info=opened.GetStyleSheetInfo();
        // The status is marked as an error for stylesheets newer than version three, because
        // preview and validated save are unavailable for them.
        SetStatus(stampMoved ? "Kaşe-imza görseli başlığa taşındı." : info.IsVersionAtMostThree()
            ? fromXml ? "Belge ve gömülü XSLT açıldı." : "Şablon açıldı."
            : "XSLT "+info.GetVersion()+" dosyası açıldı. Bu sürüm için önizleme ve doğrulanmış kayıt kullanılamıyor.", !info.IsVersionAtMostThree());
        RequestPreview();
    }
    private bool ConfirmDiscard()
    {
        // Committing an open grid cell first lets CellValueChanged set bankDirty before the check.
        bankGrid.EndEdit();
        // No prompt is shown when nothing is open or nothing is pending: no unsaved document
        // changes, no unapplied logo or bank input, no code draft.
        return document==null || (!document.HasUnsavedChanges() && !(logoDirty || bankDirty || HasCodeDraft)) || Confirm("Kaydedilmemiş değişiklikler", "Geçerli şablonda kaydedilmemiş değişiklikler var. Devam ederseniz bu değişiklikler atılır.", "Devam et");
    }
    private void ChooseDocument()
    {
        using OpenFileDialog dialog = new OpenFileDialog { Title = "Belge XML'i aç", Filter = "e-Belge XML dosyaları (*.xml)|*.xml", CheckFileExists = true };
        if (dialog.ShowDialog(this) == DialogResult.OK) Run(() => LoadDocument(dialog.FileName));
    }
    private void LoadDocument(string path)
    {
        byte[] xml; string kind;
        try { xml=DocumentKind.LoadDocumentBytes(path,out kind); }
        catch (Exception ex) when (ex is XmlException || ex is InvalidDataException || ex is IOException || ex is UnauthorizedAccessException)
        { ShowProblem(XsltError.FromException(ex,XsltStage.DocumentXml),"Belge açma",Path.GetFileName(path),null); throw; }
        // If the new XML's kind differs from the open template's, the first catalog template of
        // that kind replaces it; an unknown current kind never triggers a switch.
        TemplateDocument replacement=null; string currentKind=GetDocumentKind(document);
        if(currentKind!=null && currentKind!=kind)
        {
            InvoiceTemplate match = TemplateCatalog.GetAll().FirstOrDefault(template=>template.GetKind()==kind);
            if(match==null) throw new InvalidDataException("Bu belge türü için lisansınızda bir şablon bulunmuyor.");
            // Declining the discard prompt leaves both the template and the previous invoice XML
            // unchanged.
            if(!ConfirmDiscard()) return;
            replacement=TemplateDocument.FromTemplate(match);
        }
        // A null Tag marks the XML as user-loaded. ShowDocument(replacement) then keeps it, since
        // the replacement's kind equals the stored documentKind.
        documentXml = xml; documentKind = kind; documentLabel.Tag = null; documentLabel.Text = Path.GetFileName(path);
        if (replacement != null) {ShowDocument(replacement);return;} RequestPreview();
    }
    private void OpenBatchTest() => Run(() =>
    {
        if (document == null || busy) return;
        // The batch test runs against the original or the working bytes, following the Orijinal
        // checkbox, and is told when unapplied edits are not included.
        bool original = originalCheck.Checked;
        byte[] xslt = original ? document.GetOriginalBytes() : document.GetCurrentBytes();
        string label = original ? "Orijinal şablon" : "Çalışma kopyası";
        bool pending = !original && (HasCodeDraft || logoDirty || bankDirty);
        using (BatchTestForm dialog = new BatchTestForm(document.GetFileName(), label, pending, xslt, GetDocumentKind(document), GetLocalLinkFolder()))
        {
            DialogResult result = dialog.ShowDialog(this);
            // OK means the user chose a file to open: it becomes the preview's invoice XML through
            // LoadDocument.
            if (result == DialogResult.OK)
            {
                documentTabs.SelectedTab = previewTab;
                LoadDocument(dialog.GetSelectedXmlPath());
                return;
            }
            // Retry means the user chose a failed result: it is shown on the problems tab with the
            // bytes that were tested.
            if (result == DialogResult.Retry)
            {
                string name = Path.GetFileName(dialog.GetSelectedXmlPath());
                string location = dialog.GetSelectedResult().Stage == XsltStage.DocumentXml ? name : document.GetFileName();
                ShowProblem(dialog.GetSelectedResult(), "Toplu test · " + name, location, xslt, false);
                documentTabs.SelectedTab = problemsTab;
                SetStatus(dialog.GetSelectedResult().Message, true);
            }
        }
    });
    private void LoadSample() => Run(() => { UseSampleDocument(); RequestPreview(); });

    private void UseSampleDocument()
    {
        // The sample comes from the catalog entry matched to the open document and sets the XML,
        // its kind, and Tag, which marks the XML as a sample.
        InvoiceTemplate sample = TemplateCatalog.FindSampleTemplate(document);
        documentXml=TemplateCatalog.ReadResourceBytes(sample.GetSampleFileName()); documentKind=sample.GetKind();
        documentLabel.Tag=sample;
        // The label keeps the display name only up to its first '·'; for example "A · B" becomes
        // "A".
        documentLabel.Text="Örnek · "+sample.GetDisplayName().Split('·')[0].Trim();
    }
    /// <summary>
    /// Uses the template's kind when there is one, otherwise a document attribute read from the
    /// XSLT; a null source reaches ReadDocumentAttribute as null.
    /// </summary>
    private static string GetDocumentKind(TemplateDocument source) => source?.GetTemplate() != null ? source.GetTemplate().GetKind() : DocumentKind.ReadDocumentAttribute(source?.GetCurrentDocument());
    /// <summary>
    /// Fire-and-forget. Before OnShown finishes, the request is dropped, and OnShown renders once
    /// itself.
    /// </summary>
    private void RequestPreview() { if (shown) _=RefreshPreviewAsync(); }
    /// <summary>
    /// Coalesces renders. Every call sets previewRequested, but only the first caller runs the
    /// loop. Each pass snapshots the document, the XML, the Orijinal flag and diagnosticVersion.
    /// After each await, a newer request restarts the loop with fresh inputs and drops the stale
    /// result, so three edits during one slow transform cost one extra pass.
    /// </summary>
    private async Task RefreshPreviewAsync()
    {
        // Calls made while busy or without a document or XML return before setting
        // previewRequested, so they are not queued.
        if (!shown || busy || document == null || documentXml == null) return;
        // previewReady is cleared at once so that Print and PDF stay disabled until this render
        // finishes.
        previewRequested=true; previewReady=false; UpdateCommands();
        if (previewRunning) return; previewRunning = true;
        try
        {
            while(previewRequested)
            {
                previewRequested=false;
                TemplateDocument current = document;
                byte[] xml=documentXml; bool original=originalCheck.Checked;
                byte[] xslt = original ? current.GetOriginalBytes() : current.GetCurrentBytes();
                bool transformed = false;
                // If a problem is shown or cleared during this pass, the counter moves on, and
                // this pass neither clears nor replaces that newer problem.
                int version = diagnosticVersion;
                previewMessage.Text = "Belge hazırlanıyor…"; previewMessage.Visible=true; browserButton.Visible=false;
                try
                {
                    byte[] html = await XsltTransformer.TransformAsync(xslt,xml,GetLocalLinkFolder(),default);
                    transformed = true;
                    if (previewRequested) continue;
                    previewHasTemplate = current.GetTemplate()!=null;
                    // Script hashes are passed only for template-backed previews of GİB templates
                    // or of manually edited working copies; other previews get null.
                    bool trustedScripts = previewHasTemplate && (current.GetTemplate().IsGib() || (!original && current.GetHasManualEdits()));
                    await previewer.LoadHtmlAsync(html,previewHasTemplate,trustedScripts ? current.GetScriptHashes() : null);
                    if (previewRequested) continue;
                    previewReady = previewer.IsReady;
                    // The problem panel is cleared only if no draft exists and no newer problem
                    // appeared during the pass.
                    if(!HasCodeDraft && version == diagnosticVersion) ClearProblem();
                    // The browser button appears only when WebView2 isn't ready, a template backs
                    // the preview, and no script hashes were passed.
                    previewMessage.Visible = !previewReady; browserButton.Visible = !previewer.IsReady && previewHasTemplate && !trustedScripts;
                    if (current.GetHasManualEdits() && !original && codeEditor!=null && !HasCodeDraft && previewer.IsReady) codeFeedback.Text="Kod uygulandı. Önizleme hazır.";
                    if(!previewer.IsReady){previewMessage.Text=previewError ?? "WebView2 önizlemesi kullanılamıyor.";SetStatus(previewMessage.Text,true);}
                }
                catch (Exception ex)
                {
                    // Errors from a pass that a newer request superseded are ignored; the loop
                    // simply runs again.
                    if (!previewRequested)
                    {
                        ShowError(ex);
                        // Only transform failures (transformed still false) reach the problems
                        // tab, and only when no draft or newer problem exists. Failures of the
                        // WebView load only update the message.
                        if(!transformed && !HasCodeDraft && version==diagnosticVersion)
                        {
                            XsltError problem=XsltError.FromException(ex,XsltStage.Transform);
                            ShowProblem(problem,"Önizleme",problem.Stage==XsltStage.DocumentXml?documentLabel.Text:current.GetFileName(),xslt,false);
                        }
                        if (current.GetHasManualEdits() && !original && !HasCodeDraft) ShowCodeError(ex);
                        previewMessage.Text = XsltTransformer.DescribeError(ex);
                    }
                }
                finally { UpdateCommands(); }
            }
        }
        finally { previewRunning = false; }
    }
    private async Task PrintOrExportAsync(bool print)
    {
        // Print and export need a finished preview, no running work, and no draft, so the output
        // matches the applied document.
        if (!previewReady || busy || previewRunning || HasCodeDraft) return;
        busy = true; SetControlsEnabled(false);
        try
        {
            try
            {
                // Reads the page layout from the preview, using the document's paper size
                // (following Orijinal) and the catalog template's paper size when there is one.
                PageLayout layout = await previewer.ReadPageLayoutAsync(document.GetPaperSize(originalCheck.Checked), document.GetTemplate()?.GetPaperSize());
                using (PrintDialogForm dialog = new PrintDialogForm(layout, print))
                {
                    // Cancelling returns through the outer finally, which re-enables the controls.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    if (print)
                    {
                        SetStatus("");
                        await previewer.PrintAsync(dialog.SelectedLayout, dialog.SelectedPrinter, dialog.Copies, dialog.PageRange);
                        SetStatus("Belge yazıcıya gönderildi · " + dialog.SelectedPrinter);
                    }
                    else await ExportPdfAsync(dialog.SelectedLayout);
                }
            }
            catch (Exception ex) { ShowError(ex); }
        }
        finally { busy = false; SetControlsEnabled(true); UpdateCommands(); }
    }
    private void ShowThirdPartyNotices() => Run(() =>
    {
        using Stream stream = TemplateCatalog.OpenResource("Third-Party-Notices.txt");
        using StreamReader reader = new StreamReader(stream);
        using Form dialog = new Form { Text = "Üçüncü taraf lisansları", Icon = AppInfo.GetIcon(), StartPosition = FormStartPosition.CenterParent, Font = Font,
            ForeColor = InkColor, BackColor = Color.White, ClientSize = new Size(680, 430), FormBorderStyle = FormBorderStyle.FixedDialog,
            ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false, Padding = new Padding(12) };
        TextBox text = new TextBox { Text = reader.ReadToEnd(), Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
        // Escape, Enter and the button all close the dialog through the same handler.
        Button close = CreateButton("Kapat", (_, _) => dialog.DialogResult = DialogResult.Cancel);
        actions.Controls.Add(close);
        dialog.Controls.Add(text); dialog.Controls.Add(actions);
        dialog.CancelButton = close; dialog.AcceptButton = close; dialog.ActiveControl = close;
        dialog.ShowDialog(this);
    });
    private void ShowAbout() => Run(() =>
    {
        using (AboutForm about = new AboutForm(previewer.BrowserVersion))
        {
            // Retry from the about dialog means the user asked to open activation.
            if (about.ShowDialog(this) != DialogResult.Retry) return;
        }
        ShowActivation();
    });
    private void ShowActivation()
    {
        installation.ReadActivation(out License license, out string code, out ActivationInfo info);
        // CanChangeLicense lets the activation dialog ask whether replacing the licence may drop
        // the open template.
        using (ActivationForm dialog=new ActivationForm(installation,info,code,CanChangeLicense))
        {
            if(dialog.ShowDialog(this)!=DialogResult.OK) return;
            LicenseValidator.Current = dialog.ActivatedLicense;
        }
        InvoiceTemplate[] templates=TemplateCatalog.GetAll();
        // External files (no template) keep their state; a catalog template that the new licence
        // no longer lists is replaced by the first listed one.
        bool keepSelection=document?.GetTemplate()==null || templates.Contains(document.GetTemplate());
        suppressEvents=true;
        // suppressEvents stops the list rebuild from reopening templates through
        // OnTemplateSelected.
        try { templateList.Items.Clear(); templateList.Items.AddRange(templates); templateList.SelectedItem=keepSelection ? document?.GetTemplate() : null; }
        finally { suppressEvents=false; }
        if(!keepSelection) ShowDocument(TemplateDocument.FromTemplate(templates[0]),false);
        UpdateLicenseLabels(); SetStatus("Lisans güncellendi.");
    }
    /// <summary>
    /// Allowed without a prompt when no catalog template is open or the licence covers its folder;
    /// otherwise the user must agree to discard.
    /// </summary>
    private bool CanChangeLicense(License license) => document?.GetTemplate() == null || license.AllowsTemplate(document.GetTemplate().GetFolderName()) || ConfirmDiscard();
    private void UpdateLicenseLabels()
    {
        License license=LicenseValidator.Current;
        licenseLabel.Text=license.Customer+" · Süresiz kullanım";
        // The update entitlement date is shown as day.month.year.
        updatesLabel.Text="Güncelleme hakkı "+license.UpdatesThrough.ToString("dd.MM.yyyy");
    }
    private void UndoChange() => Run(() =>
    {
        // A draft is undone in the editor itself; when Scintilla has nothing left to undo, a
        // forced reload drops the draft entirely.
        if (HasCodeDraft)
        {
            if (codeEditor.CanUndo) codeEditor.Undo(); else LoadEditorText(true);
            UpdateCommands();
            return;
        }
        // If logo or bank input is unapplied, the first Undo only discards that input, after
        // confirmation. RefreshCustomization reloads it from the document, and the document is not
        // undone.
        if ((logoDirty || bankDirty) && !Confirm("Uygulanmamış ayarlar", "Uygulanmamış alanlar geri alma sırasında temizlenir.", "Geri al")) return;
        if (!logoDirty && !bankDirty) document?.Undo();
        RefreshCustomization(false,false);
        SetStatus("Son değişiklik geri alındı.");
        RequestPreview();
    });
    /// <summary>
    /// Local include resolution uses the template's own folder, and only while the checkbox is on
    /// and the template came from a file.
    /// </summary>
    private string GetLocalLinkFolder() => allowLocalLinks.Checked && document?.GetFilePath() != null ? Path.GetDirectoryName(document.GetFilePath()) : null;
    private void ApplyZoom()
    {
        // The factors follow zoomBox's items, so index 2 (100%) gives 1.0; no selection leaves the
        // zoom alone.
        if (zoomBox.SelectedIndex>=0) previewer.SetZoomFactor(new[]{.6,.8,1,1.25,1.5}[zoomBox.SelectedIndex]);
    }
    private void SetControlsEnabled(bool enabled)
    {
        // Controls[0] is the root table from BuildLayout. Every row is toggled except that, in the
        // footer, the status label itself stays enabled.
        foreach(Control control in Controls[0].Controls) if(control!=statusLabel.Parent) control.Enabled=enabled; else foreach(Control child in control.Controls) if(child!=statusLabel) child.Enabled=enabled;
    }
    /// <summary>
    /// Recomputes every command's state and the title from the current flags; nearly every state
    /// change calls it.
    /// </summary>
    private void UpdateCommands()
    {
        UpdateCodeState();
        createCopyButton.Visible = (document?.GetTemplate()?.IsGib() ?? false) && !document.IsFromLibrary();
        createCopyButton.Enabled = !busy;
        goToProblemButton.Enabled = CanGoToProblem();
        batchTestButton.Enabled = !busy && document != null;
        // Save is also enabled with a draft, because applying the draft may change the version;
        // SaveAsync checks the version again afterwards.
        saveButton.Enabled = saveAsButton.Enabled = !busy && ((document?.GetStyleSheetInfo().IsVersionAtMostThree() ?? false) || HasCodeDraft);
        undoButton.Enabled = !busy && ((document?.CanUndo() ?? false) || logoDirty || bankDirty || HasCodeDraft);
        printButton.Enabled = pdfButton.Enabled = !busy && previewReady && !HasCodeDraft;
        // The title gets an asterisk for unsaved document changes, unapplied side-panel input, or
        // a code draft.
        Text = document == null ? "NORREMEX XSLT Editor" : "NORREMEX XSLT Editor — " + document.GetFileName() + (document.HasUnsavedChanges() || logoDirty || bankDirty || HasCodeDraft ? " *" : "");
    }
    private void LoadRecentTemplates()
    {
        recentList.Items.Clear();
        foreach (string path in recentFiles.Load()) recentList.Items.Add(new TemplateListItem(path));
    }
    private void LoadProfiles()
    {
        // The previous profile name is selected again after the list is refilled.
        string selected = profileBox.SelectedItem as string;
        profileBox.Items.Clear(); profileBox.Items.AddRange(profiles.ListProfiles());
        profileBox.SelectedItem = selected;
    }
    private void SaveProfile() => Run(() =>
    {
        if (document == null) return;
        string name = profileName.Text.Trim();
        // An existing name, compared ignoring case, is overwritten only after confirmation.
        if (profiles.ListProfiles().Contains(name, StringComparer.OrdinalIgnoreCase) && !Confirm("Profil kaydet", "Mevcut profil ayarlarının üzerine yazılacak.", "Kaydet")) return;
        // Pending logo and bank input are written into the document first, so the saved profile
        // includes them.
        ApplyPendingChanges();
        profiles.SaveProfile(ProfileStore.ReadProfile(name, document));
        LoadProfiles();
        profileBox.SelectedItem = name;
        profileMessage.Text = "Profil kaydedildi.";
    });
    private void LoadProfile() => Run(() =>
    {
        string name = document == null ? null : profileBox.SelectedItem as string;
        if (name == null) { profileMessage.Text = "Önce bir şablon ve profil seçin."; return; }
        if ((logoDirty || bankDirty || HasCodeDraft) && !Confirm("Uygulanmamış ayarlar", "Profil yüklenince uygulanmamış alanlar temizlenir.", "Profili yükle")) return;
        // ApplyProfile edits the document and returns the message to show. Forcing LoadEditorText
        // then replaces any draft with the new bytes.
        profileMessage.Text = ProfileStore.ApplyProfile(profiles.LoadProfile(name), document);
        LoadEditorText(true);
        RefreshCustomization(false,false);
        RequestPreview();
    });
    private void Run(Action action, Label feedback = null)
    {
        // Exceptions become a status-bar error and optionally a panel message; anything the action
        // already changed stays changed.
        try { action(); }
        catch(Exception ex) { ShowError(ex,feedback); }
    }
    private void ShowError(Exception error, Label feedback = null)
    {
        EditorLog.WriteLog("", error);
        string message=XsltTransformer.DescribeError(error);
        if(feedback!=null) feedback.Text=message;
        SetStatus(message,true);
    }
    private void SetStatus(string message,bool isError=false)
    {
        statusLabel.ForeColor = isError ? Color.Firebrick : AccentColor;
        statusLabel.Text = message;
    }
    private bool Confirm(string title, string message, string action)
    {
        using Form dialog=new Form { Text=title, Icon=AppInfo.GetIcon(), StartPosition=FormStartPosition.CenterParent,
            Font=Font,ForeColor=InkColor,BackColor=Color.White,FormBorderStyle=FormBorderStyle.FixedDialog,
            MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,ClientSize=new Size(480,244) };
        // Newlines become Environment.NewLine so the multiline TextBox breaks the lines.
        TextBox text=new TextBox { Text=message.Replace("\n",Environment.NewLine),Multiline=true,ReadOnly=true,
            BorderStyle=BorderStyle.None,BackColor=Color.White,ForeColor=InkColor,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,
            Margin=new Padding(10) };
        FlowLayoutPanel actions=new FlowLayoutPanel { FlowDirection=FlowDirection.RightToLeft,Dock=DockStyle.Bottom,Height=44,Padding=new Padding(4) };
        Button cancel=CreateButton("Vazgeç",(_,_)=>dialog.DialogResult=DialogResult.Cancel,false);
        Button proceed=CreateButton(action,(_,_)=>dialog.DialogResult=DialogResult.OK,true);
        actions.Controls.Add(cancel); actions.Controls.Add(proceed);
        dialog.Padding=new Padding(12);dialog.Controls.Add(text);dialog.Controls.Add(actions);
        // Enter confirms, Escape cancels, and the confirm button starts focused.
        dialog.AcceptButton=proceed;dialog.CancelButton=cancel;dialog.ActiveControl=proceed;
        return dialog.ShowDialog(this) == DialogResult.OK;
    }
    private static void SetImage(PictureBox box, Image image)
    {
        // The box owns each image it is given: the previous one is disposed once it is replaced.
        Image old=box.Image; box.Image = image; old?.Dispose();
    }
    private void EditFromXml() => Run(() =>
    {
        string path = ChooseXml("Düzenlenecek belge XML'ini seç");
        if (path != null) OpenDocument(path);
    });

    /// <summary>
    /// Reads an invoice XML and chooses its embedded XSLT, prompting when there are several. The
    /// logo comes from the XSLT itself, else from images in the XML: one is used directly, several
    /// prompt, and cancelling aborts. Discard is confirmed only after these choices.
    /// </summary>
    internal void OpenDocument(string path)
    {
        byte[] xml = XmlDocuments.ReadFileBytes(path);
        XDocument parsed=XmlDocuments.LoadXmlBytes(xml);
        string kind = DocumentKind.DetectDocumentKind(parsed);
        XsltResource selected = ChooseEmbeddedXslt(EmbeddedXslt.ReadResources(parsed,path,out int failed),failed);
        if(selected==null) return;
        TemplateDocument opened=TemplateDocument.FromSource(selected);
        EmbeddedImage logo=ImageExtractor.ResolveLogo(opened.GetCurrentDocument(),opened.GetFileName());
        if(logo==null)
        {
            EmbeddedImage[] images=ImageExtractor.CollectImages(parsed,new[]{selected});
            if(images.Length>1){logo=ChooseImage(images,"Seç","Firma logosunu seç");if(logo==null) return;}
            else if(images.Length==1) logo=images[0];
        }
        if(!ConfirmDiscard()) return;
        // The editor is created before the document is shown, so its text loads alongside it.
        EnsureCodeEditor();
        // The XML is stored before ShowDocument and passed as fromXml, so no sample replaces it
        // and the stamp is not moved.
        documentXml=xml; documentKind=kind; documentLabel.Tag=null; documentLabel.Text=Path.GetFileName(path); documentTabs.SelectedTab=previewTab;
        ShowDocument(opened,true,logo);
    }
    private void ExtractXslt() => Run(() =>
    {
        string path = ChooseXml("Gömülü XSLT için belge XML'ini seç");
        if (path == null) return;
        XsltResource selected = ChooseEmbeddedXslt(EmbeddedXslt.ReadResources(XmlDocuments.LoadXmlBytes(XmlDocuments.ReadFileBytes(path)), path, out int failed), failed);
        if (selected == null) return;
        using (SaveFileDialog dialog = new SaveFileDialog { Title = "Gömülü XSLT'yi kaydet", FileName = selected.Name(), Filter = "XSLT şablonu (*.xslt)|*.xslt|XSL şablonu (*.xsl)|*.xsl",
            FilterIndex = selected.Name().EndsWith(".xsl", StringComparison.OrdinalIgnoreCase) ? 2 : 1, AddExtension = true, CheckPathExists = true, OverwritePrompt = false })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // TemplateSaver.ValidateOutputPath checks the chosen path against the source XML
            // before anything is written.
            string target = TemplateSaver.ValidateOutputPath(path, dialog.FileName);
            // The open template's own file cannot be the extraction target.
            if (PathComparer.IsSamePath(document?.GetFilePath(), target)) throw new IOException("Açık şablonun üzerine kaydedilemez. Farklı bir dosya seçin.");
            byte[] existing = File.Exists(target) ? XmlDocuments.ReadFileBytes(target) : null;
            if (existing != null && !Confirm("XSLT kaydet", "Seçilen XSLT dosyasının üzerine yazılacak.", "Kaydet")) return;
            TemplateSaver.Save(selected, path, target, existing);
            // The status also reports how many XSLT attachments could not be read.
            SetStatus("XSLT çıkarıldı · " + Path.GetFileName(target) + (failed == 0 ? "" : " · Okunamayan XSLT eki: " + failed));
        }
    });
    private void ExtractLogo() => Run(() =>
    {
        string path = ChooseXml("Firma logosu için belge XML'ini seç");
        if (path == null) return;
        EmbeddedImage[] images = ImageExtractor.ExtractImages(path);
        if (images.Length == 0) throw new InvalidDataException("Seçilen XML'de kaydedilebilir bir firma logosu bulunamadı.");
        EmbeddedImage selected = ChooseImage(images, "Kaydet…", "Firma logosunu seç");
        if (selected == null) return;
        // The filter follows the image's extension: PNG, GIF, and JPEG for anything else.
        string filter = selected.Extension() == ".png" ? "PNG görseli (*.png)|*.png" : selected.Extension() == ".gif" ? "GIF görseli (*.gif)|*.gif" : "JPEG görseli (*.jpg;*.jpeg)|*.jpg;*.jpeg";
        using SaveFileDialog dialog = new SaveFileDialog { Title = "Firma logosunu kaydet", FileName = Path.GetFileNameWithoutExtension(path) + "-logo" + selected.Extension(),
            Filter = filter, DefaultExt = selected.Extension().TrimStart('.'), AddExtension = true, CheckPathExists = true, OverwritePrompt = false };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string target = dialog.FileName;
        byte[] existing = File.Exists(target) ? XmlDocuments.ReadFileBytes(target) : null;
        if (existing != null && !Confirm("Firma logosunu kaydet", "Seçilen görsel dosyasının üzerine yazılacak.", "Kaydet")) return;
        selected.SaveTo(path, target, existing);
        SetStatus("Firma logosu çıkarıldı · " + Path.GetFileName(target));
    });
    private string ChooseXml(string title)
    {
        using OpenFileDialog dialog = new OpenFileDialog { Title = title, Filter = "XML belgeleri (*.xml)|*.xml", CheckFileExists = true };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }
    private EmbeddedImage ChooseImage(EmbeddedImage[] images, string acceptText = "Kaydet…", string title = "Firma logosunu seç")
    {
        using Form chooser = new Form { Text = title, Icon = AppInfo.GetIcon(), StartPosition = FormStartPosition.CenterParent, Font = Font,
            ForeColor = InkColor, BackColor = Color.White, Padding = new Padding(12), ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(590, 300) };
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        ListBox options = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
        PictureBox preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        options.Items.AddRange(images);
        // Each selection decodes a new bitmap, and SetImage disposes the previous one; the finally
        // below releases the last.
        options.SelectedIndexChanged += (_, _) => SetImage(preview, (options.SelectedItem as EmbeddedImage)?.ToBitmap());
        options.DoubleClick += (_, _) => chooser.DialogResult = DialogResult.OK;
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        Button accept=CreateButton(acceptText,(_,_)=>chooser.DialogResult=DialogResult.OK,true), cancel=CreateButton("Vazgeç",(_,_)=>chooser.DialogResult=DialogResult.Cancel,false);
        actions.Controls.Add(cancel); actions.Controls.Add(accept);
        root.Controls.Add(options, 0, 0); root.Controls.Add(preview, 1, 0); root.Controls.Add(actions, 0, 1); root.SetColumnSpan(actions, 2);
        chooser.Controls.Add(root); chooser.AcceptButton = accept; chooser.CancelButton = cancel;
        // Selecting index 0 first fills the preview. Cancelling returns null.
        try { options.SelectedIndex = 0; return chooser.ShowDialog(this) == DialogResult.OK ? (EmbeddedImage)options.SelectedItem : null; }
        finally { SetImage(preview, null); }
    }
    private XsltResource ChooseEmbeddedXslt(XsltResource[] resources, int failed)
    {
        // An empty result is an error whose message depends on failed: zero means nothing was
        // embedded, otherwise attachments were found but could not be read.
        if(resources.Length==0) throw new InvalidDataException(failed==0?"Seçilen XML'de gömülü XSLT bulunamadı.":"XSLT eki okunamadı. Ekin Base64 ve XSLT biçimini kontrol edin.");
        // A single resource is returned without asking.
        if(resources.Length==1) return resources[0];
        using Form dialog=new Form{Text="Gömülü XSLT'yi seç",Icon=AppInfo.GetIcon(),StartPosition=FormStartPosition.CenterParent,Font=Font,
            ForeColor=InkColor,BackColor=Color.White,Padding=new Padding(12),ShowInTaskbar=false,MinimizeBox=false,MaximizeBox=false,
            FormBorderStyle=FormBorderStyle.FixedDialog,ClientSize=new Size(510,240)};
        ListBox list=new ListBox{Dock=DockStyle.Fill,IntegralHeight=false,HorizontalScrollbar=true};
        list.Items.AddRange(resources); list.SelectedIndex=0; list.DoubleClick+=(_,_)=>dialog.DialogResult=DialogResult.OK;
        FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=42,Padding=new Padding(0,5,0,0),FlowDirection=FlowDirection.RightToLeft};
        Button select=CreateButton("Seç",(_,_)=>dialog.DialogResult=DialogResult.OK,true), cancel=CreateButton("Vazgeç",(_,_)=>dialog.DialogResult=DialogResult.Cancel,false);
        actions.Controls.Add(cancel); actions.Controls.Add(select);
        dialog.Controls.Add(list); dialog.Controls.Add(actions); dialog.AcceptButton=select; dialog.CancelButton=cancel;
        return dialog.ShowDialog(this)==DialogResult.OK ? (XsltResource)list.SelectedItem : null;
    }
    private void BuildLayout()
    {
        Text = "NORREMEX XSLT Editor";
        Icon = AppInfo.GetIcon(); Font = new Font("Segoe UI",9F); ForeColor=InkColor; BackColor = SurfaceColor;
        AutoScaleMode=AutoScaleMode.Dpi; StartPosition=FormStartPosition.CenterScreen;
        MinimumSize = new Size(1000,670); Rectangle workingArea=Screen.PrimaryScreen.WorkingArea;
        // The window starts at 1510×920, reduced to the primary screen's working area when that is
        // smaller.
        Size = new Size(Math.Min(1510,workingArea.Width),Math.Min(920,workingArea.Height));
        // Rows: the menu (auto), a 58 px toolbar, the content filling the rest, and the footer
        // (auto).
        TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1,Margin=Padding.Empty}; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);
        MenuStrip menu=new MenuStrip{Dock=DockStyle.Fill,BackColor=Color.White,Margin=Padding.Empty};
        ToolStripMenuItem help=new ToolStripMenuItem("&Yardım");
        help.DropDownItems.Add(new ToolStripMenuItem("&Hakkında",null,(_,_)=>ShowAbout()){Name="AboutMenu",ShortcutKeys=Keys.F1});
        help.DropDownItems.Add(new ToolStripMenuItem("Üçüncü taraf lisansları",null,(_,_)=>ShowThirdPartyNotices()){Name="ThirdPartyNotices"});
        menu.Items.Add(help); MainMenuStrip=menu; layout.Controls.Add(menu,0,0);
        FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock=DockStyle.Fill, BackColor=InkColor, WrapContents=false, Padding=new Padding(12,9,0,0) };
        Label brand=new Label { Text="NORREMEX XSLT Editor", ForeColor=Color.White, AutoSize=true, Font=new Font(Font,FontStyle.Bold), Margin=new Padding(4,9,16,0) };
        toolbar.Controls.Add(brand);
        toolbar.Controls.Add(CreateButton("Aç",(_,_)=>ChooseTemplateFile()));
        // The async handlers await SaveAsync, which catches its own exceptions.
        saveButton = CreateButton("Kaydet",async (_,_)=>await SaveAsync(false),true);
        saveAsButton = CreateButton("Farklı Kaydet",async (_,_)=>await SaveAsync(true));
        undoButton=CreateButton("Geri Al",(_,_)=>UndoChange()); undoButton.Name = "UndoTemplate";
        toolbar.Controls.Add(saveButton); toolbar.Controls.Add(saveAsButton); toolbar.Controls.Add(CreateButton("Önizle",async (_,_)=>await ApplyAndPreviewAsync())); toolbar.Controls.Add(undoButton);
        // Disabled until UpdateCommands sees an open document.
        batchTestButton=CreateButton("Toplu test…",(_,_)=>OpenBatchTest()); batchTestButton.Name="OpenBatchTest"; batchTestButton.Enabled=false;
        toolbar.Controls.Add(batchTestButton);
        layout.Controls.Add(toolbar,0,1);
        TableLayoutPanel content=new TableLayoutPanel{ColumnCount=3,RowCount=1,Dock=DockStyle.Fill,Padding=new Padding(8)};
        // Three columns: a 242 px template sidebar, the preview and code tabs filling the middle,
        // and 376 px side tabs.
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,242));content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,376));
        content.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        content.Controls.Add(BuildSidebar(),0,0);content.Controls.Add(BuildDocumentTabs(),1,0);content.Controls.Add(BuildSideTabs(),2,0);
        layout.Controls.Add(content,0,2);
        layout.Controls.Add(BuildFooter(),0,3);
    }
    private Control BuildSidebar()
    {
        TableLayoutPanel panel=new TableLayoutPanel{Name="TemplateSidebar",Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(10,8,10,8),ColumnCount=1,RowCount=6};
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.RowStyles.Add(new RowStyle(SizeType.Percent,45)); panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.RowStyles.Add(new RowStyle(SizeType.Percent,55));
        Label templates=CreateHeading("Şablonlar"); templates.Margin=new Padding(0,2,0,5); panel.Controls.Add(templates,0,0);
        templateList.Dock=DockStyle.Fill;templateList.Margin=new Padding(0,0,0,5);templateList.IntegralHeight=false;templateList.BorderStyle=BorderStyle.FixedSingle;templateList.Items.AddRange(TemplateCatalog.GetAll());templateList.SelectedIndexChanged+=(_,_)=>OnTemplateSelected();panel.Controls.Add(templateList,0,1);
        // The info label's maximum width follows the sidebar's width, so its auto-sized text wraps
        // instead of widening the panel.
        templateInfo.Dock=DockStyle.Fill;templateInfo.Margin=new Padding(0,0,0,6);panel.ClientSizeChanged+=(_,_)=>{int width=panel.ClientSize.Width-panel.Padding.Horizontal-templateInfo.Margin.Horizontal;templateInfo.MaximumSize=new Size(Math.Max(1,width),0);};panel.Controls.Add(templateInfo,0,2);
        createCopyButton = CreateButton("Düzenlenebilir kopya oluştur",(_,_)=>CreateEditableCopy()); createCopyButton.Name="CreateGibCopy";createCopyButton.Dock=DockStyle.Top;createCopyButton.Visible=false;createCopyButton.Margin=new Padding(0,0,0,5);panel.Controls.Add(createCopyButton,0,3);
        Label recent=CreateHeading("Son kullanılanlar");recent.Margin=new Padding(0,2,0,5);panel.Controls.Add(recent,0,4);
        // Double-click or Enter opens the selected recent file; SuppressKeyPress stops the Enter
        // key from being handled further.
        recentList.Dock=DockStyle.Fill;recentList.Margin=Padding.Empty;recentList.IntegralHeight=false;recentList.BorderStyle=BorderStyle.FixedSingle;recentList.DoubleClick+=(_,_)=>{if(recentList.SelectedItem is TemplateListItem selected)OpenTemplate(selected.GetPath());};recentList.KeyDown+=(_,key)=>{if(key.KeyCode==Keys.Return&&recentList.SelectedItem is TemplateListItem selected){key.SuppressKeyPress=true;OpenTemplate(selected.GetPath());}};panel.Controls.Add(recentList,0,5);
        return panel;
    }
    private Control BuildFooter()
    {
        TableLayoutPanel footer=new TableLayoutPanel{Name="DocumentFooter",Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,BackColor=Color.White,Margin=Padding.Empty,ColumnCount=2,RowCount=2,ColumnStyles={new ColumnStyle(SizeType.AutoSize),new ColumnStyle(SizeType.Percent,100)},RowStyles={new RowStyle(SizeType.AutoSize),new RowStyle(SizeType.Absolute,30)}};
        FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=false,Margin=Padding.Empty,Padding=new Padding(9,4,8,0)};
        actions.Controls.Add(CreateButton("XML'den düzenle",(_,_)=>EditFromXml()));actions.Controls.Add(CreateButton("Belge XML'i aç",(_,_)=>ChooseDocument()));actions.Controls.Add(CreateButton("Örnek XML yükle",(_,_)=>LoadSample()));actions.Controls.Add(CreateButton("XML'den XSLT çıkar",(_,_)=>ExtractXslt()));actions.Controls.Add(CreateButton("XML'den firma logosu çıkar",(_,_)=>ExtractLogo()));
        footer.Controls.Add(actions,0,0);
        documentLabel.AutoSize=false;documentLabel.AutoEllipsis=true;documentLabel.TextAlign=ContentAlignment.MiddleLeft;documentLabel.Dock=DockStyle.Fill;documentLabel.Margin=new Padding(0,4,12,0);footer.Controls.Add(documentLabel,1,0);
        statusLabel.Dock=DockStyle.Fill;statusLabel.Padding=new Padding(12,4,8,4);statusLabel.AutoEllipsis=true;statusLabel.AutoSize=false;footer.Controls.Add(statusLabel,0,1);footer.SetColumnSpan(statusLabel,2);
        return footer;
    }
    private Control BuildPreviewPanel()
    {
        TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2};
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute,73)); panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        FlowLayoutPanel toolbar=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(6)};
        printButton = CreateButton("Yazdır",async (_,_)=>await PrintOrExportAsync(true)); pdfButton = CreateButton("PDF kaydet",async (_,_)=>await PrintOrExportAsync(false)); browserButton=CreateButton("Tarayıcıda aç",(_,_)=>Run(previewer.OpenInBrowser)); browserButton.Visible=false;
        // Index 2 selects 100%. Toggling Orijinal re-renders unless code set it under
        // suppressEvents.
        zoomBox.Width=70;zoomBox.SelectedIndex=2;zoomBox.SelectedIndexChanged+=(_,_)=>ApplyZoom();originalCheck.Margin=new Padding(6,8,5,0);originalCheck.CheckedChanged+=async (_,_)=>{if(!suppressEvents)await RefreshPreviewAsync();};toolbar.Controls.AddRange(new Control[]{zoomBox,originalCheck,printButton,pdfButton,browserButton});panel.Controls.Add(toolbar,0,0);
        Panel content=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};
        webView.Dock=DockStyle.Fill;webView.DefaultBackgroundColor=Color.White;
        // The message label sits above the WebView until the preview is ready.
        previewMessage.Dock=DockStyle.Fill;previewMessage.TextAlign=ContentAlignment.MiddleCenter;previewMessage.AutoSize=false;content.Controls.Add(webView);content.Controls.Add(previewMessage);previewMessage.BringToFront();
        panel.Controls.Add(content,0,1);
        return panel;
    }
    private Control BuildSideTabs()
    {
        // The stamp tab is built but not added; RefreshSignature inserts it only when the template
        // has a stamp image.
        sideTabs.Dock=DockStyle.Fill;sideTabs.TabPages.Add(BuildLogoTab());signatureTab=BuildSignatureTab();
        sideTabs.TabPages.Add(BuildBankTab());sideTabs.TabPages.Add(BuildAppearanceTab());sideTabs.TabPages.Add(BuildSettingsTab());return sideTabs;
    }
    private TabPage BuildLogoTab()
    {
        TabPage tab = new TabPage("Logo"); Panel box=CreatePanel();tab.Controls.Add(box);AddRow(box,CreateHeading("Firma logosu"));logoPreview.Name="CompanyLogoPreview";AddRow(box,logoPreview);AddRow(box,logoMessage);
        selectLogoTargetButton=CreateButton("Şablondan logo alanı seç…",(_,_)=>SelectLogoTarget(),true);selectLogoTargetButton.Name="SelectLogoTarget";selectLogoTargetButton.Visible=false;AddRow(box,selectLogoTargetButton);logoPanel=CreatePanel();logoPanel.AutoScroll=false;logoPanel.Height=279;AddRow(box,logoPanel);
        AddRow(logoPanel,CreateButton("PNG / JPEG seç",(_,_)=>ChooseLogoFile(),true));AddRow(logoPanel,CreateField("Genişlik (px)",logoWidth));AddRow(logoPanel,CreateField("Yükseklik (px)",logoHeight));AddRow(logoPanel,keepAspectCheck);AddRow(logoPanel,CreateField("Hizalama",logoAlignment));
        // Every logo input marks the logo dirty; MarkLogoDirty ignores changes made while the
        // controls are being refilled.
        logoWidth.ValueChanged+=(_,_)=>MarkLogoDirty();logoHeight.ValueChanged+=(_,_)=>MarkLogoDirty();keepAspectCheck.CheckedChanged+=(_,_)=>MarkLogoDirty();logoAlignment.SelectedIndexChanged+=(_,_)=>MarkLogoDirty();
        AddRow(logoPanel,CreateButtonRow(
            CreateButton("Uygula",(_,_)=>ApplyLogo(false)),
            CreateButton("Kaldır",(_,_)=>ApplyLogo(true)),
            CreateButton("Varsayılan",(_,_)=>RestoreLogo())
        ));
        return tab;
    }
    private TabPage BuildSignatureTab()
    {
        TabPage tab=new TabPage("Kaşe-İmza");Panel box=CreatePanel();tab.Controls.Add(box);AddRow(box,signaturePreview);AddRow(box,signatureMessage);
        removeSignatureButton=CreateButton("Kaldır",(_,_)=>SetSignature(null));
        AddRow(box,CreateButtonRow(CreateButton("PNG / JPEG seç",(_,_)=>ChooseSignatureFile(),true),removeSignatureButton));
        return tab;
    }
    private TabPage BuildBankTab()
    {
        TabPage tab=new TabPage("Banka Bilgileri");Panel box=CreatePanel();tab.Controls.Add(box);
        AddRow(box,CreateHeading("Ödeme hesapları"));AddRow(box,bankMessage);
        addBankTableButton=CreateButton("XML’den banka tablosu ekle",(_,_)=>Run(()=>InsertBankTable(null),bankMessage),true);addBankTableButton.Name="AddDynamicBankTable";addBankTableButton.Visible=false;AddRow(box,addBankTableButton);
        replaceBankImageButton=CreateButton("Banka görselini tabloyla değiştir…",(_,_)=>ReplaceBankImage());replaceBankImageButton.Name="ReplaceBankImage";replaceBankImageButton.Visible=false;AddRow(box,replaceBankImageButton);
        bankPanel=CreatePanel();bankPanel.AutoScroll=false;bankPanel.Height=490;AddRow(box,bankPanel);
        AddRow(bankPanel,CreateField("Bilgi kaynağı",bankSource));AddRow(bankPanel,CreateLabel("Hesap düğümlerini seçen XPath"));AddRow(bankPanel,bankXPath);
        // Changing the source swaps which input is enabled and marks the bank input dirty.
        bankSource.SelectedIndexChanged+=(_,_)=>{UpdateBankSource();MarkBankDirty();};bankXPath.TextChanged+=(_,_)=>MarkBankDirty();bankGrid.CellValueChanged+=(_,_)=>MarkBankDirty();
        bankGrid.Height=233;bankGrid.AllowUserToAddRows=false;bankGrid.AllowUserToDeleteRows=false;bankGrid.AllowUserToResizeRows=false;bankGrid.RowHeadersVisible=false;bankGrid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;bankGrid.MultiSelect=false;bankGrid.BackgroundColor=Color.White;bankGrid.BorderStyle=BorderStyle.FixedSingle;bankGrid.EnableHeadersVisualStyles=false;bankGrid.ColumnHeadersDefaultCellStyle.BackColor=SurfaceColor;bankGrid.DefaultCellStyle.WrapMode=DataGridViewTriState.False;bankGrid.EditMode=DataGridViewEditMode.EditOnEnter;
        // The seven column order must match ToRow and ToAccount, which read cells by position.
        foreach(string header in new[]{"Banka","Şube","IBAN","Hesap no","Döviz","SWIFT/BIC","Açıklama"})bankGrid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=header,Width=header=="IBAN"?190:header=="Döviz"?57:100,SortMode=DataGridViewColumnSortMode.NotSortable,MaxInputLength=250});
        AddRow(bankPanel,bankGrid);
        AddRow(bankPanel,CreateButtonRow(
            CreateButton("Ekle",(_,_)=>AddBankRow()),
            CreateButton("Sil",(_,_)=>DeleteBankRow()),
            CreateButton("Yukarı",(_,_)=>MoveBankRow(-1)),
            CreateButton("Aşağı",(_,_)=>MoveBankRow(1))
        ));
        AddRow(bankPanel,CreateButton("Banka ayarlarını uygula",(_,_)=>ApplyBankSettings(),true));
        return tab;
    }
    private TabPage BuildAppearanceTab()
    {
        TabPage tab=new TabPage("Görünüm");Panel box=CreatePanel();tab.Controls.Add(box);
        using (System.Drawing.Text.InstalledFontCollection fonts=new System.Drawing.Text.InstalledFontCollection())
        {
            FontFamily[] families=fonts.Families;
            // Names are copied before the families are disposed. Unusable names are dropped,
            // duplicates removed ignoring case, and the list sorted by culture.
            try { installedFonts=families.Select(family=>family.Name).Where(FontFamilyStyle.IsValidFontFamily).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name=>name,StringComparer.CurrentCultureIgnoreCase).ToArray(); }
            finally { foreach(FontFamily family in families) family.Dispose(); }
        }
        AddRow(box,CreateField("Yazı tipi",fontBox));AddRow(box,fontMessage);fontBox.SelectedIndexChanged+=(_,_)=>ApplyFont();
        AddRow(box,CreateHeading("Sütunlar"));AddRow(box,columnMessage);AddRow(box,columnList);columnList.ItemCheck+=OnColumnCheck;
        resetColumnsButton = CreateButton("Şablon sütunlarına dön",(_,_)=>ResetColumns());
        resetColumnsButton.Name="ResetDocumentColumns";AddRow(box,resetColumnsButton);
        AddRow(box,CreateHeading("Kurumsal renkler"));AddRow(box,colorMessage);colorPanel=CreatePanel();colorPanel.AutoScroll=false;colorPanel.Height=241;AddRow(box,colorPanel);
        // colorIndex is a per-iteration copy, so each button's handler picks its own palette entry
        // rather than the loop's final value.
        for(int index=0;index<colorButtons.Length;index++){int colorIndex=index;colorButtons[index]=CreateButton("Varsayılan",(_,_)=>PickColor(colorIndex));AddRow(colorPanel,CreateField(ThemeStyler.ColorLabels[index],colorButtons[index]));}
        AddRow(colorPanel,CreateButton("Şablon renklerine dön",(_,_)=>ResetColors()));
        return tab;
    }
    private TabPage BuildSettingsTab()
    {
        TabPage tab=new TabPage("Genel Ayarlar");Panel box=CreatePanel();tab.Controls.Add(box);
        AddRow(box,CreateHeading("Özelleştirme profilleri"));AddRow(box,CreateLabel("Uygulanmış logo, banka, renk ve yazı tipi ayarlarını başka bir şablonda kullanın."));AddRow(box,profileBox);AddRow(box,CreateButton("Profili yükle",(_,_)=>LoadProfile()));AddRow(box,CreateLabel("Profil adı"));AddRow(box,profileName);AddRow(box,CreateButton("Profil olarak kaydet",(_,_)=>SaveProfile(),true));AddRow(box,profileMessage);
        AddRow(box,CreateHeading("Yerel XSLT bağlantıları"));AddRow(box,allowLocalLinks);AddRow(box,CreateLabel("include/import dosyaları kaynak klasöründe olmalı. Ağ erişimi kapalı."));
        AddRow(box,CreateHeading("Lisans"));AddRow(box,licenseLabel);AddRow(box,updatesLabel);UpdateLicenseLabels();AddRow(box,CreateButton("Lisans bilgileri",(_,_)=>ShowAbout()));AddRow(box,CreateButton("Kurulum kodunu kopyala",(_,_)=>Run(CopyInstallationCode)));
        // Local links stay disabled until ShowDocument or ApplyCodeDraft finds a file-backed
        // template with includes.
        allowLocalLinks.Enabled=false;allowLocalLinks.CheckedChanged+=(_,_)=>{if(!suppressEvents)RequestPreview();};
        return tab;
    }
    private void CopyInstallationCode()
    {
        Clipboard.SetText(LicenseValidator.Current.Installation);
        SetStatus("Kurulum kodu kopyalandı.");
    }
    private static Panel CreatePanel()=>new Panel{Dock=DockStyle.Fill,Padding=new Padding(10,8,10,8),BackColor=Color.White,AutoScroll=true};
    /// <summary>
    /// Docking each child to the top and bringing it to the front stacks children in the order they
    /// were added.
    /// </summary>
    private static void AddRow(Control parent,Control child)
    {
        // Auto-size labels are wrapped so their text wraps to the panel width.
        if(child is Label { AutoSize: true } label)
        {
            Panel wrapper=new Panel{Dock=DockStyle.Top,Padding=new Padding(0,2,0,5)};wrapper.Controls.Add(label);
            void fitLabel()
            {
                // Wrap width is the wrapper width minus 8, never under 120 px; the height is the
                // preferred height plus 7, never under 21 px. It is recomputed on resize and on
                // every text change.
                label.MaximumSize=new Size(Math.Max(wrapper.ClientSize.Width-8,120),0);
                wrapper.Height=Math.Max(label.GetPreferredSize(label.MaximumSize).Height+7,21);
                label.Location=new Point(0,2);
            }
            wrapper.Resize+=(_,_)=>fitLabel();label.TextChanged+=(_,_)=>fitLabel();
            parent.Controls.Add(wrapper);wrapper.BringToFront();fitLabel();return;
        }
        child.Dock=DockStyle.Top; parent.Controls.Add(child); child.BringToFront();
    }
    private static Label CreateLabel(string text) => new Label{Text=text,ForeColor=MutedColor,AutoSize=true,UseMnemonic=false};
    private Label CreateHeading(string text){Label label=CreateLabel(text);label.Font=new Font(Font,FontStyle.Bold);label.ForeColor=InkColor;return label;}
    internal static Button CreateButton(string text,EventHandler click,bool accent=false)
    {
        // The 29 px minimum height keeps buttons with short text the same height as the rest.
        Button button=new Button{Text=text,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new Size(0,29),Padding=new Padding(5,0,5,0),FlatStyle=FlatStyle.Flat};
        button.BackColor=accent?AccentColor:Color.White;
        button.ForeColor=accent?Color.White:InkColor;
        button.UseVisualStyleBackColor=false;
        button.FlatAppearance.BorderColor=Color.FromArgb(198,215,223);
        button.Click+=click;
        return button;
    }
    private static Control CreateButtonRow(params Button[] buttons){FlowLayoutPanel panel=new FlowLayoutPanel{Height=37,WrapContents=false};panel.Controls.AddRange(buttons);return panel;}
    private static Control CreateField(string caption, Control input)
    {
        // Captions get a fixed 124 px column and the input fills the rest.
        TableLayoutPanel panel=new TableLayoutPanel{Height=36,ColumnCount=2,RowCount=1,ColumnStyles={new ColumnStyle(SizeType.Absolute,124),new ColumnStyle(SizeType.Percent,100)},RowStyles={new RowStyle(SizeType.Percent,100)}};
        Label label=CreateLabel(caption);label.Anchor=AnchorStyles.Left;input.Anchor=AnchorStyles.Left|AnchorStyles.Right;panel.Controls.Add(label,0,0);panel.Controls.Add(input,1,0);return panel;
    }
    private static PictureBox CreatePictureBox(int height)=>new PictureBox{Height=height,SizeMode=PictureBoxSizeMode.Zoom,BackColor=SurfaceColor};
    private static NumericUpDown CreateNumber(int minimum,int maximum)=>new NumericUpDown{Minimum=minimum,Maximum=maximum,Value=minimum};
    private static ComboBox CreateChoice(params string[] values){ComboBox combo=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};combo.Items.AddRange(values);return combo;}
    private void BuildProblemsTab()
    {
        TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(12),ColumnCount=1,RowCount=4};
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        problemTitle.Name="XsltProblemTitle";problemTitle.Font=new Font(Font,FontStyle.Bold);problemLocation.Name="XsltProblemLocation";problemLocation.Dock=DockStyle.Fill;problemLocation.Margin=new Padding(3,4,3,8);
        panel.Controls.Add(problemTitle,0,0);panel.Controls.Add(problemLocation,0,1);panel.Controls.Add(problemText,0,2);
        FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        goToProblemButton=CreateButton("Satıra git",(_,_)=>Run(GoToProblem),true);goToProblemButton.Name="GoToXsltProblem";
        copyProblemButton=CreateButton("Hatayı kopyala",(_,_)=>Run(CopyProblem));
        actions.Controls.AddRange(new Control[]{goToProblemButton,copyProblemButton});
        panel.Controls.Add(actions,0,3);
        // ClearProblem sets the empty-state texts and disables both buttons.
        problemsTab.Controls.Add(panel);ClearProblem();
    }
    private void CopyProblem()
    {
        Clipboard.SetText(string.Join(Environment.NewLine,new[]{problemTitle.Text,problemLocation.Text,problemText.Text}));
        SetStatus("Hata bilgisi kopyalandı.");
    }
    private void ShowProblem(XsltError problem,string source,string location,byte[] bytes=null,bool fromDraft=false)
    {
        // Bumping the counter tells any running preview pass not to clear or replace this problem.
        // Only one problem is held at a time, so the tab title count is always 1.
        diagnosticVersion++;diagnostic=problem;diagnosticBytes=bytes;diagnosticFromDraft=fromDraft;
        problemsTab.Text="XSLT Hataları (1)";problemTitle.Text=problem.StageDescription;problemTitle.ForeColor=Color.Firebrick;
        // The location adds the problem's formatted position to the source name when there is one.
        string position=problem.FormatMessage(location);problemLocation.Text=string.IsNullOrEmpty(position)?source:source+" · "+position;
        problemText.Text=problem.Message;goToProblemButton.Enabled=CanGoToProblem();copyProblemButton.Enabled=true;
        // The view jumps to the problems tab only for non-draft problems while the preview tab is
        // showing; draft problems keep the code tab.
        if(!fromDraft&&!HasCodeDraft && documentTabs.SelectedTab==previewTab) documentTabs.SelectedTab=problemsTab;
    }
    private void ClearProblem()
    {
        // Also bumps the counter, so a clear during a preview pass stops that pass from touching
        // the panel.
        diagnosticVersion++;diagnostic=null;diagnosticBytes=null;diagnosticFromDraft=false;
        problemsTab.Text="XSLT Hataları";problemTitle.Text="Hata kaydı yok";problemTitle.ForeColor=InkColor;problemLocation.Text="";problemText.Clear();goToProblemButton.Enabled=copyProblemButton.Enabled=false;
    }
    /// <summary>
    /// "Go to line" works only for problems with an editor position. A draft problem still needs a
    /// draft; any other problem needs no draft and must refer to the very byte array the document
    /// holds now.
    /// </summary>
    private bool CanGoToProblem()=>diagnostic?.IsEditor==true && (diagnosticFromDraft?HasCodeDraft:!HasCodeDraft && diagnosticBytes==document?.GetCurrentBytes());
    private void GoToProblem()
    {
        if(!CanGoToProblem())return;
        documentTabs.SelectedTab=codeTab;EnsureCodeEditor();SelectProblemLine(diagnostic);
    }
    private void SelectProblemLine(XsltError problem)
    {
        // Lines past the end of the text are ignored.
        if(codeEditor==null||!problem.IsEditor||problem.Line>codeEditor.Lines.Count)return;
        ScintillaNET.Line line=codeEditor.Lines[problem.Line-1];line.EnsureVisible();
        int column=Math.Max(0,problem.Column-1);codeEditor.GotoPosition(line.Position+Math.Min(column,line.EndPosition-line.Position));codeEditor.Focus();
    }
    /// <summary>
    /// Only templates with a logo area can become dirty, and refills under loadingControls don't
    /// count.
    /// </summary>
    private void MarkLogoDirty() { if(!loadingControls && document?.GetStyleSheetInfo().GetHasLogo()==true){logoDirty=true;UpdateCommands();} }
    private void MarkBankDirty() { if(!loadingControls && document?.GetStyleSheetInfo().GetHasBankInfo()==true){bankDirty=true;UpdateCommands();} }
    /// <summary>
    /// loadingControls mutes the control handlers while everything is refilled. keepBank and
    /// keepLogo keep unapplied bank or logo input instead of reloading it.
    /// </summary>
    private void RefreshCustomization(bool keepBank=false,bool keepLogo=false)
    {
        loadingControls=true;
        try { RefreshCustomizationCore(keepBank,keepLogo); }
        finally{loadingControls=false;}
    }
    private void RefreshCustomizationCore(bool keepBank,bool keepLogo)
    {
        StylesheetInfo info=document.GetStyleSheetInfo();
        string dependencyText = info.GetExternalReferences().Length==0 ? "Dış bağımlılık tespit edilmedi." : "Dış bağımlılık: " + string.Join(", ", info.GetExternalReferences());
        // Lists the customisation areas the stylesheet exposes, with absent ones filtered out.
        string[] editable=new[]{info.GetHasLogo()?"logo":null, info.GetHasStamp()?"kaşe-imza":null, info.GetHasBankInfo()?"banka":null, info.GetHasColorPalette()?"renk":null, info.GetHasCustomFont()?"yazı tipi":null, info.GetHasColumnSet()?"sütunlar":null}.Where(name=>name!=null).ToArray();
        // Without a catalog template, the brand comes from the catalog entry whose id equals the
        // document attribute read from the XSLT.
        string brand=document.GetTemplate()?.GetBrand()??TemplateCatalog.Filter(null).FirstOrDefault(MatchesDocument)?.GetBrand();
        string templateType=document.IsFromLibrary() ? "GİB örneğinden kopya" : document.GetTemplate()==null ? "Harici şablon" : "Dahili şablon";
        string pageSize=document.FindPaperSize()??"Kâğıt boyutu belirtilmemiş";
        // Builds the multi-line sidebar summary. Template-specific parts (paid flag, document
        // type, version, description) appear only for catalog templates.
        templateInfo.Text = document.GetFileName()+"\n"+templateType+" · "+pageSize+(brand==null?"":" · "+brand)+"\nXSLT "+info.GetVersion()+((document.GetTemplate()?.IsPaid() ?? false) ? " · Ücretli" : "")+(info.IsXslt2Or3Version() ? " · SaxonCS-HE" : "")+(document.GetTemplate()==null?"":" · "+document.GetTemplate().GetDocumentType()+" · v"+document.GetTemplate().GetUblVersion()+"\n"+document.GetTemplate().GetDescription())+"\n"+(editable.Length==0?"Otomatik düzenleme alanı bulunamadı.":"Düzenlenebilir: "+string.Join(", ", editable))+"\n"+dependencyText;
        // Adding a bank table needs XSLT version three or lower and a single target; replacing a
        // bank image also needs image candidates.
        logoPanel.Enabled=info.GetHasLogo(); bankPanel.Enabled=bankPanel.Visible=info.GetHasBankInfo();bool canAddBankTable=info.IsVersionAtMostThree()&&BankStyling.HasSingleBankTarget(document.GetCurrentDocument());addBankTableButton.Visible=canAddBankTable;replaceBankImageButton.Visible=canAddBankTable&&BankStyling.FindBankImageCandidates(document.GetCurrentDocument()).Length!=0;
        colorPanel.Enabled=info.GetHasColorPalette();
        // Logo controls are reloaded unless the caller asked to keep them and there is unapplied
        // logo input.
        if(!keepLogo || !logoDirty) RefreshLogo();
        RefreshSignature();
        if(!keepBank){
            // Manual account groups select source index 1 and fill the grid; otherwise index 0
            // with the XPath. Without a bank section the message says whether a table can be
            // added.
            AccountGroup bank=BankSection.FindBankSection(document.GetCurrentDocument())?.ReadConfig();bankMessage.Text=bank!=null?(bank.IsManual?"Sabit hesap tablosunda diğer alanlar için yatay kaydırın.":"Hesap bilgileri belge XML’inden okunur."):(canAddBankTable?"Belge XML’inden okunan bir banka tablosu ekleyebilirsiniz.":"Bu şablonda banka tablosu eklenebilecek bir alan bulunamadı.");bankSource.SelectedIndex=bank?.IsManual==true?1:0;bankXPath.Text=bank?.XPath??"";bankGrid.Rows.Clear();if(bank!=null)foreach(BankAccount account in bank.Accounts) bankGrid.Rows.Add(ToRow(account));
            UpdateBankSource();bankDirty=false;
        }
        colorMessage.Text=info.GetHasColorPalette()?"Renk seçtiğinizde değişiklik önizlemeye uygulanır.":"Bu şablonda tanımlı renk alanı bulunamadı.";
        // Each palette entry is shown on its matching button; null entries show as the template
        // colour.
        string[] templateColors=ThemeStyler.ReadColors(document.GetCurrentDocument());for(int index=0;index<colorButtons.Length;index++)ShowColor(colorButtons[index],templateColors[index]);
        RefreshFonts();RefreshColumns();UpdateCommands();
    }
    private bool MatchesDocument(InvoiceTemplate template) => template.GetId() == DocumentKind.ReadDocumentAttribute(document.GetCurrentDocument());
    private void RefreshLogo()
    {
        // Any chosen but unapplied logo is discarded and the preview cleared before reading the
        // template's settings.
        pendingLogo=null;logoDirty=false;SetImage(logoPreview,null);
        LogoSettings settings=ImageLoader.Find(document.GetCurrentDocument())?.ReadSettings();
        // The target-choice button appears only when no logo is marked but the template has
        // candidate images.
        bool chooseTarget=settings==null && ImageLoader.FindCandidates(document.GetCurrentDocument()).Length!=0;selectLogoTargetButton.Visible=chooseTarget;
        logoMessage.Text=chooseTarget ? "Şablondaki görsellerden firma logosunu seçin." : settings==null ? "Şablonda düzenlenebilir bir firma logosu bulunamadı." : document.IsFromLibrary() && settings.ImageData==null ? "Firma logosunu seçip Uygula'yı seçin." : settings.Hidden ? "Logo kaldırıldı. Görseli geri getirmek için Varsayılan'ı seçin." : "Genişlik, yükseklik ve hizayı ayarlayıp Uygula'yı seçin.";
        if(settings!=null)
        {
            // Stored sizes are clamped into the controls' ranges, so width 800 becomes 600 and
            // height 10 becomes 15. Alignment "center" maps to 1, "right" to 2, anything else to
            // 0.
            logoWidth.Value=Math.Min(logoWidth.Maximum,Math.Max(logoWidth.Minimum,settings.Width));logoHeight.Value=Math.Min(logoHeight.Maximum,Math.Max(logoHeight.Minimum,settings.Height));keepAspectCheck.Checked=settings.KeepAspectRatio;logoAlignment.SelectedIndex=settings.Alignment=="center"?1:settings.Alignment=="right"?2:0;
            // The preview first tries ImageLoader, then decodes the data as a data URI; a failure
            // only sets logoMessage.
            Run(() => SetImage(logoPreview, ImageLoader.LoadPreview(settings.ImageData,"Logo") ?? EmbeddedImage.FromDataUri("Firma logosu",settings.ImageData)?.ToBitmap()),logoMessage);
        }
        // If nothing was shown and the logo isn't hidden, the XML's embedded logo is displayed.
        // When the template has a logo area it also becomes pendingLogo, ready for Uygula.
        if(logoPreview.Image==null && embeddedLogo != null && settings?.Hidden != true) Run(() => { SetImage(logoPreview,embeddedLogo.ToBitmap()); pendingLogo=settings==null?null:embeddedLogo.ToDataUri(); logoMessage.Text=pendingLogo==null?"Gömülü firma logosu. Bu görsel Logo sekmesinde görüntülenebilir.":"Gömülü firma logosu. Şablona aktarmak için Uygula'yı seçin."; },logoMessage);
    }
    private void RefreshFonts()
    {
        // Item 0 is the template default; the installed fonts follow it.
        bool editable=document.GetStyleSheetInfo().GetHasCustomFont();string current=FontFamilyStyle.GetFontFamily(document.GetCurrentDocument());fontBox.Items.Clear();fontBox.Items.Add("Şablon varsayılanı");fontBox.Items.AddRange(installedFonts);
        int index=Array.FindIndex(installedFonts,name=>string.Equals(name,current,StringComparison.OrdinalIgnoreCase));
        // A font that is not installed is appended and selected, and a null font selects item 0,
        // since index -1 plus 1 is 0. This SelectedIndex change reaches ApplyFont, which returns
        // under loadingControls.
        bool missing=current!=null && index<0;if(missing)fontBox.Items.Add(current);fontBox.SelectedIndex=missing ? fontBox.Items.Count-1 : index+1;fontBox.Enabled=editable;
        fontMessage.Text=!editable ? "Bu şablonda düzenlenebilir bir HTML başlığı bulunamadı." : missing ? "Bu yazı tipi Windows’ta yüklü değil. Önizleme yedek yazı tipini kullanır." : "Seçim önizlemeye ve kaydedilen XSLT’ye uygulanır.";
    }
    private void ApplyFont()
    {
        if(loadingControls||document?.GetStyleSheetInfo().GetHasCustomFont()!=true||fontBox.SelectedIndex<0)return;
        // Item 0 maps to null, which restores the template's own font; re-picking the current font
        // does nothing.
        string font=fontBox.SelectedIndex==0?null:(string)fontBox.SelectedItem;if(font==FontFamilyStyle.GetFontFamily(document.GetCurrentDocument()))return;
        Run(() =>
        {
            document.ApplyEdit(xml=>FontFamilyStyle.SetFontFamily(xml,font));fontMessage.Text = font == null ? "Şablonun kendi yazı tipi geri yüklendi." : "Yazı tipi uygulandı.";
            // If Orijinal was ticked, unticking it renders through that box's handler; otherwise a
            // preview is requested, so each edit gives one render.
            UpdateCommands(); if(originalCheck.Checked)originalCheck.Checked=false;else RequestPreview();
        },fontMessage);
    }
    private void RefreshColumns()
    {
        ColumnVisibility.ColumnInfo[] columns=ColumnVisibility.GetShowColumns(document.GetCurrentDocument());
        // The handler is detached while the list is rebuilt, so adding pre-checked items doesn't
        // run edits.
        columnList.ItemCheck-=OnColumnCheck;
        columnList.BeginUpdate();
        try
        {
            columnList.Items.Clear();
            foreach(ColumnVisibility.ColumnInfo column in columns) columnList.Items.Add(column,column.IsSelected());
            // The list shows between 1 and 6 rows; ten columns give 6 × ItemHeight + 6.
            columnList.Height=Math.Max(1,Math.Min(6,columns.Length))*columnList.ItemHeight+6;
        }
        finally { columnList.EndUpdate(); columnList.ItemCheck+=OnColumnCheck; }
        columnList.Visible=resetColumnsButton.Visible=columns.Length!=0;
        columnMessage.Text=columns.Length==0?"Bu şablonda düzenlenebilir sütun bulunamadı.":"Sütun seçimi önizlemeye ve kaydedilen XSLT’ye uygulanır.";
    }
    private void OnColumnCheck(object sender,ItemCheckEventArgs e)
    {
        // Clicks made while loading, without a document, with a draft, while busy, or that don't
        // change the state are ignored.
        if(loadingControls||document==null||HasCodeDraft||busy||e.NewValue==e.CurrentValue)return;
        ColumnVisibility.ColumnInfo column=(ColumnVisibility.ColumnInfo)columnList.Items[e.Index];
        CheckState state=e.NewValue;
        // The check is reverted first, so a failed edit leaves the box unchanged. It is restored
        // only after ApplyEdit succeeds, while the event is still being handled because Run
        // executes at once.
        e.NewValue=e.CurrentValue;
        Run(() =>
        {
            document.ApplyEdit(xml=>ColumnVisibility.SetColumnSelection(xml,column.Name(),state==CheckState.Checked));
            e.NewValue=state;
            columnMessage.Text="Sütun görünümü uygulandı.";
            UpdateCommands(); if(originalCheck.Checked)originalCheck.Checked=false;else RequestPreview();
        },columnMessage);
    }
    private void ResetColumns() => Run(() =>
    {
        // The original stylesheet's selections are restored only for columns that still exist in
        // the current one.
        ColumnVisibility.ColumnInfo[] source=ColumnVisibility.GetShowColumns(XmlDocuments.LoadXmlBytes(document.GetOriginalBytes()));
        Dictionary<string,ColumnVisibility.ColumnInfo> current=ColumnVisibility.GetShowColumns(document.GetCurrentDocument()).ToDictionary(column=>column.Name(),StringComparer.Ordinal);
        ColumnVisibility.ColumnInfo[] restorable=source.Where(column=>current.ContainsKey(column.Name())).ToArray();
        if(restorable.Length==0){columnMessage.Text="Kaynak şablonda geri yüklenecek sütun seçimi bulunamadı.";return;}
        // The document is edited only when some selection actually differs, avoiding an empty
        // edit.
        if(restorable.Any(column=>current[column.Name()].IsSelected()!=column.IsSelected())) document.ApplyEdit(xml=>ColumnVisibility.SetColumnSelections(xml,restorable));
        RefreshColumns();columnMessage.Text="Şablonun sütun görünümü geri yüklendi.";UpdateCommands();if(originalCheck.Checked)originalCheck.Checked=false;else RequestPreview();
    },columnMessage);
    private void SelectLogoTarget() => Run(() =>
    {
        (int Index, EmbeddedImage Image)[] candidates=ImageLoader.FindCandidates(document.GetCurrentDocument()).Select((candidate,index)=>(Index: index, Image: EmbeddedImage.FromDataUri("Şablondaki görsel " + (index + 1), candidate.ReadSettings().ImageData))).Where(candidate=>candidate.Image!=null).ToArray();
        if(candidates.Length==0) throw new InvalidDataException("Şablondaki gömülü görseller okunamadı.");
        EmbeddedImage selected=ChooseImage(candidates.Select(candidate=>candidate.Image).ToArray(),"Firma logosu olarak seç","Firma logosunu seç");
        if(selected==null)return;
        // The chosen image is matched by reference to recover its position. The edit finds the
        // candidates again in the edited XML, so the position must point to the same image there.
        int target=candidates.Single(candidate=>ReferenceEquals(candidate.Image,selected)).Index;document.ApplyEdit(xml=>ImageLoader.FindCandidates(xml)[target].MarkAsLogo());RefreshCustomization(bankDirty,false);logoMessage.Text="Firma logosu alanı seçildi. Görseli değiştirebilir veya boyutunu ayarlayabilirsiniz.";RequestPreview();
    },logoMessage);
    private void ChooseLogoFile()
    {
        using OpenFileDialog dialog=new OpenFileDialog{Title="Firma logosu seç",Filter="Logo dosyaları (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",CheckFileExists=true};
        // The file becomes pendingLogo and the logo is marked dirty; nothing reaches the template
        // until Uygula.
        if(dialog.ShowDialog(this)==DialogResult.OK)Run(()=>{string image=ImageLoader.ReadImageFile(dialog.FileName,"Logo");SetImage(logoPreview,ImageLoader.LoadPreview(image,"Logo"));pendingLogo=image;MarkLogoDirty();logoMessage.Text="Yeni logo seçildi. Şablona aktarmak için Uygula'yı seçin.";},logoMessage);
    }
    /// <summary>
    /// Writes the current logo controls into the template, with remove setting Hidden, then clears
    /// the pending state.
    /// </summary>
    private void ApplyLogo(bool remove)=>Run(()=>{LogoSettings settings=ReadLogoSettings(remove);document.ApplyEdit(xml=>ImageLoader.Find(xml).Apply(settings));pendingLogo=null;logoDirty=false;if(remove)SetImage(logoPreview,null);logoMessage.Text=remove ? "Logo kaldırıldı." : "Logo ayarları uygulandı.";UpdateCommands();RequestPreview();},logoMessage);
    /// <summary>
    /// With no alignment chosen (index -1), "left" is used.
    /// </summary>
    private LogoSettings ReadLogoSettings(bool hidden)=>new LogoSettings{ImageData=pendingLogo,Width=decimal.ToInt32(logoWidth.Value),Height=decimal.ToInt32(logoHeight.Value),KeepAspectRatio=keepAspectCheck.Checked,Alignment=new[]{"left","center","right"}[Math.Max(0,logoAlignment.SelectedIndex)],Hidden=hidden};
    private void RestoreLogo()
    {
        // The original bytes supply the logo to restore; unapplied bank input is kept.
        Run(() => { XDocument source=XmlDocuments.LoadXmlBytes(document.GetOriginalBytes()); document.ApplyEdit(xml => ImageLoader.Find(xml).RestoreFrom(source)); RefreshCustomization(bankDirty,false); logoMessage.Text="Kaynak logo ve yerleşim geri yüklendi."; RequestPreview(); }, logoMessage);
    }
    private void RefreshSignature()
    {
        ArchiveStampImage stamp=ArchiveStampImage.Detect(document.GetCurrentDocument());SetImage(signaturePreview,null);
        // Templates without a stamp image lose the tab; it is inserted back at position 1, after
        // Logo, when one exists.
        if(stamp==null){sideTabs.TabPages.Remove(signatureTab);return;}
        if(!sideTabs.TabPages.Contains(signatureTab))sideTabs.TabPages.Insert(1,signatureTab);
        // Removing is possible only when a stamp image is set.
        removeSignatureButton.Enabled=stamp.HasSelect;signatureMessage.Text=stamp.HasSelect?(stamp.HasVisualsAncestor?"Görsel GİB logosu ile karekod arasında yer alır.":"Görsel şablonun kaşe-imza alanında yer alır."):"Kaşe-imza görseli eklenmedi.";
        if(stamp.HasSelect)Run(()=>SetImage(signaturePreview,ImageLoader.LoadPreview(stamp.SelectValue,"Kaşe-imza görseli")),signatureMessage);
    }
    private void ChooseSignatureFile()
    {
        using OpenFileDialog dialog=new OpenFileDialog{Title="Kaşe-imza görseli seç",Filter="Görsel dosyaları (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",CheckFileExists=true};
        if(dialog.ShowDialog(this)==DialogResult.OK)Run(()=>SetSignature(ImageLoader.ReadImageFile(dialog.FileName,"Kaşe-imza görseli")),signatureMessage);
    }
    /// <summary>
    /// A null image removes the stamp image from the template.
    /// </summary>
    private void SetSignature(string image)=>Run(()=>{document.ApplyEdit(xml=>ArchiveStampImage.Detect(xml).SetImage(image));RefreshSignature();UpdateCommands();RequestPreview();},signatureMessage);
    private void UpdateBankSource()
    {
        // Index 1 (fixed accounts) edits the grid; index 0 (from the invoice XML) edits the XPath.
        bankGrid.Enabled=bankSource.SelectedIndex==1;bankXPath.Enabled=bankSource.SelectedIndex==0;
    }
    private void AddBankRow() => Run(() =>
    {
        // Rows can be added only in fixed-account mode, with at most 100 rows. New rows default to
        // TRY in the currency column and get focus on their first cell.
        if(bankSource.SelectedIndex!=1)return;if(bankGrid.Rows.Count>=100)throw new InvalidDataException("En fazla 100 hesap eklenebilir.");int row=bankGrid.Rows.Add(new object[]{"","","","","TRY","",""});bankGrid.CurrentCell=bankGrid.Rows[row].Cells[0];MarkBankDirty();
    },bankMessage);
    private void DeleteBankRow() => Run(() =>
    {
        if(bankSource.SelectedIndex!=1||bankGrid.CurrentRow==null)return;if(Confirm("Banka hesabını sil","Seçili hesap düzenleme listesinden çıkarılacak.","Hesabı sil")){bankGrid.Rows.RemoveAt(bankGrid.CurrentRow.Index);MarkBankDirty();}
    },bankMessage);
    private void MoveBankRow(int offset) => Run(() =>
    {
        if(bankSource.SelectedIndex!=1||bankGrid.CurrentRow==null)return;
        // The open cell is committed before the values are copied, so typing in progress moves
        // with the row.
        bankGrid.EndEdit();
        int from=bankGrid.CurrentRow.Index;int to=from+offset;
        // Moves past either end do nothing; for example, row 0 with offset -1 gives -1.
        if(to<0||to>=bankGrid.Rows.Count)return;
        object[] values=bankGrid.Rows[from].Cells.Cast<DataGridViewCell>().Select(cell=>cell.Value).ToArray();
        bankGrid.Rows.RemoveAt(from);bankGrid.Rows.Insert(to,values);
        bankGrid.CurrentCell=bankGrid.Rows[to].Cells[0];MarkBankDirty();
    },bankMessage);
    private void ReplaceBankImage() => Run(() =>
    {
        (int Index, EmbeddedImage Image)[] candidates=BankStyling.FindBankImageCandidates(document.GetCurrentDocument()).Select((candidate,index)=>(Index: index, Image: EmbeddedImage.FromDataUri("Belgedeki görsel " + (index + 1), candidate.ReadSettings().ImageData))).Where(candidate=>candidate.Image!=null).ToArray();
        if(candidates.Length==0)throw new InvalidDataException("Değiştirilebilecek gömülü görsel bulunamadı.");
        EmbeddedImage selected=ChooseImage(candidates.Select(candidate=>candidate.Image).ToArray(),"Banka tablosuyla değiştir","Banka bilgisi görselini seç");
        if(selected!=null) InsertBankTable(candidates.Single(candidate=>ReferenceEquals(candidate.Image,selected)).Index);
    },bankMessage);
    private void InsertBankTable(int? imageIndex)
    {
        // A null index inserts a table at the bank target, while a value replaces that candidate
        // image. Logo input is kept, but bank controls are reloaded.
        document.ApplyEdit(xml=>BankStyling.InsertInto(xml,imageIndex));RefreshCustomization(false,true);
        bankMessage.Text=imageIndex.HasValue ? "Banka görselinin yerine XML’den okunan hesap tablosu eklendi." : "XML’den okunan banka tablosu eklendi. Hesap bilgisi yoksa tablo gizlenir.";
        // Unticking Orijinal renders through its handler; otherwise a preview is requested.
        if(originalCheck.Checked) originalCheck.Checked=false;else RequestPreview();
    }
    private void ApplyBankSettings()=>Run(()=>
    {
        AccountGroup settings=ReadBankSettings();
        document.ApplyEdit(xml=>BankSection.FindBankSection(xml).ApplyBankSection(settings));
        bankDirty=false;
        // Fixed mode reports how many accounts were written.
        bankMessage.Text=settings.IsManual ? settings.Accounts.Count+" sabit hesap uygulandı." : "Banka bilgileri fatura XML'inden okunuyor.";
        UpdateCommands();RequestPreview();
    },bankMessage);
    /// <summary>
    /// Accounts are read only in fixed mode; the XPath is always taken from the text box.
    /// </summary>
    private AccountGroup ReadBankSettings(){bankGrid.EndEdit();AccountGroup settings=new AccountGroup{IsManual=bankSource.SelectedIndex==1,XPath=bankXPath.Text};if(settings.IsManual)settings.Accounts=bankGrid.Rows.Cast<DataGridViewRow>().Select(ToAccount).ToList();return settings;}
    private static BankAccount ToAccount(DataGridViewRow row)
    {
        // Convert.ToString turns an empty cell's null into an empty string, so every account field
        // is non-null.
        string[] values=row.Cells.Cast<DataGridViewCell>().Select(cell=>Convert.ToString(cell.Value)).ToArray();
        return new BankAccount{BankName=values[0],Branch=values[1],Iban=values[2],AccountNumber=values[3],Currency=values[4],Swift=values[5],Description=values[6]};
    }
    /// <summary>
    /// Writes unapplied logo and bank input into the document in a single edit; SaveAsync and
    /// SaveProfile call it first.
    /// </summary>
    private void ApplyPendingChanges()
    {
        bankGrid.EndEdit(); if(!logoDirty&&!bankDirty)return;
        // A logo that is already hidden stays hidden unless a new image was chosen.
        bool hideLogo=(ImageLoader.Find(document.GetCurrentDocument())?.ReadSettings().Hidden ?? false) && pendingLogo==null;
        LogoSettings logo=logoDirty ? ReadLogoSettings(hideLogo) : null;
        AccountGroup bank=bankDirty ? ReadBankSettings() : null;
        document.ApplyEdit(xml=> { if(logo!=null)ImageLoader.Find(xml).Apply(logo); if(bank!=null)BankSection.FindBankSection(xml).ApplyBankSection(bank); });
        RefreshCustomization(false,false);RequestPreview();
    }
    private static object[] ToRow(BankAccount account)=>new object[]{account.BankName,account.Branch,account.Iban,account.AccountNumber,account.Currency,account.Swift,account.Description};
    private void PickColor(int index)=>Run(() =>
    {
        string[] colors=ThemeStyler.ReadColors(document.GetCurrentDocument());
        // The dialog starts at the current colour, or at that slot's default when the template has
        // none.
        using(ColorDialog dialog=new ColorDialog { Color=ColorTranslator.FromHtml(colors[index] ?? ThemeStyler.DefaultColors[index]), FullOpen=true })
        {
            if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            // The colour is stored as "#RRGGBB" in uppercase hex: R=255, G=0, B=16 gives
            // "#FF0010". The whole palette is then written back.
            colors[index]="#"+dialog.Color.R.ToString("X2")+dialog.Color.G.ToString("X2")+dialog.Color.B.ToString("X2");
        }
        document.ApplyEdit(xml=>ThemeStyler.ApplyPalette(xml,colors));ShowColor(colorButtons[index],colors[index]);colorMessage.Text="Renk uygulandı.";UpdateCommands();RequestPreview();
    },colorMessage);
    private void ResetColors()=>Run(()=>
    {
        XDocument source=XmlDocuments.LoadXmlBytes(document.GetOriginalBytes());
        // The original's palette element is copied into the current document, so the two XML trees
        // stay separate.
        document.ApplyEdit(xml=>ThemeStyler.FindPaletteElement(xml).ReplaceWith(new XElement(ThemeStyler.FindPaletteElement(source))));
        string[] colors=ThemeStyler.ReadColors(document.GetCurrentDocument());for(int index=0;index<colorButtons.Length;index++)ShowColor(colorButtons[index],colors[index]);
        colorMessage.Text="Kaynak şablonun renkleri geri yüklendi.";UpdateCommands();RequestPreview();
    },colorMessage);
    private static void ShowColor(Button button,string color)
    {
        button.Text=color??"Şablon rengi";
        button.BackColor=color==null ? Color.White : ColorTranslator.FromHtml(color);
        // Light fills (brightness above 0.56) get dark text, darker fills get white; a null colour
        // shows white with the template-colour label.
        button.ForeColor=button.BackColor.GetBrightness()>.56 ? InkColor : Color.White;
    }
    private void OnTabSelected(object sender,TabControlEventArgs e)
    {
        // Choosing the code tab creates the editor or refreshes its text.
        if(e.TabPage==codeTab)Run(EnsureCodeEditor);
        else if(e.TabPage==previewTab && HasCodeDraft) SetStatus("Kod taslağı hazır. Önizle ile taslağı faturaya uygulayabilirsiniz.",false);
    }
    /// <summary>
    /// When the user types, any problem shown is cleared; changes made by code are skipped.
    /// </summary>
    private void OnCodeTextChanged(object sender,EventArgs e) { if (!updatingEditor&&diagnostic!=null) {ClearProblem();UpdateCodeFeedback();} }
    private void OnSavePointLeft(object sender,EventArgs e)=>UpdateCodeFeedback();
    private void OnSavePointReached(object sender,EventArgs e)=>UpdateCodeFeedback();
    /// <summary>
    /// Ctrl+S in the editor saves to the current target, which applies the draft first.
    /// </summary>
    private async void OnCodeKeyDown(object sender,KeyEventArgs e) { if(e.Control && e.KeyCode==Keys.S){e.SuppressKeyPress=true;await SaveAsync(false);} }
    private void OnApplyCode(object sender,EventArgs e)=>Run(()=>{ApplyCodeDraft();RequestPreview();});
    private sealed class TemplateListItem
    {
        private readonly string path;
        /// <summary>
        /// Holds a recent file's full path; the list shows only its file name.
        /// </summary>
        internal TemplateListItem(string path) { this.path = path; }
        internal string GetPath()=>path;
        public override string ToString()=>Path.GetFileName(GetPath());
    }
}
