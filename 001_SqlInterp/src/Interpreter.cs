/*
 * Interprets T-SQL batches and the procedures and scalar functions they call one statement at a
 * time, keeping each call level as a Frame on _stack with its own variables, table variables,
 * counters and program counter. Each statement is rewritten by RewriteRange, wrapped by BuildBatch
 * into a batch that declares the frame's variables with their current values, and sent by RunCore;
 * ApplyReadback then takes the values read back into the frame. RunLoop drives Step, and errors
 * travel as SqlRunError, which Unwind and ScopeAbort route to a TRY region or up the stack. Stop
 * and PauseOnError hand control to the OnStop and OnError callbacks. The current database,
 * transaction count, options, doomed transaction and rewind snapshot are shared by all frames and
 * are refreshed after batches that can change them. Instances come from CreateAsync, and
 * RunBatchAsync resets the stack and per-run state before each run.
 */
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlInterp;

/// A pauseable and resumable T-SQL interpreter. Each statement is replayed with @@ROWCOUNT and @@ERROR
/// substituted by literals and captured back, try/catch is control flow rather than execution, and control
/// re-enters the host at every step.
public sealed class Interpreter
{
    /// The lowest numeric(38,0). Every batch seeds SCOPE_IDENTITY() and @@IDENTITY with it, so a value read back
    /// equal to it means the statement produced no identity.
    private const string Sentinel = "-99999999999999999999999999999999999999";
    /// <summary>
    /// Every number written into generated SQL is formatted with this culture, so the decimal
    /// separator never depends on the host's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// Errors that mean the batch was never runnable, so no statement inside could have executed.
    private static readonly HashSet<int> CompileErrors = [207, 208, 209, 213, 4104];

    /// The session every batch runs on.
    private readonly Conn _c;

    // The call stack and everything tied to it.
    private readonly List<Frame> _stack = [];
    /// <summary>
    /// Keyed by resolved database plus the name as written ("db|name"), so several spellings of one
    /// object map to one Module; a null value caches a lookup that found nothing.
    /// </summary>
    private readonly Dictionary<string, Module> _modules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counter behind Frame.Id, which only grows within an instance, so renamed temp tables
    /// (name__dbgN) and cursors (__dbg_cN_name) of different frames stay distinct.
    /// </summary>
    private int _frameIds;
    /// <summary>
    /// Frame depth at the last stop; StepStop compares against it, so Over stops at that depth or
    /// shallower and Out stops only at a shallower one.
    /// </summary>
    private int _modeDepth;
    private int _tranCount;
    private int _options;
    /// <summary>
    /// Nesting count of function calls interpreted only for stepping; while it is above zero
    /// RunCore does not pause on errors.
    /// </summary>
    private int _debugOnly;
    private SqlDecimal? _identity;
    /// <summary>
    /// Whether the batch database declares cursors LOCAL by default; DeclareCursor uses it for
    /// frames without a module.
    /// </summary>
    private bool _cursorDefaultLocal;
    /// <summary>
    /// Texts for messages 266, 3930 and 3998 loaded at creation; Raise looks numbers up only here.
    /// </summary>
    private readonly Dictionary<int, string> _messages = [];
    /// <summary>
    /// Temp tables of finished modules that could not be dropped because XACT_STATE() was -1; every
    /// LeaveFrame retries them and clears the list once the state is not -1.
    /// </summary>
    private readonly List<string> _pendingDrops = [];
    /// <summary>
    /// _moved records that the host changed a program counter during a stop, _skipStop lets the
    /// next Stop call pass once so the moved-to or retried statement runs without stopping again,
    /// and _rewindRequested carries RequestRewind into the stop in progress.
    /// </summary>
    private bool _moved, _skipStop, _rewindRequested;
    /// <summary>
    /// Set by CheckWatches when a watch fires; the next Stop takes it as its reason instead of
    /// checking breakpoints and step mode.
    /// </summary>
    private string _pendingReason;
    private Snapshot _snapshot;
    private int? _doomedTranCount;

    private static readonly (int Bit, string Name)[] Options =
    [
        (0x2,     "IMPLICIT_TRANSACTIONS"),
        (0x4,     "CURSOR_CLOSE_ON_COMMIT"),
        (0x8,     "ANSI_WARNINGS"),
        (0x10,    "ANSI_PADDING"),
        (0x40,    "ARITHABORT"),
        (0x80,    "ARITHIGNORE"),
        (0x200,   "NOCOUNT"),
        (0x400,   "ANSI_NULL_DFLT_ON"),
        (0x800,   "ANSI_NULL_DFLT_OFF"),
        (0x1000,  "CONCAT_NULL_YIELDS_NULL"),
        (0x2000,  "NUMERIC_ROUNDABORT"),
        (0x4000,  "XACT_ABORT"),
    ];

    /// <summary>
    /// The stepping mode; the value OnStop returns replaces it at each stop.
    /// </summary>
    public StepMode Mode { get; set; }
    /// <summary>
    /// Called at each stop with the frame, line, first line of the statement text, reason and the
    /// names whose values changed since that frame's last stop; the mode it returns governs the
    /// following stops.
    /// </summary>
    public Func<StopInfo, Task<StepMode>> OnStop { get; set; }
    /// <summary>
    /// When set, a failing statement first runs with XACT_ABORT off and pauses here; the returned
    /// action chooses retry, skip, rewind or ordinary error handling.
    /// </summary>
    public Func<ErrorStop, Task<ErrorAction>> OnError { get; set; }
    /// <summary>
    /// Notified with the frame and start line before each statement that runs without stopping.
    /// </summary>
    public Func<Frame, int, Task> OnStatement { get; set; }
    /// How many batches were sent to the server.
    public int Batches { get; private set; }

    /// The breakpoints the next run honors, matched by object name and statement start line.
    public List<Breakpoint> Breakpoints { get; } = [];
    /// <summary>
    /// A change read back from a statement's batch that matches a watch's variable, object and
    /// condition arms a stop before the next statement.
    /// </summary>
    public List<Watch> Watches { get; } = [];

    /// <summary>
    /// Non-fatal notes for the host, such as rows dropped by Edit, renamed temp tables and
    /// conditions that failed to evaluate.
    /// </summary>
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Replaced at the start of each run; collects messages, result sets, error numbers and whether
    /// the run aborted.
    /// </summary>
    public RunOutput Output { get; private set; } = new();
    /// The SQL of the last batch actually sent.
    public string LastBatch { get; private set; } = "";
    /// The database statements run in: USE and switching by calling into another procedure both move it.
    public string CurrentDatabase => _currentDb;
    /// <summary>
    /// The database the session was in at creation; modules there get two-part names, and LoadAsync
    /// resolves names there by default.
    /// </summary>
    public string InitialDatabase => _initialDb;

    /// <summary>
    /// EnsureDatabase compares against this to skip needless USE statements, so it must follow
    /// anything that can switch the session's database.
    /// </summary>
    private string _currentDb = "";
    private string _initialDb = "";
    /// The database the batch runs in: frames without a module run there and module names resolve there. It
    /// follows USE at the root but not the switches made for a module.
    private string _batchDb = "";
    /// The database <see cref="_cursorDefaultLocal"/> was read from.
    private string _cursorDefaultDb = "";

    /// <summary>
    /// Private, so every instance goes through CreateAsync, which reads the database, cursor
    /// default and message texts before use.
    /// </summary>
    private Interpreter(Conn c) => _c = c;

    /// <summary>
    /// All four database fields start equal to the session's current database.
    /// </summary>
    public static async Task<Interpreter> CreateAsync(Conn c)
    {
        var it = new Interpreter(c);
        it._currentDb = it._initialDb = it._batchDb = it._cursorDefaultDb = ((SqlString)await c.ScalarAsync("SELECT DB_NAME();")).Value;
        it._cursorDefaultLocal = Sql.ToInt(await c.ScalarAsync("SELECT CAST(is_local_cursor_default AS int) FROM sys.databases WHERE database_id = DB_ID();")) == 1;
        // Filtering on one language_id keeps one text per message number; a number without a row
        // stays absent from _messages.
        foreach (var r in (await c.RunAsync("SELECT message_id, text FROM sys.messages WHERE message_id IN (266, 3930, 3998) AND language_id = 1033;")).UserResults[0].Rows)
            it._messages[Sql.ToInt(r[0])] = ((SqlString)r[1]).Value;
        return it;
    }

    /// Runs a batch from its first statement, optionally in another database, until it ends or aborts.
    public async Task<RunOutput> RunBatchAsync(string batch, string database = null)
    {
        // Per-run state is reset, but _modules, _pendingDrops, _identity, breakpoints and watches
        // carry over between runs.
        Output = new RunOutput();
        _stack.Clear();
        _snapshot = null;
        _doomedTranCount = null;
        _pendingReason = null;
        // Re-read because the host or an earlier run may have changed the transaction count,
        // options or database on the same connection.
        await ReadSessionState();
        // A requested database equal to the current one, ignoring case, sends no USE.
        if (!string.IsNullOrEmpty(database) && !string.Equals(database, _currentDb, StringComparison.OrdinalIgnoreCase))
        {
            var use = await _c.RunAsync("USE " + Bracket(database) + ";");
            if (use.Errors.Count > 0)
                throw new InvalidOperationException("The run cannot start in database " + database + ": " + use.Errors[0].Message);
            _currentDb = database;
        }
        _batchDb = _currentDb;
        // The local-cursor default is read again only when the batch database differs from the one
        // it was last read from.
        if (!string.Equals(_batchDb, _cursorDefaultDb, StringComparison.OrdinalIgnoreCase))
        {
            _cursorDefaultLocal = Sql.ToInt(await _c.ScalarAsync("SELECT CAST(is_local_cursor_default AS int) FROM sys.databases WHERE database_id = DB_ID();")) == 1;
            _cursorDefaultDb = _batchDb;
        }

        // Parsed with QUOTED_IDENTIFIER on, and a parse error throws InvalidOperationException
        // before any frame exists; statements of all GO-separated batches are flattened into one
        // list run in one root frame.
        var statements = ((TSqlScript)Parse(batch, true)).Batches.SelectMany(b => b.Statements).ToList();
        // The root has depth 0 and no module, so it runs in the batch database and matches
        // breakpoints whose Object is empty.
        var root = NewFrame(null, null, batch, 0);
        root.Code = Code.Compile(statements);
        // Declaring every variable up front lets a statement use one whose DECLARE sits in a
        // branch never taken.
        Prescan(root, statements);
        _stack.Add(root);
        try
        {
            // A SqlRunError or ScopeAbortException arriving here found no TRY and its number is
            // recorded; BatchAbortedException comes after RunCore already recorded the errors.
            try { await RunLoop(root); }
            catch (SqlRunError e) { Output.Errors.Add(e.Number); Output.Aborted = true; }
            catch (ScopeAbortException e) { Output.Errors.Add(e.Error.Number); Output.Aborted = true; }
            catch (BatchAbortedException) { Output.Aborted = true; }
        }
        finally
        {
            while (_stack.Count > 0) await PopFrame(_stack[^1]);
            // Popping every frame runs LeaveFrame cleanup; the switch back to the root's database
            // swallows its failure so it cannot hide the run's result.
            try { await EnsureDatabase(root); } catch { }
        }
        // A transaction still marked doomed at the end adds 3998 to the errors and clears the
        // mark, so the next run starts without it.
        if (_doomedTranCount is not null)
        {
            Output.Errors.Add(3998);
            _doomedTranCount = null;
        }
        return Output;
    }

    /// Runs the first user scalar function of a SELECT's select list once per row of the query, both on the
    /// server and through the interpreter, so the two results can be compared.
    public async Task<List<FunctionRow>> StepIntoFunctionPerRowAsync(string query)
    {
        // Unlike RunBatchAsync this keeps the snapshot and doomed state, and the root frame is
        // never compiled or run; it only serves as caller of the nested function runs.
        Output = new RunOutput();
        _stack.Clear();
        await ReadSessionState();
        _batchDb = _currentDb;
        // The query must be a SELECT with a plain query specification; other shapes fail the
        // casts.
        var select = (SelectStatement)((TSqlScript)Parse(query, true)).Batches[0].Statements[0];
        var spec = (QuerySpecification)select.QueryExpression;
        var refs = new RefVisitor();
        foreach (var e in spec.SelectElements) e.Accept(refs);

        FunctionCall call = null;
        Module module = null;
        // Only calls with a schema or database qualifier are candidates; the first that resolves
        // to a scalar function wins.
        foreach (var c in refs.Calls.Where(c => c.CallTarget is MultiPartIdentifierCallTarget))
        {
            var m = await LoadModuleAsync(FunctionName(query, c), _batchDb);
            if (m is not null && m.IsFunction) { call = c; module = m; break; }
        }
        if (call is null || module is null) throw new InvalidOperationException("no user scalar function in the select list");

        // Each argument becomes its own column __a0, __a1 …, so the server evaluates arguments and
        // function in the same row; for SELECT dbo.f(a, 2) FROM t the query sent is SELECT a AS
        // [__a0], 2 AS [__a1], dbo.f(a, 2) AS [__r] FROM t.
        var args = string.Join(", ", call.Parameters.Select((p, i) => $"{Text(query, p)} AS [__a{i}]"));
        // The tail runs from FROM to the end of the statement, keeping WHERE, GROUP BY and ORDER
        // BY; with no FROM, from equals the end offset and the tail is empty.
        int from = spec.FromClause?.StartOffset ?? select.StartOffset + select.FragmentLength;
        var tail = query.Substring(from, select.StartOffset + select.FragmentLength - from);
        var rows = (await _c.RunAsync($"SELECT {(args == "" ? "" : args + ", ")}{Text(query, call)} AS [__r] {tail}")).UserResults[0];

        var result = new List<FunctionRow>();
        var root = NewFrame(null, null, query, 0);
        _stack.Add(root);
        try
        {
            foreach (var row in rows.Rows)
            {
                // Arguments are the server's evaluated values turned into literals, so the
                // interpreted call sees exactly what the server used for that row.
                var literals = call.Parameters.Select((_, i) => Sql.Literal(row[i], rows.Types[i])).ToList();
                var bound = await BindArgs(root, module, literals.ToList(), null, 0);
                var done = await RunNested(root, module, bound);
                // The server's result is the last column, __r; the interpreted result is the
                // function frame's RETURN value.
                result.Add(new FunctionRow(string.Join(", ", literals), Sql.Format(row[^1]), Sql.Format(done.FunctionResult.Value)));
            }
        }
        finally
        {
            while (_stack.Count > 0) await PopFrame(_stack[^1]);
            try { await EnsureDatabase(root); } catch { }
        }
        return result;
    }

    /// Runs ad-hoc SQL in the scope of a paused frame (the top one by default): its variables and table variables
    /// are in scope and keep the values the SQL gives them. With <paramref name="counters"/> the frame's
    /// @@ROWCOUNT and @@ERROR are substituted as well.
    public async Task<QueryResult> RunQueryAsync(string sql, bool counters = false, Frame frame = null)
    {
        // Defaults to the innermost frame; a frame no longer on the stack is refused because its
        // variables no longer belong to a running module.
        var f = frame ?? (_stack.Count > 0 ? _stack[^1] : throw new InvalidOperationException("the debugger is not paused"));
        if (!_stack.Contains(f))
            throw new InvalidOperationException("the module is no longer in the call stack");
        var tree = Parse(sql, quotedIdentifier: true);
        // Counters defaults to false, leaving @@ROWCOUNT and @@ERROR to the server so they
        // describe the ad-hoc SQL itself.
        var v = new Rewrite { Counters = counters };
        var core = RewriteRange(f, v, tree, 0, sql.Length, sql);
        // Built with the wrap flag false and the safe flag true: XACT_ABORT is off for the query
        // and nothing is wrapped in TRY.
        var plan = BuildBatch(f, core, v, [], false, true);
        // A doomed count counts as an open transaction, so the result can tell whether the query
        // ended the frame's transaction.
        int before = _doomedTranCount ?? _tranCount;
        await EnsureDatabase(f);
        var o = await _c.RunAsync(plan.Sql);
        // Passing track false leaves the frame's @@ROWCOUNT and @@ERROR untouched, and
        // keepSnapshot true keeps the rewind snapshot even if no transaction remains.
        if (o.Readback is not null)
            ApplyReadback(f, plan, o, false, true);
        else
        {
            // Without a readback the batch stopped before restoring XACT_ABORT, so it is restored
            // here and the transaction count and database are read directly.
            if ((_options & 0x4000) != 0)
                await _c.RunAsync("SET XACT_ABORT ON;");
            _tranCount = Sql.ToInt(await _c.ScalarAsync("SELECT @@TRANCOUNT;"));
            await SyncDatabaseAsync();
        }
        // With a readback only the first UserNotes notes are kept; without one every note is
        // returned.
        var notes = o.Notes.Take(o.Readback is null ? o.Notes.Count : o.UserNotes).ToList();
        // The flag is true when a transaction open before the query has a lower count afterwards,
        // such as 1 before and 0 after.
        return new QueryResult(o.UserResults, o.Messages, o.Errors.Select(e => $"Msg {e.Number}: {e.Message}").ToList(),
            before > 0 && _tranCount < before, notes);
    }

    /// Replaces a module in the cache with edited text. Each stack frame running that module keeps its variables,
    /// with its program counter mapped to the same statement in the new text.
    public void Edit(string moduleName, string newSource)
    {
        // The last added matching module is taken; the name is compared with Module.Name, which is
        // schema.object in the initial database and database.schema.object elsewhere.
        var old = _modules.Values.LastOrDefault(m => m is not null && string.Equals(m.Name, moduleName, StringComparison.OrdinalIgnoreCase))
                  ?? throw new InvalidOperationException(moduleName + " has not been loaded by the debugger");
        // The replacement keeps the old module's identity, database and SET settings; source,
        // body, code, parameters and return type come from the new text.
        var replacement = BuildModule(old, newSource)
                          ?? throw new InvalidOperationException("the new text is not a procedure or scalar function");

        // Every cache key pointing at the old object, under any spelling, is repointed so later
        // calls use the new text.
        foreach (var key in _modules.Where(kv => Same(kv.Value, old)).Select(kv => kv.Key).ToList())
            _modules[key] = replacement;

        foreach (var f in _stack.Where(x => Same(x.Module, old)))
        {
            // Code.Map moves the program counter from the old compiled text to the matching
            // statement in the new one.
            f.Pc = Code.Map(f.Code, f.Source, f.Pc, replacement.Code, replacement.Source);
            f.Module = replacement;
            f.Source = replacement.Source;
            f.Code = replacement.Code;
            // New parameters start as null variables; variables of removed parameters stay in
            // Vars.
            foreach (var p in replacement.Params)
                if (!f.Vars.ContainsKey(p.Name)) f.Vars[p.Name] = new Variable(p.Name, p.Type);
            // A declaration that changed type is redeclared and carries its value over; a new name starts null.
            var dv = new DeclVisitor(); foreach (var s in replacement.Body.StatementList.Statements) s.Accept(dv);
            // A declaration whose type text is unchanged, ignoring case, keeps its Variable and
            // value as they are.
            foreach (var d in dv.Scalars)
            {
                string name = d.VariableName.Value, type = Text(replacement.Source, d.DataType);
                if (!f.Vars.TryGetValue(name, out var cv)) { f.Vars[name] = new Variable(name, type); continue; }
                if (string.Equals(cv.Type, type, StringComparison.OrdinalIgnoreCase)) continue;
                // The carried value keeps its old ValueType, so the next batch declares the new
                // type and the server converts the old literal into it.
                f.Vars[name] = new Variable(name, type) { Value = cv.Value, ValueType = cv.ValueType };
            }
            foreach (var d in dv.Tables)
            {
                var t = MakeTable(replacement.Source, d);
                // An unchanged declaration text keeps the old table object with its rows and
                // identity state.
                if (f.Tables.TryGetValue(t.Name, out var ot))
                {
                    if (ot.Declaration == t.Declaration) continue;
                    // Rows survive a changed declaration only when the column names stay the same.
                    if (ot.Columns.Select(c => c.Name).SequenceEqual(t.Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase))
                    {
                        // Rows, types and last identity carry over; the new declaration's seed and
                        // increment govern identities generated from now on.
                        t.Rows = ot.Rows; t.Types = ot.Types; t.LastIdentity = ot.LastIdentity;
                    }
                    else if (ot.Rows.Count > 0)
                        Warnings.Add(t.Name + " has other columns now; its rows were dropped.");
                }
                // In every case but an identical declaration the new table takes the name, so
                // column and identity metadata come from the new text.
                f.Tables[t.Name] = t;
            }
        }

        _moved = true; // the next Step re-executes the current statement against the new text
    }

    /// Cached text of a module, for the statement buffer.
    public string SourceOf(string moduleName) =>
        _modules.Values.LastOrDefault(m => m is not null && string.Equals(m.Name, moduleName, StringComparison.OrdinalIgnoreCase))?.Source
        ?? throw new InvalidOperationException(moduleName + " has not been loaded by the debugger");

    /// Writes a module's cached text back to its database as an ALTER, over another connection.
    public async Task SaveAsync(Conn other, string moduleName)
    {
        // Uses the same name rule as Edit; the text written is the cached one, edited or not.
        var m = ModuleOf(moduleName) ?? throw new InvalidOperationException(moduleName + " has not been loaded by the debugger");
        // The other connection is switched to the module's database first and stays there
        // afterwards.
        if (!string.Equals(other.Connection.Database, m.Database, StringComparison.OrdinalIgnoreCase))
        {
            var use = await other.RunAsync("USE " + Bracket(m.Database) + ";");
            if (use.Errors.Count > 0) throw new InvalidOperationException(use.Errors[0].Message);
        }
        // All ALTER errors are joined into one exception; the cache is not changed either way.
        var r = await other.RunAsync(AlterScript(m.Source));
        if (r.Errors.Count > 0)
            throw new InvalidOperationException(string.Join("; ", r.Errors.Select(e => e.Message)));
    }

    private Module ModuleOf(string moduleName) =>
        _modules.Values.LastOrDefault(m => m is not null && string.Equals(m.Name, moduleName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Identity is object id plus database, so two spellings of one object compare equal; a null m
    /// never matches.
    /// </summary>
    private static bool Same(Module m, Module obj) =>
        m is not null && m.ObjectId == obj.ObjectId && string.Equals(m.Database, obj.Database, StringComparison.OrdinalIgnoreCase);

    /// Turns a module's CREATE statement into an ALTER; CREATE OR ALTER and ALTER texts are returned unchanged.
    public static string AlterScript(string source)
    {
        // Only the first statement of the first batch is examined.
        var s = ((TSqlScript)Parse(source, true)).Batches[0].Statements[0];
        if (s is CreateOrAlterProcedureStatement or CreateOrAlterFunctionStatement or AlterProcedureStatement or AlterFunctionStatement)
            return source;
        // Replacing only the first token's text keeps comments and formatting: 'create procedure
        // dbo.p as ...' becomes 'ALTER procedure dbo.p as ...'.
        var token = s.ScriptTokenStream[s.FirstTokenIndex];
        return source[..token.Offset] + "ALTER" + source[(token.Offset + token.Text.Length)..];
    }

    /// <summary>
    /// Closing brackets are doubled, so a]b becomes [a]]b].
    /// </summary>
    private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

    /// Switches the session to the database the frame runs in.
    private async Task EnsureDatabase(Frame f)
    {
        // Module frames run in their module's database, all others in the batch database.
        string db = f.Module?.Database ?? _batchDb;
        if (string.Equals(db, _currentDb, StringComparison.OrdinalIgnoreCase)) return;
        var r = await _c.RunAsync($"USE {Bracket(db)};");
        // A failed USE throws InvalidOperationException, not SqlRunError, so TRY regions never
        // handle it and it ends the run.
        if (r.Errors.Count > 0) throw new InvalidOperationException($"could not switch to database {db}: {r.Errors[0].Message}");
        _currentDb = db;
    }

    /// <summary>
    /// Re-reads the database after SQL whose final state was not read back, such as an ad-hoc query
    /// that stopped early.
    /// </summary>
    public async Task SyncDatabaseAsync() => _currentDb = ((SqlString)await _c.ScalarAsync("SELECT DB_NAME();")).Value;

    /// Sets the instruction pointer to the statement at <paramref name="line"/>. A stop in progress resumes there.
    public void SetNextStatement(Frame f, int line)
    {
        // FirstFromLine maps the line to an instruction index; _moved tells a stop in progress
        // that the statement it stopped on must not run.
        f.Pc = f.Code.FirstFromLine(line);
        _moved = true;
    }

    /// Asks the stopped session to rewind to the start of the open transaction as it resumes. Ignored when there
    /// is nothing to rewind to.
    public void RequestRewind() => _rewindRequested = true;

    /// The procedures and qualified functions a batch references, bracketed and listed once each. An
    /// unparseable batch has none.
    public static IReadOnlyList<string> ReferencedModules(string batch)
    {
        // Each name part is bracketed separately, so dbo.p and [dbo].[p] both give [dbo].[p] and
        // are listed once; only functions with a qualifier count.
        var v = new ModuleReferences();
        // Parse throws InvalidOperationException on syntax errors, which becomes an empty list
        // here.
        try { Parse(batch, true).Accept(v); }
        catch (InvalidOperationException) { return []; }
        return v.Names;
    }

    public async Task<LoadedModule> LoadAsync(string name, string database = null)
    {
        // Without a database, names resolve in the initial database, not the current one.
        string inDb = string.IsNullOrEmpty(database) ? _initialDb : database;
        var m = await LoadModuleAsync(name, inDb)
                ?? throw new InvalidOperationException(name + " is not a T-SQL procedure or scalar function in database " + ResolveIn(name, inDb));
        // Exposes only the name, database, text, kind and parameters of the cached module.
        return new LoadedModule(m.Name, m.QuotedName, m.Database, m.Source, m.IsFunction, m.Params);
    }

    /// <summary>
    /// A copy, bottom frame first, so the host can enumerate it while the interpreter changes the
    /// stack.
    /// </summary>
    public IReadOnlyList<Frame> CallStack => [.. _stack];

    /// <summary>
    /// True only while a snapshot exists and its frames are still the bottom of the stack.
    /// </summary>
    public bool CanRewindNow => CanRewind();

    /// The line of the statement a frame runs next, or the line after its text when it has none left.
    public static int CurrentLine(Frame f)
    {
        // Instructions whose Owner is null are skipped to reach the next real statement.
        for (int i = f.Pc; i < f.Code.Ins.Count; i++)
            if (f.Code.Ins[i].Owner is { } s) return s.StartLine;
        // Past the last statement the count of lines from splitting on '\n' is returned, which is
        // one past the last line when the text ends with a newline.
        return f.Source.Split('\n').Length;
    }

    /// The start line of the module statement a breakpoint at <paramref name="line"/> would hit.
    public int? StatementLine(string moduleName, int line)
    {
        var m = ModuleOf(moduleName);
        if (m is null) return null;
        // An index at or past Ins.Count means no statement follows the line, reported as null.
        int pc = m.Code.FirstFromLine(line);
        return pc >= m.Code.Ins.Count ? null : m.Code.Ins[pc].Owner.StartLine;
    }

    /// The start line of the batch statement a breakpoint at <paramref name="line"/> would hit.
    public static int? BatchStatementLine(string batch, int line)
    {
        // Any failure, a parse error included, yields null rather than an exception.
        try
        {
            var code = Code.Compile(((TSqlScript)Parse(batch, true)).Batches.SelectMany(b => b.Statements));
            int pc = code.FirstFromLine(line);
            return pc >= code.Ins.Count ? null : code.Ins[pc].Owner.StartLine;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task RunLoop(Frame bottom)
    {
        while (true)
        {
            // Always runs the top frame, so frames pushed by a call or popped by Unwind change
            // which frame the next iteration runs.
            var f = _stack[^1];
            // Handlers popped by control transfer rather than by falling out of the block.
            while (f.Catch.Count > 0 && !f.Catch.Peek().Region.InCatch(f.Pc)) f.Catch.Pop();
            // A SqlRunError goes to the nearest TRY, a scope abort to the caller, RetrySignal
            // reruns the same Pc, SkipSignal moves past the statement (to SkipTarget for a
            // condition) with counters cleared, and RewindSignal is handled only in the loop whose
            // bottom is the stack's first frame; elsewhere it propagates out.
            try
            {
                // Running off the end returns from the frame, except for the bottom frame, where
                // the loop ends; frames pushed by RunNested are the bottom of their own loop and
                // so never reach FinishCall.
                if (f.Pc >= f.Code.Ins.Count) { if (f == bottom) break; await FinishCall(f); continue; }
                await Step(f, f.Code.Ins[f.Pc]);
            }
            catch (SqlRunError e) { await Unwind(e, bottom); }
            catch (ScopeAbortException e) { await ScopeAbort(e, bottom); }
            catch (RetrySignal) { }
            catch (SkipSignal) { f.Pc = f.Pc < f.Code.Ins.Count && f.Code.Ins[f.Pc] is JumpIfFalse ji ? ji.SkipTarget : f.Pc + 1; f.Error = 0; f.RowCount = 0; }
            catch (RewindSignal) when (bottom == _stack[0]) { await DoRewind(); }
        }
    }

    private async Task Step(Frame f, Ins ins)
    {
        switch (ins)
        {
            case EnterTry:
                // Entering a TRY block clears @@ROWCOUNT and @@ERROR.
                f.RowCount = 0; f.Error = 0; f.Pc++; break;
            // A jump tied to a statement can stop first, and a true result from Stop means the
            // host moved Pc, so the jump is not taken; a jump without an Owner is taken silently.
            case JumpIns j:
                if (!(j.Owner is { } jo && await Stop(f, jo))) f.Pc = j.Target; break;
            case JumpIfFalse j:
                // The condition is evaluated on the server every time the instruction runs; false
                // jumps to Target, true falls into the next instruction.
                if (!await Stop(f, j.Owner)) f.Pc = await Predicate(f, j.Predicate) ? f.Pc + 1 : j.Target; break;
            // A function's RETURN is evaluated in its declared return type, a procedure's optional
            // RETURN expression as int; Pc then moves past the end so RunLoop finishes the frame.
            case RetIns r:
                if (!await Stop(f, r.Statement))
                {
                    if (f.Module?.IsFunction == true) f.FunctionResult = await Eval(f, r.Statement.Expression, f.Module.ReturnType);
                    else if (r.Statement.Expression is not null) f.ReturnValue = Sql.ToInt((await Eval(f, r.Statement.Expression, "int")).Value);
                    f.Pc = f.Code.Ins.Count;
                }
                break;
            case RethrowIns r:
                // A bare THROW rethrows the innermost pending CATCH error, found through parent
                // frames too; outside any CATCH the InvalidOperationException propagates out of
                // the run.
                if (!await Stop(f, r.Statement)) throw CurrentCatchError(f) ?? throw new InvalidOperationException("THROW without arguments outside CATCH");
                break;
            case StmtIns s:
                if (!await Stop(f, s.Statement)) { await ExecStatement(f, s.Statement); }
                break;
            default:
                break;
        }
    }

    private async Task ExecStatement(Frame f, TSqlStatement s)
    {
        // Once a CATCH block has rolled back a doomed transaction, statements that would write to the log
        // raise 3930 instead of running.
        switch (s)
        {
            case DeclareVariableStatement d:
                await Declare(f, d);
                break;
            case ExecuteStatement x:
            {
                // A null module means the EXEC targets something other than a user T-SQL
                // procedure, which then runs on the server like any statement.
                var m = await ResolveProcAsync(f, x);
                if (m is null) { await Generic(f, s); break; }
                // The caller's counter moves on when the call returns.
                await CallProc(f, x, m);
                return;
            }
            // After the debugger already rolled back a doomed transaction, the user's ROLLBACK
            // sends nothing and only clears the doomed state and counters.
            case RollbackTransactionStatement:
                if (_doomedTranCount is not null) { _doomedTranCount = null; f.RowCount = 0; f.Error = 0; }
                else await Generic(f, s);
                break;
            case CommitTransactionStatement or InsertStatement or UpdateStatement or DeleteStatement or MergeStatement or CreateTableStatement or SelectStatement:
                if (_doomedTranCount is not null && WritesToLog(s)) Raise(f, 3930, s.StartLine, f.Module?.ErrorName);
                else await Generic(f, s);
                break;
            // An outermost BEGIN TRANSACTION takes the rewind snapshot before it runs, so a rewind
            // returns to the state just before it; nested ones run without a snapshot.
            case BeginTransactionStatement:
                if (_tranCount == 0 && _doomedTranCount is null)
                { await TakeSnapshot(); await Generic(f, s); }
                else await Generic(f, s);
                break;
            default:
                await Generic(f, s);
                break;
        }

        // Reached after a successful statement or after Raise recorded 3930 outside any TRY;
        // errors thrown from Generic skip this, leaving Pc on the failing statement for Unwind.
        f.Pc++;
    }

    private async Task Declare(Frame f, DeclareVariableStatement d)
    {
        // Only declarations with initializers produce SQL, each as a SET on the variable Prescan
        // already created: DECLARE @a int = 1, @b int becomes 'SET @a = 1;'.
        var v = new Rewrite();
        var sb = new StringBuilder();
        foreach (var e in d.Declarations.Where(x => x.Value is not null))
        {
            // Adding the name makes the variable part of the batch and its readback even if the
            // expression does not mention it.
            v.Vars.Add(e.VariableName.Value);
            sb.Append($"SET {e.VariableName.Value} = {RewriteText(f, v, e.Value)};\n");
        }
        await RunCore(f, sb.ToString(), v, d.StartLine, stmt: d);
    }

    private async Task Generic(Frame f, TSqlStatement s)
    {
        // Functions are interpreted first only when something could stop inside them: step-into
        // mode, any breakpoint or any watch.
        if (Mode == StepMode.Into || Breakpoints.Count > 0 || Watches.Count > 0)
            await StepIntoFunctions(f, s);

        // A temp table about to be created may need a frame-specific name before the statement is
        // rewritten, because RewriteText resolves names through TempMap.
        string created = TempCreated(s);
        if (created is not null)
            await PrepareTempCreate(f, created);

        var v = new Rewrite();
        // DECLARE CURSOR has its own rewrite, which may turn a local cursor into a renamed global
        // one.
        string sql = s is DeclareCursorStatement dc ? DeclareCursor(f, dc, v) : RewriteText(f, v, s);
        await RunCore(f, sql, v, s.StartLine, stmt: s);

        // A failed batch was turned into an exception by RunCore, so reaching here is success.
        if (created is not null && f.Module is not null)
            f.CreatedTemps.Add(ResolveTemp(f, created));
    }

    /// Evaluates an IF or WHILE condition on the server as a bit.
    private async Task<bool> Predicate(Frame f, BooleanExpression p)
    {
        var rw = new Rewrite();
        string cond = RewriteText(f, rw, p);
        // CASE turns the three-valued result into 1 or 0, so an UNKNOWN condition counts as false;
        // the counters are set to 0 afterwards whatever the batch read back.
        var o = await RunCore(f, "SET @__cond = CASE WHEN " + cond + " THEN 1 ELSE 0 END;", rw, StartOf(p).Line, [("@__cond", "bit")], true);
        f.RowCount = 0;
        f.Error = 0;
        return o.Readback["@__cond"].Value is SqlBoolean b && b.Value;
    }

    /// <summary>
    /// Assigning to a variable of the target type makes the server apply its own conversion to a
    /// function's return type or to int; track false keeps the frame's counters as they were.
    /// </summary>
    private async Task<(object Value, string Type)> Eval(Frame f, ScalarExpression e, string type)
    {
        var rw = new Rewrite();
        string value = RewriteText(f, rw, e);
        return (await RunCore(f, "SET @__val = " + value + ";", rw, e.StartLine, [("@__val", type)], false)).Readback["@__val"];
    }

    /// Hands an error to the innermost enclosing TRY, popping frames that have none.
    private async Task Unwind(SqlRunError e, Frame bottom)
    {
        while (true)
        {
            var f = _stack[^1];
            // The innermost TRY is the covering region with the largest TryStart, since nested
            // regions start after the ones around them.
            var region = f.Code.Regions.Where(x => x.InTry(f.Pc)).OrderByDescending(x => x.TryStart).FirstOrDefault();
            if (region is not null)
            {
                // The error is kept with its region so the ERROR_ functions and a bare THROW in
                // the CATCH see it; RunLoop pops it once Pc leaves the catch block.
                f.Catch.Push((region, e));
                f.Pc = region.CatchStart;
                f.RowCount = 0;
                // The first CATCH statement sees @@ERROR as the error number and @@ROWCOUNT as 0.
                f.Error = e.Number;
                return;
            }
            // With no TRY down to the bottom frame, the error leaves this loop, to RunBatchAsync
            // or to whoever called RunNested.
            if (f == bottom) throw e;
            // Each popped frame runs LeaveFrame, cleaning up its temp tables, cursors and options
            // before the search continues in the caller.
            await PopFrame(f);
        }
    }

    /// A compile error ends the module it occurred in; the caller goes on with @@ERROR set.
    private async Task ScopeAbort(ScopeAbortException e, Frame bottom)
    {
        // The failed frame is popped without FinishCall, so OUTPUT parameters and the return value
        // are not copied and the transaction count is not checked.
        var f = _stack[^1];
        if (f == bottom) throw e;
        await PopFrame(f);
        var caller = _stack[^1];
        // If any frame still has a TRY covering its Pc, the error goes there like a runtime error.
        if (TryActive())
        {
            await Unwind(e.Error, bottom);
            return;
        }
        // Otherwise the caller continues after its EXEC with @@ERROR set to the error number.
        Output.Errors.Add(e.Error.Number);
        caller.Error = e.Error.Number;
        caller.Pc++;
    }

    /// <summary>
    /// Checks every frame, not just the top; a caller's Pc still points at its EXEC, so a call made
    /// inside a TRY counts as covered.
    /// </summary>
    private bool TryActive() => _stack.Any(x => x.Code.Regions.Any(r => r.InTry(x.Pc)));

    /// Decides whether to stop before a statement and, when stopping, hands control to <see cref="OnStop"/>.
    /// Returns true when the host moved the instruction pointer, so the statement must not run.
    private async Task<bool> Stop(Frame f, TSqlStatement s)
    {
        // Consumes the one-time pass set after a retry or a moved Pc, so the statement now at Pc
        // runs without stopping again.
        if (_skipStop) { _skipStop = false; return false; }
        string reason = null;
        if (_pendingReason is not null)
        {
            reason = _pendingReason;
            _pendingReason = null;
        }
        else
        {
            // Batch-level breakpoints match an empty Object; a conditional breakpoint stops only
            // when the condition, evaluated in this frame, is true.
            var bp = Breakpoints.FirstOrDefault(b => b.Line == s.StartLine && string.Equals(b.Object, f.ObjectName ?? "", StringComparison.OrdinalIgnoreCase));
            if (bp is not null && (bp.Condition is null || await EvalCondition(f, bp.Condition))) reason = "breakpoint";
            else if (StepStop(f)) reason = "step";
        }
        // With no reason or no OnStop the statement is only announced through OnStatement and runs
        // without stopping.
        if (reason is null || OnStop is null)
        {
            if (OnStatement is not null) await OnStatement(f, s.StartLine);
            if (OnStop is null || !StepStop(f)) return false;
            reason = "step";
        }

        // Values are compared as formatted text and table variables by their rendered rows, so a
        // change to any row marks the table changed.
        var seen = f.Vars.ToDictionary(kv => kv.Key, kv => Sql.Format(kv.Value.Value), StringComparer.OrdinalIgnoreCase);
        foreach (var (name, table) in f.Tables) seen[name] = Render(table);
        // The first stop in a frame reports nothing changed, as there is nothing to compare with.
        List<string> changed = f.LastSeen.Count == 0
            ? []
            : seen.Where(kv => !f.LastSeen.TryGetValue(kv.Key, out var old) || old != kv.Value).Select(kv => kv.Key).ToList();
        f.LastSeen = seen;

        // Cleared before the callback so only SetNextStatement or Edit called during this stop
        // count as a move.
        _moved = false;
        Mode = await OnStop(new StopInfo(f, s.StartLine, Text(f.Source, s).Split('\n')[0].Trim(), reason, changed));
        // Step modes are measured from the stopped frame: Over then stops at this depth or
        // shallower, Out only after returning from it.
        _modeDepth = f.Depth;
        if (_rewindRequested)
        {
            _rewindRequested = false;
            // A rewind request that no snapshot fits is dropped and the stop continues normally.
            if (CanRewind()) throw new RewindSignal();
        }
        // Returning true keeps the current instruction from executing; the one-time pass lets the
        // moved-to statement run without stopping again.
        if (_moved) _skipStop = true;
        return _moved;
    }

    /// <summary>
    /// Into stops at every statement; any other mode never stops by stepping.
    /// </summary>
    private bool StepStop(Frame f) => Mode switch
    {
        StepMode.Into => true,
        StepMode.Over => f.Depth <= _modeDepth,
        StepMode.Out => f.Depth < _modeDepth,
        _ => false
    };

    /// Arms a stop before the next statement when a watched variable changed and its condition holds.
    private async Task CheckWatches(Frame f, List<(string Name, string Old, string New)> changes)
    {
        // Each change is (name, old text, new text); the first watch that matches and whose
        // condition holds sets the reason and ends the search.
        if (Watches.Count == 0 || OnStop is null) return;
        foreach (var (name, old, now) in changes)
            foreach (var w in Watches.Where(w => string.Equals(w.Variable, name, StringComparison.OrdinalIgnoreCase)
                                                 && (w.Object is null || string.Equals(w.Object, f.ObjectName, StringComparison.OrdinalIgnoreCase))).ToList())
                if (w.Condition is null || await EvalCondition(f, w.Condition))
                {
                    _pendingReason = $"{name} changed: {old} -> {now}";
                    return;
                }
    }

    private async Task<bool> EvalCondition(Frame f, string condition)
    {
        // The condition is parsed inside an IF so any T-SQL predicate is accepted; '@i > 3' is
        // parsed as 'IF @i > 3 SELECT 1;'.
        string text = "IF " + condition + " SELECT 1;";
        try
        {
            var stmt = (IfStatement)((TSqlScript)Parse(text, true)).Batches[0].Statements[0];
            var rw = new Rewrite();
            // Offsets come from the parsed IF text, so the rewrite reads that text instead of the
            // frame source.
            string cond = RewriteRange(f, rw, stmt.Predicate, StartOf(stmt.Predicate).Offset, stmt.Predicate.StartOffset + stmt.Predicate.FragmentLength, text);
            // Sent directly rather than through RunCore, so it adds nothing to Output, is not
            // counted in Batches and never pauses on an error.
            var plan = BuildBatch(f, "SET @__cond = CASE WHEN " + cond + " THEN 1 ELSE 0 END;", rw, [("@__cond", "bit")], false, true);
            await EnsureDatabase(f);
            var o = await _c.RunAsync(plan.Sql);
            // A batch that stopped before its end skipped the XACT_ABORT restore, so it is set
            // again when the session had it on.
            if (o.Readback is null && (_options & 0x4000) != 0)
                await _c.RunAsync("SET XACT_ABORT ON;");
            var value = o.Readback?["@__cond"].Value;
            return value is SqlBoolean b && b.Value;
        }
        catch (InvalidOperationException e)
        {
            // A condition that fails to parse, or a failed database switch, becomes a warning and
            // evaluates as false.
            Warnings.Add("condition '" + condition + "': " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Produces the row count followed by the formatted rows, values joined by ' | ' and rows by '
    /// / '.
    /// </summary>
    private static string Render(TableVariable t) =>
        $"{t.Rows.Count} rows: " + string.Join(" / ", t.Rows.Select(r => string.Join(" | ", r.Select(Sql.Format))));

    private async Task CallProc(Frame f, ExecuteStatement e, Module m)
    {
        // The map is indexed by the callee's parameter position and holds the argument given for
        // each parameter, or null.
        var proc = (ExecutableProcedureReference)e.ExecuteSpecification.ExecutableEntity;
        var map = new ExecuteParameter[m.Params.Count];
        int position = 0;
        foreach (var a in proc.Parameters)
        {
            // Named arguments are matched by name ignoring case, unnamed ones take the next
            // position; EXEC p 1, @c = 3 against (@a, @b, @c) gives map [1, null, @c = 3].
            int k = a.Variable is not null
                ? m.Params.FindIndex(p => string.Equals(p.Name, a.Variable.Name, StringComparison.OrdinalIgnoreCase))
                : position++;
            // An unknown name or too many positional arguments throws NotSupportedException before
            // anything runs.
            if (k < 0 || k >= map.Length)
                throw new NotSupportedException(m.Name + ": unknown parameter " + (a.Variable?.Name ?? (position - 1).ToString(Inv)));
            map[k] = a;
        }
        var rw = new Rewrite();
        // A missing argument or DEFAULT gives null, which BindArgs replaces with the parameter's
        // default text.
        var exprs = map.Select(a => a is null || a.ParameterValue is DefaultLiteral ? null : RewriteText(f, rw, a.ParameterValue)).ToList();
        var args = await BindArgs(f, m, exprs, rw, e.StartLine);
        // The CallSite keeps the EXEC and the map so FinishCall can copy OUTPUT values back.
        await PushFrame(f, m, args, new CallSite(e, map));
    }

    /// Returns from a procedure: copies OUTPUT parameters and the return value back, and checks the
    /// transaction count against the one at entry.
    private async Task FinishCall(Frame child)
    {
        await PopFrame(child);
        var f = _stack[^1];
        var (exec, map) = child.CallSite;
        var m = child.Module;
        var changes = new List<(string, string, string)>();
        // A value is copied only when the argument is marked OUTPUT, is a plain variable of the
        // caller, and the parameter is declared OUTPUT.
        for (int i = 0; i < map.Length; i++)
        {
            var p = map[i];
            if (p is not null && p.IsOutput && p.ParameterValue is VariableReference vr && m.Params[i].Output && f.Vars.TryGetValue(vr.Name, out var target))
                Assign(target, child.Vars[m.Params[i].Name].Value, child.Vars[m.Params[i].Name].ValueType, changes);
        }
        // EXEC @r = p receives the return value; a procedure that returned no value yields 0.
        if (exec.ExecuteSpecification.Variable is { } rv && f.Vars.TryGetValue(rv.Name, out var ret))
            Assign(ret, new SqlInt32(child.ReturnValue.GetValueOrDefault()), "int", changes);
        // The caller's @@ROWCOUNT continues from the callee's last statement, and @@ERROR after a
        // completed EXEC is 0.
        f.RowCount = child.RowCount;
        f.Error = 0;
        await CheckWatches(f, changes);
        // While a transaction is doomed the server is not asked; the doomed count is compared
        // instead.
        int tranCount = _doomedTranCount ?? Sql.ToInt(await _c.ScalarAsync("SELECT @@TRANCOUNT;"));
        if (_doomedTranCount is null) _tranCount = tranCount;
        // A changed transaction count raises 266 with the entry and exit counts, such as 0 and 1;
        // inside a TRY this throws, otherwise the error is recorded and Pc still advances.
        if (tranCount != child.EntryTranCount)
            Raise(f, 266, 0, m.ErrorName, child.EntryTranCount, tranCount);
        f.Pc++;
    }

    /// Evaluates arguments, falling back to parameter defaults, into values of the parameters' types.
    private async Task<List<(object, string)>> BindArgs(Frame f, Module m, List<string> exprs, Rewrite rw, int line)
    {
        // All parameters are bound in one batch: each argument text, or the parameter default, is
        // SET into @__p0, @__p1 … declared with the parameter's type, so the server converts; a
        // parameter @n int given 1+1 yields 'SET @__p0 = 1+1;'.
        rw ??= new Rewrite();
        var sb = new StringBuilder();
        var extras = new List<(string, string)>();
        for (int i = 0; i < m.Params.Count; i++)
        {
            var p = m.Params[i];
            // A parameter with neither an argument nor a default throws NotSupportedException.
            string value = (i < exprs.Count ? exprs[i] : null) ?? p.Default ?? throw new NotSupportedException(m.Name + ": no value for " + p.Name);
            extras.Add(($"@__p{i}", p.Type));
            sb.Append($"SET @__p{i} = {value};\n");
        }
        // A module without parameters needs no batch.
        if (extras.Count == 0) return [];
        // track false keeps the binding batch from changing the caller's @@ROWCOUNT and @@ERROR.
        var o = await RunCore(f, sb.ToString(), rw, line, extras, false);
        return m.Params.Select((_, i) => o.Readback[$"@__p{i}"]).ToList();
    }

    private async Task<Frame> PushFrame(Frame caller, Module m, List<(object Value, string Type)> args, CallSite site)
    {
        // The frame uses the module's compiled Code and Source; Edit replaces both together.
        var f = NewFrame(caller, m, m.Source, caller.Depth + 1);
        f.Code = m.Code;
        f.CallSite = site;
        for (int i = 0; i < m.Params.Count; i++)
            f.Vars[m.Params[i].Name] = new Variable(m.Params[i].Name, m.Params[i].Type) { Value = args[i].Value, ValueType = args[i].Type };
        // Declared variables start null; Prescan skips names already present, so the parameters
        // set above keep their values.
        Prescan(f, m.Body.StatementList.Statements);
        // A called module starts with the caller's @@ROWCOUNT.
        f.RowCount = caller.RowCount;
        _stack.Add(f);
        // EnterFrame runs after the frame is on the stack, so if it throws the frame is still
        // popped by the surrounding cleanup.
        await EnterFrame(f);
        return f;
    }

    private async Task PopFrame(Frame f)
    {
        // The frame leaves the stack even when its cleanup batch fails.
        try { await LeaveFrame(f); }
        finally { _stack.Remove(f); }
    }

    /// Runs a module to its end on top of the current stack.
    private async Task<Frame> RunNested(Frame caller, Module m, List<(object, string)> args)
    {
        // The new frame is the bottom of a RunLoop of its own, so the loop ends when its code ends
        // instead of returning through FinishCall.
        var f = await PushFrame(caller, m, args, null);
        try { await RunLoop(f); }
        finally
        {
            while (_stack.Contains(f)) await PopFrame(_stack[^1]);
        }
        // The frame is returned after being popped, so its FunctionResult and variables can still
        // be read.
        return f;
    }

    /// Interprets the user scalar functions a statement calls, for stepping, breakpoints and watches, before
    /// the statement itself runs on the server. Calls whose arguments read columns are left to the server.
    private async Task StepIntoFunctions(Frame f, TSqlStatement s)
    {
        var refs = new RefVisitor();
        s.Accept(refs);
        // Only qualified calls can resolve to user functions here; each is looked up in the
        // frame's database.
        foreach (var call in refs.Calls.Where(c => c.CallTarget is MultiPartIdentifierCallTarget))
        {
            var m = await LoadModuleAsync(FunctionName(f.Source, call), f.Module?.Database ?? _batchDb);
            if (m is null || !m.IsFunction) continue;
            // Outside step-into mode a function is entered only when a breakpoint or watch names
            // it, compared with Module.Name.
            if (Mode != StepMode.Into && !Breakpoints.Any(b => string.Equals(b.Object, m.Name, StringComparison.OrdinalIgnoreCase)) && !Watches.Any(w => string.Equals(w.Object, m.Name, StringComparison.OrdinalIgnoreCase))) continue;
            var argRefs = new RefVisitor();
            foreach (var p in call.Parameters) p.Accept(argRefs);
            // Arguments that read columns have no single value before the statement runs, so such
            // calls are skipped.
            if (argRefs.Columns) continue;
            // Raising _debugOnly turns off pause-on-error inside the function, since failures here
            // are swallowed and the statement runs on the server regardless.
            _debugOnly++;
            try
            {
                var rw = new Rewrite();
                var exprs = call.Parameters.Select(p => RewriteText(f, rw, p)).ToList();
                await RunNested(f, m, await BindArgs(f, m, exprs, rw, s.StartLine));
            }
            catch (Exception e) when (e is not RewindSignal)
            {
                // the statement still runs on the server as usual
            }
            finally { _debugOnly--; }
        }
    }

    /// Records the session state a module is entered with and applies the module's own
    /// QUOTED_IDENTIFIER and ANSI_NULLS settings.
    private async Task EnterFrame(Frame f)
    {
        // Entry count, options and lock timeout are kept on the frame for the 266 check in
        // FinishCall and the restore in LeaveFrame.
        var row = (await _c.RunAsync("SELECT @@TRANCOUNT, @@OPTIONS, @@LOCK_TIMEOUT;")).UserResults[0].Rows[0];
        _tranCount = Sql.ToInt(row[0]);
        // With a doomed transaction the entry count is the doomed count, matching what FinishCall
        // compares at exit.
        f.EntryTranCount = _doomedTranCount ?? _tranCount;
        f.EntryOptions = Sql.ToInt(row[1]);
        f.EntryLockTimeout = Sql.ToInt(row[2]);
        var m = f.Module;
        var sb = new StringBuilder();
        // Bits 256 and 32 of @@OPTIONS are compared with the module's stored QUOTED_IDENTIFIER and
        // ANSI_NULLS; only a difference sends a SET.
        if (((f.EntryOptions & 256) != 0) != m.QuotedIdentifier)
            sb.Append($"SET QUOTED_IDENTIFIER {(m.QuotedIdentifier ? "ON" : "OFF")};\n");
        if (((f.EntryOptions & 32) != 0) != m.AnsiNulls)
            sb.Append($"SET ANSI_NULLS {(m.AnsiNulls ? "ON" : "OFF")};\n");
        if (sb.Length > 0)
            await _c.RunAsync(sb.ToString());
    }

    private static string RestoreOptions(int options, int lockTimeout)
    {
        // Each option is reset only if its current bit differs from the entry bit; NOCOUNT entered
        // off produces 'IF (@@OPTIONS & 512) <> 0 SET NOCOUNT OFF;'.
        var sb = new StringBuilder();
        foreach (var (bit, name) in Options)
            sb.Append($"IF (@@OPTIONS & {bit}) <> {options & bit} SET {name} {((options & bit) != 0 ? "ON" : "OFF")};\n");
        string timeout = lockTimeout.ToString(Inv);
        sb.Append($"IF @@LOCK_TIMEOUT <> {timeout} SET LOCK_TIMEOUT {timeout};\n");
        return sb.ToString();
    }

    /// Cleans up after a module: drops its temp tables (once no doomed transaction holds them), deallocates
    /// its cursors and restores the options it was entered with.
    private async Task LeaveFrame(Frame f)
    {
        var sb = new StringBuilder();
        // Only module frames own temp tables; tables left over from earlier frames are retried
        // every time.
        if (f.Module is not null)
            _pendingDrops.AddRange(f.CreatedTemps);
        foreach (var t in _pendingDrops)
            sb.Append($"IF XACT_STATE() <> -1 DROP TABLE IF EXISTS {Bracket(t)};\n");
        foreach (var c in f.CursorMap.Values)
            sb.Append($"IF CURSOR_STATUS('global', N'{c.Replace("'", "''")}') >= -1 DEALLOCATE {Bracket(c)};\n");
        if (f.Module is not null)
        {
            // SET options go back to their entry values first, then QUOTED_IDENTIFIER and
            // ANSI_NULLS separately.
            sb.Append(RestoreOptions(f.EntryOptions, f.EntryLockTimeout));
            if (((f.EntryOptions & 256) != 0) != f.Module.QuotedIdentifier)
                sb.Append($"SET QUOTED_IDENTIFIER {((f.EntryOptions & 256) != 0 ? "ON" : "OFF")};\n");
            if (((f.EntryOptions & 32) != 0) != f.Module.AnsiNulls)
                sb.Append($"SET ANSI_NULLS {((f.EntryOptions & 32) != 0 ? "ON" : "OFF")};\n");
        }
        // The trailing SELECT reports whether the drops could run and refreshes the cached
        // @@OPTIONS after the restore.
        sb.Append("SELECT XACT_STATE(), @@OPTIONS;\n");
        var r = await _c.RunAsync(sb.ToString());
        // No result set means the batch failed before the SELECT; pending drops and options stay
        // as they were.
        if (r.UserResults.Count == 0) return;
        if (Sql.ToInt(r.UserResults[0].Rows[0][0]) != -1)
            _pendingDrops.Clear();
        _options = Sql.ToInt(r.UserResults[0].Rows[0][1]);
    }

    private async Task ReadSessionState()
    {
        var row = (await _c.RunAsync("SELECT @@TRANCOUNT, @@OPTIONS, DB_NAME();")).UserResults[0].Rows[0];
        _tranCount = Sql.ToInt(row[0]);
        _options = Sql.ToInt(row[1]);
        _currentDb = ((SqlString)row[2]).Value;
    }

    /// Saves the interpreter state at the start of an outermost transaction, for a later rewind.
    private async Task TakeSnapshot()
    {
        // Captures every frame on the stack with session options, lock timeout and @@IDENTITY;
        // FrameState.Of copies collections so later changes do not reach the snapshot.
        var row = (await _c.RunAsync("SELECT @@OPTIONS, @@LOCK_TIMEOUT;")).UserResults[0].Rows[0];
        _snapshot = new Snapshot(_stack.Select(FrameState.Of).ToList(), _identity, Sql.ToInt(row[0]), Sql.ToInt(row[1]));
    }

    /// Whether the frames of the snapshot are still at the bottom of the stack.
    private bool CanRewind() =>
        _snapshot is { } s && s.Frames.Count <= _stack.Count && s.Frames.Select((st, i) => st.Frame == _stack[i]).All(x => x);

    /// Rolls the transaction back and restores every frame to the state the snapshot recorded.
    private async Task DoRewind()
    {
        var snap = _snapshot;
        // Frames pushed after the snapshot are popped first, running their cleanup.
        while (_stack.Count > snap.Frames.Count)
            await PopFrame(_stack[^1]);
        // Rolls back, then deallocates cursors the kept frames declared since the snapshot and
        // restores options; cursors that existed then are kept.
        var sb = new StringBuilder("IF @@TRANCOUNT > 0 ROLLBACK;\n");
        foreach (var st in snap.Frames)
            foreach (var (name, global) in st.Frame.CursorMap)
                if (!st.CursorMap.ContainsKey(name))
                    sb.Append($"IF CURSOR_STATUS('global', N'{global.Replace("'", "''")}') >= -1 DEALLOCATE {Bracket(global)};\n");
        sb.Append(RestoreOptions(snap.Options, snap.LockTimeout));
        await _c.RunAsync(sb.ToString());

        foreach (var st in snap.Frames)
        {
            var f = st.Frame;
            // If the code was edited since the snapshot, the saved Pc is mapped into the new code.
            f.Pc = f.Code == st.Code ? st.Pc : Code.Map(st.Code, st.Source, st.Pc, f.Code, f.Source);
            foreach (var (name, v) in f.Vars)
            {
                // Variables with no saved value, such as ones added by an edit, go back to null.
                if (st.Vars.TryGetValue(name, out var saved)) { v.Value = saved.Value; v.ValueType = saved.Type; }
                else { v.Value = null; v.ValueType = ""; }
            }
            foreach (var (name, t) in f.Tables)
            {
                if (st.Tables.TryGetValue(name, out var saved)) { t.Rows = saved.Rows.ToList(); t.Types = saved.Types; t.LastIdentity = saved.LastIdentity; }
                else { t.Rows = []; t.Types = []; t.LastIdentity = null; }
            }
            f.TempMap.Clear();
            foreach (var kv in st.TempMap) f.TempMap[kv.Key] = kv.Value;
            f.CursorMap.Clear();
            foreach (var kv in st.CursorMap) f.CursorMap[kv.Key] = kv.Value;
            f.CreatedTemps.Clear();
            f.CreatedTemps.AddRange(st.CreatedTemps);
            // Enumerating a Stack yields the top first, so the saved list is reversed to rebuild
            // the same order.
            f.Catch = new Stack<(TryRegion, SqlRunError)>(st.Catch.AsEnumerable().Reverse());
            f.RowCount = st.RowCount;
            f.Error = st.Error;
            f.ScopeIdentity = st.ScopeIdentity;
            f.ReturnValue = st.ReturnValue;
        }
        // The rollback ended any doomed transaction; session state is then read fresh from the
        // server.
        _identity = snap.Identity;
        _doomedTranCount = null;
        await ReadSessionState();
    }

    /// Wraps a statement into a batch that declares the variables and table variables it uses with their current
    /// values, runs it, and reads back the counters, the error, the session state and the new values.
    private BatchPlan BuildBatch(Frame f, string core, Rewrite rw, IReadOnlyList<(string Name, string Type)> extras, bool wrap, bool safe)
    {
        // Only names the rewrite referenced and the frame owns are carried, so a caller's
        // variables never enter the batch.
        var vars = rw.Vars.Where(f.Vars.ContainsKey).Select(n => f.Vars[n]).ToList();
        var tables = rw.Tables.Where(f.Tables.ContainsKey).Select(n => f.Tables[n]).ToList();
        var sb = new StringBuilder();
        // The @__ variables hold the readback; @__xa and @__nc keep the XACT_ABORT (16384) and
        // NOCOUNT (512) bits as they were before the batch changes them.
        sb.Append("DECLARE @__ok bit = 0, @__rc bigint, @__err int, @__si numeric(38,0), @__ii numeric(38,0), @__en int, @__em nvarchar(4000), @__es int, @__est int, @__el int, @__ep nvarchar(128), @__dt int, @__xa int = @@OPTIONS & 16384, @__nc int = @@OPTIONS & 512;\n");
        // NOCOUNT stays on while the set-up inserts run and is turned back off before the
        // statement only if it was off.
        sb.Append("SET NOCOUNT ON;\n");
        // With the safe flag XACT_ABORT is off for the statement, so an error lets the batch go on
        // to its readback; it is restored after the statement.
        if (safe)
            sb.Append("SET XACT_ABORT OFF;\n");
        foreach (var (name, type) in extras)
            sb.Append($"DECLARE {name} {type};\n");
        foreach (var v in vars)
            sb.Append($"DECLARE {v.Name} {v.Type} = {Sql.Literal(v.Value, v.ValueType)};\n");
        // Substituted counters and error functions become variables with literal initial values,
        // usable anywhere an expression is.
        foreach (var (name, type, literal) in rw.Subs)
            sb.Append($"DECLARE {name} {type} = {literal};\n");
        foreach (var t in tables)
            Materialize(sb, t);
        // One insert into a table whose identity starts at Sentinel sets SCOPE_IDENTITY() and
        // @@IDENTITY to Sentinel, which ApplyReadback reads as no identity produced.
        sb.Append($"DECLARE @__dbg_s TABLE (i numeric(38,0) IDENTITY({Sentinel}, 1)); INSERT @__dbg_s DEFAULT VALUES;\n");
        sb.Append("IF @__nc = 0 SET NOCOUNT OFF;\n");
        if (wrap)
            sb.Append("BEGIN TRY\n");
        int userLine = sb.ToString().Count(ch => ch == '\n') + 1;
        string body = core.TrimEnd();
        // A leading semicolon terminates the preceding set-up statement so a CTE's WITH starts a
        // statement of its own.
        if (body.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
            body = ";" + body;
        if (!body.EndsWith(';'))
            body += ";";
        sb.Append(body).Append('\n');
        // Captured right after the statement, before anything resets them; @__ok = 1 marks that
        // the statement completed.
        sb.Append("SELECT @__rc = ROWCOUNT_BIG(), @__err = @@ERROR, @__si = SCOPE_IDENTITY(), @__ii = @@IDENTITY, @__ok = 1;\n");
        // With wrapping, an error is caught inside the batch so the readback still runs; a doomed
        // transaction is rolled back there and its count kept in @__dt.
        if (wrap)
            sb.Append("END TRY\nBEGIN CATCH\nSELECT @__en = ERROR_NUMBER(), @__em = ERROR_MESSAGE(), @__es = ERROR_SEVERITY(), @__est = ERROR_STATE(), @__el = ERROR_LINE(), @__ep = ERROR_PROCEDURE();\n")
              .Append("IF XACT_STATE() = -1 BEGIN SET @__dt = @@TRANCOUNT; ROLLBACK; END\nEND CATCH\n");
        if (safe)
            sb.Append("IF @__xa <> 0 SET XACT_ABORT ON;\n");
        // The readback row is marked by its __dbg__ column and carries counters, the caught error,
        // transaction count, options, database, the extras and each carried variable under its own
        // name.
        sb.Append("SELECT 0 AS __dbg__, @__ok AS __ok, @__rc AS __rc, @__err AS __err, @__si AS __si, @__ii AS __ii, @__en AS __en, @__em AS __em, @__es AS __es, @__est AS __est, @__el AS __el, @__ep AS __ep, @__dt AS __dt, @@TRANCOUNT AS __tc, @@OPTIONS AS __opt, DB_NAME() AS __db");
        foreach (var (name, _) in extras)
            sb.Append($", {name} AS [{name}]");
        foreach (var v in vars)
            sb.Append($", {v.Name} AS [{v.Name}]");
        sb.Append(";\n");
        // One SELECT per table variable, in plan.Tables order, returns its rows for Absorb.
        foreach (var t in tables)
            sb.Append($"SELECT {string.Join(", ", t.Columns.Select(c => Bracket(c.Name)))} FROM {t.Name};\n");
        return new BatchPlan(sb.ToString(), userLine, vars, tables);
    }

    /// Runs one statement's batch. With an error handler and outside a step-into, the batch first runs without
    /// XACT_ABORT so an error can pause the session before it takes effect.
    private async Task<BatchOutcome> RunCore(Frame f, string core, Rewrite rw, int coreLine, IReadOnlyList<(string, string)> extras = null, bool track = true, TSqlStatement stmt = null)
    {
        extras ??= [];
        // Pausing on errors needs an OnError handler, no function step-in in progress, and a
        // statement that is not a PredicateSetStatement.
        bool safe = OnError is not null && _debugOnly == 0 && stmt is not PredicateSetStatement;
        BatchPlan plan;
        BatchOutcome o;
        while (true)
        {
            // TRY wrapping is used only without the safe flag and only when a TRY is active, so
            // the batch's CATCH hands the error back as a SqlRunError.
            plan = BuildBatch(f, core, rw, extras, !safe && TryActive(), safe);
            LastBatch = plan.Sql;
            Batches++;
            await EnsureDatabase(f);
            o = await _c.RunAsync(plan.Sql);
            // PauseOnError returns null only to rerun the statement, and the rerun has the safe
            // flag off, so the loop runs at most twice.
            if (!safe || (o.Readback is not null && o.Errors.Count == 0)) break;
            var handled = await PauseOnError(f, plan, o, coreLine, core, stmt);
            if (handled is not null) return handled;
            safe = false;
        }

        Output.Messages.AddRange(o.Messages);
        Output.Results.AddRange(o.UserResults);
        var rb = o.Readback;
        // No readback means the batch stopped before its final SELECT.
        if (rb is null)
        {
            _tranCount = Sql.ToInt(await _c.ScalarAsync("SELECT @@TRANCOUNT;"));
            var first = o.Errors.FirstOrDefault();
            // Inside a module, errors that are all compile errors end only that module; anything
            // else aborts the run.
            if (first is not null && f.Module is not null && o.Errors.All(e => CompileErrors.Contains(e.Number)))
                throw new ScopeAbortException(ErrorOf(first, f, coreLine, plan.UserLine));
            foreach (var e in o.Errors) Output.Errors.Add(e.Number);
            throw new BatchAbortedException();
        }

        foreach (var e in o.Errors) Output.Errors.Add(e.Number);
        var changes = ApplyReadback(f, plan, o, track);
        // A caught error (__ok unset, __en filled) is rethrown as SqlRunError for Unwind, after
        // the frame has taken the values read back.
        if (!(rb["__ok"].Value is SqlBoolean ok && ok.Value) && rb["__en"].Value is SqlInt32 number)
        {
            string procedure = rb["__ep"].Value is SqlString p ? p.Value : null;
            int line = Sql.ToInt(rb["__el"].Value);
            // An error raised in a called object keeps that object's name and line; one in the
            // statement itself is mapped back to its source line.
            if (procedure is null)
            {
                procedure = f.Module?.ErrorName;
                line = coreLine + (line - plan.UserLine);
            }
            throw new SqlRunError(number.Value, ((SqlString)rb["__em"].Value).Value, Sql.ToInt(rb["__es"].Value), Sql.ToInt(rb["__est"].Value), line, procedure);
        }
        // Watches are checked only for statements, not for conditions, evaluations or argument
        // binding.
        if (stmt is not null)
            await CheckWatches(f, changes);
        return o;
    }

    /// Lets the host decide about a failed statement. Returns null to run the statement again the ordinary
    /// way, or the outcome to continue with.
    private async Task<BatchOutcome> PauseOnError(Frame f, BatchPlan plan, BatchOutcome o, int coreLine, string core, TSqlStatement stmt)
    {
        int before = _tranCount;
        // The transaction count comes from the readback when the batch got that far, otherwise
        // from the server.
        int after = o.Readback is not null
            ? Sql.ToInt(o.Readback["__tc"].Value)
            : Sql.ToInt(await _c.ScalarAsync("SELECT @@TRANCOUNT;"));
        // An aborted batch skipped its own XACT_ABORT restore, so it is done here.
        if (o.Readback is null && (_options & 0x4000) != 0)
            await _c.RunAsync("SET XACT_ABORT ON;");
        var first = o.Errors.FirstOrDefault() ?? throw new InvalidOperationException("the batch stopped without an error");
        var err = ErrorOf(first, f, coreLine, plan.UserLine);
        // lost is true when an open transaction has a lower count after the failure, such as 1
        // before and 0 after.
        bool lost = before > 0 && after < before;
        _tranCount = after;

        var action = await OnError(new ErrorStop(f, err.Line, core.Split('\n')[0].Trim(), err.Number, err.Message, lost, CanRewind()));
        switch (action)
        {
            case ErrorAction.Retry:
                // Retry reruns the statement at the same Pc, skipping its stop once.
                _skipStop = true;
                throw new RetrySignal();
            case ErrorAction.Skip:
                // Skip keeps whatever the failed attempt did and RunLoop moves past the statement.
                throw new SkipSignal();
            case ErrorAction.Rewind:
                // A rewind that is not possible falls through to ordinary handling.
                if (CanRewind()) throw new RewindSignal();
                break;
        }

        // When the transaction count is unchanged the statement is run again the ordinary way, so
        // XACT_ABORT and TRY act on it as usual; an EXEC is never rerun.
        if (after == before && stmt is not ExecuteStatement)
            return null;
        Output.Messages.AddRange(o.Messages);
        Output.Results.AddRange(o.UserResults);
        // An aborted batch whose errors are all compile errors ends just the module, as in
        // RunCore.
        if (o.Readback is null && f.Module is not null && o.Errors.All(x => CompileErrors.Contains(x.Number)))
            throw new ScopeAbortException(err);
        bool xactAbort = (_options & 0x4000) != 0;
        if (TryActive())
        {
            // With XACT_ABORT on and a transaction open, the debugger rolls it back now and
            // records its count as doomed, which GlobalSub and FunctionSub report in the CATCH
            // block; a transaction the error itself ended is marked doomed with its count from
            // before.
            if (after > 0 && xactAbort)
            {
                await _c.RunAsync("IF @@TRANCOUNT > 0 ROLLBACK;");
                _doomedTranCount = after;
                _tranCount = 0;
            }
            else if (lost)
                _doomedTranCount = before;
            // The error then goes to Unwind like any caught error.
            throw err;
        }
        foreach (var e in o.Errors) Output.Errors.Add(e.Number);
        // Outside any TRY and without XACT_ABORT, execution continues after the statement with
        // @@ERROR set and @@ROWCOUNT 0.
        if (o.Readback is not null && !xactAbort)
        {
            f.Error = err.Number;
            f.RowCount = 0;
            return o;
        }
        // With XACT_ABORT on outside any TRY, an open transaction is rolled back and the run
        // aborts.
        if (after > 0 && xactAbort)
        {
            await _c.RunAsync("IF @@TRANCOUNT > 0 ROLLBACK;");
            _tranCount = 0;
        }
        throw new BatchAbortedException();
    }

    /// <summary>
    /// Errors raised inside another object keep its name and line; errors in the statement get this
    /// frame's module name and the line mapped from batch to source.
    /// </summary>
    private static SqlRunError ErrorOf(SqlError e, Frame f, int coreLine, int userLine) =>
        !string.IsNullOrEmpty(e.Procedure)
            ? new SqlRunError(e.Number, e.Message, e.Class, e.State, e.LineNumber, e.Procedure)
            : new SqlRunError(e.Number, e.Message, e.Class, e.State, coreLine + (e.LineNumber - userLine), f.Module?.ErrorName);

    /// Takes the values a batch read back into the frame and the session state, and lists what changed.
    private List<(string, string, string)> ApplyReadback(Frame f, BatchPlan plan, BatchOutcome o, bool track, bool keepSnapshot = false)
    {
        var rb = o.Readback;
        var changes = new List<(string, string, string)>();
        foreach (var v in plan.Vars)
        {
            string before = Sql.Format(v.Value);
            // The value is stored with the type it was read with, so the next batch can declare a
            // literal of that type.
            var (value, type) = rb[v.Name];
            v.Value = value;
            v.ValueType = type;
            string after = Sql.Format(v.Value);
            if (before != after) changes.Add((v.Name, before, after));
        }
        for (int i = 0; i < plan.Tables.Count; i++)
        {
            var t = plan.Tables[i];
            string before = Render(t);
            int count = t.Rows.Count;
            // Absorb replaces the rows with the result set at the same position as the table in
            // plan.Tables.
            Absorb(t, o.Tables[i]);
            if (before != Render(t)) changes.Add((t.Name, $"{count} rows", $"{t.Rows.Count} rows"));
        }
        _tranCount = Sql.ToInt(rb["__tc"].Value);
        _options = Sql.ToInt(rb["__opt"].Value);
        _currentDb = ((SqlString)rb["__db"].Value).Value;
        // At batch level a USE moves the batch database too; inside a module it does not.
        if (f.Module is null)
            _batchDb = _currentDb;
        // A non-null __dt means the batch's CATCH rolled back an uncommittable transaction; its
        // count becomes the doomed count.
        if (rb["__dt"].Value is { } doomed)
            _doomedTranCount = Sql.ToInt(doomed);
        // Counters and identities are taken only when tracking and the statement completed; a
        // caught error leaves them to Unwind.
        if (track && rb["__ok"].Value is SqlBoolean ok && ok.Value)
        {
            f.RowCount = Sql.ToLong(rb["__rc"].Value);
            f.Error = Sql.ToInt(rb["__err"].Value);
            // A value equal to Sentinel means no identity was produced, so the previous
            // SCOPE_IDENTITY() and @@IDENTITY stay.
            if (rb["__si"].Value is SqlDecimal si && si.ToString() != Sentinel)
                f.ScopeIdentity = si;
            if (rb["__ii"].Value is SqlDecimal ii && ii.ToString() != Sentinel)
                _identity = ii;
        }
        // With no transaction left the rewind snapshot is dropped, unless the caller asked to keep
        // it.
        if (!keepSnapshot && _tranCount == 0 && _doomedTranCount is null)
            _snapshot = null;
        return changes;
    }

    /// Declares a table variable and fills it with its rows. For an identity column the seed is set to the
    /// first value and gaps are recreated by inserting and deleting filler rows, so the next identity matches.
    private static void Materialize(StringBuilder sb, TableVariable t)
    {
        // Without an identity column the declaration text is used as is and rows are inserted in
        // their stored order.
        if (t.IdentityIndex < 0)
        {
            sb.Append($"DECLARE {t.Declaration};\n");
            foreach (var r in t.Rows)
                sb.Append(InsertRow(t, r));
            return;
        }

        decimal Id(object[] r) => Sql.ToDecimal(r[t.IdentityIndex]);
        // Rows are sorted along the increment: ascending for a positive one, descending for a
        // negative one.
        var rows = t.Rows.OrderBy(r => Id(r) * Math.Sign(t.Increment)).ToList();
        // The seed is the first row's identity; an empty table starts one step after the last
        // identity handed out, or at the declared seed if none was.
        decimal seed = rows.Count > 0 ? Id(rows[0]) : t.LastIdentity is { } last ? last + t.Increment : t.Seed;
        string declaration = t.Declaration.Remove(t.IdentitySpan.Start, t.IdentitySpan.Length)
            .Insert(t.IdentitySpan.Start, string.Create(Inv, $"IDENTITY({seed}, {t.Increment})"));
        sb.Append($"DECLARE {declaration};\n");
        string column = Bracket(t.Columns[t.IdentityIndex].Name);
        decimal next = seed;
        object[] previous = null;
        foreach (var r in rows)
        {
            // Each missing identity is consumed by inserting a copy of the next row and deleting
            // it; with rows 1 and 4 and increment 1, row 1 gets 1, ids 2 and 3 are inserted and
            // deleted, and row 4 gets 4.
            while (next != Id(r))
            {
                sb.Append(InsertRow(t, r)).Append(string.Create(Inv, $"DELETE {t.Name} WHERE {column} = {next};\n"));
                next += t.Increment;
            }
            sb.Append(InsertRow(t, r));
            next += t.Increment;
            previous = r;
        }
        // Identities handed out after the last surviving row are consumed the same way; with
        // LastIdentity 6 after row 4, ids 5 and 6 are inserted and deleted, leaving next at 7.
        if (previous is not null && t.LastIdentity is { } lastIdentity)
            for (; (next - lastIdentity) * Math.Sign(t.Increment) <= 0; next += t.Increment)
                sb.Append(InsertRow(t, previous)).Append(string.Create(Inv, $"DELETE {t.Name} WHERE {column} = {next};\n"));
    }

    private static string InsertRow(TableVariable t, object[] r)
    {
        // Columns MakeTable marked not insertable (identity, computed, rowversion) are left out; a
        // table with only such columns uses DEFAULT VALUES.
        var cols = t.Columns.Select((c, i) => (c, i)).Where(x => x.c.Insertable).ToList();
        if (cols.Count == 0)
            return "INSERT " + t.Name + " DEFAULT VALUES;\n";
        return $"INSERT {t.Name} ({string.Join(", ", cols.Select(x => Bracket(x.c.Name)))}) VALUES ({string.Join(", ", cols.Select(x => Sql.Literal(r[x.i], t.Types[x.i])))});\n";
    }

    private static void Absorb(TableVariable t, ResultSet set)
    {
        // The result set's types replace the stored ones, so later literals match what the server
        // returned.
        t.Rows = set.Rows;
        t.Types = set.Types;
        if (t.IdentityIndex < 0 || set.Rows.Count == 0) return;
        var ids = set.Rows.Select(r => Sql.ToDecimal(r[t.IdentityIndex])).ToList();
        // The edge is the maximum id for a positive increment and the minimum for a negative one;
        // LastIdentity only moves forward, so with 6 recorded, ids 1 and 4 keep it at 6 while an
        // id of 7 raises it to 7.
        decimal edge = t.Increment > 0 ? ids.Max() : ids.Min();
        if (t.LastIdentity is not { } last || (edge - last) * Math.Sign(t.Increment) > 0)
            t.LastIdentity = edge;
    }

    /// Raises a server message by number, filling its %d and %ld placeholders in order.
    private void Raise(Frame f, int number, int line, string procedure, params object[] args)
    {
        int k = 0;
        // Each %d or %ld becomes {0}, {1} … in order, then the args fill them, so args must follow
        // the placeholders' order in the text.
        string message = string.Format(Inv, Regex.Replace(_messages[number], "%ld|%d", _ => "{" + k++ + "}"), args);
        // Severity is 16; state is 2 for 266 and 1 otherwise.
        var e = new SqlRunError(number, message, 16, number == 266 ? 2 : 1, line, procedure);
        // Inside a TRY the error is thrown for Unwind; otherwise it is recorded, @@ERROR is set
        // and execution continues.
        if (TryActive()) throw e;
        Output.Errors.Add(number);
        f.Error = number;
    }

    /// <summary>
    /// Rewrites a whole fragment, with the start widened over a leading EXISTS keyword.
    /// </summary>
    private string RewriteText(Frame f, Rewrite rw, TSqlFragment frag) =>
        RewriteRange(f, rw, frag, StartOf(frag).Offset, frag.StartOffset + frag.FragmentLength);

    /// Where a fragment's text begins, including the EXISTS keyword that the parser leaves out of an
    /// EXISTS predicate.
    private static (int Offset, int Line) StartOf(TSqlFragment frag)
    {
        int offset = frag.StartOffset, line = frag.StartLine;
        var v = new ExistsVisitor();
        frag.Accept(v);
        // For each EXISTS predicate the nearest earlier token that is not whitespace or a comment
        // is examined; if it is EXISTS and lies before the current start, the start moves back to
        // it.
        foreach (var e in v.Found)
        {
            for (int i = e.FirstTokenIndex - 1; i >= 0; i--)
            {
                var token = e.ScriptTokenStream[i];
                if (token.TokenType is TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment)
                    continue;
                if (token.TokenType == TSqlTokenType.Exists && token.Offset < offset)
                {
                    offset = token.Offset;
                    line = token.Line;
                }
                break;
            }
        }
        return (offset, line);
    }

    /// The text between two offsets with session values substituted: frame-local counters and error functions
    /// become declared variables, and temp tables and local cursors the debugger renamed get their new names.
    private string RewriteRange(Frame f, Rewrite rw, TSqlFragment root, int start, int end, string source = null)
    {
        string src = source ?? f.Source;
        // Only fragments wholly inside the range are rewritten, which matters when root spans more
        // text, as with DECLARE CURSOR or a parsed IF.
        bool Inside(TSqlFragment x) => x.StartOffset >= start && x.StartOffset + x.FragmentLength <= end;
        var refs = new RefVisitor();
        root.Accept(refs);
        var edits = new List<(int Offset, int Length, string Text)>();

        // A table variable wins over a scalar of the same name; names the frame does not know are
        // left to the server.
        foreach (var v in refs.Vars.Where(Inside))
        {
            if (f.Tables.ContainsKey(v.Name)) rw.Tables.Add(v.Name);
            else if (f.Vars.ContainsKey(v.Name)) rw.Vars.Add(v.Name);
        }
        foreach (var g in refs.Globals.Where(Inside))
        {
            string name = g.Name.ToUpperInvariant();
            // With Counters off, @@ROWCOUNT and @@ERROR keep their server meaning.
            if (!rw.Counters && name is "@@ROWCOUNT" or "@@ERROR") continue;
            // rw.Sub gives each distinct global one variable, reused on every occurrence.
            if (GlobalSub(f, name) is { } sub)
                edits.Add((g.StartOffset, g.FragmentLength, rw.Sub(name, sub.Type, sub.Literal)));
        }
        foreach (var call in refs.Calls.Where(Inside))
        {
            string name = call.FunctionName.Value.ToUpperInvariant();
            // Only bare calls without arguments can be session functions; anything with a target
            // or arguments stays as written.
            if (call.CallTarget is not null || call.Parameters.Count > 0) continue;
            if (!rw.Counters && name == "ROWCOUNT_BIG") continue;
            if (FunctionSub(f, name) is { } sub)
                edits.Add((call.StartOffset, call.FragmentLength, rw.Sub(name + "()", sub.Type, sub.Literal)));
        }
        foreach (var o in refs.Objects.Where(Inside))
        {
            var id = o.BaseIdentifier;
            // Only local temp tables (a single leading #) are mapped; ## tables keep their names.
            if (id is null || !id.Value.StartsWith('#') || id.Value.StartsWith("##")) continue;
            string temp = ResolveTemp(f, id.Value);
            if (!string.Equals(temp, id.Value, StringComparison.OrdinalIgnoreCase))
                edits.Add((id.StartOffset, id.FragmentLength, Bracket(temp)));
        }
        foreach (var c in refs.Cursors.Where(Inside))
        {
            // Cursors written as GLOBAL are never renamed.
            if (c.IsGlobal) continue;
            var id = c.Name.Identifier;
            if (id is not null && f.CursorMap.TryGetValue(id.Value, out var global))
                edits.Add((id.StartOffset, id.FragmentLength, Bracket(global)));
        }

        var sb = new StringBuilder(src, start, end - start, end - start + 64);
        // Edits are applied from the last offset back, so earlier offsets stay valid when
        // replacement text changes length.
        foreach (var (offset, length, text) in edits.OrderByDescending(e => e.Offset))
        {
            sb.Remove(offset - start, length);
            sb.Insert(offset - start, text);
        }
        return sb.ToString();
    }

    private (string Type, string Literal)? GlobalSub(Frame f, string name) => name switch
    {
        "@@ROWCOUNT" => ("int", f.RowCount.ToString(Inv)),
        "@@ERROR" => ("int", f.Error.ToString(Inv)),
        "@@IDENTITY" => ("numeric(38,0)", _identity is { } id ? id.ToString() : "NULL"),
        "@@PROCID" => ("int", f.ObjectId.ToString(Inv)),
        "@@NESTLEVEL" => ("int", f.Depth.ToString(Inv)),
        "@@TRANCOUNT" when _doomedTranCount is { } tc => ("int", tc.ToString(Inv)),
        _ => null
    };

    private (string Type, string Literal)? FunctionSub(Frame f, string name)
    {
        // The ERROR_ functions read the innermost pending CATCH error of this frame or a caller,
        // and are NULL outside any CATCH.
        var e = CurrentCatchError(f);
        return name switch
        {
            "ROWCOUNT_BIG" => ("bigint", f.RowCount.ToString(Inv)),
            "SCOPE_IDENTITY" => ("numeric(38,0)", f.ScopeIdentity is { } si ? si.ToString() : "NULL"),
            "XACT_STATE" when _doomedTranCount is not null => ("smallint", "-1"),
            "ERROR_NUMBER" => ("int", e?.Number.ToString(Inv) ?? "NULL"),
            "ERROR_SEVERITY" => ("int", e?.Severity.ToString(Inv) ?? "NULL"),
            "ERROR_STATE" => ("int", e?.State.ToString(Inv) ?? "NULL"),
            "ERROR_LINE" => ("int", e?.Line.ToString(Inv) ?? "NULL"),
            "ERROR_MESSAGE" => ("nvarchar(4000)", NLiteral(e?.Message)),
            "ERROR_PROCEDURE" => ("nvarchar(128)", NLiteral(e?.Procedure)),
            _ => null
        };
    }

    /// Whether a statement writes to the transaction log, which a doomed transaction forbids.
    private static bool WritesToLog(TSqlStatement s) => s switch
    {
        CommitTransactionStatement or CreateTableStatement => true,
        InsertStatement i => i.InsertSpecification.Target is not VariableTableReference,
        UpdateStatement u => u.UpdateSpecification.Target is not VariableTableReference,
        DeleteStatement d => d.DeleteSpecification.Target is not VariableTableReference,
        MergeStatement m => m.MergeSpecification.Target is not VariableTableReference,
        SelectStatement { Into: not null } => true,
        _ => false
    };

    private static SqlRunError CurrentCatchError(Frame f)
    {
        // Walks parent frames, so a module called from a CATCH block sees its caller's pending
        // error.
        for (var a = f; a is not null; a = a.Parent)
            if (a.Catch.Count > 0) return a.Catch.Peek().Pending;
        return null;
    }

    /// The local temp table a CREATE TABLE or SELECT INTO creates, if any.
    private static string TempCreated(TSqlStatement s)
    {
        string name = s switch
        {
            CreateTableStatement c => c.SchemaObjectName.BaseIdentifier.Value,
            SelectStatement { Into: { } into } => into.BaseIdentifier.Value,
            _ => null
        };
        // Names starting with # but not ## are local temp tables; anything else yields null.
        return name is null || !name.StartsWith('#') || name.StartsWith("##") ? null : name;
    }

    private static string ResolveTemp(Frame f, string name)
    {
        // The nearest frame that renamed the table decides, this one first; a name nobody renamed
        // passes through unchanged.
        for (var a = f; a is not null; a = a.Parent)
            if (a.TempMap.TryGetValue(name, out var mapped)) return mapped;
        return name;
    }

    /// Gives a module's temp table its own name when a caller already has one with that name.
    private async Task PrepareTempCreate(Frame f, string name)
    {
        // Batch frames never rename, and a name this frame already mapped keeps its mapping.
        if (f.Module is null || f.TempMap.ContainsKey(name)) return;
        string current = ResolveTemp(f, name);
        // A table this frame created itself is not a caller's, so it needs no rename.
        if (f.CreatedTemps.Contains(current, StringComparer.OrdinalIgnoreCase)) return;
        // OBJECT_ID through tempdb.. finds a visible temp table of that name; if there is one, #t
        // in frame 3 becomes #t__dbg3.
        if (await _c.ScalarAsync("SELECT OBJECT_ID(N'tempdb.." + current.Replace("'", "''") + "');") is not null)
        {
            f.TempMap[name] = $"{name}__dbg{f.Id}";
            Warnings.Add(f.ObjectName + " creates " + name + " while a calling procedure has one with that name. SQL Server uses the inner table only if both have the same columns; otherwise it may use the caller's table.");
        }
    }

    /// Declares a local cursor as a global one under a name of its own, so it outlives the batch.
    private string DeclareCursor(Frame f, DeclareCursorStatement dc, Rewrite rw)
    {
        var options = dc.CursorDefinition.Options;
        // A cursor is local when it says LOCAL, or says neither LOCAL nor GLOBAL and the default
        // is local, taken from the module's database inside a module.
        bool local = options.Any(o => o.OptionKind == CursorOptionKind.Local)
                     || ((f.Module?.CursorDefaultLocal ?? _cursorDefaultLocal) && !options.Any(o => o.OptionKind == CursorOptionKind.Global));
        if (!local)
            return RewriteText(f, rw, dc);
        // The frame id keeps same-named cursors of different frames apart: cursor c in frame 2
        // becomes __dbg_c2_c.
        string global = $"__dbg_c{f.Id}_{dc.Name.Value}";
        f.CursorMap[dc.Name.Value] = global;
        // Remaining option names become keywords by inserting underscores at case changes, so
        // ForwardOnly becomes FORWARD_ONLY.
        var kept = options.Where(o => o.OptionKind is not (CursorOptionKind.Local or CursorOptionKind.Global))
            .Select(o => Regex.Replace(o.OptionKind.ToString(), "(?<=[a-z])(?=[A-Z])", "_").ToUpperInvariant());
        // The query is taken from the cursor's SELECT to the end of the statement, with variables
        // and temp names substituted.
        string select = RewriteRange(f, rw, dc, dc.CursorDefinition.Select.StartOffset, dc.StartOffset + dc.FragmentLength);
        return $"DECLARE {Bracket(global)} CURSOR GLOBAL {string.Join(" ", kept)} FOR {select}";
    }

    /// The T-SQL procedure an EXEC calls, or null when it calls anything else.
    private async Task<Module> ResolveProcAsync(Frame f, ExecuteStatement e)
    {
        // Only an EXEC naming a procedure directly qualifies; other forms return null and run on
        // the server.
        if (e.ExecuteSpecification.ExecutableEntity is not ExecutableProcedureReference { ProcedureReference.ProcedureReference: { } proc })
            return null;
        // Temporary procedures are left to the server.
        if (proc.Name.BaseIdentifier.Value.StartsWith('#'))
            return null;
        // Each part is bracketed so the cache key does not depend on how the name was quoted.
        string name = string.Join(".", proc.Name.Identifiers.Select(i => Bracket(i.Value)));
        var m = await LoadModuleAsync(name, f.Module?.Database ?? _batchDb);
        return m is not null && !m.IsFunction ? m : null;
    }

    /// <summary>
    /// Keeps the qualifier text as written and brackets the function name: dbo.f becomes dbo.[f].
    /// </summary>
    private static string FunctionName(string src, FunctionCall c) =>
        Text(src, ((MultiPartIdentifierCallTarget)c.CallTarget).MultiPartIdentifier) + ".[" + c.FunctionName.Value.Replace("]", "]]") + "]";

    /// The database a name points into, or <paramref name="inDb"/> when it names none.
    private static string ResolveIn(string name, string inDb)
    {
        // otherdb.dbo.p resolves to otherdb; a name without a database part, or one that fails to
        // parse, resolves to inDb.
        var n = new TSql170Parser(true).ParseSchemaObjectName(new StringReader(name), out var errors);
        return (errors.Count == 0 ? n?.DatabaseIdentifier?.Value : null) ?? inDb;
    }

    /// Loads a procedure or scalar function by name, caching the result (a miss too) per database and name.
    private async Task<Module> LoadModuleAsync(string name, string inDb)
    {
        string db = ResolveIn(name, inDb);
        // The key uses the name as written, so dbo.p and [dbo].[p] are separate keys that end up
        // at one Module.
        string key = db + "|" + name;
        if (_modules.TryGetValue(key, out var cached))
            return cached;
        string sql = "SELECT o.object_id, OBJECT_SCHEMA_NAME(o.object_id), o.name, m.definition, m.uses_quoted_identifier, m.uses_ansi_nulls, DB_NAME(),\n"
                     + "       (SELECT CAST(is_local_cursor_default AS int) FROM sys.databases WHERE database_id = DB_ID())\n"
                     + "FROM sys.objects o JOIN sys.sql_modules m ON m.object_id = o.object_id\n"
                     + "WHERE o.object_id = OBJECT_ID(N'" + name.Replace("'", "''") + "') AND o.type IN ('P', 'FN') AND o.is_ms_shipped = 0;";
        // For another database the lookup switches there and back within one batch, so _currentDb
        // still matches the session afterwards.
        if (!string.Equals(db, _currentDb, StringComparison.OrdinalIgnoreCase))
            sql = $"USE {Bracket(db)};\n{sql}\nUSE {Bracket(_currentDb)};";
        var r = await _c.RunAsync(sql);
        Module m = null;
        // Exactly one row with a non-NULL definition is required; otherwise the result is null,
        // which is cached too.
        if (r.UserResults.Count > 0 && r.UserResults[0].Rows.Count == 1 && r.UserResults[0].Rows[0][3] is SqlString definition)
        {
            var row = r.UserResults[0].Rows[0];
            int id = Sql.ToInt(row[0]);
            string schema = ((SqlString)row[1]).Value;
            string obj = ((SqlString)row[2]).Value;
            string database = ((SqlString)row[6]).Value;
            // Modules in the initial database get two-part names; others carry their database in
            // Name and QuotedName.
            bool home = string.Equals(database, _initialDb, StringComparison.OrdinalIgnoreCase);
            // The same object reached under another spelling shares its module.
            m = _modules.Values.LastOrDefault(x => x is not null && x.ObjectId == id && string.Equals(x.Database, database, StringComparison.OrdinalIgnoreCase));
            if (m is null)
            {
                var shell = new Module
                {
                    Name = home ? schema + "." + obj : $"{database}.{schema}.{obj}",
                    QuotedName = (home ? "" : Bracket(database) + ".") + Bracket(schema) + "." + Bracket(obj),
                    Database = database,
                    ErrorName = schema + "." + obj,
                    CursorDefaultLocal = Sql.ToInt(row[7]) == 1,
                    ObjectId = id,
                    Source = definition.Value,
                    QuotedIdentifier = row[4] is SqlBoolean qi && qi.Value,
                    AnsiNulls = row[5] is SqlBoolean an && an.Value,
                    Params = [],
                };
                // BuildModule still returns null when the text is not a procedure or scalar
                // function with a statement body.
                m = BuildModule(shell, definition.Value);
            }
        }
        _modules[key] = m;
        return m;
    }

    /// Parses a module's text into a module with the identity and settings of <paramref name="like"/>. Returns
    /// null for anything but a procedure or scalar function.
    private static Module BuildModule(Module like, string src)
    {
        // Parsed with the module's own QUOTED_IDENTIFIER setting, so double quotes mean what they
        // meant when the module was created.
        if (((TSqlScript)Parse(src, like.QuotedIdentifier)).Batches[0].Statements[0] is not ProcedureStatementBodyBase body || body.StatementList is null)
            return null;
        var fn = body as FunctionStatementBody;
        // Only functions returning a scalar are accepted.
        if (fn is not null && fn.ReturnType is not ScalarFunctionReturnType)
            return null;
        var m = new Module
        {
            Name = like.Name,
            QuotedName = like.QuotedName,
            Database = like.Database,
            ErrorName = like.ErrorName,
            CursorDefaultLocal = like.CursorDefaultLocal,
            ObjectId = like.ObjectId,
            Source = src,
            Body = body,
            Code = Code.Compile(body.StatementList.Statements),
            IsFunction = fn is not null,
        };
        m.ReturnType = fn?.ReturnType is ScalarFunctionReturnType rt ? Text(src, rt.DataType) : null;
        // Parameter types and defaults are kept as source text, to be pasted into SET statements
        // by BindArgs.
        m.Params = body.Parameters.Select(p => new Param(p.VariableName.Value, Text(src, p.DataType),
            p.Value is null ? null : Text(src, p.Value), p.Modifier == ParameterModifier.Output)).ToList();
        m.QuotedIdentifier = like.QuotedIdentifier;
        m.AnsiNulls = like.AnsiNulls;
        return m;
    }

    private Frame NewFrame(Frame parent, Module m, string source, int depth) =>
        new() { Id = ++_frameIds, Parent = parent, Module = m, Source = source, Depth = depth };

    /// Declares every variable and table variable of a body up front, as SQL Server does.
    private static void Prescan(Frame f, IEnumerable<TSqlStatement> statements)
    {
        var v = new DeclVisitor();
        foreach (var s in statements) s.Accept(v);
        // Names already present are kept, so parameters set by PushFrame and existing variables
        // are not reset.
        foreach (var d in v.Scalars)
            if (!f.Vars.ContainsKey(d.VariableName.Value))
                f.Vars[d.VariableName.Value] = new Variable(d.VariableName.Value, Text(f.Source, d.DataType));
        foreach (var t in v.Tables)
            if (!f.Tables.ContainsKey(t.VariableName.Value))
                f.Tables[t.VariableName.Value] = MakeTable(f.Source, t);
    }

    private static TableVariable MakeTable(string src, DeclareTableVariableBody b)
    {
        var columns = new List<Column>();
        int identity = -1;
        decimal seed = 1, increment = 1;
        (int, int) span = default;
        var defs = b.Definition.ColumnDefinitions;
        for (int k = 0; k < defs.Count; k++)
        {
            var c = defs[k];
            // Lowercased only so the rowversion check is case-insensitive.
            string type = c.DataType is null ? "" : Text(src, c.DataType).ToLowerInvariant();
            bool rowVersion = type is "timestamp" or "rowversion";
            if (c.IdentityOptions is { } io)
            {
                identity = k;
                if (io.IdentitySeed is not null)
                    seed = decimal.Parse(Text(src, io.IdentitySeed).Trim('(', ')', ' '), Inv);
                if (io.IdentityIncrement is not null)
                    increment = decimal.Parse(Text(src, io.IdentityIncrement).Trim('(', ')', ' '), Inv);
                int start = io.StartOffset;
                int end = io.StartOffset + io.FragmentLength;
                // The span covers the IDENTITY keyword too, so the declaration can be given another seed.
                int keyword = src.LastIndexOf("IDENTITY", start + Math.Min(8, io.FragmentLength), StringComparison.OrdinalIgnoreCase);
                // The backward search starts at most eight characters into the option, so a match
                // at or before the option's start is the IDENTITY keyword itself.
                if (keyword >= 0 && keyword <= start)
                    start = keyword;
                // The span is relative to the declaration text, which is where Materialize
                // replaces it.
                span = (start - b.StartOffset, end - start);
            }
            // Identity, computed and rowversion columns are marked not insertable.
            columns.Add(new Column(c.ColumnIdentifier.Value, !rowVersion && c.ComputedColumnExpression is null && c.IdentityOptions is null));
        }
        return new TableVariable
        {
            Name = b.VariableName.Value,
            Declaration = Text(src, b),
            Columns = columns,
            IdentityIndex = identity,
            Seed = seed,
            Increment = increment,
            IdentitySpan = span,
        };
    }

    /// <summary>
    /// The fragment must come from parsing this same text, since its offsets index into it.
    /// </summary>
    private static string Text(string src, TSqlFragment f) => src.Substring(f.StartOffset, f.FragmentLength);

    /// Loads the parser ahead of the first real use.
    public static Task WarmUpAsync() => Task.Run(() => Parse("SELECT 1;", true));

    private static TSqlFragment Parse(string sql, bool quotedIdentifier)
    {
        // Any parse error throws InvalidOperationException listing each error's line and message.
        var tree = new TSql170Parser(quotedIdentifier).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
            throw new InvalidOperationException("parse error: " + string.Join("; ", errors.Select(e => $"line {e.Line}: {e.Message}")));
        return tree;
    }

    /// <summary>
    /// Values are compared as formatted text, so one that formats the same counts as unchanged.
    /// </summary>
    private static void Assign(Variable target, object value, string type, List<(string, string, string)> changes)
    {
        string before = Sql.Format(target.Value);
        target.Value = value;
        target.ValueType = type;
        if (before != Sql.Format(value))
            changes.Add((target.Name, before, Sql.Format(value)));
    }

    /// <summary>
    /// NULL for null, otherwise a Unicode literal with quotes doubled: it's becomes N'it''s'.
    /// </summary>
    internal static string NLiteral(string s) => s is null ? "NULL" : "N'" + s.Replace("'", "''") + "'";

    public sealed record FunctionRow(string Args, string Server, string Interpreted);

    public sealed record LoadedModule(string Name, string QuotedName, string Database, string Source, bool IsFunction, IReadOnlyList<Param> Params);

    private sealed class ModuleReferences : TSqlFragmentVisitor
    {
        public List<string> Names { get; } = [];

        /// <summary>
        /// Bracketing every part lets differently quoted spellings collapse to one entry.
        /// </summary>
        public override void Visit(ExecutableProcedureReference node)
        {
            if (node.ProcedureReference?.ProcedureReference?.Name is { } name)
                Add(string.Join(".", name.Identifiers.Select(Quoted)));
        }

        /// <summary>
        /// Only qualified calls are taken, matching the calls the interpreter can step into.
        /// </summary>
        public override void Visit(FunctionCall node)
        {
            if (node.CallTarget is MultiPartIdentifierCallTarget target)
                Add(string.Join(".", target.MultiPartIdentifier.Identifiers.Append(node.FunctionName).Select(Quoted)));
        }

        private static string Quoted(Identifier i) => Bracket(i.Value);

        private void Add(string name)
        {
            if (!Names.Contains(name, StringComparer.OrdinalIgnoreCase))
                Names.Add(name);
        }
    }

    private sealed record FrameState(
        Frame Frame,
        Code Code,
        string Source,
        int Pc,
        Dictionary<string, (object Value, string Type)> Vars,
        Dictionary<string, (List<object[]> Rows, string[] Types, decimal? LastIdentity)> Tables,
        Dictionary<string, string> TempMap,
        Dictionary<string, string> CursorMap,
        List<string> CreatedTemps,
        List<(TryRegion, SqlRunError)> Catch,
        long RowCount,
        int Error,
        SqlDecimal? ScopeIdentity,
        int? ReturnValue)
    {
        /// <summary>
        /// Lists, maps and the catch stack are copied so later frame changes do not alter the saved
        /// state; the row arrays inside the lists are not copied.
        /// </summary>
        public static FrameState Of(Frame f) => new(
            f,
            f.Code,
            f.Source,
            f.Pc,
            f.Vars.ToDictionary(kv => kv.Key, kv => (kv.Value.Value, kv.Value.ValueType), StringComparer.OrdinalIgnoreCase),
            f.Tables.ToDictionary(kv => kv.Key, kv => (kv.Value.Rows.ToList(), kv.Value.Types, kv.Value.LastIdentity), StringComparer.OrdinalIgnoreCase),
            new(f.TempMap, StringComparer.OrdinalIgnoreCase),
            new(f.CursorMap, StringComparer.OrdinalIgnoreCase),
            f.CreatedTemps.ToList(),
            [.. f.Catch],
            f.RowCount,
            f.Error,
            f.ScopeIdentity,
            f.ReturnValue);
    }

    private sealed record Snapshot(List<FrameState> Frames, SqlDecimal? Identity, int Options, int LockTimeout);

    /// <summary>
    /// UserLine is the batch line where the statement starts; Vars and Tables list the carried
    /// items in the order their values come back.
    /// </summary>
    private sealed record BatchPlan(string Sql, int UserLine, List<Variable> Vars, List<TableVariable> Tables);

    /// What a rewrite pulled into a batch: the variables and table variables it uses and the substituted
    /// values, each declared once.
    private sealed class Rewrite
    {
        private readonly Dictionary<string, string> _names = [];

        public HashSet<string> Vars { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<(string Name, string Type, string Literal)> Subs { get; } = [];
        /// Whether @@ROWCOUNT, @@ERROR and ROWCOUNT_BIG() are substituted too.
        public bool Counters { get; init; } = true;

        public string Sub(string key, string type, string literal)
        {
            if (_names.TryGetValue(key, out var name))
                return name;
            name = $"@__s{_names.Count}";
            _names[key] = name;
            Subs.Add((name, type, literal));
            return name;
        }
    }

    private sealed class ExistsVisitor : TSqlFragmentVisitor
    {
        public List<ExistsPredicate> Found { get; } = [];

        public override void Visit(ExistsPredicate node) => Found.Add(node);
    }
}
