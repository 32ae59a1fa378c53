using Microsoft.Data.SqlClient;
using SqlInterp;
using Xunit;

namespace SqlInterp.Tests;

// What SqlClient gets from the SQL Server stand-in's TDS layer, through the library's Conn.
[Collection("server")]
public class TdsTests(ServerFixture server)
{
    private static readonly (string Sql, string Type, string Value)[] Values =
    [
        ("CAST(-5 AS int)", "int", "-5"),
        ("CAST(-5000000000 AS bigint)", "bigint", "-5000000000"),
        ("CAST(-3 AS smallint)", "smallint", "-3"),
        ("CAST(200 AS tinyint)", "tinyint", "200"),
        ("CAST(1 AS bit)", "bit", "True"),
        ("CAST(-99999999999999999999999999999999999999 AS numeric(38,0))", "decimal", "-99999999999999999999999999999999999999"),
        ("CAST(1234.5 AS decimal(10,3))", "decimal", "1234.500"),
        ("CAST(-1.2500 AS money)", "money", "-1.2500"),
        ("CAST(3.5 AS smallmoney)", "smallmoney", "3.5000"),
        ("CAST(-5.0000000000000000E-001 AS float)", "float", "-0.5"),
        ("CAST(1.5E+000 AS real)", "real", "1.5"),
        ("CAST(N'héllo' AS nvarchar(10))", "nvarchar", "héllo"),
        ("CAST('héllo' AS varchar(10))", "varchar", "héllo"),
        ("CAST(N'ab' AS nchar(4))", "nchar", "ab  "),
        ("CAST('ab' AS char(3))", "char", "ab "),
        ("CAST(N'max' AS nvarchar(max))", "nvarchar", "max"),
        ("CAST('max' AS varchar(max))", "varchar", "max"),
        ("CONVERT(datetime, '2024-02-29T13:14:15.500', 126)", "datetime", "2024-02-29T13:14:15.5000000"),
        ("CONVERT(smalldatetime, '2024-02-29T13:14:00.000', 126)", "smalldatetime", "2024-02-29T13:14:00.0000000"),
        ("CONVERT(datetime2(7), '2024-02-29T13:14:15.1234567', 126)", "datetime2", "2024-02-29T13:14:15.1234567"),
        ("CONVERT(date, '2024-02-29', 23)", "date", "2024-02-29T00:00:00.0000000"),
        ("CAST('13:14:15.1234567' AS time(7))", "time", "13:14:15.1234567"),
        ("CAST('2024-02-29T13:14:15.0000000+02:00' AS datetimeoffset(7))", "datetimeoffset", "2024-02-29T13:14:15.0000000+02:00"),
        ("CAST('6f9619ff-8b86-d011-b42d-00c04fc964ff' AS uniqueidentifier)", "uniqueidentifier", "6f9619ff-8b86-d011-b42d-00c04fc964ff"),
        ("CAST(0x0102 AS varbinary(4))", "varbinary", "0x0102"),
        ("CAST(0x0102 AS binary(4))", "binary", "0x01020000"),
        ("CAST(0x090807 AS varbinary(max))", "varbinary", "0x090807"),
        ("CAST(NULL AS int)", "int", "NULL"),
    ];

    [Fact]
    public async Task ValuesComeBackWithTheirDeclaredTypes()
    {
        await using var c = await Conn.OpenAsync(server.ConnectionString());
        var o = await c.RunAsync("SELECT " + string.Join(", ", Values.Select((v, i) => $"{v.Sql} AS c{i}")) + ";");
        Assert.Empty(o.Errors);
        var rs = Assert.Single(o.UserResults);
        Assert.Equal(Values.Select(v => v.Type), rs.Types);
        Assert.Equal(Values.Select(v => v.Value), Assert.Single(rs.Rows).Select(Sql.Format));
    }

    [Fact]
    public async Task AnErrorArrivesWithItsNumberClassStateAndLine()
    {
        await using var c = await Conn.OpenAsync(server.ConnectionString());
        var o = await c.RunAsync("PRINT N'before';\nSELECT 1 / 0 AS x;\nPRINT N'after';");
        var e = Assert.Single(o.Errors);
        Assert.Equal((8134, (byte)16, (byte)1, 2), (e.Number, e.Class, e.State, e.LineNumber));
        Assert.Equal(["before", "after"], o.Messages);
        Assert.Equal(1, Sql.ToInt(await c.ScalarAsync("SELECT 1;"))); // the connection stays usable
    }

    // A pooled connection is reset when reused: its session starts over in the database of its login.
    [Fact]
    public async Task APooledConnectionIsBackInItsLoginDatabase()
    {
        string cs = server.NewDatabase();
        await using (var c = await Conn.OpenAsync(cs)) Assert.Empty((await c.RunAsync("USE master;")).Errors);
        await using var again = await Conn.OpenAsync(cs);
        Assert.Equal(new SqlConnectionStringBuilder(cs).InitialCatalog, Sql.Format(await again.ScalarAsync("SELECT DB_NAME();")));
    }
}
