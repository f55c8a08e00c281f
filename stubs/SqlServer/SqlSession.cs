// Stand-in for Microsoft SQL Server (see Program.cs): runs the SQL of one connection on SQLite. The
// program's own T-SQL that SQLite cannot run (catalog views, CONVERT(bit, ...), TOP, @@VERSION,
// procedures and T-SQL triggers, sp_rename, the table script batch, BACKUP and RESTORE, the command
// builder's SET FMTONLY / NO_BROWSETABLE) is answered here from the SQLite files.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn;

sealed class SqlFailure : Exception
{
    public SqlFailure(string message) : base(message) { }
}

enum ColumnType { Integer, Real, Text }

sealed class Column
{
    public string Name;
    public ColumnType Type;
    /// <summary>INTN length (4 or 8), or NVARCHAR maximum length in bytes (0xFFFF for MAX).</summary>
    public int Size;
    public bool Nullable = true;
    public bool Key;
    /// <summary>The base table, for columns read straight from a table.</summary>
    public string Table;
}

sealed class StatementResult
{
    /// <summary>Null for a statement that returns no result set.</summary>
    public List<Column> Columns;
    public List<object[]> Rows = new List<object[]>();
    public bool Browse;
    public bool HasCount;
    public ushort Command;
    public long Count;
}

/// <summary>
/// One SQLite file a database, named NAME.db; names are not case-sensitive.
/// </summary>
sealed class DatabaseFolder
{
    public DatabaseFolder(string folder)
    {
        Folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(Folder);
        File.Open(Resolve("master", true), FileMode.OpenOrCreate).Dispose();
    }

    public string Folder { get; }

    public IEnumerable<string> Names()
    {
        return Directory.GetFiles(Folder, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The file of a database, or null when it does not exist and create is false.
    /// </summary>
    public string Resolve(string name, bool create)
    {
        if (name != Path.GetFileName(name))
            throw new SqlFailure($"Invalid database name '{name}'.");
        lock (this)
        {
            string existing = Names().FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (existing == null && !create)
                return null;
            return Path.Combine(Folder, (existing ?? name) + ".db");
        }
    }
}

sealed class SqlSession : IDisposable
{
    private const string Name = @"(?:\[(?:[^\]]|\]\])+\]|[\w@#$]+)(?:\.(?:\[(?:[^\]]|\]\])+\]|[\w@#$]+))*";
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    /// <summary>
    /// The catalog as SQL Server names it, over SQLite's schema and the kept definitions.
    /// </summary>
    private const string Catalog = @"
CREATE TABLE IF NOT EXISTS main.standin_objects(name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, type TEXT NOT NULL, definition TEXT NOT NULL);
CREATE TEMP TABLE standin_databases(name TEXT);
CREATE TEMP VIEW standin_all_objects AS
    SELECT rowid AS id, name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type, 0 AS parent_obj, CASE type WHEN 'view' THEN sql END AS definition
    FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%' AND name <> 'standin_objects'
    UNION ALL SELECT 1000000 + rowid, name, type, 0, definition FROM main.standin_objects
    UNION ALL SELECT -m.rowid, 'PK_' || m.name, 'K', m.rowid, NULL FROM main.sqlite_master m
    WHERE m.type = 'table' AND EXISTS (SELECT 1 FROM pragma_table_info(m.name) p WHERE p.pk > 0);
CREATE TEMP VIEW sys_tables AS SELECT name FROM standin_all_objects WHERE type = 'U';
CREATE TEMP VIEW sys_views AS SELECT name FROM standin_all_objects WHERE type = 'V';
CREATE TEMP VIEW sys_procedures AS SELECT name FROM standin_all_objects WHERE type = 'P';
CREATE TEMP VIEW sys_triggers AS SELECT name FROM standin_all_objects WHERE type = 'TR';
CREATE TEMP VIEW sys_all_objects AS SELECT id AS object_id, name FROM standin_all_objects;
CREATE TEMP VIEW sys_all_sql_modules AS SELECT id AS object_id, definition FROM standin_all_objects WHERE definition IS NOT NULL;
CREATE TEMP VIEW sysobjects AS SELECT id, name, type, parent_obj FROM standin_all_objects;
CREATE TEMP VIEW syscolumns AS
    SELECT m.rowid AS id, p.cid + 1 AS colid, p.name AS name,
        lower(trim(CASE WHEN instr(p.type, '(') > 0 THEN substr(p.type, 1, instr(p.type, '(') - 1) ELSE p.type END)) AS xtype,
        CASE WHEN instr(p.type, '(') > 0 THEN CAST(substr(p.type, instr(p.type, '(') + 1) AS INTEGER) END AS prec
    FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type IN ('table', 'view');
CREATE TEMP VIEW systypes AS SELECT DISTINCT xtype, xtype AS name FROM syscolumns;
CREATE TEMP VIEW sysindexkeys AS
    SELECT m.rowid AS id, 1 AS indid, p.cid + 1 AS colid FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.pk > 0;
CREATE TEMP VIEW sysindexes AS SELECT rowid AS id, 1 AS indid, 'PK_' || name AS name FROM main.sqlite_master WHERE type = 'table';";

    private readonly DatabaseFolder m_databases;
    private readonly SqliteConnection m_connection;
    private readonly sqlite3 m_db;

    public SqlSession(DatabaseFolder databases, string database)
    {
        m_databases = databases;
        m_connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databases.Resolve(database, true), Pooling = false }.ToString());
        m_connection.Open();
        m_connection.CreateFunction("CONVERT_BIT", (object value) => value == null ? null : (object)(Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0 ? 1L : 0L));
        m_db = m_connection.Handle;
        // SQLite locks the whole file for writing, so a write on another connection makes this one
        // wait up to ten seconds and then fail with SQLite's busy message, where SQL Server locks
        // at a finer grain.
        raw.sqlite3_busy_timeout(m_db, 10000);
        Run(Catalog, null, new List<StatementResult>());
    }

    public void Dispose()
    {
        m_connection.Dispose();
    }

    /// <summary>
    /// Runs a batch; the results of the statements that ran are added to results, also when a
    /// later one fails with SqlFailure.
    /// </summary>
    public void Execute(string sql, IDictionary<string, object> parameters, List<StatementResult> results)
    {
        // SqlCommandBuilder's schema batch: FMTONLY sends metadata only, NO_BROWSETABLE adds the
        // base tables and key columns.
        bool metadataOnly = false, browse = false;
        // These options last only for this batch here, while on SQL Server they stay set for the
        // connection until turned off.
        sql = Regex.Replace(sql, @"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", m =>
        {
            if (m.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase))
            {
                metadataOnly |= m.Groups[1].Value.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase);
                browse |= m.Groups[1].Value.Equals("NO_BROWSETABLE", StringComparison.OrdinalIgnoreCase);
            }
            return " ";
        }, Options);
        string text = sql.Trim();
        Match match;

        // The rest of this batch is not run: the reply is SQLite's stored CREATE TABLE text for
        // @ObjectName, not a script that SQL Server would build.
        if (Regex.IsMatch(text, @"^DECLARE\s+@ScriptCommand\b", Options))
            Run("SELECT sql FROM main.sqlite_master WHERE type = 'table' AND name = @ObjectName", parameters, results);
        else if ((match = Regex.Match(text, $@"^CREATE\s+(?:PROC|PROCEDURE)\s+(?<name>{Name})", Options)).Success)
            Keep(match, "P", text);
        else if ((match = Regex.Match(text, $@"^CREATE\s+TRIGGER\s+(?<name>{Name})\s+ON\s", Options)).Success)
            Keep(match, "TR", text);
        else if ((match = Regex.Match(text, $@"^DROP\s+(?:PROC|PROCEDURE)\s+(?<name>{Name})\s*;?$", Options)).Success)
        {
            if (Forget(match, "P") == 0)
                throw new SqlFailure($"Cannot drop the procedure '{Unquote(match)}', because it does not exist or you do not have permission.");
        }
        else if ((match = Regex.Match(text, $@"^DROP\s+TRIGGER\s+(?<name>{Name})\s*;?$", Options)).Success && Forget(match, "TR") > 0)
        {
            // a kept T-SQL trigger; SQLite's own triggers are dropped by SQLite below
        }
        else if ((match = Regex.Match(text, @"^EXEC(?:UTE)?\s+sp_rename\s+(?<old>[^,]+?)\s*,\s*(?<new>.+?)\s*;?$", Options)).Success)
            Rename(Evaluate(match.Groups["old"].Value, parameters), Evaluate(match.Groups["new"].Value, parameters));
        else if ((match = Regex.Match(text, $@"^BACKUP\s+DATABASE\s+(?<name>{Name})\s+TO\s+DISK\s*=\s*(?<path>.+?)\s*;?$", Options)).Success)
        {
            // The backup is a SQLite database file, not SQL Server's backup format, so backups do
            // not move between the two.
            string file = m_databases.Resolve(Unquote(match), false) ?? throw new SqlFailure($"Database '{Unquote(match)}' does not exist.");
            Copy(file, Evaluate(match.Groups["path"].Value, parameters));
        }
        else if ((match = Regex.Match(text, $@"^RESTORE\s+DATABASE\s+(?<name>{Name})\s+FROM\s+DISK\s*=\s*(?<path>.+?)\s*;?$", Options)).Success)
        {
            string source = Evaluate(match.Groups["path"].Value, parameters);
            if (!File.Exists(source))
                throw new SqlFailure($"Cannot open backup device '{source}'.");
            Copy(source, m_databases.Resolve(Unquote(match), true));
        }
        else
        {
            // sys.databases and sysdatabases become a one-column table of the .db file names,
            // filled again before each batch that names them; SQL Server's other columns are
            // absent.
            if (Regex.IsMatch(text, @"\bsys\.databases\b|\bsysdatabases\b", Options))
            {
                var listed = new List<StatementResult>();
                Run("DELETE FROM temp.standin_databases", null, listed);
                foreach (string database in m_databases.Names())
                    Run("INSERT INTO temp.standin_databases VALUES (@name)", new Dictionary<string, object> { { "@name", database } }, listed);
            }
            text = Regex.Replace(text, @"\bsys\.databases\b|\bsysdatabases\b", "temp.standin_databases", Options);
            text = Regex.Replace(text, @"@@VERSION\b", "('SQL Server stand-in on SQLite ' || sqlite_version())", Options);
            text = Regex.Replace(text, @"\bsys\.(tables|views|procedures|triggers|all_sql_modules|all_objects)\b", "sys_$1", Options);
            text = Regex.Replace(text, @"\bdbo\.(sys\w+)\b", "$1", Options);
            text = Regex.Replace(text, @"\bCONVERT\s*\(\s*bit\s*,", "CONVERT_BIT(", Options);
            // Only a TOP right after the leading SELECT becomes LIMIT; a TOP anywhere else reaches
            // SQLite as written.
            match = Regex.Match(text, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", Options);
            if (match.Success)
                text = "SELECT " + text.Substring(match.Length).TrimEnd(';', ' ', '\r', '\n', '\t') + " LIMIT " + match.Groups[1].Value;
            Run(text, parameters, results, metadataOnly, browse);
        }
    }

    #region Statements

    /// <summary>
    /// Runs the statements of the text one by one with SQLite.
    /// </summary>
    private void Run(string sql, IDictionary<string, object> parameters, List<StatementResult> results, bool metadataOnly = false, bool browse = false)
    {
        string rest = sql;
        while (rest.Trim().Length > 0)
        {
            if (raw.sqlite3_prepare_v2(m_db, rest, out sqlite3_stmt statement, out string tail) != raw.SQLITE_OK)
                throw new SqlFailure(raw.sqlite3_errmsg(m_db).utf8_to_string());
            rest = tail;
            using (statement)
            {
                if (statement.IsInvalid)
                    continue;
                Bind(statement, parameters);
                var result = new StatementResult();
                int columns = raw.sqlite3_column_count(statement);
                if (columns > 0)
                    Query(statement, columns, result, metadataOnly, browse);
                else if (!metadataOnly)
                {
                    Step(statement);
                    CountChanges(raw.sqlite3_sql(statement).utf8_to_string(), result);
                }
                results.Add(result);
            }
        }
    }

    /// <summary>
    /// INSERT, UPDATE and DELETE report the rows they changed.
    /// </summary>
    private void CountChanges(string statement, StatementResult result)
    {
        Match dml = Regex.Match(statement, @"^\s*(?:(?:--[^\n]*\n|/\*.*?\*/)\s*)*(INSERT|REPLACE|UPDATE|DELETE)\b", Options);
        if (dml.Success)
        {
            result.HasCount = true;
            result.Count = raw.sqlite3_changes(m_db);
            result.Command = dml.Groups[1].Value.ToUpperInvariant() switch { "UPDATE" => (ushort)0xC5, "DELETE" => (ushort)0xC4, _ => (ushort)0xC3 };
        }
    }

    private bool Step(sqlite3_stmt statement)
    {
        int rc = raw.sqlite3_step(statement);
        if (rc != raw.SQLITE_ROW && rc != raw.SQLITE_DONE)
            throw new SqlFailure(raw.sqlite3_errmsg(m_db).utf8_to_string());
        return rc == raw.SQLITE_ROW;
    }

    private static void Bind(sqlite3_stmt statement, IDictionary<string, object> parameters)
    {
        for (int i = 1; i <= raw.sqlite3_bind_parameter_count(statement); i++)
        {
            object value = null;
            // A parameter the request does not supply is bound as NULL, where SQL Server would
            // reject the undeclared or missing parameter.
            parameters?.TryGetValue(raw.sqlite3_bind_parameter_name(statement, i).utf8_to_string() ?? string.Empty, out value);
            switch (value)
            {
                case long integer: raw.sqlite3_bind_int64(statement, i, integer); break;
                case double real: raw.sqlite3_bind_double(statement, i, real); break;
                case float single: raw.sqlite3_bind_double(statement, i, single); break;
                case string text: raw.sqlite3_bind_text(statement, i, text); break;
                default: raw.sqlite3_bind_null(statement, i); break;
            }
        }
    }

    /// <summary>
    /// A result set: each column's type comes from its declared type when its values fit it, else
    /// from the values (integers, reals, else text).
    /// </summary>
    private void Query(sqlite3_stmt statement, int count, StatementResult result, bool metadataOnly, bool browse)
    {
        result.Browse = browse;
        result.Command = 0xC1;
        result.HasCount = true;
        result.Columns = new List<Column>();
        for (int i = 0; i < count; i++)
        {
            var column = new Column { Name = raw.sqlite3_column_name(statement, i).utf8_to_string() ?? string.Empty };
            string table = raw.sqlite3_column_table_name(statement, i).utf8_to_string();
            string origin = raw.sqlite3_column_origin_name(statement, i).utf8_to_string();
            if (table != null && origin != null && raw.sqlite3_table_column_metadata(m_db, raw.sqlite3_column_database_name(statement, i).utf8_to_string(), table, origin,
                    out string _, out string _, out int notNull, out int primaryKey, out int _) == raw.SQLITE_OK)
            {
                column.Table = table;
                column.Nullable = notNull == 0;
                column.Key = primaryKey != 0;
            }
            result.Columns.Add(column);
        }
        while (!metadataOnly && Step(statement))
        {
            object[] row = new object[count];
            for (int i = 0; i < count; i++)
            {
                switch (raw.sqlite3_column_type(statement, i))
                {
                    case raw.SQLITE_INTEGER: row[i] = raw.sqlite3_column_int64(statement, i); break;
                    case raw.SQLITE_FLOAT: row[i] = raw.sqlite3_column_double(statement, i); break;
                    case raw.SQLITE_TEXT: row[i] = raw.sqlite3_column_text(statement, i).utf8_to_string(); break;
                    // A BLOB reaches the client as text, 0x followed by hex digits, not as binary.
                    case raw.SQLITE_BLOB: row[i] = "0x" + Convert.ToHexString(raw.sqlite3_column_blob(statement, i).ToArray()); break;
                }
            }
            result.Rows.Add(row);
        }
        result.Count = result.Rows.Count;

        for (int i = 0; i < count; i++)
        {
            string declared = raw.sqlite3_column_decltype(statement, i).utf8_to_string()?.ToUpperInvariant() ?? string.Empty;
            var values = result.Rows.Select(r => r[i]).Where(v => v != null).ToList();
            ColumnType type = declared.Contains("INT") || declared.Contains("BIT") || declared.Contains("BOOL") ? ColumnType.Integer
                : Regex.IsMatch(declared, "REAL|FLOA|DOUB|NUMERIC|DECIMAL|MONEY") ? ColumnType.Real
                : ColumnType.Text;
            if (declared.Length == 0 || (type == ColumnType.Integer && values.Any(v => v is not long)) || (type == ColumnType.Real && values.Any(v => v is string)))
                type = values.Count == 0 ? ColumnType.Text : values.All(v => v is long) ? ColumnType.Integer : values.All(v => v is not string) ? ColumnType.Real : ColumnType.Text;
            Column column = result.Columns[i];
            column.Type = type;
            if (type == ColumnType.Integer)
                column.Size = declared.Contains("BIGINT") || values.Any(v => (long)v < int.MinValue || (long)v > int.MaxValue) ? 8 : 4;
            else if (type == ColumnType.Text)
            {
                foreach (object[] row in result.Rows)
                    row[i] = row[i] is IFormattable number ? number.ToString(null, CultureInfo.InvariantCulture) : row[i];
                column.Size = values.Any(v => v.ToString().Length > 4000) ? 0xFFFF : 8000;
            }
        }
    }

    private string Evaluate(string expression, IDictionary<string, object> parameters)
    {
        var results = new List<StatementResult>();
        Run("SELECT " + expression, parameters, results);
        return Convert.ToString(results[0].Rows[0][0], CultureInfo.InvariantCulture);
    }

    #endregion

    #region Definitions, renames and copies

    private static string Unquote(Match match)
    {
        string name = Regex.Match(match.Groups["name"].Value, $@"(?:\[(?:[^\]]|\]\])+\]|[\w@#$]+)$").Value;
        return name.StartsWith('[') ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
    }

    /// <summary>
    /// Procedures and T-SQL triggers, whose bodies SQLite cannot run, are kept as definitions.
    /// </summary>
    private void Keep(Match match, string type, string definition)
    {
        Run("INSERT INTO main.standin_objects(name, type, definition) VALUES (@name, @type, @definition)",
            new Dictionary<string, object> { { "@name", Unquote(match) }, { "@type", type }, { "@definition", definition } }, new List<StatementResult>());
    }

    private long Forget(Match match, string type)
    {
        var results = new List<StatementResult>();
        Run("DELETE FROM main.standin_objects WHERE name = @name AND type = @type", new Dictionary<string, object> { { "@name", Unquote(match) }, { "@type", type } }, results);
        return results[0].Count;
    }

    /// <summary>
    /// sp_rename: a kept definition, else a table or view.
    /// </summary>
    private void Rename(string oldName, string newName)
    {
        var results = new List<StatementResult>();
        var names = new Dictionary<string, object> { { "@old", oldName }, { "@new", newName } };
        Run("UPDATE main.standin_objects SET name = @new WHERE name = @old", names, results);
        if (results[0].Count > 0)
            return;
        Run("SELECT type FROM main.sqlite_master WHERE name = @old AND type IN ('table', 'view')", names, results);
        if (results[1].Rows.Count == 0)
            throw new SqlFailure($"No item by the name of '{oldName}' could be found in the current database.");
        Run($"ALTER TABLE \"{oldName.Replace("\"", "\"\"")}\" RENAME TO \"{newName.Replace("\"", "\"\"")}\"", null, results);
    }

    /// <summary>
    /// BACKUP and RESTORE: a consistent copy of one database file onto another, through SQLite's
    /// backup.
    /// </summary>
    private static void Copy(string sourceFile, string destinationFile)
    {
        try
        {
            using var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sourceFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            using var destination = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destinationFile, Pooling = false }.ToString());
            source.Open();
            destination.Open();
            source.BackupDatabase(destination);
        }
        catch (SqliteException ex)
        {
            throw new SqlFailure(ex.Message);
        }
    }

    #endregion
}
