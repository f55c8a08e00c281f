using Microsoft.VisualBasic;
using SqlExecNet.Model.CL;
using SqlExecNet.Properties;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SqlExecNet.Model.DL
{
    /// <summary>
    /// Fornece as funções de acesso ao MSSQLServer.
    /// </summary>
    internal class MSSQLServerDataProvider : DataProvider
    {
        /// <summary>
        /// Custom constructor.
        /// </summary>
        /// <param name="connection">Connection.</param>
        /// <param name="connectionString">Connection string details.</param>
        internal MSSQLServerDataProvider(IDbConnection connection, ConnectionString connectionString) : base(connection, connectionString)
        {
        }

        /// <summary>
        /// Método que retorna os dados de uma tabela do banco de dados.
        /// </summary>
        /// <param name="type">Tipo de objeto.</param>
        /// <returns>Retorna um DataSet.</returns>
        protected override DataSet GetSysObjectsNames(string type)
        {
            // Legacy fallback used when the sys catalog views cannot be queried; the type code
            // selects the object kind, such as "U", "V", "P" or "TR".
            DataSet dsResult = new DataSet();
            SqlDataAdapter daResult = new SqlDataAdapter();
            SqlCommand cmdResult = new SqlCommand("SELECT name FROM dbo.sysobjects WHERE type=@Type ORDER BY Name", m_connection as SqlConnection);
            // Passed as a parameter, so the type code is never spliced into the SQL text.
            cmdResult.Parameters.Add("Type", SqlDbType.VarChar).Value = type;
            daResult.SelectCommand = cmdResult;
            daResult.Fill(dsResult);
            return dsResult;
        }

        /// <summary>
        /// Faz backup do banco de dados.
        /// </summary>
        /// <param name="destinationPath">Caminho de destino do backup.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        internal override void BackupDatabase(string destinationPath, int timeout)
        {
            // The database name cannot be a parameter in BACKUP, so it is bracket-quoted; the disk
            // path can be, and is.
            SqlCommand cmdBackup = this.CreateDbCommand(String.Format("BACKUP DATABASE [{0}] TO DISK = @DestinationPath", EscapeIdentifier(this.m_connectionString.Database)), timeout) as SqlCommand;
            cmdBackup.Parameters.Add("DestinationPath", SqlDbType.VarChar).Value = destinationPath;
            cmdBackup.ExecuteNonQuery();
        }

        /// <summary>
        /// Restaurar banco de dados.
        /// </summary>
        /// <param name="sourcePath">Caminho de origem do backup.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        internal override void RestoreDatabase(string sourcePath, int timeout)
        {
            // An empty or cancelled input box returns an empty string, which skips the restore
            // entirely.
            string databaseName = Interaction.InputBox(Resources.Message_InputDatabaseRestoreTo, Resources.TitleRestoreDatabase, this.m_connectionString.Database);
            if (!String.IsNullOrEmpty(databaseName))
            {
                // A restore cannot replace a database this connection is using, so the connection
                // is closed first when the names match, and its pool cleared, since a closed pooled
                // connection keeps its session in the database.
                if (databaseName == this.m_connection.Database)
                {
                    this.m_connection.Close();
                    SqlConnection.ClearPool(this.m_connection as SqlConnection);
                }
                try
                {
                    // The restore runs from master so that no connection from this tool is inside
                    // the target database.
                    using (SqlConnection masterConnection = this.GetMASTERConnection())
                    {
                        masterConnection.Open();
                        SqlCommand cmdRestoreDatabase = this.CreateDbCommand(String.Format("RESTORE DATABASE [{0}] FROM DISK = @SourcePath", EscapeIdentifier(databaseName)), masterConnection, timeout) as SqlCommand;
                        cmdRestoreDatabase.Parameters.Add("SourcePath", SqlDbType.VarChar).Value = sourcePath;
                        cmdRestoreDatabase.ExecuteNonQuery();
                    }
                }
                finally
                {
                    // Reopened in finally so the provider gets its connection back even when the
                    // restore throws.
                    if (databaseName == this.m_connection.Database)
                    {
                        this.m_connection.Open();
                    }
                }
            }
        }

        /// <summary>
        /// Cria um IDataAdapter para acesso a banco de dados.
        /// </summary>
        /// <returns>Retorna um IDataAdapter de acesso a banco de dados MSSQLServer.</returns>
        internal override IDataAdapter CreateDataAdapter()
        {
            return new SqlDataAdapter();
        }

        /// <summary>
        /// Cria um IDbCommand de acesso a banco de dados.
        /// </summary>
        /// <param name="text">Texto do command.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        /// <returns>Retorna um IDbCommand de acesso a banco de dados MSSQLServer.</returns>
        internal override IDbCommand CreateDbCommand(string text, int timeout)
        {
            return CreateDbCommand(text, m_connection, timeout);
        }

        /// <summary>
        /// Cria um IDbCommand de acesso a banco de dados.
        /// </summary>
        /// <param name="text">Texto do command.</param>
        /// <param name="connection">Connection de acesso.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        /// <returns>Retorna um IDbCommand de acesso a banco de dados MSSQLServer.</returns>
        internal override IDbCommand CreateDbCommand(string text, IDbConnection connection, int timeout)
        {
            return new SqlCommand(text, connection as SqlConnection) { CommandTimeout = timeout };
        }

        /// <summary>
        /// Define o SelectCommand do IDataAdapter.
        /// </summary>
        /// <param name="cmd">CommandText do IDataAdapter.</param>
        /// <param name="adapter">IDataAdapter a ser atribuido.</param>
        internal override void SetSelectCommandToAdapter(IDbCommand cmd, IDataAdapter adapter)
        {
            (adapter as SqlDataAdapter).SelectCommand = cmd as SqlCommand;
        }

        /// <summary>
        /// Define o UpdateCommand do IDataAdapter.
        /// </summary>
        /// <param name="cmd">CommandText do IDataAdapter.</param>
        /// <param name="adapter">IDataAdapter a ser atribuido.</param>
        internal override void SetUpdateCommandToAdapter(IDbCommand cmd, IDataAdapter adapter)
        {
            (adapter as SqlDataAdapter).UpdateCommand = cmd as SqlCommand;
        }

        /// <summary>
        /// Atualiza a tabela da base.
        /// </summary>
        /// <param name="adapter">Adapter de onde o comando será recuperado.</param>
        /// <param name="table">Tabela a ser atualizada.</param>
        internal override void UpdateTable(IDataAdapter adapter, DataTable table)
        {
            // The builder derives the UPDATE from the adapter's SelectCommand, so that command
            // must already be set before this call.
            SetUpdateCommandToAdapter(GetUpdateCommandFromBuilder(adapter), adapter);
            (adapter as SqlDataAdapter).Update(table);
        }

        /// <summary>
        /// Retorna todas as tabelas da base de dados.
        /// </summary>
        /// <returns>Retorna uma lista com o nome das tabelas.</returns>
        internal override List<string> GetTables()
        {
            DataSet dsResult = new DataSet();
            List<string> lstResult = new List<string>();
            SqlDataAdapter daResult = new SqlDataAdapter();
            SqlConnection connection = this.m_connection as SqlConnection;
            // Servers without sys.tables throw here, and the list is rebuilt from sysobjects type
            // "U".
            try
            {
                daResult.SelectCommand = new SqlCommand("SELECT Name FROM sys.tables ORDER BY Name", connection);
                daResult.Fill(dsResult);
            }
            catch
            {
                dsResult = GetSysObjectsNames("U");
            }
            // Empty results give an empty list, never null.
            if (HasRows(dsResult))
            {
                foreach (DataRow curRow in dsResult.Tables[0].Rows)
                {
                    lstResult.Add(curRow["Name"].ToString());
                }
            }
            return lstResult;
        }

        /// <summary>
        /// Método que deleta a trigger junto ao SGBD MSSQLServer.
        /// </summary>
        /// <param name="trigger">Nome da trigger a ser deletado.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        internal override void DropTrigger(string trigger, int timeout)
        {
            this.CreateDbCommand(String.Format("DROP TRIGGER [{0}]", EscapeIdentifier(trigger)), timeout).ExecuteNonQuery();
        }

        /// <summary>
        /// Método que deleta a stored procedure do banco de dados.
        /// </summary>
        /// <param name="storedProcedure">Nome da stored procedure a ser removida.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        internal override void DropStoredProcedure(string storedProcedure, int timeout)
        {
            this.CreateDbCommand(String.Format("DROP PROCEDURE [{0}]", EscapeIdentifier(storedProcedure)), timeout).ExecuteNonQuery();
        }

        /// <summary>
        /// Renomear a stored procedure junto ao SGBD MSSQLServer.
        /// </summary>
        /// <param name="oldName">Nome antigo da stored procedure.</param>
        /// <param name="newName">Novo nome da stored procedure.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        internal override void RenameStoredProcedure(string oldName, string newName, int timeout)
        {
            // sp_rename takes both names as values, so no bracket quoting is needed; a null name
            // is sent as SQL NULL.
            SqlCommand cmdRename = this.CreateDbCommand("EXEC sp_rename @OldName, @NewName", timeout) as SqlCommand;
            cmdRename.Parameters.Add("OldName", SqlDbType.NVarChar).Value = (object)oldName ?? DBNull.Value;
            cmdRename.Parameters.Add("NewName", SqlDbType.NVarChar).Value = (object)newName ?? DBNull.Value;
            cmdRename.ExecuteNonQuery();
        }

        /// <summary>
        /// Método para deletar um campo da tabela.
        /// </summary>
        /// <param name="field">Campo a ser deletado</param>
        /// <param name="table">Tabela (onde o campo encontra-se)</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        internal override void DropColumn(string field, string table, int timeout)
        {
            this.CreateDbCommand(String.Format("ALTER TABLE [{0}] DROP COLUMN [{1}]", EscapeIdentifier(table), EscapeIdentifier(field)), timeout).ExecuteNonQuery();
        }

        /// <summary>
        /// Método que efetua a exclusão de uma View.
        /// </summary>
        /// <param name="view">Nome da View a ser deletada.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        internal override void DropView(string view, int timeout)
        {
            this.CreateDbCommand(String.Format("DROP VIEW [{0}]", EscapeIdentifier(view)), timeout).ExecuteNonQuery();
        }

        /// <summary>
        /// Método que retorna todos os valores distintos de uma coluna da base de dados.
        /// </summary>
        /// <param name="table">Table de origem.</param>
        /// <param name="column">Coluna desejada.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        /// <returns>Retorna um array de strings.</returns>
        internal override string[] GetColumnValues(string table, string column, int timeout)
        {
            DataSet dsResult = new DataSet();
            SqlDataAdapter daResult = this.CreateDataAdapter() as SqlDataAdapter;
            // Both the column and the table are bracket-quoted because identifiers cannot be
            // parameters.
            this.SetSelectCommandToAdapter(this.CreateDbCommand(String.Format("SELECT DISTINCT [{0}] FROM [{1}]", EscapeIdentifier(column), EscapeIdentifier(table)), timeout), daResult);
            daResult.Fill(dsResult);
            // Returns null when there are no rows, unlike the list methods, which return empty
            // lists.
            if (HasRows(dsResult))
            {
                DataTable dtResult = dsResult.Tables[0];
                string[] strResult = new string[dtResult.Rows.Count];
                long count = 0;
                foreach (DataRow curRow in dtResult.Rows)
                {
                    strResult[count] = curRow[0].ToString();
                    count++;
                }
                return strResult;
            }
            return null;
        }

        /// <summary>
        /// Método que efetua a exclusão de uma tabela da base de dados.
        /// </summary>
        /// <param name="table">Qual tabela que será excluida.</param>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        internal override void DropTable(string table, int timeout)
        {
            this.CreateDbCommand(String.Format("DROP TABLE [{0}]", EscapeIdentifier(table)), timeout).ExecuteNonQuery();
        }

        /// <summary>
        /// Retorna as informações da conexão.
        /// </summary>
        /// <returns>Retorna um string.</returns>
        internal override string GetConnectionInfo()
        {
            string result = String.Empty;
            // @@VERSION is read through a separate master connection, which is disposed
            // afterwards.
            using (SqlConnection mstrCon = this.GetMASTERConnection())
            {
                mstrCon.Open();
                // Tabs are removed from the version text; a null scalar would throw at Replace.
                result = (new SqlCommand("SELECT @@VERSION AS VERSION", mstrCon).ExecuteScalar() as string).Replace("\t", String.Empty);
            }
            return result;
        }

        /// <summary>
        /// Retorna o DDL de uma objeto do banco.
        /// </summary>
        /// <param name="objectName">Object a ser recuperado.</param>
        /// <param name="objectType">Tipo de object.</param>
        /// <returns></returns>
        internal override string GetDDL(string objectName, DDLObjectTypes objectType)
        {
            try
            {
                StringBuilder SQL = new StringBuilder();
                switch (objectType)
                {
                    // Builds CREATE TABLE text from information_schema. FOR XML PATH('') joins the
                    // column lines into one string, and the primary key is appended as ALTER TABLE
                    // ... ADD CONSTRAINT.
                    case DDLObjectTypes.Table:
                        SQL.Append("DECLARE @ScriptCommand VARCHAR(MAX); ");
                        SQL.Append("SELECT @ScriptCommand = 'CREATE TABLE [' + SO.name + '] (' + CHAR(10) + o.list + ')' ");
                        SQL.Append("+ (CASE ");
                        SQL.Append("     WHEN TC.Constraint_Name IS NULL THEN '' ");
                        SQL.Append("     ELSE   + CHAR(10)+CHAR(10)+'ALTER TABLE ' + SO.Name + ' ADD CONSTRAINT ' + ");
                        // LEFT(..., Len - 1) drops the last character of the key list. Because of
                        // the INNER JOIN on table_constraints, a table with no primary key returns
                        // no row, so the result is null.
                        SQL.Append("     TC.Constraint_Name + ' PRIMARY KEY ' + ' (' + LEFT(j.List, Len(j.List) - 1) + ')' ");
                        SQL.Append("END) ");
                        SQL.Append("FROM sysobjects AS SO ");
                        SQL.Append("CROSS APPLY ( ");
                        SQL.Append("     SELECT '  [' + column_name + '] ' + data_type + ( ");
                        SQL.Append("     CASE data_type  ");
                        SQL.Append("     WHEN 'sql_variant' THEN ''  ");
                        SQL.Append("     WHEN 'text' THEN ''  ");
                        SQL.Append("     WHEN 'decimal' THEN '(' + CAST(numeric_precision_radix As varchar) + ', ' + CAST(numeric_scale As varchar) + ') '  ");
                        SQL.Append("     ELSE COALESCE('(' +  ");
                        SQL.Append("         CASE WHEN character_maximum_length = -1 THEN 'MAX'  ");
                        SQL.Append("         ELSE CAST(character_maximum_length As VarChar) END + ')', ''  ");
                        SQL.Append(") END) +' ' + ( ");
                        SQL.Append("CASE  ");
                        SQL.Append("WHEN EXISTS (SELECT id FROM syscolumns WHERE (object_name(id) = SO.name) AND (name = column_name) AND (columnproperty(id, name, 'IsIdentity') = 1) ) ");
                        SQL.Append("THEN 'IDENTITY(' + CAST(ident_seed(SO.name) AS VARCHAR) + ',' + CAST(ident_incr(SO.name) AS VARCHAR) + ')'  ");
                        SQL.Append("ELSE '' END) +' ' +  ");
                        SQL.Append("(CASE WHEN IS_NULLABLE = 'No' THEN 'NOT ' ELSE '' END) +'NULL ' +  ");
                        SQL.Append("(CASE WHEN information_schema.columns.COLUMN_DEFAULT IS NOT NULL THEN 'DEFAULT ' + information_schema.columns.COLUMN_DEFAULT  ");
                        SQL.Append("ELSE '' END) +',' + CHAR(10)  ");
                        SQL.Append("FROM information_schema.columns  ");
                        SQL.Append("WHERE (table_name = SO.name)  ");
                        SQL.Append("ORDER BY ordinal_position FOR XML PATH('')) o(list)  ");
                        SQL.Append("INNER JOIN information_schema.table_constraints AS TC ON ( ");
                        SQL.Append("(TC.Table_name = SO.Name) AND (TC.Constraint_Type = 'PRIMARY KEY') AND (TC.TABLE_NAME = @ObjectName))  ");
                        SQL.Append("CROSS APPLY (  ");
                        SQL.Append("     SELECT '[' + Column_Name + '], '  ");
                        SQL.Append("     FROM information_schema.key_column_usage AS kcu  ");
                        SQL.Append("     WHERE (kcu.Constraint_Name = TC.Constraint_Name)  ");
                        SQL.Append("     ORDER BY ORDINAL_POSITION FOR XML PATH('')) As j (list)  ");
                        SQL.Append("     WHERE (xtype = 'U') AND (Name NOT IN('dtproperties'))  ");
                        // The outer REPLACE removes the trailing ",\n" before the closing
                        // parenthesis, and the inner REPLACE tidies " ," into ",".
                        SQL.Append("SELECT REPLACE(REPLACE(@ScriptCommand, ',' + CHAR(10) + ')', ') '), ' ,', ',')");
                        SqlCommand cmdTableDDL = new SqlCommand(SQL.ToString(), this.m_connection as SqlConnection);
                        cmdTableDDL.Parameters.Add("ObjectName", SqlDbType.NVarChar).Value = objectName;
                        return (string)cmdTableDDL.ExecuteScalar();
                    case DDLObjectTypes.View:
                    case DDLObjectTypes.StoredProcedure:
                    case DDLObjectTypes.Trigger:
                        // TOP 1 is needed because the name alone is matched without a schema, so
                        // same-named objects in different schemas would otherwise return several
                        // rows.
                        SQL.Append("SELECT TOP 1 m.definition ");
                        SQL.Append("FROM sys.all_sql_modules AS m ");
                        SQL.Append("INNER JOIN sys.all_objects AS o ON o.object_id=m.object_id ");
                        SQL.Append("WHERE o.name=@ObjectName");
                        SqlCommand cmdSPDDL = new SqlCommand(SQL.ToString(), this.m_connection as SqlConnection);
                        cmdSPDDL.Parameters.Add("ObjectName", SqlDbType.NVarChar).Value = objectName;
                        return (string)cmdSPDDL.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                Log.Write("GetDDL()", ex.Message);
                throw new NotSupportedException(Resources.Message_FeatureNotSupported);
            }
            // Reached only for a type with no case; it returns an empty string, not null.
            return String.Empty;
        }

        /// <summary>
        /// Método que retorna todos as triggers de uma base de dados.
        /// </summary>
        /// <param name="timeout">Tempo de tempo esgotado.</param>
        /// <returns>Retorna um DataTable com as triggers do banco de dados.</returns>
        internal override DataTable GetTriggers(int timeout)
        {
            // Unlike the other listings, this returns null when there are no triggers.
            DataTable result = null;
            DataSet dsResult = new DataSet();
            SqlDataAdapter daResult = this.CreateDataAdapter() as SqlDataAdapter;
            this.SetSelectCommandToAdapter(this.CreateDbCommand("SELECT Name FROM sys.triggers ORDER BY Name", timeout), daResult);
            try
            {
                daResult.Fill(dsResult);
            }
            catch
            {
                dsResult = GetSysObjectsNames("TR");
            }
            if (HasRows(dsResult))
            {
                result = dsResult.Tables[0];
            }
            return result;
        }

        /// <summary>
        /// Retorna uma lista com os nomes das views.
        /// </summary>
        /// <returns>Retorna uma lista com o nomes das views.</returns>
        internal override List<string> GetViews()
        {
            List<string> lstResult = new List<string>();
            DataSet dsResult = new DataSet();
            SqlDataAdapter daResult = new SqlDataAdapter();
            try
            {
                daResult.SelectCommand = new SqlCommand("SELECT Name FROM sys.views ORDER BY Name", this.m_connection as SqlConnection);
                daResult.Fill(dsResult);
            }
            catch
            {
                dsResult = GetSysObjectsNames("V");
            }
            if (HasRows(dsResult))
            {
                foreach (DataRow curRow in dsResult.Tables[0].Rows)
                {
                    lstResult.Add(curRow["Name"].ToString());
                }
            }
            return lstResult;
        }

        /// <summary>
        /// Retorna uma lista com os nomes das stored procedures.
        /// </summary>
        /// <returns>Retorna uma lista com o nomes das stored procedures.</returns>
        internal override List<string> GetStoredProcedures()
        {
            List<string> lstResult = new List<string>();
            DataSet dsResult = new DataSet();
            SqlDataAdapter daResult = new SqlDataAdapter();
            try
            {
                daResult.SelectCommand = new SqlCommand("SELECT Name FROM sys.procedures ORDER BY Name", this.m_connection as SqlConnection);
                daResult.Fill(dsResult);
            }
            catch
            {
                dsResult = GetSysObjectsNames("P");
            }
            if (HasRows(dsResult))
            {
                foreach (DataRow curRow in dsResult.Tables[0].Rows)
                {
                    lstResult.Add(curRow["Name"].ToString());
                }
            }
            return lstResult;
        }

        /// <summary>
        /// Método que organiza as colunas de uma tabela, para atribuir a força da inteli-sense.
        /// </summary>
        /// <param name="table">Tabela ha ser organizada, e ser atribuida a inteli-sense.</param>
        /// <returns>Retorna uma lista, com o nome das colunas da tabela.</returns>
        internal override List<DataColumnInfo> GetColumns(string table)
        {
            List<DataColumnInfo> lstResult = new List<DataColumnInfo>();
            DataSet dsResult = new DataSet();
            SqlDataAdapter daResult = new SqlDataAdapter();
            StringBuilder SQL = new StringBuilder();
            // A column is marked PrimaryKey when one of its index keys matches a constraint object
            // of the same name. Key columns are sorted first.
            SQL.Append("SELECT c.*, t.name AS TypeName, CONVERT(bit, COALESCE(pko.id, 0)) PrimaryKey ");
            SQL.Append("FROM syscolumns AS c ");
            SQL.Append("INNER JOIN sysobjects AS o ON c.id=o.id ");
            // Columns whose type resolves to 'sysname' are excluded, which drops the duplicate
            // rows created by the xtype join for sysname-based columns.
            SQL.Append("INNER JOIN systypes AS t ON c.xtype=t.xtype ");
            SQL.Append("LEFT OUTER JOIN sysindexkeys ik ON c.id=ik.id AND c.colid=ik.colid ");
            SQL.Append("LEFT OUTER JOIN sysindexes i ON ik.id=i.id AND ik.indid=i.indid ");
            SQL.Append("LEFT OUTER JOIN sysobjects pko ON c.id=pko.parent_obj AND i.name=pko.name ");
            SQL.Append("WHERE o.name=@TableName AND t.name<>'sysname' ");
            SQL.Append("ORDER BY PrimaryKey DESC, c.name ASC");
            SqlCommand cmdGetColumns = new SqlCommand(SQL.ToString(), this.m_connection as SqlConnection);
            cmdGetColumns.Parameters.Add("TableName", SqlDbType.VarChar).Value = table;
            daResult.SelectCommand = cmdGetColumns;
            daResult.Fill(dsResult);
            if (HasRows(dsResult))
            {
                foreach (DataRow curRow in dsResult.Tables[0].Rows)
                {
                    Int32 prec = 0;
                    // A NULL precision is read as 0.
                    if (curRow["prec"] != System.DBNull.Value)
                    {
                        prec = Convert.ToInt32(curRow["prec"]);
                    }
                    lstResult.Add(new DataColumnInfo(curRow["Name"].ToString(), curRow["TypeName"].ToString(), prec, Convert.ToBoolean(curRow["PrimaryKey"])));
                }
            }
            return lstResult;
        }

        /// <summary>
        /// Retorna um command de update a partir de um SqlCommandBuilder.
        /// </summary>
        /// <param name="adapter">Adapter.</param>
        /// <returns>Retorna um command de update.</returns>
        internal override IDbCommand GetUpdateCommandFromBuilder(IDataAdapter adapter)
        {
            SqlCommandBuilder cmbBuilder = new SqlCommandBuilder(adapter as SqlDataAdapter);
            return cmbBuilder.GetUpdateCommand();
        }

        /// <summary>
        /// Retorna a lista de databases do server.
        /// </summary>
        /// <returns>Retorna a lista de databases.</returns>
        internal override DataTable GetDatabases()
        {
            using (SqlConnection masterConnection = this.GetMASTERConnection())
            {
                masterConnection.Open();
                DataSet dsResult = new DataSet();
                SqlDataAdapter daDatabases = new SqlDataAdapter();
                // Falls back to the older sysdatabases table when sys.databases cannot be queried.
                try
                {
                    daDatabases.SelectCommand = new SqlCommand("SELECT name FROM sys.databases ORDER BY name", masterConnection);
                    daDatabases.Fill(dsResult);
                }
                catch
                {
                    daDatabases.SelectCommand = new SqlCommand("SELECT name FROM sysdatabases ORDER BY name", masterConnection);
                    daDatabases.Fill(dsResult);
                }
                return HasRows(dsResult) ? dsResult.Tables[0] : null;
            }
        }

        /// <summary>
        /// Cria um SqlConnection com o banco de dados master.
        /// </summary>
        /// <returns>Retorna um SqlConnection.</returns>
        private SqlConnection GetMASTERConnection()
        {
            // Copies the current connection settings, switching only the database to MASTER.
            return new SqlConnection(new ConnectionString(this.m_connectionString, "MASTER").ToString());
        }
    }
}
