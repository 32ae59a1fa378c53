using SqlDebugger.App.Models;
using SqlDebugger.App.ViewModels;
using Xunit;
using StandIn = SqlServerStandIn.SqlServerStandIn;

namespace SqlDebugger.App.Tests;

// The connection dialog's test and database list against the in-process SQL Server stand-in.
public sealed class ConnectionViewModelTests : IDisposable
{
    readonly StandIn _server = new(0, "Sales");

    public void Dispose() => _server.Dispose();

    ConnectionViewModel Dialog(string server, string database = "") => new(new ConnectionInfo
    {
        Server = server, Database = database, Authentication = AuthenticationMode.SqlServer,
        UserName = "sa", Password = "StandIn#1", Encrypt = false, ConnectTimeout = 5,
    }, [], [], _ => { });

    [Fact]
    public async Task TestConnectionReportsTheServerAndDatabase()
    {
        // SqlClient takes a port as host, comma, port.
        var vm = Dialog($"127.0.0.1,{_server.Port}", "Sales");

        await vm.TestConnectionCommand.ExecuteAsync(null);

        Assert.True(vm.TestSucceeded, vm.TestResult);
        Assert.StartsWith("Connected to SQL Server ", vm.TestResult);
        Assert.EndsWith("database Sales.", vm.TestResult);
        Assert.False(vm.IsBusy);
    }

    [Fact]
    public async Task TheDatabaseListPutsUserDatabasesFirstAndKeepsTheTypedOne()
    {
        // Archive is typed but is not on the server; it stays in the list, first, and stays
        // selected.
        var vm = Dialog($"127.0.0.1,{_server.Port}", "Archive");

        await vm.LoadDatabasesCommand.ExecuteAsync(null);

        Assert.True(vm.TestSucceeded, vm.TestResult);
        // model and msdb are left out, so only the order of the other names is checked.
        Assert.Equal(["Archive", "Sales", "master", "tempdb"], vm.Databases.Where(d => d is not ("model" or "msdb")));
        Assert.Equal("Archive", vm.Database);
    }

    [Fact]
    public async Task AFailedConnectionShowsTheErrorInsteadOfThrowing()
    {
        int closedPort;
        // Port 0 lets the system pick a free port; the listener is disposed at the end of the
        // block, so nothing listens there when the dialog connects.
        using (var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0))
        {
            probe.Start();
            closedPort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        }
        var vm = Dialog($"127.0.0.1,{closedPort}");
        // One second keeps the failed attempt short.
        vm.ConnectTimeout = 1;

        await vm.TestConnectionCommand.ExecuteAsync(null);

        Assert.False(vm.TestSucceeded);
        Assert.False(string.IsNullOrWhiteSpace(vm.TestResult));
    }
}
