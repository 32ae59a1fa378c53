// Stand-in for SQL Server: modules — CREATE/ALTER [OR ALTER] PROCEDURE, scalar FUNCTION and VIEW stored verbatim
// in schema dbo (ALTER keeps the object_id), DROP, EXEC of a procedure (parameters by position and name, defaults,
// OUTPUT, the return value, 266 on another @@TRANCOUNT) and calls of scalar user functions in expressions.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Executor
{
    private void CreateModule(TSqlStatement s)
    {
        Session.CheckWritable();
        // Only scalar functions, procedures and views can be created here; a table-valued function
        // throws as unsupported, where SQL Server would create it.
        var (n, type) = s switch
        {
            FunctionStatementBody { ReturnType: ScalarFunctionReturnType } f => (f.Name, "FN"),
            FunctionStatementBody => throw Errors.NotSupported("table-valued functions"),
            ProcedureStatementBody p => (p.ProcedureReference.Name, "P"),
            ViewStatementBody v => (v.SchemaObjectName, "V"),
            _ => throw Errors.NotSupported(s),
        };
        string name = n.BaseIdentifier.Value;
        // Modules are kept only in dbo here; SQL Server also accepts any other existing schema the
        // caller may use.
        if (n.SchemaIdentifier is { } schema && !Same(schema.Value, "dbo"))
            throw Errors.Raise(2760, $"The specified schema name \"{schema.Value}\" either does not exist or you do not have permission to use it.");
        var db = DatabaseOf(n);
        // The definition is the batch's text as sent, with the comments around the statement; an ALTER is kept as
        // the CREATE it replaces.
        var tokens = s.ScriptTokenStream;
        bool Blank(int i) => tokens[i].TokenType is TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment;
        int first = s.FirstTokenIndex, last = s.LastTokenIndex;
        while (first > 0 && Blank(first - 1)) first--;
        while (last + 1 < tokens.Count && (Blank(last + 1) || tokens[last + 1].TokenType == TSqlTokenType.Semicolon)) last++;
        int start = tokens[first].Offset;
        string text = Source[start..(tokens[last].Offset + tokens[last].Text.Length)];
        bool alter = s is AlterProcedureStatement or AlterFunctionStatement or AlterViewStatement;
        if (alter)
        {
            var keyword = tokens[s.FirstTokenIndex];
            text = text[..(keyword.Offset - start)] + "CREATE" + text[(keyword.Offset - start + keyword.Text.Length)..];
        }
        var parsed = new TSql170Parser(Session.QuotedIdentifier).Parse(new StringReader(text), out var errors);
        if (errors.Count > 0) throw Errors.Raise(102, errors[0].Message, 1, 15);
        var statement = ((TSqlScript)parsed).Batches[0].Statements[0];
        bool orAlter = s is CreateOrAlterProcedureStatement or CreateOrAlterFunctionStatement or CreateOrAlterViewStatement;

        if (db.Modules.TryGetValue(name, out var old) && (alter || orAlter))
        {
            if (old.Type != type) throw Errors.Raise(2010, $"Cannot perform alter on '{name}' because it is an incompatible object type.");
            var (definition, body, modified, qi, an) = (old.Definition, old.Statement, old.Modified, old.QuotedIdentifier, old.AnsiNulls);
            (old.Definition, old.Statement, old.Modified, old.QuotedIdentifier, old.AnsiNulls) = (text, statement, DateTime.Now, Session.QuotedIdentifier, Session.AnsiNulls);
            Session.Log(() => (old.Definition, old.Statement, old.Modified, old.QuotedIdentifier, old.AnsiNulls) = (definition, body, modified, qi, an));
        }
        else if (alter)
            throw Errors.InvalidObject(name);
        else if (db.Exists(name))
            throw Errors.Raise(2714, $"There is already an object named '{name}' in the database.");
        else
        {
            db.Modules[name] = new SqlModule
            {
                Name = name, Database = db.Name, ObjectId = Session.Engine.NewObjectId(), Type = type, Definition = text, Statement = statement,
                QuotedIdentifier = Session.QuotedIdentifier, AnsiNulls = Session.AnsiNulls,
            };
            Session.Log(() => db.Modules.Remove(name));
        }
        Session.RowCount = 0;
    }

    private void DropModules(DropObjectsStatement d)
    {
        var (type, what) = d switch { DropProcedureStatement => ("P", "procedure"), DropFunctionStatement => ("FN", "function"), _ => ("V", "view") };
        foreach (var n in d.Objects)
        {
            var db = DatabaseOf(n);
            if (!db.Modules.TryGetValue(n.BaseIdentifier.Value, out var m) || m.Type != type)
            {
                if (d.IsIfExists) continue;
                throw Errors.Raise(3701, $"Cannot drop the {what} '{string.Join(".", n.Identifiers.Select(i => i.Value))}', because it does not exist or you do not have permission.", 5, 11);
            }
            Session.CheckWritable();
            db.Modules.Remove(m.Name);
            Session.Log(() => db.Modules[m.Name] = m);
        }
        Session.RowCount = 0;
    }

    private SqlModule? FindModule(SchemaObjectName n, string type) =>
        (n.SchemaIdentifier is null || Same(n.SchemaIdentifier.Value, "dbo"))
        && (n.DatabaseIdentifier is null || Session.Engine.Databases.ContainsKey(n.DatabaseIdentifier.Value))
        && DatabaseOf(n).Modules.TryGetValue(n.BaseIdentifier.Value, out var m) && m.Type == type ? m : null;

    private SqlModule? FindFunction(FunctionCall call)
    {
        if (call.CallTarget is not MultiPartIdentifierCallTarget target) return null;
        var ids = target.MultiPartIdentifier.Identifiers;
        var n = new SchemaObjectName();
        if (ids.Count > 1) n.Identifiers.Add(ids[^2]);
        n.Identifiers.Add(ids[^1]);
        n.Identifiers.Add(call.FunctionName);
        // A name of three parts gives no module here, though SQL Server resolves
        // database.schema.function names.
        return ids.Count > 2 ? null : FindModule(n, "FN");
    }

    private static string ErrorName(SqlModule m) => m.Schema + "." + m.Name;

    /// <summary>Runs a module's body in its own scope, in its own database; the calling statement's error
    /// handling sees what the body raises.</summary>
    private void RunIn(SqlModule m, Scope scope)
    {
        var body = ((ProcedureStatementBodyBase)m.Statement).StatementList?.Statements ?? [];
        string db = Session.Database;
        Session.Database = m.Database;
        try { RunModule(scope, body, m.Definition); }
        finally
        {
            if (Session.Engine.Databases.ContainsKey(db)) Session.Database = db;
        }
    }

    private Val CallFunction(SqlModule m, Val[] args, Scope caller)
    {
        var f = (FunctionStatementBody)m.Statement;
        if (args.Length < f.Parameters.Count)
            throw Errors.Raise(313, $"An insufficient number of arguments were supplied for the procedure or function {ErrorName(m)}.");
        if (args.Length > f.Parameters.Count)
            throw Errors.Raise(8144, $"Procedure or function {m.Name} has too many arguments specified.");
        var returns = Types.Of(((ScalarFunctionReturnType)f.ReturnType).DataType);
        var scope = new Scope(ErrorName(m), caller.NestLevel + 1) { ReturnType = returns };
        for (int i = 0; i < args.Length; i++)
            Assign(scope.Declare(f.Parameters[i].VariableName.Value, Types.Of(f.Parameters[i].DataType)), args[i]);
        // An error inside a function ends the statement that called it, as if it stood in a TRY.
        _tryDepth++;
        try { RunIn(m, scope); }
        finally { _tryDepth--; }
        return scope.ReturnValue is { } v ? Values.Convert(v, returns) : Val.Null(returns);
    }

    private void Execute(ExecuteStatement e, Scope caller)
    {
        // Only EXEC of a named procedure runs here; EXEC of a string, or of a procedure named by a
        // variable, throws as unsupported, though SQL Server runs both.
        if (e.ExecuteSpecification.ExecutableEntity is not ExecutableProcedureReference { ProcedureReference.ProcedureReference.Name: { } n } call)
            throw Errors.NotSupported(e);
        var m = FindModule(n, "P")
                ?? throw Errors.Raise(2812, $"Could not find stored procedure '{string.Join(".", n.Identifiers.Select(i => i.Value))}'.", 62);
        var ps = ((ProcedureStatementBody)m.Statement).Parameters;
        var args = new ExecuteParameter?[ps.Count];
        int position = 0;
        foreach (var a in call.Parameters)
        {
            // A positional argument after a named one just takes the next free position here; SQL
            // Server rejects that order with error 119.
            int k = a.Variable is null ? position++ : ps.ToList().FindIndex(p => Same(p.VariableName.Value, a.Variable.Name));
            if (a.Variable is not null && k < 0)
                throw Errors.Raise(8145, $"{a.Variable.Name} is not a parameter for procedure {m.Name}.");
            if (k >= ps.Count) throw Errors.Raise(8144, $"Procedure or function {m.Name} has too many arguments specified.");
            args[k] = a;
        }
        var scope = new Scope(ErrorName(m), caller.NestLevel + 1);
        for (int i = 0; i < ps.Count; i++)
        {
            var p = ps[i];
            var v = scope.Declare(p.VariableName.Value, Types.Of(p.DataType));
            var value = args[i] is { ParameterValue: not DefaultLiteral } a ? a.ParameterValue : p.Value
                        ?? throw Errors.Raise(201, $"Procedure or function '{m.Name}' expects parameter '{p.VariableName.Value}', which was not supplied.", 4);
            Assign(v, Eval(value, args[i] is { ParameterValue: not DefaultLiteral } ? caller : scope));
        }
        int before = Session.TranCount();
        RunIn(m, scope);
        for (int i = 0; i < ps.Count; i++)
            if (args[i] is { IsOutput: true, ParameterValue: VariableReference target } && ps[i].Modifier == ParameterModifier.Output)
                Assign(Var(caller, target.Name), scope.Vars[ps[i].VariableName.Value].Val);
        if (e.ExecuteSpecification.Variable is { } rv)
            Assign(Var(caller, rv.Name), scope.ReturnValue ?? Val.Of(0));
        if (Session.TranCount() != before)
            throw new TsqlException(266, Fill(Messages266, before, Session.TranCount()), 2) { Procedure = ErrorName(m) };
    }

    /// <summary>A sys.messages text with its %d/%ld placeholders filled in order.</summary>
    private static string Fill(string text, params object[] args)
    {
        int k = 0;
        return System.Text.RegularExpressions.Regex.Replace(text, "%ld|%d", _ => Convert.ToString(args[k++], Inv)!);
    }
}
