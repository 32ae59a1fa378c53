/*
 * Each run opens its own connection, builds an Interpreter over it, applies the test's hooks
 * before RunBatchAsync starts, and disposes the connection once the awaited result is back.
 * Because everything happens inside that one call, OnStop and OnError can run queries on the same
 * paused session. RunOutput gathers result sets, printed messages, error numbers and whether the
 * batch was aborted. Stops report 1-based lines within the batch.
 */
using SqlInterp;
using Xunit;

namespace SqlInterp.Tests;

// The interpreter's batch jobs (run, breakpoints, stepping, watches, error pauses, queries while paused, moving
// the next statement, TRY/CATCH) through Conn and Interpreter against the in-process SQL Server stand-in, then
// the rules of the batch language those jobs rest on.
[Collection("server")]
public class InterpreterTests(ServerFixture server)
{
    private async Task<T> With<T>(Func<Interpreter, Task<T>> run)
    {
        // The connection is disposed only after run completes, so hooks that query it during the
        // batch still have it.
        await using var c = await Conn.OpenAsync(server.ConnectionString());
        return await run(await Interpreter.CreateAsync(c));
    }

    private Task<RunOutput> Run(string batch, Action<Interpreter> setup = null) =>
        With(it => { setup?.Invoke(it); return it.RunBatchAsync(batch); });

    [Fact]
    public async Task ABatchRunsToItsEnd()
    {
        var o = await Run("""
            DECLARE @i int = 0, @s nvarchar(20) = N'';
            WHILE @i < 3
            BEGIN
                SET @i += 1;
                SET @s = @s + CAST(@i AS nvarchar(2));
            END
            PRINT @s;
            SELECT @i AS i, @s AS s;
            SET @i = @i / 0;
            PRINT N'after';
            """);
        // The loop builds "123" before the single SELECT row. Dividing by zero ends only that
        // statement, so the final PRINT still runs and the run is not aborted.
        Assert.Equal("3 | 123", Assert.Single(o.Results).Render());
        Assert.Equal(["123", "after"], o.Messages);
        Assert.Equal([8134], o.Errors);
        Assert.False(o.Aborted);
    }

    [Fact]
    public async Task BreakpointsStopWithAndWithoutACondition()
    {
        var stops = new List<(int Line, string Reason, object I)>();
        await Run("""
            DECLARE @i int = 0;
            WHILE @i < 5
                SET @i += 1;
            PRINT @i;
            """, it =>
        {
            it.Breakpoints.Add(new Breakpoint("", 3, "@i = 2"));
            it.Breakpoints.Add(new Breakpoint("", 4));
            // Returning StepMode.Run resumes until the next breakpoint.
            it.OnStop = s => { stops.Add((s.Line, s.Reason, Sql.Format(s.Var("@i")))); return Task.FromResult(StepMode.Run); };
        });
        Assert.Equal([(3, "breakpoint", (object)"2"), (4, "breakpoint", "5")], stops);

        // A condition that ends its own batch leaves the session's XACT_ABORT on.
        var o = await Run("SET XACT_ABORT ON;\nPRINT 1;\nSELECT @@OPTIONS & 16384 AS xa;",
            it => it.Breakpoints.Add(new Breakpoint("", 2, "CAST(N'x' AS int) = 1")));
        // The failing condition does not end the user's batch, so the SELECT runs and still sees
        // the bit set.
        Assert.Equal("16384", Assert.Single(o.Results).Render());
    }

    [Fact]
    public async Task StepIntoStopsAtEachStatementWithTheChangedVariables()
    {
        var stops = new List<string>();
        var o = await Run("""
            DECLARE @a int = 1;
            SET @a = @a + 1;
            DECLARE @b varchar(10) = CAST(@a * 10 AS varchar(10));
            PRINT @b;
            """, it =>
        {
            it.Mode = StepMode.Into;
            it.OnStop = s => { stops.Add($"{s.Line}:{string.Join(",", s.Changed)}"); return Task.FromResult(StepMode.Into); };
        });
        Assert.Equal(["1:", "2:@a", "3:@a", "4:@b"], stops);
        Assert.Equal(["20"], o.Messages);
    }

    [Fact]
    public async Task AWatchWithAConditionArmsAStop()
    {
        var reasons = new List<string>();
        await Run("""
            DECLARE @i int = 0;
            WHILE @i < 4
            BEGIN
                SET @i = @i + 1;
                PRINT @i;
            END
            """, it =>
        {
            it.Watches.Add(new Watch("@i", "@i >= 3"));
            it.OnStop = s => { reasons.Add($"{s.Line} {s.Reason}"); return Task.FromResult(StepMode.Run); };
        });
        Assert.Equal(["5 @i changed: 2 -> 3", "5 @i changed: 3 -> 4"], reasons);
    }

    [Theory]
    [InlineData(ErrorAction.AsSqlServer, "r=-1", new[] { 8134 })]
    [InlineData(ErrorAction.Skip, "r=-1", new int[0])]
    [InlineData(ErrorAction.Retry, "r=5", new int[0])]
    public async Task AnErrorPausesAndTheHostDecides(ErrorAction action, string message, int[] errors)
    {
        var pauses = new List<string>();
        var o = await With(it =>
        {
            it.OnError = async e =>
            {
                pauses.Add($"{e.Number} line {e.Line}: {e.Text}");
                // Before a retry the cause is mended in the paused frame.
                if (action == ErrorAction.Retry && pauses.Count == 1) await it.RunQueryAsync("SET @d = 2;");
                return action;
            };
            return it.RunBatchAsync("""
                DECLARE @d int = 0, @r int = -1;
                SET @r = 10 / @d;
                PRINT 'r=' + CAST(@r AS varchar(10));
                """);
        });
        // The pause gives the error number, the 1-based batch line and that statement's text.
        Assert.Equal("8134 line 2: SET @r = 10 / @d;", pauses[0]);
        Assert.Single(pauses);
        Assert.Equal([message], o.Messages);
        Assert.Equal(errors, o.Errors);
    }

    [Fact]
    public async Task AQueryWhilePausedSeesAndSetsTheFrameVariables()
    {
        QueryResult q = null;
        var o = await With(it =>
        {
            it.Breakpoints.Add(new Breakpoint("", 2));
            it.OnStop = async s =>
            {
                // The query runs in the paused frame, so it reads and changes @x from 1 to 42. Its
                // SELECT yields 84, and its PRINT goes to the query's output, not the batch's.
                q = await it.RunQueryAsync("SET @x = @x + 41; SELECT @x * 2 AS y; PRINT N'set';");
                return StepMode.Run;
            };
            return it.RunBatchAsync("DECLARE @x int = 1;\nPRINT @x;");
        });
        Assert.Equal("84", Assert.Single(q.Results).Render());
        Assert.Equal(["set"], q.Messages);
        Assert.Empty(q.Errors);
        Assert.Equal(["42"], o.Messages);
    }

    [Fact]
    public async Task SetNextStatementSkipsAhead()
    {
        var o = await With(it =>
        {
            it.Breakpoints.Add(new Breakpoint("", 2));
            it.OnStop = s => { it.SetNextStatement(s.Frame, 4); return Task.FromResult(StepMode.Run); };
            return it.RunBatchAsync("DECLARE @n int = 1;\nSET @n = 2;\nSET @n = 3;\nPRINT @n;");
        });
        Assert.Equal(["1"], o.Messages);
    }

    [Fact]
    public async Task ACatchBlockReadsTheErrorAndTheClientGetsNone()
    {
        var o = await Run("""
            DECLARE @e int, @m nvarchar(200), @l int;
            BEGIN TRY
                PRINT N'in try';
                THROW 50001, N'custom failure', 3;
                PRINT N'not reached';
            END TRY
            BEGIN CATCH
                SELECT @e = ERROR_NUMBER(), @m = ERROR_MESSAGE(), @l = ERROR_LINE();
            END CATCH
            PRINT CONCAT(@e, N' ', @m, N' at ', @l);
            """);
        Assert.Equal(["in try", "50001 custom failure at 4"], o.Messages);
        Assert.Empty(o.Errors);
        Assert.False(o.Aborted);
    }

    // ── Error paths of the jobs ─────────────────────────────────────────────────

    [Fact]
    public async Task AnUnknownVariableAbortsTheBatch()
    {
        // Error 137 for an undeclared variable ends the whole batch, so the second PRINT never
        // runs and Aborted is true.
        var o = await Run("PRINT N'first';\nSET @nope = 1;\nPRINT N'second';");
        Assert.Equal(["first"], o.Messages);
        Assert.Equal([137], o.Errors);
        Assert.True(o.Aborted);
    }

    [Fact]
    public async Task ABatchThatDoesNotParseIsRefusedBeforeAnythingRuns()
    {
        // A parse failure throws before running, and the message names the failing line.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Run("PRINT N'x';\nSET @a = ;"));
        Assert.Contains("line 2", e.Message);
    }

    [Fact]
    public async Task ABatchThatOnlyPrintsGivesItsMessages()
    {
        var o = await Run("PRINT N'one';\nPRINT 2;");
        Assert.Equal(["one", "2"], o.Messages);
        Assert.Empty(o.Results);
        Assert.Empty(o.Errors);
    }

    // ── Rules the jobs rest on ──────────────────────────────────────────────────

    // A variable is carried from statement to statement as a literal and read back with its declared type, so
    // every type must survive the trip unchanged.
    [Theory]
    [InlineData("int", "-5", "-5")]
    [InlineData("bigint", "5000000000", "5000000000")]
    [InlineData("smallint", "-3", "-3")]
    [InlineData("tinyint", "200", "200")]
    [InlineData("bit", "1", "True")]
    [InlineData("decimal(10,3)", "1234.5", "1234.500")]
    [InlineData("numeric(38,0)", "-99999999999999999999999999999999999999", "-99999999999999999999999999999999999999")]
    [InlineData("money", "-1.25", "-1.2500")]
    [InlineData("smallmoney", "3.5", "3.5000")]
    [InlineData("float", "-0.1", "-0.1")]
    [InlineData("real", "1.5", "1.5")]
    [InlineData("nvarchar(10)", "N'héllo''s'", "héllo's")]
    [InlineData("varchar(max)", "'max'", "max")]
    [InlineData("nchar(4)", "N'ab'", "ab  ")]
    [InlineData("datetime", "'2024-02-29T13:14:15.500'", "2024-02-29T13:14:15.5000000")]
    [InlineData("smalldatetime", "'2024-02-29 13:14'", "2024-02-29T13:14:00.0000000")]
    [InlineData("datetime2(7)", "'2024-02-29T13:14:15.1234567'", "2024-02-29T13:14:15.1234567")]
    [InlineData("date", "'2024-02-29'", "2024-02-29T00:00:00.0000000")]
    [InlineData("time(7)", "'13:14:15.1234567'", "13:14:15.1234567")]
    [InlineData("datetimeoffset(7)", "'2024-02-29T13:14:15+02:00'", "2024-02-29T13:14:15.0000000+02:00")]
    [InlineData("uniqueidentifier", "'6f9619ff-8b86-d011-b42d-00c04fc964ff'", "6f9619ff-8b86-d011-b42d-00c04fc964ff")]
    [InlineData("varbinary(4)", "0x0102", "0x0102")]
    public async Task AVariableKeepsItsValueAndTypeAcrossStatements(string type, string literal, string expected)
    {
        object seen = null;
        // The SET makes @v go through the literal round trip once. The breakpoint on the PRINT
        // reads it after the SELECT has returned it.
        var o = await Run($"DECLARE @v {type} = {literal};\nSET @v = @v;\nSELECT @v AS v;\nPRINT N'end';", it =>
        {
            it.Breakpoints.Add(new Breakpoint("", 4));
            it.OnStop = s => { seen = s.Var("@v"); return Task.FromResult(StepMode.Run); };
        });
        var rs = Assert.Single(o.Results);
        Assert.Equal(expected, Sql.Format(rs.Rows[0][0]));
        // The reported type name drops the length or precision, and numeric comes back as decimal.
        Assert.Equal(type.Split('(')[0].Replace("numeric", "decimal"), rs.Types[0]);
        Assert.Equal(expected, Sql.Format(seen));
    }

    // How far an error reaches decides what still runs and whether the run counts as aborted.
    [Theory]
    [InlineData("SET @x = 1 / 0;", new[] { 8134 }, false, "after")]                    // ends the statement
    [InlineData("SET @x = 'abc' + 1;", new[] { 245 }, true, null)]                     // ends the batch
    [InlineData("THROW 50010, N'stop', 1;", new[] { 50010 }, true, null)]               // THROW outside TRY
    [InlineData("RAISERROR(N'bad %d', 16, 1, 7);", new[] { 50000 }, false, "after")]   // severity 11-16
    [InlineData("RAISERROR(N'note %s', 10, 1, N'x');", new int[0], false, "note x|after")] // severity <= 10: a message
    [InlineData("SET @x = CAST('2024-13-45' AS date);", new[] { 241 }, true, null)]    // date conversion
    [InlineData("SET XACT_ABORT ON;\nSET @x = 1 / 0;", new[] { 8134 }, true, null)]    // XACT_ABORT: any error ends the batch
    [InlineData("BEGIN TRY SET @x = nosuch; END TRY BEGIN CATCH PRINT N'caught'; END CATCH", new[] { 207 }, true, null)] // name errors pass a TRY
    public async Task AnErrorEndsTheStatementOrTheBatch(string statement, int[] errors, bool aborted, string messages)
    {
        // The final PRINT shows whether execution went on past the tested statement. Severity 10
        // RAISERROR becomes a plain message, and name error 207 skips the CATCH and aborts.
        var o = await Run($"DECLARE @x int;\n{statement}\nPRINT N'after';");
        Assert.Equal(errors, o.Errors);
        Assert.Equal(aborted, o.Aborted);
        Assert.Equal(messages?.Split('|') ?? [], o.Messages);
    }

    [Fact]
    public async Task SessionOptionsSetInTheBatchStayForTheConnection()
    {
        await using var c = await Conn.OpenAsync(server.ConnectionString());
        var it = await Interpreter.CreateAsync(c);
        await it.RunBatchAsync("SET NOCOUNT ON;\nSET XACT_ABORT ON;\nSET LOCK_TIMEOUT 1500;");
        // The same connection is queried directly after the batch, which shows that NOCOUNT,
        // XACT_ABORT and the lock timeout set inside the batch are still in force.
        var row = (await c.RunAsync("SELECT @@OPTIONS & (512 | 16384), @@LOCK_TIMEOUT;")).UserResults[0].Rows[0];
        Assert.Equal([512 | 16384, 1500], row.Select(Sql.ToInt));
    }
}
