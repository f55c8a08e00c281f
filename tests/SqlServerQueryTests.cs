/*
 * Covers connecting, listing and switching databases, non-query execution and queries through
 * DataBase against the shared server. Failures surface as SqlException from the client library. A
 * query with no rows returns null rather than an empty table.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SqlExecNet.Model.DL;
using Xunit;

namespace SqlExecNet.Tests
{
    /// <summary>
    /// Connect, databases, SQL execute and SQL query jobs, through DataBase against the stand-in.
    /// </summary>
    [Collection("SqlServer")]
    public class SqlServerQueryTests
    {
        private readonly SqlServerFixture m_server;

        public SqlServerQueryTests(SqlServerFixture server)
        {
            m_server = server;
        }

        [Fact]
        public void ConnectShowsTheServerVersion()
        {
            using (var db = new DataBase())
            {
                string info;
                Assert.True(db.OpenConnection(m_server.ConnectionData("connectjob"), out info));

                // The info out value carries the server's version text; only its start is checked.
                Assert.StartsWith("SQL Server stand-in on SQLite 3.", info);
                Assert.True(db.IsConnectionOpen);
            }
        }

        [Fact]
        public void ConnectWhereNothingListensThrows()
        {
            // A port freed just before use gives a loopback address with nothing listening, and
            // the three-second timeout keeps the failing connect short.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var data = m_server.ConnectionData("connectjob");
            data.Server = "127.0.0.1," + ((IPEndPoint)probe.LocalEndpoint).Port;
            data.Timeout = 3;
            probe.Stop();

            using (var db = new DataBase())
            {
                string info;
                // For this failure OpenConnection throws instead of returning false.
                Assert.Throws<SqlException>(() => db.OpenConnection(data, out info));
            }
        }

        [Fact]
        public void ListDatabasesAndSwitch()
        {
            // Two connections to different databases on one server; the inner one is disposed
            // before the list is read.
            using (DataBase db = m_server.Open("switchone"))
            {
                db.ExecuteSqlNoQuery("CREATE TABLE [first] ([id] int NOT NULL PRIMARY KEY)", 10);
                using (DataBase other = m_server.Open("switchtwo"))
                    other.ExecuteSqlNoQuery("CREATE TABLE [second] ([id] int NOT NULL PRIMARY KEY)", 10);

                // Other tests' databases may also be listed, so only membership is checked.
                var names = db.GetDatabases().Rows.Cast<DataRow>().Select(r => r["name"].ToString()).ToList();
                Assert.Contains("master", names);
                Assert.Contains("switchone", names);

                // Switching means closing and reopening with new ConnectionData. After reopening,
                // only switchtwo's table is visible.
                db.CloseConnection();
                Assert.False(db.IsConnectionOpen);
                string info;
                db.OpenConnection(m_server.ConnectionData("switchtwo"), out info);

                Assert.Equal(new[] { "second" }, db.GetTables());
            }
        }

        [Fact]
        public void ExecuteReportsRowsAndErrors()
        {
            using (DataBase db = m_server.Open("executejob"))
            {
                db.ExecuteSqlNoQuery("CREATE TABLE [items] ([id] int NOT NULL PRIMARY KEY, [name] nvarchar(50) NULL)", 10);

                // ExecuteSqlNoQuery returns the affected row count: 2 for the two-row insert, 1
                // for the delete.
                Assert.Equal(2, db.ExecuteSqlNoQuery("INSERT INTO [items] VALUES (1, 'one'), (2, 'two')", 10));
                Assert.Equal(1, db.ExecuteSqlNoQuery("DELETE FROM [items] WHERE [id] = 2", 10));
                // An unknown table raises SqlException whose message names the table.
                var ex = Assert.Throws<SqlException>(() => db.ExecuteSqlNoQuery("INSERT INTO [missing] VALUES (1)", 10));
                Assert.Contains("missing", ex.Message);
            }
        }

        [Fact]
        public void QueryReturnsRowsOrNull()
        {
            using (DataBase db = m_server.Open("queryjob"))
            {
                db.ExecuteSqlNoQuery("CREATE TABLE [prices] ([id] int NOT NULL PRIMARY KEY, [name] nvarchar(50) NULL, [price] float NULL)", 10);
                db.ExecuteSqlNoQuery("INSERT INTO [prices] VALUES (1, 'tea', 2.5), (2, NULL, 4)", 10);

                DataTable table = db.ExecuteSqlQuery("SELECT [id], [name], [price] FROM [prices] ORDER BY [id]", 10);

                Assert.Equal(new[] { "id", "name", "price" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(2, table.Rows.Count);
                // Values come back typed: int for id, double for price (the stored 4 reads as
                // 4.0), and DBNull for the NULL name.
                Assert.Equal(1, table.Rows[0]["id"]);
                Assert.Equal("tea", table.Rows[0]["name"]);
                Assert.Equal(2.5, table.Rows[0]["price"]);
                Assert.Equal(System.DBNull.Value, table.Rows[1]["name"]);
                Assert.Equal(4.0, table.Rows[1]["price"]);
                // A query matching no rows returns null.
                Assert.Null(db.ExecuteSqlQuery("SELECT [id] FROM [prices] WHERE [id] > 5", 10));
            }
        }
    }
}
