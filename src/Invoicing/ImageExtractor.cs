/*
 * Gathers candidate logo images from an invoice XML and the XSLT stylesheets that come with it. It
 * takes supplier LogoReferenceID values that are data URIs first. It then takes text-only binary
 * attachments labelled as logos or matching a logo reference, and finally each stylesheet's logo
 * element found through ImageLoader. Plain img elements in stylesheets that have no logo are kept
 * apart and returned only when every other source gave nothing. Images with identical bytes are
 * added once.
 */
namespace App.Invoicing
{
    #region Using

    using System;
    using System.Collections.Generic;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Windows.Forms;
    using System.Xml.Linq;

    #endregion.

    internal static class ImageExtractor
    {
        internal static EmbeddedImage[] ExtractImages(String path)
        {
            XDocument document = XmlDocuments.LoadXmlBytes(XmlDocuments.ReadFileBytes(path));
            // The extra output of ReadResources is not needed here and is discarded.
            XsltResource[] resources = EmbeddedXslt.ReadResources(document, path, out _);

            return CollectImages(document, resources);
        }

        internal static EmbeddedImage[] CollectImages(XDocument document, IEnumerable<XsltResource> resources)
        {
            var images = new List<EmbeddedImage>();
            XNamespace cbc = XmlDocuments.CommonBasicNamespace;
            XNamespace cac = XmlDocuments.CommonAggregateNamespace;
            // References come from parties under both AccountingSupplierParty and
            // DespatchSupplierParty; they are trimmed, and empty values are dropped.
            String[] logoReferences =
                document.Descendants(cac + "AccountingSupplierParty").Concat(document.Descendants(cac + "DespatchSupplierParty"))
                .Elements(cac + "Party")
                .Elements(cbc + "LogoReferenceID")
                .Select(element => element.Value.Trim())
                .Where(reference => reference.Length > 0)
                .ToArray();

            foreach (String logoReference in logoReferences)
            {
                // References that are not data URIs yield null and are skipped, but they are still
                // used below to match attachments.
                AddDistinct(images, EmbeddedImage.FromDataUri("", logoReference));
            }

            foreach (XElement attachment in EmbeddedXslt.FindBinaryObjects(document))
            {
                // The attachment's grandparent is read as the document reference that holds ID and
                // type. A missing parent leaves these values null, so they never match.
                XElement reference = attachment.Parent?.Parent;
                String fileName = (String)attachment.Attribute("filename");
                String id = (String)reference?.Element(cbc + "ID");
                String documentType = (String)reference?.Element(cbc + "DocumentType");
                String documentTypeCode = (String)reference?.Element(cbc + "DocumentTypeCode");

                // Only attachments without child elements qualify. They count as logos when the
                // type name or code is a logo name, or when any logo reference matches the ID,
                // filename or uri attribute.
                if (!attachment.HasElements && (IsLogoName(documentType) || IsLogoName(documentTypeCode) || logoReferences.Any(logoReference => ReferenceMatches(logoReference, id) || ReferenceMatches(logoReference, fileName) || ReferenceMatches(logoReference, (String)attachment.Attribute("uri")))))
                {
                    AddDistinct(images, EmbeddedImage.FromBase64("XML logo eki", attachment.Value));
                }
            }

            var unmarkedImages = new List<EmbeddedImage>();

            foreach (XsltResource resource in resources)
            {
                XDocument xslt = XmlDocuments.LoadXmlBytes(resource.Content());
                ImageLoader logo = FindLogo(xslt);

                // Once a stylesheet yields a logo, its other img elements are not scanned.
                if (logo != null)
                {
                    AddDistinct(images, EmbeddedImage.FromDataUri(resource.Name(), logo.GetSource()));
                    continue;
                }

                foreach (XElement image in xslt.Descendants().Where(IsCandidateImage))
                {
                    // The number is the count of unmarked images so far plus one, so the third
                    // distinct image is named "… 3". A duplicate uses no number.
                    AddDistinct(unmarkedImages, EmbeddedImage.FromDataUri(resource.Name() + " · İşaretlenmemiş görsel " + (unmarkedImages.Count + 1), (String)image.Attribute("src")));
                }
            }

            // Unmarked images are a fallback, used only when the list of logos is empty.
            return (images.Count == 0 ? unmarkedImages : images).ToArray();
        }

        internal static EmbeddedImage ResolveLogo(XDocument document, String name)
        {
            return EmbeddedImage.FromDataUri(name, FindLogo(document)?.GetSource());
        }

        private static ImageLoader FindLogo(XDocument document)
        {
            ImageLoader logo = ImageLoader.Find(document);

            // A found element is rejected only when it is unmarked, its source is a logo name and
            // that source is not a data URI, for example an unmarked img whose src is "LOGO".
            return logo == null || (!logo.IsMarked() && IsLogoName(logo.GetSource()) && !ImageLoader.IsDataUri(logo.GetSource())) ? null : logo;
        }

        private static Boolean IsCandidateImage(XElement element)
        {
            // Only literal result img elements outside the XSL namespace count, and not the ones
            // IsIgnoredImage excludes.
            return element.Name.Namespace != XmlDocuments.XslNamespace && element.Name.LocalName == "img" && !IsIgnoredImage(element);
        }

        internal static Boolean IsIgnoredImage(XElement element)
        {
            // An image is ignored when it or any ancestor has one of these class tokens (split on
            // whitespace), the archive stamp data-role or a QR code id. Otherwise its alt text is
            // compared against known official and QR labels, ignoring case.
            if (element.AncestorsAndSelf().Any(ancestor =>
                ((String)ancestor.Attribute("class") ?? "").Split(new char[0], StringSplitOptions.RemoveEmptyEntries)
                    .Any(className => className == "invoice-brand__gib" || className == "invoice-brand__qr" || className == "invoice-brand__archive-stamp") ||
                (String)ancestor.Attribute("data-role") == "archive-stamp-image" ||
                (String)ancestor.Attribute("id") == "qrcode" ||
                (String)ancestor.Attribute("id") == "invoiceqrcode"))
            {
                return true;
            }

            String alt = ((String)element.Attribute("alt") ?? "").Trim();

            return new[] { "GIB Logo", "GİB Logo", "E-Fatura Logo", "E-Arşiv Logo", "Gelir İdaresi Başkanlığı",
                "Kaşe ve imza", "QR Code", "Karekod" }.Contains(alt, StringComparer.OrdinalIgnoreCase);
        }

        private static Boolean ReferenceMatches(String reference, String value)
        {
            // For example, reference "cid:logo1" matches a value of "logo1" or "CID:LOGO1" after
            // trimming. A null value never matches.
            String contentId = reference.StartsWith("cid:", StringComparison.OrdinalIgnoreCase) ? reference.Substring(4) : reference;

            return String.Equals(reference, value?.Trim(), StringComparison.OrdinalIgnoreCase) ||
                String.Equals(contentId, value?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static Boolean IsLogoName(String value)
        {
            // A trimmed value matches when it equals one of these names, ignoring case. A null
            // value matches nothing.
            return new[] { "LOGO", "FIRMA LOGOSU", "FİRMALOGOSU", "FIRMALOGOSU", "FİRMA LOGOSU", "COMPANY LOGO" }
                .Contains(value?.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        private static void AddDistinct(List<EmbeddedImage> images, EmbeddedImage image)
        {
            // The duplicate check scans every stored image and compares bytes. Null results from
            // failed decoding are skipped.
            if (image != null && !images.Any(existing => existing.SameContentAs(image)))
            {
                images.Add(image);
            }
        }
    }
}
