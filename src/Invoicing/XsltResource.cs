/*
 * Holds a stylesheet's name, version text and raw bytes. ImageExtractor parses Content() and
 * labels found images with Name(). ToString joins the name and version with " · XSLT ".
 */
namespace App.Invoicing
{
    using System;

    internal sealed class XsltResource
    {
        private readonly String name;

        private readonly String version;

        private readonly Byte[] content;

        internal XsltResource(String name, String version, Byte[] content) { this.name = name; this.version = version; this.content = content; }

        internal String Name()
        {
            return name;
        }

        internal String Version()
        {
            return version;
        }

        internal Byte[] Content()
        {
            return content;
        }

        public override String ToString()
        {
            return Name() + " · XSLT " + Version();
        }
    }
}
