using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WhatsAppClientApp.Classes.Data;
using WhatsAppClientApp.Classes.Helpers;

/// <summary>Starts a stand-in from stubs/ on a free port and stops it by its process id.</summary>
public sealed class StandIn : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    private readonly Process _process;
    public int Port { get; }

    public StandIn(string program, string arguments, int port = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _process = Process.Start(new ProcessStartInfo(program, string.Format(arguments, Port, Root)) { UseShellExecute = false });
        for (var until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
        {
            try { using (new TcpClient("127.0.0.1", Port)) return; }
            catch (SocketException) when (DateTime.Now < until) { }
        }
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
    }

    /// <summary>Waits until the log holds one more line with the text than it had before.</summary>
    public static void WaitForLog(string text, Action action)
    {
        Func<int> count = () => File.Exists(AppLogger.LogFilePath) ? File.ReadAllLines(AppLogger.LogFilePath).Count(l => l.Contains(text)) : 0;
        int before = count();
        action();
        for (var until = DateTime.Now.AddSeconds(30); count() == before; Thread.Sleep(200))
        {
            if (DateTime.Now > until) throw new TimeoutException("No log line: " + text);
        }
    }
}

/// <summary>The SQL Server stand-in with a new database, installed once by the program's SqlDbConnector.</summary>
public sealed class Database : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    private readonly StandIn _server;
    public string ConnectionString { get; }
    public SqlDbConnector Connector { get; private set; }

    public Database() : this(true) { }

    /// <summary>Without install, the program's objects are not there yet.</summary>
    internal Database(bool install)
    {
        _server = new StandIn("dotnet", "{1}/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll {0} " + _file);
        ConnectionString = $"Data Source=127.0.0.1,{_server.Port};Initial Catalog=ERP;User ID=sa;Password=sa";
        if (install) Install();
    }

    public void Install()
    {
        StandIn.WaitForLog("Database initialization script executed successfully.", () => Connector = new SqlDbConnector(ConnectionString));
    }

    public object Sql(string sql, params object[] values)
    {
        using (var connection = new SqlConnection(ConnectionString))
        using (var command = new SqlCommand(sql, connection))
        {
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            connection.Open();
            return command.ExecuteScalar();
        }
    }

    /// <summary>Inserts an ERP document and returns its ID.</summary>
    public Guid Insert(string table, int typeCode, string number, string phone)
    {
        Sql($"INSERT INTO {table} (TypeCode, Number, Phone, Amount) VALUES (@p0, @p1, @p2, @p3)", typeCode, number, phone, 25);
        return (Guid)Sql($"SELECT ID FROM {table} WHERE Number = @p0", number);
    }

    /// <summary>Marks every queued row sent, so that a test sees only its own.</summary>
    public void ClearOutbox() => Sql("UPDATE MAPostOutBox SET IsSent = 1");

    public void Dispose()
    {
        _server.Dispose();
        File.Delete(_file);
    }
}

[Xunit.CollectionDefinition("Database")]
public class DatabaseCollection : Xunit.ICollectionFixture<Database> { }
