// Stand-in for the ScintillaNET editor control: no package registry reachable here serves
// ScintillaNET, so CtrlSQLEditor gets this small replacement built on a multiline WinForms TextBox.
// It holds only the members CtrlSQLEditor uses. Text, selection, target, search and replace work on
// the text; styling, lexer, margin, keyword and completion members keep their values or do nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ScintillaNET
{
    public enum Lexer
    {
        Null,
        Sql
    }

    public enum Order
    {
        Presorted,
        PerformSort,
        Custom
    }

    public class CharAddedEventArgs : EventArgs
    {
        public CharAddedEventArgs(int ch)
        {
            Char = ch;
        }

        public int Char { get; private set; }
    }

    public class Style
    {
        public const int Default = 32;

        public static class Sql
        {
            public const int Comment = 1;
            public const int CommentLine = 2;
            public const int Word = 5;
            public const int Character = 7;
        }

        public string Font { get; set; }
        public int Size { get; set; }
        public Color ForeColor { get; set; }
    }

    public class Margin
    {
        public int Width { get; set; }
    }

    /// <summary>
    /// Items are created on first use, so any index can be read.
    /// </summary>
    public class ItemCollection<T> where T : new()
    {
        private readonly Dictionary<int, T> m_items = new Dictionary<int, T>();

        public T this[int index]
        {
            get
            {
                T item;
                if (!m_items.TryGetValue(index, out item))
                    m_items[index] = item = new T();
                return item;
            }
        }
    }

    public class Scintilla : TextBox
    {
        private const int WM_CHAR = 0x0102;

        public Scintilla()
        {
            Multiline = true;
            AcceptsTab = true;
            WordWrap = false;
            ScrollBars = ScrollBars.Both;
            Styles = new ItemCollection<Style>();
            Margins = new ItemCollection<Margin>();
            AutoCSeparator = ' ';
        }

        public event EventHandler<CharAddedEventArgs> CharAdded;

        public Lexer Lexer { get; set; }
        public ItemCollection<Style> Styles { get; private set; }
        public ItemCollection<Margin> Margins { get; private set; }
        public Order AutoCOrder { get; set; }
        public bool AutoCIgnoreCase { get; set; }
        public char AutoCSeparator { get; set; }
        public int TargetStart { get; set; }
        public int TargetEnd { get; set; }

        /// <summary>
        /// The caret: the end of the selection, so a search from it goes past the last match.
        /// </summary>
        public int CurrentPosition
        {
            get { return SelectionStart + SelectionLength; }
        }

        public int SelectionEnd
        {
            get { return SelectionStart + SelectionLength; }
            set { SelectionLength = Math.Max(0, value - SelectionStart); }
        }

        /// <summary>
        /// The start of the word characters before the position (the editor asks only for those).
        /// </summary>
        public int WordStartPosition(int position, bool onlyWordCharacters)
        {
            string text = Text;
            int start = Math.Min(Math.Max(position, 0), text.Length);
            while (start > 0 && IsWordChar(text[start - 1]))
                start--;
            return start;
        }

        /// <summary>
        /// Searches the target range without regard to case; a match becomes the new target.
        /// </summary>
        public int SearchInTarget(string text)
        {
            int start = Math.Min(Math.Max(TargetStart, 0), TextLength);
            int end = Math.Min(Math.Max(TargetEnd, start), TextLength);
            if (string.IsNullOrEmpty(text))
                return -1;
            int index = Text.IndexOf(text, start, end - start, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                TargetStart = index;
                TargetEnd = index + text.Length;
            }
            return index;
        }

        public int ReplaceTarget(string text)
        {
            text = text ?? string.Empty;
            int start = Math.Min(Math.Max(TargetStart, 0), TextLength);
            int end = Math.Min(Math.Max(TargetEnd, start), TextLength);
            Text = Text.Substring(0, start) + text + Text.Substring(end);
            TargetStart = start;
            TargetEnd = start + text.Length;
            return text.Length;
        }

        public void ClearAll()
        {
            Text = string.Empty;
        }

        public void AutoCShow(int lenEntered, string list)
        {
        }

        public void StyleResetDefault()
        {
        }

        public void StyleClearAll()
        {
        }

        public void SetKeywords(int set, string keywords)
        {
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_CHAR && CharAdded != null)
                CharAdded(this, new CharAddedEventArgs(m.WParam.ToInt32()));
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
