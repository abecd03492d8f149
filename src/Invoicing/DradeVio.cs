/*
 * Reads and edits the archive stamp-image slot of an XSLT invoice template, and holds bank-account
 * rows with their validation. Detect accepts two layouts. One is a strictly shaped stamp xsl:param
 * with its img, plus the QR div and the enclosing xsl:if when both are found. The other, used when
 * no such param, image or variable exists, is the QR div alone. SetImage checks that the image
 * decodes, then writes or creates the param. WrapInStampDiv then rebuilds the stamp block around
 * the QR div from the embedded arsiv.xslt. BankAccount.ValidateRow throws InvalidDataException
 * with a row-numbered prefix on the first failing rule.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace App.Invoicing
{
	internal sealed class ArchiveStampImage
	{
		private const string ParamName = "archiveStampImage";

		private const string ImageRole = "archive-stamp-image";

		private static readonly XNamespace Xsl = XmlDocuments.XslNamespace;

		private readonly XElement selectParam;

		private readonly XElement stampImage;

		private readonly XElement qrCode;

		private readonly XElement stampCondition;

		private ArchiveStampImage(XElement param, XElement image = null, XElement qr = null, XElement condition = null)
		{
			selectParam = param;
			stampImage = image;
			qrCode = qr;
			stampCondition = condition;
		}

		internal string SelectValue
		{
			get
			{
				if (selectParam != null)
				{
					// Detect only accepts a select that is one quoted literal, so trimming quotes
					// yields the raw value, e.g. "'data:x'" gives "data:x".
					return ((string)selectParam.Attribute("select")).Trim(new char[1] { '\'' });
				}
				return "";
			}
		}

		internal bool HasSelect
		{
			get
			{
				return SelectValue.Length != 0;
			}
		}

		internal bool HasVisualsAncestor
		{
			get
			{
				XElement image = stampImage;
				if (image == null)
				{
					return false;
				}
				// Checks every ancestor, not just the parent, for a div with the visuals class.
				return image.Ancestors("div").Any((XElement div) => (string)div.Attribute("class") == "invoice-brand__visuals");
			}
		}

		internal bool IsComplete
		{
			get
			{
				if (qrCode != null)
				{
					// The QR div is only looked up when a condition was found, so an instance
					// holding only the QR div is never complete.
					return stampCondition != null;
				}
				return false;
			}
		}

		internal bool MatchesImage(XElement element)
		{
			// Compares by reference. An empty select matches, while a non-empty one must also be a
			// data URI.
			if (stampImage == element)
			{
				if (HasSelect)
				{
					return ImageLoader.IsDataUri(SelectValue);
				}
				return true;
			}
			return false;
		}

		internal static ArchiveStampImage Detect(XDocument document)
		{
			XElement[] parameters = (from XElement element in document.Root.Elements(Xsl + "param")
				where (string)element.Attribute("name") == ParamName
				select element).ToArray();
			XElement[] images = (from XElement element in document.Descendants()
				where element.Name.Namespace != Xsl && element.Name.LocalName == "img" && (string)element.Attribute("data-role") == ImageRole
				select element).ToArray();
			if (parameters.Length > 0 || images.Length > 0)
			{
				// Any duplicate or partial layout is rejected: exactly one param with no child
				// content, and one img whose src references that param.
				if (parameters.Length != 1 || images.Length != 1 || (string)images[0].Attribute("src") != "{$" + ParamName + "}" || parameters[0].Nodes().Any())
				{
					return null;
				}
				string select = (string)parameters[0].Attribute("select");
				// The only second quote must be the last character: "'ab'" passes, while "'a'b'"
				// fails because IndexOf returns 2, not 4.
				if (select == null || select.Length < 2 || select[0] != '\'' || select.IndexOf('\'', 1) != select.Length - 1)
				{
					return null;
				}
				XElement condition = FindStampCondition(images[0]);
				return new ArchiveStampImage(parameters[0], images[0], (condition == null) ? null : FindQrCode(document), condition);
			}
			// A same-named variable or nested param without the slot means an unknown layout.
			// Returning null avoids adding a second declaration.
			if (document.Descendants(Xsl + "variable").Any((XElement element) => (string)element.Attribute("name") == ParamName) || document.Descendants(Xsl + "param").Any((XElement element) => (string)element.Attribute("name") == ParamName))
			{
				return null;
			}
			XElement qr = FindQrCode(document);
			if (qr != null)
			{
				// Holds the QR div only; SetImage will create the param.
				return new ArchiveStampImage(null, null, qr, null);
			}
			return null;
		}

		private static XElement FindStampCondition(XElement image)
		{
			XElement wrapper = image.Parent;
			XElement condition = wrapper?.Parent;
			// Expected nesting is supplier container, xsl:if, div, img, where the if and the div
			// each hold exactly one element.
			if (wrapper?.Name != "div" || condition?.Name != Xsl + "if" || (string)condition.Parent?.Attribute("class") != "invoice-parties__supplier" || wrapper.Elements().Count() != 1 || condition.Elements().Count() != 1)
			{
				return null;
			}
			string test = (string)condition.Attribute("test") ?? "";
			// Runs of whitespace are collapsed first, so line breaks inside the test attribute
			// still match.
			if (!(string.Join(" ", test.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) == "normalize-space($" + ParamName + ") and normalize-space(n1:Invoice/cbc:ProfileID) = 'EARSIVFATURA'"))
			{
				return null;
			}
			return condition;
		}

		private static XElement FindQrCode(XDocument document)
		{
			if (!document.Root.Elements(Xsl + "template").Any((XElement template) => (string)template.Attribute("name") == "archiveQrPayload"))
			{
				return null;
			}
			// Searches only invoiceBody templates. The inserted test uses the n1 and cbc prefixes,
			// which resolve from the namespaces in scope at this div.
			XElement[] candidates = (from XElement div in document.Root.Elements(Xsl + "template").Where((XElement template) => (string)template.Attribute("name") == "invoiceBody").Descendants("div")
				where (string)div.Attribute("id") == "invoiceqrcode" && (string)div.Attribute("class") == "invoice-brand__qr" && (string)div.Parent?.Attribute("class") == "invoice-brand__marks" && div.Parent.Elements("div").Any((XElement sibling) => (string)sibling.Attribute("class") == "header__stamp") && div.GetNamespaceOfPrefix("n1") == XmlDocuments.InvoiceNamespace && div.GetNamespaceOfPrefix("cbc") == XmlDocuments.CommonBasicNamespace
				select div).ToArray();
			// Zero or several matches both give null.
			if (candidates.Length != 1)
			{
				return null;
			}
			return candidates[0];
		}

		internal void SetImage(string value)
		{
			value = value ?? "";
			if (value.Length > 0)
			{
				// The image is loaded only to prove it decodes and is disposed at once. An empty
				// value skips the check and clears the slot.
				Image image = ImageLoader.LoadPreview(value, "");
				try
				{
					if (image == null)
					{
						throw new InvalidDataException("Kaşe-imza görseli geçerli bir PNG veya JPEG olmalı.");
					}
				}
				finally
				{
					image?.Dispose();
				}
			}
			if (selectParam != null)
			{
				selectParam.SetAttributeValue("select", "'" + value + "'");
				// An empty value leaves the param in place with an empty literal, and the block is
				// not rebuilt.
				if (value.Length != 0 && IsComplete)
				{
					WrapInStampDiv();
				}
				return;
			}
			// Without a param, clearing has nothing to undo.
			if (value.Length == 0)
			{
				return;
			}
			XElement param = new XElement(Xsl + "param", new XAttribute("name", ParamName), new XAttribute("select", "'" + value + "'"));
			// Only the QR-only instance reaches here, so qrCode is set. The new param goes before
			// the root's first xsl:template.
			qrCode.Document.Root.Elements(Xsl + "template").First().AddBeforeSelf(param);
			WrapInStampDiv();
		}

		internal void WrapInStampDiv()
		{
			// Single throws unless the resource holds exactly one stamp img; its grandparent is
			// the xsl:if.
			XElement condition = (from XElement img in XmlDocuments.LoadXmlBytes(TemplateCatalog.ReadResourceBytes("arsiv.xslt")).Descendants("img")
				where (string)img.Attribute("data-role") == ImageRole
				select img).Single().Parent.Parent;
			// Copies the if's parent element name and attributes, and adds a deep copy of the if.
			XElement wrapper = new XElement(condition.Parent.Name, condition.Parent.Attributes(), new XElement(condition));
			// Inserting before removal keeps the wrapper at the QR div's old position; the div is
			// then moved inside, after the condition.
			qrCode.AddBeforeSelf(wrapper);
			qrCode.Remove();
			wrapper.Add(qrCode);
			// Drops the old stamp block so only the rebuilt one remains; it is null in the QR-only
			// path.
			stampCondition?.Remove();
		}
	}
	internal sealed class BankAccount
	{
		private string bankName;

		private string branch;

		private string iban;

		private string accountNumber;

		private string currency;

		private string swift;

		private string description;

		public string BankName
		{
			get
			{
				return bankName;
			}
			set
			{
				bankName = value;
			}
		}

		public string Branch
		{
			get
			{
				return branch;
			}
			set
			{
				branch = value;
			}
		}

		public string Iban
		{
			get
			{
				return iban;
			}
			set
			{
				iban = value;
			}
		}

		public string AccountNumber
		{
			get
			{
				return accountNumber;
			}
			set
			{
				accountNumber = value;
			}
		}

		public string Currency
		{
			get
			{
				return currency;
			}
			set
			{
				currency = value;
			}
		}

		public string Swift
		{
			get
			{
				return swift;
			}
			set
			{
				swift = value;
			}
		}

		public string Description
		{
			get
			{
				return description;
			}
			set
			{
				description = value;
			}
		}

		internal static string NormalizeCode(string value)
		{
			// Strips all whitespace and uppercases, with null treated as empty; e.g. " tr12 34 "
			// gives "TR1234".
			return new string((value ?? "").Where((char ch) => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();
		}

		internal void ValidateRow(int row)
		{
			string prefix = "Banka satırı " + row + " · ";
			if (string.IsNullOrWhiteSpace(BankName) || BankName.Length > 150)
			{
				throw new InvalidDataException(prefix + "Banka adı 1–150 karakter olmalı.");
			}
			string iban = NormalizeCode(Iban);
			// The general shape allows 15 to 34 characters. TR IBANs must be 26 characters with a
			// 0 after the first seven digits, and only they get the mod-97 check.
			if (!Regex.IsMatch(iban, "^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$") || (iban.StartsWith("TR", StringComparison.Ordinal) && (!Regex.IsMatch(iban, "^TR[0-9]{7}0[A-Z0-9]{16}$") || !IsValidIbanChecksum(iban))))
			{
				throw new InvalidDataException(prefix + "IBAN biçimini ve kontrol basamaklarını doğrulayın.");
			}
			if (!Regex.IsMatch(NormalizeCode(Currency), "^[A-Z]{3}$"))
			{
				throw new InvalidDataException(prefix + "Para birimi üç harfli olmalı (TRY, USD, EUR).");
			}
			// SWIFT is optional; when given it must be 8 or 11 characters.
			if (!string.IsNullOrWhiteSpace(Swift) && !Regex.IsMatch(NormalizeCode(Swift), "^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$"))
			{
				throw new InvalidDataException(prefix + "SWIFT/BIC 8 veya 11 karakter olmalı.");
			}
			// Null fields pass; only lengths above 250 fail.
			if (new string[3] { Branch, AccountNumber, Description }.Any((string field) => field?.Length > 250))
			{
				throw new InvalidDataException(prefix + "Şube, hesap ve açıklama en fazla 250 karakter olabilir.");
			}
		}

		private static bool IsValidIbanChecksum(string value)
		{
			int remainder = 0;
			// The first four characters move to the end. A letter counts as two digits (A=10),
			// hence the ×100. For "A1": (0×100+10)%97=10, then (10×10+1)%97=4. The remainder stays
			// below 97, so nothing overflows, and a valid IBAN ends at 1.
			string rearranged = value.Substring(4) + value.Substring(0, 4);
			for (int i = 0; i < rearranged.Length; i++)
			{
				char c = rearranged[i];
				remainder = ((c <= '9') ? ((remainder * 10 + c - '0') % 97) : ((remainder * 100 + c - 'A' + 10) % 97));
			}
			return remainder == 1;
		}
	}
	internal sealed class AccountGroup
	{
		private bool isManual;

		private string xpath;

		/// <summary>
		/// Starts as an empty list; the setter replaces it as a whole.
		/// </summary>
		private List<BankAccount> accounts = new List<BankAccount>();

		public bool IsManual
		{
			get
			{
				return isManual;
			}
			set
			{
				isManual = value;
			}
		}

		public string XPath
		{
			get
			{
				return xpath;
			}
			set
			{
				xpath = value;
			}
		}

		public List<BankAccount> Accounts
		{
			get
			{
				return accounts;
			}
			set
			{
				accounts = value;
			}
		}
	}
}
