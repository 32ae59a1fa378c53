// Stand-in for SQL Server: the TDS endpoint on 127.0.0.1 that tests start in-process and the console
// program runs; every connection gets its own Session over the one shared SqlEngine.
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn.Tds;

namespace SqlServerStandIn;

public sealed class SqlServerStandIn : IDisposable
{
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<TdsConnection> _connections = [];
    private int _spid = 50;

    public int Port { get; }
    public SqlEngine Engine { get; }

    /// <summary>Listens on 127.0.0.1 at port (0 = any free port).</summary>
    public SqlServerStandIn(int port = 0, string defaultDatabase = "Demo")
    {
        Engine = new SqlEngine(defaultDatabase);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    /// <summary>
    /// The login takes any user and password here, while SQL Server checks them.
    /// </summary>
    public string ConnectionString(string? database = null) =>
        $"Server=127.0.0.1,{Port};User ID=sa;Password=StandIn#1;Encrypt=False;TrustServerCertificate=True;Connect Timeout=5;Initial Catalog={database ?? Engine.DefaultDatabase}";

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            client.NoDelay = true;
            var c = new TdsConnection(client, Engine, () => Interlocked.Increment(ref _spid));
            lock (_connections) _connections.Add(c);
            _ = Task.Run(async () =>
            {
                await c.RunAsync(_stop.Token);
                lock (_connections) _connections.Remove(c);
            });
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        TdsConnection[] open;
        lock (_connections) open = [.. _connections];
        foreach (var c in open) c.Dispose();
    }
}
