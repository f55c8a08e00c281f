/*
 * A connection-settings panel that switches between SQL Server and Access modes and keeps one
 * ConnectionData object in step with its controls. Reading the ConnectionData property copies the
 * current control values into that held object, and assigning it pushes the object's values back
 * into the controls. The host fills the database list with SetDatabasesList, calls
 * ValidateConnectionFields before it connects, and calls SetConnectionState afterwards. Opening
 * the database dropdown raises LoadDatabases, and picking a database raises LoadDatabase with the
 * current settings, both bubbling up to the host.
 */
using Microsoft.Win32;
using SqlExecNet.Model.CL;
using SqlExecNet.Model.DL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SqlExecNet.Properties;

namespace SqlExecNet
{
    /// <summary>
    /// Interaction logic for CtrlConnectionPanel.xaml
    /// </summary>
    public partial class CtrlConnectionPanel : UserControl
    {
        #region Public events

        /// <summary>
        /// Bubbles up when a database is picked in the combo. It carries a LoadDatabaseEventArgs
        /// built from the ConnectionData getter.
        /// </summary>
        public static readonly RoutedEvent LoadDatabaseEvent = EventManager.RegisterRoutedEvent(
            "LoadDatabase", RoutingStrategy.Bubble, typeof (RoutedEventHandler), typeof (CtrlConnectionPanel));

        public event RoutedEventHandler LoadDatabase
        {
            add { AddHandler(LoadDatabaseEvent, value); }
            remove { RemoveHandler(LoadDatabaseEvent, value); }
        }

        /// <summary>
        /// Raised with plain RoutedEventArgs when the database dropdown opens, so that the host can
        /// refill the list through SetDatabasesList.
        /// </summary>
        public static readonly RoutedEvent LoadDatabasesEvent = EventManager.RegisterRoutedEvent(
            "LoadDatabases", RoutingStrategy.Bubble, typeof (RoutedEventHandler), typeof (CtrlConnectionPanel));

        public event RoutedEventHandler LoadDatabases
        {
            add { AddHandler(LoadDatabasesEvent, value); }
            remove { RemoveHandler(LoadDatabasesEvent, value); }
        }

        #endregion

        #region Public properties

        public ConnectionData ConnectionData
        {
            // Each read writes into and returns the same held instance rather than a new one, so
            // any reference taken earlier also sees the latest control values. In Access mode the
            // database, username, password and integrated-security values are cleared.
            get
            {
                m_connectionData.DBMS = (optDBMSAccess.IsChecked == true)
                    ? DBMS.MSAccess
                    : DBMS.MSSQLServer;
                m_connectionData.Server = txtServer.Text;
                m_connectionData.Database = (m_connectionData.DBMS != DBMS.MSAccess)
                    ? cboDatabase.Text
                    : string.Empty;
                // An empty box, or pasted text that is not a number for an int (the preview
                // handler blocks non-digits only when typing), keeps the timeout already held.
                int timeout;
                if (Int32.TryParse(numTimeout.Text, out timeout)) m_connectionData.Timeout = timeout;
                m_connectionData.Username = (m_connectionData.DBMS != DBMS.MSAccess)
                    ? txtUsername.Text
                    : string.Empty;
                m_connectionData.Password = (m_connectionData.DBMS != DBMS.MSAccess)
                    ? txtPassword.Password
                    : string.Empty;
                m_connectionData.IntegratedSecurity =
                    (m_connectionData.DBMS != DBMS.MSAccess) &&
                    (chkIntegratedSecurity.IsChecked == true);
                return m_connectionData;
            }
            set
            {
                // Keeps the caller's instance itself, so later reads of the getter overwrite that
                // object's fields. A DBMS value matching neither case leaves the radio buttons
                // unchanged.
                m_connectionData = value;

                switch (value.DBMS)
                {
                    case DBMS.MSSQLServer:
                        optDBMSSqlServer.IsChecked = true;
                        break;
                    case DBMS.MSAccess:
                        optDBMSAccess.IsChecked = true;
                        break;
                }

                txtServer.Text = m_connectionData.Server;
                cboDatabase.Text = m_connectionData.Database;
                numTimeout.Text = m_connectionData.Timeout.ToString();
                txtUsername.Text = m_connectionData.Username;
                txtPassword.Password = m_connectionData.Password;
                chkIntegratedSecurity.IsChecked = m_connectionData.IntegratedSecurity;
            }
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Set in the constructor through the property setter, so SetConnectionState and the getter
        /// find an object here.
        /// </summary>
        private ConnectionData m_connectionData;

        #endregion

        #region Initialization

        public CtrlConnectionPanel()
        {
            InitializeComponent();

            // Going through the setter both creates the backing object and loads its default
            // values into the controls.
            ConnectionData = new ConnectionData();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Binds the given list directly as the combo's items. A later call with a different list
        /// replaces the items shown.
        /// </summary>
        public void SetDatabasesList(List<string> databases)
        {
            cboDatabase.ItemsSource = databases;
        }

        /// <summary>
        /// Checks stop at the first failure: the offending control gets focus, an error is shown
        /// over the main window, and the method returns false. SQL Server needs a non-blank server
        /// and database. Access needs an existing file at the path in the server box. If neither
        /// radio button is checked, the result is true.
        /// </summary>
        public bool ValidateConnectionFields()
        {
            if (optDBMSSqlServer.IsChecked == true)
            {
                if (txtServer.Text.Trim() == string.Empty)
                {
                    txtServer.Focus();
                    Messages.ShowError(Properties.Resources.Error_MissingServer, Application.Current.MainWindow);
                    return false;
                }

                if (cboDatabase.Text.Trim() == string.Empty)
                {
                    cboDatabase.Focus();
                    Messages.ShowError(Properties.Resources.Error_MissingDatabase, Application.Current.MainWindow);
                    return false;
                }
            }
            else if (optDBMSAccess.IsChecked == true)
            {
                if (!File.Exists(txtServer.Text))
                {
                    txtServer.Focus();
                    Messages.ShowError(Properties.Resources.Error_InvalidMdbPath, Application.Current.MainWindow);
                    return false;
                }
            }

            return true;
        }

        public void SetConnectionState(bool isOpen, string connectionInfo)
        {
            lblConnectionInfo.Content = connectionInfo;

            txtServer.IsEnabled = !isOpen;
            // Uses the DBMS stored in the field by the last setter call or getter read, not the
            // radio buttons' current state.
            grpAuthentication.IsEnabled = !isOpen && m_connectionData.DBMS != DBMS.MSAccess;
        }

        #endregion

        #region Private methods

        private void optDBMSSqlServer_Checked(object sender, RoutedEventArgs e)
        {
            // The browse button is only for picking an Access file. Here the server box holds a
            // server name instead.
            btnOpenDB.IsEnabled = false;
            cboDatabase.IsEnabled = true;
            numTimeout.IsEnabled = true;
            // Enables authentication whatever the integrated-security box says. Only
            // grpAuthentication is null-checked before use.
            if (grpAuthentication != null) grpAuthentication.IsEnabled = true;
        }

        private void optDBMSAccess_Checked(object sender, RoutedEventArgs e)
        {
            btnOpenDB.IsEnabled = true;
            cboDatabase.IsEnabled = false;
            numTimeout.IsEnabled = false;
            grpAuthentication.IsEnabled = false;
        }

        /// <summary>
        /// Allows to enter only numbers in textbox, e.g. for timeout textbox
        /// </summary>
        private void numTimeout_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Tests only the last character of the typed text: "7" gets through, while "x" is
            // swallowed.
            if (!Char.IsDigit(e.Text, e.Text.Length - 1)) e.Handled = true;
        }

        private void btnOpenDB_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "MSAccess database (*.mdb)|*.mdb|All files (*.*)|*.*";
            // On cancel the server box keeps its old text.
            if (openFileDialog.ShowDialog() == true)
            {
                // In Access mode the server box holds the file path, which
                // ValidateConnectionFields checks with File.Exists.
                txtServer.Text = openFileDialog.FileName;
            }
        }

        private void chkIntegratedSecurity_Checked(object sender, RoutedEventArgs e)
        {
            // With integrated security on, the credential boxes are disabled, and the Unchecked
            // handler below enables them again. Their contents stay in place.
            txtUsername.IsEnabled = false;
            txtPassword.IsEnabled = false;
        }

        private void chkIntegratedSecurity_Unchecked(object sender, RoutedEventArgs e)
        {
            txtUsername.IsEnabled = true;
            txtPassword.IsEnabled = true;
        }

        #endregion

        #region Event handlers

        private void cboDatabase_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // raise event for loading tables of currently selected database; the editable combo copies
            // the chosen item into Text only after this event, so it is copied here first
            if (cboDatabase.SelectedItem != null) cboDatabase.Text = cboDatabase.SelectedItem.ToString();
            RaiseEvent(new LoadDatabaseEventArgs(LoadDatabaseEvent, ConnectionData));
        }

        private void cboDatabase_DropDownOpened(object sender, EventArgs e)
        {
            // raise event for refilling the list of databases from the open connection
            RaiseEvent(new RoutedEventArgs(LoadDatabasesEvent));
        }

        #endregion
    }
}
