// Stand-in for ScintillaNET's Line and LineCollection: lines and their character positions in the text
// (\r\n, \n and \r each end a line, as in Scintilla).
using System.Collections.Generic;

namespace ScintillaNET
{
    public class Line
    {
        private readonly Scintilla owner;
        private readonly int index;

        internal Line(Scintilla owner, int index)
        {
            this.owner = owner;
            this.index = index;
        }

        public int Position => owner.Lines.GetStarts()[index];

        public int EndPosition
        {
            get
            {
                List<int> starts = owner.Lines.GetStarts();
                return index + 1 < starts.Count ? starts[index + 1] : owner.Text.Length;
            }
        }

        // Scintilla's EnsureVisible unfolds hidden lines; the TextBox folds nothing, so every line is visible.
        public void EnsureVisible() { }
    }

    public class LineCollection
    {
        private readonly Scintilla owner;

        internal LineCollection(Scintilla owner) { this.owner = owner; }

        public int Count => GetStarts().Count;

        public Line this[int index] => new Line(owner, index);

        internal List<int> GetStarts()
        {
            string text = owner.Text;
            List<int> starts = new List<int> { 0 };
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                if (text[i] == '\r' || text[i] == '\n') starts.Add(i + 1);
            }
            return starts;
        }

        internal int GetLineStart(int position)
        {
            List<int> starts = GetStarts();
            int index = starts.BinarySearch(position);
            return starts[index >= 0 ? index : ~index - 1];
        }
    }
}
