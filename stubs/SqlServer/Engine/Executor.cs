// Stand-in for SQL Server: runs a batch's statements — variables, control flow, TRY/CATCH, PRINT, RAISERROR,
// THROW, SET options, SELECT without FROM — and hands table, module, transaction and cursor statements to the
// relational part (ExecOther and the hooks below, in the relational files).
using System.Data.SqlTypes;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed class Variable(string name, SqlType type)
{
    public string Name { get; } = name;
    public SqlType Type { get; } = type;
    public object? Value { get; set; }
    public Val Val => new(Value, Type);
}

/// <summary>The variables of a batch or of one module call (partial: the relational part adds table variables, cursors).</summary>
public sealed partial class Scope(string procedure = "", int nestLevel = 0)
{
    /// <summary>The name errors raised in this scope carry: "" for ad-hoc text.</summary>
    public string Procedure { get; } = procedure;
    public int NestLevel { get; } = nestLevel;
    public Dictionary<string, Variable> Vars { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>SCOPE_IDENTITY(): the last identity inserted by a statement of this scope.</summary>
    public SqlDecimal? ScopeIdentity { get; set; }
    /// <summary>Set for a scalar function: RETURN converts its value to this type.</summary>
    public SqlType? ReturnType { get; set; }
    public Val? ReturnValue { get; set; }

    public Variable Declare(string name, SqlType type, object? value = null)
    {
        var v = new Variable(name, type) { Value = value };
        Vars[name] = v;
        return v;
    }
}

/// <summary>The current row(s) an expression reads columns from; provided by the query layer.</summary>
public interface IRowSource
{
    /// <summary>The column's value; raises 207/4104 when the name is unknown.</summary>
    Val Column(ColumnReferenceExpression c);
    /// <summary>Asked first for every function call (aggregates of the current group); false to evaluate normally.</summary>
    bool TryEval(ScalarExpression e, out Val v);
}

public sealed record RowSet(IReadOnlyList<ResultColumn> Columns, List<object?[]> Rows);

public sealed partial class Executor(Session session, IBatchSink sink, string source, CancellationToken cancel)
{
    private enum Flow { Next, Break, Continue, Return }

    /// <summary>Ends the batch after its error was reported.</summary>
    private sealed class BatchEnd : Exception;

    public Session Session { get; } = session;
    public IBatchSink Sink { get; } = sink;
    public CancellationToken Cancel { get; } = cancel;
    /// <summary>The text the running statements were parsed from (the batch, or a module's definition).</summary>
    public string Source { get; private set; } = source;

    private int _tryDepth;   // open TRY blocks in every scope of the batch
    private int _depth;      // module calls below the batch
    private readonly Stack<TsqlException> _caught = new();   // the errors of the CATCH blocks being run

    /// <summary>The error ERROR_NUMBER() and its kin report, or null outside CATCH.</summary>
    public TsqlException? CaughtError => _caught.Count > 0 ? _caught.Peek() : null;

    internal void RunBatch(IList<TSqlStatement> statements, IReadOnlyList<RpcParameter> parameters)
    {
        var scope = new Scope();
        foreach (var p in parameters)
            scope.Declare(p.Name, p.Type, p.Value);
        try
        {
            Undeclared(statements, parameters);
            RunList(statements, scope);
        }
        catch (TsqlException e) { Report(e); }
        catch (BatchEnd) { }
        finally { OnScopeEnd(scope); }
    }

    /// <summary>SQL Server compiles a batch before it runs it: a variable used before any DECLARE of it stops the
    /// whole batch with 137 (1087 for a table variable).</summary>
    private static void Undeclared(IList<TSqlStatement> statements, IReadOnlyList<RpcParameter> parameters)
    {
        var v = new Declarations();
        foreach (var s in statements.Where(s => s is not ProcedureStatementBodyBase))
            s.Accept(v);
        foreach (var r in v.Uses)
            if (!parameters.Any(p => string.Equals(p.Name, r.Name, StringComparison.OrdinalIgnoreCase))
                && !v.Declared.Any(d => string.Equals(d.Name, r.Name, StringComparison.OrdinalIgnoreCase) && d.Offset < r.StartOffset)
                && !v.Skipped.Contains(r))
            {
                var e = Errors.UnknownVariable(r.Name, v.Tables.Contains(r));
                e.Line = r.StartLine;
                e.Procedure = "";
                throw e;
            }
    }

    private sealed class Declarations : TSqlFragmentVisitor
    {
        public List<(string Name, int Offset)> Declared { get; } = [];
        public List<VariableReference> Uses { get; } = [];
        public HashSet<VariableReference> Skipped { get; } = [];
        public HashSet<VariableReference> Tables { get; } = [];
        public override void Visit(DeclareVariableElement node) { if (node is not ProcedureParameter) Declared.Add((node.VariableName.Value, node.StartOffset)); }
        public override void Visit(DeclareTableVariableBody node) => Declared.Add((node.VariableName.Value, node.StartOffset));
        public override void Visit(VariableReference node) => Uses.Add(node);
        // EXEC p @name = …: @name is the procedure's parameter.
        public override void Visit(ExecuteParameter node) { if (node.Variable is not null) Skipped.Add(node.Variable); }
        public override void Visit(VariableTableReference node) => Tables.Add(node.Variable);
    }

    /// <summary>Runs a procedure's or function's body in its own scope (made by the caller, with the parameters
    /// declared). The value of RETURN is left in scope.ReturnValue (0 for a procedure without one).</summary>
    public void RunModule(Scope scope, IList<TSqlStatement> body, string source)
    {
        if (scope.NestLevel > 32)
            throw Errors.Raise(217, "Maximum stored procedure, function, trigger, or view nesting level exceeded (limit 32).");
        var outer = Source;
        Source = source;
        _depth++;
        try { RunList(body, scope); }
        catch (TsqlException e) when (e.Kind == ErrorKind.Compile && e.CompileScope == scope)
        {
            // A name-resolution error ends the module; for the caller it is an ordinary error of its statement.
            e.Kind = ErrorKind.Statement;
            e.CompileScope = null;
            throw;
        }
        finally
        {
            Source = outer;
            _depth--;
            OnScopeEnd(scope);
        }
        if (scope.ReturnType is null) scope.ReturnValue ??= Val.Of(0);
    }

    private Flow RunList(IEnumerable<TSqlStatement> list, Scope scope)
    {
        foreach (var s in list)
        {
            var f = Run(s, scope);
            if (f != Flow.Next) return f;
        }
        return Flow.Next;
    }

    private Flow Run(TSqlStatement s, Scope scope)
    {
        Cancel.ThrowIfCancellationRequested();
        switch (s)
        {
            case BeginEndBlockStatement b:
                return RunList(b.StatementList?.Statements ?? [], scope);
            case IfStatement i:
                if (!Guard(s, scope, () => Test(i.Predicate, scope).IsTrue, out var yes)) return Flow.Next;
                return yes ? Run(i.ThenStatement, scope) : i.ElseStatement is null ? Flow.Next : Run(i.ElseStatement, scope);
            case WhileStatement w:
                while (Guard(s, scope, () => Test(w.Predicate, scope).IsTrue, out var go) && go)
                {
                    Cancel.ThrowIfCancellationRequested();
                    var f = Run(w.Statement, scope);
                    if (f == Flow.Break) break;
                    if (f == Flow.Return) return f;
                }
                return Flow.Next;
            case BreakStatement:
                return Flow.Break;
            case ContinueStatement:
                return Flow.Continue;
            case ReturnStatement r:
                if (r.Expression is not null && !Guard(s, scope, () => { scope.ReturnValue = Values.Convert(Eval(r.Expression, scope), scope.ReturnType ?? Types.Int); return true; }, out _))
                    return Flow.Next;
                return Flow.Return;
            case TryCatchStatement t:
                return TryCatch(t, scope);
            default:
                Guard(s, scope, () => { Exec(s, scope); return true; }, out _);
                return Flow.Next;
        }
    }

    private Flow TryCatch(TryCatchStatement t, Scope scope)
    {
        TsqlException? caught = null;
        Flow flow = Flow.Next;
        _tryDepth++;
        try { flow = RunList(t.TryStatements?.Statements ?? [], scope); }
        // A name-resolution error passes a TRY of its own scope.
        catch (TsqlException e) when (e.Kind != ErrorKind.Compile) { caught = e; }
        finally { _tryDepth--; }
        if (caught is null) return flow;
        Session.Error = caught.Number;
        _caught.Push(caught);
        try { return RunList(t.CatchStatements?.Statements ?? [], scope); }
        finally { _caught.Pop(); }
    }

    /// <summary>Runs one statement's work; an error ends it as SQL Server would. Returns false when the work failed
    /// and the batch goes on.</summary>
    private bool Guard(TSqlStatement s, Scope scope, Func<bool> work, out bool result)
    {
        result = false;
        try
        {
            result = work();
            if (s is not (IfStatement or WhileStatement)) Session.Error = 0;
            return true;
        }
        catch (TsqlException e)
        {
            Fail(e, s, scope);
            return false;
        }
    }

    /// <summary>Routes an error: to the innermost TRY, or reported to the client, ending the statement or the batch.</summary>
    private void Fail(TsqlException e, TSqlStatement s, Scope scope)
    {
        if (e.Line == 0) e.Line = s.StartLine;
        e.Procedure ??= scope.Procedure;
        if (e.Kind == ErrorKind.Compile)
        {
            e.CompileScope ??= scope;
            throw e;
        }
        bool xactAbort = Session.XactAbort && !e.IgnoresXactAbort;
        if (_tryDepth > 0)
        {
            if ((xactAbort || e.Kind == ErrorKind.BatchRollback) && Session.TranCount() > 0) Session.Doom();
            throw e;
        }
        Report(e);
        Session.Error = e.Number;
        if (xactAbort || e.Kind == ErrorKind.BatchRollback)
        {
            if (Session.TranCount() > 0) Session.RollbackAll();
            throw new BatchEnd();
        }
        if (e.Kind == ErrorKind.Batch) throw new BatchEnd();
    }

    private void Report(TsqlException e)
    {
        Sink.Message(e.Number, e.State, e.Class, e.Message, e.Procedure ?? "", e.Line);
        Sink.Done(null, _depth > 0);
    }

    // ── Output helpers (also for the relational part) ──────────────────────────────

    /// <summary>Sends a result set and its DONE; @@ROWCOUNT becomes the number of rows.</summary>
    public void Send(IReadOnlyList<ResultColumn> columns, List<object?[]> rows)
    {
        Sink.Columns(columns);
        foreach (var r in rows) Sink.Row(r);
        Affected(rows.Count);
    }

    /// <summary>Ends a statement that touched n rows: DONE with the count unless NOCOUNT; @@ROWCOUNT = n.</summary>
    public void Affected(long n)
    {
        Session.RowCount = n;
        Sink.Done(Session.NoCount ? null : n, _depth > 0);
    }

    /// <summary>Assigns with the implicit conversion to the variable's declared type (strings truncate silently).</summary>
    public void Assign(Variable v, Val value, AssignmentKind kind = AssignmentKind.Equals)
    {
        if (kind != AssignmentKind.Equals)
            value = Arithmetic(kind switch
            {
                AssignmentKind.AddEquals => BinaryExpressionType.Add,
                AssignmentKind.SubtractEquals => BinaryExpressionType.Subtract,
                AssignmentKind.MultiplyEquals => BinaryExpressionType.Multiply,
                AssignmentKind.DivideEquals => BinaryExpressionType.Divide,
                AssignmentKind.ModEquals => BinaryExpressionType.Modulo,
                AssignmentKind.BitwiseAndEquals => BinaryExpressionType.BitwiseAnd,
                AssignmentKind.BitwiseOrEquals => BinaryExpressionType.BitwiseOr,
                _ => BinaryExpressionType.BitwiseXor,
            }, v.Val, value);
        v.Value = Values.Convert(value, v.Type).Data;
    }

    public Variable Var(Scope scope, string name) =>
        scope.Vars.TryGetValue(name, out var v) ? v : throw Errors.UnknownVariable(name);

    // ── Statements of the core ─────────────────────────────────────────────────────

    private void Exec(TSqlStatement s, Scope scope)
    {
        switch (s)
        {
            case DeclareVariableStatement d when d.Declarations.All(e => e.DataType is not null):
                foreach (var e in d.Declarations)
                {
                    // A DECLARE inside a loop keeps the value; its initializer assigns again.
                    var v = scope.Vars.TryGetValue(e.VariableName.Value, out var old) ? old : scope.Declare(e.VariableName.Value, Types.Of(e.DataType));
                    if (e.Value is not null) Assign(v, Eval(e.Value, scope));
                }
                break;
            case SetVariableStatement sv when sv.Expression is not null:
            {
                var v = Var(scope, sv.Variable.Name);
                Assign(v, Eval(sv.Expression, scope), sv.AssignmentKind);
                Session.RowCount = 1;
                break;
            }
            case SelectStatement sel when Own(sel) is { } q:
                Select(q, scope);
                break;
            case PredicateSetStatement p:
                Session.SetOptions(p.Options, p.IsOn);
                Session.RowCount = 0;
                break;
            case SetCommandStatement sc:
                foreach (var cmd in sc.Commands)
                    if (cmd is GeneralSetCommand { CommandType: GeneralSetCommandType.LockTimeout } g)
                        Session.LockTimeout = ((SqlInt32)Values.Convert(Eval(g.Parameter, scope), Types.Int).Data!).Value;
                // DATEFORMAT, LANGUAGE, DEADLOCK_PRIORITY, … are accepted and have no effect here.
                Session.RowCount = 0;
                break;
            case SetTransactionIsolationLevelStatement or SetStatisticsStatement or SetRowCountStatement or SetTextSizeStatement:
                break;
            case PrintStatement p:
                Sink.Message(0, 1, 0, Values.ToText(Values.Convert(Eval(p.Expression, scope), Types.NVarChar(4000))), scope.Procedure, s.StartLine);
                Session.RowCount = 0;
                break;
            case RaiseErrorStatement r:
                RaiseError(r, scope);
                break;
            case ThrowStatement t when t.ErrorNumber is null:
                throw CaughtError is { } c
                    ? new TsqlException(c.Number, c.Message, c.State, c.Class) { Line = c.Line, Procedure = c.Procedure, Kind = ErrorKind.Batch }
                    : Errors.Raise(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.", 1, 15);
            case ThrowStatement t:
            {
                int number = ((SqlInt32)Values.Convert(Eval(t.ErrorNumber, scope), Types.Int).Data!).Value;
                string message = Values.ToText(Eval(t.Message, scope));
                int state = ((SqlInt32)Values.Convert(Eval(t.State, scope), Types.Int).Data!).Value;
                if (number < 50000)
                    throw Errors.Raise(35100, $"Error number {number} in the THROW statement is outside the valid range. Specify an error number in the valid range of 50000 to 2147483647.");
                throw new TsqlException(number, message, (byte)Math.Clamp(state, 0, 255)) { Kind = ErrorKind.Batch };
            }
            default:
                ExecOther(s, scope);
                break;
        }
    }

    /// <summary>The query of a SELECT the core runs itself: no FROM, no INTO, no WITH.</summary>
    private static QuerySpecification? Own(SelectStatement s)
    {
        var q = s.QueryExpression;
        while (q is QueryParenthesisExpression p) q = p.QueryExpression;
        return s.Into is null && s.WithCtesAndXmlNamespaces is null && q is QuerySpecification { FromClause: null } spec ? spec : null;
    }

    private void Select(QuerySpecification q, Scope scope)
    {
        var sets = q.SelectElements.OfType<SelectSetVariable>().ToList();
        if (sets.Count == 0)
        {
            var rs = QueryNoFrom(q, scope, null);
            Send(rs.Columns, rs.Rows);
            return;
        }
        if (sets.Count != q.SelectElements.Count)
            throw Errors.Raise(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 1, 15);
        bool row = q.WhereClause is null || Test(q.WhereClause.SearchCondition, scope).IsTrue;
        if (row)
        {
            // Every value is computed before any is assigned, as @@ERROR and ROWCOUNT_BIG() must still read the
            // previous statement's.
            var values = sets.Select(e => Eval(e.Expression, scope)).ToList();
            for (int i = 0; i < sets.Count; i++)
                Assign(Var(scope, sets[i].Variable.Name), values[i], sets[i].AssignmentKind);
        }
        // An assigning SELECT sends no rows and no row count.
        Session.RowCount = row ? 1 : 0;
    }

    /// <summary>Runs a query: one without FROM here, any other in the relational part.</summary>
    public RowSet Query(QueryExpression q, Scope scope, IRowSource? outer)
    {
        while (q is QueryParenthesisExpression p) q = p.QueryExpression;
        return q is QuerySpecification { FromClause: null } spec ? QueryNoFrom(spec, scope, outer) : QueryOther(q, scope, outer);
    }

    private RowSet QueryNoFrom(QuerySpecification q, Scope scope, IRowSource? outer)
    {
        var cols = new List<ResultColumn>();
        var row = new object?[q.SelectElements.Count];
        for (int i = 0; i < row.Length; i++)
        {
            if (q.SelectElements[i] is not SelectScalarExpression e) throw Errors.Raise(263, "Must specify table to select from.", 1, 15);
            var v = Eval(e.Expression, scope, outer);
            cols.Add(new ResultColumn(ColumnName(e), v.Type));
            row[i] = v.Data;
        }
        bool keep = q.WhereClause is null || Test(q.WhereClause.SearchCondition, scope, outer).IsTrue;
        return new RowSet(cols, keep ? [row] : []);
    }

    /// <summary>A select-list column's name: its alias, a column reference's last part, else none.</summary>
    public static string ColumnName(SelectScalarExpression e) =>
        e.ColumnName?.Value ?? (e.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers[^1].Value ?? "";

    private void RaiseError(RaiseErrorStatement r, Scope scope)
    {
        var first = Eval(r.FirstParameter, scope);
        int severity = ((SqlInt32)Values.Convert(Eval(r.SecondParameter, scope), Types.Int).Data!).Value;
        int state = ((SqlInt32)Values.Convert(Eval(r.ThirdParameter, scope), Types.Int).Data!).Value;
        var args = r.OptionalParameters.Select(p => Eval(p, scope)).ToList();
        int number = 50000;
        string message;
        if (Types.IsString(first.Type)) message = Printf(Values.ToText(first), args);
        else
        {
            number = ((SqlInt32)Values.Convert(first, Types.Int).Data!).Value;
            message = $"Error {number}, severity {severity}, state {state} was raised, but no message with that error number was found in sys.messages. If error is larger than 50000, make sure the user-defined message is added using sp_addmessage.";
            number = 18054;
        }
        if (severity > 18)
            throw Errors.Raise(2754, "Error severity levels greater than 18 can only be specified by members of the sysadmin role, using the WITH LOG option.");
        if (severity <= 10)
        {
            Sink.Message(number, (byte)Math.Clamp(state, 0, 255), (byte)Math.Max(severity, 0), message, scope.Procedure, r.StartLine);
            return;
        }
        throw new TsqlException(number, message, (byte)Math.Clamp(state, 0, 255), (byte)severity) { IgnoresXactAbort = true };
    }

    /// <summary>RAISERROR's printf-style substitution: %d %i %u %s %x %X %o with flags, width and precision.</summary>
    private static string Printf(string format, List<Val> args)
    {
        int k = 0;
        return Regex.Replace(format, @"%([-+ 0#]*)(\d+|\*)?(?:\.(\d+|\*))?(?:h|l|I64)?([diosuxX%])", m =>
        {
            if (m.Groups[4].Value == "%") return "%";
            if (k >= args.Count) return "(null)";
            var a = args[k++];
            if (a.IsNull) return "(null)";
            string text = m.Groups[4].Value switch
            {
                "s" => Values.ToText(a),
                "x" => Convert.ToInt64(Values.ToText(Values.Convert(a, Types.BigInt)), CultureInfo.InvariantCulture).ToString("x", CultureInfo.InvariantCulture),
                "X" => Convert.ToInt64(Values.ToText(Values.Convert(a, Types.BigInt)), CultureInfo.InvariantCulture).ToString("X", CultureInfo.InvariantCulture),
                "o" => Convert.ToString(Convert.ToInt64(Values.ToText(Values.Convert(a, Types.BigInt)), CultureInfo.InvariantCulture), 8),
                _ => Values.ToText(Values.Convert(a, Types.BigInt)),
            };
            if (m.Groups[3].Success && m.Groups[4].Value == "s" && int.TryParse(m.Groups[3].Value, out var prec) && text.Length > prec) text = text[..prec];
            if (m.Groups[1].Value.Contains('+') && m.Groups[4].Value is "d" or "i" && !text.StartsWith('-')) text = "+" + text;
            if (int.TryParse(m.Groups[2].Value, out var width) && text.Length < width)
                text = m.Groups[1].Value.Contains('-') ? text.PadRight(width) : text.PadLeft(width, m.Groups[1].Value.Contains('0') ? '0' : ' ');
            return text;
        });
    }

    // ── Hooks into the relational part (one body each, in the relational files) ────

    /// <summary>Every statement the core does not run itself.</summary>
    internal partial void ExecOther(TSqlStatement s, Scope scope);
    /// <summary>Any query but a QuerySpecification without FROM.</summary>
    internal partial RowSet QueryOther(QueryExpression q, Scope scope, IRowSource? outer);
    /// <summary>Functions the core does not know: user functions and the catalog/transaction/cursor ones.</summary>
    internal partial Val CallOther(string name, FunctionCall call, Val[] args, Scope scope);
    /// <summary>@@TRANCOUNT, @@FETCH_STATUS, @@IDENTITY, @@CURSOR_ROWS and any other global the core does not know.</summary>
    internal partial Val GlobalOther(string name, Scope scope);
    /// <summary>Optional: a batch or module scope ended (e.g. local cursors go away).</summary>
    partial void OnScopeEnd(Scope scope);
}

public sealed partial class Session
{
    /// <summary>@@TRANCOUNT.</summary>
    internal partial int TranCount();
    /// <summary>Rolls back everything (undo log), @@TRANCOUNT 0.</summary>
    internal partial void RollbackAll();
    /// <summary>Makes the open transaction uncommittable (XACT_STATE() −1) until ROLLBACK.</summary>
    internal partial void Doom();
}
