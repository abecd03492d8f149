/*
 * Wraps raw PNG, JPEG or GIF bytes with a display name and a lower-case extension. Instances come
 * only from FromDataUri or FromBase64, which decode base64, detect the format and reject images
 * wider or taller than 5000 pixels. Callers then render them (ToBitmap), compare them by bytes
 * (SameContentAs), turn them back into a data URI or save them through TemplateSaver.
 */
namespace App.Invoicing
{
    #region Using

    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;

    #endregion.

    internal sealed class EmbeddedImage
    {
        private readonly String name;

        private readonly String extension;

        private readonly Byte[] content;

        /// <summary>
        /// extension is always ".png", ".jpg" or ".gif", as set by FromBase64.
        /// </summary>
        private EmbeddedImage(String name, String extension, Byte[] content)
        {
            this.name = name;
            this.extension = extension;
            this.content = content;
        }

        internal String Name()
        {
            return name;
        }

        internal String Extension()
        {
            return extension;
        }

        public override String ToString()
        {
            // For example, a PNG named "Logo" shows as "Logo · PNG".
            return Name() + " · " + Extension().TrimStart('.').ToUpperInvariant();
        }

        internal Image ToBitmap()
        {
            // The decoded image is copied into a new Bitmap because a GDI+ image read from a
            // stream needs that stream for its lifetime, and the stream is disposed here.
            using (var stream = new MemoryStream(content, false))
            using (var image = Image.FromStream(stream, false, true))
            {
                return new Bitmap(image);
            }
        }

        internal void SaveTo(String documentPath, String fileName, Byte[] documentBytes)
        {
            // For example, "Logo.JPEG" lowers to ".jpeg" and becomes ".jpg", so it matches the
            // extension stored for JPEG content. Any other mismatch throws before anything is
            // saved.
            String fileExtension = Path.GetExtension(fileName).ToLowerInvariant();

            if (fileExtension == ".jpeg")
            {
                fileExtension = ".jpg";
            }

            if (fileExtension != this.Extension())
            {
                throw new System.IO.InvalidDataException("Dosya uzantısı görselin özgün biçimiyle eşleşmeli: " + this.Extension());
            }

            TemplateSaver.SaveBytes(content, documentPath, fileName, documentBytes);
        }

        internal String ToDataUri()
        {
            // GIFs and content over 3,145,728 bytes get no data URI, so the result is always a PNG
            // or JPEG URI or null.
            if (Extension() == ".gif" || content.Length > 3 * 1024 * 1024)
            {
                return null;
            }

            return "data:image/" + (Extension() == ".png" ? "png" : "jpeg") + ";base64," +
                Convert.ToBase64String(content);
        }

        internal Boolean SameContentAs(EmbeddedImage other)
        {
            return content.SequenceEqual(other.content);
        }

        internal static EmbeddedImage FromDataUri(String name, String dataUri)
        {
            dataUri = dataUri?.Trim();

            // Accepts what ImageLoader.IsDataUri accepts plus base64 GIF URIs, and decodes
            // everything after the first comma.
            if (dataUri == null || (!ImageLoader.IsDataUri(dataUri) && !dataUri.StartsWith("data:image/gif;base64,", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            return FromBase64(name, dataUri.Substring(dataUri.IndexOf(',') + 1));
        }

        internal static EmbeddedImage FromBase64(String name, String base64)
        {
            if (String.IsNullOrWhiteSpace(base64))
            {
                return null;
            }

            try
            {
                // Invalid base64 raises FormatException, and non-image bytes make Image.FromStream
                // raise ArgumentException. Both yield null.
                Byte[] bytes = Convert.FromBase64String(base64);

                using (var stream = new System.IO.MemoryStream(bytes, false))
                using (Image image = Image.FromStream(stream, false, true))
                {
                    ImageFormat format = image.RawFormat;
                    String extension =
                        format.Equals(ImageFormat.Png) ? ".png" :
                        format.Equals(ImageFormat.Jpeg) ? ".jpg" :
                        format.Equals(ImageFormat.Gif) ? ".gif" : null;

                    if (extension == null)
                    {
                        return null;
                    }

                    // An image with either side over 5000 pixels is rejected, for example 6000 by
                    // 100.
                    if (image.Width > 5000 || image.Height > 5000)
                    {
                        return null;
                    }

                    return new EmbeddedImage(name, extension, bytes);
                }
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException)
            {
                return null;
            }
        }
    }
}
