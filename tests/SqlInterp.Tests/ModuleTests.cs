/*
 * Tests that run T-SQL through the interpreter and check its results, errors, messages and pauses.
 * Each test calls Open, which makes a new database, runs the setup batches and returns a
 * connection, an interpreter on that connection and the connection string. The test then runs a
 * batch, usually with RunBatchAsync. OnStop callbacks record each pause and return the next
 * StepMode, and OnError callbacks choose an ErrorAction. Each connection is disposed by the test's
 * await using once Open returns it.
 */
using SqlInterp;
using Xunit;

namespace SqlInterp.Tests;

// The interpreter's jobs around procedures, functions, tables, transactions and cursors, through Conn and
// Interpreter against the in-process SQL Server stand-in; each test sets up its objects in a database of its own.
[Collection("server")]
public class ModuleTests(ServerFixture server)
{
    /// <summary>A fresh database with the setup batches run in it, and an interpreter on a connection to it.</summary>
    private async Task<(Conn Conn, Interpreter It, string Cs)> Open(params string[] setup)
    {
        // NewDatabase gives a database of its own on every call, so tests can create the same
        // names, such as dbo.R, without clashing.
        string cs = server.NewDatabase();
        var c = await Conn.OpenAsync(cs);
        foreach (var batch in setup)
            Assert.Empty((await c.RunAsync(batch)).Errors);
        return (c, await Interpreter.CreateAsync(c), cs);
    }

    private const string AddOne = """
        CREATE PROCEDURE dbo.AddOne @x int, @y int OUTPUT AS
        BEGIN
            SET @y = @x + 1;
            SET @y = @y * 10;
            RETURN @x;
        END
        """;

    [Fact]
    public async Task StepIntoOverAndOutOfAProcedureCopiesItsOutputAndReturnValueBack()
    {
        var (c, it, _) = await Open(AddOne);
        await using var _c = c;
        var stops = new List<string>();
        // One answer is dequeued per pause, so exactly four pauses are expected; a fifth would
        // make Dequeue throw on the empty queue.
        var answers = new Queue<StepMode>([StepMode.Into, StepMode.Over, StepMode.Out, StepMode.Run]);
        it.Mode = StepMode.Into;
        it.OnStop = s => { stops.Add($"{s.Object}:{s.Line}:{s.Depth}"); return Task.FromResult(answers.Dequeue()); };
        var o = await it.RunBatchAsync("DECLARE @r int, @o int;\nEXEC @r = dbo.AddOne 4, @o OUTPUT;\nSELECT @r AS r, @o AS o;");
        Assert.Equal(["(batch):2:0", "dbo.AddOne:3:1", "dbo.AddOne:4:1", "(batch):3:0"], stops);
        Assert.Equal("4 | 50", Assert.Single(o.Results).Render());
    }

    [Fact]
    public async Task StepIntoAScalarFunctionCalledInASelect()
    {
        var (c, it, _) = await Open("""
            CREATE FUNCTION dbo.Twice(@n int) RETURNS int AS
            BEGIN
                DECLARE @r int = @n * 2;
                RETURN @r;
            END
            """);
        await using var _c = c;
        var stops = new List<string>();
        it.Mode = StepMode.Into;
        it.OnStop = s => { stops.Add($"{s.Object}:{s.Line}:{s.Depth}"); return Task.FromResult(StepMode.Into); };
        var o = await it.RunBatchAsync("DECLARE @a int = 5;\nSELECT dbo.Twice(@a) AS t;");
        Assert.Equal(["(batch):1:0", "(batch):2:0", "dbo.Twice:3:1", "dbo.Twice:4:1"], stops);
        Assert.Equal("10", Assert.Single(o.Results).Render());
    }

    [Fact]
    public async Task AProcedureThatLeavesWithAnotherTransactionCountRaises266()
    {
        var (c, it, _) = await Open("CREATE PROCEDURE dbo.Opens AS BEGIN TRAN;");
        await using var _c = c;
        var o = await it.RunBatchAsync("EXEC dbo.Opens;\nSELECT @@TRANCOUNT AS tc;\nROLLBACK;");
        // The procedure returns with @@TRANCOUNT 1 after it was entered with 0. The error is
        // recorded, but the batch goes on: the SELECT sees 1, and the final ROLLBACK closes the
        // transaction.
        Assert.Equal([266], o.Errors);
        Assert.Equal("1", Assert.Single(o.Results).Render());
        Assert.False(o.Aborted);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RewindGoesBackToBeginTranWithTheRowsAndVariablesAsTheyWere(bool fromStop)
    {
        var (c, it, _) = await Open("CREATE TABLE dbo.Acc (id int PRIMARY KEY, bal int NOT NULL); INSERT dbo.Acc VALUES (1, 100);");
        await using var _c = c;
        int rewinds = 0;
        if (fromStop)
        {
            it.Breakpoints.Add(new Breakpoint("", 5));
            it.OnStop = s =>
            {
                if (rewinds++ == 0) it.RequestRewind();
                return Task.FromResult(StepMode.Run);
            };
        }
        else
            it.OnError = e => Task.FromResult(e.CanRewind && rewinds++ == 0 ? ErrorAction.Rewind : ErrorAction.Skip);
        var o = await it.RunBatchAsync("""
            DECLARE @k int = 0;
            BEGIN TRAN;
            SET @k += 1;
            UPDATE dbo.Acc SET bal = bal - 50 WHERE id = 1;
            INSERT dbo.Acc VALUES (1, 0);
            COMMIT;
            SELECT @k AS k, bal FROM dbo.Acc;
            """);
        Assert.Equal(2, rewinds);
        Assert.Equal("1 | 50", o.Results.Last().Render());
    }

    [Fact]
    public async Task EditWhilePausedKeepsTheStatementAndVariablesThenSaveAndLoadTheNewText()
    {
        var (c, it, cs) = await Open("""
            CREATE PROCEDURE dbo.Counter @n int OUTPUT AS
            BEGIN
                SET @n = @n + 1;
                SET @n = @n * 10;
            END
            """);
        await using var _c = c;
        const string edited = "CREATE PROCEDURE dbo.Counter @n int OUTPUT AS\nBEGIN\n    SET @n = @n + 2;\n    -- edited\n    SET @n = @n * 10;\nEND";
        var seen = new List<string>();
        it.Breakpoints.Add(new Breakpoint("dbo.Counter", 4));
        it.OnStop = s =>
        {
            it.Edit("dbo.Counter", edited);
            seen.Add($"{Interpreter.CurrentLine(s.Frame)}:{Sql.Format(s.Var("@n"))}");
            return Task.FromResult(StepMode.Run);
        };
        var o = await it.RunBatchAsync("DECLARE @v int = 0;\nEXEC dbo.Counter @v OUTPUT;\nSELECT @v AS v;");
        Assert.Equal(["5:1"], seen);
        // 10 is 1 * 10: the old +1 is not run again with the edited +2, and only the multiply runs
        // after the edit.
        Assert.Equal("10", Assert.Single(o.Results).Render());

        // The text is saved through another connection and loaded by a new interpreter on a third
        // one. The loaded source therefore comes from the database and not from it.
        await using (var other = await Conn.OpenAsync(cs))
            await it.SaveAsync(other, "dbo.Counter");
        await using var fresh = await Conn.OpenAsync(cs);
        var loaded = await (await Interpreter.CreateAsync(fresh)).LoadAsync("dbo.Counter");
        Assert.Equal(edited, loaded.Source);
    }

    [Fact]
    public async Task LoadingAnUnknownModuleSaysSo()
    {
        var (c, it, _) = await Open();
        await using var _c = c;
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => it.LoadAsync("dbo.Nope"));
        // Only the prefix is checked, and generated database names start with Test.
        Assert.StartsWith("dbo.Nope is not a T-SQL procedure or scalar function in database Test", e.Message);
    }

    [Fact]
    public async Task AFunctionRunPerRowAgreesWithTheServer()
    {
        var (c, it, _) = await Open(
            "CREATE TABLE dbo.Nums (n int); INSERT dbo.Nums VALUES (3), (1), (2);",
            "CREATE FUNCTION dbo.Sq(@x int) RETURNS int AS BEGIN IF @x > 2 RETURN @x * @x; RETURN @x + 10; END",
            "CREATE FUNCTION dbo.Ten() RETURNS int AS BEGIN RETURN 10; END");
        await using var _c = c;
        // The rows come back in ORDER BY n order. For n = 1 and n = 2 the IF fails and 1 + 10 = 11
        // and 2 + 10 = 12. For n = 3, 3 > 2 gives 9. In every row the two value fields match.
        var rows = await it.StepIntoFunctionPerRowAsync("SELECT n, dbo.Sq(n) AS s FROM dbo.Nums ORDER BY n;");
        Assert.Equal([new("1", "11", "11"), new("2", "12", "12"), new Interpreter.FunctionRow("3", "9", "9")], rows);
        // A function without parameters has no argument columns.
        Assert.Equal([new Interpreter.FunctionRow("", "10", "10")], await it.StepIntoFunctionPerRowAsync("SELECT dbo.Ten() AS t;"));
    }

    [Fact]
    public async Task ATempTableMadeInAProcedureLeavesTheCallersOfTheSameNameAlone()
    {
        var (c, it, _) = await Open("""
            CREATE PROCEDURE dbo.Fill AS
            BEGIN
                CREATE TABLE #t (x int);
                INSERT #t VALUES (42);
                SELECT x FROM #t;
            END
            """);
        await using var _c = c;
        // The caller's #t has the nvarchar column y, and the procedure makes its own #t with the
        // int column x.
        var o = await it.RunBatchAsync("CREATE TABLE #t (y nvarchar(10));\nINSERT #t VALUES (N'outer');\nEXEC dbo.Fill;\nSELECT y FROM #t;");
        Assert.Empty(o.Errors);
        // The procedure's SELECT reads its own 42 and the caller's SELECT still reads 'outer', so
        // neither table hides the other.
        Assert.Equal(["42", "outer"], o.Results.Select(r => r.Render()));
        // Running this batch should add exactly one warning.
        Assert.Single(it.Warnings);
        // After the batch only the caller's #t is left in tempdb, so the table made inside the
        // procedure is gone.
        Assert.Equal(1, Sql.ToInt(await c.ScalarAsync("SELECT COUNT(*) FROM tempdb.sys.objects WHERE name LIKE N'#t%';")));
    }

    [Fact]
    public async Task ACursorLoopFetchesEveryRow()
    {
        var (c, it, _) = await Open("CREATE TABLE dbo.Items (id int, name nvarchar(10)); INSERT dbo.Items VALUES (2, N'b'), (1, N'a'), (3, N'c');");
        await using var _c = c;
        var o = await it.RunBatchAsync("""
            DECLARE @id int, @name nvarchar(10), @all nvarchar(50) = N'';
            DECLARE c CURSOR LOCAL FAST_FORWARD FOR SELECT id, name FROM dbo.Items ORDER BY id;
            OPEN c;
            FETCH NEXT FROM c INTO @id, @name;
            WHILE @@FETCH_STATUS = 0
            BEGIN
                SET @all = @all + CAST(@id AS nvarchar(5)) + @name;
                FETCH NEXT FROM c INTO @id, @name;
            END
            CLOSE c;
            DEALLOCATE c;
            SELECT @all AS s, CURSOR_STATUS('local', 'c') AS st;
            """);
        // ORDER BY id yields 1a, 2b, 3c. CURSOR_STATUS gives -3 because the cursor was
        // deallocated.
        Assert.Equal("1a2b3c | -3", Assert.Single(o.Results).Render());
    }

    [Fact]
    public async Task ATryAroundACallCatchesTheErrorInsideTheProcedure()
    {
        var (c, it, _) = await Open("""
            CREATE PROCEDURE dbo.Fails AS
            BEGIN
                PRINT N'in';
                SELECT 1 / 0 AS x;
                PRINT N'not reached';
            END
            """);
        await using var _c = c;
        var o = await it.RunBatchAsync("""
            BEGIN TRY
                EXEC dbo.Fails;
            END TRY
            BEGIN CATCH
                SELECT ERROR_NUMBER() AS n, ERROR_PROCEDURE() AS p, ERROR_LINE() AS l;
            END CATCH
            """);
        Assert.Equal("8134 | dbo.Fails | 4", Assert.Single(o.Results).Render());
        // Only 'in' was printed, so the statement after the failing SELECT never ran. The CATCH
        // handled the error, so none is reported.
        Assert.Equal(["in"], o.Messages);
        Assert.Empty(o.Errors);
    }

    /// <summary>
    /// Each case gives the statement, the expected error number and whether the batch is aborted.
    /// 2627 is a primary-key violation, 515 a NULL into a NOT NULL column, and 208 and 207 an
    /// unknown table and column. Only the last two cases drop the PRINT.
    /// </summary>
    [Theory]
    [InlineData("INSERT dbo.R VALUES (2, N'b'), (1, N'dup');", 2627, false)]
    [InlineData("UPDATE dbo.R SET id = 1;", 2627, false)]
    [InlineData("INSERT dbo.R VALUES (3, N'c'), (4, NULL);", 515, false)]
    [InlineData("UPDATE dbo.R SET name = NULL WHERE id = 5;", 515, false)]
    [InlineData("INSERT dbo.Nope VALUES (1);", 208, true)]
    [InlineData("SELECT nope FROM dbo.R;", 207, true)]
    public async Task AFailingStatementLeavesNoPartialRowsAndTheTransactionOpen(string statement, int error, bool aborted)
    {
        var (c, it, _) = await Open("CREATE TABLE dbo.R (id int PRIMARY KEY, name nvarchar(10) NOT NULL); INSERT dbo.R VALUES (1, N'a'), (5, N'e');");
        await using var _c = c;
        var o = await it.RunBatchAsync("BEGIN TRAN;\n" + statement + "\nPRINT N'next';");
        Assert.Equal([error], o.Errors);
        Assert.Equal(aborted, o.Aborted);
        Assert.Equal(aborted ? [] : ["next"], o.Messages);
        var after = await c.RunAsync("SELECT @@TRANCOUNT AS tc, COUNT(*) AS n, SUM(id) AS ids, MIN(name) AS name FROM dbo.R;\nROLLBACK;");
        // The result means the transaction is still open, and the table holds only rows 1 and 5 (1
        // + 5 = 6) with minimum name 'a'. The valid rows of multi-row statements, such as (2, 'b')
        // or (3, 'c'), are not kept. The ROLLBACK above then closes the transaction.
        Assert.Equal("1 | 2 | 6 | a", Assert.Single(after.UserResults).Render());
    }

    [Fact]
    public async Task UnderXactAbortAnErrorRollsBackAndEndsTheBatch()
    {
        var (c, it, _) = await Open("CREATE TABLE dbo.R (id int PRIMARY KEY, name nvarchar(10) NOT NULL); INSERT dbo.R VALUES (1, N'a'), (5, N'e');");
        await using var _c = c;
        var o = await it.RunBatchAsync("SET XACT_ABORT ON;\nBEGIN TRAN;\nINSERT dbo.R VALUES (7, N'g');\nINSERT dbo.R VALUES (1, N'dup');\nPRINT N'next';");
        Assert.Equal([2627], o.Errors);
        Assert.True(o.Aborted);
        Assert.Empty(o.Messages);
        var after = await c.RunAsync("SELECT @@TRANCOUNT AS tc, COUNT(*) AS n, SUM(id) AS ids, MIN(name) AS name FROM dbo.R;");
        // @@TRANCOUNT is 0 and the ids still sum to 6, so the row 7 inserted before the error was
        // rolled back with it.
        Assert.Equal("0 | 2 | 6 | a", Assert.Single(after.UserResults).Render());
    }

    [Fact]
    public async Task UnderXactAbortACatchSeesAnUncommittableTransaction()
    {
        var (c, it, _) = await Open("CREATE TABLE dbo.R (id int PRIMARY KEY);");
        await using var _c = c;
        var o = await it.RunBatchAsync("""
            SET XACT_ABORT ON;
            BEGIN TRY
                BEGIN TRAN;
                INSERT dbo.R VALUES (1), (1);
            END TRY
            BEGIN CATCH
                SELECT XACT_STATE() AS xs, @@TRANCOUNT AS tc, ERROR_NUMBER() AS n;
                ROLLBACK;
            END CATCH
            SELECT @@TRANCOUNT AS tc, COUNT(*) AS n FROM dbo.R;
            """);
        // Inside CATCH, XACT_STATE is -1 with @@TRANCOUNT 1. After the ROLLBACK, no transaction
        // and no rows remain.
        Assert.Equal(["-1 | 1 | 2627", "0 | 0"], o.Results.Select(r => r.Render()));
        Assert.Empty(o.Errors);
    }

    [Fact]
    public async Task ATableVariableKeepsItsIdentityAcrossStatements()
    {
        var (c, it, _) = await Open();
        await using var _c = c;
        var o = await it.RunBatchAsync("""
            DECLARE @t TABLE (id int IDENTITY(10, 5) PRIMARY KEY, name nvarchar(10) NOT NULL);
            INSERT @t (name) VALUES (N'a'), (N'b');
            DECLARE @first numeric(38,0) = SCOPE_IDENTITY();
            DELETE @t WHERE id = 15;
            INSERT @t (name) VALUES (N'c');
            SELECT id, name FROM @t ORDER BY id;
            SELECT @first AS f, SCOPE_IDENTITY() AS s;
            """);
        // IDENTITY(10, 5) gives 10 and 15, and SCOPE_IDENTITY after that insert is 15. After 15 is
        // deleted, the next insert gets 20, not 15 again, and SCOPE_IDENTITY becomes 20. Render
        // separates rows with " / ".
        Assert.Equal(["10 | a / 20 | c", "15 | 20"], o.Results.Select(r => r.Render()));
    }
}
