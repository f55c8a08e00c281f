/*
 * Tests DataBase's schema and data methods against the shared server. Each test uses its own
 * database name, so tests sharing the one server process do not see each other's objects. Changes
 * are checked through DataBase's own listing and DDL methods, or by reading content back after an
 * edit.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using SqlExecNet.Model.DL;
using Xunit;

namespace SqlExecNet.Tests
{
    /// <summary>
    /// Tables, columns, row editing, views, procedures, triggers and backup, through DataBase
    /// against the stand-in.
    /// </summary>
    [Collection("SqlServer")]
    public class SqlServerObjectsTests
    {
        private readonly SqlServerFixture m_server;

        public SqlServerObjectsTests(SqlServerFixture server)
        {
            m_server = server;
        }

        /// <summary>
        /// Declared column order is name, id, price, with id as the primary key. Tests rely on this
        /// when adding rows positionally.
        /// </summary>
        private DataBase OpenWithItems(string database)
        {
            DataBase db = m_server.Open(database);
            db.ExecuteSqlNoQuery("CREATE TABLE [items] ([name] nvarchar(50) NULL, [id] int NOT NULL PRIMARY KEY, [price] float NULL)", 10);
            db.ExecuteSqlNoQuery("INSERT INTO [items] VALUES ('tea', 1, 2.5), ('jam', 2, 4)", 10);
            return db;
        }

        [Fact]
        public void TablesColumnsAndContent()
        {
            using (DataBase db = OpenWithItems("tablesjob"))
            {
                db.ExecuteSqlNoQuery("CREATE TABLE [notes] ([text] nvarchar(200) NULL)", 10);

                Assert.Equal(new[] { "items", "notes" }, db.GetTables());
                var columns = db.GetColumns("items");
                // GetColumns is expected to list id, name, price, which is not the declared order;
                // the key flags and SQL type names follow that same order.
                Assert.Equal(new[] { "id", "name", "price" }, columns.Select(c => c.Name));
                Assert.Equal(new[] { true, false, false }, columns.Select(c => c.PrimaryKey));
                Assert.Equal(new[] { "int", "nvarchar", "float" }, columns.Select(c => c.Type));
                // columns[1] is name, whose nvarchar(50) length reads back as Size 50.
                Assert.Equal(50, columns[1].Size);
                DataTable content = db.GetTableContent("items", 10);
                Assert.Equal(2, content.Rows.Count);
                // Rows come back in insert order, tea then jam.
                Assert.Equal("jam", content.Rows[1]["name"]);
            }
        }

        [Fact]
        public void EditTableRows()
        {
            using (DataBase db = OpenWithItems("editjob"))
            {
                DataTable content = db.GetTableContent("items", 10);
                // One table carries three kinds of change: a modified row, a row added in column
                // order name, id, price with a null price, and jam deleted. A single UpdateTable
                // call must apply all three.
                content.Rows[0]["name"] = "green tea";
                content.Rows.Add("honey", 3, DBNull.Value);
                content.Rows[1].Delete();

                db.UpdateTable(content);

                DataTable reread = db.GetTableContent("items", 10);
                // After rereading: tea is renamed, jam is gone, and honey is present with a DBNull
                // price.
                Assert.Equal(new[] { "green tea", "honey" }, reread.Rows.Cast<DataRow>().Select(r => r["name"]));
                Assert.Equal(DBNull.Value, reread.Rows[1]["price"]);
            }
        }

        [Fact]
        public void TableMenuScriptDropColumnAndDropTable()
        {
            using (DataBase db = OpenWithItems("tablemenujob"))
            {
                // For tables GetDDL produces a CREATE TABLE script; only its start and the price
                // column definition are checked.
                string ddl = db.GetDDL("items", DDLObjectTypes.Table);
                Assert.StartsWith("CREATE TABLE [items]", ddl);
                Assert.Contains("[price] float", ddl);

                // DropColumn takes the column name first, then the table.
                db.DropColumn("price", "items", 10);
                Assert.Equal(new[] { "id", "name" }, db.GetColumns("items").Select(c => c.Name));

                db.DropTable("items", 10);
                Assert.Empty(db.GetTables());
            }
        }

        [Fact]
        public void Views()
        {
            using (DataBase db = OpenWithItems("viewsjob"))
            {
                db.ExecuteSqlNoQuery("CREATE VIEW [cheap] AS SELECT [name] FROM [items] WHERE [price] < 3", 10);

                Assert.Equal(new[] { "cheap" }, db.GetViews());
                // For views, the DDL is exactly the CREATE text that was executed.
                Assert.Equal("CREATE VIEW [cheap] AS SELECT [name] FROM [items] WHERE [price] < 3", db.GetDDL("cheap", DDLObjectTypes.View));
                Assert.Equal("tea", db.ExecuteSqlQuery("SELECT * FROM [cheap]", 10).Rows[0]["name"]);
                db.DropView("cheap", 10);
                Assert.Empty(db.GetViews());
            }
        }

        [Fact]
        public void StoredProcedures()
        {
            // No items table exists in this database, yet creating a procedure that selects from
            // it succeeds; the procedure is never run.
            using (DataBase db = m_server.Open("proceduresjob"))
            {
                const string procedure = "CREATE PROCEDURE [list_items] AS\r\nBEGIN\r\n    SELECT * FROM [items]\r\nEND";
                db.ExecuteSqlNoQuery(procedure, 10);

                Assert.Equal(new[] { "list_items" }, db.GetStoredProcedures());
                // The stored text, CRLF line breaks included, must come back unchanged.
                Assert.Equal(procedure, db.GetDDL("list_items", DDLObjectTypes.StoredProcedure));
                db.RenameStoredProcedure("list_items", "all_items", 10);
                Assert.Equal(new[] { "all_items" }, db.GetStoredProcedures());
                db.DropStoredProcedure("all_items", 10);
                Assert.Empty(db.GetStoredProcedures());
            }
        }

        [Fact]
        public void Triggers()
        {
            using (DataBase db = OpenWithItems("triggersjob"))
            {
                const string trigger = "CREATE TRIGGER [items_changed] ON [items] AFTER UPDATE AS\r\nBEGIN\r\n    SET NOCOUNT ON\r\nEND";
                db.ExecuteSqlNoQuery(trigger, 10);

                // GetTriggers returns a DataTable whose Name column holds the trigger names.
                Assert.Equal(new object[] { "items_changed" }, db.GetTriggers(10).Rows.Cast<DataRow>().Select(r => r["Name"]));
                Assert.Equal(trigger, db.GetDDL("items_changed", DDLObjectTypes.Trigger));
                db.DropTrigger("items_changed", 10);
                // With no triggers left, GetTriggers returns null rather than an empty table.
                Assert.Null(db.GetTriggers(10));
            }
        }

        [Fact]
        public void BackupWritesTheFile()
        {
            // The backup goes to a unique temp file, and finally removes it even when an assertion
            // fails.
            string backup = Path.Combine(Path.GetTempPath(), "backupjob-" + Guid.NewGuid().ToString("N") + ".bak");
            try
            {
                // The connection is disposed before the file size is checked.
                using (DataBase db = OpenWithItems("backupjob"))
                    db.BackupDatabase(backup, 10);

                Assert.True(new FileInfo(backup).Length > 0);
            }
            finally
            {
                File.Delete(backup);
            }
        }
    }
}
