/*
 * Shared xUnit fixture that runs the SqlServer process from stubs for the tests. It picks a free
 * port and walks up from the test binaries to the solution root. It then launches the built DLL
 * through dotnet, passing the port and a fresh temp data folder, and blocks until the process
 * prints its first line. ConnectionData and Open give tests a SQL login aimed at that port;
 * Dispose kills the process, then removes the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SqlExecNet.Model.DL;
using Xunit;

namespace SqlExecNet.Tests
{
    /// <summary>
    /// Starts the built SQL Server stand-in (stubs/SqlServer) on a free loopback port with a fresh
    /// data folder, and stops it afterwards.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly Process m_process;
        private readonly string m_dataFolder = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + Guid.NewGuid().ToString("N"));

        public SqlServerFixture()
        {
            // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so
            // the server process can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The tests run from tests/bin/<configuration>/net48; the stand-in is built beside them.
            var testFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo root = testFolder;
            // Climbs parent folders until one holds SqlExecNet.sln. The test folder's parent name,
            // which is the build configuration, selects the matching build of the server.
            while (!File.Exists(Path.Combine(root.FullName, "SqlExecNet.sln")))
                root = root.Parent;
            string server = Path.Combine(root.FullName, "stubs", "SqlServer", "bin", testFolder.Parent.Name, "net10.0", "SqlServer.dll");

            m_process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\"", server, Port, m_dataFolder))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the server writes a line. Null means its output closed, i.e. the
            // process ended before announcing readiness.
            if (m_process.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("The SQL Server stand-in did not start: " + server);
        }

        public int Port { get; private set; }

        public ConnectionData ConnectionData(string database)
        {
            // "host,port" is the SQL Server client syntax for an explicit TCP port.
            return new ConnectionData { Server = "127.0.0.1," + Port, Database = database, Username = "sa", Password = "secret", Timeout = 10 };
        }

        /// <summary>
        /// Connects as CtrlDatabaseManager does: a new DataBase, then OpenConnection.
        /// </summary>
        internal DataBase Open(string database)
        {
            var db = new DataBase();
            string info;
            Assert.True(db.OpenConnection(ConnectionData(database), out info));
            return db;
        }

        public void Dispose()
        {
            // Waiting for exit after Kill lets the process release its files before the data
            // folder is deleted.
            m_process.Kill();
            m_process.WaitForExit();
            Directory.Delete(m_dataFolder, true);
        }
    }

    /// <summary>
    /// Every class marked [Collection("SqlServer")] shares one fixture instance, so a single server
    /// process serves them all.
    /// </summary>
    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
