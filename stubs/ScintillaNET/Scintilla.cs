// Stand-in for the ScintillaNET editor control: no package registry reachable here serves
// ScintillaNET, so CtrlSQLEditor gets this small replacement built on a multiline WinForms TextBox.
// It holds only the members CtrlSQLEditor uses. Text, selection, target, search and replace work on
// the text, and AutoCShow shows the completion list under the caret; styling, lexer, margin and
// keyword members keep their values or do nothing.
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
        private const int AUTOC_MAX_VISIBLE = 8;

        private readonly ListBox m_autoCList = new ListBox();
        private string[] m_autoCEntries = new string[0];
        private int m_autoCStart;

        public Scintilla()
        {
            Multiline = true;
            AcceptsTab = true;
            WordWrap = false;
            ScrollBars = ScrollBars.Both;
            Styles = new ItemCollection<Style>();
            Margins = new ItemCollection<Margin>();
            AutoCSeparator = ' ';
            m_autoCList.Visible = false;
            m_autoCList.TabStop = false;
            m_autoCList.DoubleClick += AutoCList_DoubleClick;
            Controls.Add(m_autoCList);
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

        /// <summary>
        /// Shows the entries of the list that begin with the lenEntered characters before the
        /// caret, the first one selected; with none, a list that is open closes.
        /// </summary>
        public void AutoCShow(int lenEntered, string list)
        {
            m_autoCEntries = list.Split(new[] { AutoCSeparator }, StringSplitOptions.RemoveEmptyEntries);
            m_autoCStart = Math.Max(CurrentPosition - lenEntered, 0);
            AutoCFilter();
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

        /// <summary>
        /// While the completion list is open, Up and Down move its selection, Enter and Tab take
        /// the selected entry and Escape closes it; none of them reaches the text.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (m_autoCList.Visible)
            {
                switch (keyData)
                {
                    case Keys.Up:
                    case Keys.Down:
                        int index = m_autoCList.SelectedIndex + (keyData == Keys.Down ? 1 : -1);
                        m_autoCList.SelectedIndex = Math.Min(Math.Max(index, 0), m_autoCList.Items.Count - 1);
                        return true;
                    case Keys.Enter:
                    case Keys.Tab:
                        AutoCComplete();
                        return true;
                    case Keys.Escape:
                        m_autoCList.Visible = false;
                        return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_CHAR && CharAdded != null)
                CharAdded(this, new CharAddedEventArgs(m.WParam.ToInt32()));
            // The list follows the text typed since it opened and closes once that begins no entry.
            if (m.Msg == WM_CHAR && m_autoCList.Visible)
                AutoCFilter();
        }

        private void AutoCFilter()
        {
            int caret = CurrentPosition;
            var entries = new List<string>();
            if (caret >= m_autoCStart)
            {
                string entered = Text.Substring(m_autoCStart, caret - m_autoCStart);
                StringComparison comparison = AutoCIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                foreach (string entry in m_autoCEntries)
                    if (entry.StartsWith(entered, comparison))
                        entries.Add(entry);
            }
            if (entries.Count == 0)
            {
                m_autoCList.Visible = false;
                return;
            }
            if (AutoCOrder == Order.PerformSort)
                entries.Sort(AutoCIgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

            int width = 0;
            foreach (string entry in entries)
                width = Math.Max(width, TextRenderer.MeasureText(entry, m_autoCList.Font).Width);
            m_autoCList.BeginUpdate();
            m_autoCList.Items.Clear();
            m_autoCList.Items.AddRange(entries.ToArray());
            m_autoCList.EndUpdate();
            m_autoCList.SelectedIndex = 0;

            Point position = GetPositionFromCharIndex(m_autoCStart);
            m_autoCList.SetBounds(position.X, position.Y + Font.Height,
                width + SystemInformation.VerticalScrollBarWidth + 8,
                m_autoCList.ItemHeight * Math.Min(entries.Count, AUTOC_MAX_VISIBLE) + 4);
            m_autoCList.Visible = true;
            m_autoCList.BringToFront();
        }

        /// <summary>
        /// Replaces the characters typed since the list opened with the selected entry.
        /// </summary>
        private void AutoCComplete()
        {
            string entry = (string)m_autoCList.SelectedItem;
            m_autoCList.Visible = false;
            if (CurrentPosition < m_autoCStart)
                return;
            int caret = CurrentPosition;
            SelectionStart = m_autoCStart;
            SelectionLength = caret - m_autoCStart;
            SelectedText = entry;
            Focus();
        }

        private void AutoCList_DoubleClick(object sender, EventArgs e)
        {
            AutoCComplete();
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
