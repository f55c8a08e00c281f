/*
 * Base for the DBMS-specific providers: it holds the connection and connection string that every
 * subclass operation runs against. It declares the command, adapter, schema and DDL operations
 * each DBMS implements, and supplies a shared adapter fill plus static helpers. The helpers test
 * results for rows and escape text for bracket-quoted SQL identifiers and single-quoted DataView
 * filters.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SqlExecNet.Model.DL
{
    abstract class DataProvider
    {
        /// <summary>
        /// Shared by every command a subclass creates; subclasses cast it to their concrete
        /// connection type.
        /// </summary>
        protected IDbConnection m_connection;
        protected ConnectionString m_connectionString;

        internal DataProvider(IDbConnection connection, ConnectionString connectionString)
        {
            m_connection = connection;
            m_connectionString = connectionString;
        }

        internal abstract IDataAdapter CreateDataAdapter();

        internal abstract IDbCommand CreateDbCommand(string text, int timeout);

        internal abstract IDbCommand CreateDbCommand(string text, IDbConnection connection, int timeout);

        internal abstract void SetSelectCommandToAdapter(IDbCommand cmd, IDataAdapter adapter);

        internal abstract void SetUpdateCommandToAdapter(IDbCommand cmd, IDataAdapter adapter);

        internal abstract void UpdateTable(IDataAdapter adapter, DataTable table);

        /// <summary>
        /// Returns the first table Fill produced even when it is empty, and null only when no table
        /// came back; HasRows, by contrast, also requires a row.
        /// </summary>
        internal DataTable ExecuteQueryAdapter(IDataAdapter adapter)
        {
            DataSet ds = new DataSet();
            DataTable result = null;

            adapter.Fill(ds);

            if ((ds != null) && (ds.Tables.Count > 0))
            {
                result = ds.Tables[0];
            }

            return result;
        }

        internal abstract List<string> GetTables();

        internal abstract void DropTrigger(string trigger, int timeout);

        internal abstract void DropStoredProcedure(string storedProcedure, int timeout);

        internal abstract void RenameStoredProcedure(string oldName, string newName, int timeout);

        internal abstract void DropColumn(string field, string table, int timeout);

        internal abstract void DropView(string view, int timeout);

        internal abstract string[] GetColumnValues(string table, string column, int timeout);

        internal abstract void DropTable(string table, int timeout);

        internal abstract string GetConnectionInfo();

        internal abstract List<string> GetViews();

        internal abstract List<string> GetStoredProcedures();

        internal abstract List<DataColumnInfo> GetColumns(string table);

        internal abstract DataTable GetTriggers(int timeout);

        internal abstract string GetDDL(string objectName, DDLObjectTypes objectType);

        protected abstract DataSet GetSysObjectsNames(string type);

        internal abstract IDbCommand GetUpdateCommandFromBuilder(IDataAdapter adapter);

        /// <summary>
        /// True only when a first table exists and has at least one row; tables after the first are
        /// ignored.
        /// </summary>
        internal static bool HasRows(DataSet ds)
        {
            return ((ds != null) && (ds.Tables.Count > 0)) && (ds.Tables[0].Rows.Count > 0);
        }

        internal static bool HasRows(DataTable table)
        {
            return (table != null) && (table.Rows.Count > 0);
        }

        /// <summary>
        /// Doubles each closing bracket so the name stays one identifier inside [ ]: a]b becomes
        /// a]]b, giving [a]]b]. Null passes through.
        /// </summary>
        internal static string EscapeIdentifier(string name)
        {
            return (name == null) ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted DataView RowFilter value: O'Brien becomes
        /// O''Brien. Null passes through.
        /// </summary>
        internal static string EscapeFilterValue(string value)
        {
            return (value == null) ? null : value.Replace("'", "''");
        }

        internal abstract DataTable GetDatabases();

        internal abstract void BackupDatabase(string destinationPath, int timeout);

        internal abstract void RestoreDatabase(string sourcePath, int timeout);
    }
}
