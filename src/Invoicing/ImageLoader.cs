/*
 * Finds and edits the company-logo img element inside an XSLT template and keeps the logo settings
 * as data-exslt-logo attributes on the element itself. Find returns the one img marked
 * data-exslt-logo="true", and null when there are none or several. FindCandidates lists unmarked
 * PNG or JPEG data-URI images that MarkAsLogo can promote. ReadSettings turns the element's
 * attributes into LogoSettings with defaults. Apply writes settings back as plain attributes,
 * data- attributes and inline style, and removes xsl:attribute children that would override them.
 * RestoreFrom swaps the element for a copy of the marked logo from another document.
 */
namespace App.Invoicing
{
    #region Using

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    #endregion.

    internal sealed class ImageLoader
    {
        /// <summary>
        /// These are the style properties Apply owns: existing declarations with these names are
        /// dropped before Apply appends its own values, and all other declarations are kept.
        /// </summary>
        private static readonly String[] StyleProperties =
            { "display", "width", "height", "object-fit", "object-position", "margin-left", "margin-right" };

        private readonly XElement element;

        private ImageLoader(XElement element)
        {
            this.element = element;
        }

        internal static ImageLoader Find(XDocument document)
        {
            // Every marked img counts, so two marked logos give null just as no logo does.
            ImageLoader[] logos = FindAll(document, image => new ImageLoader(image).IsMarked());

            return logos.Length == 1 ? logos[0] : null;
        }

        internal static ImageLoader[] FindAll(XDocument document, Func<XElement, Boolean> predicate)
        {
            // Matching is by local name only, so an img in any namespace except XSL qualifies,
            // including one with no namespace.
            return document.Descendants()
                .Where(candidate => candidate.Name.Namespace != XmlDocuments.XslNamespace && candidate.Name.LocalName == "img")
                .Where(predicate)
                .Select(image => new ImageLoader(image))
                .ToArray();
        }

        internal static ImageLoader[] FindCandidates(XDocument document)
        {
            return FindAll(document, image =>
                !new ImageLoader(image).IsMarked() && IsDataUri((String)image.Attribute("src")) && !ImageExtractor.IsIgnoredImage(image));
        }

        internal static Boolean IsDataUri(String value)
        {
            // Only PNG and JPEG base64 data URIs pass, with the prefix compared
            // case-insensitively; any other image type or a non-base64 URI gives false.
            return value != null &&
                (value.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase) ||
                 value.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase));
        }

        internal static Image LoadPreview(String value, String name)
        {
            if (!IsDataUri(value))
            {
                return null;
            }

            try
            {
                // The base64 payload is everything after the first comma. Bytes that decode but
                // are not really PNG or JPEG also give null, because Decode checks the actual
                // format, not the URI prefix.
                return Decode(Convert.FromBase64String(value.Substring(value.IndexOf(',') + 1)), out _);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Throws InvalidDataException unless the content is PNG or JPEG. The media type comes from
        /// the decoded format, not from the file extension, so a JPEG saved as logo.png yields
        /// data:image/jpeg.
        /// </summary>
        internal static String ReadImageFile(String path, String name)
        {
            Byte[] content = File.ReadAllBytes(path);
            Image image = Decode(content, out String mediaType);

            if (image == null)
            {
                throw new InvalidDataException(name + " geçerli bir PNG veya JPEG olmalı.");
            }

            // The image is only used to check the format; the original file bytes, not a
            // re-encoding, go into the data URI.
            image.Dispose();

            return "data:image/" + mediaType + ";base64," + Convert.ToBase64String(content);
        }

        internal XElement GetElement()
        {
            return element;
        }

        internal Boolean IsMarked()
        {
            return (String)element.Attribute("data-exslt-logo") == "true";
        }

        internal String GetSource()
        {
            return (String)element.Attribute("src");
        }

        internal LogoSettings ReadSettings()
        {
            String alignment = (String)element.Attribute("data-exslt-logo-align");

            // Defaults are 160 by 56 when no positive size is found. Aspect ratio is kept unless
            // the attribute is exactly "false", alignment is left for anything but center or
            // right, and hidden applies only when the attribute is "true".
            return new LogoSettings
            {
                ImageData = GetSource(),
                Width = ReadSize("width", 160),
                Height = ReadSize("height", 56),
                KeepAspectRatio = (String)element.Attribute("data-exslt-logo-keep-ratio") != "false",
                Alignment = alignment == "center" || alignment == "right" ? alignment : "left",
                Hidden = (String)element.Attribute("data-exslt-logo-hidden") == "true"
            };
        }

        internal void Apply(LogoSettings settings)
        {
            // Unknown alignments fall back to left, the same as in ReadSettings.
            String alignment = settings.Alignment == "center" || settings.Alignment == "right" ? settings.Alignment : "left";
            // Sizes are written both as HTML width and height and as data- copies, and ReadSize
            // reads the data- copy first. A null value for hidden makes SetAttributeValue remove
            // that attribute.
            var attributes = new Dictionary<String, Object>
            {
                ["width"] = settings.Width,
                ["height"] = settings.Height,
                ["data-exslt-logo-width"] = settings.Width,
                ["data-exslt-logo-height"] = settings.Height,
                ["data-exslt-logo-keep-ratio"] = settings.KeepAspectRatio ? "true" : "false",
                ["data-exslt-logo-align"] = alignment,
                ["data-exslt-logo-hidden"] = settings.Hidden ? "true" : null
            };

            // A null ImageData leaves the current src as it is instead of removing it.
            if (settings.ImageData != null)
            {
                attributes["src"] = settings.ImageData;
            }

            // Names are trimmed and lower-cased before the ownership test. For example,
            // "border:1px; Width:10px" keeps border:1px, drops the width and appends the seven
            // generated declarations. With alignment center both margins are auto, which centres
            // the block image.
            IEnumerable<String> style = ((String)element.Attribute("style") ?? "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(declaration => !StyleProperties.Contains(declaration.Split(':')[0].Trim().ToLowerInvariant()))
                .Select(declaration => declaration.Trim())
                .Concat(new[]
                {
                    "display:" + (settings.Hidden ? "none" : "block"),
                    "width:" + settings.Width + "px",
                    "height:" + settings.Height + "px",
                    "object-fit:" + (settings.KeepAspectRatio ? "contain" : "fill"),
                    "object-position:" + alignment + " center",
                    "margin-left:" + (alignment == "left" ? "0" : "auto"),
                    "margin-right:" + (alignment == "right" ? "0" : "auto")
                });

            attributes["style"] = String.Join(";", style);
            // An xsl:attribute child sets the output attribute during transformation and would
            // override the literal attribute written here, so children naming an attribute that
            // Apply sets are removed; children for other names stay.
            element.Elements(XmlDocuments.XslNamespace + "attribute").Where(child => attributes.ContainsKey((String)child.Attribute("name") ?? "")).Remove();

            foreach (KeyValuePair<String, Object> attribute in attributes)
            {
                element.SetAttributeValue(attribute.Key, attribute.Value);
            }
        }

        internal void MarkAsLogo()
        {
            // The stored sizes come from the settings the element already yields. For example, an
            // img with width="200px" and no height gets data-exslt-logo-width 200 and
            // data-exslt-logo-height 56.
            LogoSettings settings = ReadSettings();

            element.SetAttributeValue("data-exslt-logo", "true");
            element.SetAttributeValue("data-exslt-logo-width", settings.Width);
            element.SetAttributeValue("data-exslt-logo-height", settings.Height);
        }

        internal void RestoreFrom(XDocument source)
        {
            // The source must contain exactly one marked logo. After the replacement this instance
            // still holds the old element, which is no longer in the document.
            XElement original = Find(source)?.GetElement() ??
                throw new InvalidDataException("Kaynak şablonda geri yüklenecek firma logosu bulunamadı.");

            element.ReplaceWith(new XElement(original));
        }

        private Int32 ReadSize(String name, Int32 fallback)
        {
            // data-exslt-logo-<name> is tried before the plain attribute. Each value is trimmed
            // and cut at its first non-digit, so "120px" gives 120, while "px", "0", "-5" or a
            // number too large for Int32 falls through to the next source or to the fallback.
            foreach (String value in new[] { (String)element.Attribute("data-exslt-logo-" + name), (String)element.Attribute(name) })
            {
                if (Int32.TryParse(new String((value ?? "").Trim().TakeWhile(Char.IsDigit).ToArray()), out Int32 size) && size > 0)
                {
                    return size;
                }
            }

            return fallback;
        }

        private static Image Decode(Byte[] content, out String mediaType)
        {
            mediaType = null;

            try
            {
                // Image.FromStream with validation on throws ArgumentException for data that is
                // not an image. The result is copied into a new Bitmap because a GDI+ image from a
                // stream needs that stream, which is disposed at the end of this block.
                using (var stream = new MemoryStream(content, false))
                using (Image image = Image.FromStream(stream, false, true))
                {
                    // Any other format, such as GIF, gives a null media type and a null image.
                    mediaType = image.RawFormat.Equals(ImageFormat.Png) ? "png" : image.RawFormat.Equals(ImageFormat.Jpeg) ? "jpeg" : null;

                    return mediaType == null ? null : new Bitmap(image);
                }
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Carries settings between ReadSettings, the editor and Apply. Alignment is expected to be
    /// left, center or right, and other values are treated as left.
    /// </summary>
    internal sealed class LogoSettings
    {
        internal String ImageData { get; set; }

        internal Int32 Width { get; set; }

        internal Int32 Height { get; set; }

        internal Boolean KeepAspectRatio { get; set; }

        internal String Alignment { get; set; }

        internal Boolean Hidden { get; set; }
    }
}
