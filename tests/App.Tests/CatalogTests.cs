using System.Data.SqlTypes;
using SqlDebugger.App;
using SqlInterp;
using Xunit;
using StandIn = SqlServerStandIn.SqlServerStandIn;

namespace SqlDebugger.App.Tests;

/// <summary>The Object Explorer's catalog reads (CatalogQueries) through Conn against the SQL Server stand-in.</summary>
public class CatalogTests
{
    // bit columns arrive as SqlBoolean.
    private static bool On(object? v) => v is SqlBoolean b ? b.Value : Sql.ToInt(v) != 0;

    /// <summary>
    /// A second database with one object of each kind, read from a session whose own database is
    /// Demo, so the catalog read has to switch databases and come back.
    /// </summary>
    [Fact]
    public async Task ReadsAnotherDatabasesTablesViewsProceduresAndFunctionsThenGoesBack()
    {
        using var server = new StandIn(0, "Demo");
        server.Engine.AddDatabase("Shop");
        await using (var setup = await Conn.OpenAsync(server.ConnectionString("Shop")))
            foreach (var sql in new[]
            {
                "CREATE TABLE dbo.Orders (Id int IDENTITY(1,1) PRIMARY KEY, Customer nvarchar(50) NULL, Total numeric(10,2) NOT NULL);",
                "CREATE VIEW dbo.BigOrders AS SELECT Id, Total FROM dbo.Orders WHERE Total > 100;",
                "CREATE PROCEDURE dbo.AddOrder @customer nvarchar(50), @total numeric(10,2), @id int OUTPUT AS\n" +
                "BEGIN INSERT INTO dbo.Orders (Customer, Total) VALUES (@customer, @total); SET @id = SCOPE_IDENTITY(); END",
                "CREATE FUNCTION dbo.Net(@gross numeric(10,2)) RETURNS numeric(10,2) AS BEGIN RETURN @gross / 1.25; END",
            })
                Assert.Empty((await setup.RunAsync(sql)).Errors);

        await using var c = await Conn.OpenAsync(server.ConnectionString("Demo"));
        var shop = Assert.Single((await c.RunAsync(CatalogQueries.Databases)).UserResults[0].Rows, r => Sql.Format(r[0]) == "Shop");
        Assert.Equal((0, 1), (Sql.ToInt(shop[2]), Sql.ToInt(shop[3])));   // online, accessible

        // The session's current database is passed so the batch can switch back to it afterwards;
        // the DB_NAME check below depends on that.
        var read = await c.RunAsync(CatalogQueries.ForDatabase("Shop", c.Connection.Database));
        Assert.Empty(read.Errors);
        // The session is back in its own database.
        Assert.Equal("Demo", Sql.Format(await c.ScalarAsync("SELECT DB_NAME();")));

        // Object rows: [0] id, [1] schema, [2] name, [3] type. Type codes are two characters wide,
        // so a one-letter code arrives padded and needs Trim.
        var objects = read.UserResults[0].Rows.ToDictionary(o => Sql.Format(o[2]));
        Assert.Equal(["U", "V", "P", "FN"], new[] { "Orders", "BigOrders", "AddOrder", "Net" }.Select(n => Sql.Format(objects[n][3]).Trim()));
        Assert.All(objects.Values, o => Assert.Equal("dbo", Sql.Format(o[1])));
        Assert.Equal([0, 0], new[] { "AddOrder", "Net" }.Select(n => Sql.ToInt(objects[n][5])));   // definitions readable
        int Id(string name) => Sql.ToInt(objects[name][0]);

        // Column rows: [0] object id, [1] column id, [2] name, [3] type, [4] to [6] passed to
        // TypeText in that order, [7] nullable, [8] identity.
        string Column(object?[] x) => $"{Sql.Format(x[2])} {CatalogQueries.TypeText(Sql.Format(x[3]), Sql.ToInt(x[4]), Sql.ToInt(x[5]), Sql.ToInt(x[6]))}"
            + (On(x[7]) ? " null" : " not null") + (On(x[8]) ? " identity" : "");
        string[] ColumnsOf(int id) => read.UserResults[1].Rows.Where(x => Sql.ToInt(x[0]) == id).Select(Column).ToArray();
        // Rows have to come in column order; the expected arrays depend on it.
        Assert.Equal(["Id int not null identity", "Customer nvarchar(50) null", "Total numeric(10,2) not null"], ColumnsOf(Id("Orders")));
        Assert.Equal(["Id", "Total"], ColumnsOf(Id("BigOrders")).Select(x => x.Split(' ')[0]));

        // Key rows match a table by [0] and a column by [1], the column id of the column rows.
        var key = Assert.Single(read.UserResults[2].Rows, k => Sql.ToInt(k[0]) == Id("Orders"));
        var idColumn = read.UserResults[1].Rows.Single(x => Sql.ToInt(x[0]) == Id("Orders") && Sql.Format(x[2]) == "Id");
        Assert.Equal(Sql.ToInt(idColumn[1]), Sql.ToInt(key[1]));

        // Parameter rows: [0] object id, [1] name, [2] type, [3] to [5] passed to TypeText, [6]
        // output.
        string[] ParamsOf(int id) => read.UserResults[3].Rows.Where(p => Sql.ToInt(p[0]) == id).Select(p =>
            $"{Sql.Format(p[1])} {CatalogQueries.TypeText(Sql.Format(p[2]), Sql.ToInt(p[3]), Sql.ToInt(p[4]), Sql.ToInt(p[5]))}"
            + (On(p[6]) ? " output" : "")).ToArray();
        Assert.Equal(["@customer nvarchar(50)", "@total numeric(10,2)", "@id int output"], ParamsOf(Id("AddOrder")));
        // A scalar function's return value (parameter_id 0) is no parameter.
        Assert.Equal(["@gross numeric(10,2)"], ParamsOf(Id("Net")));
    }
}
