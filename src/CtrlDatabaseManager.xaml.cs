/*
 * Lets a user connect to a database, browse its tables, views, stored procedures and triggers,
 * edit table rows, run queries and statements, and back up or restore it. The connect toggle
 * drives ManageConnection. It opens the connection through the single DataBase held in m_database,
 * then fills the database list, the table list and the IntelliSense words. Finally it updates the
 * toolbar, tabs and status labels and raises ConnectionStateChanged. Views, procedures and
 * triggers load only when their list's visibility changes, and each adds its names to
 * IntelliSense. Most database calls are wrapped so that an exception becomes an error box and the
 * cursor returns to an arrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using ScintillaNET;
using SqlExecNet.Model;
using SqlExecNet.Model.CL;
using SqlExecNet.Model.DL;
using SqlExecNet.Properties;

namespace SqlExecNet
{
    /// <summary>
    /// Interaction logic for CtrlDatabaseManager.xaml
    /// </summary>
    public partial class CtrlDatabaseManager : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Compared with the Name of the selected TabItem in tabControl_SelectionChanged to choose
        /// what the row count label binds to, so these must match the tab names set in the XAML.
        /// </summary>
        private const string TAB_TABLES = "tabTables";
        private const string TAB_SQLQUERY = "tabSQLQuery";

        /// <summary>
        /// Every load, execute, drop, backup and restore goes through this one instance. It is
        /// created in the constructor, reused across connections (ManageConnection closes it before
        /// opening again), and closed and disposed in Dispose.
        /// </summary>
        private DataBase m_database;
        /// <summary>
        /// Created on the first LoadFavorites and kept for the control's lifetime. Save and delete
        /// change it, then rebind the favorites combo box.
        /// </summary>
        private Favorites m_favorites;
        private bool m_bIsConnected;

        #region Properties and Events

        /// <summary>
        /// Bubbling routed event raised by RefreshWindowStatus on every connect and disconnect
        /// attempt, so an enclosing window can react without holding a reference to this control.
        /// </summary>
        public static readonly RoutedEvent ConnectionStateChangedEvent = EventManager.RegisterRoutedEvent(
            "ConnectionStateChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CtrlDatabaseManager));

        public event RoutedEventHandler ConnectionStateChanged
        {
            add { AddHandler(ConnectionStateChangedEvent, value); }
            remove { RemoveHandler(ConnectionStateChangedEvent, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With CallerMemberName, a call from inside a property setter with no argument passes that
        /// property's name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsConnected
        {
            get { return m_bIsConnected; }
            // Notifies on every assignment, even when the value is unchanged, so bound views
            // re-read it after each connect or disconnect.
            set
            {
                m_bIsConnected = value;
                this.OnPropertyChanged("IsConnected");
            }
        }

        /// <summary>
        /// Set by ManageConnection to the upper-cased database name followed by the server in
        /// parentheses, or to the no-connection title.
        /// </summary>
        public string ConnectionName { get; set; }

        /// <summary>
        /// Read live from the connection panel's data, so it follows the fields as edited even
        /// before a connection is opened.
        /// </summary>
        public DBMS DBMS
        {
            get { return pnlConnection.ConnectionData.DBMS; }
        }

        #endregion

        #region Constructor

        public CtrlDatabaseManager() : base()
        {
            InitializeComponent();
            // The DataBase is created before any handler can run. Tabs stay hidden until a
            // connection opens.
            m_database = new DataBase();
            this.LoadFavorites();
            tabControl.Visibility = Visibility.Hidden;
            // FindResource throws when a key is not found in the resource lookup, so both template
            // arrays must be defined in reachable resources.
            edtSQLQuery.TemplatesList = (Array)FindResource("SQLSelectTemplates");
            edtSQLExecute.TemplatesList = (Array)FindResource("SQLExecuteTemplates");
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shows or hides everything that needs an open connection. The row and time labels use
        /// Collapsed rather than Hidden so they take no space while disconnected. The event is
        /// raised whether or not the state actually changed.
        /// </summary>
        private void RefreshWindowStatus(bool isConnected)
        {
            tabControl.Visibility = isConnected ? Visibility.Visible : Visibility.Hidden;
            tlbSave.IsEnabled = isConnected;
            tlbBackupDB.IsEnabled = isConnected;
            tlbRestoreDB.IsEnabled = isConnected;
            lblRowsDesc.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
            lblRowsCount.Visibility = lblRowsDesc.Visibility;
            lblTimeElapsed.Visibility = lblRowsDesc.Visibility;
            RaiseEvent(new RoutedEventArgs(CtrlDatabaseManager.ConnectionStateChangedEvent));
        }

        /// <summary>
        /// A null table does nothing. When commitChanges is true, pending row changes are written
        /// to the database, through UpdateTableFromQuery when fromQuery is set and through
        /// UpdateTable otherwise. When it is false, RejectChanges returns every row to its last
        /// accepted values and drops added rows. The cursor ends as an arrow on each path.
        /// </summary>
        private void UpdateTable(DataTable table, bool fromQuery, bool commitChanges)
        {
            if (table != null)
            {
                this.Cursor = Cursors.Wait;
                if (commitChanges)
                {
                    try
                    {
                        if (!fromQuery) m_database.UpdateTable(table);
                        else m_database.UpdateTableFromQuery(table);
                        this.Cursor = Cursors.Arrow;
                        Messages.ShowInfo(Properties.Resources.Message_OperationSuccess, System.Windows.Window.GetWindow(this));
                    }
                    catch (Exception ex)
                    {
                        this.Cursor = Cursors.Arrow;
                        Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                    }
                }
                else table.RejectChanges();
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Runs each statement in order as a non-query. The output box is cleared first and gets
        /// one line per successful statement with its affected row count. A failing statement shows
        /// an error and the loop goes on to the next one. The elapsed time covers the whole batch,
        /// including the time any error box stays open. Only IsBusy is changed on the editor passed
        /// in.
        /// </summary>
        private void ExecuteSQL(
            ref CtrlSQLEditor editor,
            string[] SQLs)
        {
            txtSQLExecuteOutput.Text = string.Empty;
            TimeSpan startTime = System.DateTime.Now.TimeOfDay;
            foreach (string sql in SQLs)
            {
                try
                {
                    editor.IsBusy = true;
                    int rowsAffected = m_database.ExecuteSqlNoQuery(sql, pnlConnection.ConnectionData.Timeout);
                    // Appended rather than assigned, so a batch of three statements leaves three
                    // lines, in execution order, with failures simply missing.
                    txtSQLExecuteOutput.Text += string.Format(Properties.Resources.Message_SqlExecutedRows, rowsAffected.ToString()) + Environment.NewLine;
                }
                catch (Exception ex)
                {
                    editor.IsBusy = false;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
                finally
                {
                    editor.IsBusy = false;
                }
            }
            SetTimeElapsed(startTime, System.DateTime.Now.TimeOfDay);
        }

        /// <summary>
        /// Shows the difference in TimeSpan's default format. For example, a start of 10:00:01.5
        /// and an end of 10:00:03.75 give the label text followed by 00:00:02.2500000.
        /// </summary>
        private void SetTimeElapsed(TimeSpan startTime, TimeSpan endTime)
        {
            lblTimeElapsed.Content = string.Format(
                "{0} {1}",
                Properties.Resources.LabelTime,
                endTime.Subtract(startTime).ToString());
        }

        /// <summary>
        /// Content first, then columns. Each checks the open connection and a non-empty name on its
        /// own, so an empty selection clears both the grid and the column list.
        /// </summary>
        private void LoadTable(string table)
        {
            LoadTableContent(table);
            LoadColumns(table);
        }

        /// <summary>
        /// The grid is emptied before loading, so a failed or null result leaves it blank instead
        /// of showing the previous table.
        /// </summary>
        private void LoadTableContent(string table)
        {
            dgrSelectedTable.ItemsSource = null;
            if (m_database.IsConnectionOpen && !string.IsNullOrEmpty(table))
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                    DataTable record = m_database.GetTableContent(table, pnlConnection.ConnectionData.Timeout);
                    if (record != null)
                    {
                        dgrSelectedTable.ItemsSource = record.DefaultView;
                        // DataContext keeps the DataTable itself, which the filter, undo, apply
                        // and row count binding read back later.
                        dgrSelectedTable.DataContext = record;
                    }
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
                finally
                {
                    this.Cursor = Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Maximum is the number of visible refreshes expected. Each RefreshLoadingStatus with show
        /// set adds one to Value. In ManageConnection three visible refreshes run against a maximum
        /// of 2, so the bar reads 1, then 2, and then stays at 2 because RangeBase coerces Value to
        /// Maximum.
        /// </summary>
        private void ResetLoadingStatus(int steps)
        {
            prgBarStatus.Maximum = steps;
            prgBarStatus.Value = 0;
            lblStatusDescription.Content = string.Empty;
        }

        private void RefreshLoadingStatus(string message, bool show)
            => this.RefreshLoadingStatus(message, show, false);

        /// <summary>
        /// With show false, the bar and label are only collapsed and Value is left as it is. With
        /// show true, both become visible, Value advances by one and the message replaces the label
        /// text.
        /// </summary>
        private void RefreshLoadingStatus(string message, bool show, bool fillToEnd)
        {
            prgBarStatus.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            lblStatusDescription.Visibility = prgBarStatus.Visibility;
            if (show)
            {
                prgBarStatus.Value++;
                lblStatusDescription.Content = message;
            }
        }

        /// <summary>
        /// With doConnect false, this closes the connection, resets the toggle icon and caption,
        /// and gives the panel the not-connected label. With doConnect true, invalid fields leave
        /// isConnectionOpen false, so the same not-connected state is applied. Valid fields close
        /// any previous connection, open a new one from the panel data, and on success reload
        /// databases, tables and IntelliSense. Both branches end by updating window status,
        /// ConnectionName and IsConnected from isConnectionOpen.
        /// </summary>
        private void ManageConnection(bool doConnect)
        {
            // Default text for the panel. OpenConnection overwrites it through its out parameter,
            // so an exception thrown before that call leaves this label.
            string message = Properties.Resources.LabelNotConnected;
            bool isConnectionOpen = false;
            if (doConnect)
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                    if (pnlConnection.ValidateConnectionFields())
                    {
                        m_database.CloseConnection();
                        // Stored procedures and triggers are not offered for MS Access
                        // connections.
                        tabStoredProcedures.Visibility = (pnlConnection.ConnectionData.DBMS != DBMS.MSAccess) ?
                            Visibility.Visible : Visibility.Collapsed;
                        tabTriggers.Visibility = tabStoredProcedures.Visibility;
                        ResetLoadingStatus(2);
                        RefreshLoadingStatus(Properties.Resources.Message_ConnectionProgress, true);
                        // Returns whether the connection opened and fills message with the status
                        // text shown in the panel.
                        isConnectionOpen = m_database.OpenConnection(pnlConnection.ConnectionData, out message);
                        if (isConnectionOpen)
                        {
                            RefreshLoadingStatus(Properties.Resources.Message_LoadDatabaseProgress, true);
                            // Cleared before reloading so names from a previous connection do not
                            // remain. It is sorted once after tables load, so names that
                            // LoadViews, LoadStoredProcedures and LoadTriggers add later go after
                            // the sorted tables.
                            IntelliSense.Items.Clear();
                            LoadDatabases();
                            LoadTables();
                            RefreshLoadingStatus(string.Empty, true);
                            IntelliSense.Items.Sort();

                            // The "as VisualBrush" cast yields null rather than throwing when the
                            // resource is some other type.
                            recTlbConnect.Fill = FindResource("ImgColor_DisconnectDatabase") as VisualBrush;
                            lblTblConnect.Text = Properties.Resources.CommandDisconnect;
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                    // Resets the toggle, caption and icon to the connect state after an exception
                    // during connecting.
                    tlbConnect.IsChecked = false;
                    lblTblConnect.Text = Properties.Resources.CommandConnect;
                    recTlbConnect.Fill = FindResource("ImgColor_ConnectDatabase") as VisualBrush;
                }
                finally
                {
                    // a failed attempt, thrown or not, leaves the toggle ready to connect again
                    tlbConnect.IsChecked = isConnectionOpen;
                    // The panel always gets the final state and message, whether the attempt
                    // succeeded, failed or threw.
                    pnlConnection.SetConnectionState(isConnectionOpen, message);
                    this.Cursor = Cursors.Arrow;
                    RefreshLoadingStatus(string.Empty, false);
                }
            }
            else
            {
                m_database.CloseConnection();

                recTlbConnect.Fill = FindResource("ImgColor_ConnectDatabase") as VisualBrush;
                lblTblConnect.Text = Properties.Resources.CommandConnect;
                pnlConnection.SetConnectionState(isConnectionOpen, message);
            }
            this.RefreshWindowStatus(isConnectionOpen);
            // For example, database "sales" on server "srv01" gives "SALES (srv01)".
            this.ConnectionName = isConnectionOpen ? pnlConnection.ConnectionData.Database.ToUpper() + " (" + pnlConnection.ConnectionData.Server + ")" : Properties.Resources.TitleNoConnection;
            this.IsConnected = isConnectionOpen;
        }

        /// <summary>
        /// Rebuilds the combo box binding on every call, so after a save or delete the fresh
        /// Binding makes the combo re-read Items. Each item shows its Key and yields its Value as
        /// SelectedValue, which tlbLoad_Click casts to ConnectionData.
        /// </summary>
        private void LoadFavorites()
        {
            if (m_favorites == null)
            {
                m_favorites = new Favorites();
            }
            Binding favoriteBinding = new Binding();
            favoriteBinding.Source = m_favorites.Items;
            cboFavorites.DisplayMemberPath = "Key";
            cboFavorites.SelectedValuePath = "Value";
            cboFavorites.SetBinding(ItemsControl.ItemsSourceProperty, favoriteBinding);
        }

        /// <summary>
        /// Lists databases only for SQL Server with an open connection, taking the "name" column of
        /// each row. When the result has no rows, the panel's list is left unchanged.
        /// </summary>
        private void LoadDatabases()
        {
            if (pnlConnection.ConnectionData.DBMS == DBMS.MSSQLServer &&
                m_database.IsConnectionOpen)
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                    DataTable dbs = m_database.GetDatabases();
                    if (DataProvider.HasRows(dbs))
                    {
                        List<string> databases = new List<string>();
                        foreach (DataRow dbRow in dbs.Rows)
                        {
                            databases.Add(dbRow["name"].ToString());
                        }
                        pnlConnection.SetDatabasesList(databases);
                    }
                    this.Cursor = Cursors.Arrow;
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        /// <summary>
        /// Names go into IntelliSense without a duplicate check. This relies on ManageConnection,
        /// its only shown caller, clearing IntelliSense just before.
        /// </summary>
        private void LoadTables()
        {
            flvTables.Items.Clear();
            if (m_database.IsConnectionOpen)
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                    List<string> dbInfo = m_database.GetTables();
                    if (dbInfo != null)
                    {
                        foreach (string tableName in dbInfo)
                        {
                            flvTables.AddItem(tableName, FindResource("ImgColor_Table") as VisualBrush);
                            IntelliSense.Items.Add(tableName);
                        }
                    }
                    this.Cursor = Cursors.Arrow;
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        /// <summary>
        /// Runs each time the views list's visibility changes. The Contains check keeps repeated
        /// loads, and names shared with tables, from adding the same word twice.
        /// </summary>
        private void LoadViews()
        {
            lvwViews.Items.Clear();
            if (m_database.IsConnectionOpen)
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                    List<string> views = m_database.GetViews();
                    if (views != null)
                    {
                        foreach (string viewName in views)
                        {
                            lvwViews.Items.Add(new CustomListViewItem(viewName, FindResource("ImgBlack_View") as VisualBrush));
                            if (!IntelliSense.Items.Contains(viewName)) IntelliSense.Items.Add(viewName);
                        }
                    }
                    this.Cursor = Cursors.Arrow;
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        private void LoadStoredProcedures()
        {
            lvwStoredProcedures.Items.Clear();
            if (m_database.IsConnectionOpen)
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                    List<string> storedProcs = m_database.GetStoredProcedures();
                    if (storedProcs != null)
                    {
                        // Looked up once, so every item in the list shares the same brush.
                        VisualBrush img = FindResource("ImgBlack_StoredProcedure") as VisualBrush;
                        foreach (string spName in storedProcs)
                        {
                            lvwStoredProcedures.Items.Add(new CustomListViewItem(spName, img));
                            if (!IntelliSense.Items.Contains(spName)) IntelliSense.Items.Add(spName);
                        }
                    }
                    this.Cursor = Cursors.Arrow;
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        /// <summary>
        /// Unlike the other lists, triggers come back as a DataTable. Each name is read from its
        /// "Name" column, and the lookup uses the connection's timeout.
        /// </summary>
        private void LoadTriggers()
        {
            lvwTriggers.Items.Clear();
            if (m_database.IsConnectionOpen)
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                    DataTable triggers = m_database.GetTriggers(pnlConnection.ConnectionData.Timeout);
                    if (DataProvider.HasRows(triggers))
                    {
                        VisualBrush img = FindResource("ImgBlack_Trigger") as VisualBrush;
                        foreach (DataRow rTrigger in triggers.Rows)
                        {
                            lvwTriggers.Items.Add(new CustomListViewItem(rTrigger["Name"].ToString(), img));
                            if (!IntelliSense.Items.Contains(rTrigger["Name"].ToString())) IntelliSense.Items.Add(rTrigger["Name"].ToString());
                        }
                    }
                    this.Cursor = Cursors.Arrow;
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        /// <summary>
        /// On an error the method returns early after resetting the cursor, leaving the column list
        /// empty. Primary key columns get the key icon and others the field icon, and the column
        /// type is shown alongside the name.
        /// </summary>
        private void LoadColumns(string table)
        {
            flvColumns.Items.Clear();
            if (m_database.IsConnectionOpen && !string.IsNullOrEmpty(table))
            {
                List<DataColumnInfo> columns = null;
                this.Cursor = Cursors.Wait;
                try
                {
                    columns = m_database.GetColumns(table);
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                    return;
                }
                if (columns != null)
                {
                    foreach (DataColumnInfo col in columns)
                    {
                        flvColumns.AddItem(
                            col.Name,
                            FindResource(col.PrimaryKey ? "ImgColor_Key" : "ImgColor_Field") as VisualBrush,
                            col.Type);
                    }
                }
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Case-insensitive substring match of an item's text against the trimmed filter text. For
        /// example, an item "Orders" matches "ord ". Empty filter text matches every item, because
        /// every string contains the empty string.
        /// </summary>
        private bool GridColumnContains(object obj)
        {
            return ((obj as CustomListViewItem).Text.ToUpper().Contains(txtTableFilterColumn.Text.Trim().ToUpper()));
        }
        #endregion

        #region Event Handlers

        private void tlbBackupDB_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlgSave = new SaveFileDialog();
            dlgSave.Filter = "All files (*.*)|*.*";

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel and
            // null as no choice.
            if (dlgSave.ShowDialog() == true)
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                    // The chosen path goes straight to BackupDatabase with the connection's
                    // timeout.
                    m_database.BackupDatabase(dlgSave.FileName, pnlConnection.ConnectionData.Timeout);
                    Messages.ShowInfo(Properties.Resources.Message_OperationSuccess, System.Windows.Window.GetWindow(this));
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
                finally
                {
                    this.Cursor = Cursors.Arrow;
                }
            }
        }

        private void tlbRestoreDB_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlgFile = new OpenFileDialog();
            dlgFile.Multiselect = false;
            dlgFile.Filter = "All files (*.*)|*.*";

            if (dlgFile.ShowDialog() == true)
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                    // Restores from the chosen file using the connection's timeout. The success
                    // box appears only when no exception was thrown.
                    m_database.RestoreDatabase(dlgFile.FileName, pnlConnection.ConnectionData.Timeout);
                    Messages.ShowInfo(Properties.Resources.Message_OperationSuccess, System.Windows.Window.GetWindow(this));
                }
                catch (Exception ex)
                {
                    this.Cursor = Cursors.Arrow;
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
                finally
                {
                    this.Cursor = Cursors.Arrow;
                }
            }
        }

        private void mnuScriptTableAsSQL_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The generated DDL replaces the text of the execute editor, and that tab is
                // brought forward so the user can edit or run it.
                edtSQLExecute.Text = m_database.GetDDL(flvTables.SelectedItemText, DDLObjectTypes.Table);
                tabSQLExecute.IsSelected = true;
            }
            catch (Exception ex)
            {
                Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
            }
        }

        private void mnuDeleteTable_Click(object sender, RoutedEventArgs e)
        {
            if (Messages.ShowConfirm(Properties.Resources.Message_ConfirmDelete, System.Windows.Window.GetWindow(this)) == MessageBoxResult.Yes)
            {
                try
                {
                    // The item is captured before the drop and removed from the list only when
                    // DropTable returns without throwing.
                    object item = this.flvTables.SelectedItem;
                    m_database.DropTable(flvTables.SelectedItemText, pnlConnection.ConnectionData.Timeout);
                    this.flvTables.Items.Remove(item);
                }
                catch (Exception ex)
                {
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        private void mnuQueryTable_Click(object sender, RoutedEventArgs e)
        {
            // Only fills the query editor and switches tab; nothing runs until the user executes
            // it. The name is wrapped in square brackets.
            edtSQLQuery.Text = string.Format("SELECT *\r\nFROM [{0}]", flvTables.SelectedItemText);
            tabSQLQuery.IsSelected = true;
        }

        private void mnuAddTableColumn_Click(object sender, RoutedEventArgs e)
        {
            // Puts a template with placeholder column name and type into the execute editor for
            // the user to complete. Nothing is executed here.
            edtSQLExecute.Text = string.Format("ALTER TABLE [{0}]\r\nADD [columnname] fieldtype (NOT)NULL", flvTables.SelectedItemText);
            tabSQLExecute.IsSelected = true;
        }

        private void mnuAlterColumn_Click(object sender, RoutedEventArgs e)
        {
            // Uses both the selected table and the selected column. With no column selected, the
            // second placeholder gets whatever SelectedItemText returns.
            edtSQLExecute.Text = string.Format(
                    "ALTER TABLE [{0}]\r\nALTER COLUMN [{1}] fieldtype (NOT)NULL",
                    flvTables.SelectedItemText,
                    flvColumns.SelectedItemText);
            tabSQLExecute.IsSelected = true;
        }

        private void mnuDropColumn_Click(object sender, RoutedEventArgs e)
        {
            if (Messages.ShowConfirm(Properties.Resources.Message_ConfirmDelete, System.Windows.Window.GetWindow(this)) == MessageBoxResult.Yes)
            {
                try
                {
                    object item = this.flvColumns.SelectedItem;
                    // Column name comes first, then the table name. The list item is removed only
                    // after the drop succeeds.
                    m_database.DropColumn(
                        flvColumns.SelectedItemText,
                        flvTables.SelectedItemText,
                        pnlConnection.ConnectionData.Timeout);
                    flvColumns.Items.Remove(item);
                }
                catch (Exception ex)
                {
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        private void pnlConnection_LoadDatabases(object sender, RoutedEventArgs e)
        {
            // Lets the panel ask for the server's database list again, for example after its
            // fields change.
            LoadDatabases();
        }

        private void flvTables_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Any change of table selection reloads both the rows and the column list.
            LoadTable(flvTables.SelectedItemText);
        }

        private void lvwViews_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // A cleared selection leaves the previous DDL shown in the editor.
            if (lvwViews.SelectedValue != null)
            {
                try
                {
                    this.edtView.Text = m_database.GetDDL(
                        (lvwViews.SelectedValue as CustomListViewItem).Text, DDLObjectTypes.View);
                }
                catch (Exception ex)
                {
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        private void lvwStoredProcedures_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lvwStoredProcedures.SelectedValue != null)
            {
                try
                {
                    // Shows the selected procedure's DDL in its editor, where it can be edited and
                    // run as a non-query through edtStoredProcedure_ExecuteSQL.
                    this.edtStoredProcedure.Text = m_database.GetDDL(
                        (lvwStoredProcedures.SelectedValue as CustomListViewItem).Text,
                        DDLObjectTypes.StoredProcedure);
                }
                catch (Exception ex)
                {
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        private void lvwTriggers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lvwTriggers.SelectedValue != null)
            {
                try
                {
                    this.edtTrigger.Text = m_database.GetDDL(
                        (lvwTriggers.SelectedValue as CustomListViewItem).Text,
                        DDLObjectTypes.Trigger);
                }
                catch (Exception ex)
                {
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
            }
        }

        private void tlbAbout_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow().ShowDialog();
        }

        private void tlbConnect_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so a null state counts as disconnect.
            this.ManageConnection(tlbConnect.IsChecked == true);
        }

        /// <summary>
        /// Each statement's result replaces the grid's source, so after a batch only the last
        /// statement's rows stay visible. A null result empties the grid. Unlike ExecuteSQL, an
        /// exception stops the remaining statements and clears the elapsed time label.
        /// </summary>
        private void edtSQLQuery_ExecuteSQL(object sender, RoutedEventArgs e)
        {
            try
            {
                TimeSpan startTime = System.DateTime.Now.TimeOfDay;

                foreach (string sql in (e as Model.CL.ExecuteSQLEventArgs).SQL)
                {
                    edtSQLQuery.IsBusy = true;
                    DataTable dtableResult = m_database.ExecuteSqlQuery(sql, pnlConnection.ConnectionData.Timeout);
                    if (dtableResult != null)
                    {
                        dgrSqlQuery.ItemsSource = dtableResult.DefaultView;
                    }
                    else
                    {
                        dgrSqlQuery.ItemsSource = null;
                    }
                }
                SetTimeElapsed(startTime, System.DateTime.Now.TimeOfDay);
            }
            catch (Exception ex)
            {
                lblTimeElapsed.Content = "";
                edtSQLQuery.IsBusy = false;
                Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
            }
            finally
            {
                edtSQLQuery.IsBusy = false;
            }
        }

        private void edtSQLExecute_ExecuteSQL(object sender, RoutedEventArgs e)
        {
            // The editor is passed by reference but only its busy flag is changed. The output goes
            // to the execute tab's output box.
            ExecuteSQL(
                ref edtSQLExecute,
                (e as Model.CL.ExecuteSQLEventArgs).SQL);
        }

        private void tlbSave_Click(object sender, RoutedEventArgs e)
        {
            // SaveItem returns the key the data was stored under. After rebinding, setting Text to
            // that key selects the new entry in the combo.
            string newKey = m_favorites.SaveItem(pnlConnection.ConnectionData);
            this.LoadFavorites();
            this.cboFavorites.Text = newKey;
            Messages.ShowInfo(Properties.Resources.Message_ConnectionDataSaved, System.Windows.Window.GetWindow(this));
        }

        private void tlbLoad_Click(object sender, RoutedEventArgs e)
        {
            // The toggle is checked before Click is raised because raising ClickEvent directly
            // does not toggle the button. tlbConnect_Click therefore sees IsChecked true and calls
            // ManageConnection(true).
            pnlConnection.ConnectionData = (ConnectionData)cboFavorites.SelectedValue;
            tlbConnect.IsChecked = true;
            tlbConnect.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        private void cboFavorites_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, which disables both buttons.
            this.tlbLoad.IsEnabled = cboFavorites.SelectedIndex >= 0;
            this.tlbDelete.IsEnabled = cboFavorites.SelectedIndex >= 0;
        }

        private void tlbDelete_Click(object sender, RoutedEventArgs e)
        {
            if (Messages.ShowConfirm(Properties.Resources.Message_ConfirmDelete, System.Windows.Window.GetWindow(this)) == MessageBoxResult.Yes)
            {
                // Deletes by the combo's displayed text, which is the favorite's Key.
                m_favorites.DeleteItem(cboFavorites.Text);
                this.LoadFavorites();
            }
        }

        private void cboFavorites_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Pressing Enter in the combo acts like the Load button.
                this.tlbLoad.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
        }

        /// <summary>
        /// Filters the current table's DefaultView on the column of the grid's current cell,
        /// rebuilding the filter on each keystroke. With no current cell, or an empty header,
        /// nothing changes. The filter is cleared before the new one is built, so an invalid
        /// expression leaves the view unfiltered and shows an error.
        /// </summary>
        private void txtTableFilterColumn_TextChanged(object sender, TextChangedEventArgs e)
        {
            DataGridCellInfo cell = dgrSelectedTable.CurrentCell;
            if (cell.Column != null)
            {
                string header = (string)cell.Column.Header;
                if (!string.IsNullOrEmpty(header))
                {
                    try
                    {
                        this.Cursor = Cursors.Wait;
                        DataTable dtContent = dgrSelectedTable.DataContext as DataTable;
                        IBindingListView view = dtContent.DefaultView;
                        view.Filter = string.Empty;
                        string filter = txtTableFilterColumn.Text;
                        int iFilter = 0;
                        Type columnType = dtContent.Columns[header].DataType;
                        // Int32 and Boolean columns use equality only when the text parses as an
                        // integer. For example, "5" on an Int32 column gives an equality filter,
                        // while "5a" fails TryParse and falls to the Convert branch. Boolean
                        // columns with non-integer text fall there as well.
                        if ((columnType == typeof(Int32) || columnType == typeof(Boolean)) && Int32.TryParse(filter, out iFilter))
                        {
                            view.Filter = "[" + Utils.FormatStringSQL(header) + "] = " + Utils.FormatStringSQL(filter);
                        }
                        else if (columnType == typeof(String))
                        {
                            // A substring match on string columns. For example, typing "ab" keeps
                            // rows whose value contains "ab" anywhere.
                            view.Filter = "[" + Utils.FormatStringSQL(header) + "] LIKE '%" + Utils.FormatStringSQL(filter) + "%'";
                        }
                        else
                        {
                            // LIKE takes only text, so other types are compared as their text
                            view.Filter = "Convert([" + Utils.FormatStringSQL(header) + "], 'System.String') LIKE '%" + Utils.FormatStringSQL(filter) + "%'";
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Cursor = Cursors.Arrow;
                        Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                    }
                    finally
                    {
                        this.Cursor = Cursors.Arrow;
                    }
                }
            }
        }

        private void tlbBtnApplyFilterTable_Click(object sender, RoutedEventArgs e)
        {
            // The filter box can be typed in only while this toggle is checked.
            this.txtTableFilterColumn.IsEnabled = tlbBtnApplyFilterTable.IsChecked == true;
        }

        private void tlbBtnTableRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Reloads only the rows and replaces the grid's DataTable, so edits not yet applied
            // are no longer shown. The column list is kept.
            LoadTableContent(flvTables.SelectedItemText);
        }

        private void tlbBtnTableUndo_Click(object sender, RoutedEventArgs e)
        {
            // Discards unsaved edits in the grid's table without touching the database.
            UpdateTable(dgrSelectedTable.DataContext as DataTable, false, false);
        }

        private void tlbBtnTableAppy_Click(object sender, RoutedEventArgs e)
        {
            // Writes the grid's pending changes through DataBase.UpdateTable.
            UpdateTable(dgrSelectedTable.DataContext as DataTable, false, true);
        }

        private void mnuDeleteTrigger_Click(object sender, RoutedEventArgs e)
        {
            if (this.lvwTriggers.SelectedItem != null)
            {
                // The item and name are taken before the confirmation box, so the drop acts on the
                // selection as it was when the menu was used.
                object item = this.lvwTriggers.SelectedItem;
                string triggerName = (item as CustomListViewItem).Text;
                if (Messages.ShowConfirm(Properties.Resources.Message_ConfirmDelete, System.Windows.Window.GetWindow(this)) == MessageBoxResult.Yes)
                {
                    try
                    {
                        this.Cursor = Cursors.Wait;
                        m_database.DropTrigger(triggerName, pnlConnection.ConnectionData.Timeout);
                        this.lvwTriggers.Items.Remove(item);
                        this.Cursor = Cursors.Arrow;
                    }
                    catch (Exception ex)
                    {
                        this.Cursor = Cursors.Arrow;
                        Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                    }
                }
            }
        }

        private void mnuDeleteView_Click(object sender, RoutedEventArgs e)
        {
            if (this.lvwViews.SelectedItem != null)
            {
                object item = this.lvwViews.SelectedItem;
                string viewName = (item as CustomListViewItem).Text;
                if (Messages.ShowConfirm(Properties.Resources.Message_ConfirmDelete, System.Windows.Window.GetWindow(this)) == MessageBoxResult.Yes)
                {
                    try
                    {
                        this.Cursor = Cursors.Wait;
                        // The view is removed from the list only when DropView succeeds. The
                        // cursor is reset on both paths.
                        m_database.DropView(viewName, pnlConnection.ConnectionData.Timeout);
                        this.lvwViews.Items.Remove(item);
                        this.Cursor = Cursors.Arrow;
                    }
                    catch (Exception ex)
                    {
                        this.Cursor = Cursors.Arrow;
                        Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                    }
                }
            }
        }

        private void mnuRenameStoredProcedure_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to rename while no procedure is selected.
            if (this.lvwStoredProcedures.SelectedValue == null)
                return;
            string oldName = (this.lvwStoredProcedures.SelectedValue as CustomListViewItem).Text;
            // Interaction.InputBox returns an empty string when cancelled, so cancelling and
            // clearing the text both skip the rename.
            string newName = Microsoft.VisualBasic.Interaction.InputBox(
                Properties.Resources.MessageInsertNewName, Properties.Resources.TitleRenameStoredProcedure, oldName);

            if (!string.IsNullOrEmpty(newName))
            {
                try
                {
                    m_database.RenameStoredProcedure(oldName, newName, pnlConnection.ConnectionData.Timeout);
                }
                catch (Exception ex)
                {
                    Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                }
                // The list is reloaded even when the rename threw, so it shows the names currently
                // on the server.
                this.LoadStoredProcedures();
            }
        }

        private void mnuDeleteStoredProcedure_Click(object sender, RoutedEventArgs e)
        {
            if (this.lvwStoredProcedures.SelectedItem != null)
            {
                object item = this.lvwStoredProcedures.SelectedItem;
                string storeProcName = (item as CustomListViewItem).Text;
                if (Messages.ShowConfirm(Properties.Resources.Message_ConfirmDelete, System.Windows.Window.GetWindow(this)) == MessageBoxResult.Yes)
                {
                    try
                    {
                        this.Cursor = Cursors.Wait;
                        // Drops the procedure, then removes its list item. An exception leaves the
                        // item in place.
                        m_database.DropStoredProcedure(storeProcName, pnlConnection.ConnectionData.Timeout);
                        this.lvwStoredProcedures.Items.Remove(item);
                        this.Cursor = Cursors.Arrow;
                    }
                    catch (Exception ex)
                    {
                        this.Cursor = Cursors.Arrow;
                        Messages.ShowError(ex.Message, System.Windows.Window.GetWindow(this));
                    }
                }
            }
        }

        private void mnuRunView_Click(object sender, RoutedEventArgs e)
        {
            string viewSql = this.edtView.Text;
            // With no view shown, or no SELECT in its text, there is nothing to run.
            int selectIndex = viewSql.IndexOf("SELECT", StringComparison.CurrentCultureIgnoreCase);
            if (selectIndex < 0)
                return;
            // Keeps the text from the first SELECT onwards. For example, "CREATE VIEW v AS SELECT
            // a FROM t" becomes "SELECT a FROM t", which is placed in the query editor without
            // being run.
            viewSql = viewSql.Substring(selectIndex);
            edtSQLQuery.Text = viewSql;
            tabSQLQuery.IsSelected = true;
        }

        private void edtView_ExecuteSQL(object sender, RoutedEventArgs e)
        {
            // Statements from the view editor run as non-queries, and their row counts appear in
            // the execute tab's output box.
            ExecuteSQL(
                ref edtView,
                (e as Model.CL.ExecuteSQLEventArgs).SQL);
        }

        private void edtStoredProcedure_ExecuteSQL(object sender, RoutedEventArgs e)
        {
            // Procedure text runs as non-queries, so the procedure's create or alter script is
            // sent as is.
            this.ExecuteSQL(
                ref edtStoredProcedure,
                (e as Model.CL.ExecuteSQLEventArgs).SQL);
        }

        private void edtTrigger_ExecuteSQL(object sender, RoutedEventArgs e)
        {
            // Trigger text runs the same way, with its output going to the execute tab's output
            // box.
            this.ExecuteSQL(
                ref edtTrigger,
                (e as Model.CL.ExecuteSQLEventArgs).SQL);
        }

        private void pnlConnection_LoadDatabase(object sender, RoutedEventArgs e)
        {
            // A full disconnect followed by a connect, so the panel's newly chosen database is
            // used. ConnectionStateChanged is raised once for each step.
            ManageConnection(false);
            ManageConnection(true);
        }

        private void lvwStoredProcedures_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged fires on both showing and hiding, and e.NewValue is not checked, so
            // the list reloads on either change with a single progress step.
            this.ResetLoadingStatus(1);
            this.RefreshLoadingStatus(Properties.Resources.Message_LoadStoredProceduresProgress, true);
            this.LoadStoredProcedures();
            this.RefreshLoadingStatus(string.Empty, false);
        }

        private void lvwViews_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reloads views, with a single progress step, each time the list is shown or hidden.
            this.ResetLoadingStatus(1);
            this.RefreshLoadingStatus(Properties.Resources.Message_LoadViewsProgress, true);
            this.LoadViews();
            this.RefreshLoadingStatus(string.Empty, false);
        }

        private void lvwTriggers_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reloads triggers the same way, with a single progress step.
            this.ResetLoadingStatus(1);
            this.RefreshLoadingStatus(Properties.Resources.Message_LoadTriggersProgress, true);
            this.LoadTriggers();
            this.RefreshLoadingStatus(string.Empty, false);
        }

        private void dgrSelectedTable_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+0, from either the main row or the numeric keypad, clears the text of the cell
            // editor being typed in. Only the left Ctrl key is checked.
            if (e.Key == Key.NumPad0 || e.Key == Key.D0)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    DependencyObject obj = (DependencyObject)e.OriginalSource;
                    // An exact type check, so only a plain TextBox editor is cleared and controls
                    // derived from TextBox are not.
                    if (obj.GetType() == typeof(TextBox))
                    {
                        (obj as TextBox).Text = null;
                    }
                }
            }
        }

        /// <summary>
        /// While a cell is being edited, the grid's tooltip shows the Ctrl+0 shortcut, which the
        /// cell edit ending handler removes again.
        /// </summary>
        private void dgrSelectedTable_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            (sender as DataGrid).ToolTip = Properties.Resources.TooltipShortcutNULL;
        }

        private void dgrSelectedTable_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            (sender as DataGrid).ToolTip = null;
        }

        /// <summary>
        /// Clears the elapsed time and rebinds the row count label for the tab now selected.
        /// SelectionChanged bubbles from selectors inside the tabs, so this also runs when such a
        /// list changes selection, and it then reapplies the current tab's binding.
        /// </summary>
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            lblTimeElapsed.Content = "";

            if (tabControl.SelectedItem != null)
            {
                string key = (tabControl.SelectedItem as System.Windows.Controls.TabItem).Name;
                Binding binding;
                switch (key)
                {
                    case TAB_TABLES:
                        binding = new Binding();
                        DataTable dtContent = dgrSelectedTable.DataContext as DataTable;
                        if (dtContent != null)
                        {
                            // DataView.Count counts only the rows passing the current filter, so
                            // the label follows the column filter.
                            IBindingListView view = dtContent.DefaultView;
                            binding.Source = view;
                            binding.Path = new PropertyPath("Count");
                            binding.Mode = BindingMode.OneWay;
                            lblRowsCount.SetBinding(ContentProperty, binding);
                        }
                        else
                            BindingOperations.ClearBinding(lblRowsCount, ContentProperty);
                        break;
                    case TAB_SQLQUERY:
                        binding = new Binding();
                        // Counts the items shown in the query grid, which follows each new result
                        // set since the binding watches Items.Count.
                        binding.Source = dgrSqlQuery;
                        binding.Path = new PropertyPath("Items.Count");
                        binding.Mode = BindingMode.OneWay;
                        lblRowsCount.SetBinding(ContentProperty, binding);
                        break;
                    default:
                        BindingOperations.ClearBinding(lblRowsCount, ContentProperty);
                        break;
                }
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Closes and then disposes the database. The field is not cleared, so a second call
        /// repeats both calls on the same instance.
        /// </summary>
        public void Dispose()
        {
            if (m_database != null)
            {
                m_database.CloseConnection();
                m_database.Dispose();
            }
        }

        /// <summary>
        /// Pushes a nested dispatcher frame and queues ExitFrame at Background priority. The frame
        /// ends only after work queued at higher priority has run, which lets pending input and
        /// rendering be processed during long synchronous work. Dispatcher.CurrentDispatcher makes
        /// this act on the calling thread's dispatcher.
        /// </summary>
        public void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            // DispatcherOperationCallback must return an object. Setting Continue to false is what
            // makes PushFrame return.
            return null;
        }

        #endregion
    }
}
