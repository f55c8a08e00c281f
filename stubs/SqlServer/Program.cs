// Stand-in for Microsoft SQL Server. No SQL Server runs on these machines and no registry serves one,
// so the program's SQL Server jobs run against this small listener: it speaks TDS on 127.0.0.1 only
// and hands the SQL to SQLite, one database file per database in the data folder.
// Start: dotnet run --project stubs/SqlServer -- <port> <data folder>
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: SqlServer <port> <data folder>");
            return 2;
        }
        var databases = new DatabaseFolder(args[1]);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, databases in {databases.Folder}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, databases).Run()) { IsBackground = true }.Start();
        }
    }
}
