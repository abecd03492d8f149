/*
 * Holds one XSLT invoice stylesheet in three linked forms: its raw bytes, a parsed XDocument and a
 * StylesheetInfo summary, kept in step whenever the content changes. Edits arrive either as an
 * XDocument mutation through ApplyEdit or as full text through LoadFromText, and both funnel into
 * Commit, which pushes the previous bytes onto a bounded undo stack. The original, current and
 * saved byte arrays are compared to report unsaved changes, paper size and a feature-by-feature
 * change summary against the source. StylesheetInfo validates the root element and records which
 * editable features and external references the stylesheet contains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace App.Invoicing
{
internal sealed class TemplateDocument
{
    /// <summary>
    /// Each entry pairs earlier bytes with the manual-edit flag they had, so Undo restores both
    /// together; Commit caps the stack at 15 entries.
    /// </summary>
    private readonly Stack<(byte[] Bytes, bool Manual)> undo = new Stack<(byte[] Bytes, bool Manual)>();
	/// <summary>
	/// All three byte fields start as the same array, so GetPaperSize's reference check treats
	/// current and source as equal until the first Commit; a template found inside the XML
	/// overrides the one passed in, and only that case sets isTemplate.
	/// </summary>
	private TemplateDocument(byte[] source, string name, string path, InvoiceTemplate template)
	{
		sourceBytes = source;
		currentBytes = source;
		savedBytes = source;
		fileName = name;
		filePath = path;
		document = XmlDocuments.LoadXmlBytes(source);
		InvoiceTemplate templateFromXml = InvoiceBrandingXslt.FindSource(document);
		isTemplate = templateFromXml != null;
		this.template = templateFromXml ?? template;
		inspection = new StylesheetInfo(document);
	}
	private readonly string fileName;
	private readonly string filePath;
	private readonly InvoiceTemplate template;
	private readonly byte[] sourceBytes;
	private byte[] currentBytes;
	private byte[] savedBytes;
	private XDocument document;
	private StylesheetInfo inspection;
	private readonly bool isTemplate;
	private bool hasManualEdits;
	internal string GetFileName() => fileName;
	internal string GetFilePath() => filePath;
	internal InvoiceTemplate GetTemplate() => template;
	internal byte[] GetOriginalBytes() => sourceBytes;
	internal byte[] GetCurrentBytes() => currentBytes;
	internal XDocument GetCurrentDocument() => document;
	internal StylesheetInfo GetStyleSheetInfo() => inspection;
	internal bool IsFromLibrary() => isTemplate;
	/// <summary>
	/// A null savedBytes, as set for editable copies, counts as unsaved until MarkSaved is called.
	/// </summary>
	internal bool HasUnsavedChanges() => savedBytes == null || !currentBytes.SequenceEqual(savedBytes);
	internal bool CanUndo() => undo.Count != 0;
	internal bool GetHasManualEdits() => hasManualEdits;
	internal string FindPaperSize()
	{
		string paper = GetPaperSize(false);
		if (paper != null) return paper;
		foreach (XElement style in document.Descendants().Where(e => e.Name.LocalName == "style"))
		{
			Match match = Regex.Match(style.Value, @"@page\s*\{[^}]*\bsize\s*:\s*(A[45])\b", RegexOptions.IgnoreCase);
			if (match.Success) return match.Groups[1].Value.ToUpperInvariant();
		}
		return template?.GetPaperSize();
	}
	/// <summary>
	/// Reparses the source only when an original value is requested and current bytes are a
	/// different array; only the exact values "A4" or "A5" are returned.
	/// </summary>
	internal string GetPaperSize(bool original)
	{
		string saved = (String)(original && currentBytes != sourceBytes ? XmlDocuments.LoadXmlBytes(sourceBytes) : document).Root.Attribute(DocumentKind.EditorNamespace + "paper");
		return saved == "A4" || saved == "A5" ? saved : null;
	}
	internal string GetXmlText() => TextCodec.DecodeText(currentBytes, document.Declaration?.Encoding);
	/// <summary>
	/// The cache stays valid because hashes come from the source or library resource, never from
	/// edited bytes.
	/// </summary>
	internal string[] GetScriptHashes() => scriptHashes ?? (scriptHashes = ComputeScriptHashes());
	private string[] scriptHashes;
	/// <summary>
	/// Only childless, unqualified script elements are hashed; CRLF and lone CR become LF first so
	/// line-ending differences give the same SHA-256, and duplicate Base64 hashes are dropped.
	/// </summary>
	private string[] ComputeScriptHashes()
	{
		byte[] payload = isTemplate ? TemplateCatalog.ReadResourceBytes(template.GetId() + ".xslt") : sourceBytes;
		using (SHA256 sha = SHA256.Create())
		{
			return XmlDocuments.LoadXmlBytes(payload).Descendants("script").Where(e => !e.HasElements).Select(e => e.Value.Replace("\r\n", "\n").Replace('\r', '\n')).Select(text => Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)))).Distinct(StringComparer.Ordinal).ToArray();
		}
	}
	/// <summary>
	/// The license check throws before any resource is read.
	/// </summary>
	internal static TemplateDocument FromTemplate(InvoiceTemplate selected)
	{
		if (!LicenseManager.IsLicensed(selected.GetFolderName())) throw new InvalidOperationException("Bu şablon lisans kapsamında değil.");
		return new TemplateDocument(TemplateCatalog.ReadResourceBytes(selected.GetId() + ".xslt"), selected.GetDisplayName(), null, selected);
	}
	/// <summary>
	/// Starting with savedBytes null makes the new copy report unsaved changes immediately.
	/// </summary>
	internal static TemplateDocument FromEditableCopy(InvoiceTemplate template) => new TemplateDocument(InvoiceBrandingXslt.BuildBrandedXslt(template), template.GetDisplayName() + " · Düzenlenebilir kopya", null, template) { savedBytes = null };
	internal static TemplateDocument FromFile(String path) => new TemplateDocument(XmlDocuments.ReadFileBytes(path), Path.GetFileName(path), Path.GetFullPath(path), null);
	internal static TemplateDocument FromSource(XsltResource resource) => new TemplateDocument(resource.Content(), resource.Name(), null, null);
	/// <summary>
	/// The change runs on a clone, so an exception inside it leaves the document untouched; the
	/// existing manual-edit flag is carried forward.
	/// </summary>
	internal void ApplyEdit(Action<XDocument> change)
	{
		XDocument next = new XDocument(document);
		change(next);
		Commit(next, XmlDocuments.SaveXml(next, currentBytes), hasManualEdits);
	}
	/// <summary>
	/// Parsing comes first, so malformed text throws before anything changes; the limit is 24 ×
	/// 1024 × 1024 = 25,165,824 encoded bytes, and accepted text is marked as a manual edit.
	/// </summary>
	internal void LoadFromText(string decodedText)
	{ XDocument next = XmlDocuments.LoadXml(decodedText); byte[] bytes = TextCodec.EncodeText(decodedText, next.Declaration?.Encoding, currentBytes); if (bytes.Length > 24 * 1024 * 1024) throw new InvalidDataException("XSLT dosyası 24 MB sınırını aşıyor."); Commit(next, bytes, true); }
	/// <summary>
	/// Byte-identical results are ignored and leave no undo entry; StylesheetInfo is built before
	/// any field changes, so an invalid root throws with state intact. A Stack enumerates newest
	/// first, so Take(15) keeps the newest, Reverse restores push order and the oldest entry is
	/// dropped, for example 16 entries become 15.
	/// </summary>
	private void Commit(XDocument next, byte[] bytes, bool manual) { if (bytes.SequenceEqual(currentBytes)) return; StylesheetInfo nextInspection = new StylesheetInfo(next); undo.Push((currentBytes, hasManualEdits)); currentBytes = bytes; hasManualEdits = manual; document = next; inspection = nextInspection; if (undo.Count > 15) { var kept = undo.Take(15).Reverse().ToArray(); undo.Clear(); foreach (var item in kept) undo.Push(item); } }
	/// <summary>
	/// Undo leaves savedBytes alone; HasUnsavedChanges compares content, so undoing back to the
	/// saved bytes reads as saved.
	/// </summary>
	internal void Undo() { if (undo.Count == 0) return; var previous = undo.Pop(); currentBytes = previous.Bytes; hasManualEdits = previous.Manual; document = XmlDocuments.LoadXmlBytes(currentBytes); inspection = new StylesheetInfo(document); }
    internal void MarkSaved() => savedBytes = currentBytes;
    /// <summary>
    /// Each feature is extracted from both the source and the current document and compared; manual
    /// edits are listed only while the bytes still differ from the source.
    /// </summary>
    internal string DescribeChanges()
	{ XDocument original = XmlDocuments.LoadXmlBytes(sourceBytes); var changes = new List<string>(); if (hasManualEdits && !currentBytes.SequenceEqual(sourceBytes)) changes.Add("XSLT kodunda elle yapılan düzenlemeler");
		if (!XNode.DeepEquals(ImageLoader.Find(original)?.GetElement(), ImageLoader.Find(document)?.GetElement())) changes.Add("Logo ve yerleşim");
		ArchiveStampImage old = ArchiveStampImage.Detect(original), now = ArchiveStampImage.Detect(document);
		// A change in the stamp's select value takes precedence; its position is compared only
		// when that value is unchanged and a select exists.
		if ((old?.SelectValue ?? "") != (now?.SelectValue ?? "")) changes.Add("Kaşe-imza görseli"); else if (now?.HasSelect == true && old?.HasVisualsAncestor != now.HasVisualsAncestor) changes.Add("Kaşe-imza konumu");
		if (!XNode.DeepEquals(BankSection.FindBankSection(original)?.BuildBankElement, BankSection.FindBankSection(document)?.BuildBankElement)) changes.Add("Banka kaynağı ve hesaplar");
		if (!XNode.DeepEquals(ThemeStyler.FindPaletteElement(original), ThemeStyler.FindPaletteElement(document))) changes.Add("Renk paleti"); if (FontFamilyStyle.GetFontFamily(original) != FontFamilyStyle.GetFontFamily(document)) changes.Add("Yazı tipi");
		// Columns match only if names and selected flags agree in the same order.
		var oldColumns = ColumnVisibility.GetShowColumns(original).Select(c => (c.Name(), c.IsSelected())); var newColumns = ColumnVisibility.GetShowColumns(document).Select(c => (c.Name(), c.IsSelected())); if (!oldColumns.SequenceEqual(newColumns)) changes.Add("Sütun görünürlüğü");
		return changes.Count == 0 ? "Kaynağa göre içerik düzenlemesi yok." : String.Join(Environment.NewLine, changes.Select(s => "• " + s)); }
}
/// <summary>
/// A read-only snapshot built once per document version; TemplateDocument replaces it on every
/// Commit or Undo.
/// </summary>
internal sealed class StylesheetInfo
{
    internal string GetVersion() => version;
    private readonly string version;
    internal bool GetHasLogo() => hasLogo;
    private readonly bool hasLogo;
    internal bool GetHasStamp() => hasStamp;
    private readonly bool hasStamp;
    internal bool GetHasBankInfo() => hasBankInfo;
    private readonly bool hasBankInfo;
    internal bool GetHasColorPalette() => hasColorPalette;
    private readonly bool hasColorPalette;
    internal bool GetHasCustomFont() => hasCustomFont;
    private readonly bool hasCustomFont;
    internal bool GetHasColumnSet() => hasColumnSet;
    private readonly bool hasColumnSet;
    internal bool GetHasInlineScript() => hasInlineScript;
    private readonly bool hasInlineScript;
    internal bool GetHasIncludes() => hasIncludes;
    private readonly bool hasIncludes;
    internal string[] GetExternalReferences() => externalReferences;
    private readonly string[] externalReferences;
	/// <summary>
	/// Throws unless the root is xsl:stylesheet or xsl:transform in the XSLT namespace; include and
	/// import are checked only as direct children of the root here, while script detection covers
	/// the msxsl namespace anywhere.
	/// </summary>
	internal StylesheetInfo(XDocument document)
	{ XElement root = document.Root ?? throw new InvalidDataException("XSLT kök öğesi bulunamadı."); if (root.Name != XmlDocuments.XslNamespace + "stylesheet" && root.Name != XmlDocuments.XslNamespace + "transform") throw new InvalidDataException("xsl:stylesheet veya xsl:transform bekleniyor."); version = (String)root.Attribute("version") ?? "belirtilmedi"; hasIncludes = root.Elements(XmlDocuments.XslNamespace + "include").Any() || root.Elements(XmlDocuments.XslNamespace + "import").Any(); hasLogo = ImageLoader.Find(document) != null; ArchiveStampImage documentStamp = ArchiveStampImage.Detect(document); hasStamp = documentStamp != null; hasBankInfo = BankSection.FindBankSection(document) != null; hasColorPalette = ThemeStyler.FindPaletteElement(document) != null; hasCustomFont = FontFamilyStyle.HasFontFamily(document); hasColumnSet = ColumnVisibility.GetShowColumns(document).Length > 0; hasInlineScript = document.Descendants(XName.Get("script", "urn:schemas-microsoft-com:xslt")).Any(); externalReferences = ReferencedFiles(document, documentStamp).Distinct(StringComparer.Ordinal).ToArray(); }
	/// <summary>
	/// Yields labels lazily, and one element may produce several; the constructor removes
	/// duplicates.
	/// </summary>
	private static IEnumerable<String> ReferencedFiles(XDocument document, ArchiveStampImage documentStamp)
	{
		foreach (XElement element in document.Descendants())
		{
			if (element.Name == XmlDocuments.XslNamespace + "include" || element.Name == XmlDocuments.XslNamespace + "import") yield return element.Name.LocalName + " · " + RefType((String)element.Attribute("href"));
			// Non-XSLT elements use href for link and src otherwise; data URIs, fragment
			// references and the detected stamp image are skipped.
			if (element.Name.Namespace != XmlDocuments.XslNamespace)
			{ string attribute = element.Name.LocalName.ToLowerInvariant() == "link" ? (String)element.Attribute("href") : (String)element.Attribute("src"); if (!String.IsNullOrWhiteSpace(attribute) && !attribute.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !attribute.StartsWith("#", StringComparison.Ordinal) && (documentStamp == null || !documentStamp.MatchesImage(element))) yield return element.Name.LocalName.ToLowerInvariant() + " · " + RefType(attribute); }
			if (element.Name == XmlDocuments.XslNamespace + "attribute" && (String)element.Attribute("name") == "src" && !String.IsNullOrWhiteSpace(element.Value) && !element.Value.Trim().StartsWith("data:", StringComparison.OrdinalIgnoreCase)) yield return "xsl:attribute src · " + RefType(element.Value);
			// Collects CSS url(...) targets and quoted @import targets from non-XSLT style
			// elements, with the same data and fragment filters.
			if (element.Name.LocalName == "style" && element.Name.Namespace != XmlDocuments.XslNamespace)
			{ foreach (Match match in Regex.Matches(element.Value, @"url\(\s*['""]?(?<src>[^'""\s\)]+)|@import\s+['""](?<src>[^'""]+)", RegexOptions.IgnoreCase)) { string target = match.Groups["src"].Value; if (!target.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !target.StartsWith("#")) yield return "CSS · " + RefType(target); } }
			// Flags any XSLT element whose attribute calls document(, since that XPath function
			// can load another file.
			if (element.Name.Namespace == XmlDocuments.XslNamespace && element.Attributes().Any(a => !a.IsNamespaceDeclaration && Regex.IsMatch(a.Value, @"\bdocument\s*\("))) yield return "XPath document()"; } }

	/// <summary>
	/// Empty becomes missing address; a leading brace is an attribute value template and so
	/// dynamic; an absolute URI is a local file or an external address; anything else, such as
	/// "logo.png", is a relative file.
	/// </summary>
	private static string RefType(string target) { if (String.IsNullOrWhiteSpace(target)) return "adres eksik"; if (target.StartsWith("{", StringComparison.Ordinal)) return "dinamik adres"; return Uri.TryCreate(target, UriKind.Absolute, out Uri uri) ? uri.IsFile ? "yerel dosya" : "dış adres" : "göreli dosya"; }
    internal bool IsXslt2Or3Version() => IsXslt2Or3(version);
    internal bool IsXslt2Version() => ParseVersion(version) == 2m;
    internal bool IsVersionAtMostThree() => ParseVersion(version) == 1m || IsXslt2Or3Version();
    internal static bool IsXslt2Or3(String version) { decimal value = ParseVersion(version); return value == 2m || value == 3m; }
    /// <summary>
    /// Parses with the invariant culture, allowing only a decimal point and surrounding spaces, so
    /// "2.0" gives 2 and text such as "belirtilmedi" gives 0, which matches no version check.
    /// </summary>
    private static decimal ParseVersion(String version)
    { return Decimal.TryParse(version, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out decimal value) ? value : 0m; }
}
}
