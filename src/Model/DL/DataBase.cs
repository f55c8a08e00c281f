/*
 * Wraps one database session for the rest of the model: OpenConnection picks the SqlClient or
 * OleDb connection and adapter classes for the chosen DBMS, opens the connection and creates the
 * matching DataProvider, to which almost every other method delegates. OpenConnection must
 * therefore run before any other call. Two adapters are kept apart: m_queryAdapter serves ad hoc
 * queries and m_tableViewAdapter serves whole-table browsing. Each keeps the SELECT it last ran,
 * so changes to its table can later be written back. CloseConnection closes the connection and
 * forgets everything; Dispose releases whatever is still held.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace SqlExecNet.Model.DL
{
    /// <summary>
    /// A RAIIDataAccess class to manipulate operations on a SQL database.
    /// </summary>
    class DataBase: IDisposable
    {
        private DbConnection m_connection = null;
        private ConnectionString m_connectionString = null;
        /// <summary>
        /// Holds the SelectCommand of the latest ExecuteSqlQuery; UpdateTableFromQuery builds its
        /// update from it.
        /// </summary>
        private DataAdapter m_queryAdapter = null;
        /// <summary>
        /// Holds the SelectCommand of the latest GetTableContent; UpdateTable builds its update
        /// from it.
        /// </summary>
        private DataAdapter m_tableViewAdapter = null;
        private DataProvider m_dataProvider = null;


        public DataBase()
        {
        }

        public void Dispose()
        {
            // Each member is checked for null because OpenConnection may never have run, or
            // CloseConnection may already have cleared it.
            if (m_connection != null)
            {
                m_connection.Dispose();
            }

            if (m_queryAdapter != null)
            {
                m_queryAdapter.Dispose();
            }

            if (m_tableViewAdapter != null)
            {
                m_tableViewAdapter.Dispose();
            }
        }

        public bool OpenConnection(ConnectionData connectionData, out string connectionInfo)
        {
            // The ConnectionString is kept for the provider, which reads parts of it later; the
            // Access provider, for example, copies the file named by its Server value for backup
            // and restore.
            m_connectionString = new ConnectionString(
                connectionData.DBMS,
                connectionData.Server,
                connectionData.Database,
                connectionData.Username,
                connectionData.Password,
                connectionData.IntegratedSecurity,
                connectionData.Timeout);

            switch (connectionData.DBMS)
            {
                case DBMS.MSSQLServer:
                    m_connection = new SqlConnection(m_connectionString.FullConnectionString);
                    m_queryAdapter = new SqlDataAdapter();
                    m_tableViewAdapter = new SqlDataAdapter();
                    m_dataProvider = new MSSQLServerDataProvider(m_connection, m_connectionString);
                    break;

                case DBMS.MSAccess:
                    m_connection = new OleDbConnection(m_connectionString.FullConnectionString);
                    m_queryAdapter = new OleDbDataAdapter();
                    m_tableViewAdapter = new OleDbDataAdapter();
                    m_dataProvider = new MSAccessDataProvider(m_connection, m_connectionString);
                    break;
            }
            
            // Open reports errors by throwing, so this method signals failure through the
            // exception rather than by returning false.
            m_connection.Open();

            connectionInfo = m_dataProvider.GetConnectionInfo();

            return true;
        }

        public void CloseConnection()
        {
            // Closing only an open connection lets this be called repeatedly, or before
            // OpenConnection, without error.
            if ((m_connection != null) && (m_connection.State == ConnectionState.Open))
            {
                m_connection.Close();
            }
            
            m_connection = null;
            m_connectionString = null;
            m_dataProvider = null;

            m_queryAdapter = null;
            m_tableViewAdapter = null;
        }

        public void BackupDatabase(string destinationPath, int timeout)
        {
            m_dataProvider.BackupDatabase(destinationPath, timeout);
        }

        public void RestoreDatabase(string sourcePath, int timeout)
        {
            m_dataProvider.RestoreDatabase(sourcePath, timeout);
        }

        public int ExecuteSqlNoQuery(string sql, int timeout)
        {
            IDbCommand cmd = m_dataProvider.CreateDbCommand(sql, timeout);

            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns only the first result table, and null when that table has no rows. For example,
        /// a SELECT matching nothing yields null here, whereas GetTableContent on an empty table
        /// yields an empty DataTable. Later result sets from a multi-statement batch are dropped.
        /// </summary>
        public DataTable ExecuteSqlQuery(string sql, int timeout)
        {
            DataTable queryResult = null;
            DataSet ds = new DataSet();
            IDbCommand cmd = m_dataProvider.CreateDbCommand(sql, timeout);

            // Setting the select on m_queryAdapter replaces the previous one, so
            // UpdateTableFromQuery always refers to the most recent query.
            m_dataProvider.SetSelectCommandToAdapter(cmd, m_queryAdapter);

            m_queryAdapter.Fill(ds);

            if (DataProvider.HasRows(ds))
            {
                queryResult = ds.Tables[0];
            }

            return queryResult;
        }

        public List<string> GetTables()
        {
            return m_dataProvider.GetTables();
        }

        public DataTable GetDatabases()
        {
            return m_dataProvider.GetDatabases();
        }

        public List<string> GetViews()
        {
            return m_dataProvider.GetViews();
        }

        public List<string> GetStoredProcedures()
        {
            return m_dataProvider.GetStoredProcedures();
        }

        public DataTable GetTriggers(int timeout)
        {
            return m_dataProvider.GetTriggers(timeout);
        }

        public List<DataColumnInfo> GetColumns(string table)
        {
            return m_dataProvider.GetColumns(table);
        }

        public DataTable GetTableContent(string table, int timeout)
        {
            // The name is bracket-quoted after doubling any ']', so a table named a]b is read as
            // SELECT * FROM [a]]b].
            IDbCommand cmd = m_dataProvider.CreateDbCommand(string.Format("SELECT * FROM [{0}]", DataProvider.EscapeIdentifier(table)), timeout);

            m_dataProvider.SetSelectCommandToAdapter(cmd, m_tableViewAdapter);

            return m_dataProvider.ExecuteQueryAdapter(m_tableViewAdapter);
        }

        public void UpdateTable(DataTable table)
        {
            // The table should come from the latest GetTableContent, since the update command is
            // derived from m_tableViewAdapter's current SELECT.
            m_dataProvider.UpdateTable(m_tableViewAdapter, table);
        }

        public void UpdateTableFromQuery(DataTable table)
        {
            // Works like UpdateTable, but for a result of the latest ExecuteSqlQuery.
            m_dataProvider.UpdateTable(m_queryAdapter, table);
        }

        public string GetDDL(string objectName, DDLObjectTypes objectType)
        {
            return m_dataProvider.GetDDL(objectName, objectType);
        }

        public void DropTable(string table, int timeout)
        {
            m_dataProvider.DropTable(table, timeout);
        }

        public void DropColumn(string column, string table, int timeout)
        {
            m_dataProvider.DropColumn(column, table, timeout);
        }

        public void DropView(string view, int timeout)
        {
            m_dataProvider.DropView(view, timeout);
        }

        public void DropStoredProcedure(string storedProcedure, int timeout)
        {
            m_dataProvider.DropStoredProcedure(storedProcedure, timeout);
        }
        public void RenameStoredProcedure(string oldName, string newName, int timeout)
        {
            m_dataProvider.RenameStoredProcedure(oldName, newName, timeout);
        }
        public void DropTrigger(string trigger, int timeout)
        {
            m_dataProvider.DropTrigger(trigger, timeout);
        }

        public bool IsConnectionOpen
        {
            get
            {
                // False both before OpenConnection and after CloseConnection, which nulls the
                // connection.
                if ((m_connection != null) && (m_connection.State == ConnectionState.Open))
                {
                    return true;
                }

                return false;
            }
        }
    }
}
