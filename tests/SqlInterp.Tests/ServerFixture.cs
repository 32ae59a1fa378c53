using Xunit;
using StandIn = SqlServerStandIn.SqlServerStandIn;

namespace SqlInterp.Tests;

// One in-process SQL Server stand-in (stubs/SqlServer) for the whole test assembly. Use it so:
//   [Collection("server")]
//   public class InterpreterTests(ServerFixture server)
//   {
//       [Fact] public async Task X() { await using var c = await Conn.OpenAsync(server.NewDatabase()); … }
//   }
// NewDatabase() adds an empty user database with a name of its own and gives its connection string,
// so a test's tables and modules meet no other test's; ConnectionString() is the shared Demo database.
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

public sealed class ServerFixture : IDisposable
{
    private int _databases;

    public StandIn Server { get; } = new(0, "Demo");

    public string ConnectionString(string database = null) => Server.ConnectionString(database);

    public string NewDatabase()
    {
        string name = "Test" + Interlocked.Increment(ref _databases);
        Server.Engine.AddDatabase(name);
        return Server.ConnectionString(name);
    }

    public void Dispose() => Server.Dispose();
}
