/*
 * Wraps XmlUrlResolver so that GetEntity opens only file URIs under one normalised folder and
 * throws UnauthorizedAccessException for anything else. BaseUri gives that folder as a file URI
 * for relative references to resolve against.
 */
namespace App.Invoicing
{
    using System;
    using System.IO;
    using System.Xml;

    /// <summary>
    ///   include/import yalnızca kaynak klasöründeki dosyalara çözülür; ağ ve klasör dışı
    ///   adresler reddedilir.
    /// </summary>
    internal sealed class LocalFileResolver : XmlUrlResolver
    {
        private readonly String folder;

        internal LocalFileResolver(String folder)
        {
            // Normalises to a full path with exactly one trailing separator, so the prefix test in
            // GetEntity rejects a sibling such as C:\data\x2 when the folder is C:\data\x.
            this.folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        internal String BaseUri()
        {
            return new Uri(folder).AbsoluteUri;
        }

        public override Object GetEntity(Uri absoluteUri, String role, Type ofObjectToReturn)
        {
            // GetFullPath collapses .. segments before the prefix test, so sub\..\..\other is
            // judged by where it really points; the comparison ignores case.
            if (absoluteUri == null || !absoluteUri.IsFile || !Path.GetFullPath(absoluteUri.LocalPath).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("XSLT bağlantısı kaynak klasörünün dışında: " + absoluteUri);
            }

            return base.GetEntity(absoluteUri, role, ofObjectToReturn);
        }
    }
}
