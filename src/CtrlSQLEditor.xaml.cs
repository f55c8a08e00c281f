/*
 * Hosts a Scintilla SQL editor with highlighting, keyword autocomplete, script load and save,
 * templates, and find and replace through a separate FindWindow. Running takes the selection or
 * the whole text, splits it into batches on lines holding only GO, and raises the bubbling
 * ExecuteSQL event with them for a parent to execute. The autocomplete list is rebuilt from
 * SQL_KEYWORDS plus the IntelliSense items each time the editor host gets focus, and CharAdded
 * shows it for the word being typed. Styling is applied in LoadScintilla on Loaded. The find
 * window is owned here and closed on Unloaded.
 */
using Microsoft.Win32;
using ScintillaNET;
using SqlExecNet.Model;
using SqlExecNet.Model.CL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Drawing.Color;
using Size = System.Windows.Size;
using Point = System.Drawing.Point;

namespace SqlExecNet
{
    /// <summary>
    /// Interaction logic for CtrlSQLEditor.xaml
    /// </summary>
    public partial class CtrlSQLEditor : UserControl
    {
        public static readonly RoutedEvent ExecuteSQLEvent = EventManager.RegisterRoutedEvent("ExecuteSQL", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CtrlSQLEditor));
        public event RoutedEventHandler ExecuteSQL
        {
            add { AddHandler(ExecuteSQLEvent, value); }
            remove { RemoveHandler(ExecuteSQLEvent, value); }
        }

        /// <summary>
        /// Space-separated keywords. Lower-cased, they become the lexer's keyword set 0 for
        /// highlighting. With the spaces swapped for the autocomplete separator, they form the
        /// start of the autocomplete list.
        /// </summary>
        private const string SQL_KEYWORDS = "ADD EXTERNAL PROCEDURE ALL FETCH PUBLIC ALTER FILE RAISERROR AND FILLFACTOR READ ANY FOR READTEXT AS FOREIGN RECONFIGURE ASC FREETEXT REFERENCES AUTHORIZATION FREETEXTTABLE REPLICATION BACKUP FROM RESTORE BEGIN FULL RESTRICT BETWEEN FUNCTION RETURN BREAK GOTO REVERT BROWSE GRANT REVOKE BULK GROUP RIGHT BY HAVING ROLLBACK CASCADE HOLDLOCK ROWCOUNT CASE IDENTITY ROWGUIDCOL CHECK IDENTITY_INSERT RULE CHECKPOINT IDENTITYCOL SAVE CLOSE IF SCHEMA CLUSTERED IN SECURITYAUDIT COALESCE INDEX SELECT COLLATE INNER SEMANTICKEYPHRASETABLE COLUMN INSERT SEMANTICSIMILARITYDETAILSTABLE COMMIT INTERSECT SEMANTICSIMILARITYTABLE COMPUTE INTO SESSION_USER CONSTRAINT IS SET CONTAINS JOIN SETUSER CONTAINSTABLE KEY SHUTDOWN CONTINUE KILL SOME CONVERT LEFT STATISTICS CREATE LIKE SYSTEM_USER CROSS LINENO TABLE CURRENT LOAD TABLESAMPLE CURRENT_DATE MERGE TEXTSIZE CURRENT_TIME NATIONAL THEN CURRENT_TIMESTAMP NOCHECK TO CURRENT_USER NONCLUSTERED TOP CURSOR NOT TRAN DATABASE NULL TRANSACTION DBCC NULLIF TRIGGER DEALLOCATE OF TRUNCATE DECLARE OFF TRY_CONVERT DEFAULT OFFSETS TSEQUAL DELETE ON UNION DENY OPEN UNIQUE DESC OPENDATASOURCE UNPIVOT DISK OPENQUERY UPDATE DISTINCT OPENROWSET UPDATETEXT DISTRIBUTED OPENXML USE DOUBLE OPTION USER DROP OR VALUES DUMP ORDER VARYING ELSE OUTER VIEW END OVER WAITFOR ERRLVL PERCENT WHEN ESCAPE PIVOT WHERE EXCEPT PLAN WHILE EXEC PRECISION WITH EXECUTE PRIMARY WITHIN GROUP EXISTS PRINT WRITETEXT EXIT PROC";

        /// <summary>
        /// At most one find window is kept: opening another closes this one, and F3 repeats a
        /// search through it.
        /// </summary>
        private FindWindow m_findWindow;
        /// <summary>
        /// Built in WindowsFormsHost_GotFocus, and stays null until the host first gets focus.
        /// </summary>
        private string m_autocompleteKeyWordsList;
        private bool m_IsBusy;

        public CtrlSQLEditor()
        {
            InitializeComponent();
        }

        private void txtSql_CharAdded(object sender, CharAddedEventArgs e)
        {
            int currentPos = txtSql.CurrentPosition;
            // Only the part of the current word left of the caret counts, so typing "sel" gives a
            // length of 3 to match against the list. Right after a space or symbol the length is
            // 0, and no list is shown.
            int wordStartPos = txtSql.WordStartPosition(currentPos, true);

            int lenEntered = currentPos - wordStartPos;
            if (lenEntered > 0)
            {
                txtSql.AutoCShow(lenEntered, m_autocompleteKeyWordsList);
            }
        }

        private void btnFind_Click(object sender, RoutedEventArgs e)
        {
            // Closing the previous window first leaves only one window subscribed to this editor.
            if (m_findWindow != null)
                m_findWindow.Close();

            // The current selection seeds the search box.
            m_findWindow = new FindWindow(txtSql.SelectedText);
            Point _position = txtSql.PointToScreen(new Point(0, 0));
            m_findWindow.Top = _position.Y;

            m_findWindow.FindNext += OnFindNext;
            m_findWindow.ReplaceNext += OnReplaceNext;

            m_findWindow.Show();
            // Left is set after Show because ActualWidth is only known once the window is laid
            // out. The window is right-aligned with the editor's right edge and top-aligned with
            // its top.
            m_findWindow.Left = (_position.X + txtSql.Width) - m_findWindow.ActualWidth;
        }

        /// <summary>
        /// Replace all works on the whole text and is case-sensitive. A single replace searches
        /// from the caret to the end of the document, does not wrap, and selects what it put in.
        /// </summary>
        private void OnReplaceNext(object sender, RoutedEventArgs e)
        {
            var _args = (ReplaceNextEventArgs)e;

            if (_args.ReplaceAll)
                txtSql.Text = txtSql.Text.Replace(_args.ToFind, _args.ReplaceWith);
            else
            {
                txtSql.TargetStart = txtSql.CurrentPosition;
                txtSql.TargetEnd = txtSql.TextLength;
                var _startIndex = txtSql.SearchInTarget(_args.ToFind);
                // SearchInTarget returns -1 when nothing lies between the caret and the end, and
                // then the text is left unchanged.
                if (_startIndex >= 0)
                {
                    txtSql.TargetStart = _startIndex;
                    txtSql.TargetEnd = _startIndex + _args.ToFind.Length;
                    txtSql.ReplaceTarget(_args.ReplaceWith);
                    // The replacement is selected, as a found match is, so the caret stands past it
                    // and the next replace searches after it.
                    txtSql.SelectionStart = _startIndex;
                    txtSql.SelectionEnd = _startIndex + _args.ReplaceWith.Length;
                }
            }
        }

        private void OnFindNext(object sender, RoutedEventArgs e)
        {
            var _args = (FindNextEventArgs)e;
            
            // Selecting a match leaves the caret after it, so searching from the caret makes
            // repeated searches walk forward. After the last match the selection stays as it is,
            // since the search does not wrap.
            txtSql.TargetStart = txtSql.CurrentPosition;
            txtSql.TargetEnd = txtSql.TextLength;
            var _startIndex = txtSql.SearchInTarget(_args.ToFind);
            if (_startIndex >= 0)
            {
                txtSql.SelectionStart = _startIndex;
                txtSql.SelectionEnd = _startIndex + _args.ToFind.Length;
            }
        }

        private void txtSql_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            this.ContextMenu = null;

            switch (e.KeyCode)
            {
                case System.Windows.Forms.Keys.F:
                    // Only the left Ctrl key is checked. The find window opens through the same
                    // handler as the Find button.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl))
                        btnFind.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    break;

                case System.Windows.Forms.Keys.F3:
                    // F3 does nothing until a find window has been opened.
                    if (m_findWindow != null)
                        m_findWindow.PerformFindNext();
                    break;

                case System.Windows.Forms.Keys.F5:
                    // F5 goes through the Run button's click, so the key and the button send the
                    // same batches.
                    btnRunSQL.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    break;
            }
        }

        private void btnClearEditor_Click(object sender, RoutedEventArgs e)
        {
            txtSql.ClearAll();
        }

        private void btnSaveSQLScript_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlgSaveFile = new SaveFileDialog();
            dlgSaveFile.Filter = "SQL files (*.sql)|*.sql|All files (*.*)|*.*";
            // ShowDialog returns a nullable bool, so only an explicit true saves. The whole text
            // is written, ignoring any selection.
            if (dlgSaveFile.ShowDialog() == true)
                File.WriteAllText(dlgSaveFile.FileName, txtSql.Text);
        }

        private void btnLoadSQLScript_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlgOpenFile = new OpenFileDialog();
            dlgOpenFile.Multiselect = false;
            dlgOpenFile.Filter = "SQL files (*.sql)|*.sql|All files (*.*)|*.*";
            // Loading replaces the whole editor text, discarding unsaved edits.
            if (dlgOpenFile.ShowDialog() == true)
                txtSql.Text = File.ReadAllText(dlgOpenFile.FileName);
        }

        private void btnUsesTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The selected template replaces the whole editor text. What SelectedValue holds
            // depends on the combo's value path set in markup.
            txtSql.Text = (string)cboTemplateType.SelectedValue;
        }

        private void btnRunSQL_Click(object sender, RoutedEventArgs e)
        {
            string _sqlBlock = !String.IsNullOrEmpty(txtSql.SelectedText) ? txtSql.SelectedText : txtSql.Text;
            // Appending the newline lets a GO on the last line match the separator. For example,
            // "SELECT 1" + NewLine + "GO" becomes "SELECT 1" + NewLine + "GO" + NewLine and splits
            // into the single batch "SELECT 1".
            if (!_sqlBlock.EndsWith(Environment.NewLine))
                _sqlBlock += Environment.NewLine;

            // GO splits only when it stands alone, in upper case, between newlines; "go" or "GO "
            // stays inside the batch. Empty pieces are dropped, so text that is only a newline
            // followed by GO yields no batches.
            base.RaiseEvent(new ExecuteSQLEventArgs(ExecuteSQLEvent, _sqlBlock.Split(new string[] { Environment.NewLine + "GO" + Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)));
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadScintilla();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Closing the find window here keeps it from outliving the editor.
            if (m_findWindow != null)
                m_findWindow.Close();
        }

        public bool IsBusy
        {
            get { return m_IsBusy; }
            set
            {
                m_IsBusy = value;
                // While busy, the whole control is disabled and shows the wait cursor, blocking
                // edits and a second run.
                Cursor = m_IsBusy ? Cursors.Wait : Cursors.Arrow;
                IsEnabled = !m_IsBusy;
            }
        }

        public Array TemplatesList
        {
            set
            {
                // Each entry is "name|sql". The part before the first '|' becomes the key and the
                // next part the value, so "Select all|SELECT * FROM t" shows as "Select all". Any
                // later '|' cuts the value short, and an entry without '|' throws
                // IndexOutOfRangeException. Items are appended rather than replaced, and the first
                // one is then selected.
                foreach (string itm in value)
                {
                    string[] _items = itm.Split('|');
                    cboTemplateType.Items.Add(new KeyValuePair<string, string>(_items[0], _items[1]));
                }

                if (cboTemplateType.Items.Count > 0)
                    cboTemplateType.SelectedIndex = 0;
            }
        }

        public string Text
        {
            // Gets the selection when there is one, else all the text. Setting always replaces the
            // whole text.
            get { return String.IsNullOrEmpty(txtSql.SelectedText) ? txtSql.Text : txtSql.SelectedText; }
            set { txtSql.Text = value; }
        }

        public bool IsWizardVisible
        {
            set
            {
                // The template combo and its button are shown and hidden together.
                cboTemplateType.Visibility = (value == true ? Visibility.Visible : Visibility.Collapsed);
                btnUsesTemplate.Visibility = (value == true ? Visibility.Visible : Visibility.Collapsed);
            }
            // IsVisible is also false while the control itself is not shown, so these getters can
            // read false after true was set.
            get { return cboTemplateType.IsVisible; }
        }

        public bool IsOpenFileVisible
        {
            set { btnLoadSQLScript.Visibility = (value == true ? Visibility.Visible : Visibility.Collapsed); }
            get { return btnLoadSQLScript.IsVisible; }
        }

        public bool IsSaveFileVisible
        {
            set { btnSaveSQLScript.Visibility = (value == true ? Visibility.Visible : Visibility.Collapsed); }
            get { return btnSaveSQLScript.IsVisible; }
        }

        private void LoadScintilla()
        {
            //Configure Scintilla
            txtSql.Lexer = ScintillaNET.Lexer.Sql;
            
            // Reset the styles
            txtSql.StyleResetDefault();
            // StyleClearAll copies the Default style to every style. Default is therefore set
            // before it and the SQL styles after it; set earlier, they would be overwritten.
            txtSql.Styles[ScintillaNET.Style.Default].Font = "Courier New";
            txtSql.Styles[ScintillaNET.Style.Default].Size = 10;
            txtSql.Styles[ScintillaNET.Style.Default].ForeColor = Color.Black;
            txtSql.StyleClearAll();

            txtSql.Styles[ScintillaNET.Style.Sql.CommentLine].Font = "Courier New";
            txtSql.Styles[ScintillaNET.Style.Sql.CommentLine].Size = 10;
            // Line comments and block comments both use the same dark green.
            txtSql.Styles[ScintillaNET.Style.Sql.CommentLine].ForeColor = Color.FromArgb(0, 128, 0);

            txtSql.Styles[ScintillaNET.Style.Sql.Comment].Font = "Courier New";
            txtSql.Styles[ScintillaNET.Style.Sql.Comment].Size = 10;
            txtSql.Styles[ScintillaNET.Style.Sql.Comment].ForeColor = Color.FromArgb(0, 128, 0);

            // Configure the Transact-SQL lexer styles
            txtSql.Styles[ScintillaNET.Style.Sql.Word].Font = "Courier New";
            txtSql.Styles[ScintillaNET.Style.Sql.Word].Size = 10;
            txtSql.Styles[ScintillaNET.Style.Sql.Word].ForeColor = Color.Blue;
            // The keywords are lower-cased here, while the autocomplete list keeps them in upper
            // case.
            txtSql.SetKeywords(0, SQL_KEYWORDS.ToLower());

            txtSql.Styles[ScintillaNET.Style.Sql.Character].Font = "Courier New";
            txtSql.Styles[ScintillaNET.Style.Sql.Character].Size = 10;
            txtSql.Styles[ScintillaNET.Style.Sql.Character].ForeColor = Color.Red;

            // margin 0 is line number
            txtSql.Margins[0].Width = 16;

            //IntelliSense
            txtSql.AutoCOrder = Order.PerformSort;
            // PerformSort makes Scintilla sort the list, because the keywords and IntelliSense
            // items are joined unsorted. Ignoring case lets "sel" match SELECT.
            txtSql.AutoCIgnoreCase = true;
        }

        private void WindowsFormsHost_GotFocus(object sender, RoutedEventArgs e)
        {
            System.Text.StringBuilder _list = new System.Text.StringBuilder();
            // Each item is prefixed with the separator, so appending the result after the keywords
            // keeps one separator between every pair of entries. Rebuilding on each focus picks up
            // the IntelliSense items' current contents.
            foreach (string itm in Model.CL.IntelliSense.Items)
                _list.AppendFormat("{0}{1}", txtSql.AutoCSeparator, itm);

            m_autocompleteKeyWordsList = SQL_KEYWORDS.Replace(' ', txtSql.AutoCSeparator) + _list.ToString();
        }
    }
}
