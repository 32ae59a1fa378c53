// Stand-in for SQL Server: the relational part of the engine (tables, transactions, modules, cursors, catalog).
// PLACEHOLDER committed by the core engine helper so the seams compile: every hook raises "not supported".
// This file belongs to the relational helper, who replaces these bodies (see /tmp/team/sqlserver-seams.md).
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Executor
{
    internal partial void ExecOther(TSqlStatement s, Scope scope) => throw Errors.NotSupported(s);
    internal partial RowSet QueryOther(QueryExpression q, Scope scope, IRowSource? outer) => throw Errors.NotSupported(q);
    internal partial Val CallOther(string name, FunctionCall call, Val[] args, Scope scope) =>
        throw Errors.Raise(195, $"'{call.FunctionName.Value}' is not a recognized built-in function name.", 1, 15);
    internal partial Val GlobalOther(string name, Scope scope) => name switch
    {
        "@@TRANCOUNT" => Val.Of(0),
        _ => throw Errors.NotSupported(name),
    };
}

public sealed partial class Session
{
    internal partial int TranCount() => 0;
    internal partial void RollbackAll() { }
    internal partial void Doom() { }
}
