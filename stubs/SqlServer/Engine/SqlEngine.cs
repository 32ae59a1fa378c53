// Stand-in for SQL Server: the relational part of the engine — where the executor hands over the statements,
// queries, functions and globals it does not evaluate itself (tables, transactions, modules, cursors, catalog).
using System.Data.SqlTypes;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Executor
{
    internal partial void ExecOther(TSqlStatement s, Scope scope)
    {
        switch (s)
        {
            case SelectStatement sel: SelectStatement(sel, scope); break;
            case InsertStatement i: WithCtes(i.WithCtesAndXmlNamespaces, scope, () => Session.Atomic(() => Insert(i.InsertSpecification, scope))); break;
            case UpdateStatement u: WithCtes(u.WithCtesAndXmlNamespaces, scope, () => Session.Atomic(() => Update(u.UpdateSpecification, scope))); break;
            case DeleteStatement d: WithCtes(d.WithCtesAndXmlNamespaces, scope, () => Session.Atomic(() => Delete(d.DeleteSpecification, scope))); break;
            case TruncateTableStatement t: Session.Atomic(() => Truncate(t, scope)); break;
            case CreateTableStatement c: CreateTable(c, scope); break;
            case DropTableStatement d: DropTable(d); break;
            case DeclareTableVariableStatement d: DeclareTable(d.Body, scope); break;
            case BeginTransactionStatement or CommitTransactionStatement or RollbackTransactionStatement: Transaction(s); break;
            case ProcedureStatementBodyBase or ViewStatementBody: CreateModule(s); break;
            case DropObjectsStatement d when d is DropProcedureStatement or DropFunctionStatement or DropViewStatement: DropModules(d); break;
            case ExecuteStatement e: Execute(e, scope); break;
            case DeclareCursorStatement or OpenCursorStatement or FetchCursorStatement or CloseCursorStatement or DeallocateCursorStatement:
                CursorStatement(s, scope); break;
            case UseStatement u: Use(u.DatabaseName.Value); break;
            case CreateDatabaseStatement c:
                if (Session.Engine.Databases.ContainsKey(c.DatabaseName.Value))
                    throw Errors.Raise(1801, $"Database '{c.DatabaseName.Value}' already exists. Choose a different database name.");
                Session.Engine.AddDatabase(c.DatabaseName.Value);
                break;
            default: throw Errors.NotSupported(s);
        }
    }

    internal partial Val GlobalOther(string name, Scope scope) => name switch
    {
        "@@TRANCOUNT" => Val.Of(Session.TranCount()),
        "@@IDENTITY" => Val.Of(Session.Identity),
        "@@FETCH_STATUS" => Val.Of(Session.FetchStatus),
        "@@CURSOR_ROWS" => Val.Of(Session.CursorRows),
        _ => throw Errors.NotSupported(name),
    };

    internal partial Val CallOther(string name, FunctionCall call, Val[] args, Scope scope)
    {
        if (call.CallTarget is null)
        {
            string Arg(int i) => i < args.Length && !args[i].IsNull ? Values.ToText(args[i]) : "";
            switch (name)
            {
                case "SCOPE_IDENTITY": return Val.Of(scope.ScopeIdentity);
                case "XACT_STATE": return new(new SqlInt16((short)Session.XactState), Types.SmallInt);
                case "CURSOR_STATUS": return new(new SqlInt16((short)CursorStatus(Arg(0), Arg(1), scope)), Types.SmallInt);
                case "OBJECT_ID": return new(ObjectId(Arg(0), args.Length > 1 ? Arg(1) : null) is { } id ? new SqlInt32(id) : null, Types.Int);
                case "OBJECT_NAME" or "OBJECT_SCHEMA_NAME":
                {
                    var db = args.Length > 1 ? Session.Engine.DatabaseById(ToInt(args[1])) : Session.CurrentDb;
                    var (n, schema) = args[0].IsNull || db is null ? (null, null) : ObjectById(db, ToInt(args[0]));
                    return Val.Of(name == "OBJECT_NAME" ? n : schema, 128);
                }
                case "DB_ID":
                    return new(args.Length == 0 ? new SqlInt32(Session.CurrentDb.Id)
                        : Session.Engine.Databases.TryGetValue(Arg(0), out var d) ? new SqlInt32(d.Id) : null, Types.Int);
                case "DB_NAME": return Val.Of(args[0].IsNull ? null : Session.Engine.DatabaseById(ToInt(args[0]))?.Name, 128);
                // Only dbo (1) and sys (4) resolve in this stub, while SQL Server also gives ids
                // for guest, INFORMATION_SCHEMA and any schema created in the database.
                case "SCHEMA_ID": return new(Arg(0).ToLowerInvariant() switch { "" or "dbo" => new SqlInt32(1), "sys" => new SqlInt32(4), _ => null }, Types.Int);
                case "SCHEMA_NAME": return Val.Of(args.Length == 0 || ToInt(args[0]) == 1 ? "dbo" : ToInt(args[0]) == 4 ? "sys" : null, 128);
                case "HAS_DBACCESS": return new(Session.Engine.Databases.ContainsKey(Arg(0)) ? new SqlInt32(1) : null, Types.Int);
                case "SERVERPROPERTY": return ServerProperty(Arg(0));
                case "IDENT_CURRENT":
                    // A table that has never had an identity value gives null in this stub, while
                    // SQL Server returns the identity column's seed in that case.
                    return Val.Of(ResolveTable(Arg(0)) is { LastIdentity: { } last } ? last : null);
                case "COUNT" or "COUNT_BIG" or "SUM" or "MIN" or "MAX" or "AVG":
                    throw Errors.Raise(147, "An aggregate may not appear in the WHERE clause unless it is in a subquery contained in a HAVING clause or a select list, and the column being aggregated is an outer reference.", 1, 15);
            }
        }
        var f = FindFunction(call)
                ?? throw (call.CallTarget is null
                    ? Errors.Raise(195, $"'{call.FunctionName.Value}' is not a recognized built-in function name.", 1, 15)
                    : Errors.Raise(4121, $"Cannot find either column \"{string.Join(".", ((MultiPartIdentifierCallTarget)call.CallTarget).MultiPartIdentifier.Identifiers.Select(i => i.Value))}\" or the user-defined function or aggregate \"{string.Join(".", ((MultiPartIdentifierCallTarget)call.CallTarget).MultiPartIdentifier.Identifiers.Select(i => i.Value))}.{call.FunctionName.Value}\", or the name is ambiguous."));
        return CallFunction(f, args, scope);
    }

    /// <summary>
    /// Version, level, edition and collation are fixed strings in this stub, whereas SQL Server
    /// reports those of the running instance.
    /// </summary>
    private static Val ServerProperty(string property) => property.ToLowerInvariant() switch
    {
        "engineedition" => Val.Of(3),
        "productversion" => Val.Of("16.0.1000.6", 128),
        "productlevel" => Val.Of("RTM", 128),
        "edition" => Val.Of("Developer Edition (64-bit)", 128),
        "servername" or "machinename" => Val.Of(Environment.MachineName, 128),
        "collation" => Val.Of("SQL_Latin1_General_CP1_CI_AS", 128),
        _ => Val.Null(Types.Int),
    };
}
