/*
 * Records where an XSLT failure happened: its stage, line, column, whether the position lies in
 * the edited stylesheet, and the file. FromException walks an exception chain to work these out.
 * It treats an XML parse error during a transform as a document error, and an error from another
 * file URI as a dependency error. AttachTo pins an error to an exception, so later FromException
 * calls on it, or on an exception wrapping it, reuse that position.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using App.Invoicing;

namespace App.Diagnostics
{
    internal enum XsltStage
    {
        XmlStructure,
        Compilation,
        VersionCompatibility,
        Dependency,
        DocumentXml,
        Transform,
        Save
    }

    internal sealed class XsltError
    {
        /// <summary>
        /// Keyed weakly by exception, so entries do not keep exceptions alive; holds the errors
        /// attached by AttachTo.
        /// </summary>
        private static readonly ConditionalWeakTable<Exception, XsltError> AssociatedExceptions = new ConditionalWeakTable<Exception, XsltError>();
        private readonly XsltStage _stage;
        private readonly string _message;
        private readonly int _line;
        private readonly int _column;
        private readonly bool _isEditorDocument;
        private readonly string _fileName;

        private XsltError(XsltStage stage, string message, int line, int column, bool isEditorDocument, string fileName)
        {
            _stage = stage;
            _message = message;
            _line = line;
            _column = column;
            // An editor position is claimed only when there is a line to point at; a line of zero
            // forces false.
            _isEditorDocument = isEditorDocument && line > 0;
            _fileName = fileName;
        }

        internal XsltStage Stage { get { return _stage; } }

        internal string Message { get { return _message; } }

        internal int Line { get { return _line; } }

        internal int Column { get { return _column; } }

        internal bool IsEditor { get { return _isEditorDocument; } }

        internal string FileName { get { return _fileName; } }

        internal string StageDescription
        {
            get
            {
                switch (Stage)
                {
                    case XsltStage.XmlStructure: return "XSLT dosyasının XML yapısı";
                    case XsltStage.Compilation: return "XSLT derleme";
                    case XsltStage.VersionCompatibility: return "XSLT sürüm uyumluluğu";
                    case XsltStage.Dependency: return "XSLT bağımlılığı";
                    case XsltStage.DocumentXml: return "Belge XML’i";
                    case XsltStage.Transform: return "XSLT dönüşümü";
                    // Save and any undefined stage value fall here.
                    default: return "XSLT kaydetme";
                }
            }
        }

        internal static XsltError FromException(Exception exception, XsltStage stage, bool isEditorDocument = false, string baseUri = null, string file = null)
        {
            XsltError existing;
            // An exception that already has an attached error gets that error back unchanged,
            // message included.
            if (AssociatedExceptions.TryGetValue(exception, out existing)) return existing;

            int line = 0;
            int column = 0;
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                XsltError associated;
                // An attached inner exception wins: its stage, position, editor flag and file are
                // kept, but the message describes the outer exception.
                if (AssociatedExceptions.TryGetValue(current, out associated))
                {
                    return new XsltError(associated.Stage, XsltTransformer.DescribeError(exception), associated.Line, associated.Column,
                        associated.IsEditor, associated.FileName);
                }

                XmlException xml = current as XmlException;
                // Only the first position found counts, since each branch checks line == 0; an
                // XmlException reporting line zero leaves the search open for deeper exceptions.
                if (xml != null && line == 0)
                {
                    // A parse error seen during the transform is taken to be in the input
                    // document, not in the stylesheet.
                    if (stage == XsltStage.Transform)
                    {
                        stage = XsltStage.DocumentXml;
                        isEditorDocument = false;
                    }
                    line = xml.LineNumber;
                    column = xml.LinePosition;
                    continue;
                }

                XsltException xslt = current as XsltException;
                if (xslt != null && line == 0)
                {
                    line = xslt.LineNumber;
                    column = xslt.LinePosition;
                    if (!string.IsNullOrEmpty(xslt.SourceUri) && !string.Equals(xslt.SourceUri, baseUri, StringComparison.OrdinalIgnoreCase))
                    {
                        isEditorDocument = false;
                        Uri uri;
                        if (Uri.TryCreate(xslt.SourceUri, UriKind.Absolute, out uri) && uri.IsFile)
                        {
                            stage = XsltStage.Dependency;
                            file = System.IO.Path.GetFileName(uri.LocalPath);
                        }
                    }
                }
            }

            return new XsltError(stage, XsltTransformer.DescribeError(exception), line, column, isEditorDocument, file);
        }

        internal string FormatMessage(string fallback)
        {
            string title = string.IsNullOrEmpty(FileName) ? fallback : FileName;
            return title +
                   (Stage == XsltStage.VersionCompatibility && Line > 0 ? " · Uyumluluk kopyası" : "") +
                   (Line > 0 ? " · Satır " + Line : "") +
                   (Column > 0 ? ", sütun " + Column : "");
        }

        internal void AttachTo(Exception exception)
        {
            // GetValue adds an entry only when the exception has none, so the first attached error
            // is kept.
            AssociatedExceptions.GetValue(exception, _ => this);
        }

        internal void WriteLog(string path)
        {
            // The message is not passed here; FromXml takes it as a separate argument.
            DiagnosticReport.WriteDiagnostic(path, Stage, Line, Column, IsEditor, FileName);
        }

        internal static XsltError FromXml(string path, string message)
        {
            XElement log = XmlDocuments.LoadXmlBytes(XmlDocuments.ReadFileBytes(path)).Root;
            // A missing stage, line, column or editor attribute makes its explicit conversion
            // throw; a missing file attribute gives null.
            XsltStage stage = (XsltStage)(int)log.Attribute("stage");
            // Rejects numbers that name no stage, such as 7.
            if (!Enum.IsDefined(typeof(XsltStage), stage))
            {
                throw new FormatException("XSLT hata aşaması tanınamadı.");
            }
            return new XsltError(stage, message, (int)log.Attribute("line"), (int)log.Attribute("column"),
                (bool)log.Attribute("editor"), (string)log.Attribute("file"));
        }
    }
}
