/*
 * Implements the DataProvider operations for Access databases over an OleDb connection, reading
 * catalog data through GetOleDbSchemaTable rather than system tables. Backup and restore are plain
 * file copies of the database file whose path the connection string holds in Server. Commands are
 * built on the provider's own connection. Updates are written back with an OleDbCommandBuilder
 * derived from the adapter's current SELECT. Some operations are not offered for this DBMS: some
 * throw NotSupportedException and others return null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using SqlExecNet.Properties;

namespace SqlExecNet.Model.DL
{
    class MSAccessDataProvider : DataProvider
    {
        /// <summary>
        /// Compared with each Procedures schema row's PROCEDURE_TYPE in GetStoredProcedures.
        /// </summary>
        private const int PROCEDURE_TYPE_VIEWS = 3;

        internal MSAccessDataProvider(IDbConnection connection, ConnectionString connectionString): base(connection, connectionString)
        {
        }

        /// <summary>
        /// Always throws; this provider queries catalog data through OleDb schema tables instead.
        /// </summary>
        protected override DataSet GetSysObjectsNames(string type)
        {
            throw new NotSupportedException(Resources.Message_FeatureNotSupported);
        }

        /// <summary>
        /// File.Copy without overwrite throws if destinationPath already exists; for an Access
        /// connection the Server value is the database file path.
        /// </summary>
        internal override void BackupDatabase(string destinationPath, int timeout)
        {
            File.Copy(m_connectionString.Server, destinationPath); // copy the mdb
        }

        internal override void RestoreDatabase(string sourcePath, int timeout)
        {
            // Overwrites the database file, the connection string's Server value; the copy fails if
            // that file is still locked by an open connection.
            File.Copy(sourcePath, m_connectionString.Server, true);
        }

        /// <summary>
        /// Used by GetColumnValues to get a separate adapter.
        /// </summary>
        internal override IDataAdapter CreateDataAdapter()
        {
            return new OleDbDataAdapter();
        }

        internal override IDbCommand CreateDbCommand(string text, int timeout)
        {
            return CreateDbCommand(text, m_connection, timeout);
        }

        /// <summary>
        /// The command is bound to m_connection cast to OleDbConnection, and its CommandTimeout is
        /// in seconds.
        /// </summary>
        internal override IDbCommand CreateDbCommand(string text, IDbConnection connection, int timeout)
        {
            IDbCommand cmd = new OleDbCommand(text, m_connection as OleDbConnection);
            cmd.CommandTimeout = timeout;

            return cmd;
        }

        /// <summary>
        /// The adapter must be an OleDbDataAdapter; with any other type the cast yields null and
        /// the assignment throws.
        /// </summary>
        internal override void SetSelectCommandToAdapter(IDbCommand cmd, IDataAdapter adapter)
        {
            (adapter as OleDbDataAdapter).SelectCommand = cmd as OleDbCommand;
        }

        internal override void SetUpdateCommandToAdapter(IDbCommand cmd, IDataAdapter adapter)
        {
            (adapter as OleDbDataAdapter).UpdateCommand = cmd as OleDbCommand;
        }

        /// <summary>
        /// The update command comes from the builder, which reads the adapter's SelectCommand, so
        /// the adapter must already have been given a SELECT by SetSelectCommandToAdapter. Update
        /// then writes the table's pending row changes back through it.
        /// </summary>
        internal override void UpdateTable(IDataAdapter adapter, DataTable table)
        {
            SetUpdateCommandToAdapter(GetUpdateCommandFromBuilder(adapter), adapter);

            (adapter as OleDbDataAdapter).Update(table);
        }

        internal override List<string> GetTables()
        {
            OleDbConnection cnn = m_connection as OleDbConnection;
            DataSet tablesInfo = new DataSet();
            List<string> tables = new List<string>();

            // The fourth OLE DB Tables restriction is the table type, so only user tables are
            // listed, not views or system tables.
            tablesInfo.Tables.Add(cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }));

            if (HasRows(tablesInfo))
            {
                foreach (DataRow row in tablesInfo.Tables[0].Rows)
                {
                    tables.Add(row["TABLE_NAME"].ToString());
                }
            }

            return tables;
        }

        /// <summary>
        /// Views and stored procedures share one lookup: the view definition is tried first, and
        /// the procedure definition only when that gave an empty string. An object found in neither
        /// yields an empty string, and any other object type throws NotSupportedException.
        /// </summary>
        internal override string GetDDL(string objectName, DDLObjectTypes objectType)
        {
            string result = string.Empty;
            DataSet procedureinfo = new DataSet();
            OleDbConnection cnn = m_connection as OleDbConnection;

            switch (objectType)
            {
                case DDLObjectTypes.View:
                case DDLObjectTypes.StoredProcedure:
                    // Try viewing the VIEW_DEFINITION
                    procedureinfo.Tables.Add(cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Views, null));

                    if (HasRows(procedureinfo))
                    {
                        DataView dv = procedureinfo.Tables[0].DefaultView;

                        if (dv.Count > 0)
                        {
                            // The filter keeps the rows with a matching name, and the definition
                            // of the first match is taken.
                            dv.RowFilter = "TABLE_NAME='" + EscapeFilterValue(objectName) + "'";

                            if (dv.Count > 0)
                            {
                                result = dv[0]["VIEW_DEFINITION"].ToString();
                            }
                        }
                    }

                    // An empty result, whether from no matching view or from an empty
                    // VIEW_DEFINITION, falls through to the procedures schema.
                    if (result == string.Empty)
                    {
                        procedureinfo = new DataSet();
                        procedureinfo.Tables.Add(cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Procedures, null));

                        if (HasRows(procedureinfo))
                        {
                            DataView dv = procedureinfo.Tables[0].DefaultView;

                            if (dv.Count > 0)
                            {
                                dv.RowFilter = "PROCEDURE_NAME='" + EscapeFilterValue(objectName) + "'";
                                if (dv.Count > 0)
                                {
                                    result = dv[0]["PROCEDURE_DEFINITION"].ToString();
                                }
                            }
                        }
                    }
                    break;
                default:
                    throw new NotSupportedException(Resources.Message_FeatureNotSupported);
            }
            return result;
        }

        internal override void DropTrigger(string trigger, int timeout)
        {
            
        }

        internal override void DropStoredProcedure(string storedProcedure, int timeout)
        {
            
        }

        internal override void RenameStoredProcedure(string oldName, string newName, int timeout)
        {
            
        }

        /// <summary>
        /// Both names are bracket-quoted with escaping, so column x in table t runs ALTER TABLE [t]
        /// DROP COLUMN [x].
        /// </summary>
        internal override void DropColumn(string field, string table, int timeout)
        {
            IDbCommand cmd = CreateDbCommand(
                string.Format("ALTER TABLE [{0}] DROP COLUMN [{1}]", EscapeIdentifier(table), EscapeIdentifier(field)), timeout);

            cmd.ExecuteNonQuery();
        }

        internal override void DropView(string view, int timeout)
        {
            IDbCommand cmd = CreateDbCommand(
                string.Format("DROP VIEW [{0}]", EscapeIdentifier(view)), timeout);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns each distinct value of the column as text, or null when the column has no rows.
        /// A NULL value becomes an empty string, so the values a, b and NULL give "a", "b" and "".
        /// </summary>
        internal override string[] GetColumnValues(string table, string column, int timeout)
        {
            DataSet columnValues = new DataSet();
            // A separate adapter leaves the SelectCommand of the adapters DataBase keeps, and so
            // their later updates, untouched.
            OleDbDataAdapter adap = CreateDataAdapter() as OleDbDataAdapter;

            SetSelectCommandToAdapter(
                CreateDbCommand(string.Format("SELECT DISTINCT [{0}] FROM [{1}]", EscapeIdentifier(column), EscapeIdentifier(table)), timeout), adap);

            adap.Fill(columnValues); // Get the DISTINCT values from the column

            if (HasRows(columnValues))
            {
                DataTable column_table = columnValues.Tables[0];
                string[] contents = new string[column_table.Rows.Count];

                long i = 0;

                foreach(DataRow row in column_table.Rows)
                {
                    contents[i] = row[0].ToString();
                    ++i;
                }

                return contents;
            }

            return null; // No data available
        }

        internal override void DropTable(string table, int timeout)
        {
            IDbCommand cmd = CreateDbCommand(
                string.Format("DROP TABLE [{0}]", EscapeIdentifier(table)), timeout);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Produces two lines: the fixed label, then the OleDb provider name of the connection.
        /// </summary>
        internal override string GetConnectionInfo()
        {
            OleDbConnection cnn = m_connection as OleDbConnection;

            return string.Format("MS Access{0}{1}", Environment.NewLine, cnn.Provider);
        }

        internal override DataTable GetTriggers(int timeout)
        {
            return null; // not supported in MSAccess
        }

        /// <summary>
        /// Every row of the Views schema is listed by its TABLE_NAME; an empty schema gives an
        /// empty list.
        /// </summary>
        internal override List<string> GetViews()
        {
            OleDbConnection cnn = m_connection as OleDbConnection;
            DataSet viewsInfo = new DataSet();
            List<string> views = new List<string>();

            viewsInfo.Tables.Add(cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Views, null));

            if (HasRows(viewsInfo))
            {
                foreach (DataRow row in viewsInfo.Tables[0].Rows)
                {
                    views.Add(row["TABLE_NAME"].ToString());
                }
            }

            return views;
        }

        /// <summary>
        /// Returns an empty list when no procedures exist.
        /// </summary>
        internal override List<string> GetStoredProcedures()
        {
            OleDbConnection cnn = m_connection as OleDbConnection;
            DataSet procedureInfo = new DataSet();
            List<string> storedProcedures = new List<string>();

            procedureInfo.Tables.Add(cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Procedures, null));

            if (HasRows(procedureInfo))
            {
                foreach (DataRow row in procedureInfo.Tables[0].Rows)
                {
                    // MSAccess returns views too in the list of procedures, so filter it
                    if (Convert.ToInt32(row["PROCEDURE_TYPE"]) != PROCEDURE_TYPE_VIEWS)
                    {
                        storedProcedures.Add(row["PROCEDURE_NAME"].ToString());
                    }
                }
            }

            return storedProcedures;
        }

        /// <summary>
        /// Returns an empty list when the table has no column metadata. Primary-key columns are
        /// listed first, then the rest, each group in schema order.
        /// </summary>
        internal override List<DataColumnInfo> GetColumns(string table)
        {
            List<DataColumnInfo> columns = new List<DataColumnInfo>();
            OleDbConnection cnn = m_connection as OleDbConnection;

            // Indexes is restricted by table name, its fifth restriction, and Columns by table
            // name, its third. Provider_Types is read whole so each column's DATA_TYPE can be
            // mapped to a type name.
            DataTable keyColumnUsageTable = cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, new object[] { null, null, null, null, table });
            DataTable columnsTable = cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, table });
            DataTable dataTypeTable = cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Provider_Types, null);

            if (HasRows(columnsTable))
            {
                List<DataColumnInfo> tmpPrimColumns = new List<DataColumnInfo>();
                List<DataColumnInfo> tmpNoPrimColumns = new List<DataColumnInfo>();

                foreach (DataRow row in columnsTable.Rows)
                {
                    DataView dv = null;
                    bool isPrimaryKey = false;
                    string typeName = string.Empty;
                    string columnName = row["COLUMN_NAME"].ToString();

                    // PRIMARY KEY
                    if (HasRows(keyColumnUsageTable))
                    {
                        dv = keyColumnUsageTable.DefaultView;
                        // Quotes in the column name are doubled so the filter stays a single
                        // string literal.
                        dv.RowFilter = string.Format("COLUMN_NAME='{0}'", EscapeFilterValue(columnName));

                        if (dv.Count > 0)
                        {
                            // Only the first index row that lists the column decides its
                            // primary-key flag.
                            isPrimaryKey = Convert.ToBoolean(dv[0]["PRIMARY_KEY"]);
                        }
                        // Clearing the filter leaves the table's shared DefaultView unfiltered
                        // after each lookup.
                        dv.RowFilter = string.Empty;
                    }

                    // COLUMN TYPE
                    if (HasRows(dataTypeTable))
                    {                       
                        dv = dataTypeTable.DefaultView;
                        // Matches the provider type whose DATA_TYPE equals this column's; a type
                        // with no match leaves typeName empty.
                        dv.RowFilter = string.Format("DATA_TYPE='{0}'", row["DATA_TYPE"].ToString());

                        if (dv.Count > 0)
                        {
                            typeName = dv[0]["TYPE_NAME"].ToString();
                        }
                        dv.RowFilter = string.Empty;
                    }

                    // COLUMN SIZE
                    int size = 0;

                    // CHARACTER_MAXIMUM_LENGTH is DBNull for non-character columns, which leaves
                    // size at 0; a text column of length 50 gives 50.
                    if (row["CHARACTER_MAXIMUM_LENGTH"] != DBNull.Value)
                    {
                        size = Convert.ToInt32(row["CHARACTER_MAXIMUM_LENGTH"]);
                    }

                    if (isPrimaryKey)
                    {
                        tmpPrimColumns.Add(new DataColumnInfo(columnName, typeName, size, isPrimaryKey));
                    }
                    else
                    {
                        tmpNoPrimColumns.Add(new DataColumnInfo(columnName, typeName, size, isPrimaryKey));
                    }
                }               

                // With schema order Name, Id (key), Age, the result is Id, Name, Age.
                columns.AddRange(tmpPrimColumns);
                columns.AddRange(tmpNoPrimColumns);
            }

            return columns;
        }

        /// <summary>
        /// GetUpdateCommand builds an UPDATE from the adapter's SelectCommand, which must return
        /// key columns of a single table; otherwise the builder throws.
        /// </summary>
        internal override IDbCommand GetUpdateCommandFromBuilder(IDataAdapter adapter)
        {
            OleDbCommandBuilder builder = new OleDbCommandBuilder(adapter as OleDbDataAdapter);

            return builder.GetUpdateCommand();
        }

        /// <summary>
        /// Returns null, which DataBase.GetDatabases passes to its caller unchanged.
        /// </summary>
        internal override DataTable GetDatabases()
        {
            return null;
        }
    }
}
