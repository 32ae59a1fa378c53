// Stand-in for SQL Server: one client connection speaking TDS 7.4 (placeholder while the layer is written).
using System.Net.Sockets;

namespace SqlServerStandIn.Tds;

internal sealed class TdsConnection(TcpClient client, SqlEngine engine, Func<int> nextSpid) : IDisposable
{
    public Task RunAsync(CancellationToken stop) { _ = engine; _ = nextSpid; return Task.CompletedTask; }
    public void Dispose() => client.Dispose();
}
