/*
 * Saves editor profiles (logo, archive stamp image, bank accounts, color palette and font) as XML
 * files, copies them out of a template document and back into another one, keeps a ten-entry
 * recent-files list, and models and edits page size and margins for printing or PDF export.
 * ReadProfile fills only the sections the current template supports and leaves the rest null.
 * ApplyProfile skips null sections and reports by name the ones the target template cannot hold.
 * PageLayout.Parse turns size and margin strings with length units into a checked layout in
 * millimeters. PrintDialogForm shows that layout and, on acceptance, rebuilds it from its
 * controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DradeVio {
/// <summary>
/// ProfileStore serializes this with XmlSerializer. A null section means the profile does not carry
/// it, and ApplyProfile then leaves that part of the template unchanged.
/// </summary>
public sealed class EditorProfile { public string Name { get; set; } public ProfileLogo Logo { get; set; } public string ArchiveStampImage { get; set; } public ProfileBank Bank { get; set; } public string[] Colors { get; set; } public string FontFamily { get; set; } }
/// <summary>
/// ImageUri holds either an inline data:image/ URI or null, because ReadProfile drops other image
/// sources.
/// </summary>
public sealed class ProfileLogo { public string ImageUri { get; set; } public int Width { get; set; } public int Height { get; set; } public bool KeepRatio { get; set; } public string Alignment { get; set; } public bool Hidden { get; set; } }
/// <summary>
/// Accounts starts as an empty list, so a new ProfileBank has no null list. XPath is the template
/// mapping, and ApplyProfile checks it before using it.
/// </summary>
public sealed class ProfileBank { public bool Manual { get; set; } public string XPath { get; set; } public List<ProfileAccount> Accounts { get; set; } = new List<ProfileAccount>(); }
public sealed class ProfileAccount { public string Bank { get; set; } public string Branch { get; set; } public string Iban { get; set; } public string Account { get; set; } public string Currency { get; set; } public string Swift { get; set; } public string Note { get; set; } }

}

namespace App.Invoicing {
using DradeVio;

/// <summary>
/// Profiles are stored as "&lt;name&gt;.profile.xml" in the Profiles subfolder of the given root.
/// Load and save build their paths through ProfilePath, so names that cannot be file names never
/// reach the file system.
/// </summary>
internal sealed class ProfileStore {
 private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(EditorProfile));
 private readonly string folder;
 internal ProfileStore(string root) => folder = Path.Combine(root, "Profiles");
 /// <summary>
 /// A missing folder gives an empty array rather than an exception. Names come back without the
 /// suffix and sorted case-insensitively in the current culture; for example, "Main.profile.xml" is
 /// listed as "Main".
 /// </summary>
 internal string[] ListProfiles() => !Directory.Exists(folder) ? Array.Empty<string>() : Directory.GetFiles(folder, "*.profile.xml").Select(x => Path.GetFileName(x).Substring(0, Path.GetFileName(x).Length - ".profile.xml".Length)).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();
 /// <summary>
 /// Reads the whole file into memory first, then deserializes it through the reader that
 /// XmlDocuments creates. An invalid name throws InvalidDataException from ProfilePath before
 /// anything is read.
 /// </summary>
 internal EditorProfile LoadProfile(string profileName) { using var bytes = new MemoryStream(XmlDocuments.ReadFileBytes(ProfilePath(profileName)), false); using var reader = XmlDocuments.CreateReader(bytes, ""); return (EditorProfile)Serializer.Deserialize(reader); }
 /// <summary>
 /// The name is checked before the folder is created. Serialization goes into a uniquely named .tmp
 /// file in the same folder, which then replaces the target (or is moved there if no target
 /// exists), so a failed write leaves the previous profile intact. The finally block deletes the
 /// temp file only if it was never moved.
 /// </summary>
 internal void SaveProfile(EditorProfile profile) { string target = ProfilePath(profile.Name); Directory.CreateDirectory(folder); string temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp"); try { using (var writer = XmlWriter.Create(temp, new XmlWriterSettings { Indent = true })) Serializer.Serialize(writer, profile); if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); } finally { if (File.Exists(temp)) File.Delete(temp);} }
 /// <summary>
 /// Rejects empty or whitespace names, names over 70 characters, leading or trailing spaces,
 /// invalid file-name characters and names ending in a dot, which includes ".". For example, "Main
 /// " fails the Trim check, while "Main" maps to Profiles/Main.profile.xml.
 /// </summary>
 private string ProfilePath(string profileName) { if (string.IsNullOrWhiteSpace(profileName) || profileName.Length > 70 || profileName != profileName.Trim() || profileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || profileName == "." || profileName.EndsWith(".")) throw new InvalidDataException("Profil adı 1–70 karakter olmalı ve dosya adı olarak kullanılabilmeli."); return Path.Combine(folder, profileName + ".profile.xml"); }
 /// <summary>
 /// Colors and font are captured only when the style sheet supports them and are otherwise left
 /// null, so ApplyProfile skips them. A supported font with no value is stored as "" to tell it
 /// apart from an unsupported one. The logo image is kept only if it is an inline data:image/ URI.
 /// Logo and Bank stay null when the template has no such part.
 /// </summary>
 internal static EditorProfile ReadProfile(string name, TemplateDocument host) { var profile = new EditorProfile { Name = name }; profile.Colors = host.GetStyleSheetInfo().GetHasColorPalette() ? ThemeStyler.ReadColors(host.GetCurrentDocument()) : null; profile.ArchiveStampImage = ArchiveStampImage.Detect(host.GetCurrentDocument())?.SelectValue; profile.FontFamily = host.GetStyleSheetInfo().GetHasCustomFont() ? (FontFamilyStyle.GetFontFamily(host.GetCurrentDocument()) ?? "") : null; if (ImageLoader.Find(host.GetCurrentDocument())?.ReadSettings() is { } logo) profile.Logo = new ProfileLogo { ImageUri = logo.ImageData?.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) == true ? logo.ImageData : null, Width = logo.Width, Height = logo.Height, KeepRatio = logo.KeepAspectRatio, Alignment = logo.Alignment, Hidden = logo.Hidden }; if (BankSection.FindBankSection(host.GetCurrentDocument())?.ReadConfig() is { } bank) profile.Bank = new ProfileBank { Manual = bank.IsManual, XPath = bank.XPath, Accounts = bank.Accounts.Select(a => new ProfileAccount { Bank = a.BankName, Branch = a.Branch, Iban = a.Iban, Account = a.AccountNumber, Currency = a.Currency, Swift = a.Swift, Note = a.Description }).ToList() }; return profile; }
 /// <summary>
 /// All changes run inside a single ApplyEdit callback, which collects the names of the sections
 /// the target template lacks. Sections that are null in the profile are neither applied nor
 /// reported.
 /// </summary>
 internal static string ApplyProfile(EditorProfile profile, TemplateDocument host) { var omitted = new List<string>(); host.ApplyEdit(document => { if (profile.Logo != null) { var logo = ImageLoader.Find(document); if (logo != null) logo.Apply(new LogoSettings { ImageData = profile.Logo.ImageUri, Width = profile.Logo.Width, Height=profile.Logo.Height, KeepAspectRatio=profile.Logo.KeepRatio, Alignment=profile.Logo.Alignment, Hidden=profile.Logo.Hidden }); else omitted.Add("logo"); }
 // An empty stamp value is still applied where a stamp exists. When no stamp exists it is not
 // reported as omitted, since there was nothing to carry over.
 if (profile.ArchiveStampImage != null) { var p = ArchiveStampImage.Detect(document); if (p != null) p.SetImage(profile.ArchiveStampImage); else if (profile.ArchiveStampImage.Length != 0) omitted.Add("kaşe-imza"); }
 // If the stored XPath fails validation, the template's current XPath is kept and only the mapping
 // is reported as omitted. The accounts are still applied.
 if (profile.Bank != null) { if (BankSection.FindBankSection(document) is { } bank) { var xp = bank.ReadConfig().XPath; try { if (!string.IsNullOrWhiteSpace(profile.Bank.XPath)) xp = bank.ValidateXPath(profile.Bank.XPath); } catch (Exception ex) when (ex is System.Xml.XPath.XPathException || ex is InvalidDataException) { omitted.Add("banka XPath eşleştirmesi"); }
 // xp holds either the checked profile XPath or the template's own XPath read just before. The
 // accounts are mapped back field by field, the reverse of ReadProfile.
 bank.ApplyBankSection(new AccountGroup { XPath = xp, IsManual = profile.Bank.Manual, Accounts = profile.Bank.Accounts.Select(a=> new BankAccount { BankName=a.Bank,Branch=a.Branch,Iban=a.Iban,AccountNumber=a.Account,Currency=a.Currency,Swift=a.Swift,Description=a.Note }).ToList()}); } else omitted.Add("banka"); }
 // The palette is applied only if the document has a palette element.
 if (profile.Colors != null) { if (ThemeStyler.FindPaletteElement(document) != null) ThemeStyler.ApplyPalette(document, profile.Colors); else omitted.Add("renkler"); }
 // An empty FontFamily still counts as set and is applied; only null skips the font. The resulting
 // message lists the omitted sections after "·".
 if (profile.FontFamily != null) { if (FontFamilyStyle.HasFontFamily(document)) FontFamilyStyle.SetFontFamily(document, profile.FontFamily); else omitted.Add("yazı tipi"); }
 }); return omitted.Count == 0 ? "Profil uygulandı." : "Profil uygulandı. Bu şablonun desteklemediği alanlar · " + string.Join(", ", omitted); }
}
/// <summary>
/// Keeps up to ten existing paths in Recent.xml, newest first, and Load drops missing files before
/// taking ten. Add puts the target first and removes later case-insensitive duplicates, so
/// reopening a file moves it to the top; for example, Add("B") on [a, b, c] stores [B, a, c].
/// </summary>
internal sealed class RecentFiles { private readonly string path; internal RecentFiles(string root) => path = Path.Combine(root,"Recent.xml"); internal string[] Load() => !File.Exists(path) ? Array.Empty<string>() : XmlDocuments.LoadXmlBytes(XmlDocuments.ReadFileBytes(path)).Root?.Elements("file").Select(x=>x.Value).Where(File.Exists).Take(10).ToArray() ?? Array.Empty<string>(); internal void Add(string target) { Directory.CreateDirectory(Path.GetDirectoryName(path)); var items = new[]{target}.Concat(Load()).Distinct(StringComparer.OrdinalIgnoreCase).Take(10); File.WriteAllBytes(path, XmlDocuments.SaveXml(new XDocument(new XElement("recent", items.Select(item=>new XElement("file",item)))), null)); } }
/// <summary>
/// Immutable A4 (210×297) or A5 (148×210) page in millimeters, with width and height swapped for
/// landscape. The constructor assigns the fields before checking because the checks read them
/// through the properties. It throws for any other paper, for a negative margin, or for a pair of
/// opposite margins not strictly below their shared edge. Parse reads values[0] as lowercase
/// keywords ("a4 landscape") or two lengths; for example, "297mm 210mm" gives A4 landscape. It
/// reads values[1..4] as top, right, bottom and left, and zeroes any pair that does not fit.
/// </summary>
internal sealed class PageLayout { private const double MillimetersPerInch = 25.4; private readonly string paperName; private readonly bool landscape; private readonly double marginTop, marginRight, marginBottom, marginLeft; internal PageLayout(string paper,bool landscape,double top,double right,double bottom,double left){paperName=paper;this.landscape=landscape;marginTop=top;marginRight=right;marginBottom=bottom;marginLeft=left;if(paper != "A4" && paper != "A5" || !FitsMargins(MarginTop,MarginBottom,PageHeight)||!FitsMargins(MarginLeft,MarginRight,PageWidth)) throw new InvalidDataException("Kenar boşluklarının toplamı sayfanın kullanılabilir ölçüsünü aşamaz.");} internal string PaperName=>paperName; internal bool IsLandscape=>landscape; internal double MarginTop=>marginTop; internal double MarginRight=>marginRight; internal double MarginBottom=>marginBottom; internal double MarginLeft=>marginLeft; internal double PortraitWidth=>PaperName=="A5"?148:210; internal double PortraitHeight=>PaperName=="A5"?210:297; internal double PageWidth=>IsLandscape?PortraitHeight:PortraitWidth; internal double PageHeight=>IsLandscape?PortraitWidth:PortraitHeight; internal static double MillimetersToInches(double value)=>value/MillimetersPerInch; internal string FormatMargins=>string.Join(" ",new[]{FormatMillimeters(MarginTop),FormatMillimeters(MarginRight),FormatMillimeters(MarginBottom),FormatMillimeters(MarginLeft)}); internal static PageLayout Parse(string declaredPaper,string[] values,string fallbackPaper=null) { string size=(values!=null?values[0]:null) ?? ""; string[] parts=size.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries); string inferred=null; bool landscape=false; foreach(var part in parts){ if(part=="a4"||part=="a5")inferred=part.ToUpperInvariant();else if(part=="landscape")landscape=true;} if(inferred==null && parts.Length==2){ double leftWidth=ParseLength(parts[0]),leftHeight=ParseLength(parts[1]),shortEdge=Math.Min(leftWidth,leftHeight),longEdge=Math.Max(leftWidth,leftHeight); if(MatchesSize(shortEdge,longEdge,148,210)) inferred="A5"; else if(MatchesSize(shortEdge,longEdge,210,297)) inferred="A4"; if(inferred!=null) landscape=leftWidth>leftHeight; } string paper=declaredPaper ?? inferred ?? fallbackPaper ?? "A4"; double top=ParseLength(values!=null?values[1]:null),right=ParseLength(values!=null?values[2]:null),bottom=ParseLength(values!=null?values[3]:null),left=ParseLength(values!=null?values[4]:null); int width=paper=="A5"?148:210,height=paper=="A5"?210:297; if(!FitsMargins(top,bottom,landscape?width:height)){top=bottom=0;} if(!FitsMargins(left,right,landscape?height:width)){left=right=0;} return new PageLayout(paper,landscape,top,right,bottom,left); }
 /// <summary>
 /// MatchesSize allows less than half a millimeter on each edge. ParseLength returns millimeters:
 /// cm ×10, in ×25.4, pt is in/72, pc is in/6, px is in/96, and q is a quarter millimeter, so
 /// "72pt" gives 25.4. Non-matching text, negative values, uppercase units and unitless numbers all
 /// yield 0. FormatMillimeters writes up to two decimals in the invariant culture, for example
 /// "12.5mm".
 /// </summary>
 private static bool MatchesSize(double shortEdge,double longEdge,double expectedShort,double expectedLong)=>Math.Abs(shortEdge-expectedShort)<.5 && Math.Abs(longEdge-expectedLong)<.5; private static bool FitsMargins(double first,double second,double available)=>first>=0&&second>=0&&first+second<available; private static string FormatMillimeters(double value)=>value.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture)+"mm"; private static double ParseLength(string text){var match=System.Text.RegularExpressions.Regex.Match(text??"","^\\s*(\\d+(?:\\.\\d+)?|\\.\\d+)\\s*(mm|cm|in|pt|pc|px|q)?\\s*$"); if(!match.Success||!double.TryParse(match.Groups[1].Value,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var n)||double.IsInfinity(n))return 0; var unit=match.Groups[2].Value; return unit=="mm"?n:unit=="cm"?n*10:unit=="in"?n*25.4:unit=="pt"?n*25.4/72:unit=="pc"?n*25.4/6:unit=="q"?n/4:unit=="px"?n*25.4/96:0; }
}
/// <summary>
/// SelectedLayout keeps the layout passed in unless Accept succeeds.
/// </summary>
internal sealed class PrintDialogForm : Form { private readonly ComboBox paperBox,orientationBox; private readonly NumericUpDown topBox,rightBox,bottomBox,leftBox,copiesBox; private readonly TextBox pageRangeBox; private PageLayout layout; private readonly Label statusLabel;
 internal PageLayout SelectedLayout { get=>layout; private set=>layout=value; }
 /// <summary>
 /// print sets the title and also decides whether the printer, copies and page-range rows are
 /// added.
 /// </summary>
 internal PrintDialogForm(PageLayout layout,bool print){Text=print?"Yazdır":"PDF kaydet";Name="PrintDialog";Icon=AppInfo.GetIcon();Font=new System.Drawing.Font("Segoe UI",9F);BackColor=System.Drawing.Color.White;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;AutoSize=true;AutoSizeMode=AutoSizeMode.GrowAndShrink;Padding=new Padding(12);
  // Preselects the default printer. If its name is not among the installed printers the index
  // stays -1, so the first printer is taken; with no printers the box stays empty and Accept
  // refuses to print.
  var printers=System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray();printerBox=CreateComboBox("PrinterName",printers);printerBox.Width=282;printerBox.SelectedItem=printers.Length==0?null:new System.Drawing.Printing.PrinterSettings().PrinterName;if(printerBox.SelectedIndex<0&&printers.Length!=0)printerBox.SelectedIndex=0;
  copiesBox=new NumericUpDown{Name="Copies",Minimum=1,Maximum=99,Value=1,Width=78};pageRangeBox=new TextBox{Name="PageRange",Width=102};paperBox=CreateComboBox("PaperSize","A4","A5");orientationBox=CreateComboBox("Orientation","Dikey","Yatay");
  topBox=CreateMarginBox("MarginTop");rightBox=CreateMarginBox("MarginRight");bottomBox=CreateMarginBox("MarginBottom");leftBox=CreateMarginBox("MarginLeft");statusLabel=new Label{Name="PrintStatus",AutoSize=true,ForeColor=System.Drawing.Color.Firebrick,MaximumSize=new System.Drawing.Size(400,0)};
  // Four columns hold two label/control pairs per row, in columns 0–1 and 2–3.
  var table=new TableLayoutPanel{ColumnCount=4,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Fill};int row=0;
  // Only the second AddField of a row uses row++, so the row advances after both pairs are placed.
  // The printer box spans columns 1–3.
  if(print){AddField(table,"Yazıcı",printerBox,row,0);table.SetColumnSpan(printerBox,3);row++;AddField(table,"Kopya",copiesBox,row,0);AddField(table,"Sayfalar",pageRangeBox,row++,2);}
  AddField(table,"Kâğıt",paperBox,row,0);AddField(table,"Yön",orientationBox,row++,2);AddField(table,"Üst (mm)",topBox,row,0);AddField(table,"Sağ (mm)",rightBox,row++,2);AddField(table,"Alt (mm)",bottomBox,row,0);AddField(table,"Sol (mm)",leftBox,row++,2);AddSpanning(table,statusLabel,row++);
  var accept=TemplateEditorForm.CreateButton(print?"Yazdır":"PDF kaydet",(_,_)=>Accept(print),true);accept.Name="AcceptPrint";var cancel=TemplateEditorForm.CreateButton("Vazgeç",(_,_)=>DialogResult=DialogResult.Cancel);
  // With a right-to-left flow, cancel, added first, ends up at the far right and accept sits to
  // its left.
  var actions=new FlowLayoutPanel{FlowDirection=FlowDirection.RightToLeft,AutoSize=true,Dock=DockStyle.Fill};actions.Controls.Add(cancel);actions.Controls.Add(accept);AddSpanning(table,actions,row);
  // SelectedLayout is set before the form is shown, so cancelling returns the original layout.
  Controls.Add(table);AcceptButton=accept;CancelButton=cancel;SelectedLayout=layout;ShowLayout(layout);}
 internal string SelectedPrinter=>printerBox.SelectedItem as string;
 internal int Copies=>(int)copiesBox.Value; internal string PageRange=>pageRangeBox.Text.Trim();
 /// <summary>
 /// Margin boxes cap at 297, the longest page edge. A checked layout keeps each margin below its
 /// edge, so ShowLayout can assign it without going out of range.
 /// </summary>
 private readonly System.Windows.Forms.ComboBox printerBox; private static ComboBox CreateComboBox(string name,params string[] values){var box=new ComboBox{Name=name,DropDownStyle=ComboBoxStyle.DropDownList,Width=102};box.Items.AddRange(values);return box;} private static NumericUpDown CreateMarginBox(string name)=>new NumericUpDown{Name=name,DecimalPlaces=2,Increment=.5M,Maximum=297,Width=78};
 private static void AddField(TableLayoutPanel layout,string text,Control control,int row,int column){layout.Controls.Add(new Label{Text=text,AutoSize=true,Anchor=AnchorStyles.Left},column,row);control.Anchor=AnchorStyles.Left;layout.Controls.Add(control,column+1,row);} private static void AddSpanning(TableLayoutPanel layout,Control control,int row){layout.Controls.Add(control,0,row);layout.SetColumnSpan(control,4);}
 /// <summary>
 /// Orientation index 1 means landscape ("Yatay"), the same index Accept reads back.
 /// </summary>
 private void ShowLayout(PageLayout value){paperBox.SelectedItem=value.PaperName;orientationBox.SelectedIndex=value.IsLandscape?1:0;topBox.Value=(decimal)value.MarginTop;rightBox.Value=(decimal)value.MarginRight;bottomBox.Value=(decimal)value.MarginBottom;leftBox.Value=(decimal)value.MarginLeft;}
 /// <summary>
 /// Builds a new PageLayout so the constructor's margin check applies, and checks printer and page
 /// range only when printing. An InvalidDataException keeps the dialog open and shows its message
 /// in statusLabel. OK and the new layout are set only after all checks pass.
 /// </summary>
 private void Accept(bool commit){try{var created=new PageLayout((string)paperBox.SelectedItem,orientationBox.SelectedIndex==1,(double)topBox.Value,(double)rightBox.Value,(double)bottomBox.Value,(double)leftBox.Value);if(commit){if(string.IsNullOrEmpty(SelectedPrinter))throw new InvalidDataException("Bir yazıcı seçin.");if(!IsValidPageRange(PageRange))throw new InvalidDataException("Sayfa aralığını kontrol edin. Örnek 1-3,5");}SelectedLayout=created;DialogResult=DialogResult.OK;}catch(InvalidDataException ex){statusLabel.Text=ex.Message;}}
 /// <summary>
 /// Empty text passes. Otherwise each comma-separated part must be n or n-m with n ≥ 1 and m ≥ n,
 /// and numbers too large for int fail TryParse. For example, "1-3,5" passes while "3-1", "0" and
 /// "1,,2" fail.
 /// </summary>
 private static bool IsValidPageRange(string text){if(text.Length==0)return true;foreach(var part in text.Split(',')){var match=System.Text.RegularExpressions.Regex.Match(part,"^\\s*([0-9]+)(?:\\s*-\\s*([0-9]+))?\\s*$");if(!match.Success||!int.TryParse(match.Groups[1].Value,out int first)||first<1)return false;if(match.Groups[2].Success&&(!int.TryParse(match.Groups[2].Value,out int last)||last<first))return false;}return true;}
}
}
