// Stand-in for ScintillaNET's Style and StyleCollection: style settings kept per index; the default
// style's font and colours are the ones the TextBox under the stand-in shows.
using System.Collections.Generic;
using System.Drawing;

namespace ScintillaNET
{
    public class Style
    {
        public const int Default = 32;
        public const int LineNumber = 33;

        public static class Xml
        {
            public const int Tag = 1;
            public const int TagUnknown = 2;
            public const int Attribute = 3;
            public const int AttributeUnknown = 4;
            public const int DoubleString = 6;
            public const int SingleString = 7;
            public const int Comment = 9;
            public const int Entity = 10;
            public const int TagEnd = 11;
            public const int XmlStart = 12;
            public const int XmlEnd = 13;
            public const int CData = 17;
        }

        private readonly Scintilla owner;
        private readonly int index;
        private string font;
        private int size;
        private Color backColor, foreColor;

        internal Style(Scintilla owner, int index)
        {
            this.owner = owner;
            this.index = index;
            Reset();
        }

        /// <summary>
        /// A style other than Default is kept but never shown, as the TextBox has one font and
        /// colour for all text; in ScintillaNET each style draws the text assigned to it.
        /// </summary>
        public string Font { get => font; set { font = value; Changed(); } }
        public int Size { get => size; set { size = value; Changed(); } }
        public Color BackColor { get => backColor; set { backColor = value; Changed(); } }
        public Color ForeColor { get => foreColor; set { foreColor = value; Changed(); } }

        internal void Reset()
        {
            font = "Verdana"; size = 8; backColor = Color.White; foreColor = Color.Black;
            Changed();
        }

        internal void CopyFrom(Style source)
        {
            font = source.font; size = source.size; backColor = source.backColor; foreColor = source.foreColor;
        }

        internal Font CreateFont() => new Font(font, size);

        private void Changed()
        {
            if (index == Default && owner.Styles != null) owner.ApplyDefaultStyle();
        }
    }

    public class StyleCollection
    {
        private readonly Style[] styles = new Style[256];

        internal StyleCollection(Scintilla owner)
        {
            for (int i = 0; i < styles.Length; i++) styles[i] = new Style(owner, i);
        }

        public Style this[int index] => styles[index];

        internal IEnumerable<Style> GetAll() => styles;
    }
}
