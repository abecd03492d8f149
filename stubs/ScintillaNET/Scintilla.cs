// Stand-in for ScintillaNET's Scintilla control: plain-text editing over a TextBox (no lexer colouring,
// no native Scintilla), with undo history and save-point tracking; only the members DradeVio calls.
// Long lines wrap: Mono's TextBox lays out an unwrapped line in time quadratic in its length, and a template's
// embedded logo is one line of tens of thousands of characters.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNET
{
    public class Scintilla : Control
    {
        private readonly TextBox textBox = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, WordWrap = true, AcceptsTab = true, AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical, MaxLength = int.MaxValue, BorderStyle = BorderStyle.None, HideSelection = false
        };
        private readonly Stack<string> undoStack = new Stack<string>();
        private string currentText = "", savedText = "";
        private bool undoing;
        private Font textFont;

        public Scintilla()
        {
            Styles = new StyleCollection(this);
            Margins = new MarginCollection();
            Lines = new LineCollection(this);
            textBox.TextChanged += OnTextBoxChanged;
            textBox.KeyDown += OnTextBoxKeyDown;
            Controls.Add(textBox);
            ApplyDefaultStyle();
        }

        public event EventHandler<EventArgs> SavePointLeft;
        public event EventHandler<EventArgs> SavePointReached;

        public StyleCollection Styles { get; }
        public MarginCollection Margins { get; }
        public LineCollection Lines { get; }
        public int TabWidth { get; set; } = 8;
        public bool UseTabs { get; set; } = true;
        /// <summary>
        /// Stored only; no lexer runs here, whereas ScintillaNET uses the name to pick the lexer
        /// that colours the text.
        /// </summary>
        public string LexerName { get; set; }
        /// <summary>
        /// True when the text differs from the text at the last save point, so typing the saved
        /// text back counts as unmodified; Scintilla counts that as modified.
        /// </summary>
        public bool Modified => currentText != savedText;
        public bool CanUndo => undoStack.Count > 0;

        public bool ReadOnly
        {
            get => textBox.ReadOnly;
            set => textBox.ReadOnly = value;
        }

        public override string Text
        {
            get => textBox.Text;
            set => textBox.Text = value ?? "";
        }

        public void SetSavePoint() => MoveSavePoint(() => savedText = currentText);

        public void EmptyUndoBuffer() => undoStack.Clear();

        /// <summary>
        /// Each step restores the whole text as it was before one TextChanged, so each keystroke is
        /// one step; Scintilla merges a run of typing into one undo action.
        /// </summary>
        public void Undo()
        {
            if (!CanUndo) return;
            undoing = true;
            try { textBox.Text = undoStack.Pop(); }
            finally { undoing = false; }
        }

        public void StyleResetDefault() => Styles[Style.Default].Reset();

        public void StyleClearAll()
        {
            Style source = Styles[Style.Default];
            foreach (Style style in Styles.GetAll())
                if (style != source) style.CopyFrom(source);
        }

        public int TextWidth(int style, string text)
        {
            using (Font font = Styles[style].CreateFont())
                return TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPadding).Width;
        }

        public void GotoPosition(int position)
        {
            textBox.Select(Math.Max(0, Math.Min(position, textBox.TextLength)), 0);
            textBox.ScrollToCaret();
        }

        internal void ApplyDefaultStyle()
        {
            Style style = Styles[Style.Default];
            Font previous = textFont;
            textBox.Font = textFont = style.CreateFont();
            previous?.Dispose();
            textBox.BackColor = style.BackColor;
            textBox.ForeColor = style.ForeColor;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) textFont?.Dispose();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            textBox.Focus();
        }

        private void MoveSavePoint(Action change)
        {
            bool wasModified = Modified;
            change();
            if (wasModified && !Modified) SavePointReached?.Invoke(this, EventArgs.Empty);
            else if (!wasModified && Modified) SavePointLeft?.Invoke(this, EventArgs.Empty);
        }

        private void OnTextBoxChanged(object sender, EventArgs e)
        {
            string text = textBox.Text;
            if (text == currentText) return;
            if (!undoing) undoStack.Push(currentText);
            MoveSavePoint(() => currentText = text);
            OnTextChanged(EventArgs.Empty);
        }

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            OnKeyDown(e);
            if (e.Handled || e.KeyCode != Keys.Tab || e.Modifiers != Keys.None || UseTabs || textBox.ReadOnly) return;
            textBox.SelectedText = new string(' ', TabWidth - (textBox.SelectionStart - Lines.GetLineStart(textBox.SelectionStart)) % TabWidth);
            e.SuppressKeyPress = true;
        }
    }

    public static class ScintillaNativeLibrary
    {
        public static string SatelliteDirectory { get; set; }
    }
}
